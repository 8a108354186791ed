/*
 * The .dorroren file format. A bundle is a zip: layout.json (the manifest, required), profile.json
 * (the ROM profile, optional), ROM images (.rom/.bin entries) and image assets, each under its own
 * name. A club adds one folder per station: every manifest node with an entry prefix holds a
 * whole station bundle (its own layout.json, profile, ROMs and assets) under that prefix. The
 * writer builds the zip in a temporary file beside the target and moves it into place, so a failed
 * save never leaves a half-written bundle.
 */
using System.IO.Compression;
using System.Text;

namespace Dorroren.Layout;

/// <summary>Names of the entries a bundle is made of.</summary>
public static class BundleEntries
{
    public const string Layout = "layout.json";

    public const string Profile = "profile.json";

    /// <summary>True for a ROM image entry: a name ending .rom or .bin.</summary>
    public static bool IsRomName(string entryName) =>
        entryName.EndsWith(".rom", StringComparison.OrdinalIgnoreCase)
        || entryName.EndsWith(".bin", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Reads .dorroren bundles. Throws on anything that is not a readable bundle.</summary>
public static class LayoutBundleReader
{
    public static LayoutBundle ReadFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Read(stream);
    }

    public static LayoutBundle Read(Stream stream)
    {
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
        return ReadAt(zip, "");
    }

    /// <summary>Reads the bundle whose entries sit under <paramref name="prefix"/>, with its station bundles.</summary>
    private static LayoutBundle ReadAt(ZipArchive zip, string prefix)
    {
        var layout = zip.GetEntry(prefix + BundleEntries.Layout)
                     ?? throw new InvalidDataException($"The bundle has no {prefix}{BundleEntries.Layout}.");
        var manifest = LayoutSchema.Deserialize(ReadText(layout));
        var stationPrefixes = manifest.Nodes
            .Where(n => !string.IsNullOrEmpty(n.EntryPrefix))
            .Select(n => prefix + n.EntryPrefix)
            .ToList();

        var assets = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        var roms = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        string? profileJson = null;
        foreach (var entry in zip.Entries)
        {
            if (!entry.FullName.StartsWith(prefix, StringComparison.Ordinal) || entry.FullName.EndsWith('/')) continue;
            if (stationPrefixes.Any(p => entry.FullName.StartsWith(p, StringComparison.Ordinal))) continue;
            var name = entry.FullName[prefix.Length..];
            if (name == BundleEntries.Layout) continue;
            if (name == BundleEntries.Profile) profileJson = ReadText(entry);
            else if (BundleEntries.IsRomName(name)) roms[name] = ReadBytes(entry);
            else assets[name] = ReadBytes(entry);
        }

        var nodes = stationPrefixes.Select(p => ReadAt(zip, p)).ToList();
        return new LayoutBundle(manifest, assets, roms, nodes) { ProfileJson = profileJson };
    }

    internal static string ReadText(ZipArchiveEntry entry)
    {
        using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
        return reader.ReadToEnd();
    }

    internal static byte[] ReadBytes(ZipArchiveEntry entry)
    {
        using var source = entry.Open();
        using var copy = new MemoryStream();
        source.CopyTo(copy);
        return copy.ToArray();
    }
}

/// <summary>Writes .dorroren bundles.</summary>
public static class LayoutBundleWriter
{
    /// <summary>
    /// Writes <paramref name="bundle"/> to <paramref name="path"/>, replacing any file there. Each
    /// station bundle goes under the entry prefix of the matching prefixed manifest node, in order.
    /// </summary>
    public static void WriteFile(LayoutBundle bundle, string path)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        var full = Path.GetFullPath(path);
        var temp = full + ".saving";
        try
        {
            using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var zip = new ZipArchive(file, ZipArchiveMode.Create))
            {
                WriteAt(zip, bundle, "");
            }

            File.Move(temp, full, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private static void WriteAt(ZipArchive zip, LayoutBundle bundle, string prefix)
    {
        var stationPrefixes = bundle.Manifest.Nodes
            .Where(n => !string.IsNullOrEmpty(n.EntryPrefix))
            .Select(n => n.EntryPrefix)
            .ToList();
        if (stationPrefixes.Count != bundle.Nodes.Count)
        {
            throw new InvalidOperationException(
                $"The manifest lists {stationPrefixes.Count} station node(s) but the bundle holds {bundle.Nodes.Count}.");
        }

        WriteText(zip, prefix + BundleEntries.Layout, LayoutJson.Serialize(bundle.Manifest));
        if (bundle.ProfileJson is not null) WriteText(zip, prefix + BundleEntries.Profile, bundle.ProfileJson);
        foreach (var (name, bytes) in bundle.Roms) WriteBytes(zip, prefix + name, bytes);
        foreach (var (name, bytes) in bundle.Assets) WriteBytes(zip, prefix + name, bytes);
        for (int i = 0; i < bundle.Nodes.Count; i++)
        {
            WriteAt(zip, bundle.Nodes[i], prefix + stationPrefixes[i]);
        }
    }

    internal static void WriteText(ZipArchive zip, string name, string text) =>
        WriteBytes(zip, name, new UTF8Encoding(false).GetBytes(text));

    internal static void WriteBytes(ZipArchive zip, string name, byte[] bytes)
    {
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        using var target = entry.Open();
        target.Write(bytes);
    }
}
