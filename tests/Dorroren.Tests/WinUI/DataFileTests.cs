/*
 * Files the program keeps in its data folder: the lifetime drift watermarks beside a battery file,
 * and the diagnostic log channels (named per day, off until enabled, their own files pruned by
 * age), which the machine fills while they are on.
 */
using Dorroren.Core;
using Dorroren.WinUI;
using Xunit;

namespace Dorroren.Tests.WinUI;

/// <summary>
/// Runs in the "DataFolder" collection so its PortableDataFolder does not clash with other tests
/// that change the data folder.
/// </summary>
[Collection("DataFolder")]
public class DataFileTests
{
    [Fact]
    public void DriftWatermarksRoundTripBesideTheBattery()
    {
        using var folder = new PortableDataFolder();
        var battery = DorrorenStorage.BatteryPath("battery-x.nvram");
        var values = new DriftWatermarkValues { LiveMaxDriftLifePence = 1250, LiveMinDriftLifePence = -80, MaxDriftLifeTenP = 31, LongestLosingStreakEver = 9 };

        // Save writes a sidecar file beside the battery path, and Load must return a record equal
        // to the one saved, negative pence included.
        DriftWatermarkStore.Save(battery, values);
        Assert.Equal(values, DriftWatermarkStore.Load(battery));

        // A truncated sidecar makes Load return null rather than throw; Delete then removes the
        // sidecar.
        File.WriteAllText(DriftWatermarkStore.SidecarPath(battery), "{\"LiveMaxDriftLifePence\": ");
        Assert.Null(DriftWatermarkStore.Load(battery));
        DriftWatermarkStore.Delete(battery);
        Assert.False(File.Exists(DriftWatermarkStore.SidecarPath(battery)));
    }

    [Fact]
    public void LogChannelsWriteOnlyWhenOnAndOldLogsArePruned()
    {
        using var folder = new PortableDataFolder();
        var logs = Directory.CreateDirectory(Path.Combine(folder.Data, "logs")).FullName;
        // Under RetentionDays 7, an eight-day-old file named like a George log is pruned. A user's
        // notes.txt of the same age stays, so pruning touches only the program's own log names.
        var old = Path.Combine(logs, "george_20200101.log");
        File.WriteAllText(old, "old");
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-8));
        var userFile = Path.Combine(logs, "notes.txt");
        File.WriteAllText(userFile, "mine");
        File.SetLastWriteTimeUtc(userFile, DateTime.UtcNow.AddDays(-8));

        LogManager.Initialise(new LoggingSettings { PlaySession = true, RetentionDays = 7 });

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(userFile));
        // George is off in these settings, so OpenWriter returns null and nothing is written.
        Assert.Null(LogManager.OpenWriter(LogChannel.George));
        // The slash in session key "a/b" becomes '_' in the file name, which carries today's local
        // date.
        var path = LogManager.PathFor(LogChannel.PlaySession, "a/b");
        Assert.Equal(Path.Combine(logs, $"play_log_a_b_{DateTime.Now:yyyyMMdd}.csv"), path);
        using (var writer = LogManager.OpenWriter(LogChannel.PlaySession, "a/b")!) writer.WriteLine("spin");
        Assert.Equal("spin", File.ReadAllText(path!).Trim());

        // LogManager keeps its settings across calls, so this resets every channel to off for
        // later tests.
        LogManager.Initialise(new LoggingSettings()); // back to all channels off
    }

    [Fact]
    public void MachineFillsOnlyTheChannelsThatAreOn()
    {
        using var folder = new PortableDataFolder();
        using var host = new EmulatorHost([1, 2, 3], null, DorrorenStorage.BatteryPath("battery.nvram"), null, null, null);
        // The same actions run twice, once with only George on and once with only PlaySession on;
        // each channel must end up with exactly one file of two lines.
        foreach (var settings in new[] { new LoggingSettings { George = true }, new LoggingSettings { PlaySession = true } })
        {
            LogManager.Initialise(settings);
            host.PressButton(CabinetButton.Start);
            host.InsertCoin(CoinDenomination.Coin20p);
            host.EngageGeorge();
            host.DisengageGeorge();
        }
        LogManager.Initialise(new LoggingSettings());

        var logs = Path.Combine(folder.Data, "logs");
        Assert.Equal(2, File.ReadAllLines(Directory.GetFiles(logs, "george_*").Single()).Length);
        Assert.Equal(2, File.ReadAllLines(Directory.GetFiles(logs, "play_log_*").Single()).Length);
    }
}
