/*
 * Computes screen rectangles for secondary windows from the owner's position and the work area of
 * the owner's display, then applies each with one MoveAndResize. Centring and docking both build a
 * candidate rectangle around an anchor, which is the owner or else the whole work area. They pass
 * it through ClampRectIntoWork, which shrinks and shifts it to fit. Every public method skips
 * windows reporting a zero or negative size, and on any exception it leaves the window where it
 * is.
 */
using System;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Windows.Graphics;

namespace Dorroren.WinUI;

// Where satellite windows come up: centred on their owner, or docked beside it when the display leaves
// room. Every placement is clamped into the owner's display work area afterwards. Also: pull a remembered
// placement back onto a connected display.
internal static class WindowPlacement
{
    public static void CenterOnOwner(Window window, Window? owner)
    {
        try
        {
            var size = window.AppWindow.Size;
            if (size.Width <= 0 || size.Height <= 0)
            {
                return;
            }
            var work = OwnerWorkArea(window, owner);
            var anchor = OwnerRect(owner, work);
            // Example: an owner at (100, 100) sized 1200 by 900 and a 700 by 860 window give x =
            // 100 + 250 = 350 and y = 100 + 20 = 120.
            int x = anchor.X + (anchor.Width - size.Width) / 2;
            int y = anchor.Y + (anchor.Height - size.Height) / 2;
            var place = ClampRectIntoWork(new RectInt32(x, y, size.Width, size.Height), work);
            window.AppWindow.MoveAndResize(place);
        }
        catch
        {
            // Placement is cosmetic.
        }
    }

    public static void DockBeside(Window window, Window? owner)
    {
        try
        {
            var size = window.AppWindow.Size;
            if (size.Width <= 0 || size.Height <= 0)
            {
                return;
            }
            var work = OwnerWorkArea(window, owner);
            var anchor = OwnerRect(owner, work);
            const int Gap = 8;
            int right = anchor.X + anchor.Width + Gap;
            int left = anchor.X - Gap - size.Width;
            // Prefers the right side when the window ends within the work area's right edge, then
            // the left side when it clears the left edge; Gap keeps 8 pixels between the two
            // windows.
            int? x = right + size.Width <= work.X + work.Width ? right
                   : left >= work.X ? left
                   : null;
            // With no room on either side, placement falls back to centring over the owner.
            if (x is null) { CenterOnOwner(window, owner); return; }
            int y = anchor.Y + (anchor.Height - size.Height) / 2;
            var place = ClampRectIntoWork(new RectInt32(x.Value, y, size.Width, size.Height), work);
            window.AppWindow.MoveAndResize(place);
        }
        catch
        {
        }
    }

    // A remembered placement may reference a display that is no longer connected; pull it back onto the
    // nearest work area rather than opening it out of reach.
    public static void EnsureOnScreen(AppWindow appWindow)
    {
        try
        {
            var pos = appWindow.Position;
            var size = appWindow.Size;
            if (size.Width <= 0 || size.Height <= 0)
            {
                return;
            }
            var rect = new RectInt32(pos.X, pos.Y, size.Width, size.Height);
            var display = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Nearest);
            var clamped = ClampRectIntoWork(rect, display.WorkArea);
            // Moves only when clamping changed something, so a window already fully on screen is
            // left untouched.
            if (clamped.X != rect.X || clamped.Y != rect.Y
                || clamped.Width != rect.Width || clamped.Height != rect.Height)
            {
                appWindow.MoveAndResize(clamped);
            }
        }
        catch
        {
        }
    }

    private static RectInt32 OwnerWorkArea(Window window, Window? owner)
    {
        // Without an owner, the window's own display is used.
        var target = owner ?? window;
        return DisplayArea.GetFromWindowId(target.AppWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
    }

    private static RectInt32 OwnerRect(Window? owner, RectInt32 fallbackWork)
    {
        if (owner is not null)
        {
            var pos = owner.AppWindow.Position;
            var size = owner.AppWindow.Size;
            if (size.Width > 0 && size.Height > 0)
            {
                return new RectInt32(pos.X, pos.Y, size.Width, size.Height);
            }
        }
        // An absent owner, or one with no size, anchors on the whole work area, so the window
        // centres on the display.
        return fallbackWork;
    }

    // Shrink (preserving aspect) when the window is taller or wider than the work area itself, then pin
    // onto the display.
    private static RectInt32 ClampRectIntoWork(RectInt32 rect, RectInt32 work)
    {
        int width = rect.Width;
        int height = rect.Height;
        if (width > work.Width || height > work.Height)
        {
            // Scaling both sides by the tighter ratio keeps the aspect; example: 2000 by 1000 into
            // 1600 by 900 uses min(0.8, 0.9) = 0.8 and gives 1600 by 800.
            double scale = Math.Min((double)work.Width / width, (double)work.Height / height);
            width = Math.Max(1, (int)Math.Round(width * scale));
            height = Math.Max(1, (int)Math.Round(height * scale));
        }
        // Clamping the origin between the work area's near edge and its far edge minus the size
        // keeps the whole rectangle inside.
        int x = Math.Clamp(rect.X, work.X, work.X + work.Width - width);
        int y = Math.Clamp(rect.Y, work.Y, work.Y + work.Height - height);
        return new RectInt32(x, y, width, height);
    }
}
