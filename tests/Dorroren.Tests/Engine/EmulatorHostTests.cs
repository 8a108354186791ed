/*
 * The machine stand-in driven the way the program drives it: a coin and a button press reach the
 * machine-sound director through the program's own sound pump and snapshots (a refused coin's
 * clank only outside turbo), the battery is kept across hosts and rolled back through a snapshot
 * the way the snapshot window does it, and the reel smoother gets timed samples from a running
 * machine as the render loop feeds it.
 */
using System.Diagnostics;
using Dorroren.Core;
using Dorroren.Core.Render;
using Dorroren.WinUI;
using Xunit;

namespace Dorroren.Tests.Engine;

public sealed class EmulatorHostTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dorroren-engine-").FullName;
    private static readonly byte[] Rom = Enumerable.Range(0, 256).Select(i => (byte)(i * 7)).ToArray();

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void CoinReachesTheSoundDirectorThroughThePumpAndAPressPlaysNothing()
    {
        using var host = new EmulatorHost(Rom, null, Path.Combine(_dir, "battery.nvram"), null, null, null);
        host.Start();
        var director = new MachineSoundDirector(host.MachineSounds, new MachineSoundBank(), host.Cabinet, host.SlideFromBankDisplay, host.PayoutFromTubes);
        using var pump = new MachineSoundPump();
        pump.Register(host, director);
        Thread.Sleep(200); // the first snapshot only sets the director's baseline

        host.PressButton(CabinetButton.Start);
        Thread.Sleep(200);
        Assert.Equal(0, host.MachineSounds.VoicesStarted); // no ROM code runs, so a press starts no game

        host.InsertCoin(CoinDenomination.Coin20p);
        Assert.True(SpinWait.SpinUntil(() => host.MachineSounds.VoicesStarted == 1, 3000));
        Assert.True(host.TryCaptureSnapshot(out var snap));
        Assert.Equal(20, snap.Bank);
        Assert.Equal(1, snap.CoinsToCashbox);
        Assert.Contains("no ROM code runs", host.Status);
    }

    [Fact]
    public void RefusedCoinClanksUnlessTheLastUpdateRanInTurbo()
    {
        using var host = new EmulatorHost(Rom, null, Path.Combine(_dir, "battery.nvram"), null, null, null);
        var director = new MachineSoundDirector(host.MachineSounds, new MachineSoundBank(), host.Cabinet, host.SlideFromBankDisplay, host.PayoutFromTubes);
        host.TryCaptureSnapshot(out var snap);

        director.Update(snap, turbo: true);
        director.NotifyCoinRefused();
        Assert.Equal(0, host.MachineSounds.VoicesStarted);

        director.Update(snap, turbo: false);
        director.NotifyCoinRefused();
        Assert.Equal(1, host.MachineSounds.VoicesStarted);
    }

    [Fact]
    public void BatteryOutlivesTheHostAndASnapshotRollsItBack()
    {
        var battery = Path.Combine(_dir, "battery.nvram");
        using (var first = new EmulatorHost(Rom, null, battery, null, null, null))
            first.InsertCoin(CoinDenomination.Coin50p);

        using var host = new EmulatorHost(Rom, null, battery, null, null, null);
        Assert.Null(host.BatteryNotice);
        // As MainWindow.OnSnapshotSave and OnSnapshotRestore do it.
        var (gamesPlayed, winningsTenP) = host.CaptureMeterState();
        var stats = new SnapshotStats { GamesPlayed = gamesPlayed, WinningsTenP = winningsTenP };
        var snapshotBattery = Path.Combine(_dir, "snap.nvram");
        host.SaveBatterySnapshot(snapshotBattery);
        host.InsertCoin(CoinDenomination.OnePound);
        host.RestoreBatterySnapshot(snapshotBattery, stats.GamesPlayed, stats.WinningsTenP);

        host.TryCaptureSnapshot(out var snap);
        Assert.Equal(50, snap.Bank);
        Assert.Equal(1, snap.CoinsValidated);
    }

    [Fact]
    public void BatteryOfAnotherRomIsNotLoaded()
    {
        var battery = Path.Combine(_dir, "battery.nvram");
        using (var other = new EmulatorHost([1, 2, 3], null, battery, null, null, null))
            other.InsertCoin(CoinDenomination.Coin50p);

        using var host = new EmulatorHost(Rom, null, battery, null, null, null);
        Assert.NotNull(host.BatteryNotice);
        host.TryCaptureSnapshot(out var snap);
        Assert.Equal(0, snap.Bank);
    }

    [Fact]
    public void RunningMachineGivesTheReelSmootherTwoSamples()
    {
        using var host = new EmulatorHost(Rom, null, Path.Combine(_dir, "battery.nvram"), null, null, null);
        host.Start();
        var smoother = new ReelMotionSmoother();
        var positions = new double[3];
        CabinetSnapshot? last = null;
        // As MainWindow.RenderNodeCore feeds it: each distinct snapshot once, then positions for the wall clock.
        Assert.True(SpinWait.SpinUntil(() =>
        {
            host.TryCaptureSnapshot(out var snap);
            if (!ReferenceEquals(snap, last)) smoother.AddSample(snap.EmulatedUs, snap.ReelPositions);
            last = snap;
            return smoother.TryGetPositions((long)(Stopwatch.GetTimestamp() * (1_000_000.0 / Stopwatch.Frequency)), positions);
        }, 1000));
    }
}
