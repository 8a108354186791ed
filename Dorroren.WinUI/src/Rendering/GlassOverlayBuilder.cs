/*
 * The glass reflection laid over the cabinet. Three kinds: a layout's own overlay image; a gloss
 * fitted to a photographed cabinet (the photo background's drawn area, found from the photo's
 * pixel size and the background's fit); and the legacy gloss, a diagonal white sheen over the
 * whole canvas. Reading the photo's size runs off the UI thread; a photo whose header cannot be
 * read (not PNG, JPEG, BMP or GIF) gives no photo overlay, and the caller falls back to the legacy gloss.
 */
using Dorroren.Layout;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace Dorroren.WinUI.Rendering;

/// <summary>Builds the cabinet's glass reflection overlays.</summary>
public static class GlassOverlayBuilder
{
    /// <summary>What the photo check found: the photo's pixel size, or nothing usable.</summary>
    public sealed record Detection(int PixelWidth, int PixelHeight)
    {
        public bool IsUsable => PixelWidth > 0 && PixelHeight > 0;
    }

    /// <summary>The layout's photographed background: the largest background element with an image.</summary>
    public static BackgroundElement? PhotoBackground(LayoutManifest manifest) =>
        manifest.Elements.OfType<BackgroundElement>()
            .Where(b => !string.IsNullOrEmpty(b.Image) && b.Width > 0 && b.Height > 0)
            .OrderByDescending(b => b.Width * b.Height)
            .FirstOrDefault();

    /// <summary>Reads the photo's pixel size from its header (as <see cref="LayoutDocument"/> reads asset sizes), off the UI thread.</summary>
    public static Task<Detection> DetectAsync(byte[] photo) => Task.Run(() =>
        LayoutDocument.ReadPixelSize(photo) is var (w, h) ? new Detection(w, h) : new Detection(0, 0));

    /// <summary>
    /// A gloss over the area where the photo is drawn on the canvas, or null when the photo's size
    /// is unknown or nothing would show.
    /// </summary>
    public static UIElement? BuildPhotoOverlay(Detection detection, BackgroundElement background, double intensity)
    {
        if (!detection.IsUsable || intensity <= 0) return null;
        var (x, y, w, h) = DrawnArea(background.X, background.Y, background.Width, background.Height,
            background.Fit, detection.PixelWidth, detection.PixelHeight);
        if (w <= 0 || h <= 0) return null;

        var sheen = Sheen(w, h, intensity, out _);
        Canvas.SetLeft(sheen, x);
        Canvas.SetTop(sheen, y);
        var canvas = new Canvas { IsHitTestVisible = false };
        canvas.Children.Add(sheen);
        return canvas;
    }

    /// <summary>The layout's own overlay image stretched over the canvas.</summary>
    public static UIElement BuildImageOverlay(ImageSource? source, double width, double height, double? opacity) =>
        new Image
        {
            Source = source,
            Width = width,
            Height = height,
            Stretch = Stretch.Fill,
            Opacity = Math.Clamp(opacity ?? 1.0, 0, 1),
            IsHitTestVisible = false,
        };

    /// <summary>The legacy gloss: a diagonal sheen over the whole canvas; its brush is handed back for later tuning.</summary>
    public static UIElement BuildLegacyGloss(double width, double height, double intensity, out LinearGradientBrush brush) =>
        Sheen(width, height, intensity, out brush);

    /// <summary>
    /// Where a photo of <paramref name="pixelWidth"/>×<paramref name="pixelHeight"/> is drawn inside
    /// the box under <paramref name="fit"/>: the photo's frame (<see cref="PhotoAnchorGeometry.Frame"/>)
    /// clipped to the box, so Cover and an oversized None show only the box. Empty when either has no size.
    /// </summary>
    internal static (double X, double Y, double Width, double Height) DrawnArea(
        double x, double y, double width, double height, ImageFit fit, int pixelWidth, int pixelHeight)
    {
        var frame = PhotoAnchorGeometry.Frame(x, y, width, height, fit, pixelWidth, pixelHeight);
        if (!frame.IsUsable) return (x, y, 0, 0);
        double left = Math.Max(x, frame.OffsetX), top = Math.Max(y, frame.OffsetY);
        double right = Math.Min(x + width, frame.OffsetX + (pixelWidth * frame.ScaleX));
        double bottom = Math.Min(y + height, frame.OffsetY + (pixelHeight * frame.ScaleY));
        return (left, top, right - left, bottom - top);
    }

    /// <summary>A white sheen from the top-left, strongest near the top and gone by mid-height.</summary>
    private static Rectangle Sheen(double width, double height, double intensity, out LinearGradientBrush brush)
    {
        byte Alpha(double a) => (byte)Math.Round(255 * Math.Clamp(a * intensity, 0, 1));
        brush = new LinearGradientBrush
        {
            StartPoint = new Windows.Foundation.Point(0, 0),
            EndPoint = new Windows.Foundation.Point(0.6, 1),
        };
        brush.GradientStops.Add(new GradientStop { Color = Color.FromArgb(Alpha(0.35), 255, 255, 255), Offset = 0 });
        brush.GradientStops.Add(new GradientStop { Color = Color.FromArgb(Alpha(0.12), 255, 255, 255), Offset = 0.3 });
        brush.GradientStops.Add(new GradientStop { Color = Color.FromArgb(0, 255, 255, 255), Offset = 0.55 });
        brush.GradientStops.Add(new GradientStop { Color = Color.FromArgb(Alpha(0.06), 255, 255, 255), Offset = 0.85 });
        return new Rectangle
        {
            Width = Math.Max(0, width),
            Height = Math.Max(0, height),
            Fill = brush,
            IsHitTestVisible = false,
        };
    }
}
