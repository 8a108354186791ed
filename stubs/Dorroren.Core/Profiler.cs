/*
 * STAND-IN for the machine engine's ROM profiler: this file executes no ROM code. The real
 * profiler disassembles and runs a ROM to find its RAM map, lamps and win plan. The stand-in only
 * does what needs no engine: it hashes the ROM and, when a reference has the same SHA-256, drafts
 * that reference's profile; everything else is reported as not found.
 */
using System.Security.Cryptography;

namespace Dorroren.Core.Profiler;

/// <summary>Profiles a ROM against the known references (stand-in: recognition by SHA-256 only).</summary>
public static class ProfilerEngine
{
    public static ProfilerResult Profile(string fileName, byte[] rom, IReadOnlyList<ProfilerReference> references,
        ProfilerOptions options, Action<string> progress)
    {
        progress($"Hashing {fileName}...");
        var sha = Convert.ToHexStringLower(SHA256.HashData(rom));
        progress($"Comparing with {references.Count} reference profiles...");
        var match = references.FirstOrDefault(r => string.Equals(r.RomSha, sha, StringComparison.OrdinalIgnoreCase));
        var findings = new List<ProfilerFinding>();
        if (match is not null)
            findings.Add(new ProfilerFinding("Profile", $"ROM is identical to reference {match.Name}", FindingConfidence.Deduced));
        else
            findings.Add(new ProfilerFinding("Profile", "no reference has this ROM; the stand-in engine cannot analyse ROM code", FindingConfidence.Unknown));
        if (options.RunRuntimeSoak)
            findings.Add(new ProfilerFinding("Runtime soak", "not run: the machine engine is a stand-in (0 frames executed)", FindingConfidence.Unknown));
        progress("Done.");
        return new ProfilerResult
        {
            Draft = match?.Profile,
            DraftJson = match?.ProfileJson,
            Findings = findings,
            Certification = null,
            Prove = new ProfilerProof(match?.Profile.ElcId, match is null ? null : new ProfilerSibling(match.Name)),
            GeorgeMapFullyRePinned = false,
        };
    }
}

/// <summary>The profiler's entry point under its other name; same as <see cref="ProfilerEngine.Profile"/>.</summary>
public static class Profiler
{
    public static ProfilerResult ProfileRom(string fileName, byte[] rom, IReadOnlyList<ProfilerReference> references,
        ProfilerOptions options, Action<string> progress) => ProfilerEngine.Profile(fileName, rom, references, options, progress);
}
