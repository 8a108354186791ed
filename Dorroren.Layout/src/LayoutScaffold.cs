/*
 * Lays out a starter screen in bands from a hardware catalogue. Coin buttons run along the top
 * left, displays stack down the right edge, and a centred row of reels sits below whichever of
 * those is lower. Player buttons are centred under the reels, and a lamp grid of seven channels by
 * eight bits sits at the bottom. Each band's y position comes from the band above it, so the loops
 * must run in this order. Every element gets a fresh id, and the result is a current-version
 * manifest with exact image-button fit.
 */
using System;
using System.Collections.Generic;
using Dorroren.Core;

namespace Dorroren.Layout;

/// <summary>
/// Builds a runnable starting manifest from a hardware catalogue. The scaffold is a real, loadable
/// manifest whose reels, buttons and lamps are rows someone can move or delete; it emits a generic
/// layout with every screen object the catalogue advertises.
/// </summary>
public static class LayoutScaffold
{
    /// <summary>
    /// Eight lamps per channel, one per bit; it also sets the number of columns in the lamp grid.
    /// </summary>
    private const int LampBits = 8;

    public static LayoutManifest Build(
        HardwareCatalogue catalogue, double canvasWidth, double canvasHeight,
        string id, string name, IReadOnlyList<RomBinding> roms)
    {
        // Only the catalogue is checked; id, name and roms pass through unchecked.
        ArgumentNullException.ThrowIfNull(catalogue);
        var elements = new List<LayoutElement>();

        double x = 24;
        foreach (var coin in catalogue.Coins)
        {
            elements.Add(new ButtonElement
            {
                Id = ElementId.New(), Name = coin.DisplayName,
                X = x, Y = 24, Width = 64, Height = 40, Coin = coin.Denomination,
            });
            // Each coin button is 64 wide plus a 12 gap, so three coins sit at x 24, 100 and 176.
            x += 76;
        }

        // The display column's left edge is 224 in from the right edge (a 24 margin plus the 200
        // width). On a 4096 canvas that is 3872; a canvas narrower than 248 is clamped to 24.
        x = Math.Max(24, canvasWidth - 24 - 200);
        double y = 24;
        foreach (var display in catalogue.Displays)
        {
            elements.Add(new SegmentDisplayElement
            {
                Id = ElementId.New(), Name = display.Name,
                X = x, Y = y, Width = 200, Height = 64,
                Channel = display.Channel, Digits = display.Digits,
            });
            // Each display is 64 high plus a 12 gap. After the loop, y is the last display's
            // bottom plus 12, or still 24 when there are no displays.
            y += 76;
        }

        // Reels are laid out centred; when the catalogue advertises none, three reels are used.
        var reels = catalogue.Reels.Count > 0
            ? catalogue.Reels
            : new[] { new CatalogReel(0, "Reel 1"), new CatalogReel(1, "Reel 2"), new CatalogReel(2, "Reel 3") };
        // Total row width: three reels give 3*96 + 2*16 = 320. The fallback guarantees at least
        // one reel, so the gap term is never negative.
        double reelWidth = reels.Count * 96 + (reels.Count - 1) * 16;
        // Centres the row: (4096 - 320) / 2 = 1888, clamped to the 24 margin when the row is wider
        // than the canvas.
        double reelX = Math.Max(24, (canvasWidth - reelWidth) / 2);
        // Clear of the coin buttons (y=24..64) and the displays on the same row.
        double reelY = Math.Max(76, y) + 16;
        foreach (var reel in reels)
        {
            elements.Add(new ReelElement
            {
                Id = ElementId.New(), Name = reel.DisplayName,
                X = reelX, Y = reelY, Width = 96, Height = 264, ReelIndex = reel.Index,
            });
            reelX += 96 + 16;
        }

        // Reels are 264 high, so the buttons sit 24 below their bottom edge.
        double capY = reelY + 264 + 24;
        // Centres the button row the same way as the reels. Math.Max(0, ...) stops zero buttons
        // from producing a negative gap. For example, 4 buttons span 440 + 42 = 482 and start at
        // (4096 - 482) / 2 = 1807.
        double capX = Math.Max(24, (canvasWidth - catalogue.Buttons.Count * 110 - Math.Max(0, catalogue.Buttons.Count - 1) * 14) / 2);
        foreach (var button in catalogue.Buttons)
        {
            elements.Add(new ButtonElement
            {
                Id = ElementId.New(), Name = button.DisplayName,
                X = capX, Y = capY, Width = 110, Height = 56,
                Button = button.Id, Caption = button.DisplayName,
            });
            capX += 110 + 14;
        }

        // Spreads the eight columns across the canvas inside 24 margins: (4096 - 48) / 8 = 506 per
        // cell.
        double cell = (canvasWidth - 48) / LampBits;
        double rowHeight = 28;
        double lampY = capY + 56 + 24;
        for (int ch = 0; ch < 7; ch++)
        {
            // Covers channels 17 to 23 only.
            int channel = 17 + ch;
            for (int bit = 0; bit < LampBits; bit++)
            {
                // When the catalogue has no entry, the name falls back to hex, for example
                // "0x11.3", and OnColour stays null.
                var meaning = catalogue.FindLamp(channel, bit);
                elements.Add(new LampElement
                {
                    Id = ElementId.New(), Name = meaning?.Name ?? $"0x{channel:X2}.{bit}",
                    X = 24 + bit * cell, Y = lampY + ch * rowHeight, Width = 18, Height = 18,
                    Lamp = new LampBinding(channel, bit), OnColour = meaning?.DefaultColour,
                });
            }
        }

        // Cabinet, DipSwitches, Skins, Nodes and the other properties keep their record defaults;
        // only fit is forced to Exact.
        return new LayoutManifest
        {
            SchemaVersion = LayoutManifest.CurrentSchemaVersion,
            Id = id,
            Name = name,
            CanvasWidth = canvasWidth,
            CanvasHeight = canvasHeight,
            Roms = roms,
            Elements = elements,
            ImageButtonFit = ImageButtonFit.Exact,
        };
    }
}
