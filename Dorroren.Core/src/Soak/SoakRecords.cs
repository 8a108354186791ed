/*
 * The soak run's own model: what a run is asked to do (SoakConfig), how far it has got
 * (SoakProgress), how it ended (SoakResult, SoakOutcome) and the multi-seed "accurate RTP" summary
 * (AccurateRtpProgress, AccurateRtpResult, AccurateRtpVerdict). Money counted in tenths of a pound
 * ends in TenP (10p units); StakePence is in pence. These are plain records: whoever runs the
 * machine fills them in, the soak dialog only reads them.
 */
namespace Dorroren.Core.Soak;

/// <summary>What one soak run is asked to do.</summary>
public sealed record SoakConfig
{
    /// <summary>Spins to play before the run stops.</summary>
    public int TargetSpins { get; init; } = 10_000;

    /// <summary>How far (in percentage points) the realised RTP may sit from the target and still pass.</summary>
    public double RtpTolerancePercent { get; init; } = 2.0;

    /// <summary>Seed for the machine's randomness sources; null keeps whatever sources are installed.</summary>
    public uint? Seed { get; init; }
}

/// <summary>How a soak run ended.</summary>
public enum SoakOutcome
{
    Pass,
    Fail,
    /// <summary>Every health check passed but the realised RTP missed the target band.</summary>
    RtpMissOtherwiseHealthy,
    /// <summary>The run could not be played at all (shown as SKIP).</summary>
    Skipped,
}

/// <summary>A soak run's running totals, reported while it plays.</summary>
public record SoakProgress
{
    public int Spins { get; init; }
    public int TargetSpins { get; init; }
    public string PriceLabel { get; init; } = "";
    public long StakePence { get; init; }
    public long WageredTenP { get; init; }
    public long WinningsTenP { get; init; }
    public long DriftTenP { get; init; }
    public long DriftMinTenP { get; init; }
    public long DriftMaxTenP { get; init; }
    public double RtpPercent { get; init; }
    public int TargetPercent { get; init; }
    public double EtaSeconds { get; init; }
}

/// <summary>A finished (or stopped) soak run: its final totals and verdict.</summary>
public sealed record SoakResult : SoakProgress
{
    public SoakOutcome Outcome { get; init; }
    public IReadOnlyList<string> Failures { get; init; } = [];
    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// <summary>True when spins were played but the winnings meter never moved.</summary>
    public bool WinningsStuck { get; init; }

    /// <summary>
    /// Builds the verdict from the totals: no spins is a skip, a stuck winnings meter a failure, an
    /// RTP outside <paramref name="tolerancePercent"/> of the target an advisory, otherwise a pass.
    /// </summary>
    public static SoakResult From(SoakProgress totals, double tolerancePercent)
    {
        var fails = new List<string>();
        var warnings = new List<string>();
        var stuck = totals.Spins > 0 && totals.WinningsTenP == 0;
        if (stuck) fails.Add("winnings meter never moved");
        SoakOutcome outcome;
        if (totals.Spins == 0)
        {
            warnings.Add("no spins were played");
            outcome = SoakOutcome.Skipped;
        }
        else if (fails.Count > 0) outcome = SoakOutcome.Fail;
        else if (Math.Abs(totals.RtpPercent - totals.TargetPercent) > tolerancePercent) outcome = SoakOutcome.RtpMissOtherwiseHealthy;
        else outcome = SoakOutcome.Pass;
        return new SoakResult
        {
            Spins = totals.Spins, TargetSpins = totals.TargetSpins, PriceLabel = totals.PriceLabel,
            StakePence = totals.StakePence, WageredTenP = totals.WageredTenP, WinningsTenP = totals.WinningsTenP,
            DriftTenP = totals.DriftTenP, DriftMinTenP = totals.DriftMinTenP, DriftMaxTenP = totals.DriftMaxTenP,
            RtpPercent = totals.RtpPercent, TargetPercent = totals.TargetPercent,
            Outcome = outcome, Failures = fails, Warnings = warnings, WinningsStuck = stuck,
        };
    }
}

/// <summary>Progress of a multi-seed accurate-RTP run, summed over its seeds.</summary>
public sealed record AccurateRtpProgress
{
    public double AggregateSpins { get; init; }
    public double AggregateTargetSpins { get; init; }
    public string Detail { get; init; } = "";
}

/// <summary>Verdict of an accurate-RTP run.</summary>
public enum AccurateRtpVerdict
{
    OnTarget,
    RtpMiss,
    Inconclusive,
}

/// <summary>The multi-seed accurate-RTP summary and its per-seed soak results.</summary>
public sealed record AccurateRtpResult
{
    public int SeedCount { get; init; }
    public int UsableCount { get; init; }
    public int StallCount { get; init; }
    public int TargetSpins { get; init; }
    public double? MeanRtpPercent { get; init; }
    public double? SpreadRtpPercent { get; init; }
    public int TargetPercent { get; init; }
    public double RtpTolerancePercent { get; init; }
    public long WorstDriftMinTenP { get; init; }
    public long WorstDriftMaxTenP { get; init; }
    public IReadOnlyList<SoakResult> Seeds { get; init; } = [];
    public AccurateRtpVerdict Verdict { get; init; }
}
