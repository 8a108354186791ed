/*
 * The layout builders as the program calls them: the scaffold from a hardware catalogue, the
 * starter cabinet from a ROM (flat-top through ClassicLayoutOptions) and the chroma key of
 * imported art.
 */
using Dorroren.Core;
using Dorroren.Layout;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Dorroren.Tests.Layout;

public class LayoutBuildersTests
{
    [Fact]
    public void ScaffoldLaysOutEveryCatalogueObjectAndNamesKnownLamps()
    {
        // Two coins, one button, one display and one named lamp keep each group in the expected
        // element count traceable.
        var catalogue = new HardwareCatalogue
        {
            Coins = [new CatalogCoin(CoinDenomination.Coin10p, "10p"), new CatalogCoin(CoinDenomination.OnePound, "£1")],
            Buttons = [new CatalogButton(CabinetButton.Start, "Start")],
            Displays = [new CatalogDisplay(1, 4, "Credits")],
            Lamps = [new CatalogLamp(20, 4, "Nudge now", "#FFFFD24A")],
        };

        var manifest = LayoutScaffold.Build(catalogue, 1000, 800, "id1", "Scaffold", []);

        Assert.Equal(ImageButtonFit.Exact, manifest.ImageButtonFit);
        // The expected count is written as a sum of the groups built from this catalogue. It must
        // change whenever the catalogue above changes.
        Assert.Equal(2 + 1 + 3 + 1 + (7 * 8), manifest.Elements.Count);
        Assert.Equal(manifest.Elements.Count, manifest.Elements.Select(e => e.Id).Distinct().Count());
        var coins = manifest.Elements.OfType<ButtonElement>().Where(b => b.Coin is not null).ToList();
        // Coins are laid left to right from x 24, 76 apart.
        Assert.Equal(new[] { 24.0, 100.0 }, coins.Select(c => c.X));
        Assert.Equal(776, manifest.Elements.OfType<SegmentDisplayElement>().Single().X);
        var lamps = manifest.Elements.OfType<LampElement>().ToList();
        Assert.Equal("Nudge now", lamps.Single(l => l.Lamp == new LampBinding(20, 4)).Name);
        // A lamp with no catalogue name is named by its byte in hex and its bit: byte 17 is 0x11,
        // bit 3.
        Assert.Equal("0x11.3", lamps.Single(l => l.Lamp == new LampBinding(17, 3)).Name);
        // The reloaded scaffold is the same manifest.
        Assert.Equal(manifest.Elements.Count, LayoutJson.Deserialize(LayoutJson.Serialize(manifest)).Elements.Count);
    }

    [Fact]
    public void StarterCabinetIsFlatTopForClassicAndFitsReelsToTheSymbolArt()
    {
        // ReelRenderSymbolOffset on the profile is expected to reach each reel as its
        // SymbolOffset.
        var profile = new RomProfile { Name = "Gold", Cabinet = Cabinet.Classic, ReelRenderSymbolOffset = -0.25 };
        byte[] game = [1, 2, 3], sound = [4, 5];
        // Only a BMP header is built: the "BM" signature, a width of 120 at offset 18 and a height
        // of −100 at offset 22. In the BMP format, a negative height means rows are stored
        // top-down.
        var bell = new byte[26];
        bell[0] = (byte)'B';
        bell[1] = (byte)'M';
        BitConverter.GetBytes(120).CopyTo(bell, 18);
        BitConverter.GetBytes(-100).CopyTo(bell, 22);

        // The int-keyed map ties symbol 7 to bell.bmp, the art the reels are fitted to.
        var bundle = CabinetLayoutBuilder.BuildStarter(profile, game, "game.bin", sound, "sound.bin", "cid", "Gold",
            new Dictionary<string, byte[]> { ["bell.bmp"] = bell }, new Dictionary<int, string> { [7] = "bell.bmp" });

        var manifest = bundle.Manifest;
        Assert.Equal(768, manifest.CanvasWidth);
        Assert.Equal(ImageButtonFit.Exact, manifest.ImageButtonFit);
        var reels = manifest.Elements.OfType<ReelElement>().ToList();
        Assert.All(reels, r => Assert.Equal(240, r.Height));
        Assert.Equal(120, reels[0].X);
        Assert.Equal(-0.25, reels[0].SymbolOffset);
        // Seven buttons carry no coin; the four coin buttons are checked by key below.
        Assert.Equal(7, manifest.Elements.OfType<ButtonElement>().Count(b => b.Coin is null));
        // 1p, 2p, 5p and 10p on the keys 7, 8, 9 and 0.
        Assert.Equal(
            [(CoinDenomination.Coin1p, 55), (CoinDenomination.Coin2p, 56), (CoinDenomination.Coin5p, 57), (CoinDenomination.Coin10p, 48)],
            manifest.Elements.OfType<ButtonElement>().Where(b => b.Coin is not null).Select(b => (b.Coin!.Value, b.Key.Key)));
        Assert.Equal(5, manifest.Elements.OfType<LampElement>().Count());
        // The bundle returns the very arrays it was given, not copies.
        Assert.Same(game, bundle.GameRom());
        Assert.Same(sound, bundle.SoundRom());
        // The sound ROM entry in the manifest carries the SHA-256 of the sound bytes.
        Assert.Equal(AssetHash.Sha256Hex(sound), manifest.Roms.Single(r => r.Role == RomRole.Sound).Sha256);
        // Asset lookup ignores case: the asset was stored as bell.bmp and is fetched as BELL.bmp.
        Assert.Equal(bell, bundle.Asset("BELL.bmp"));
    }

    [Fact]
    public void FlatTopOptionsBindOnlyTheGivenLampsAndLampTheLegends()
    {
        // Only a bank lamp, two nudge lamps and one win-row lamp are bound, so these are the only
        // bindings the output may carry.
        var options = new ClassicLayoutOptions
        {
            FlatTop = true,
            BankLamp = new LampBinding(23, 1),
            NudgeLamps = new FlatTopNudgeLamps { One = new LampBinding(21, 5), TakeNudges = new LampBinding(19, 3) },
            WinRowLamps = [new LampBinding(18, 0)],
        };

        var (elements, width, _) = CabinetLayoutBuilder.BuildClassicElements(
            [(CoinDenomination.Coin10p, 48)], 1.0, 0, options);

        Assert.Equal(768, width);
        var nudges = elements.OfType<LampElement>().Where(l => l.Caption is "1" or "TAKE NUDGES").ToList();
        // The "1" nudge lamp sits at x 120 and TAKE NUDGES at 172, 52 to its right.
        Assert.Equal(new[] { 120.0, 172.0 }, nudges.Select(l => l.X));
        Assert.Equal("BANK", elements.OfType<LampElement>().Single(l => l.Lamp == options.BankLamp).Caption);
        Assert.Contains(elements, e => e is TextLabelElement { Text: "COLLECT" });
        // The stats panel must hold the very list passed in the options, not a copy.
        Assert.Same(options.WinRowLamps, elements.OfType<StatsPanelElement>().First().WinRowLamps);
    }

    [Fact]
    public void ChromaKeyClearsOnlyPixelsNearTheKey()
    {
        // Near the green key in every channel, then too far in green, red and blue alone.
        Rgba32[] pixels = [new(30, 230, 10), new(30, 180, 10), new(60, 230, 10), new(30, 230, 60)];
        // The four pixels form one row and are PNG-encoded, because MakeTransparentPng takes
        // encoded bytes.
        using var source = Image.LoadPixelData<Rgba32>(pixels, pixels.Length, 1);
        using var png = new MemoryStream();
        source.SaveAsPng(png);

        using var result = Image.Load<Rgba32>(ChromaKey.MakeTransparentPng(png.ToArray()));

        // Only the first pixel loses its alpha. The others differ from it by 50 in green, 30 in
        // red or 50 in blue, and keep full alpha.
        Assert.Equal(new byte[] { 0, 255, 255, 255 }, Enumerable.Range(0, pixels.Length).Select(x => result[x, 0].A));
    }
}
