/*
 * Drops coin sprites from the top centre of the canvas and animates them over the cabinet picture
 * whenever the dispensed-coin counters in a cabinet snapshot rise. Coin pictures come from
 * embedded PNG resources that are decoded once per process, then tinted into cached bitmaps for
 * the element's current brightness and weathering. Each call to Frame releases a few queued coins,
 * advances either the pile physics or the fall-and-fade physics, and moves the visuals. Snapshots
 * drive one frame each, while Preview drives frames from a 16 ms timer until motion dies down.
 * When piled coins come to rest they become tappable, and a tap removes every coin.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Dorroren.Layout;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Buffer = System.Buffer;

namespace Dorroren.WinUI;

/// <summary>
/// The chromeless cascade home of the <see cref="PayoutChuteElement"/>: one live look per coin kind
/// beside the cabinet picture, coins dropped out of the payout and stacking or sliding on a
/// screen clip, or fading out at the bottom.
/// </summary>
internal sealed class PayoutChuteView : Canvas
{
    /// <summary>
    /// Pound coins show one of these reverse faces, picked at random, on about half of spawns and
    /// the heads face otherwise.
    /// </summary>
    private static readonly string[] PoundReverses =
        { "pound-arms", "pound-arms-worn", "pound-leek", "pound-shield" };
    private static readonly string[] TokenFaces = { "token-eurocoin", "token-bellfruit" };
    private const string PoundHeads = "pound-heads";
    private static bool _rawLoadStarted;
    /// <summary>
    /// Decoded premultiplied BGRA pixels per resource key. The dictionary is static and shared by
    /// every view, and it is filled asynchronously, so a key is absent until its decode has
    /// finished.
    /// </summary>
    private static readonly Dictionary<string, (byte[] Pixels, int Width, int Height)> _raw = new(
        StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Tinted bitmaps keyed by face plus brightness and weathering rounded to twentieths, so small
    /// changes in those values reuse one bitmap.
    /// </summary>
    private static readonly Dictionary<(string Key, int BrightBucket, int WeatherBucket),
            WriteableBitmap>
        _looks = new();
    private const int LookCacheCap = 64;

    private readonly PayoutChuteElement _element;
    private readonly List<Coin> _coins = new();
    private readonly Random _rng = new();
    /// <summary>
    /// A value of -1 means no snapshot has been seen yet, so the first snapshot only sets the
    /// baseline.
    /// </summary>
    private long _prevPound = -1, _prevToken = -1;
    private int _pendingPound, _pendingToken;
    /// <summary>
    /// Starting sizes only; Metrics recomputes all three from the view size before every frame.
    /// </summary>
    private double _coinPx = 40, _spr = 52, _r = 20;
    private DispatcherTimer? _previewTimer;

    private const double Gravity = 0.6;     // px / frame (60 Hz)
    private const double AirDamp = 0.994;
    private const double Restitution = 0.2;
    private const double FloorFriction = 0.72;
    private const double Grip = 0.65;
    /// <summary>
    /// Coins count as touching only once their centres are closer than 68% of the sum of their
    /// radii, so piled coins overlap and stack tighter than their drawn size.
    /// </summary>
    private const double CollideFrac = 0.68;
    private const double WallRestitution = 0.35;
    private const double FloorMargin = 6;
    private const double WallPad = 2;
    private const int SubSteps = 2;
    private const int Iterations = 3;
    /// <summary>
    /// The sprite is drawn larger than the coin body, so that the coin face fills 49/64 of the
    /// sprite's width.
    /// </summary>
    private const double FaceFraction = 0.765625;   // 49/64
    private const int MaxPending = 64;
    private const int ReleasePerFrame = 2;

    public PayoutChuteView(PayoutChuteElement element)
    {
        _element = element;
        Background = null;                 // chromeless over the picture
        IsHitTestVisible = true;
        // The clip tracks the size so coins that leave the view are cut off at its edges.
        SizeChanged += (_, _) => UpdateClip();
        EnsureCache();
    }

    private void UpdateClip()
    {
        if (ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }
        Clip = new RectangleGeometry { Rect = new Windows.Foundation.Rect(0, 0, ActualWidth, ActualHeight) };
    }

    private static void EnsureCache()
    {
        if (_rawLoadStarted)
        {
            return;
        }
        // The flag is set before any load starts, so the loads are started only once per process
        // even if several views are created.
        _rawLoadStarted = true;
        var asm = typeof(PayoutChuteView).Assembly;
        foreach (var key in AllKeys())
        {
            // Loads are not awaited, so the constructor returns at once and faces appear as each
            // decode completes.
            _ = LoadRawAsync(asm, key);
        }
    }

    private static System.Collections.Generic.IEnumerable<string> AllKeys()
    {
        foreach (var k in PoundReverses)
        {
            yield return k;
        }
        yield return PoundHeads;
        foreach (var k in TokenFaces)
        {
            yield return k;
        }
    }

    private static async Task LoadRawAsync(System.Reflection.Assembly asm, string key)
    {
        // Matching on the suffix ignores whatever namespace prefix the resource name carries. A
        // key with no matching resource simply never enters the raw cache.
        var suffix = "Coins." + key + ".png";
        var name = Array.Find(asm.GetManifestResourceNames(),
            n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
        if (name is null)
        {
            return;
        }
        using var stream = asm.GetManifestResourceStream(name);
        if (stream is null)
        {
            return;
        }
        // Read may return fewer bytes than asked, so the loop keeps reading until the buffer is
        // full or the stream ends.
        var bytes = new byte[stream.Length];
        var offset = 0;
        while (offset < bytes.Length)
        {
            var read = stream.Read(bytes, offset, bytes.Length - offset);
            if (read <= 0)
            {
                break;
            }
            offset += read;
        }
        var raw = new InMemoryRandomAccessStream();
        var writer = new DataWriter(raw);
        writer.WriteBytes(bytes);
        await writer.StoreAsync();
        await writer.FlushAsync();
        writer.DetachStream();
        // Writing left the stream position at the end, so it is rewound before the decoder reads
        // it.
        raw.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(raw);
        // The pixels are requested as premultiplied BGRA, which is the layout the WriteableBitmap
        // pixel buffer takes, so BuildLook can copy the bytes across unchanged.
        var pixelData = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied,
            new BitmapTransform(),
            ExifOrientationMode.IgnoreExifOrientation,
            ColorManagementMode.DoNotColorManage);
        _raw[key] = (pixelData.DetachPixelData(), (int)decoder.PixelWidth, (int)decoder.PixelHeight);
    }

    private ImageSource? GetLook(string key)
    {
        // There is no look until the face's decode has finished, so a coin spawned before then
        // gets an Image with no source.
        if (!_raw.TryGetValue(key, out var entry))
        {
            return null;
        }
        var brightness = Math.Clamp(_element.CoinBrightness ?? 1, 0.3, 1);
        var weathering = Math.Clamp(_element.Weathering ?? 0, 0, 1);
        // For example, brightness 0.73 and weathering 0.4 round to buckets 15 and 8.
        var cacheKey = (key, (int)Math.Round(brightness * 20), (int)Math.Round(weathering * 20));
        if (_looks.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }
        // When the cap is reached the whole cache is emptied rather than a single entry being
        // evicted; later looks are rebuilt on demand.
        if (_looks.Count >= LookCacheCap)
        {
            _looks.Clear();
        }
        var bitmap = BuildLook(entry.Pixels, entry.Width, entry.Height, brightness, weathering);
        _looks[cacheKey] = bitmap;
        return bitmap;
    }

    private static WriteableBitmap BuildLook(byte[] source, int width, int height,
        double brightness, double weathering)
    {
        // The raw pixels are copied so the shared source stays untouched for other looks.
        var pixels = new byte[source.Length];
        Buffer.BlockCopy(source, 0, pixels, 0, source.Length);
        var blackBlend = 0.6 * weathering;
        var keep = 1 - 0.3 * weathering;
        var tint = 0.25 * weathering;
        // At full brightness with no weathering the pixels are copied through as they are.
        if (brightness < 1 || weathering > 0)
        {
            for (var i = 0; i < pixels.Length; i += 4)
            {
                var a = pixels[i + 3];
                // Fully transparent pixels are skipped so the coin's outline stays clean.
                if (a == 0)
                {
                    continue;
                }
                double r = pixels[i] * brightness, g = pixels[i + 1] * brightness,
                    b = pixels[i + 2] * brightness;
                if (weathering > 0)
                {
                    // With Bgra8 order, byte i is blue, so it takes the 0.114 grey weight.
                    // Blending towards grey by up to 60% dulls the colour.
                    var gray = 0.114 * r + 0.587 * g + 0.299 * b;
                    r += (gray - r) * blackBlend;
                    g += (gray - g) * blackBlend;
                    b += (gray - b) * blackBlend;
                    r *= keep;
                    g *= keep;
                    b *= keep;
                    // The tint targets are scaled by alpha, so edge pixels stay valid
                    // premultiplied values whose channels do not exceed alpha.
                    r += (0.3 * a - r) * tint;
                    g += (0.38 * a - g) * tint;
                    b += (0.45 * a - b) * tint;
                    var index = i >> 2;
                    var px = index % width;
                    var py = index / width;
                    // A fixed hash of the pixel position gives the same scratch pattern every time
                    // a look is rebuilt.
                    var n = unchecked((uint)(px * 73856093 ^ py * 19349663));
                    // About one pixel in eight is scratched, and bits 3 and 4 of the hash set the
                    // depth to 0, 1/3, 2/3 or the full 0.45 × weathering darkening.
                    if ((n & 7) == 0)
                    {
                        double scratchKeep = 1 - 0.45 * weathering * (((n >> 3) & 3) / 3.0);
                        r *= scratchKeep;
                        g *= scratchKeep;
                        b *= scratchKeep;
                    }
                }
                pixels[i] = (byte)Math.Clamp(r, 0, 255);
                pixels[i + 1] = (byte)Math.Clamp(g, 0, 255);
                pixels[i + 2] = (byte)Math.Clamp(b, 0, 255);
            }
        }
        var bitmap = new WriteableBitmap(width, height);
        using (var pixelStream = bitmap.PixelBuffer.AsStream())
        {
            pixelStream.Write(pixels, 0, pixels.Length);
        }
        // Invalidate makes the bitmap show the bytes just written into its buffer.
        bitmap.Invalidate();
        return bitmap;
    }

    public void OnSnapshot(CabinetSnapshot snap)
    {
        var pound = snap.PoundCoinsDispensed;
        var token = snap.TokenCoinsDispensed;
        if (_prevPound < 0)
        {
            _prevPound = pound;
            _prevToken = token;
            return;
        }
        // A counter that goes backwards clears the screen and sets a new baseline instead of
        // spawning coins.
        if (pound < _prevPound || token < _prevToken)
        {
            _prevPound = pound;
            _prevToken = token;
            ClearCoins();
            return;
        }
        // For example, going from 10 to 13 pound coins queues 3 coins, which are released two on
        // the first frame and one on the next.
        var addedPound = pound - _prevPound;
        var addedToken = token - _prevToken;
        _prevPound = pound;
        _prevToken = token;
        if (addedPound > 0)
        {
            // The queue never holds more than MaxPending, so a large payout is shown as at most 64
            // coins.
            _pendingPound = (int)Math.Min(_pendingPound + addedPound, MaxPending);
        }
        if (addedToken > 0)
        {
            _pendingToken = (int)Math.Min(_pendingToken + addedToken, MaxPending);
        }
        // Only one physics step runs per snapshot, so the coins move at the rate snapshots arrive.
        Frame();
    }

    public void Preview()
    {
        // Preview queues ten pound coins and lets the timer animate them with no snapshots needed.
        _pendingPound = Math.Min(_pendingPound + 10, MaxPending);
        _previewTimer ??= CreatePreviewTimer();
        if (!_previewTimer.IsEnabled)
        {
            _previewTimer.Start();
        }
    }

    public void Clear()
    {
        _previewTimer?.Stop();
        ClearCoins();
    }

    private DispatcherTimer CreatePreviewTimer()
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        var idle = 0;
        t.Tick += (_, _) =>
        {
            Frame();
            // The preview counts as moving while coins are still queued or any coin's speed (|Vx|
            // + |Vy|) is above 0.4.
            var moving = _pendingPound > 0 || _pendingToken > 0;
            foreach (var coin in _coins)
            {
                if (Math.Abs(coin.Vx) + Math.Abs(coin.Vy) > 0.4)
                {
                    moving = true;
                }
            }
            if (moving)
            {
                idle = 0;
                return;
            }
            // The timer stops after more than 30 idle ticks in a row, about half a second.
            if (++idle > 30)
            {
                t.Stop();
            }
        };
        return t;
    }

    private void Metrics(out double w, out double h)
    {
        // Before layout the actual size is zero, so the element's declared size is used instead.
        w = ActualWidth > 0 ? ActualWidth : _element.Width;
        h = ActualHeight > 0 ? ActualHeight : _element.Height;
        // For example, a 200×100 view gives a coin of 28 px, a radius of 14 and a sprite of about
        // 36.6 px, while the clamp keeps coins between 24 and 60 px.
        _coinPx = Math.Clamp(Math.Min(w, h) * 0.28, 24, 60);
        _r = _coinPx / 2;
        _spr = _coinPx / FaceFraction;
        UpdateClip();
    }

    private void Frame()
    {
        Metrics(out var w, out var h);
        for (var i = 0; i < ReleasePerFrame && _pendingPound > 0; i++)
        {
            Spawn(false, w);
            _pendingPound--;
        }
        for (var i = 0; i < ReleasePerFrame && _pendingToken > 0; i++)
        {
            Spawn(true, w);
            _pendingToken--;
        }
        // The element's Finish setting is read every frame, so changing it takes effect on the
        // next frame.
        if (_element.Finish == PayoutChuteFinish.Pile)
        {
            StepPile(w, h);
        }
        else
        {
            StepVanish(h);
        }
        Render();
    }

    private void Spawn(bool tokenCoin, double w)
    {
        var visual = new CoinVisual(_spr, PickFace(tokenCoin));
        Children.Add(visual);
        // A new coin starts half its height above the top edge, within a quarter coin of the
        // centre line, with a small random sideways drift and a downward speed of 1.2 to 2.2 px
        // per frame.
        _coins.Add(new Coin
        {
            Visual = visual,
            R = _r,
            X = w / 2 + (_rng.NextDouble() * 2 - 1) * (_coinPx * 0.25),
            Y = -_r,
            Vx = (_rng.NextDouble() * 2 - 1) * 0.7,
            Vy = 1.2 + _rng.NextDouble(),
        });
    }

    private ImageSource? PickFace(bool tokenCoin)
    {
        if (tokenCoin)
        {
            return GetLook(TokenFaces[_rng.Next(TokenFaces.Length)]);
        }
        var reverse = PoundReverses[_rng.Next(PoundReverses.Length)];
        return GetLook(_rng.NextDouble() < 0.5 ? PoundHeads : reverse);
    }

    private void StepPile(double w, double h)
    {
        // A resting coin's centre sits at h − 6 − R.
        var floorY = h - FloorMargin;
        for (var sub = 0; sub < SubSteps; sub++)
        {
            foreach (var coin in _coins)
            {
                // Each frame is split into two substeps, each applying half the gravity and half
                // the velocity, which gives collisions more chances to resolve before coins sink
                // into one another.
                coin.Vy += Gravity / SubSteps;
                coin.X += coin.Vx / SubSteps;
                coin.Y += coin.Vy / SubSteps;
                coin.Vx *= AirDamp;
                coin.Vy *= AirDamp;
                var left = WallPad + coin.R;
                var right = w - WallPad - coin.R;
                if (coin.X < left)
                {
                    coin.X = left;
                    coin.Vx = -coin.Vx * WallRestitution;
                }
                if (coin.X > right)
                {
                    coin.X = right;
                    coin.Vx = -coin.Vx * WallRestitution;
                }
                var restY = floorY - coin.R;
                if (coin.Y > restY)
                {
                    coin.Y = restY;
                    // Only downward motion is reversed, so a coin that is already rising off the
                    // floor is not pushed back down.
                    if (coin.Vy > 0)
                    {
                        coin.Vy = -coin.Vy * Restitution;
                    }
                    coin.Vx *= FloorFriction;
                }
            }
            // Overlaps are resolved by three passes over every pair of coins, so the work grows
            // with the square of the coin count; the MaxPending cap limits the burst size.
            for (var pass = 0; pass < Iterations; pass++)
            {
                for (var i = 0; i < _coins.Count - 1; i++)
                {
                    for (var j = i + 1; j < _coins.Count; j++)
                    {
                        Collide(_coins[i], _coins[j]);
                    }
                }
            }
        }
    }

    private static void Collide(Coin a, Coin b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var dist = Math.Sqrt(dx * dx + dy * dy);
        if (dist < 1e-4)
        {
            dist = 1e-4;
        }
        // For example, with radii of 20 the threshold is 27.2, so centres 20 px apart overlap by
        // 7.2 and each coin moves 3.6 px apart along the normal.
        var overlap = (a.R + b.R) * CollideFrac - dist;
        if (overlap <= 0)
        {
            return;
        }
        var nx = dx / dist;
        var ny = dy / dist;
        a.X -= nx * overlap / 2;
        a.Y -= ny * overlap / 2;
        b.X += nx * overlap / 2;
        b.Y += ny * overlap / 2;
        var rvx = b.Vx - a.Vx;
        var rvy = b.Vy - a.Vy;
        var vn = rvx * nx + rvy * ny;
        // Coins that are already separating keep their velocities; only their positions are
        // corrected.
        if (vn >= 0)
        {
            return;
        }
        // The coins are treated as equal masses, so the normal impulse is split evenly and uses
        // the same restitution as the floor.
        var j = -(1 + Restitution) * vn / 2;
        a.Vx -= j * nx;
        a.Vy -= j * ny;
        b.Vx += j * nx;
        b.Vy += j * ny;
        // A share of the relative sliding velocity along the contact tangent is traded between the
        // two coins, damping sliding between them.
        var tx = -ny;
        var ty = nx;
        var vt = (rvx * tx + rvy * ty) * Grip * 0.5;
        a.Vx += vt * tx;
        a.Vy += vt * ty;
        b.Vx -= vt * tx;
        b.Vy -= vt * ty;
    }

    private void StepVanish(double h)
    {
        var fade = _coinPx * 1.4;
        var fadeFrom = h - fade;
        // The loop walks backwards so RemoveAt does not skip the next coin.
        for (var i = _coins.Count - 1; i >= 0; i--)
        {
            var coin = _coins[i];
            coin.Vy += Gravity;
            coin.Y += coin.Vy;
            coin.X += coin.Vx;
            if (coin.Y > fadeFrom)
            {
                // The fade band is 1.4 coins tall. For example, with a 40 px coin and h = 200,
                // fading starts at 144 and a coin at 172 has alpha 0.5.
                coin.Alpha = Math.Max(0, 1 - (coin.Y - fadeFrom) / fade);
            }
            // A coin is removed once it passes the bottom edge or is nearly invisible, so in this
            // mode the coins never build up.
            if (coin.Y >= h || coin.Alpha <= 0.02)
            {
                Children.Remove(coin.Visual);
                _coins.RemoveAt(i);
            }
        }
    }

    private void Render()
    {
        foreach (var coin in _coins)
        {
            SetLeft(coin.Visual, coin.X - _spr / 2);
            SetTop(coin.Visual, coin.Y - _spr / 2);
            // The z-order follows height, so lower coins draw over the ones above them.
            SetZIndex(coin.Visual, (int)coin.Y);
            // Opacity is only written once a coin has started fading.
            if (coin.Alpha < 1)
            {
                coin.Visual.Opacity = coin.Alpha;
            }
            // A coin is set up for tapping only once, the first time it rests in pile mode, so it
            // never gets the handler twice.
            if (!coin.Settled && _element.Finish == PayoutChuteFinish.Pile &&
                Math.Abs(coin.Vx) + Math.Abs(coin.Vy) < 0.4)
            {
                // One tap empties the cascade.
                coin.Settled = true;
                coin.Visual.IsHitTestVisible = true;
                coin.Visual.UseHand();
                coin.Visual.Tapped += (_, _) => ClearCoins();
            }
        }
    }

    private void ClearCoins()
    {
        foreach (var coin in _coins)
        {
            Children.Remove(coin.Visual);
        }
        _coins.Clear();
        // The queued coins are dropped too, so a tap or a counter reset stops a payout that is
        // still in progress.
        _pendingPound = _pendingToken = 0;
    }

    /// <summary>
    /// Mutable physics state for one coin on screen: the centre position, the velocity in px per
    /// frame, the radius, and the opacity used when fading.
    /// </summary>
    private sealed class Coin
    {
        public CoinVisual Visual = null!;
        public double X, Y, Vx, Vy, R;
        public bool Settled;
        public double Alpha = 1;
    }

    /// <summary>
    /// Hit testing is off until the coin settles, so falling coins do not block taps on the cabinet
    /// behind them.
    /// </summary>
    private sealed class CoinVisual : Canvas
    {
        public CoinVisual(double size, ImageSource? source)
        {
            Width = size;
            Height = size;
            Children.Add(new Image { Width = size, Height = size, Source = source });
            IsHitTestVisible = false;
        }

        public void UseHand()
        {
            ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);
        }
    }
}
