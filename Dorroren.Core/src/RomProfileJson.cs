/*
 * Reads and writes profile.json, the JSON form of a RomProfile: camelCase names, enums by name,
 * null fields left out, byte lists as number arrays. RomProfileWriter stores an edited profile back
 * into its .dorroren bundle (a zip), keeping the first profile.json it replaces as the "as-shipped"
 * snapshot (profile.original.json) that a revert restores.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dorroren.Core;

/// <summary>profile.json to and from <see cref="RomProfile"/>.</summary>
public static class RomProfileJson
{
    /// <summary>The serializer settings of profile.json.</summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Parses profile.json; throws <see cref="JsonException"/> on malformed or empty input.</summary>
    public static RomProfile Deserialize(string json) =>
        JsonSerializer.Deserialize<RomProfile>(json, Options) ?? throw new JsonException("profile.json is null.");

    /// <summary>Writes a profile as profile.json text.</summary>
    public static string Serialize(RomProfile profile) => JsonSerializer.Serialize(profile, Options);
}

/// <summary>Saves an edited profile into its bundle and restores the as-shipped one.</summary>
public static class RomProfileWriter
{
    /// <summary>Entry name of the profile in a bundle.</summary>
    public const string ProfileEntry = "profile.json";

    /// <summary>Entry name of the as-shipped snapshot kept by the first save.</summary>
    public const string OriginalEntry = "profile.original.json";

    /// <summary>
    /// Writes <paramref name="profile"/> as the bundle's profile.json. The first save keeps the
    /// profile.json it replaces as the snapshot. Refuses (false) a profile pinned to a ROM other
    /// than <paramref name="sha"/>, and returns false when the bundle cannot be written.
    /// </summary>
    public static bool SaveProfile(string bundlePath, RomProfile profile, string sha)
    {
        if (!MatchesRom(profile, sha)) return false;
        try
        {
            using var zip = ZipFile.Open(bundlePath, ZipArchiveMode.Update);
            var current = zip.GetEntry(ProfileEntry);
            if (current is not null && zip.GetEntry(OriginalEntry) is null)
            {
                var shipped = ReadEntry(current);
                WriteEntry(zip, OriginalEntry, shipped);
            }
            WriteEntry(zip, ProfileEntry, RomProfileJson.Serialize(profile));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>True when the bundle holds an as-shipped snapshot to revert to.</summary>
    public static bool HasOriginalSnapshot(string bundlePath)
    {
        try
        {
            using var zip = ZipFile.OpenRead(bundlePath);
            return zip.GetEntry(OriginalEntry) is not null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Puts the as-shipped snapshot back as profile.json and returns it; null when there is no
    /// snapshot, it does not parse, or it is pinned to a ROM other than <paramref name="sha"/>
    /// (an empty <paramref name="sha"/> skips that check).
    /// </summary>
    public static RomProfile? RevertProfile(string bundlePath, string sha)
    {
        try
        {
            using var zip = ZipFile.Open(bundlePath, ZipArchiveMode.Update);
            if (zip.GetEntry(OriginalEntry) is not { } original) return null;
            var json = ReadEntry(original);
            var profile = RomProfileJson.Deserialize(json);
            if (!MatchesRom(profile, sha)) return null;
            WriteEntry(zip, ProfileEntry, json);
            return profile;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            return null;
        }
    }

    private static bool MatchesRom(RomProfile profile, string sha) =>
        string.IsNullOrEmpty(sha) || string.IsNullOrEmpty(profile.DeclaredRomSha256)
        || string.Equals(profile.DeclaredRomSha256, sha, StringComparison.OrdinalIgnoreCase);

    private static string ReadEntry(ZipArchiveEntry entry)
    {
        using var reader = new StreamReader(entry.Open());
        return reader.ReadToEnd();
    }

    private static void WriteEntry(ZipArchive zip, string name, string text)
    {
        zip.GetEntry(name)?.Delete();
        using var writer = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open());
        writer.Write(text);
    }
}

/// <summary>Writes a byte array as a JSON array of numbers and reads it back (also accepts base64 text).</summary>
internal sealed class ByteListJsonConverter : JsonConverter<byte[]>
{
    public override byte[]? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String) return reader.GetBytesFromBase64();
        if (reader.TokenType != JsonTokenType.StartArray) throw new JsonException("Expected an array of bytes.");
        var bytes = new List<byte>();
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            bytes.Add(reader.GetByte());
        return bytes.ToArray();
    }

    public override void Write(Utf8JsonWriter writer, byte[] value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        foreach (var b in value) writer.WriteNumberValue(b);
        writer.WriteEndArray();
    }
}
