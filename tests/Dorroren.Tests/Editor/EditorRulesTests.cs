/*
 * The layout editor's rules that run without a window: marquee hits and the locked background
 * (select), grid and guide snapping (move), copy/paste format, the lock and hide-in-view flags,
 * the lamp picker's reads, the photo crop mapping (extract), photo anchoring (pin to photo) and
 * the asset remap of an imported cabinet style.
 * MainWindow's private static helpers are reached by reflection; the window is never created.
 */
using System.Reflection;
using Dorroren.Layout;
using Dorroren.WinUI;
using Xunit;
using Rect = Windows.Foundation.Rect;

namespace Dorroren.Tests.Editor;

public class EditorRulesTests
{
    private static object? Call(string name, params object?[] args) =>
        typeof(MainWindow).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    [Fact]
    public void MarqueeNeedsOverlapAndTheBackgroundStartsLocked()
    {
        var marquee = new Rect(0, 0, 100, 100);
        Assert.Equal(false, Call("Intersects", marquee, new Rect(100, 10, 20, 20))); // shares an edge only
        Assert.Equal(true, Call("Intersects", marquee, new Rect(99, 10, 20, 20)));

        Assert.True(new EditorElement(new BackgroundElement { Id = "bg", Width = 800, Height = 600 }).IsLocked);
        Assert.False(new EditorElement(LayoutPalette.Lamp()).IsLocked);
    }

    [Fact]
    public void GridSnapsToEightsAndGuidesTakeTheNearestLineWithinReach()
    {
        Assert.Equal(16.0, Call("Snap", 13.0));
        Assert.Equal(16.0, Call("Snap", 20.0)); // 2.5 steps rounds to even

        // A 40-wide element proposed at x=97: its left edge is 3 from a guide at 100, its right
        // edge 2 from a guide at 139, so it lands with its right edge on 139.
        double best = 6, snapped = 97;
        double? line = null;
        foreach (double target in new[] { 100.0, 139.0 })
        {
            MainWindow.TrySnap(target, 97, ref best, ref snapped, ref line, 0);
            MainWindow.TrySnap(target, 97 + 40, ref best, ref snapped, ref line, 40);
        }
        Assert.Equal((99.0, 139.0), (snapped, line!.Value));

        best = 6; snapped = 50; line = null;
        MainWindow.TrySnap(100, 50, ref best, ref snapped, ref line, 0); // out of reach
        Assert.Equal(50.0, snapped);
        Assert.Null(line);
    }

    [Fact]
    public void PasteFormatCopiesStyleOntoTheSameTypeOnly()
    {
        var source = new LampElement { Id = "a", X = 5, OnColour = "#FFFF0000", OffColour = "#FF200000", Lamp = new(17, 1) };
        var target = new LampElement { Id = "b", X = 300, Y = 40, OnColour = "#FF00FF00", Lamp = new(20, 4) };

        var pasted = Assert.IsType<LampElement>(Call("ApplyFormat", source, target));
        Assert.Equal(target with { OnColour = "#FFFF0000", OffColour = "#FF200000" }, pasted);

        var text = LayoutPalette.Text();
        Assert.Same(text, Call("ApplyFormat", source, text));
    }

    [Fact]
    public void LockIsSavedOnlyWhereItDiffersFromTheDefaultAndHideInViewIsKept()
    {
        var background = new EditorElement(new BackgroundElement { Id = "bg", Width = 800, Height = 600 });
        Assert.Null(background.ToRecord().Locked);
        background.IsLocked = false;
        Assert.False(new EditorElement(background.ToRecord()).IsLocked);

        var lamp = new EditorElement(LayoutPalette.Lamp()) { IsLocked = true, HideInViewMode = true, X = 12 };
        var saved = lamp.ToRecord();
        Assert.Equal((true, true, 12.0), (saved.Locked, saved.HideInViewMode, saved.X));
        Assert.True(new EditorElement(saved).IsLocked);
    }

    [Fact]
    public void LampPickerReadsLitBitsAndPadsReelRows()
    {
        var lamps = new byte[24];
        lamps[0x11] = 0b0000_1000;
        Assert.Equal(true, Call("IsLampBitLit", lamps, 0x11, 3));
        Assert.Equal(false, Call("IsLampBitLit", lamps, 0x11, 2));
        Assert.Equal(false, Call("IsLampBitLit", lamps, 0x11, 8));

        var reel = new ReelElement { Id = "r", RowLamps = [new LampBinding(18, 0)] };
        Assert.Equal(new LampBinding(18, 0), Call("ReelRowLampAt", reel, 0));
        Assert.Null(Call("ReelRowLampAt", reel, 2));
    }

    [Fact]
    public void ExtractBoxMapsOntoTheFittedPhotoPixels()
    {
        // A 200x100 photo fitted into a 400x400 box is drawn 400x200 from y=100 (scale 2).
        var crop = BitmapCropMapping.ToPixelRect(100, 150, 40, 20, 0, 0, 400, 400, ImageFit.Fit, 200, 100);
        Assert.Equal((50, 25, 20u, 10u), crop);
        // Above the drawn photo (in the letterbox) there is nothing to crop.
        Assert.Equal((0, 0, 0u, 0u), BitmapCropMapping.ToPixelRect(100, 20, 40, 20, 0, 0, 400, 400, ImageFit.Fit, 200, 100));
    }

    [Fact]
    public void PinnedElementFollowsTheBackgroundPhoto()
    {
        var frame = PhotoAnchorGeometry.Frame(0, 0, 400, 200, ImageFit.Fill, 200, 100);
        var anchor = PhotoAnchorGeometry.AnchorFor(100, 50, 40, 20, frame);
        Assert.Equal(new PhotoAnchor { X = 50, Y = 25, Width = 20, Height = 10 }, anchor);

        // The background moves to (10, 10) and doubles in size; the pinned lamp moves and scales
        // with it, an unpinned lamp stays put.
        LayoutElement[] elements =
        [
            new BackgroundElement { Id = "bg", Image = "photo.png", X = 10, Y = 10, Width = 800, Height = 400, Fit = ImageFit.Fill },
            new LampElement { Id = "pinned", X = 100, Y = 50, Width = 40, Height = 20, PhotoAnchor = anchor },
            new LampElement { Id = "free", X = 7, Y = 7, Width = 5, Height = 5 },
        ];
        var derived = PhotoAnchorGeometry.DeriveBoxes(elements, path => path == "photo.png" ? (200, 100) : null);
        Assert.Equal((210.0, 110.0, 80.0, 40.0), (derived[1].X, derived[1].Y, derived[1].Width, derived[1].Height));
        Assert.Same(elements[2], derived[2]);
    }

    [Fact]
    public void ImportedStyleRemapsTheBackgroundItsLitTwinAndTheGlass()
    {
        var background = new BackgroundElement { Id = "bg", Image = "photo.png", LitImage = "lit.png" };
        Func<string, string> remap = path => "new/" + path;

        var imported = Assert.IsType<BackgroundElement>(Call("RemapElementAssets", background, remap));

        Assert.Equal(("new/photo.png", "new/lit.png"), (imported.Image, imported.LitImage));

        var glass = new GlassOverlayElement { Id = "glass", Image = "glass.png" };
        Assert.Equal("new/glass.png", Assert.IsType<GlassOverlayElement>(Call("RemapElementAssets", glass, remap)).Image);
    }
}
