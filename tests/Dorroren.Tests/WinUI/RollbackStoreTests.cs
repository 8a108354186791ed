/*
 * Battery snapshots and save states as the snapshots window uses them: created beside the battery
 * file with their statistics, listed newest first (a save state's row showing its ROM and games),
 * renamed and deleted.
 */
using Dorroren.WinUI;
using Xunit;

namespace Dorroren.Tests.WinUI;

[Collection("DataFolder")]
public class RollbackStoreTests
{
    [Fact]
    public void BatterySnapshotKeepsStatsAndRenamesAndDeletes()
    {
        using var folder = new PortableDataFolder();
        var battery = DorrorenStorage.BatteryPath("battery-m1.nvram");

        var first = BatterySnapshotStore.Create(battery, "Before feature", new SnapshotStats { GamesPlayed = 12, WinningsTenP = 450, LiveMaxDriftLife = -30 });
        File.WriteAllBytes(first.BatteryPath, [1, 2, 3]); // what the host writes
        Thread.Sleep(2);
        var second = BatterySnapshotStore.Create(battery, "After", new SnapshotStats());

        Assert.Equal(Path.Combine(folder.Data, "snapshots", "battery-m1"), Path.GetDirectoryName(first.BatteryPath));
        Assert.Equal([second.Id, first.Id], BatterySnapshotStore.List(battery).Select(s => s.Id));
        var stats = BatterySnapshotStore.ReadStats(first)!;
        Assert.Equal((12, 450L, (long?)-30), (stats.GamesPlayed, stats.WinningsTenP, stats.LiveMaxDriftLife));

        BatterySnapshotStore.Rename(first, "Feature start");
        Assert.Equal("Feature start", BatterySnapshotStore.List(battery).Single(s => s.Id == first.Id).Name);
        Assert.Equal(12, BatterySnapshotStore.ReadStats(first)!.GamesPlayed);

        BatterySnapshotStore.Delete(first);
        Assert.False(File.Exists(first.BatteryPath));
        Assert.Equal([second.Id], BatterySnapshotStore.List(battery).Select(s => s.Id));
    }

    [Fact]
    public void SaveStateRecordsRomAndSkipsUnreadableEntries()
    {
        using var folder = new PortableDataFolder();
        var battery = DorrorenStorage.BatteryPath("battery.nvram");

        var state = SaveStateStore.Create(battery, "Save state 09:30", "ab12", "game.rom", 7, new SnapshotStats { GamesPlayed = 7, WinningsTenP = 90 });
        var info = SaveStateStore.ReadInfo(state)!;
        Assert.Equal(("ab12", "game.rom", 7, 90L), (info.RomSha, info.RomName, info.GamesPlayed, info.Stats!.WinningsTenP));
        Assert.Equal("game.rom · 7 games", new SaveStateRow(state).Detail); // the save-state list's third column

        File.WriteAllText(Path.Combine(Path.GetDirectoryName(state.StatePath)!, "broken.json"), "{ not json");
        Assert.Equal([state.Id], SaveStateStore.List(battery).Select(s => s.Id));
        Assert.Empty(BatterySnapshotStore.List(battery)); // the two stores are kept apart
    }
}
