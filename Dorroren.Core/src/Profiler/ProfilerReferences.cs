/*
 * Gathers the reference profiles the profiler compares a new ROM with: every profiles/*.profile.json
 * under the layouts folder. Each reference is keyed by its ROM's SHA-256: the profile's declared
 * hash when it has one, otherwise the hash of the ROM file its hardware block names in the ROMs
 * folder. A profile that cannot be read or tied to a ROM is skipped.
 */
using System.Security.Cryptography;

namespace Dorroren.Core.Profiler;

/// <summary>Loads the profiler's reference profiles from disk.</summary>
public static class ProfilerReferences
{
    public static IReadOnlyList<ProfilerReference> Load(string? layoutsFolder, string? romsFolder)
    {
        var result = new List<ProfilerReference>();
        var profiles = layoutsFolder is null ? null : Path.Combine(layoutsFolder, "profiles");
        if (profiles is null || !Directory.Exists(profiles)) return result;
        foreach (var path in Directory.EnumerateFiles(profiles, "*.profile.json").Order(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var json = File.ReadAllText(path);
                var profile = RomProfileJson.Deserialize(json);
                var sha = profile.DeclaredRomSha256 ?? RomFileSha(romsFolder, profile.Hardware?.Rom);
                if (!string.IsNullOrEmpty(sha))
                    result.Add(new ProfilerReference(Path.GetFileName(path)[..^".profile.json".Length], sha.ToLowerInvariant(), profile, json));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException)
            {
                // An unreadable profile is simply not a reference.
            }
        }
        return result;
    }

    private static string? RomFileSha(string? romsFolder, string? romName)
    {
        if (romsFolder is null || string.IsNullOrEmpty(romName)) return null;
        var rom = Path.Combine(romsFolder, Path.GetFileName(romName));
        return File.Exists(rom) ? Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(rom))) : null;
    }
}
