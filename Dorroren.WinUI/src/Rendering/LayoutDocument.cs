/*
 * The open layout as the program edits and draws it: the manifest, the machine's hardware
 * catalogue, the image assets and ROM images, and the profile text. Assets are unpacked into a
 * per-layout cache folder (layout-cache/<id> in the data folder) so WinUI can load them as bitmaps
 * by file address; each bitmap is made once and reused until its asset changes. Pixel sizes are
 * read from the image headers (PNG, JPEG, BMP, GIF) without decoding. Adding an asset whose bytes
 * are already present returns the existing name; a new asset gets a unique, file-safe name.
 */
using System.Buffers.Binary;
using Dorroren.Layout;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Dorroren.WinUI.Rendering;

/// <summary>An image imported by <see cref="LayoutDocument.ImportImageAsync"/>: its asset name and pixel size.</summary>
public sealed record ImportedImage(string AssetId, double Width, double Height);

/// <summary>An open layout: manifest, catalogue, assets (with their WinUI bitmaps) and ROMs.</summary>
public sealed class LayoutDocument
{
    private readonly Dictionary<string, byte[]> _assets = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (int W, int H)?> _sizes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, BitmapImage> _bitmaps = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _cacheDir;

    private LayoutDocument(LayoutBundle bundle, HardwareCatalogue catalogue, string cacheDir)
    {
        Manifest = bundle.Manifest;
        Catalogue = catalogue;
        _cacheDir = cacheDir;
        foreach (var (name, bytes) in bundle.Assets) _assets[name] = bytes;
        Roms = new Dictionary<string, byte[]>(bundle.Roms, StringComparer.OrdinalIgnoreCase);
        ProfileJson = bundle.ProfileJson;
    }

    /// <summary>Open <paramref name="bundle"/>, unpacking its assets into <paramref name="cacheDir"/>.</summary>
    public static LayoutDocument Load(LayoutBundle bundle, HardwareCatalogue catalogue, string cacheDir)
    {
        var document = new LayoutDocument(bundle, catalogue, cacheDir);
        Directory.CreateDirectory(cacheDir);
        foreach (var (name, bytes) in document._assets)
            document.WriteCacheFile(name, bytes);
        return document;
    }

    /// <summary>The manifest as loaded, with reel-theme changes made through <see cref="SetReelTheme"/>.</summary>
    public LayoutManifest Manifest { get; private set; }

    public HardwareCatalogue Catalogue { get; }

    /// <summary>Image assets by name.</summary>
    public IReadOnlyDictionary<string, byte[]> Assets => _assets;

    /// <summary>ROM images by entry name; the editor adds and replaces entries.</summary>
    public IDictionary<string, byte[]> Roms { get; }

    /// <summary>The profile.json text carried with the layout, if any.</summary>
    public string? ProfileJson { get; set; }

    /// <summary>Store <paramref name="bytes"/> as an asset and return its name: the name of an
    /// existing asset with the same bytes, else <paramref name="suggestedName"/> made file-safe
    /// and unique ("lamp.png", "lamp-2.png", ...).</summary>
    public string AddAsset(byte[] bytes, string suggestedName)
    {
        foreach (var (name, existing) in _assets)
            if (existing.AsSpan().SequenceEqual(bytes)) return name;

        var safe = SafeName(suggestedName);
        var stem = Path.GetFileNameWithoutExtension(safe);
        var ext = Path.GetExtension(safe);
        var key = safe;
        for (var n = 2; _assets.ContainsKey(key); n++) key = $"{stem}-{n}{ext}";

        _assets[key] = bytes;
        Invalidate(key);
        WriteCacheFile(key, bytes);
        return key;
    }

    /// <summary>Read <paramref name="stream"/> to the end and store it as <see cref="AddAsset"/> does.</summary>
    public async Task<string> AddAssetAsync(string name, Stream stream)
    {
        using var copy = new MemoryStream();
        await stream.CopyToAsync(copy);
        return AddAsset(copy.ToArray(), name);
    }

    /// <summary>Drop an asset and its cached file and bitmap.</summary>
    public void RemoveAsset(string name)
    {
        if (!_assets.Remove(name)) return;
        Invalidate(name);
        try { File.Delete(CachePath(name)); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>Import a PNG or JPEG file as an asset; null when the file is neither.
    /// Width and height are the image's pixel size.</summary>
    public async Task<ImportedImage?> ImportImageAsync(string path)
    {
        byte[] bytes;
        try { bytes = await File.ReadAllBytesAsync(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        if (!IsPng(bytes) && !IsJpeg(bytes)) return null;
        if (ReadPixelSize(bytes) is not var (w, h)) return null;
        return new ImportedImage(AddAsset(bytes, Path.GetFileName(path)), w, h);
    }

    /// <summary>Pixel size of an asset, or null when it is missing or not a readable image.</summary>
    public (int W, int H)? PixelSize(string path)
    {
        if (!_assets.TryGetValue(path, out var bytes)) return null;
        lock (_sizes)
        {
            if (!_sizes.TryGetValue(path, out var size))
                _sizes[path] = size = ReadPixelSize(bytes);
            return size;
        }
    }

    /// <summary>The asset as a WinUI bitmap (made once, on the UI thread), or null when there is no such asset.</summary>
    public BitmapImage? Image(string? path)
    {
        if (string.IsNullOrEmpty(path) || !_assets.TryGetValue(path, out var bytes)) return null;
        if (_bitmaps.TryGetValue(path, out var cached)) return cached;
        var file = CachePath(path);
        if (!File.Exists(file)) WriteCacheFile(path, bytes);
        var bitmap = new BitmapImage(new Uri(file));
        _bitmaps[path] = bitmap;
        return bitmap;
    }

    /// <summary>The bitmap of the reel symbol with pay code <paramref name="symbol"/>, or null.</summary>
    public BitmapImage? ReelImage(int symbol) => Image(ReelThemePath(symbol));

    /// <summary>The asset drawn for a reel symbol's pay code, or null when none is set.</summary>
    public string? ReelThemePath(int payCode) =>
        Manifest.ReelTheme.TryGetValue(payCode, out var path) ? path : null;

    /// <summary>Set (or with null, clear) the asset drawn for a pay code.</summary>
    public void SetReelTheme(int payCode, string? assetPath)
    {
        var theme = new Dictionary<int, string>(Manifest.ReelTheme);
        if (assetPath is null) theme.Remove(payCode);
        else theme[payCode] = assetPath;
        Manifest = Manifest with { ReelTheme = theme };
    }

    /// <summary>Canvas units per asset pixel: how the background photo is scaled into its box
    /// (sprites cut from that photo are drawn at the same scale); 1 without a sized photo.</summary>
    public double AssetScale(LayoutManifest manifest)
    {
        foreach (var element in manifest.Elements)
        {
            if (element is not BackgroundElement { Image: { Length: > 0 } image } bg) continue;
            if (PixelSize(image) is not var (pw, ph)) continue;
            var frame = PhotoAnchorGeometry.Frame(bg.X, bg.Y, bg.Width, bg.Height, bg.Fit, pw, ph);
            if (frame.IsUsable) return frame.ScaleX;
        }
        return 1.0;
    }

    /// <summary>Drops the decoded bitmap and pixel size kept for one asset, so the next read decodes it afresh.</summary>
    public void Invalidate(string name)
    {
        _bitmaps.Remove(name);
        lock (_sizes) _sizes.Remove(name);
    }

    private string CachePath(string name) => Path.Combine(_cacheDir, SafeName(name));

    private void WriteCacheFile(string name, byte[] bytes)
    {
        try
        {
            Directory.CreateDirectory(_cacheDir);
            var path = CachePath(name);
            if (!File.Exists(path) || new FileInfo(path).Length != bytes.Length || !File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes))
                File.WriteAllBytes(path, bytes);
        }
        catch (IOException) { /* the bitmap is then simply not shown */ }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>An asset name usable as one file name: folders flattened, invalid characters replaced.</summary>
    private static string SafeName(string name)
    {
        var flat = name.Replace('/', '_').Replace('\\', '_').Trim();
        var invalid = Path.GetInvalidFileNameChars();
        var chars = flat.Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray();
        var result = new string(chars);
        return result.Length == 0 || result.Trim('.').Length == 0 ? "asset" : result;
    }

    private static bool IsPng(ReadOnlySpan<byte> b) => b.Length > 24 && b[..8].SequenceEqual((ReadOnlySpan<byte>)[0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
    private static bool IsJpeg(ReadOnlySpan<byte> b) => b.Length > 4 && b[0] == 0xFF && b[1] == 0xD8;

    /// <summary>Width and height from a PNG, JPEG, BMP or GIF header; null for anything else.</summary>
    internal static (int W, int H)? ReadPixelSize(ReadOnlySpan<byte> b)
    {
        if (IsPng(b))
            return (BinaryPrimitives.ReadInt32BigEndian(b[16..]), BinaryPrimitives.ReadInt32BigEndian(b[20..]));
        if (b.Length > 26 && b[0] == (byte)'B' && b[1] == (byte)'M')
            return (Math.Abs(BinaryPrimitives.ReadInt32LittleEndian(b[18..])), Math.Abs(BinaryPrimitives.ReadInt32LittleEndian(b[22..])));
        if (b.Length > 10 && b[..3].SequenceEqual("GIF"u8))
            return (BinaryPrimitives.ReadUInt16LittleEndian(b[6..]), BinaryPrimitives.ReadUInt16LittleEndian(b[8..]));
        if (!IsJpeg(b)) return null;
        // Walk the JPEG markers to the first start-of-frame (SOF0..SOF15 except DHT, JPG and DAC).
        var pos = 2;
        while (pos + 9 < b.Length)
        {
            if (b[pos] != 0xFF) { pos++; continue; }
            var marker = b[pos + 1];
            if (marker == 0xFF) { pos++; continue; }
            if (marker is 0xD8 or 0x01 or (>= 0xD0 and <= 0xD7)) { pos += 2; continue; }
            var length = BinaryPrimitives.ReadUInt16BigEndian(b[(pos + 2)..]);
            if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                return (BinaryPrimitives.ReadUInt16BigEndian(b[(pos + 7)..]), BinaryPrimitives.ReadUInt16BigEndian(b[(pos + 5)..]));
            pos += 2 + length;
        }
        return null;
    }
}
