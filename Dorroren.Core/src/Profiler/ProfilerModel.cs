/*
 * The ROM profiler's own model: the options of a run, the known profiles it compares a ROM with
 * (ProfilerReference), and what it found (ProfilerResult: a draft profile, findings with their
 * confidence, the certification summary and the family it proved the ROM belongs to).
 */
namespace Dorroren.Core.Profiler;

/// <summary>What a profiler run does besides the static pass.</summary>
public sealed record ProfilerOptions(bool RunMapBuildFeasibility, bool RunRuntimeSoak, int MaxSoakResolveFrames);

/// <summary>A known ROM and its profile, used to recognise and draft profiles for new ROMs.</summary>
public sealed record ProfilerReference(string Name, string RomSha, RomProfile Profile, string ProfileJson);

/// <summary>How a profiler finding was reached.</summary>
public enum FindingConfidence
{
    /// <summary>Worked out from the ROM itself.</summary>
    Deduced,
    /// <summary>Taken from a reference and confirmed at its new place.</summary>
    RePinned,
    /// <summary>Found but doubtful; needs a human look.</summary>
    Flagged,
    /// <summary>Not found.</summary>
    Unknown,
}

/// <summary>One thing the profiler looked for and what it found.</summary>
public sealed record ProfilerFinding(string Field, string Detail, FindingConfidence Confidence);

/// <summary>The certification pass's verdict.</summary>
public sealed record ProfilerCertification(string Summary);

/// <summary>A reference the ROM was proved close to.</summary>
public sealed record ProfilerSibling(string Name);

/// <summary>Which family the ROM was proved to belong to.</summary>
public sealed record ProfilerProof(string? ElcId, ProfilerSibling? NearestSibling);

/// <summary>What a profiler run produced.</summary>
public sealed record ProfilerResult
{
    public RomProfile? Draft { get; init; }
    public string? DraftJson { get; init; }
    public IReadOnlyList<ProfilerFinding> Findings { get; init; } = [];
    public ProfilerCertification? Certification { get; init; }
    public ProfilerProof Prove { get; init; } = new(null, null);
    /// <summary>True when every George RAM cell was re-pinned from a reference.</summary>
    public bool GeorgeMapFullyRePinned { get; init; }
}
