/*
 * The open layout's assets as the editor uses them: unpacked to the cache folder, imported images
 * deduplicated and given unique names, pixel sizes read from PNG and JPEG headers, the photo's
 * scale, and reel-theme edits.
 */
using Dorroren.Layout;
using Dorroren.WinUI.Rendering;
using Xunit;

namespace Dorroren.Tests.WinUI;

public class LayoutDocumentTests
{
    [Fact]
    public async Task AssetsAreCachedDeduplicatedAndMeasured()
    {
        var cache = Path.Combine(Path.GetTempPath(), "dorroren-cache-" + Guid.NewGuid().ToString("N"));
        try
        {
            // An 800×400 photo shown in a 1600×800 background gives AssetScale 2.0.
            var photo = Png(800, 400);
            var manifest = new LayoutManifest
            {
                Id = "m1",
                Elements = [new BackgroundElement { Id = "bg", Image = "photo.png", Width = 1600, Height = 800, Fit = ImageFit.Fill }],
            };
            // Load unpacks each asset of the bundle into the cache folder under its own name.
            var document = LayoutDocument.Load(new LayoutBundle(manifest, [new("photo.png", photo)], null), new HardwareCatalogue(), cache);

            Assert.True(File.Exists(Path.Combine(cache, "photo.png")));
            Assert.Equal((800, 400), document.PixelSize("photo.png"));
            Assert.Equal(2.0, document.AssetScale(document.Manifest));

            // Bytes already present return the existing name and ignore the suggested one. New
            // bytes under a taken name get "-2" before the extension.
            Assert.Equal("photo.png", document.AddAsset((byte[])photo.Clone(), "copy.png")); // same bytes
            Assert.Equal("photo-2.png", document.AddAsset(Png(10, 10), "photo.png"));

            // The JPEG is written next to the cache folder rather than inside it. ImportImageAsync
            // returns the size read from its SOF0 segment, and a missing file returns null.
            var jpegPath = Path.Combine(cache, "..", Path.GetFileName(cache) + "-in.jpg");
            await File.WriteAllBytesAsync(jpegPath, Jpeg(64, 48));
            var imported = await document.ImportImageAsync(jpegPath);
            File.Delete(jpegPath);
            Assert.Equal((64.0, 48.0), (imported!.Width, imported.Height));
            Assert.Null(await document.ImportImageAsync(Path.Combine(cache, "missing.png")));

            // Setting symbol 3's theme to null clears it, so ReelThemePath returns null.
            document.SetReelTheme(3, "photo-2.png");
            Assert.Equal("photo-2.png", document.ReelThemePath(3));
            document.SetReelTheme(3, null);
            Assert.Null(document.ReelThemePath(3));

            // RemoveAsset drops the asset from Assets and deletes its cached file.
            document.RemoveAsset("photo-2.png");
            Assert.False(document.Assets.ContainsKey("photo-2.png"));
            Assert.False(File.Exists(Path.Combine(cache, "photo-2.png")));
        }
        finally
        {
            if (Directory.Exists(cache)) Directory.Delete(cache, recursive: true);
        }
    }

    /// <summary>
    /// Writes the PNG signature, then the IHDR chunk's length 13 and type. Width goes big-endian at
    /// offset 16 and height at 20, and 33 bytes leave room for the rest of IHDR and its CRC.
    /// </summary>
    private static byte[] Png(int w, int h)
    {
        var b = new byte[33];
        new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(b, 0);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(16), w);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(20), h);
        return b;
    }

    // SOI, an APP0 segment to skip, then SOF0 with height and width.
    private static byte[] Jpeg(int w, int h) =>
    [
        0xFF, 0xD8, 0xFF, 0xE0, 0, 4, 0, 0,
        0xFF, 0xC0, 0, 11, 8, (byte)(h >> 8), (byte)h, (byte)(w >> 8), (byte)w, 1, 1, 0x11, 0, 0xFF, 0xD9,
    ];
}
