/*
 * The DIP verification model: what a run checks (DipVerifyConfig), how far it is (DipVerifyProgress)
 * and what it found for one ROM (DipVerifyRomResult with its stake, percentage and prize checks).
 * Each check carries a DipVerifyVerdict. Plain records: the runner fills them in, the dialog and
 * the report writer read them.
 */
namespace Dorroren.Core.Soak;

/// <summary>The verdict of one DIP check.</summary>
public enum DipVerifyVerdict
{
    Confirmed,
    Mismatch,
    Advisory,
    Fail,
    Unreadable,
    NotProbed,
}

/// <summary>What a DIP verification run checks.</summary>
public sealed record DipVerifyConfig
{
    /// <summary>The soak each percentage setting is played with.</summary>
    public SoakConfig Soak { get; init; } = new();

    /// <summary>When set, only this packed DIP byte is checked.</summary>
    public byte? OnlyDipByte { get; init; }

    public bool RunPercentPhase { get; init; } = true;
    public bool RunStakePhase { get; init; } = true;
}

/// <summary>One progress report of a DIP verification run.</summary>
public sealed record DipVerifyProgress(string Phase, int Completed, int Total, string Detail);

/// <summary>The stake check of one cost setting (DIP1/2).</summary>
public sealed record DipStakeCheck
{
    public int CostIndex { get; init; }
    public byte DipByte { get; init; }
    public string CostLabel { get; init; } = "";
    /// <summary>Credits the machine gave for the inserted money; negative when it could not be read.</summary>
    public int CreditsApplied { get; init; } = -1;
    public int InsertedPence { get; init; }
    public double? RealisedPencePerCredit { get; init; }
    public DipVerifyVerdict Verdict { get; init; }
}

/// <summary>Which percentage setting a sweep plays.</summary>
public sealed record DipPercentSpec(string SelectorLabel, int SelectorIndex, byte DipByte, int TargetPercent);

/// <summary>One percentage setting played by a soak, with how far the realised RTP sat from the claim.</summary>
public sealed record DipPercentSweep(DipPercentSpec Spec, SoakResult? Soak, double DeltaPercent);

/// <summary>The check of one percentage setting.</summary>
public sealed record DipPercentCheck(DipPercentSweep Sweep, DipVerifyVerdict Verdict);

/// <summary>One prize on a ladder and whether a win of that size was seen.</summary>
public sealed record DipPrizeEntry(int PrizeGbp, bool Observed);

/// <summary>The check of one prize structure (DIP6/7).</summary>
public sealed record DipPrizeCheck
{
    public int PrizeIndex { get; init; }
    public IReadOnlyList<DipPrizeEntry> Entries { get; init; } = [];
    /// <summary>Win amounts seen that are not on the ladder.</summary>
    public IReadOnlyList<int> OffLadderWins { get; init; } = [];
    public DipVerifyVerdict Verdict { get; init; }
}

/// <summary>Everything a DIP verification found for one ROM.</summary>
public sealed record DipVerifyRomResult
{
    public string RomFile { get; init; } = "";
    public string RomSha { get; init; } = "";
    public IReadOnlyList<DipStakeCheck> Stakes { get; init; } = [];
    public IReadOnlyList<DipPercentCheck> Percents { get; init; } = [];
    public IReadOnlyList<DipPrizeCheck> Prizes { get; init; } = [];
    public string PayoutOffLabel { get; init; } = "";
    public string PayoutOnLabel { get; init; } = "";
    /// <summary>Why the percentage phase was skipped; null when it ran.</summary>
    public string? SkipReason { get; init; }
}
