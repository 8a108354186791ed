/*
 * Lamp and button bloom. WrapWithGlow puts a lamp's visual over an empty ring border in a grid;
 * AttachLampGlow hangs a composition drop shadow (no offset, blurred by the bloom radius, in the
 * lamp's glow colour, shaped by the lamp's alpha mask where the element has one) under that ring
 * and hands back a GlowHandle that the lamp's updater switches with the lamp. The glows are kept
 * per root element so the editor can resize or drop them when it moves or rebuilds an element,
 * and all of them when the cabinet is torn down. Whether bloom is on, and how strong, comes from
 * the live settings (visual effects quality, lamp bloom switch, bloom intensity).
 */
using System.Numerics;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace Dorroren.WinUI.Rendering;

/// <summary>Composition glows for the cabinet's lamps and lit buttons.</summary>
public sealed class CabinetEffects
{
    /// <summary>Bloom radius of a lamp with none set, in canvas pixels.</summary>
    private const double DefaultBloomRadius = 14;

    /// <summary>
    /// Bloom radius of a button with lit artwork and none set: the art already shows the light, so
    /// the halo only softens its edge.
    /// </summary>
    private const double DefaultImageButtonBloomRadius = 8;

    private readonly Func<EditorSettings> _settings;
    private readonly Dictionary<FrameworkElement, List<GlowHandle>> _byRoot = new();

    public CabinetEffects(Func<EditorSettings> settings)
    {
        _settings = settings;
    }

    /// <summary>Bloom is drawn only with visual effects on, the lamp bloom switch on and a non-zero intensity.</summary>
    public bool IsLampBloomEnabled
    {
        get
        {
            var s = _settings();
            return s.VisualEffectsQuality != VisualEffectsQuality.Off && s.LampBloom && s.BloomIntensity > 0;
        }
    }

    /// <summary>The bloom radius a button uses: its own when set (never below 0), else the default for its kind.</summary>
    public static double EffectiveButtonBloomRadius(double? bloomRadius, bool hasOnImage) =>
        bloomRadius is double r
            ? Math.Max(0, r)
            : hasOnImage ? DefaultImageButtonBloomRadius : DefaultBloomRadius;

    /// <summary>
    /// Wraps <paramref name="element"/> in a grid over an empty border, <paramref name="ring"/>, that
    /// carries the glow; the grid takes the element's place on the canvas.
    /// </summary>
    public static FrameworkElement WrapWithGlow(FrameworkElement element, out Border ring)
    {
        ring = new Border { IsHitTestVisible = false };
        var root = new Grid();
        root.Children.Add(ring);
        root.Children.Add(element);
        return root;
    }

    /// <summary>
    /// Hangs a glow of <paramref name="colour"/> shaped like <paramref name="target"/> under
    /// <paramref name="ring"/>; it starts unlit. Null when bloom is off.
    /// </summary>
    public GlowHandle? AttachLampGlow(FrameworkElement host, Border ring, FrameworkElement target,
        Color colour, double bloomRadius, double haloOpacity)
    {
        if (bloomRadius <= 0 || !IsLampBloomEnabled) return null;

        // Intensity is a percentage: 50% and up gives the full halo opacity, lower fades it.
        double strength = Math.Clamp(_settings().BloomIntensity / 50.0, 0, 1);
        var compositor = ElementCompositionPreview.GetElementVisual(ring).Compositor;
        var shadow = compositor.CreateDropShadow();
        shadow.BlurRadius = (float)bloomRadius;
        shadow.Color = colour;
        shadow.Offset = Vector3.Zero;
        shadow.Opacity = (float)Math.Clamp(haloOpacity * strength, 0, 1);
        CompositionBrush? mask = target switch
        {
            Shape shape => shape.GetAlphaMask(),
            Image image => image.GetAlphaMask(),
            TextBlock text => text.GetAlphaMask(),
            _ => null,
        };
        if (mask is not null) shadow.Mask = mask;

        var sprite = compositor.CreateSpriteVisual();
        sprite.Shadow = shadow;
        sprite.IsVisible = false;
        ElementCompositionPreview.SetElementChildVisual(ring, sprite);

        var handle = new GlowHandle(ring, target, sprite, shadow);
        if (!_byRoot.TryGetValue(host, out var list)) _byRoot[host] = list = new List<GlowHandle>();
        list.Add(handle);
        return handle;
    }

    /// <summary>The editor moved or resized <paramref name="root"/>: its glows take the new size.</summary>
    public void RepositionForRoot(FrameworkElement root, double x, double y, double width, double height)
    {
        if (!_byRoot.TryGetValue(root, out var list)) return;
        foreach (var glow in list) glow.Fit(width, height);
    }

    /// <summary>Removes the glows of one root element (before it is rebuilt or removed).</summary>
    public void DetachForRoot(FrameworkElement root)
    {
        if (!_byRoot.Remove(root, out var list)) return;
        foreach (var glow in list) glow.Detach();
    }

    /// <summary>Removes every glow (the cabinet is being torn down or rebuilt).</summary>
    public void DetachAll()
    {
        foreach (var list in _byRoot.Values)
        {
            foreach (var glow in list) glow.Detach();
        }
        _byRoot.Clear();
    }

    /// <summary>One lamp's glow, switched on and off with the lamp.</summary>
    public sealed class GlowHandle
    {
        private readonly Border _ring;
        private readonly FrameworkElement _target;
        private readonly SpriteVisual _sprite;
        private readonly DropShadow _shadow;
        private bool _detached;

        internal GlowHandle(Border ring, FrameworkElement target, SpriteVisual sprite, DropShadow shadow)
        {
            _ring = ring;
            _target = target;
            _sprite = sprite;
            _shadow = shadow;
            _target.SizeChanged += OnTargetSizeChanged;
            Fit(_target.ActualWidth, _target.ActualHeight);
        }

        /// <summary>Shows the glow while the lamp is lit.</summary>
        public void SetLit(bool lit)
        {
            if (!_detached) _sprite.IsVisible = lit;
        }

        /// <summary>Sizes the glow to the target, or to the given box until the target has been laid out.</summary>
        internal void Fit(double width, double height)
        {
            if (_detached) return;
            double w = _target.ActualWidth > 0 ? _target.ActualWidth : width;
            double h = _target.ActualHeight > 0 ? _target.ActualHeight : height;
            _sprite.Size = new Vector2((float)Math.Max(0, w), (float)Math.Max(0, h));
            // The ring spans the root; centre the glow on the target within it.
            Windows.Foundation.Point offset;
            try
            {
                offset = _target.TransformToVisual(_ring).TransformPoint(default);
            }
            catch (ArgumentException)
            {
                // Not laid out in one tree yet; the next SizeChanged places it.
                offset = default;
            }
            _sprite.Offset = new Vector3((float)offset.X, (float)offset.Y, 0);
        }

        internal void Detach()
        {
            if (_detached) return;
            _detached = true;
            _target.SizeChanged -= OnTargetSizeChanged;
            ElementCompositionPreview.SetElementChildVisual(_ring, null);
            _sprite.Dispose();
            _shadow.Dispose();
        }

        private void OnTargetSizeChanged(object sender, SizeChangedEventArgs e) =>
            Fit(e.NewSize.Width, e.NewSize.Height);
    }
}
