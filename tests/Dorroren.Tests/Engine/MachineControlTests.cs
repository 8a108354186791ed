/*
 * Machine control as the main window drives the engine: a refused coin (slot not wired, or coin
 * lockout reached) clanks once through the window's refusal hook, a factory reset leaves no credit,
 * meters or resumable session behind, and a save state goes back only onto its own ROM.
 */
using Dorroren.Core;
using Dorroren.Core.Storage;
using Dorroren.Tests.WinUI;
using Dorroren.WinUI;
using Xunit;

namespace Dorroren.Tests.Engine;

[Collection("DataFolder")]
public sealed class MachineControlTests
{
    private static readonly byte[] Rom = Enumerable.Range(0, 512).Select(i => (byte)(i * 13)).ToArray();

    [Fact]
    public void RefusedCoinClanksOnceAndLockoutStopsCrediting()
    {
        using var folder = new PortableDataFolder();
        var profile = new RomProfile
        {
            Name = "t",
            Coins = new CoinLoom { TwentyPence = new CoinLine(0, 1) },
            CoinLockout = new CoinLockoutPlan(0x100, 40),
        };
        using var host = new EmulatorHost(Rom, null, DorrorenStorage.BatteryPath("battery.nvram"), profile, null, null);
        host.Start();
        var director = new MachineSoundDirector(host.MachineSounds, new MachineSoundBank(), host.Cabinet, host.SlideFromBankDisplay, host.PayoutFromTubes);
        using var pump = new MachineSoundPump();
        pump.Register(host, director);
        var refusals = 0;
        // As MainWindow wires it.
        host.CoinRefused = () => { refusals++; if (!host.EffectiveTurbo) director.NotifyCoinRefused(); };
        Thread.Sleep(200); // the first snapshot only sets the director's baseline

        host.InsertCoin(CoinDenomination.Coin10p); // no 10p line in the loom
        Thread.Sleep(200);
        Assert.Equal(1, host.MachineSounds.VoicesStarted);

        for (var i = 0; i < 3; i++) host.InsertCoin(CoinDenomination.Coin20p);
        host.TryCaptureSnapshot(out var snap);
        Assert.Equal((40, 2), (snap.Bank, refusals));
    }

    [Fact]
    public void FactoryResetLeavesNoCreditMetersOrResumableSession()
    {
        using var folder = new PortableDataFolder();
        var otherBattery = DorrorenStorage.BatteryPath("battery-other.nvram");
        using (var unloaded = new EmulatorHost(Rom, null, otherBattery, null, null, null) { SaveResumeStateOnFinish = true })
            unloaded.InsertCoin(CoinDenomination.OnePound);
        using var loaded = new EmulatorHost(Rom, null, DorrorenStorage.BatteryPath("battery.nvram"), null, null, null);
        loaded.InsertCoin(CoinDenomination.Coin50p);

        // As MainWindow.ResetLayouts: every loaded node is cleared, then every battery file goes.
        loaded.ClearRamAndReset();
        DorrorenStorage.ClearAllBatteries();

        loaded.TryCaptureSnapshot(out var wiped);
        Assert.Equal((0, 0, 0L), (wiped.Bank, wiped.CashMeter, wiped.CashboxPence));
        using var reopened = new EmulatorHost(Rom, null, otherBattery, null, null, null);
        Assert.False(reopened.TryRestoreResumeState());
        reopened.TryCaptureSnapshot(out var fresh);
        Assert.Equal(0, fresh.Bank);
    }

    [Fact]
    public void SaveStateRestoresOntoItsOwnRomOnly()
    {
        using var folder = new PortableDataFolder();
        var battery = DorrorenStorage.BatteryPath("battery.nvram");
        using var host = new EmulatorHost(Rom, null, battery, null, null, null);
        host.InsertCoin(CoinDenomination.Coin20p);

        // As MainWindow.OnSaveStateSave and OnSaveStateRestore.
        var (games, won) = host.CaptureMeterState();
        var state = SaveStateStore.Create(battery, "Before", host.RomSha, host.RomName, games, new SnapshotStats { GamesPlayed = games, WinningsTenP = won });
        AtomicFile.WriteAllBytes(state.StatePath, host.CaptureSaveState());
        host.InsertCoin(CoinDenomination.OnePound);
        var bytes = File.ReadAllBytes(state.StatePath);
        var stats = SaveStateStore.ReadInfo(state)!.Stats!;
        Assert.Null(host.RestoreSaveState(bytes, stats.GamesPlayed, stats.WinningsTenP));
        host.TryCaptureSnapshot(out var snap);
        Assert.Equal(20, snap.Bank);

        using var other = new EmulatorHost([1, 2, 3], null, DorrorenStorage.BatteryPath("battery-x.nvram"), null, null, null);
        Assert.Contains("another ROM", other.RestoreSaveState(bytes, 0, 0));
    }
}
