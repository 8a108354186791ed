/*
 * Named battery snapshots and full-machine save states, kept beside the machine's battery file:
 *   <battery folder>/snapshots/<battery name>/<id>.nvram + <id>.json   (BatterySnapshotStore)
 *   <battery folder>/savestates/<battery name>/<id>.state + <id>.json  (SaveStateStore)
 * The .json holds the name, the capture time and the play statistics taken with it, and is written
 * atomically; the data file itself is written by the caller (the host saves the battery, the save
 * state goes through AtomicFile). Ids sort by capture time. Lists come newest first and skip
 * entries whose .json is missing or unreadable.
 */
using System.Globalization;
using System.Text.Json;
using Dorroren.Core;
using Dorroren.Core.Storage;

namespace Dorroren.WinUI;

/// <summary>Named copies of a machine's battery RAM, with the statistics captured alongside.</summary>
internal static class BatterySnapshotStore
{
    private sealed record Meta(string Name, DateTime CapturedUtc, SnapshotStats? Stats);

    public static IReadOnlyList<BatterySnapshot> List(string batteryPath) =>
        SidecarFiles.List<Meta>(Folder(batteryPath))
            .Select(e => new BatterySnapshot(e.Id, e.Meta.Name, e.Meta.CapturedUtc, Path.ChangeExtension(e.JsonPath, ".nvram")))
            .ToList();

    /// <summary>Record a new snapshot; the caller then saves the battery to its <c>BatteryPath</c>.</summary>
    public static BatterySnapshot Create(string batteryPath, string name, SnapshotStats stats)
    {
        var (id, captured) = SidecarFiles.NewId();
        var json = Path.Combine(Folder(batteryPath), id + ".json");
        SidecarFiles.Write(json, new Meta(name, captured, stats));
        return new BatterySnapshot(id, name, captured, Path.ChangeExtension(json, ".nvram"));
    }

    public static void Rename(BatterySnapshot snapshot, string name)
    {
        var json = Path.ChangeExtension(snapshot.BatteryPath, ".json");
        var meta = SidecarFiles.Read<Meta>(json) ?? new Meta(name, snapshot.CapturedUtc, null);
        SidecarFiles.Write(json, meta with { Name = name });
    }

    public static void Delete(BatterySnapshot snapshot)
    {
        SidecarFiles.Delete(snapshot.BatteryPath);
        SidecarFiles.Delete(Path.ChangeExtension(snapshot.BatteryPath, ".json"));
    }

    /// <summary>The statistics captured with the snapshot, or null when none were recorded.</summary>
    public static SnapshotStats? ReadStats(BatterySnapshot snapshot) =>
        SidecarFiles.Read<Meta>(Path.ChangeExtension(snapshot.BatteryPath, ".json"))?.Stats;

    private static string Folder(string batteryPath) => SidecarFiles.Folder(batteryPath, "snapshots");
}

/// <summary>What a save state recorded besides the machine bytes.</summary>
internal sealed record SaveStateInfo(string Name, DateTime CapturedUtc, string? RomSha, string? RomName, int GamesPlayed, SnapshotStats? Stats);

/// <summary>Named full-machine save states of one machine.</summary>
internal static class SaveStateStore
{
    public static IReadOnlyList<SaveState> List(string batteryPath) =>
        SidecarFiles.List<SaveStateInfo>(Folder(batteryPath))
            .Select(e => new SaveState(e.Id, e.Meta.Name, e.Meta.CapturedUtc, Path.ChangeExtension(e.JsonPath, ".state")))
            .ToList();

    /// <summary>Record a new save state; the caller then writes the machine bytes to its <c>StatePath</c>.</summary>
    public static SaveState Create(string batteryPath, string name, string? romSha, string? romName, int gamesPlayed, SnapshotStats stats)
    {
        var (id, captured) = SidecarFiles.NewId();
        var json = Path.Combine(Folder(batteryPath), id + ".json");
        SidecarFiles.Write(json, new SaveStateInfo(name, captured, romSha, romName, gamesPlayed, stats));
        return new SaveState(id, name, captured, Path.ChangeExtension(json, ".state"));
    }

    public static void Rename(SaveState state, string name)
    {
        var json = Path.ChangeExtension(state.StatePath, ".json");
        var info = SidecarFiles.Read<SaveStateInfo>(json) ?? new SaveStateInfo(name, state.CapturedUtc, null, null, 0, null);
        SidecarFiles.Write(json, info with { Name = name });
    }

    public static void Delete(SaveState state)
    {
        SidecarFiles.Delete(state.StatePath);
        SidecarFiles.Delete(Path.ChangeExtension(state.StatePath, ".json"));
    }

    /// <summary>The recorded details, or null when the .json is missing or unreadable.</summary>
    public static SaveStateInfo? ReadInfo(SaveState state) =>
        SidecarFiles.Read<SaveStateInfo>(Path.ChangeExtension(state.StatePath, ".json"));

    private static string Folder(string batteryPath) => SidecarFiles.Folder(batteryPath, "savestates");
}

/// <summary>The shared file handling of the two stores.</summary>
file static class SidecarFiles
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static string Folder(string batteryPath, string kind) => Path.Combine(
        Path.GetDirectoryName(Path.GetFullPath(batteryPath))!, kind, Path.GetFileNameWithoutExtension(batteryPath));

    /// <summary>A new id ("yyyyMMdd-HHmmss-fff-xxxxxx", UTC) and its capture time.</summary>
    public static (string Id, DateTime CapturedUtc) NewId()
    {
        var now = DateTime.UtcNow;
        return (now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N")[..6], now);
    }

    public static IEnumerable<(string Id, string JsonPath, T Meta)> List<T>(string folder) where T : class
    {
        if (!Directory.Exists(folder)) return [];
        return Directory.EnumerateFiles(folder, "*.json")
            .Select(path => (Id: Path.GetFileNameWithoutExtension(path), JsonPath: path, Meta: Read<T>(path)))
            .Where(e => e.Meta is not null)
            .OrderByDescending(e => e.Id, StringComparer.Ordinal)
            .Select(e => (e.Id, e.JsonPath, e.Meta!))
            .ToList();
    }

    public static T? Read<T>(string path) where T : class
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    public static void Write<T>(string path, T meta) => AtomicFile.WriteAllText(path, JsonSerializer.Serialize(meta, Options));

    public static void Delete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
