/*
 * The start-screen gallery scanned from a folder of bundles, and the arcade's grid planning and
 * its --window argument.
 */
using Dorroren.Core;
using Dorroren.Layout;
using Dorroren.Layout.Arcade;
using Dorroren.Layout.Gallery;
using Xunit;

namespace Dorroren.Tests.Layout;

public sealed class GalleryAndArcadeTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temp folder, which Dispose deletes along with every bundle written to
    /// it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("dorroren-gallery-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// With a family, the bundle carries a profile whose single one-entry prize ladder holds the
    /// jackpot. With family null, it carries no profile at all.
    /// </summary>
    private string Bundle(string file, string name, string? family, int? rank, int? jackpot, string? model = null)
    {
        var path = Path.Combine(_dir, file);
        RomProfile? profile = family is null ? null : new RomProfile
        {
            Name = file, ModelName = model, Family = family, FamilyRank = rank,
            Dip = new DipPlan { CostOptions = ["10p"], PrizeLadders = [[jackpot ?? 0]] },
        };
        LayoutBundleWriter.WriteFile(new LayoutBundle(new LayoutManifest { Name = name }, null, null)
        {
            ProfileJson = profile is null ? null : RomProfileJson.Serialize(profile),
        }, path);
        return path;
    }

    [Fact]
    public void GalleryGroupsFamiliesByRankAndMachinesByJackpotSkippingBadFiles()
    {
        Bundle("a.dorroren", "Bells", "Zeta", 1, 5);
        Bundle("b.dorroren", "Apples", "Zeta", 0, 10);
        Bundle("c.dorroren", "Untitled", "Alpha", 2, 4, model: "Gold Rush");
        Bundle("d.dorroren", "Untitled", null, null, null);
        File.WriteAllText(Path.Combine(_dir, "bad.dorroren"), "not a zip");

        // The files are ordered so the scan sees them in a fixed order. bad.dorroren is not a zip
        // and must be skipped without failing the scan.
        var gallery = GalleryCatalogue.Scan(Directory.EnumerateFiles(_dir).Order());

        // Zeta's ranks 0 and 1 sit below Alpha's 2, so Zeta comes first even though the names
        // would sort the other way. The bundle with no profile falls into Other.
        Assert.Equal(new[] { "Zeta", "Alpha", "Other" }, gallery.Families.Select(f => f.Name));
        // Bells (£5) precedes Apples (£10) although Apples has the lower rank, so machines within
        // a family follow the jackpot.
        Assert.Equal(new[] { "Bells", "Apples" }, gallery.Families[0].Machines.Select(m => m.DisplayName));
        // An untitled layout takes the profile's model name, else its file name.
        Assert.Equal("Gold Rush", gallery.Families[1].Machines[0].DisplayName);
        // d.dorroren is untitled and has no profile, so its file name without the extension is
        // shown.
        Assert.Equal("d", gallery.Families[2].Machines[0].DisplayName);
        Assert.Equal("£10", gallery.Families[0].Machines[1].JackpotLabel);
        // Four good bundles are counted; the unreadable file adds nothing.
        Assert.Equal(4, gallery.AllMachines.Count());
    }

    [Fact]
    public void ArcadeGridPlansAnchoredCellsAndFitsEachMachineAtOneHeight()
    {
        // The 3000 × 1000 area yields two square 1000-wide cells side by side. Right anchoring
        // places the pair across x 1000 to 3000.
        var cells = ArcadeGrid.PlanCells(0, 0, 3000, 1000, 2, 1, ArcadeAnchor.Right, 1.0);
        Assert.Equal(new ArcadeCell(1000, 0, 1000, 1000), cells[0]);
        Assert.Equal(new ArcadeCell(2000, 0, 1000, 1000), cells[1]);
        // Middle anchoring centres the 2000-wide pair: (3000 − 2000) / 2 = 500.
        Assert.Equal(500, ArcadeGrid.PlanCells(0, 0, 3000, 1000, 2, 1, ArcadeAnchor.Middle, 1.0)[0].X);

        var fitted = ArcadeGrid.FitUniformWindows(cells, [2.0, 0.5], 1.0);

        // The 2.0 window fills its cell's 1000 width at 1000 / 2 = 500 high, and 500 becomes the
        // shared height, centred at y = (1000 − 500) / 2 = 250.
        Assert.Equal(new ArcadeCell(1000, 250, 1000, 500), fitted[0]);
        // At the shared height of 500, the 0.5 window is 250 wide, centred in its cell at 2000 +
        // (1000 − 250) / 2 = 2375.
        Assert.Equal(new ArcadeCell(2375, 250, 250, 500), fitted[1]);
        Assert.True(ArcadeWindowArgument.TryParse(ArcadeWindowArgument.Format(fitted[1]), out var parsed));
        Assert.Equal(fitted[1], parsed);
        // A zero width is rejected, and so is a string with only three numbers.
        Assert.False(ArcadeWindowArgument.TryParse("1,2,0,4", out _));
        Assert.False(ArcadeWindowArgument.TryParse("1,2,3", out _));
    }
}
