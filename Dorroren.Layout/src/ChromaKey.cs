/*
 * Decodes an image, makes fully transparent every pixel near a key colour, and re-encodes the
 * result as PNG bytes.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Dorroren.Layout;

/// <summary>Chroma-key helpers.</summary>
public static class ChromaKey
{
    public static byte[] MakeTransparentPng(byte[] sourceImage, uint keyRgb = 0x00FF00, int tolerance = 40)
    {
        ArgumentNullException.ThrowIfNull(sourceImage);
        if (tolerance is < 0 or > 255)
        {
            throw new ArgumentOutOfRangeException(nameof(tolerance));
        }

        // The key is packed 0xRRGGBB; byte casts keep each shift's low eight bits, so 0x00FF00
        // gives 0, 255, 0.
        var keyR = (byte)(keyRgb >> 16);
        var keyG = (byte)(keyRgb >> 8);
        var keyB = (byte)keyRgb;
        using var image = Image.Load<Rgba32>(sourceImage);
        image.ProcessPixelRows(accessor =>
        {
            for (var y = 0; y < accessor.Height; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (var x = 0; x < row.Length; x++)
                {
                    ref var pixel = ref row[x];
                    // Channels are tested separately: with that key and tolerance 40, pixel
                    // 30,230,10 differs by 30, 25, 10 and becomes transparent; non-matching pixels
                    // keep their alpha.
                    if (Math.Abs(pixel.R - keyR) <= tolerance
                        && Math.Abs(pixel.G - keyG) <= tolerance
                        && Math.Abs(pixel.B - keyB) <= tolerance)
                    {
                        pixel.A = 0;
                    }
                }
            }
        });
        using var output = new MemoryStream();
        image.SaveAsPng(output);
        return output.ToArray();
    }
}
