/*
 * The element kinds of a layout besides ButtonElement: lamps, reels, meters and panels, text,
 * price of play, segment displays, the payout chute, the hopper indicator, images, the background
 * photo and the glass overlay. All are immutable records edited with `with`; optional looks are
 * nullable so "not set" stays distinct from a chosen value and the renderer supplies its default.
 */
namespace Dorroren.Layout;

/// <summary>A lamp on the cabinet, lit from one bit of a lamp-strobe channel.</summary>
public sealed record LampElement : LayoutElement
{
    public LampBinding Lamp { get; init; } = new(0, 0);

    public string? Caption { get; init; }

    public string? OnColour { get; init; }

    public string? OffColour { get; init; }

    /// <summary>Asset id of the lit lamp picture; null draws a vector lamp.</summary>
    public string? OnImage { get; init; }

    public string? OffImage { get; init; }

    /// <summary>Bloom radius in canvas pixels; null means the renderer's default.</summary>
    public double? BloomRadius { get; init; }

    public string? GlowColour { get; init; }

    /// <summary>0–1 opacity of the halo while lit; null means the default (0.85).</summary>
    public double? HaloOpacity { get; init; }
}

/// <summary>One reel window.</summary>
public sealed record ReelElement : LayoutElement
{
    /// <summary>Which reel (0 = left).</summary>
    public int ReelIndex { get; init; }

    public double SymbolsInView { get; init; } = 3.0;

    /// <summary>Start-up symbol offset, -0.5..0 of a symbol height.</summary>
    public double SymbolOffset { get; init; }

    public ReelSymbolFit SymbolFit { get; init; }

    /// <summary>One backlight lamp per visible row, top first; a missing or null slot has none.</summary>
    public IReadOnlyList<LampBinding?>? RowLamps { get; init; }
}

/// <summary>A meter or information panel: win plan, win bank, credit meter and the like.</summary>
public sealed record StatsPanelElement : LayoutElement
{
    public StatsPanelKind Kind { get; init; }

    public ReadoutStyle Style { get; init; }

    /// <summary>Whether the panel draws its caption; classic meters turn it off.</summary>
    public bool ShowCaption { get; init; } = true;

    public SegmentLedStyle LedStyle { get; init; }

    public string? BackgroundColour { get; init; }

    public string? LitColour { get; init; }

    public string? UnlitColour { get; init; }

    /// <summary>Flat-top win-plan row lamps, top row first.</summary>
    public IReadOnlyList<LampBinding>? WinRowLamps { get; init; }

    /// <summary>Flat-top lamps behind each win-plan row's value.</summary>
    public IReadOnlyList<LampBinding>? WinRowValueLamps { get; init; }
}

/// <summary>Fixed text.</summary>
public sealed record TextLabelElement : LayoutElement
{
    public string Text { get; init; } = "";

    public double FontSize { get; init; } = 14.0;

    public bool Bold { get; init; }

    public string Colour { get; init; } = "#FFFFFFFF";

    public string? FontFamily { get; init; }

    public TextAlign Align { get; init; }
}

/// <summary>The price-of-play legend: plain text or a sticker.</summary>
public sealed record PriceOfPlayElement : LayoutElement
{
    public PriceOfPlayStyle Style { get; init; }

    /// <summary>Composite format: {0} is the price of a play, {1} the payout percentage.</summary>
    public string Format { get; init; } = "{0} play {1}%";

    public double FontSize { get; init; } = 12.0;

    public string Colour { get; init; } = "#FFFFFFFF";

    public string? FontFamily { get; init; }

    public bool Bold { get; init; }

    public TextAlign Align { get; init; }

    /// <summary>Sticker caption above the price.</summary>
    public string PlayLabel { get; init; } = "PLAY";

    public string? StickerFill { get; init; }

    public string? StickerTextColour { get; init; }

    public string? BorderColour { get; init; }

    public double BorderThickness { get; init; } = 1.0;
}

/// <summary>A seven-segment display on one display channel.</summary>
public sealed record SegmentDisplayElement : LayoutElement
{
    public int Channel { get; init; }

    public int Digits { get; init; }

    /// <summary>Digits are wired right to left.</summary>
    public bool ReverseDigits { get; init; }

    /// <summary>Draws the display in an LED panel bezel.</summary>
    public bool Bezel { get; init; }

    /// <summary>1-based digit that shows the decimal point; 0 means none.</summary>
    public int DecimalDigit { get; init; }

    /// <summary>First digit of the channel's digit buffer this display shows.</summary>
    public int DigitOffset { get; init; }

    public SegmentLedStyle Style { get; init; }

    public string? BackgroundColour { get; init; }

    public string? LitColour { get; init; }

    public string? UnlitColour { get; init; }
}

/// <summary>The payout chute coins drop into.</summary>
public sealed record PayoutChuteElement : LayoutElement
{
    public PayoutChuteFinish Finish { get; init; }

    public bool ShowTray { get; init; }

    /// <summary>0.3–1; null means 1.</summary>
    public double? CoinBrightness { get; init; }

    /// <summary>0–1 wear on the coins; null means 0.</summary>
    public double? Weathering { get; init; }
}

/// <summary>Shows whether the hopper motor is running.</summary>
public sealed record HopperIndicatorElement : LayoutElement
{
    public string? ActiveColour { get; init; }

    public string? IdleColour { get; init; }

    public string? ActiveImage { get; init; }

    public string? IdleImage { get; init; }
}

/// <summary>A picture placed on the cabinet.</summary>
public sealed record StaticImageElement : LayoutElement
{
    /// <summary>Asset id.</summary>
    public string? Image { get; init; }

    public ImageFit Fit { get; init; }
}

/// <summary>
/// The cabinet photo or artwork behind everything. It starts locked and is the frame photo
/// anchors are measured against.
/// </summary>
public sealed record BackgroundElement : LayoutElement
{
    public string? Image { get; init; }

    public ImageFit Fit { get; init; }

    /// <summary>Asset id of a photo of the same cabinet with its lamps lit.</summary>
    public string? LitImage { get; init; }
}

/// <summary>A translucent glass picture drawn over the cabinet.</summary>
public sealed record GlassOverlayElement : LayoutElement
{
    public string? Image { get; init; }

    /// <summary>0–1.</summary>
    public double Opacity { get; init; } = 1.0;
}
