/*
 * Persists a battery image's lifetime drift watermarks as indented JSON in a sidecar file whose
 * path is the battery path plus a fixed suffix. Save, Load and Delete all derive that path through
 * SidecarPath and swallow I/O and access errors, so a missing or locked sidecar never throws to
 * callers. Load also turns malformed JSON into null.
 */
using System.Text.Json;

namespace Dorroren.WinUI;

/// <summary>Reads and writes the drift-watermark sidecar stored beside a battery image.</summary>
internal static class DriftWatermarkStore
{
    private const string SidecarSuffix = ".lifestats.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    /// <summary>
    /// Plain concatenation: "battery1.nvram" becomes "battery1.nvram.lifestats.json", which is the
    /// name ClearAllBatteries' second pattern deletes.
    /// </summary>
    public static string SidecarPath(string batteryPath) => batteryPath + SidecarSuffix;

    public static void Save(string batteryPath, DriftWatermarkValues values)
    {
        try
        {
            var path = SidecarPath(batteryPath);
            var dir = Path.GetDirectoryName(path);
            // For a bare file name GetDirectoryName gives an empty string, so nothing is created
            // and the write goes relative to the current directory.
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(path, JsonSerializer.Serialize(values, JsonOptions));
        }
        catch (IOException) { /* sidecar unavailable */ }
        catch (UnauthorizedAccessException) { /* sidecar unavailable */ }
    }

    public static void Delete(string batteryPath)
    {
        try
        {
            var path = SidecarPath(batteryPath);
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (IOException) { /* in use or unavailable */ }
        catch (UnauthorizedAccessException) { /* protected or unavailable */ }
    }

    /// <summary>Load the sidecar, or null when it is missing, unreadable or malformed.</summary>
    public static DriftWatermarkValues? Load(string batteryPath)
    {
        try
        {
            var path = SidecarPath(batteryPath);
            if (!File.Exists(path))
                return null;
            return JsonSerializer.Deserialize<DriftWatermarkValues>(File.ReadAllText(path), JsonOptions);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (JsonException) { return null; }
    }
}

/// <summary>Lifetime drift watermarks persisted in the battery sidecar.</summary>
internal sealed record DriftWatermarkValues
{
    /// <summary>
    /// Keeps 1 when the JSON omits it, because the initializer runs before deserialization sets the
    /// properties that are present.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public long? LiveMaxDriftLifePence { get; init; }
    public long? LiveMinDriftLifePence { get; init; }
    public int? MaxDriftLifeTenP { get; init; }
    public int? MinDriftLifeTenP { get; init; }
    public int? LongestLosingStreakEver { get; init; }
}
