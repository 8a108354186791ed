/*
 * Turns bundle files into the start-screen catalogue by opening each as a zip archive, reading its
 * required layout.json and optional profile.json, and summarising the result as a GalleryMachine.
 * Scan passes every path through TryRead, keeps the non-null results, then hands them to Build for
 * grouping and ordering. Any failure while reading a bundle makes TryRead return null, so one bad
 * file only drops that bundle and never stops the scan.
 */
using System.IO.Compression;
using System.Text.Json;

namespace Dorroren.Layout.Gallery;

/// <summary>
/// The state-select model: bundles grouped into collapsible families, machines compared by
/// headline jackpot, standalone bundles under "Other".
/// </summary>
public sealed record GalleryCatalogue(IReadOnlyList<GalleryFamily> Families)
{
    /// <summary>
    /// Flattens the families in their sorted order, so machines come out family by family.
    /// </summary>
    public IEnumerable<GalleryMachine> AllMachines => Families.SelectMany(f => f.Machines);

    public static GalleryCatalogue Scan(IEnumerable<string> bundlePaths)
    {
        var machines = new List<GalleryMachine>();
        foreach (var path in bundlePaths)
        {
            var machine = TryRead(path);
            if (machine is not null) machines.Add(machine);
        }

        return Build(machines);
    }

    /// <summary>Group machines into families: ranked families first by FamilyRank, unranked ones
    /// (such as "Other") after them by name; within each family machines are ordered by jackpot, name.</summary>
    public static GalleryCatalogue Build(IEnumerable<GalleryMachine> machines)
    {
        // A family's rank is the smallest positive FamilyRank among its machines, so ranks {0, 3,
        // 2} give 2, while {0, 0} give int.MaxValue and that family sorts after every ranked one.
        // Machines without a HeadlineConfig sort as jackpot 0, which puts them first within their
        // family.
        var families = machines
            .GroupBy(m => string.IsNullOrWhiteSpace(m.Family) ? "Other" : m.Family)
            .Select(g => new GalleryFamily(
                g.Key,
                g.Select(m => m.FamilyAccent).FirstOrDefault(a => !string.IsNullOrEmpty(a)) ?? string.Empty,
                g.OrderBy(m => m.HeadlineConfig?.JackpotPounds ?? 0)
                    .ThenBy(m => m.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .ToList()))
            .OrderBy(f => f.Machines.Select(m => m.FamilyRank).Where(r => r > 0).DefaultIfEmpty(int.MaxValue).Min())
            .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return new GalleryCatalogue(families);
    }

    /// <summary>Read one bundle's gallery view; null if it isn't a readable Dorroren bundle.</summary>
    public static GalleryMachine? TryRead(string bundlePath)
    {
        try
        {
            using var file = File.OpenRead(bundlePath);
            using var zip = new ZipArchive(file, ZipArchiveMode.Read);
            // A zip without layout.json is not treated as a bundle.
            var layoutEntry = zip.GetEntry("layout.json");
            if (layoutEntry is null) return null;

            LayoutManifest manifest;
            using (var reader = new StreamReader(layoutEntry.Open()))
                manifest = LayoutJson.Deserialize(reader.ReadToEnd());

            // A missing or unparsable profile gives null here, which leaves the bundle readable
            // from its layout alone.
            var profile = TryReadProfile(zip);

            // Display name: profile identity wins over the seed "Untitled".
            var name = string.IsNullOrWhiteSpace(manifest.Name) || manifest.Name == "Untitled"
                ? profile?.ModelName ?? Path.GetFileNameWithoutExtension(bundlePath)
                : manifest.Name;

            // Family + rank: the family is a property of the emulated GAME (all ROMs of one game
            // group together), the rank its order among families on the start screen, and the
            // accent its themed color. All three live in the profile. Standalone bundles (no
            // profile) land under "Other".
            var family = string.IsNullOrWhiteSpace(profile?.Family) ? "Other" : profile!.Family!;
            var familyAccent = profile?.FamilyAccent ?? string.Empty;
            var familyRank = profile?.FamilyRank ?? 0;

            // The layout's cabinet wins unless it is Unknown; the profile's cabinet is used next,
            // and Unknown only when neither has one.
            var cabinet = manifest.Cabinet != Core.Cabinet.Unknown ? manifest.Cabinet : profile?.Cabinet ?? Core.Cabinet.Unknown;

            // A layout with no DIP byte is read as 0.
            var dip = manifest.DipSwitches ?? (byte)0;
            var configs = profile?.Dip.EnumerateConfigs(dip) ?? Array.Empty<Core.MachineConfig>();
            // The profile's config for this DIP byte comes first, then the first enumerated
            // config; with no profile the result is null.
            var config = profile?.Dip.ConfigForDip(dip) ?? configs.FirstOrDefault();

            return new GalleryMachine(
                BundlePath: bundlePath,
                DisplayName: name!,
                RomName: profile?.Name ?? string.Empty,
                Family: family,
                FamilyAccent: familyAccent,
                FamilyRank: familyRank,
                Cabinet: cabinet,
                DefaultSkinIsPhoto: !string.IsNullOrEmpty(manifest.DefaultSkinId),
                DefaultSkinId: manifest.DefaultSkinId,
                LayoutDipByte: dip,
                Configs: configs,
                HeadlineConfig: config);
        }
        catch
        {
            // This catch covers file, zip-format and JSON errors alike.
            return null; // not a bundle / unreadable — silently skipped
        }
    }

    /// <summary>
    /// Its own try/catch keeps profile failures from rejecting a bundle whose layout read
    /// correctly.
    /// </summary>
    private static Core.RomProfile? TryReadProfile(ZipArchive zip)
    {
        var entry = zip.GetEntry("profile.json");
        if (entry is null) return null;
        try
        {
            using var reader = new StreamReader(entry.Open());
            return Core.RomProfileJson.Deserialize(reader.ReadToEnd());
        }
        catch
        {
            return null;
        }
    }
}
