/*
 * Reel artwork for a new layout built from a ROM. ReelThemeDonor borrows the reel-symbol bitmaps
 * of another bundle of the same game in the Layouts folder; PlaceholderReelArt draws a plain
 * bitmap per symbol (a colour per pay rank) when no donor exists. Both return the images keyed by
 * asset name and the reel theme (pay code -> asset name) a manifest stores.
 */
using Dorroren.Core;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Dorroren.Layout;

/// <summary>Finds reel art for a game among the installed bundles.</summary>
public static class ReelThemeDonor
{
    /// <summary>
    /// The reel theme and its images from the first bundle under <paramref name="layoutsDir"/>
    /// (by path) whose game ROM binding is <paramref name="romSha"/>, else the first whose profile
    /// has the same catalogue id, counting only bundles whose every theme image is present.
    /// Empty when there is none; unreadable bundles are skipped.
    /// </summary>
    public static (IReadOnlyDictionary<string, byte[]> Images, IReadOnlyDictionary<int, string> Frames) FromFolder(
        string? layoutsDir, RomProfile profile, string romSha)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var none = (Images: (IReadOnlyDictionary<string, byte[]>)new Dictionary<string, byte[]>(),
            Frames: (IReadOnlyDictionary<int, string>)new Dictionary<int, string>());
        if (string.IsNullOrEmpty(layoutsDir) || !Directory.Exists(layoutsDir)) return none;

        (IReadOnlyDictionary<string, byte[]>, IReadOnlyDictionary<int, string>)? byCatalogue = null;
        foreach (var path in Directory.EnumerateFiles(layoutsDir, "*.dorroren", SearchOption.AllDirectories).Order(StringComparer.OrdinalIgnoreCase))
        {
            LayoutBundle bundle;
            try
            {
                bundle = LayoutBundleReader.ReadFile(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
                                           or System.Text.Json.JsonException or InvalidOperationException
                                           or UnsupportedSchemaVersionException or UnsupportedFeatureException)
            {
                continue;
            }

            var theme = bundle.Manifest.ReelTheme;
            if (theme.Count == 0 || theme.Values.Any(name => !bundle.Assets.ContainsKey(name))) continue;
            var art = ((IReadOnlyDictionary<string, byte[]>)theme.Values.Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(name => name, name => bundle.Assets[name], StringComparer.OrdinalIgnoreCase),
                (IReadOnlyDictionary<int, string>)new Dictionary<int, string>(theme));
            var gameSha = bundle.Manifest.Roms.FirstOrDefault(r => r.Role == RomRole.Game)?.Sha256;
            if (string.Equals(gameSha, romSha, StringComparison.OrdinalIgnoreCase)) return art;
            if (byCatalogue is null && !string.IsNullOrWhiteSpace(profile.CatalogueId) && SameCatalogue(bundle, profile.CatalogueId))
            {
                byCatalogue = art;
            }
        }

        return byCatalogue ?? none;
    }

    private static bool SameCatalogue(LayoutBundle bundle, string catalogueId)
    {
        if (string.IsNullOrWhiteSpace(bundle.ProfileJson)) return false;
        try
        {
            return string.Equals(RomProfileJson.Deserialize(bundle.ProfileJson).CatalogueId.Trim(), catalogueId.Trim(),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }
}

/// <summary>Draws stand-in reel symbols for a game without artwork.</summary>
public static class PlaceholderReelArt
{
    private const int Size = 96;

    /// <summary>
    /// One 96x96 24-bit BMP per symbol the plan defines or the reel strips carry, keyed
    /// "placeholder-&lt;symbol&gt;.bmp", and the theme mapping each symbol's pay code to it. Paying
    /// symbols get a colour by pay rank, the rest grey, each with a dark border.
    /// </summary>
    public static (IReadOnlyDictionary<string, byte[]> Images, IReadOnlyDictionary<int, string> Frames) Generate(
        SymbolPlan symbols, ReelBands bands)
    {
        ArgumentNullException.ThrowIfNull(symbols);
        ArgumentNullException.ThrowIfNull(bands);
        var all = symbols.DefinedSymbols.Concat(bands.Strips.SelectMany(strip => strip)).Distinct().ToList();
        var images = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        var frames = new Dictionary<int, string>();
        foreach (var symbol in all)
        {
            var name = $"placeholder-{symbol.ToString().ToLowerInvariant()}.bmp";
            images[name] = Draw(Fill(symbols, symbol));
            frames[(int)symbol] = name;
        }

        return (images, frames);
    }

    /// <summary>Paying symbols run round the colour wheel by rank; non-paying ones are grey.</summary>
    private static Rgb24 Fill(SymbolPlan plan, ReelSymbol symbol)
    {
        var rank = plan.Rank(symbol);
        if (rank < 0) return new Rgb24(200, 200, 200);
        var paying = Math.Max(1, plan.WinningSymbols.Count);
        var hue = 300.0 * rank / paying;
        return FromHue(hue);
    }

    private static Rgb24 FromHue(double hue)
    {
        double x = 1 - Math.Abs((hue / 60 % 2) - 1);
        var (r, g, b) = (int)(hue / 60) switch
        {
            0 => (1.0, x, 0.0),
            1 => (x, 1.0, 0.0),
            2 => (0.0, 1.0, x),
            3 => (0.0, x, 1.0),
            4 => (x, 0.0, 1.0),
            _ => (1.0, 0.0, x),
        };
        return new Rgb24((byte)(r * 255), (byte)(g * 255), (byte)(b * 255));
    }

    private static byte[] Draw(Rgb24 fill)
    {
        var border = new Rgb24((byte)(fill.R / 3), (byte)(fill.G / 3), (byte)(fill.B / 3));
        using var image = new Image<Rgb24>(Size, Size);
        image.ProcessPixelRows(rows =>
        {
            for (var y = 0; y < rows.Height; y++)
            {
                var row = rows.GetRowSpan(y);
                for (var x = 0; x < row.Length; x++)
                {
                    var edge = x < 4 || y < 4 || x >= Size - 4 || y >= Size - 4;
                    row[x] = edge ? border : fill;
                }
            }
        });
        using var output = new MemoryStream();
        image.SaveAsBmp(output);
        return output.ToArray();
    }
}
