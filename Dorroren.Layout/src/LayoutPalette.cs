/*
 * The editor toolbox: each method returns a fresh element of one kind with a new id, a default
 * name and a default size at the origin. The editor then copies it to where it is dropped.
 */
using Dorroren.Core;

namespace Dorroren.Layout;

/// <summary>Templates for new elements.</summary>
public static class LayoutPalette
{
    public static LayoutElement Lamp() => new LampElement
    {
        Id = ElementId.New(), Name = "Lamp", Width = 40, Height = 40,
        Lamp = new LampBinding(17, 0), OnColour = "#FFFFD24A", OffColour = "#553A2A0F",
    };

    /// <summary>A plain panel button; it presses START.</summary>
    public static LayoutElement Button() => new ButtonElement
    {
        Id = ElementId.New(), Name = "Button", Width = 96, Height = 56, Button = CabinetButton.Start, Caption = "START",
    };

    public static LayoutElement Reel() => new ReelElement
    {
        Id = ElementId.New(), Name = "Reel", Width = 96, Height = 288, ReelIndex = 0, SymbolsInView = 3.0,
    };

    public static LayoutElement Display() => new SegmentDisplayElement
    {
        Id = ElementId.New(), Name = "Display", Width = 200, Height = 64, Channel = 0, Digits = 8,
    };

    /// <summary>A coin orifice; pressing it inserts a 10p.</summary>
    public static LayoutElement CoinSlot() => new ButtonElement
    {
        Id = ElementId.New(), Name = "Coin slot", Width = 50, Height = 34, Coin = CoinDenomination.Coin10p,
    };

    public static LayoutElement Hopper() => new HopperIndicatorElement
    {
        Id = ElementId.New(), Name = "Hopper", Width = 64, Height = 64,
        ActiveColour = "#FF40D86F", IdleColour = "#FF2A2A2A",
    };

    public static LayoutElement PayoutTray() => new PayoutChuteElement
    {
        Id = ElementId.New(), Name = "Payout tray", Width = 240, Height = 120, Finish = PayoutChuteFinish.Pile,
    };

    public static LayoutElement Image() => new StaticImageElement
    {
        Id = ElementId.New(), Name = "Image", Width = 200, Height = 150, Fit = ImageFit.Fit,
    };

    public static LayoutElement Text() => new TextLabelElement
    {
        Id = ElementId.New(), Name = "Text", Width = 160, Height = 24, Text = "Text", FontSize = 14,
        Colour = "#FFF0B429", Align = TextAlign.Center,
    };

    /// <summary>The plain-text price-of-play legend.</summary>
    public static LayoutElement PriceOfPlay() => new PriceOfPlayElement
    {
        Id = ElementId.New(), Name = "Price of play", Width = 150, Height = 16, Style = PriceOfPlayStyle.Text,
        FontSize = 12, Colour = "#FFA89A78", Align = TextAlign.Center,
    };

    /// <summary>The price of play as a sticker.</summary>
    public static LayoutElement PriceSticker() => new PriceOfPlayElement
    {
        Id = ElementId.New(), Name = "Price sticker", Width = 120, Height = 80, Style = PriceOfPlayStyle.Sticker,
        FontSize = 16, Bold = true, Colour = "#FF101010", Align = TextAlign.Center,
        StickerFill = "#FFFFD24A", StickerTextColour = "#FF101010", BorderColour = "#FF101010", BorderThickness = 2,
    };

    public static LayoutElement CreditMeter() => new StatsPanelElement
    {
        Id = ElementId.New(), Name = "Credit meter", Width = 115, Height = 88, Kind = StatsPanelKind.CreditMeter,
    };

    public static LayoutElement WinBank() => new StatsPanelElement
    {
        Id = ElementId.New(), Name = "Win bank", Width = 158, Height = 84, Kind = StatsPanelKind.WinBank,
    };
}
