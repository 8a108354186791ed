/*
 * What one seven-segment LED digit shows: which segments (a to g) and the decimal point are lit,
 * the brush for each, the lit colour and the glow strength. The machine drives its LED digits
 * with raw segment bytes (bit 0 = a ... bit 6 = g, bit 7 = decimal point), so a view model is
 * built straight from such a byte. A layout's display picks an LED colour (its style) or gives its
 * own lit and unlit colours. SegmentDigitView draws it.
 */
using Dorroren.Layout;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Dorroren.WinUI.Rendering;

/// <summary>One LED digit's lit segments and their brushes, for <see cref="SegmentDigitView"/>.</summary>
public sealed class SegmentDigitViewModel
{
    /// <summary>The red of a plain LED meter, used when no colour is given.</summary>
    internal static readonly Color DefaultLit = Color.FromArgb(255, 0xFF, 0x26, 0x1A);

    /// <summary>An unlit segment: the lit colour faintly, as the ghost of a dark LED.</summary>
    private const byte UnlitAlpha = 0x26;

    private SegmentDigitViewModel(byte segments, bool dp, Color lit, Color unlit, int glow)
    {
        LitColor = lit;
        GlowIntensity = Math.Clamp(glow, 0, 100);
        var litBrush = new SolidColorBrush(lit);
        var unlitBrush = new SolidColorBrush(unlit);
        bool[] on = SegmentsOf(segments);
        SegmentsLit = on;
        DpLit = dp;
        A = on[0] ? litBrush : unlitBrush;
        B = on[1] ? litBrush : unlitBrush;
        C = on[2] ? litBrush : unlitBrush;
        D = on[3] ? litBrush : unlitBrush;
        E = on[4] ? litBrush : unlitBrush;
        F = on[5] ? litBrush : unlitBrush;
        G = on[6] ? litBrush : unlitBrush;
        Dp = dp ? litBrush : unlitBrush;
    }

    public Brush A { get; }
    public Brush B { get; }
    public Brush C { get; }
    public Brush D { get; }
    public Brush E { get; }
    public Brush F { get; }
    public Brush G { get; }
    public Brush Dp { get; }

    public bool DpLit { get; }

    /// <summary>Segments a to g, in that order.</summary>
    public bool[] SegmentsLit { get; }

    public Color LitColor { get; }

    /// <summary>Glow strength as a percentage, 0 (none) to 100.</summary>
    public double GlowIntensity { get; }

    /// <summary>A digit in the default red from a raw segment byte (bit 7 is the decimal point).</summary>
    public static SegmentDigitViewModel From(byte segments, int glow) =>
        new(segments, (segments & 0x80) != 0, DefaultLit, Ghost(DefaultLit), glow);

    /// <summary>
    /// A layout display's digit: <paramref name="litHex"/> and <paramref name="unlitHex"/> win over
    /// the style's colour; the decimal point shows when <paramref name="dp"/> or bit 7 asks for it.
    /// </summary>
    public static SegmentDigitViewModel From(byte value, bool dp, SegmentLedStyle style, string? litHex, string? unlitHex, int glow)
    {
        Color lit = HexColor.Parse(litHex, StyleColour(style));
        Color unlit = HexColor.Parse(unlitHex, Ghost(lit));
        return new(value, dp || (value & 0x80) != 0, lit, unlit, glow);
    }

    /// <summary>The lit colour of each LED style.</summary>
    internal static Color StyleColour(SegmentLedStyle style) => style switch
    {
        SegmentLedStyle.Green => Color.FromArgb(255, 0x3C, 0xFF, 0x4A),
        SegmentLedStyle.Amber => Color.FromArgb(255, 0xFF, 0xB0, 0x1E),
        SegmentLedStyle.Blue => Color.FromArgb(255, 0x3A, 0x9B, 0xFF),
        SegmentLedStyle.White => Color.FromArgb(255, 0xF2, 0xF2, 0xF2),
        _ => DefaultLit,
    };

    /// <summary>Segments a to g lit by bits 0 to 6 of a raw segment byte.</summary>
    internal static bool[] SegmentsOf(byte segments)
    {
        var on = new bool[7];
        for (int i = 0; i < on.Length; i++) on[i] = (segments & (1 << i)) != 0;
        return on;
    }

    /// <summary>The lit colour at the faint alpha of a dark segment.</summary>
    private static Color Ghost(Color lit) => Color.FromArgb(UnlitAlpha, lit.R, lit.G, lit.B);
}
