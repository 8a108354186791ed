/*
 * Whole-file writes that never leave a half-written file behind: the bytes go to a temporary file
 * in the same folder, are flushed to disk, and the temporary file is then renamed over the target.
 * A rename inside one folder either happens completely or not at all, so a reader (or the next
 * launch after a crash) sees either the old file or the new one.
 */
using System.Text;

namespace Dorroren.Core.Storage;

/// <summary>Atomic replace-the-whole-file writes (temporary file, flush, rename).</summary>
public static class AtomicFile
{
    /// <summary>Write <paramref name="bytes"/> as the complete new content of <paramref name="path"/>.
    /// On failure the target keeps its previous content and the exception is rethrown.</summary>
    public static void WriteAllBytes(string path, byte[] bytes)
    {
        var full = Path.GetFullPath(path);
        var dir = Path.GetDirectoryName(full)!;
        Directory.CreateDirectory(dir);
        // Same folder as the target, so the final rename never crosses a volume.
        var temp = Path.Combine(dir, "." + Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                // Flush through the OS cache so a power cut after the rename cannot expose an empty file.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, full, overwrite: true);
        }
        catch
        {
            try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>Write <paramref name="text"/> as UTF-8 (no byte-order mark), atomically.</summary>
    public static void WriteAllText(string path, string text) =>
        WriteAllBytes(path, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(text));
}
