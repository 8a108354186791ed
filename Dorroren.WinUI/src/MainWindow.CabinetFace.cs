/*
 * Builds the cabinet-face pieces (price sticker, draggable reels, lamps, LED readouts, hopper and
 * payout indicators, stats panels) from layout elements and keeps them current from cabinet
 * snapshots. Each builder returns its visual and appends one or more snapshot callbacks to
 * _pendingUpdaters. UpdateCabinet later runs those callbacks through _updatersById, after moving
 * each reel to its render position. Most callbacks remember the last value they drew and return
 * early when nothing changed, so a steady snapshot stream costs little. Reel dragging is a press,
 * move, release sequence that shares _draggingReel and _lastReelDragY across three pointer
 * handlers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Web.WebView2.Core;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Dorroren.Core;
using Dorroren.Layout;
using Dorroren.WinUI.Controls;
using Dorroren.WinUI.Input;
using Dorroren.WinUI.Rendering;

namespace Dorroren.WinUI;

public sealed partial class MainWindow
{
    private const double DimGlowOpacity = 0.5;
    private const double StickerCostFontSize = 14;
    private const double StickerPlayFontSize = 10;
    private Brush? _borderLitBrush;
    private Brush? _borderDimBrush;
    private long _learnFrameCounter;
    private bool _learnModeActive;
    /// <summary>Index of the station whose stats panel shows; -1 shows none (the master is active).</summary>
    private int _visibleStationStatsIndex = -1;

    /// <summary>The PRICE OF PLAY sticker: the DIP-selected cost above the play label, scaling with the window.</summary>
    private Border BuildPriceSticker(PriceOfPlayElement element)
    {
        // The text colour falls back to opaque white when the element gives none or HexColor
        // cannot use it; the same brush is shared by both lines.
        Brush foreground = HexColor.Brush(element.StickerTextColour, new Windows.UI.Color { A = 255, R = 255, G = 255, B = 255 });
        var costLine = StickerLine(StickerCostFontSize, foreground);
        var playLine = StickerLine(StickerPlayFontSize, foreground);
        playLine.Text = element.PlayLabel;
        // The cost line sits above the play label, and the stack is centred inside the Viewbox
        // that scales it.
        var lines = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        lines.Children.Add(costLine);
        lines.Children.Add(playLine);

        // The fill falls back to opaque red and the border to white.
        var sticker = new Border
        {
            Background = HexColor.Brush(element.StickerFill, new Windows.UI.Color { A = 255, R = 0xCC, G = 0, B = 0 }),
            BorderBrush = HexColor.Brush(element.BorderColour, new Windows.UI.Color { A = 255, R = 255, G = 255, B = 255 }),
            BorderThickness = new Thickness(element.BorderThickness),
            CornerRadius = new CornerRadius(0) // square corners
        };
        // The uniform Viewbox scales the fixed-size text to whatever size the layout gives the
        // sticker, keeping its proportions, with a 2-pixel inset from the border.
        sticker.Child = new Viewbox
        {
            Stretch = Stretch.Uniform,
            Margin = new Thickness(2),
            Child = lines
        };

        // Track the DIP cost; rewire after a cabinet swap (the DIP plan comes from the running cabinet).
        DipPlan plan = _host.DipPlan;
        // Filled in now from the current DIP switches, because the wired callback only runs on
        // later snapshot updates.
        costLine.Text = plan.Cost(_host.SnapshotDipSwitches());
        // The callback reads _host.DipPlan when it runs rather than the plan captured above, so
        // after a cabinet swap the cost comes from the new plan.
        WireDipCost(snapshot => {
            var dips = new DipSwitches();
            dips.LoadByte(snapshot.DipSwitches);
            costLine.Text = _host.DipPlan.Cost(dips);
        });
        return sticker;
    }

    /// <summary>One line of the PRICE OF PLAY sticker: poster-style bold type that scales with its line height.</summary>
    private static TextBlock StickerLine(double fontSize, Brush foreground) =>
        new TextBlock
        {
            FontSize = fontSize,
            FontFamily = new FontFamily("Impact, Arial Black"),
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            Foreground = foreground,
            TextAlignment = TextAlignment.Center,
            // Line box equal to the font size, so the two lines fill the sticker's height exactly.
            LineHeight = fontSize,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight
        };

    /// <summary>
    /// Wraps a DIP handler so that it runs only when the snapshot's DIP byte or the host's DipPlan
    /// instance has changed since its last run; the two trackers live in the closure, one pair per
    /// wiring.
    /// </summary>
    private void WireDipCost(Action<CabinetSnapshot> onDipChanged)
    {
        byte lastDip = 0xFF;
        // Null here makes the first update always fire, because the host's plan reference cannot
        // match it.
        DipPlan? lastPlan = null;
        _pendingUpdaters.Add(snapshot => {
            DipPlan plan = _host.DipPlan;
            // The plan is compared by reference, so swapping in a different DipPlan object
            // triggers a rerun even when the DIP byte is the same.
            if (snapshot.DipSwitches == lastDip && ReferenceEquals(plan, lastPlan))
            {
                return;
            }

            lastDip = snapshot.DipSwitches;
            lastPlan = plan;
            onDipChanged(snapshot);
        });
    }

    /// <summary>
    /// Literal placeholder substitution rather than string.Format, so braces elsewhere in the
    /// format cannot throw; for example "{0} {1}%" with cost "20p" and percent 78 gives "20p 78%".
    /// </summary>
    private static string FormatPriceOfPlay(string format, string cost, int percent) =>
        format.Replace("{0}", cost).Replace("{1}", percent.ToString());

    private Border BuildReel(ReelElement reel)
    {
        // The settings are passed as a lambda, so the view reads whatever _settings holds at the
        // moment it asks.
        var reelView = new ReelView(_document, _host.ReelBands, reel.ReelIndex, reel.Width, reel.Height, reel.SymbolsInView, ToStretch(reel.SymbolFit), () => _settings)
        {
            SymbolOffset = reel.SymbolOffset
        };
        _pendingReelView = reelView;
        // Row backlight callbacks join the same pending updater list as the other elements built
        // here.
        ReelView.WireRowBacklights(reel, reelView, _pendingUpdaters);

        var frame = new Border
        {
            Style = (Microsoft.UI.Xaml.Style)Application.Current.Resources["ReelFrameStyle"],
            Child = reelView.Canvas
        };

        // Press the reel and drag to spin it.
        frame.PointerPressed += (_, e) => OnReelPointerPressed(reelView, frame, e);
        // Move and release are handled on the frame because the frame captures the pointer on
        // press; they do nothing unless a drag is in progress.
        frame.PointerMoved += (_, e) => OnReelPointerMoved(frame, e);
        frame.PointerReleased += (_, e) => OnReelPointerReleased(frame, e);
        // A lost capture ends the drag in the same way as a release, so a reel cannot be left
        // mid-drag.
        frame.PointerCaptureLost += (_, e) => OnReelPointerReleased(frame, e);
        return frame;
    }

    /// <summary>
    /// Any fit not listed, including a plain uniform fit, maps to Stretch.Uniform.
    /// </summary>
    private static Stretch ToStretch(ReelSymbolFit fit) => fit switch
    {
        ReelSymbolFit.UniformToFill => Stretch.UniformToFill,
        ReelSymbolFit.Fill => Stretch.Fill,
        ReelSymbolFit.Native => Stretch.None, // at the symbols' own pixel size
        _ => Stretch.Uniform
    };

    /// <summary>
    /// Starts a drag only outside edit mode and when the reel allows it; the press is marked
    /// handled so it does not reach elements underneath.
    /// </summary>
    private void OnReelPointerPressed(ReelView view, Border frame, PointerRoutedEventArgs e)
    {
        if (_editMode || !view.CanDrag)
        {
            return;
        }
        _draggingReel = view;
        // The Y starting point is measured in the frame's coordinates, the same space the move
        // handler uses.
        _lastReelDragY = e.GetCurrentPoint(frame).Position.Y;
        view.BeginDrag();
        // Capturing the pointer keeps the move events coming to this frame even when the pointer
        // leaves it during the drag.
        frame.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void OnReelPointerMoved(Border frame, PointerRoutedEventArgs e)
    {
        if (_draggingReel is null)
        {
            return;
        }
        double y = e.GetCurrentPoint(frame).Position.Y;
        // Passes the vertical change since the previous event; for example a press at y=40, a move
        // to 52 and then to 50 give DragBy(12) and then DragBy(-2).
        _draggingReel.DragBy(y - _lastReelDragY);
        _lastReelDragY = y;
        e.Handled = true;
    }

    private void OnReelPointerReleased(Border frame, PointerRoutedEventArgs e)
    {
        if (_draggingReel is null)
        {
            return;
        }
        // The shared state is cleared before capture is released, so the capture-lost event this
        // may raise finds no drag and returns at once.
        _draggingReel.EndDrag();
        _draggingReel = null;
        frame.ReleasePointerCapture(e.Pointer);
        e.Handled = true;
    }

    /// <summary>The lamp controlled by a button, else null.</summary>
    private LampAddress? MapLampFor(CabinetButton button) => button switch
    {
        CabinetButton.Hold1 => _host.Lamps.Hold1,
        CabinetButton.Hold2 => _host.Lamps.Hold2,
        CabinetButton.Hold3 => _host.Lamps.Hold3,
        CabinetButton.Collect => _host.Lamps.Collect,
        CabinetButton.Cancel => _host.Lamps.Cancel,
        CabinetButton.Start => _host.Lamps.Start,
        CabinetButton.Auto => _host.Lamps.Auto,
        _ => null // no lamp of its own
    };

    /// <summary>The button face: a caption (or the coin label, for a coin button) with an optional sub-caption beneath it.</summary>
    private static UIElement BuildButtonContent(ButtonElement element, string? coinFallback = null)
    {
        // Caption precedence: the element's own caption, then the coin label passed in, then empty
        // text.
        string caption = element.Caption ?? coinFallback ?? string.Empty;
        // Without a sub-caption the face is a single text block; with one, a smaller, slightly
        // faded line is stacked beneath.
        if (string.IsNullOrEmpty(element.SubCaption))
        {
            return new TextBlock { Text = caption, TextAlignment = TextAlignment.Center, FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };
        }
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        panel.Children.Add(new TextBlock { Text = caption, TextAlignment = TextAlignment.Center, FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = element.SubCaption, TextAlignment = TextAlignment.Center, FontSize = 11, Opacity = 0.85 });
        return panel;
    }

    /// <summary>The coin button's caption from the catalogue's coin entry, falling back to the formatted denomination.</summary>
    private string CoinLabel(CoinDenomination denomination) =>
        _document.Catalogue.Coins.FirstOrDefault(c => c.Denomination == denomination)?.DisplayName
        ?? CoinDisplayLabel(denomination);

    /// <summary>Coin denomination to cabinet-style caption.</summary>
    private static string CoinDisplayLabel(CoinDenomination denomination) =>
        denomination == CoinDenomination.OnePound ? "£1" : CoinDenominations.Label(denomination);

    /// <summary>The in-glass glow level: zero at the lowest visual effects quality or with the glow switched off,
    /// otherwise the configured intensity.</summary>
    private int SegmentGlowStrength() =>
        _settings.VisualEffectsQuality == VisualEffectsQuality.Off || !_settings.SegmentGlow
            ? 0
            : _settings.SegmentGlowIntensity;

    /// <summary>A segmented LED readout on its casing, its digits redrawn from the cabinet snapshot on every update.</summary>
    private Border BuildLedDisplay(int channel, int digits, bool reverseDigits, int decimalDigit,
        SegmentLedStyle style, string? backgroundColour, string? litColour, string? unlitColour, int digitOffset = 0)
    {
        // The LED canvas sits in a centred horizontal stack inside a uniform Viewbox, so the
        // readout scales to the element's box without distortion.
        var layout = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        int glow = SegmentGlowStrength();
        // At least one digit is always drawn: a digit count of 0 or less becomes 1.
        var led = new LedDisplay(channel, Math.Max(1, digits), reverseDigits, decimalDigit, style, litColour, unlitColour, digitOffset, glow);
        layout.Children.Add(led.Canvas);

        var viewbox = new Viewbox
        {
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = layout
        };

        // The display's casing: black unless the element gives a colour.
        var border = new Border
        {
            Background = HexColor.Brush(backgroundColour, new Windows.UI.Color { A = 255, R = 0x00, G = 0x00, B = 0x00 }),
            Child = viewbox
        };

        // The display redraws itself from every snapshot through its own Update method.
        _pendingUpdaters.Add(led.Update);
        return border;
    }

    /// <summary>A cabinet segment readout: the decoded starburst rendering for the WIN bank channel (80), else the
    /// segmented LED readout, in the LED panel style when the element asks for a bezel.</summary>
    private Border BuildSegmentDisplay(SegmentDisplayElement element)
    {
        // Channel 80 is routed to the starburst renderer; every other channel becomes a segmented
        // LED readout.
        if (element.Channel == 80)
        {
            return BuildOxoDecodedDisplay(element);
        }
        Border display = BuildLedDisplay(element.Channel, element.Digits, element.ReverseDigits, element.DecimalDigit,
            element.Style, element.BackgroundColour, element.LitColour, element.UnlitColour, element.DigitOffset);
        // The bezel style is applied to the returned casing border, after its black-or-given
        // background has been set.
        if (element.Bezel)
        {
            display.Style = (Microsoft.UI.Xaml.Style)Application.Current.Resources["LedPanelStyle"];
        }
        return display;
    }

    /// <summary>The WIN bank as a decoded starburst display.</summary>
    private Border BuildOxoDecodedDisplay(SegmentDisplayElement element) =>
        StarburstDisplayRenderer.Build(element, _pendingUpdaters);

    /// <summary>A cabinet lamp: its ON/OFF images when the layout gives them, else a caption tile or a disc. The lamp reads
    /// as lit from level 1 up (dimmed at level 1) and optionally wears a glow.</summary>
    private FrameworkElement BuildLamp(LampElement element)
    {
        // The lit colour comes from the element, else from the catalogue colour for its lamp
        // address, else DefaultLampOn.
        SolidColorBrush onBrush = HexColor.Brush(element.OnColour ?? CatalogueColour(element.Lamp), DefaultLampOn);
        SolidColorBrush offBrush = HexColor.Brush(element.OffColour, DefaultLampOff);
        // Bloom defaults to a radius of 14; a radius of 0 or less turns the glow off for this
        // lamp.
        double bloomRadius = element.BloomRadius ?? 14;

        // Three forms in order of preference: an image pair when the ON image resolves, then a
        // caption tile, then a plain disc; each returns early with its own updater.
        BitmapImage? onImage = _document.Image(element.OnImage);
        if (onImage is not null)
        {
            BitmapImage? offImage = _document.Image(element.OffImage);
            var image = new Image
            {
                Stretch = Stretch.Fill,
                Source = offImage
            };
            // Glow is attached only when the radius is positive and lamp bloom is enabled; the
            // returned root then wraps the image and is what the layout places.
            CabinetEffects.GlowHandle? glow = null;
            FrameworkElement imageRoot = image;
            if (bloomRadius > 0 && _cabinetEffects.IsLampBloomEnabled)
            {
                imageRoot = CabinetEffects.WrapWithGlow(image, out Border glowMask);
                glow = _cabinetEffects.AttachLampGlow(imageRoot, glowMask, image, LampGlowColour(element), bloomRadius, element.HaloOpacity ?? 0.85);
            }
            // Port and mask are copied to locals so the closure holds only the lamp address
            // values, not the element.
            int imagePort = element.Lamp.Port;
            byte imageMask = element.Lamp.Mask;
            // Starting at -1, a value no lamp level matches, forces the first snapshot to set the
            // image.
            int lastLevel = -1;
            _pendingUpdaters.Add(snapshot => {
                int level = CabinetRenderHelpers.LampLevel(snapshot, imagePort, imageMask);
                if (lastLevel == level)
                {
                    return;
                }
                lastLevel = level;
                // Level 0 shows the OFF image at full opacity; level 1 shows the ON image at
                // DimGlowOpacity; level 2 or higher shows the ON image at full opacity.
                bool lit = level >= 1;
                image.Source = lit ? onImage : offImage;
                image.Opacity = level == 1 ? DimGlowOpacity : 1;
                glow?.SetLit(lit);
            });
            return imageRoot;
        }

        if (!string.IsNullOrEmpty(element.Caption))
        {
            // A fixed translucent dark body, so the tile looks the same whatever the lamp colours
            // are.
            var tileBody = new SolidColorBrush(Windows.UI.Color.FromArgb(0x99, 0x1A, 0x12, 0x08));
            var text = new TextBlock
            {
                Text = element.Caption,
                FontFamily = new FontFamily("Consolas"),
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                FontSize = 12,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = offBrush
            };
            var box = new Border
            {
                // The lamp body dark behind the caption, with a dim edge that brightens when the lamp lights.
                CornerRadius = new CornerRadius(4),
                BorderThickness = new Thickness(1),
                BorderBrush = _borderDimBrush,
                Background = tileBody,
                Padding = new Thickness(2),
                Child = text
            };
            // As with the image form, the glow wrapper replaces the tile as the returned element
            // when bloom applies.
            FrameworkElement rendered = box;
            CabinetEffects.GlowHandle? captionGlow = null;
            if (bloomRadius > 0 && _cabinetEffects.IsLampBloomEnabled)
            {
                rendered = CabinetEffects.WrapWithGlow(box, out Border captionMask);
                captionGlow = _cabinetEffects.AttachLampGlow(rendered, captionMask, text, LampGlowColour(element), bloomRadius, element.HaloOpacity ?? 0.85);
            }
            int captionPort = element.Lamp.Port;
            byte captionMaskBits = element.Lamp.Mask;
            int lastCaptionLevel = -1;
            _pendingUpdaters.Add(snapshot => {
                int level = CabinetRenderHelpers.LampLevel(snapshot, captionPort, captionMaskBits);
                if (lastCaptionLevel == level)
                {
                    return;
                }
                lastCaptionLevel = level;
                bool lit = level >= 1;
                // A lit caption switches both the text brush and the edge brush; level 1 dims the
                // whole tile, text and border together.
                text.Foreground = lit ? onBrush : offBrush;
                box.BorderBrush = lit ? _borderLitBrush : _borderDimBrush;
                box.Opacity = level == 1 ? DimGlowOpacity : 1;
                captionGlow?.SetLit(lit);
            });
            return rendered;
        }

        // The fallback disc has no size of its own here, so it takes whatever size its layout slot
        // gives it.
        var ellipse = new Ellipse { Fill = offBrush };
        CabinetEffects.GlowHandle? ellipseGlow = null;
        FrameworkElement root = ellipse;
        if (bloomRadius > 0 && _cabinetEffects.IsLampBloomEnabled)
        {
            root = CabinetEffects.WrapWithGlow(ellipse, out Border ellipseMask);
            ellipseGlow = _cabinetEffects.AttachLampGlow(root, ellipseMask, ellipse, LampGlowColour(element), bloomRadius, element.HaloOpacity ?? 0.85);
        }
        int port = element.Lamp.Port;
        byte mask = element.Lamp.Mask;
        int lastEllipseLevel = -1;
        _pendingUpdaters.Add(snapshot => {
            int level = CabinetRenderHelpers.LampLevel(snapshot, port, mask);
            if (lastEllipseLevel == level)
            {
                return;
            }
            lastEllipseLevel = level;
            bool lit = level >= 1;
            // Same level rules as the other forms: lit from level 1, dimmed only at exactly level
            // 1.
            ellipse.Fill = lit ? onBrush : offBrush;
            ellipse.Opacity = level == 1 ? DimGlowOpacity : 1;
            ellipseGlow?.SetLit(lit);
        });
        return root;
    }

    /// <summary>The hopper motor indicator: a disc lit in the active colour while the hopper motor runs.</summary>
    private FrameworkElement BuildHopper(HopperIndicatorElement element)
    {
        // Active falls back to a green and idle to the default off-lamp colour.
        Brush activeBrush = HexColor.Brush(element.ActiveColour, new Windows.UI.Color { A = 255, R = 0x40, G = 0xD8, B = 0x6F });
        Brush idleBrush = HexColor.Brush(element.IdleColour, DefaultLampOff);
        var ellipse = new Ellipse { Fill = idleBrush };
        // Null means nothing has been drawn yet, so the first snapshot always sets the fill.
        bool? lastMotorOn = null;
        _pendingUpdaters.Add(snapshot => {
            if (lastMotorOn == snapshot.HopperMotorOn)
            {
                return;
            }
            lastMotorOn = snapshot.HopperMotorOn;
            ellipse.Fill = snapshot.HopperMotorOn ? activeBrush : idleBrush;
        });
        return ellipse;
    }

    private FrameworkElement BuildPayoutChute(PayoutChuteElement element)
    {
        // The chute view takes every snapshot through its own handler, and any filtering is left
        // to it.
        var view = new PayoutChuteView(element);
        _pendingUpdaters.Add(view.OnSnapshot);
        return view;
    }

    /// <summary>The WIN PLAN panel, the credit meter or the WIN bank, as a panel or as a segmented LED readout.</summary>
    private FrameworkElement? BuildStatsPanel(StatsPanelElement element)
    {
        switch (element.Kind)
        {
            // Building the WIN PLAN panel only stores it and its lamp lists in fields;
            // UpdateCabinet fills its rows and lamps on later snapshots.
            case StatsPanelKind.WinPlan:
                _winPlanPanel = new WinPlanPanel { Arrangement = _winPlanArrangement };
                _winPlanRowLamps = element.WinRowLamps;
                _winPlanValueLamps = element.WinRowValueLamps;
                // Clears the recorded DIP byte, so the rows are built at the next update.
                _lastDipForWinPlan = null;
                return _winPlanPanel;
            case StatsPanelKind.CreditMeter:
                if (element.Style == ReadoutStyle.SegmentLed)
                {
                    // As LEDs, the credit meter reads channel 13 as two reversed digits, and the
                    // WIN bank reads channel 15 as four reversed digits with decimal digit 2.
                    return BuildLedDisplay(13, 2, reverseDigits: true, decimalDigit: 0,
                        element.LedStyle, element.BackgroundColour, element.LitColour, element.UnlitColour);
                }
                var credit = new CreditMeterPanel
                {
                    ShowCaption = element.ShowCaption,
                    // The element's own name as the caption, unless it is the default one.
                    CaptionText = CreditMeterCaptionText(element),
                    GlowIntensity = SegmentGlowStrength()
                };
                _pendingUpdaters.Add(snapshot => credit.Update(snapshot));
                return credit;
            case StatsPanelKind.WinBank:
                if (element.Style == ReadoutStyle.SegmentLed)
                {
                    return BuildLedDisplay(15, 4, reverseDigits: true, decimalDigit: 2,
                        element.LedStyle, element.BackgroundColour, element.LitColour, element.UnlitColour);
                }
                var bank = new WinBankPanel
                {
                    ShowCaption = element.ShowCaption,
                    // The element's own name as the caption, unless it is the default one.
                    CaptionText = WinBankCaptionText(element),
                    GlowIntensity = SegmentGlowStrength()
                };
                _pendingUpdaters.Add(snapshot => bank.Update(snapshot));
                return bank;
            // An unknown kind yields null, so callers must handle no element.
            default:
                return null;
        }
    }

    /// <summary>
    /// The trimmed element name becomes the caption unless it is blank or matches the default name
    /// in any case; for example " CREDIT METER " gives null and "Credits" gives "Credits".
    /// </summary>
    private static string? CreditMeterCaptionText(StatsPanelElement element)
    {
        var text = element.Name?.Trim();
        return string.IsNullOrWhiteSpace(text) || string.Equals(text, "Credit meter", StringComparison.OrdinalIgnoreCase)
            ? null
            : text;
    }

    /// <summary>
    /// Same rule as the credit meter caption, with "Win bank" as the default name.
    /// </summary>
    private static string? WinBankCaptionText(StatsPanelElement element)
    {
        var text = element.Name?.Trim();
        return string.IsNullOrWhiteSpace(text) || string.Equals(text, "Win bank", StringComparison.OrdinalIgnoreCase)
            ? null
            : text;
    }

    /// <summary>
    /// Shows or hides the stats panels: they show while a layout is open outside edit mode, as the kiosk override or the
    /// setting asks; of the station panels only the selected one shows.
    /// </summary>
    private void UpdateStatsPanelVisibility()
    {
        // A kiosk override, when set, takes precedence over the user setting.
        bool requested = _kioskStatsOverride ?? _settings.ShowStatsPanel;
        // For example, with a layout open in edit mode and the panel requested, the menu item
        // stays checked while the toggle and panels are hidden.
        bool visible = (_layoutOpen && !_editMode) & requested;
        StatsPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        for (int i = 0; i < _stationStatsPanels.Count; i++)
        {
            // Only the station panel at the selected index can show; an index outside the list
            // hides them all.
            _stationStatsPanels[i].Visibility = visible && i == _visibleStationStatsIndex ? Visibility.Visible : Visibility.Collapsed;
        }
        // The menu reflects what was asked for, while the toggle reflects what is actually shown.
        MenuStatsPanel.IsChecked = requested;
        StatsPanelToggle.IsChecked = visible;
    }

    /// <summary>
    /// Runs once per rendered frame: reels first, then every element updater, then the WIN PLAN
    /// panel, the active stats panel, the master readout and learn mode.
    /// </summary>
    private void UpdateCabinet(CabinetSnapshot snapshot, double[] renderPositions, double[] renderVelocities, double deltaSeconds, bool updateChrome)
    {
        foreach ((ReelView reelView, int reelIndex) in _reelViewById.Values)
        {
            // A reel whose index falls outside the position array is left where it is for this
            // frame; velocities are read at the same index.
            if (reelIndex >= 0 && reelIndex < renderPositions.Length)
            {
                reelView.Update(renderPositions[reelIndex], renderVelocities[reelIndex], deltaSeconds);
            }
        }

        // Updaters run grouped by element id, each group in the order its builder added them.
        foreach (var updaters in _updatersById.Values)
        {
            foreach (var updater in updaters)
            {
                updater(snapshot);
            }
        }

        // The WIN PLAN panel's rows track the DIP switches.
        if (_winPlanPanel is not null && snapshot.DipSwitches != _lastDipForWinPlan)
        {
            var dips = new DipSwitches();
            dips.LoadByte(snapshot.DipSwitches);
            _winPlanPanel.Update(BuildWinPlanRows(dips));
            _lastDipForWinPlan = snapshot.DipSwitches;
        }

        // Lamp states are reapplied on every update, since lamps change far more often than the
        // DIP switches.
        _winPlanPanel?.ApplyLampState((p, m) => CabinetRenderHelpers.LampLevel(snapshot, p, m));

        _active.StatsPanel?.Update(snapshot);
        if (_active.IsMasterBox)
        {
            UpdateMasterLinkedStationsReadout();
        }

        // Learn mode is fed the cabinet's lamp stream.
        if (updateChrome && _learnModeActive)
        {
            _learnMode.Feed(snapshot.Lamps, _learnFrameCounter++);
            UpdateLearnPanel();
        }
    }

    /// <summary>
    /// Rewrites the master's readout of linked stations when the set of linked stations changes.
    /// </summary>
    private void UpdateMasterLinkedStationsReadout()
    {
        // Runs only on a multi-node master, and rewrites the text only when the station list
        // changes.
        if (!_isMultiNodeMaster)
        {
            return;
        }
        IReadOnlyList<int> stations = _clubStationNumbers;
        if (LinkedStationsUnchanged(stations, _lastLinkedStationNumbers))
        {
            return;
        }
        // An empty list reads "none"; otherwise the numbers are comma-joined in list order, for
        // example "3,5".
        string text = stations.Count == 0 ? "none" : string.Join(",", stations);
        // An array is stored as the same instance; any other list is copied into a new array for
        // later comparison.
        _lastLinkedStationNumbers = stations as int[] ?? [.. stations];
        StatsPanel.UpdateConnectionStatus("Stations linked: " + text);
    }

    /// <summary>
    /// Order-sensitive comparison: [3,5] against a stored [5,3] counts as changed and causes a
    /// rewrite.
    /// </summary>
    private static bool LinkedStationsUnchanged(IReadOnlyList<int> stations, int[] lastRendered)
    {
        if (stations.Count != lastRendered.Length)
        {
            return false;
        }
        for (int i = 0; i < stations.Count; i++)
        {
            if (stations[i] != lastRendered[i])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A panel button. Its Tag names the cabinet button: a pointer press and release drive the
    /// node's host (held at least 50 ms), and a Click from the keyboard gives a short press. A coin
    /// button inserts its coin once per click instead. The button's lamp lights the face.
    /// </summary>
    private FrameworkElement BuildButton(ButtonElement element)
    {
        EmulatorHost host = _host;
        Brush lit = HexColor.Brush(element.LitColour, new Windows.UI.Color { A = 255, R = 240, G = 180, B = 41 });
        Brush dim = HexColor.Brush(element.DimColour, new Windows.UI.Color { A = 255, R = 58, G = 42, B = 15 });
        var button = new Button
        {
            Tag = element.Button.ToString(),
            Content = BuildButtonContent(element, element.Coin?.ToString()),
            Background = dim,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        if (element.Coin is { } coin)
        {
            button.Click += (_, _) => host.InsertCoin(coin);
        }
        else
        {
            // The Button marks pointer presses handled, so the handlers ask for handled events too.
            button.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((s, _) => OnPlayerButtonPressed(s, host)), true);
            button.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler((s, _) => OnPlayerButtonReleased(s, host)), true);
            button.PointerCaptureLost += (s, _) => OnPlayerButtonReleased(s, host);
            button.Click += (s, _) => OnPlayerButtonClicked(s, host);
        }
        if (element.Lamp is { } lamp)
        {
            int port = lamp.Port;
            byte mask = lamp.Mask;
            int lastLevel = -1;
            _pendingUpdaters?.Add(snapshot =>
            {
                int level = CabinetRenderHelpers.LampLevel(snapshot, port, mask);
                if (level == lastLevel) return;
                lastLevel = level;
                button.Background = level >= 1 ? lit : dim;
            });
        }
        return button;
    }
}
