/*
 * Photo anchoring: an element pinned to the background photo stores its box in the photo's
 * pixels (PhotoAnchor). PhotoAnchorGeometry works out where the photo lands inside the background
 * box under its fit (PhotoFrame), converts canvas boxes to photo pixels and back, and re-derives
 * every anchored element's box before a build, so anchored parts follow the photo wherever the
 * background is moved or resized. BitmapCropMapping maps a canvas selection to the pixel
 * rectangle of the fitted image it covers.
 */
namespace Dorroren.Layout;

/// <summary>An element's box in the background photo, in photo pixels.</summary>
public sealed record PhotoAnchor
{
    public int X { get; init; }

    public int Y { get; init; }

    public uint Width { get; init; }

    public uint Height { get; init; }
}

/// <summary>
/// Where the photo's pixel (0, 0) lands on the canvas and how many canvas units one pixel spans.
/// <c>default</c> is not usable.
/// </summary>
public readonly struct PhotoFrame
{
    public PhotoFrame(double offsetX, double offsetY, double scaleX, double scaleY)
    {
        OffsetX = offsetX;
        OffsetY = offsetY;
        ScaleX = scaleX;
        ScaleY = scaleY;
    }

    public double OffsetX { get; }

    public double OffsetY { get; }

    public double ScaleX { get; }

    public double ScaleY { get; }

    /// <summary>True when both scales are positive, i.e. the frame came from a real image and box.</summary>
    public bool IsUsable => ScaleX > 0 && ScaleY > 0;
}

/// <summary>The geometry of photo anchoring.</summary>
public static class PhotoAnchorGeometry
{
    /// <summary>
    /// Where an image of <paramref name="pixelWidth"/> x <paramref name="pixelHeight"/> lands in the
    /// box (x, y, w, h) under <paramref name="fit"/>: Fill stretches, Fit and Cover scale uniformly
    /// (inside / over the box) and centre, None keeps the native size centred. Unusable when the
    /// box or the image has no size.
    /// </summary>
    public static PhotoFrame Frame(double x, double y, double w, double h, ImageFit fit, int pixelWidth, int pixelHeight)
    {
        if (w <= 0 || h <= 0 || pixelWidth <= 0 || pixelHeight <= 0) return default;
        double sx = w / pixelWidth, sy = h / pixelHeight;
        switch (fit)
        {
            case ImageFit.Fill:
                return new PhotoFrame(x, y, sx, sy);
            case ImageFit.Fit:
                sx = sy = Math.Min(sx, sy);
                break;
            case ImageFit.Cover:
                sx = sy = Math.Max(sx, sy);
                break;
            default:
                sx = sy = 1.0;
                break;
        }

        return new PhotoFrame(x + ((w - (pixelWidth * sx)) / 2), y + ((h - (pixelHeight * sy)) / 2), sx, sy);
    }

    /// <summary>The canvas box (x, y, w, h) in photo pixels, rounded to whole pixels.</summary>
    public static PhotoAnchor AnchorFor(double x, double y, double w, double h, PhotoFrame frame)
    {
        if (!frame.IsUsable) throw new ArgumentException("The photo frame is not usable.", nameof(frame));
        return new PhotoAnchor
        {
            X = (int)Math.Round((x - frame.OffsetX) / frame.ScaleX),
            Y = (int)Math.Round((y - frame.OffsetY) / frame.ScaleY),
            Width = (uint)Math.Max(0, Math.Round(w / frame.ScaleX)),
            Height = (uint)Math.Max(0, Math.Round(h / frame.ScaleY)),
        };
    }

    /// <summary>The canvas box of an anchored element: the inverse of <see cref="AnchorFor"/>.</summary>
    public static (double X, double Y, double W, double H) DeriveBox(PhotoAnchor anchor, ref readonly PhotoFrame frame)
    {
        ArgumentNullException.ThrowIfNull(anchor);
        return (frame.OffsetX + (anchor.X * frame.ScaleX), frame.OffsetY + (anchor.Y * frame.ScaleY),
            anchor.Width * frame.ScaleX, anchor.Height * frame.ScaleY);
    }

    /// <summary>
    /// Re-derives the box of every anchored element from the first background that has an image of
    /// known pixel size and a box. Without one, or with nothing anchored, the list is returned as is.
    /// </summary>
    public static IReadOnlyList<LayoutElement> DeriveBoxes(
        IReadOnlyList<LayoutElement> elements, Func<string, (int, int)?> pixelSize)
    {
        ArgumentNullException.ThrowIfNull(elements);
        ArgumentNullException.ThrowIfNull(pixelSize);
        PhotoFrame frame = default;
        foreach (var element in elements)
        {
            if (element is not BackgroundElement { Image: { Length: > 0 } image } bg) continue;
            if (pixelSize(image) is not var (pw, ph)) continue;
            if (bg.Width <= 0 || bg.Height <= 0) continue;
            frame = Frame(bg.X, bg.Y, bg.Width, bg.Height, bg.Fit, pw, ph);
            break;
        }

        if (!frame.IsUsable || !elements.Any(e => e.PhotoAnchor is not null && e is not BackgroundElement))
        {
            return elements;
        }

        return elements.Select(e =>
        {
            if (e.PhotoAnchor is not { } anchor || e is BackgroundElement) return e;
            var (x, y, w, h) = DeriveBox(anchor, in frame);
            return e with { X = x, Y = y, Width = w, Height = h };
        }).ToList();
    }
}

/// <summary>Maps a canvas selection onto the pixels of a fitted image.</summary>
public static class BitmapCropMapping
{
    /// <summary>
    /// The pixel rectangle of an <paramref name="imageWidth"/> x <paramref name="imageHeight"/>
    /// image, drawn in the box (ex, ey, ew, eh) under <paramref name="fit"/>, that the canvas
    /// selection (cx, cy, cw, ch) covers, clamped to the image and to the box. A zero width or
    /// height means the selection misses the image.
    /// </summary>
    public static (int X, int Y, uint W, uint H) ToPixelRect(
        double cx, double cy, double cw, double ch,
        double ex, double ey, double ew, double eh,
        ImageFit fit, uint imageWidth, uint imageHeight)
    {
        var frame = PhotoAnchorGeometry.Frame(ex, ey, ew, eh, fit, (int)imageWidth, (int)imageHeight);
        if (!frame.IsUsable || cw <= 0 || ch <= 0) return (0, 0, 0, 0);

        // The drawn part of the image is clipped to the element box (Cover and None may overflow it).
        double left = Math.Max(cx, ex), top = Math.Max(cy, ey);
        double right = Math.Min(cx + cw, ex + ew), bottom = Math.Min(cy + ch, ey + eh);
        int x0 = Clamp(Math.Floor((left - frame.OffsetX) / frame.ScaleX), imageWidth);
        int y0 = Clamp(Math.Floor((top - frame.OffsetY) / frame.ScaleY), imageHeight);
        int x1 = Clamp(Math.Ceiling((right - frame.OffsetX) / frame.ScaleX), imageWidth);
        int y1 = Clamp(Math.Ceiling((bottom - frame.OffsetY) / frame.ScaleY), imageHeight);
        if (right <= left || bottom <= top || x1 <= x0 || y1 <= y0) return (0, 0, 0, 0);
        return (x0, y0, (uint)(x1 - x0), (uint)(y1 - y0));
    }

    private static int Clamp(double value, uint max) => (int)Math.Clamp(value, 0, max);
}
