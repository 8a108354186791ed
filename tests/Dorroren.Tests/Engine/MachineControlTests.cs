/*
 * Machine control as the main window drives the engine: a factory reset leaves no credit, meters
 * or resumable session behind, and a save state brings back the credit it held.
 */
using Dorroren.Core;
using Dorroren.Core.Storage;
using Dorroren.Tests.WinUI;
using Dorroren.WinUI;
using Xunit;

namespace Dorroren.Tests.Engine;

/// <summary>
/// xUnit does not run tests of one collection in parallel. Tests that share the data folder join
/// DataFolder so their battery files cannot collide.
/// </summary>
[Collection("DataFolder")]
public sealed class MachineControlTests
{
    /// <summary>
    /// Every host here uses the same image, because a battery written for another ROM is not
    /// loaded.
    /// </summary>
    private static readonly byte[] Rom = Enumerable.Range(0, 512).Select(i => (byte)(i * 13)).ToArray();

    [Fact]
    public void FactoryResetLeavesNoCreditMetersOrResumableSession()
    {
        using var folder = new PortableDataFolder();
        var otherBattery = DorrorenStorage.BatteryPath("battery-other.nvram");
        // This host saves a resume state when it finishes and is disposed before the reset. It
        // leaves a £1 credit and a resumable session on disk for ClearAllBatteries to remove.
        using (var unloaded = new EmulatorHost(Rom, null, otherBattery, null, null, null) { SaveResumeStateOnFinish = true })
            unloaded.InsertCoin(CoinDenomination.OnePound);
        using var loaded = new EmulatorHost(Rom, null, DorrorenStorage.BatteryPath("battery.nvram"), null, null, null);
        loaded.InsertCoin(CoinDenomination.Coin50p);

        // As MainWindow.ResetLayouts: every loaded node is cleared, then every battery file goes.
        loaded.ClearRamAndReset();
        // Clearing RAM only wipes the live host. Deleting the battery files also removes what the
        // disposed host wrote, so the order is host first, then files.
        DorrorenStorage.ClearAllBatteries();

        loaded.TryCaptureSnapshot(out var wiped);
        Assert.Equal((0, 0, 0L), (wiped.Bank, wiped.CashMeter, wiped.CashboxPence));
        using var reopened = new EmulatorHost(Rom, null, otherBattery, null, null, null);
        // After the files are gone there is no session to resume, and the reopened host starts
        // with no credit.
        Assert.False(reopened.TryRestoreResumeState());
        reopened.TryCaptureSnapshot(out var fresh);
        Assert.Equal(0, fresh.Bank);
    }

    [Fact]
    public void SaveStateBringsBackTheCreditItHeld()
    {
        using var folder = new PortableDataFolder();
        var battery = DorrorenStorage.BatteryPath("battery.nvram");
        using var host = new EmulatorHost(Rom, null, battery, null, null, null);
        host.InsertCoin(CoinDenomination.Coin20p);

        // As MainWindow.OnSaveStateSave and OnSaveStateRestore.
        var (games, won) = host.CaptureMeterState();
        // The state's record is created first, and its StatePath then receives the captured bytes.
        // The meters captured above travel in its stats so the restore can put them back.
        var state = SaveStateStore.Create(battery, "Before", host.RomSha, host.RomName, games, new SnapshotStats { GamesPlayed = games, WinningsTenP = won });
        AtomicFile.WriteAllBytes(state.StatePath, host.CaptureSaveState());
        // The £1 added after saving must be gone once the state is restored, leaving the 20p it
        // held.
        host.InsertCoin(CoinDenomination.OnePound);
        var bytes = File.ReadAllBytes(state.StatePath);
        var stats = SaveStateStore.ReadInfo(state)!.Stats!;
        // A null result from RestoreSaveState is the success case here, after which the bank reads
        // the saved 20.
        Assert.Null(host.RestoreSaveState(bytes, stats.GamesPlayed, stats.WinningsTenP));
        host.TryCaptureSnapshot(out var snap);
        Assert.Equal(20, snap.Bank);
    }
}
