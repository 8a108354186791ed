/*
 * In-place edits of one part of an existing .dorroren file: the machine name, the DIP byte, the
 * jackpot-in-tokens flags, one button's key chord and the sound ROM. Each opens the zip for
 * update, edits the JSON entry as a tree (so every field it does not touch, known or not, is kept
 * exactly) and writes it back. Every Write returns false instead of throwing when the file is
 * read-only, missing, not a bundle, or lacks what the edit needs; the caller then keeps the change
 * for the session only.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dorroren.Core;

namespace Dorroren.Layout;

/// <summary>The shared path of the bundle patchers.</summary>
internal static class BundlePatch
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>
    /// Opens the bundle for update and runs <paramref name="change"/>; false when the file cannot
    /// be written or read as a zip, or when <paramref name="change"/> returns false (nothing is
    /// then changed).
    /// </summary>
    internal static bool Update(string path, Func<ZipArchive, bool> change)
    {
        try
        {
            if (!File.Exists(path) || File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly)) return false;
            using var file = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            using var zip = new ZipArchive(file, ZipArchiveMode.Update);
            return change(zip);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
                                       or JsonException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>Edits the JSON object in <paramref name="entryName"/>; false when the entry is missing or the edit declines.</summary>
    internal static bool EditJson(ZipArchive zip, string entryName, Func<JsonObject, bool> edit)
    {
        var entry = zip.GetEntry(entryName);
        if (entry is null) return false;
        if (JsonNode.Parse(LayoutBundleReader.ReadText(entry)) is not JsonObject root || !edit(root)) return false;
        Replace(zip, entryName, new System.Text.UTF8Encoding(false).GetBytes(root.ToJsonString(Indented)));
        return true;
    }

    internal static bool EditJson(string path, string entryName, Func<JsonObject, bool> edit) =>
        Update(path, zip => EditJson(zip, entryName, edit));

    /// <summary>Replaces (or adds) one entry with <paramref name="bytes"/>.</summary>
    internal static void Replace(ZipArchive zip, string entryName, byte[] bytes)
    {
        zip.GetEntry(entryName)?.Delete();
        LayoutBundleWriter.WriteBytes(zip, entryName, bytes);
    }

    internal static string Indent(JsonNode node) => node.ToJsonString(Indented);
}

/// <summary>Renames the machine in a bundle's layout.json.</summary>
public static class BundleManifestNameWriter
{
    public static bool Write(string path, string name) =>
        BundlePatch.EditJson(path, BundleEntries.Layout, root =>
        {
            root["name"] = name;
            return true;
        });
}

/// <summary>Stores the DIP byte in a bundle's layout.json ("0xNN"; null removes it).</summary>
public static class BundleDipSwitchWriter
{
    public static bool Write(string path, byte? dip) =>
        BundlePatch.EditJson(path, BundleEntries.Layout, root =>
        {
            if (dip is { } value) root["dipSwitches"] = $"0x{value:X2}";
            else root.Remove("dipSwitches");
            return true;
        });
}

/// <summary>Stores the per-prize "jackpot paid in tokens" flags in a bundle's profile.json.</summary>
public static class BundleProfileTokenWriter
{
    public static bool Write(string path, bool[] jackpotInTokens)
    {
        ArgumentNullException.ThrowIfNull(jackpotInTokens);
        return BundlePatch.Update(path, zip =>
        {
            var entry = zip.GetEntry(BundleEntries.Profile);
            if (entry is null || SetFlags(LayoutBundleReader.ReadText(entry), jackpotInTokens) is not { } updated) return false;
            BundlePatch.Replace(zip, BundleEntries.Profile, new System.Text.UTF8Encoding(false).GetBytes(updated));
            return true;
        });
    }

    /// <summary>
    /// The profile JSON with its jackpot-in-tokens flags set, so the open layout's copy of the
    /// profile keeps what the bundle was patched with; null when there is no usable profile.
    /// </summary>
    public static string? SetFlags(string? profileJson, bool[] jackpotInTokens)
    {
        ArgumentNullException.ThrowIfNull(jackpotInTokens);
        if (string.IsNullOrWhiteSpace(profileJson)) return null;
        try
        {
            if (JsonNode.Parse(profileJson) is not JsonObject profile) return null;
            if (profile["dip"] is not JsonObject dip) profile["dip"] = dip = new JsonObject();
            dip["jackpotInTokensByIndex"] = new JsonArray(jackpotInTokens.Select(f => (JsonNode?)JsonValue.Create(f)).ToArray());
            return BundlePatch.Indent(profile);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>Stores one button's key chord in a bundle's layout.json.</summary>
public static class BundleButtonKeyWriter
{
    /// <summary>
    /// Sets the key of button <paramref name="elementId"/> in the drawn cabinet's elements when
    /// <paramref name="activeSkinId"/> is the drawn skin (or none), else in that skin's elements.
    /// A null chord removes the key. False when no such button exists.
    /// </summary>
    public static bool Write(string path, string? activeSkinId, string drawnSkinId, string elementId, KeyChord? chord) =>
        BundlePatch.EditJson(path, BundleEntries.Layout, root =>
        {
            JsonNode? elements = activeSkinId is null || SkinKey.SameSkin(activeSkinId, drawnSkinId)
                ? root["elements"]
                : (root["skins"] as JsonArray)?.OfType<JsonObject>()
                    .FirstOrDefault(s => SkinKey.SameSkin((string?)s["id"], activeSkinId))?["elements"];
            var button = (elements as JsonArray)?.OfType<JsonObject>().FirstOrDefault(e =>
                (string?)e["id"] == elementId && (string?)e["type"] == "button");
            if (button is null) return false;
            if (chord is null) button.Remove("key");
            else button["key"] = new JsonObject { ["key"] = chord.Key, ["modifiers"] = chord.Modifiers };
            return true;
        });
}

/// <summary>Adds or replaces the sound ROM of a bundle.</summary>
public static class BundleSoundRomWriter
{
    /// <summary>The profile.json field naming the sound ROM entry.</summary>
    internal const string SoundRomProperty = "soundRom";

    /// <summary>
    /// Stores <paramref name="rom"/> as <paramref name="entryName"/>, drops the sound ROM it
    /// replaces, binds its SHA-256 as the layout's Sound ROM and points profile.json (when there is
    /// one) at it, all in one update.
    /// </summary>
    public static bool Write(string path, string entryName, byte[] rom)
    {
        ArgumentNullException.ThrowIfNull(rom);
        if (!BundleEntries.IsRomName(entryName)) return false;
        return BundlePatch.Update(path, zip =>
        {
            var layoutEntry = zip.GetEntry(BundleEntries.Layout);
            if (layoutEntry is null || JsonNode.Parse(LayoutBundleReader.ReadText(layoutEntry)) is not JsonObject layout) return false;
            var profileEntry = zip.GetEntry(BundleEntries.Profile);
            var profileJson = profileEntry is null ? null : LayoutBundleReader.ReadText(profileEntry);

            // A bundle has one sound board: the ROM the profile names, the one the Sound binding
            // pins and any ROM named as sound all give way to the new one.
            var roms = layout["roms"] as JsonArray ?? new JsonArray();
            layout["roms"] = roms;
            var soundBinding = roms.OfType<JsonObject>().FirstOrDefault(r => (string?)r["role"] == nameof(RomRole.Sound));
            var oldName = profileJson is null ? null : ReadSoundRom(profileJson);
            var oldSha = (string?)soundBinding?["sha256"];
            foreach (var entry in zip.Entries.Where(e => BundleEntries.IsRomName(e.FullName) && !e.FullName.Contains('/')).ToList())
            {
                if (string.Equals(entry.FullName, oldName, StringComparison.OrdinalIgnoreCase)
                    || RomScanner.IsSoundName(entry.FullName)
                    || (oldSha is not null && string.Equals(AssetHash.Sha256Hex(LayoutBundleReader.ReadBytes(entry)), oldSha, StringComparison.OrdinalIgnoreCase)))
                {
                    entry.Delete();
                }
            }

            BundlePatch.Replace(zip, entryName, rom);
            var sha = AssetHash.Sha256Hex(rom);
            if (soundBinding is null) roms.Add(new JsonObject { ["role"] = nameof(RomRole.Sound), ["sha256"] = sha });
            else soundBinding["sha256"] = sha;
            BundlePatch.Replace(zip, BundleEntries.Layout, new System.Text.UTF8Encoding(false).GetBytes(BundlePatch.Indent(layout)));
            if (SetSoundRom(profileJson, entryName) is { } updated)
            {
                BundlePatch.Replace(zip, BundleEntries.Profile, new System.Text.UTF8Encoding(false).GetBytes(updated));
            }

            return true;
        });
    }

    /// <summary>The profile JSON with its soundRom field set to <paramref name="entryName"/>; null when there is no usable profile.</summary>
    public static string? SetSoundRom(string? profileJson, string entryName)
    {
        if (string.IsNullOrWhiteSpace(profileJson)) return null;
        try
        {
            if (JsonNode.Parse(profileJson) is not JsonObject profile) return null;
            profile[SoundRomProperty] = entryName;
            return BundlePatch.Indent(profile);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The entry name profile.json gives as the sound ROM, or null.</summary>
    internal static string? ReadSoundRom(string profileJson)
    {
        try
        {
            return JsonNode.Parse(profileJson) is JsonObject p && p[SoundRomProperty] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
