/*
 * STAND-IN for the machine engine (continued): this file executes no ROM code. The DIP switches
 * and the DIP plan derived from the ROM profile, the George autoplay settings, and the club and
 * community (OXO/OSR) wiring between hosts. George cannot play a machine that runs nothing: once
 * engaged it reports the machine stuck after a short wait and lets go. Engaging and letting go are
 * written to the George log channel.
 */
using System.Globalization;
using Dorroren.Core;
using Dorroren.Core.Autoplay;
using Dorroren.Core.Soak;

namespace Dorroren.WinUI;

public sealed partial class EmulatorHost
{
    private int _percentLinkIndex = -1;
    private DipPlanOverride? _dipOverride;
    private IReadOnlyList<bool>? _jackpotInTokens;
    private int _osrPercent = OsrPercentOptions[^1];
    private Timer? _georgeWatch;

    // ---- DIP switches and plan ----

    /// <summary>A copy of the DIP switches as they are now.</summary>
    public DipSwitches SnapshotDipSwitches()
    {
        var copy = new DipSwitches();
        lock (_sync) copy.LoadByte((byte)(_machine.DipSwitches.PackedValue ?? 0));
        return copy;
    }

    /// <summary>Flips one switch (1-8); like the real bank, the game sees it at its next reset.</summary>
    public void SetDipSwitch(int switchNo, bool on)
    {
        lock (_sync) { _machine.DipSwitches.Set(switchNo, on); Changed(); }
    }

    public void ApplyDipByte(byte value)
    {
        lock (_sync) { _machine.DipSwitches.LoadByte(value); Changed(); }
    }

    /// <summary>The profile's shipped DIP plan.</summary>
    public DipPlan BaseDipPlan { get; }

    /// <summary>The plan in force: the shipped plan with the user's override and the percentage link applied.</summary>
    public DipPlan DipPlan { get; private set; }

    /// <summary>Re-derives <see cref="DipPlan"/> from the shipped plan and <paramref name="dipOverride"/> (null = defaults).</summary>
    public void RefreshDipPlan(DipPlanOverride? dipOverride)
    {
        lock (_sync)
        {
            _dipOverride = dipOverride;
            var plan = _jackpotInTokens is { } tokens ? BaseDipPlan with { JackpotInTokensByIndex = tokens } : BaseDipPlan;
            if (dipOverride is { IsEmpty: false }) plan = dipOverride.ApplyTo(plan);
            if (PercentLinksSettable && _percentLinkIndex >= 0) plan = plan.WithForcedPercentIndex(_percentLinkIndex);
            DipPlan = plan;
            Changed();
        }
    }

    /// <summary>Sets which prizes are paid in tokens, then re-derives the plan with <paramref name="dipOverride"/>.</summary>
    public void SetJackpotInTokens(bool[] flags, DipPlanOverride? dipOverride)
    {
        _jackpotInTokens = (bool[])flags.Clone();
        RefreshDipPlan(dipOverride);
    }

    /// <summary>The eight switch labels from the profile.</summary>
    public IReadOnlyList<string> DipLabels => Profile.DipLabels;

    /// <summary>Decoded switch groups for machines whose DIPs are not the standard economics; the profile names none.</summary>
    public IReadOnlyList<DipEconomicGroup> DipEconomicGroups => [];

    /// <summary>
    /// The switches set cost, percentage, prize and payout: the plan names the four costs (DIP 1/2),
    /// the four prize structures and their four ladders (DIP 6/7) that the economics editor shows.
    /// </summary>
    public bool DipsControlEconomics =>
        BaseDipPlan is { CostOptions.Count: >= 4, PrizeStructures.Count: >= 4, PrizeLadders.Count: >= 4 };

    /// <summary>The percentage is set by links (a forced table row) rather than DIP 3-5.</summary>
    public bool PercentLinksSettable => BaseDipPlan.ForcedPercentIndex is not null && BaseDipPlan.Percentages.Count > 1;

    /// <summary>The table row the links select; -1 when links are not settable.</summary>
    public int PercentLinkIndex => !PercentLinksSettable ? -1 : _percentLinkIndex >= 0 ? _percentLinkIndex : BaseDipPlan.ForcedPercentIndex ?? 0;

    public void SetPercentLinkIndex(int index)
    {
        if (!PercentLinksSettable || index < 0 || index >= BaseDipPlan.Percentages.Count) return;
        _percentLinkIndex = index;
        RefreshDipPlan(_dipOverride);
    }

    /// <summary>
    /// The stand-in's DIP roundtrip: lays the current DIP byte's checks out from the plan
    /// (nothing is measured, so every check is "not probed") and writes them as a report in the
    /// dipverify-results folder beside the battery.
    /// </summary>
    public DipVerifyRoundtrip RunDipVerifyRoundtrip()
    {
        if (_gameRom is null)
            return new DipVerifyRoundtrip(false, "No ROM is loaded, so there is nothing to verify.", "", new DipVerifyRomResult());
        var config = new DipVerifyConfig { OnlyDipByte = SnapshotDipSwitches().PackedValue, Soak = new SoakConfig { TargetSpins = 0 } };
        var rom = DipVerifyRunner.VerifyRom(_gameRom, Profile with { Dip = DipPlan }, RomSha, RomName, config, 1, _ => { }, CancellationToken.None);
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var (report, _, _) = DipVerifyReport.Write(new DipVerifyReportData
        {
            Roms = [rom],
            TargetSpins = config.Soak.TargetSpins,
            RtpTolerancePercent = config.Soak.RtpTolerancePercent,
            Threads = 1,
        }, Path.Combine(Root, "dipverify-results"), stamp);
        return new DipVerifyRoundtrip(true, StandInNote + "; nothing was measured.", report, rom);
    }

    // ---- OSR community percentage ----

    /// <summary>The community percentages an OSR master can be set to.</summary>
    public static IReadOnlyList<int> OsrPercentOptions { get; } = [70, 72, 74, 76, 78, 80, 82, 84];

    /// <summary>Only an OSR community master takes a community percentage.</summary>
    public bool OsrPercentSettable => IsOsrCommunityMaster;

    public int OsrPercent => _osrPercent;

    public void SetOsrPercent(int percent)
    {
        if (!OsrPercentOptions.Contains(percent)) throw new ArgumentOutOfRangeException(nameof(percent), percent, "Not an OSR percentage option.");
        _osrPercent = percent;
    }

    // ---- George autoplay ----

    public bool GeorgeEngaged { get; private set; }
    public GeorgePlayStyle GeorgePlayStyle { get; private set; }
    public int? GeorgeStopAfterSpins { get; private set; }
    public long? GeorgeDriftStopTenP { get; set; }
    public bool GeorgeCollectAtZeroCredit { get; private set; }
    public bool GeorgeYieldToPeerFeature { get; private set; }
    public bool GeorgeKeepsHopperFilled { get; set; }

    // The stand-in plays no spins, so the drift and spin-limit stops never come.
#pragma warning disable CS0067
    public event Action? GeorgeStoppedOnDrift;
    public event Action? GeorgeStoppedOnSpinLimit;
#pragma warning restore CS0067
    public event Action? GeorgeStoppedOnMachineStuck;

    /// <summary>
    /// Engages George. No spin can start on the stand-in, so after two seconds without one George
    /// lets go and raises <see cref="GeorgeStoppedOnMachineStuck"/> (on a worker thread).
    /// </summary>
    public void EngageGeorge()
    {
        lock (_sync)
        {
            if (GeorgeEngaged) return;
            GeorgeEngaged = true;
            var gamesAtStart = _machine.GamesPlayed;
            _georgeWatch = new Timer(_ =>
            {
                lock (_sync)
                {
                    if (!GeorgeEngaged || _machine.GamesPlayed != gamesAtStart) return;
                    GeorgeEngaged = false;
                }
                Log(LogChannel.George, "let go: machine stuck, no spin started in 2 s");
                GeorgeStoppedOnMachineStuck?.Invoke();
            }, null, 2000, Timeout.Infinite);
        }
        Log(LogChannel.George, $"engaged, play style {GeorgePlayStyle}");
    }

    public void DisengageGeorge()
    {
        bool wasEngaged;
        lock (_sync)
        {
            wasEngaged = GeorgeEngaged;
            GeorgeEngaged = false;
            _georgeWatch?.Dispose();
            _georgeWatch = null;
        }
        if (wasEngaged) Log(LogChannel.George, "disengaged");
    }

    public void SetGeorgePlayStyle(GeorgePlayStyle style) => GeorgePlayStyle = style;
    public void SetGeorgeStopAfterSpins(int? spins) => GeorgeStopAfterSpins = spins;
    public void SetGeorgeCollectAtZeroCredit(bool on) => GeorgeCollectAtZeroCredit = on;
    public void SetGeorgeYieldToPeerFeature(bool on) => GeorgeYieldToPeerFeature = on;

    // ---- club and community links ----

    /// <summary>The ROM is an OXO community station; the stand-in recognises no community games.</summary>
    public bool IsOxoCommunityStation => false;
    public bool IsOxoPatternGame => false;
    public bool HasOxoTurntable => false;
    public bool IsOsrCommunityMaster => false;

    /// <summary>Starts a club: stations adopted after this share one group when <paramref name="grouped"/>.</summary>
    public void BeginClubGroup(bool grouped)
    {
        lock (_sync) { _clubGrouped = grouped; _clubStations.Clear(); }
    }

    public void EnableOsrMasterRing() => _osrRing = true;

    /// <summary>Links <paramref name="station"/> to this master as station <paramref name="stationNo1Based"/>.</summary>
    public void AdoptClubStation(EmulatorHost station, int stationNo1Based)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(stationNo1Based, 1);
        lock (_sync) _clubStations.Add((station, stationNo1Based));
    }

    /// <summary>Appends the club links (group, ring, each station's ROM) to a diagnostics file.</summary>
    public void AppendClubLinkDiagnostics(string path)
    {
        var lines = new List<string> { "", "Club links:", $"  grouped={_clubGrouped} osrRing={_osrRing} stations={_clubStations.Count}" };
        lock (_sync)
            foreach (var (host, number) in _clubStations)
                lines.Add(string.Create(CultureInfo.InvariantCulture, $"  station {number}: {host.RomName} ({host.RomSha})"));
        File.AppendAllLines(path, lines);
    }
}

/// <summary>The outcome of <see cref="EmulatorHost.RunDipVerifyRoundtrip"/>.</summary>
public sealed record DipVerifyRoundtrip(bool Available, string Message, string ReportPath, DipVerifyRomResult Rom);
