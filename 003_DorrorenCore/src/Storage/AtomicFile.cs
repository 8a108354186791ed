/*
 * Whole-file writes that never leave a half-written file: the bytes go to a temporary file in the
 * same folder, which then replaces the target in one move.
 */
using System.Text;

namespace Dorroren.Core.Storage;

/// <summary>Writes a file by writing a temporary sibling and moving it over the target.</summary>
public static class AtomicFile
{
    public static void WriteAllText(string path, string contents) =>
        WriteAllBytes(path, new UTF8Encoding(false).GetBytes(contents));

    public static void WriteAllBytes(string path, byte[] bytes)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        try
        {
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
