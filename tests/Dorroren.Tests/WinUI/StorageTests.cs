/*
 * The data folder's one-shot jobs and whole-file writes: the first-run factory reset driven by the
 * installer's sentinel, the legacy extension migration, and atomic replacement of a file.
 */
using Dorroren.Core.Storage;
using Dorroren.WinUI;
using Xunit;

namespace Dorroren.Tests.WinUI;

/// <summary>
/// This class joins the DataFolder collection because PortableDataFolder changes a process-wide
/// environment variable, so these tests must not overlap with others that do the same.
/// </summary>
[Collection("DataFolder")]
public class StorageTests
{
    [Fact]
    public void FirstRunResetWipesSettingsAndBatteriesOncePerInstall()
    {
        using var folder = new PortableDataFolder();
        // The sentinel sits in the test binaries' own folder, not in the temporary data folder, so
        // the finally block has to delete it.
        var marker = Path.Combine(AppContext.BaseDirectory, "install.marker");
        var settings = Path.Combine(folder.Data, "settings.json");
        var battery = Path.Combine(folder.Data, "battery-x.nvram");
        var sidecar = battery + ".lifestats.json";
        // This file matches neither the settings name nor the battery name, and it must survive
        // the reset.
        var layoutCache = Path.Combine(folder.Data, "keep.txt");
        foreach (var f in new[] { settings, battery, sidecar, layoutCache }) File.WriteAllText(f, "old");
        try
        {
            File.WriteAllText(marker, "setup 1");
            // The first run with a new sentinel deletes settings.json, the battery file and the
            // battery's ".lifestats.json" sidecar.
            InstallDefaults.ApplyIfFirstInstall(isArcadeChild: false);
            Assert.False(File.Exists(settings));
            Assert.False(File.Exists(battery));
            Assert.False(File.Exists(sidecar));
            Assert.True(File.Exists(layoutCache));

            // The next launch of the same install keeps what the user has since saved.
            File.WriteAllText(settings, "new");
            // The sentinel has not changed, so this second call must leave the newly saved
            // settings alone.
            InstallDefaults.ApplyIfFirstInstall(isArcadeChild: false);
            Assert.True(File.Exists(settings));

            // A fresh install (sentinel rewritten) resets again.
            File.WriteAllText(marker, "setup 2");
            // Moving the write time a minute ahead keeps the rewritten sentinel's timestamp apart
            // from the first one, even when both writes fall within the same file-system tick.
            File.SetLastWriteTimeUtc(marker, DateTime.UtcNow.AddMinutes(1));
            InstallDefaults.ApplyIfFirstInstall(isArcadeChild: false);
            Assert.False(File.Exists(settings));
        }
        finally
        {
            File.Delete(marker);
        }
    }

    [Fact]
    public void LegacyExtensionsAreRenamedWithoutOverwriting()
    {
        using var folder = new PortableDataFolder();
        // LayoutsDir is nullable, and the test relies on portable mode giving it a value.
        var layouts = Directory.CreateDirectory(PortableMode.LayoutsDir!).FullName;
        var snapshotDir = Directory.CreateDirectory(Path.Combine(folder.Data, "snapshots", "battery")).FullName;
        File.WriteAllText(Path.Combine(folder.Data, "battery.dorroren"), "legacy");
        // battery-a.dorroren collides with an existing battery-a.nvram. The current file must keep
        // its content, and the legacy file stays where it is.
        File.WriteAllText(Path.Combine(folder.Data, "battery-a.dorroren"), "legacy");
        File.WriteAllText(Path.Combine(folder.Data, "battery-a.nvram"), "current");
        // Snapshot subfolders are migrated as well as the data folder's top level.
        File.WriteAllText(Path.Combine(snapshotDir, "s1.dorroren"), "snap");
        // For layouts, ".dorroren.zip" becomes ".dorroren", and the ".autosave" suffix is kept
        // after the new name.
        File.WriteAllText(Path.Combine(layouts, "Game.dorroren.zip"), "zip");
        File.WriteAllText(Path.Combine(layouts, "Game.dorroren.zip.autosave"), "auto");

        LegacyExtensionMigration.Run(isArcadeChild: false);

        Assert.Equal("legacy", File.ReadAllText(Path.Combine(folder.Data, "battery.nvram")));
        Assert.Equal("current", File.ReadAllText(Path.Combine(folder.Data, "battery-a.nvram")));
        Assert.True(File.Exists(Path.Combine(folder.Data, "battery-a.dorroren")));
        Assert.True(File.Exists(Path.Combine(snapshotDir, "s1.nvram")));
        Assert.Equal("zip", File.ReadAllText(Path.Combine(layouts, "Game.dorroren")));
        Assert.Equal("auto", File.ReadAllText(Path.Combine(layouts, "Game.dorroren.autosave")));
    }

    [Fact]
    public void AtomicWriteReplacesWholeFileAndLeavesNothingBehindOnFailure()
    {
        using var folder = new PortableDataFolder();
        var path = Path.Combine(folder.Data, "settings.json");
        // The old content is longer than the new, so a write that only overwrote in place would
        // leave a tail behind.
        File.WriteAllText(path, "a much longer old content");
        AtomicFile.WriteAllText(path, "{}");
        Assert.Equal("{}", File.ReadAllText(path));

        // The target is a folder: the rename fails, the folder stays and no temporary file is left.
        var blocked = Directory.CreateDirectory(Path.Combine(folder.Data, "blocked")).FullName;
        // Only a failure is required here. ThrowsAny accepts any exception type.
        Assert.ThrowsAny<Exception>(() => AtomicFile.WriteAllBytes(blocked, [1, 2, 3]));
        Assert.True(Directory.Exists(blocked));
        // Listing the data folder proves that no temporary file was left. Order() makes the
        // comparison independent of the enumeration order.
        Assert.Equal(["blocked", "settings.json"], Directory.EnumerateFileSystemEntries(folder.Data).Select(Path.GetFileName).Order());
    }
}
