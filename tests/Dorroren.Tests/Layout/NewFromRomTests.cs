/*
 * File > New from ROM as the window runs it: reel art borrowed from an installed bundle of the same
 * game, else placeholder art drawn from the profile's symbols, then the starter bundle written and
 * read back the way the window reopens it.
 */
using Dorroren.Core;
using Dorroren.Layout;
using Xunit;

namespace Dorroren.Tests.Layout;

/// <summary>
/// Each test gets its own temporary folder, deleted on Dispose. The folder is also where
/// ReelThemeDonor looks for a donor bundle.
/// </summary>
public sealed class NewFromRomTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dorroren-newrom-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Only Cherry and Bell are defined symbols. Blank appears only on the single reel strip, yet
    /// the starter's reel theme must still give it art.
    /// </summary>
    private static readonly RomProfile Profile = new()
    {
        Name = "Fruits",
        Symbols = new SymbolPlan
        {
            DefinedSymbols = [ReelSymbol.Cherry, ReelSymbol.Bell],
            WinningSymbols = [ReelSymbol.Cherry, ReelSymbol.Bell],
        },
        ReelBands = new ReelBands { Strips = [[ReelSymbol.Cherry, ReelSymbol.Blank, ReelSymbol.Bell]] },
    };

    [Fact]
    public void StarterTakesReelArtFromTheSameGameElseDrawsPlaceholders()
    {
        byte[] game = [0xC3, 0, 0, 7];
        // The donor is a starter for the bytes in game, with a real bell.png mapped to Bell and no
        // other reel art.
        var donor = CabinetLayoutBuilder.BuildStarter(Profile, game, "game.bin", null, null, "donor", "Donor",
            new Dictionary<string, byte[]> { ["bell.png"] = [1, 2, 3] }, new Dictionary<int, string> { [(int)ReelSymbol.Bell] = "bell.png" });
        LayoutBundleWriter.WriteFile(donor, Path.Combine(_dir, "donor.dorroren"));

        // FromFolder finds a bundle in _dir built from the same game hash and returns its images
        // together with its symbol-to-image-name frames.
        var (images, frames) = ReelThemeDonor.FromFolder(_dir, Profile, AssetHash.Sha256Hex(game));
        Assert.Equal("bell.png", frames[(int)ReelSymbol.Bell]);
        Assert.Equal(new byte[] { 1, 2, 3 }, images["bell.png"]);

        byte[] other = [0xC3, 0, 0, 8];
        // A different game's hash finds no donor, so Frames is empty and the test falls back to
        // generated placeholder art.
        Assert.Empty(ReelThemeDonor.FromFolder(_dir, Profile, AssetHash.Sha256Hex(other)).Frames);
        (images, frames) = PlaceholderReelArt.Generate(Profile.Symbols, Profile.ReelBands!);
        var starter = CabinetLayoutBuilder.BuildStarter(Profile, other, "other.bin", null, null,
            AssetHash.Sha256Hex(other)[..32], Profile.Name, images, frames);
        var path = Path.Combine(_dir, "Fruits.dorroren");
        LayoutBundleWriter.WriteFile(starter, path);

        var read = LayoutBundleReader.ReadFile(path);
        Assert.Equal(other, read.GameRom());
        // The theme must cover Blank, Cherry and Bell, every key must name an asset present in the
        // bundle, and Cherry and Bell must get different images.
        Assert.Equal(
            new[] { ReelSymbol.Blank, ReelSymbol.Cherry, ReelSymbol.Bell }.Select(s => (int)s).Order(),
            read.Manifest.ReelTheme.Keys.Order());
        Assert.All(read.Manifest.ReelTheme.Values, name => Assert.NotNull(read.Asset(name)));
        Assert.NotEqual(read.Asset(read.Manifest.ReelTheme[(int)ReelSymbol.Cherry]), read.Asset(read.Manifest.ReelTheme[(int)ReelSymbol.Bell]));
    }
}
