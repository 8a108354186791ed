/*
 * Renames files with older extensions to newer ones in three places: the data folder, each
 * snapshot subfolder, and the resolved layouts folder. Nothing runs for an Arcade child. Run gives
 * the data and layouts areas separate try blocks, so a failure in one still lets the other be
 * processed. RenameByExtension does the per-file work and swallows each failed move on its own, so
 * one locked file does not stop the rest.
 */
namespace Dorroren.WinUI;

/// <summary>
/// One-shot rename of state and layout files from their older extensions to
/// the current ones: battery <c>.dorroren</c> files (live and in the snapshot
/// folders) become <c>.nvram</c>, layout <c>.dorroren.zip</c> files become
/// <c>.dorroren</c>, and <c>.dorroren.zip.autosave</c> files become
/// <c>.dorroren.autosave</c>.
///
/// <para>Idempotent: a directory with no matching files is a no-op, and an
/// existing destination is never overwritten.</para>
/// </summary>
internal static class LegacyExtensionMigration
{
    public static void Run(bool isArcadeChild)
    {
        // The Arcade child adopts the real install's files and must not
        // migrate them itself.
        if (isArcadeChild) return;

        try
        {
            var dataDir = DorrorenStorage.DataDirectory;

            // Live state files + rotating snapshots (in DataDirectory/snapshots).
            RenameByExtension(dataDir, "battery*.dorroren", ".dorroren", ".nvram");
            var snapshotDir = Path.Combine(dataDir, "snapshots");
            if (Directory.Exists(snapshotDir))
            {
                foreach (var sub in Directory.EnumerateDirectories(snapshotDir))
                    RenameByExtension(sub, "*.dorroren", ".dorroren", ".nvram");
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        try
        {
            var layoutsDir = LayoutsLocation.Resolve();
            if (layoutsDir is not null && Directory.Exists(layoutsDir))
            {
                // ZIPs first (.dorroren.zip -> .dorroren), then any leftover
                // autosave (.dorroren.zip.autosave -> .dorroren.autosave).
                RenameByExtension(layoutsDir, "*.dorroren.zip", ".dorroren.zip", ".dorroren");
                // The suffix check in RenameByExtension keeps the first pass from renaming
                // autosave files even if the wildcard lists them, so each pass renames only its
                // own kind.
                RenameByExtension(layoutsDir, "*.dorroren.zip.autosave",
                                  ".dorroren.zip.autosave", ".dorroren.autosave");
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static void RenameByExtension(string dir, string pattern,
                                          string oldSuffix, string newSuffix)
    {
        foreach (var src in Directory.EnumerateFiles(dir, pattern))
        {
            // The suffix test is case-insensitive, and the slice keeps the rest of the name's
            // casing: Game.DORROREN.ZIP becomes Game.dorroren.
            if (!src.EndsWith(oldSuffix, StringComparison.OrdinalIgnoreCase)) continue;
            var newName = src[..^oldSuffix.Length] + newSuffix;
            // Never overwrite an existing destination - if both exist the user
            // is already on the new file and the legacy file is a leftover.
            if (File.Exists(newName)) continue;
            try { File.Move(src, newName); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
