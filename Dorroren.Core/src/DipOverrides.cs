/*
 * The user's own edits to a ROM's DIP labels (price labels, prize-structure labels and ladders,
 * DIP 8 labels), kept per ROM SHA in one JSON file and laid over the shipped plan. A null entry
 * anywhere means "keep the shipped value".
 */
using System.Text.Json;

namespace Dorroren.Core;

/// <summary>User edits laid over a <see cref="DipPlan"/>; null fields and null entries keep the baseline.</summary>
public sealed class DipPlanOverride
{
    public string?[]? Cost { get; set; }
    public string?[]? Prize { get; set; }
    public int[]?[]? PrizeLadder { get; set; }
    public string? PayoutOn { get; set; }
    public string? PayoutOff { get; set; }

    /// <summary>True when the override changes nothing.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsEmpty =>
        Cost is null && Prize is null && PrizeLadder is null && PayoutOn is null && PayoutOff is null;

    /// <summary>The baseline plan with these edits applied.</summary>
    public DipPlan ApplyTo(DipPlan baseline) => baseline with
    {
        CostOptions = Merge(baseline.CostOptions, Cost),
        PrizeStructures = Merge(baseline.PrizeStructures, Prize),
        PrizeLadders = Merge<IReadOnlyList<int>>(baseline.PrizeLadders, PrizeLadder),
        PayoutOn = PayoutOn ?? baseline.PayoutOn,
        PayoutOff = PayoutOff ?? baseline.PayoutOff,
    };

    private static IReadOnlyList<T> Merge<T>(IReadOnlyList<T> baseline, IReadOnlyList<T?>? edits) where T : class
    {
        if (edits is null) return baseline;
        var merged = new T[Math.Max(baseline.Count, edits.Count)];
        for (var i = 0; i < merged.Length; i++)
            merged[i] = (i < edits.Count ? edits[i] : null) ?? (i < baseline.Count ? baseline[i] : default!);
        return merged;
    }
}

/// <summary>Per-ROM DIP label overrides, stored as one JSON object keyed by ROM SHA.</summary>
public sealed class DipOverrideStore
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _path;
    private readonly Dictionary<string, DipPlanOverride> _entries;

    /// <summary>Opens (or starts) the store at <paramref name="path"/>; an unreadable file starts empty.</summary>
    public DipOverrideStore(string path)
    {
        _path = path;
        _entries = Load(path);
    }

    /// <summary>The saved override for a ROM, or null when there is none (or no SHA).</summary>
    public DipPlanOverride? Get(string? romSha) =>
        romSha is not null && _entries.TryGetValue(romSha, out var o) ? o : null;

    /// <summary>Saves the override for a ROM; an empty override removes the entry.</summary>
    public void Set(string? romSha, DipPlanOverride value)
    {
        if (string.IsNullOrEmpty(romSha)) return;
        if (value.IsEmpty) _entries.Remove(romSha);
        else _entries[romSha] = value;
        Save();
    }

    /// <summary>Removes a ROM's override.</summary>
    public void Clear(string? romSha)
    {
        if (!string.IsNullOrEmpty(romSha) && _entries.Remove(romSha)) Save();
    }

    private static Dictionary<string, DipPlanOverride> Load(string path)
    {
        try
        {
            if (File.Exists(path)
                && JsonSerializer.Deserialize<Dictionary<string, DipPlanOverride>>(File.ReadAllText(path), Options) is { } read)
                return new Dictionary<string, DipPlanOverride>(read, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
        }
        return new Dictionary<string, DipPlanOverride>(StringComparer.OrdinalIgnoreCase);
    }

    private void Save()
    {
        if (Path.GetDirectoryName(_path) is { Length: > 0 } dir) Directory.CreateDirectory(dir);
        Storage.AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(_entries, Options));
    }
}
