/*
 * profile.json: a full profile survives a write and read, a sparse file loads with defaults, and the
 * bundle writer keeps the as-shipped snapshot and reverts to it.
 */
using Dorroren.Core;
using Xunit;

namespace Dorroren.Tests.Core;

public class RomProfileJsonTests
{
    /// <summary>
    /// The sample fills every section: lamps, coins, George cells, a forced percentage, glyphs,
    /// reel bands and hardware buttons. The round trip therefore passes through each nested type.
    /// </summary>
    private static RomProfile Sample() => new()
    {
        Name = "Test Game",
        Cabinet = Cabinet.FlatTop,
        DeclaredRomSha256 = "ab12",
        CoilPhaseSequence = [0x09, 0x0A, 0x06, 0x05],
        CoinLockout = new CoinLockoutPlan(0x1234, 200),
        Lamps = new LampMap { Hold1 = new LampAddress(20, 7), Cancel = new LampAddress(22, 7) },
        Coins = new CoinLoom { TenPence = new CoinLine(1, 0x40) },
        GeorgeCells = new GeorgeRamMap { SpinTrigger = 0x0456, NudgeTakeCell = 0x0789 },
        Dip = new DipPlan
        {
            Name = "plan",
            Percentages = [70, 72, 74, 76, 78, 80, 82, 84],
            ForcedPercentIndex = 3,
            CostOptions = ["10p", "20p", "25p", "30p"],
            PrizeLadders = [[4, 2], [5, 2], [8, 4], [10, 5]],
            JackpotInTokensByIndex = [false, true, false, false],
        },
        Symbols = new SymbolPlan
        {
            Name = "fruit",
            DefinedSymbols = [ReelSymbol.Cherry, ReelSymbol.Bell],
            WinningSymbols = [ReelSymbol.Bell],
            Glyphs = new Dictionary<ReelSymbol, string> { [ReelSymbol.Bell] = "B" },
        },
        ReelBands = new ReelBands { SymbolsPerReel = 2, StepsPerSymbol = 48, Strips = [[ReelSymbol.Cherry, ReelSymbol.Bell]] },
        Hardware = new ProfileJson.HardwareDto { Buttons = [new ProfileJson.ButtonDto { Id = CabinetButton.Hold2, DisplayName = "Hold 2" }] },
    };

    [Fact]
    public void ProfileRoundTripsThroughJson()
    {
        var json = RomProfileJson.Serialize(Sample());
        var back = RomProfileJson.Deserialize(json);

        // Serialising the read-back profile must give the same text. A field the reader drops or
        // the writer names differently would break this equality.
        Assert.Equal(json, RomProfileJson.Serialize(back));
        Assert.Equal(Cabinet.FlatTop, back.Cabinet);
        Assert.Equal(new byte[] { 0x09, 0x0A, 0x06, 0x05 }, back.CoilPhaseSequence);
        Assert.Equal(new LampAddress(22, 7), back.Lamps.Cancel);
        // A lamp slot the sample never set stays null after the trip rather than gaining an
        // address.
        Assert.Null(back.Lamps.BankCollect);
        Assert.Equal(8, back.Dip.PrizeLadders[2][0]);
        // ForcedPercentIndex = 3 in the sample is what makes the percentage fixed after reading
        // back.
        Assert.True(back.Dip.PercentageIsFixed);
        Assert.Equal("B", back.Symbols.Glyph(ReelSymbol.Bell));
        // Reel 0's strip holds Cherry then Bell, so position -1 reads Bell: negative positions
        // count back from the end of the strip.
        Assert.Equal(ReelSymbol.Bell, back.ReelBands!.SymbolAt(0, -1));
        Assert.Equal(CabinetButton.Hold2, back.Hardware!.Buttons[0].Id);
    }

    [Fact]
    public void SparseProfileLoadsWithDefaultsAndBadJsonThrows()
    {
        // Only the name and a lower-case cabinet name are given. Every missing section must still
        // come back non-null, with an empty coil sequence.
        var p = RomProfileJson.Deserialize("""{ "name": "Sparse", "cabinet": "classic" }""");
        Assert.Equal("Sparse", p.Name);
        Assert.Equal(Cabinet.Classic, p.Cabinet);
        Assert.NotNull(p.Dip);
        Assert.Empty(p.CoilPhaseSequence);
        // Truncated JSON must throw rather than return a half-filled profile. ThrowsAny also
        // accepts subtypes of JsonException.
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => RomProfileJson.Deserialize("{ \"name\": "));
    }

    [Fact]
    public void WriterKeepsShippedSnapshotAndReverts()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dorroren");
        try
        {
            // The bare bundle is a zip holding only profile.json, which is all the writer needs
            // here.
            using (var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry("profile.json").Open()))
                w.Write(RomProfileJson.Serialize(Sample()));

            Assert.False(RomProfileWriter.HasOriginalSnapshot(path));
            // "other-rom" does not match the profile's DeclaredRomSha256 of "ab12", so the save is
            // refused and no snapshot is taken.
            Assert.False(RomProfileWriter.SaveProfile(path, Sample(), "other-rom"));
            // "AB12" matches "ab12" regardless of case. The first accepted save stores the
            // as-shipped profile as the snapshot before writing the edit.
            Assert.True(RomProfileWriter.SaveProfile(path, Sample() with { Name = "Edited" }, "AB12"));
            Assert.True(RomProfileWriter.HasOriginalSnapshot(path));

            // Revert restores the shipped name "Test Game", not the edited "Edited".
            var reverted = RomProfileWriter.RevertProfile(path, "ab12");
            Assert.Equal("Test Game", reverted!.Name);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
