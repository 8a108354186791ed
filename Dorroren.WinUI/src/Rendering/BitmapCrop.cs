/*
 * Cropping photo assets with the Windows imaging codecs: the size of an encoded image (in pixels
 * and as displayed at its own DPI) and a rectangle of it re-encoded as PNG. Used by the editor's
 * "extract from photo" tools; the canvas-to-pixel mapping is BitmapCropMapping's.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Dorroren.WinUI.Rendering;

/// <summary>Image size and PNG crop through Windows.Graphics.Imaging.</summary>
internal static class BitmapCrop
{
    /// <summary>Pixel width and height, and the size in DIPs at the image's own DPI (96 = 1:1).</summary>
    public static async Task<(uint PixelWidth, uint PixelHeight, double DisplayWidth, double DisplayHeight)> GetImageSizeAsync(byte[] image)
    {
        using var stream = await ToStreamAsync(image);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        var dpiX = decoder.DpiX > 0 ? decoder.DpiX : 96;
        var dpiY = decoder.DpiY > 0 ? decoder.DpiY : 96;
        return (decoder.PixelWidth, decoder.PixelHeight,
            decoder.PixelWidth * 96.0 / dpiX, decoder.PixelHeight * 96.0 / dpiY);
    }

    /// <summary>The <paramref name="bounds"/> rectangle of <paramref name="image"/> as PNG bytes
    /// (orientation applied, colour kept with its alpha).</summary>
    public static async Task<byte[]> CropToPngAsync(byte[] image, BitmapBounds bounds)
    {
        using var source = await ToStreamAsync(image);
        var decoder = await BitmapDecoder.CreateAsync(source);
        var pixels = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
            new BitmapTransform { Bounds = bounds },
            ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);

        using var output = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, output);
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
            bounds.Width, bounds.Height, decoder.DpiX, decoder.DpiY, pixels.DetachPixelData());
        await encoder.FlushAsync();

        var result = new byte[output.Size];
        output.Seek(0);
        await output.ReadAsync(result.AsBuffer(), (uint)result.Length, InputStreamOptions.None);
        return result;
    }

    private static async Task<InMemoryRandomAccessStream> ToStreamAsync(byte[] bytes)
    {
        var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(bytes.AsBuffer());
        stream.Seek(0);
        return stream;
    }
}
