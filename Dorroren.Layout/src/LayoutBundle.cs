/*
 * A layout in memory as it travels in a .dorroren file: the manifest, its image assets and ROM
 * images keyed by entry name, the raw profile.json text, and for a club the nested station
 * bundles. The ROM accessors pick the game, sound and page-B images by the SHA-256 the manifest
 * binds for each role, falling back to the entry names (and, for sound, the profile's soundRom
 * field) when a binding has no hash or no image matches it.
 */
using Dorroren.Core;

namespace Dorroren.Layout;

/// <summary>One layout with everything it needs to run.</summary>
public sealed class LayoutBundle
{
    private readonly Dictionary<string, byte[]> _assets;
    private readonly Dictionary<string, byte[]> _roms;

    /// <summary>
    /// Copies <paramref name="assets"/> and <paramref name="roms"/> (either may be null) into
    /// case-insensitive maps, so the bundle never shares the caller's dictionaries.
    /// </summary>
    public LayoutBundle(
        LayoutManifest manifest,
        IEnumerable<KeyValuePair<string, byte[]>>? assets,
        IEnumerable<KeyValuePair<string, byte[]>>? roms,
        IReadOnlyList<LayoutBundle>? nodes = null)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        Manifest = manifest;
        _assets = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, bytes) in assets ?? []) _assets[name] = bytes;
        _roms = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, bytes) in roms ?? []) _roms[name] = bytes;
        Nodes = nodes ?? Array.Empty<LayoutBundle>();
    }

    public LayoutManifest Manifest { get; }

    /// <summary>Image assets keyed by entry name.</summary>
    public IReadOnlyDictionary<string, byte[]> Assets => _assets;

    /// <summary>ROM images keyed by entry name.</summary>
    public IReadOnlyDictionary<string, byte[]> Roms => _roms;

    /// <summary>The raw profile.json, or null when the bundle carries none.</summary>
    public string? ProfileJson { get; set; }

    /// <summary>The station bundles of a club; empty for a single machine.</summary>
    public IReadOnlyList<LayoutBundle> Nodes { get; }

    public bool IsMultiNode => Nodes.Count > 0;

    /// <summary>The bytes of asset <paramref name="name"/>, or null.</summary>
    public byte[]? Asset(string? name) =>
        name is not null && _assets.TryGetValue(name, out var bytes) ? bytes : null;

    /// <summary>
    /// The game ROM: the image matching the Game binding, else the first ROM (by name) that is
    /// neither named as sound nor bound to another role.
    /// </summary>
    public byte[]? GameRom()
    {
        var bound = ByBinding(RomRole.Game);
        if (bound is not null) return bound;
        var otherRoles = Manifest.Roms.Where(r => r.Role != RomRole.Game && !string.IsNullOrEmpty(r.Sha256))
            .Select(r => r.Sha256!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return _roms.Where(r => !RomScanner.IsSoundName(r.Key) && !otherRoles.Contains(AssetHash.Sha256Hex(r.Value)))
            .OrderBy(r => r.Key, StringComparer.OrdinalIgnoreCase)
            .Select(r => r.Value).FirstOrDefault();
    }

    /// <summary>The sound ROM: the Sound binding's image, else the profile's soundRom entry, else a ROM named as sound.</summary>
    public byte[]? SoundRom()
    {
        var bound = ByBinding(RomRole.Sound);
        if (bound is not null) return bound;
        if (ProfileSoundRomName() is { } name && _roms.TryGetValue(name, out var named)) return named;
        return _roms.Where(r => RomScanner.IsSoundName(r.Key))
            .OrderBy(r => r.Key, StringComparer.OrdinalIgnoreCase)
            .Select(r => r.Value).FirstOrDefault();
    }

    /// <summary>The second 16K page of a large game, when the manifest binds one.</summary>
    public byte[]? GamePageBRom() => ByBinding(RomRole.GamePageB);

    private byte[]? ByBinding(RomRole role)
    {
        var sha = Manifest.Roms.FirstOrDefault(r => r.Role == role)?.Sha256;
        if (string.IsNullOrEmpty(sha)) return null;
        return _roms.Values.FirstOrDefault(bytes =>
            string.Equals(AssetHash.Sha256Hex(bytes), sha, StringComparison.OrdinalIgnoreCase));
    }

    private string? ProfileSoundRomName() =>
        string.IsNullOrWhiteSpace(ProfileJson) ? null : BundleSoundRomWriter.ReadSoundRom(ProfileJson);
}
