/*
 * The once-per-install reset. The installer drops a sentinel file beside the program; the first
 * launch after that install deletes the settings files and the machine diagnostics (battery images
 * and their sidecars) and writes a stamp naming the sentinel it acted on. Later launches find a
 * stamp that matches the sentinel and do nothing, until the next install rewrites the sentinel.
 */
using System.Globalization;

namespace Dorroren.Core.Storage;

/// <summary>Wipes settings and machine diagnostics once after each fresh install.</summary>
public static class FirstRunFactoryReset
{
    /// <summary>
    /// When the sentinel exists and the stamp does not record this sentinel, delete every file in
    /// <paramref name="settingsPaths"/> and every file matching each (folder, pattern) of
    /// <paramref name="diagnosticGlobs"/>, then write the stamp. Returns true when the reset ran.
    /// A file that cannot be deleted is skipped; the stamp is still written so the reset is not retried.
    /// </summary>
    public static bool ApplyIfNeeded(
        string sentinelPath,
        string stampPath,
        string[] settingsPaths,
        (string dir, string pattern)[] diagnosticGlobs)
    {
        if (!File.Exists(sentinelPath)) return false;

        var identity = SentinelIdentity(sentinelPath);
        if (File.Exists(stampPath) && File.ReadAllText(stampPath).Trim() == identity) return false;

        foreach (var path in settingsPaths)
            TryDelete(path);

        foreach (var (dir, pattern) in diagnosticGlobs)
        {
            if (!Directory.Exists(dir)) continue;
            foreach (var file in Directory.EnumerateFiles(dir, pattern))
                TryDelete(file);
        }

        AtomicFile.WriteAllText(stampPath, identity);
        return true;
    }

    /// <summary>What tells one install from the next: the sentinel's creation and write times and
    /// its content (an installer may copy the same file with its packaged write time each time, but
    /// the copy is created anew).</summary>
    private static string SentinelIdentity(string sentinelPath)
    {
        var written = File.GetCreationTimeUtc(sentinelPath).Ticks.ToString(CultureInfo.InvariantCulture) + "/" +
                      File.GetLastWriteTimeUtc(sentinelPath).Ticks.ToString(CultureInfo.InvariantCulture);
        var content = File.ReadAllText(sentinelPath).Trim().ReplaceLineEndings(" ");
        return written + " " + content;
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (IOException) { /* in use: left as it is */ }
        catch (UnauthorizedAccessException) { /* protected: left as it is */ }
    }
}
