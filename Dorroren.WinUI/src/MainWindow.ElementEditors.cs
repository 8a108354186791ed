/*
 * Builds the property-panel rows for one selected cabinet element and wires each row so that user
 * edits flow back into the element record. BuildTypeSpecificEditors switches on the element's
 * concrete record type and calls small row builders. Each builder creates a control, seeds it from
 * the current value, appends it to PropertyHost and hooks a handler that calls a commit callback.
 * Most callbacks go through ApplyEdit with a non-destructive `with` copy, while the reel rows use
 * CommitSource and the Fit button changes geometry through Capture and PushGeometryChange. Every
 * handler first checks the shared _suppressPropertyPanel flag, and code that sets control values
 * itself raises that flag so those programmatic changes are not committed as edits.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Dorroren.Core;
using Dorroren.Layout;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Provider;
using WinRT.Interop;
using RawInput = global::Dorroren.Core.RawInput;

namespace Dorroren.WinUI;

public sealed partial class MainWindow : Window
{
    private bool _suppressPropertyPanel;

    /// <summary>
    /// The type-specific properties for the single selected element, appended after the
    /// common X/Y/W/H/BringToFront/Delete controls.
    /// </summary>
    private void BuildTypeSpecificEditors(EditorElement vm)
    {
        // Each case reads the displayed values from its pattern variable, but every commit lambda
        // copies the element that ApplyEdit passes in rather than that captured variable.
        switch (vm.Source)
        {
            case ButtonElement b:
                AddButtonActionRow(vm, b);
                // A blank caption is stored as null through NullIfEmpty, so "   " clears it; the
                // sub-caption box shows an empty string when that property is null.
                AddTextEditor("Caption", b.Caption, value => ApplyEdit(vm, (ButtonElement element) => element with { Caption = NullIfEmpty(value) }));
                AddTextEditor("Sub-caption", b.SubCaption ?? string.Empty, value => ApplyEdit(vm, (ButtonElement element) => element with { SubCaption = NullIfEmpty(value) }));
                AddKeyCaptureRow(vm, b.Key, chord => ApplyEdit(vm, (ButtonElement element) => element with { Key = chord }));
                AddColourEditor("Lit colour (#AARRGGBB)", b.LitColour, value => ApplyEdit(vm, (ButtonElement element) => element with { LitColour = value }));
                AddColourEditor("Dim colour (#AARRGGBB)", b.DimColour, value => ApplyEdit(vm, (ButtonElement element) => element with { DimColour = value }));
                // The bloom row is seeded with the radius derived by
                // CabinetEffects.EffectiveButtonBloomRadius, which also takes whether an OnImage
                // is set, not with the raw BloomRadius, so a null radius still shows a number.
                AddSliderEditor("Bloom radius", Dorroren.WinUI.Rendering.CabinetEffects.EffectiveButtonBloomRadius(b.BloomRadius, b.OnImage is not null), 0, 40, 1, value => ApplyEdit(vm, (ButtonElement element) => element with { BloomRadius = value }));
                AddColourEditor("Glow colour (#AARRGGBB)", b.GlowColour, value => ApplyEdit(vm, (ButtonElement element) => element with { GlowColour = value }));
                // A null HaloOpacity is shown as 0.85.
                AddSliderEditor("Halo opacity", b.HaloOpacity ?? 0.85, 0, 1, 0.05, value => ApplyEdit(vm, (ButtonElement element) => element with { HaloOpacity = value }));
                AddButtonLampPickerRow(vm, b);
                // The two static lambdas tell the shared extract row where to store its results:
                // the off crop becomes OffImage and the lit crop OnImage, the faces the button draws.
                AddBothStatesExtractRow(vm, static (src, path) => src is ButtonElement sb ? sb with { OffImage = path } : src, static (src, path) => src is ButtonElement sb ? sb with { OnImage = path } : src);
                AddButtonImageRows(vm, b);
                break;
            case LampElement l:
                AddLampPickerRow(vm, l);
                AddTextEditor("Caption", l.Caption ?? string.Empty, value => ApplyEdit(vm, (LampElement element) => element with { Caption = NullIfEmpty(value) }));
                AddColourEditor("On colour (#AARRGGBB)", l.OnColour, value => ApplyEdit(vm, (LampElement element) => element with { OnColour = value }));
                AddColourEditor("Off colour (#AARRGGBB)", l.OffColour, value => ApplyEdit(vm, (LampElement element) => element with { OffColour = value }));
                // Lamps with no BloomRadius show 14, whereas buttons take their shown default from
                // CabinetEffects.
                AddSliderEditor("Bloom radius", l.BloomRadius ?? 14, 0, 40, 1, value => ApplyEdit(vm, (LampElement element) => element with { BloomRadius = value }));
                AddColourEditor("Glow colour (#AARRGGBB)", l.GlowColour, value => ApplyEdit(vm, (LampElement element) => element with { GlowColour = value }));
                AddSliderEditor("Halo opacity", l.HaloOpacity ?? 0.85, 0, 1, 0.05, value => ApplyEdit(vm, (LampElement element) => element with { HaloOpacity = value }));
                AddBothStatesExtractRow(vm, static (src, path) => src is LampElement sl ? sl with { OffImage = path } : src, static (src, path) => src is LampElement sl ? sl with { OnImage = path } : src);
                AddLampImageRows(vm, l);
                break;
            case ReelElement r:
                // Reel index choices are fixed at 0, 1 and 2, and the chosen int is stored
                // directly into ReelIndex.
                AddCombo("Reel index", new[] { 0, 1, 2 }, r.ReelIndex, value => ApplyEdit(vm, (ReelElement element) => element with { ReelIndex = value }));
                AddReelSymbolsInViewRow(vm, r);
                AddReelSymbolOffsetRow(vm, r);
                AddCombo("Symbol display", Enum.GetValues<ReelSymbolFit>(), r.SymbolFit, value => ApplyEdit(vm, (ReelElement element) => element with { SymbolFit = value }));
                // AddReelThemeEditor takes no element, so its row does not depend on which reel is
                // selected.
                AddReelThemeEditor();
                AddReelRowLampPickers(vm, r);
                break;
            case SegmentDisplayElement d:
                AddIntEditor("Channel", d.Channel, value => ApplyEdit(vm, (SegmentDisplayElement element) => element with { Channel = value }));
                AddIntEditor("Digits", d.Digits, value => ApplyEdit(vm, (SegmentDisplayElement element) => element with { Digits = value }));
                AddCheckEditor("Reverse digits", d.ReverseDigits, value => ApplyEdit(vm, (SegmentDisplayElement element) => element with { ReverseDigits = value }));
                AddCheckEditor("Bezel", d.Bezel, value => ApplyEdit(vm, (SegmentDisplayElement element) => element with { Bezel = value }));
                AddIntEditor("Decimal digit (0=none)", d.DecimalDigit, value => ApplyEdit(vm, (SegmentDisplayElement element) => element with { DecimalDigit = value }));
                AddCombo("LED style", Enum.GetValues<SegmentLedStyle>(), d.Style, value => ApplyEdit(vm, (SegmentDisplayElement element) => element with { Style = value }));
                AddColourEditor("Background (transparent / #AARRGGBB)", d.BackgroundColour, value => ApplyEdit(vm, (SegmentDisplayElement element) => element with { BackgroundColour = value }));
                AddColourEditor("Lit colour (#AARRGGBB)", d.LitColour, value => ApplyEdit(vm, (SegmentDisplayElement element) => element with { LitColour = value }));
                AddColourEditor("Unlit colour (#AARRGGBB)", d.UnlitColour, value => ApplyEdit(vm, (SegmentDisplayElement element) => element with { UnlitColour = value }));
                break;
            case TextLabelElement t:
                AddTextEditor("Text", t.Text, value => ApplyEdit(vm, (TextLabelElement element) => element with { Text = value }));
                // FontSize is cast to int for the integer editor, which truncates, so 12.7 shows
                // as 12; a commit writes the whole number back.
                AddIntEditor("Font size", (int)t.FontSize, value => ApplyEdit(vm, (TextLabelElement element) => element with { FontSize = value }));
                AddTextEditor("Colour (#AARRGGBB)", t.Colour, value => ApplyEdit(vm, (TextLabelElement element) => element with { Colour = value }));
                AddTextEditor("Font family", t.FontFamily ?? string.Empty, value => ApplyEdit(vm, (TextLabelElement element) => element with { FontFamily = NullIfEmpty(value) }));
                AddCheckEditor("Bold", t.Bold, value => ApplyEdit(vm, (TextLabelElement element) => element with { Bold = value }));
                AddCombo("Align", Enum.GetValues<TextAlign>(), t.Align, value => ApplyEdit(vm, (TextLabelElement element) => element with { Align = value }));
                break;
            case PriceOfPlayElement p:
                AddCombo("Style", Enum.GetValues<PriceOfPlayStyle>(), p.Style, value => ApplyEdit(vm, (PriceOfPlayElement element) => element with { Style = value }));
                // The fields shown depend on the Style stored when the panel is built. Sticker
                // shows the play word and the sticker colours, and every other style shows the
                // formatted-text fields.
                if (p.Style == PriceOfPlayStyle.Sticker)
                {
                    AddTextEditor("Play word", p.PlayLabel, value => ApplyEdit(vm, (PriceOfPlayElement element) => element with { PlayLabel = value }));
                    AddColourEditor("Fill (#AARRGGBB)", p.StickerFill, value => ApplyEdit(vm, (PriceOfPlayElement element) => element with { StickerFill = value }));
                    AddColourEditor("Text (#AARRGGBB)", p.StickerTextColour, value => ApplyEdit(vm, (PriceOfPlayElement element) => element with { StickerTextColour = value }));
                    AddColourEditor("Border (#AARRGGBB)", p.BorderColour, value => ApplyEdit(vm, (PriceOfPlayElement element) => element with { BorderColour = value }));
                    AddIntEditor("Border thickness", (int)p.BorderThickness, value => ApplyEdit(vm, (PriceOfPlayElement element) => element with { BorderThickness = value }));
                }
                else
                {
                    // Unlike the font family, the format text is stored as typed, so a blank entry
                    // is kept as an empty string rather than cleared to null.
                    AddTextEditor("Format ({0} = cost)", p.Format, value => ApplyEdit(vm, (PriceOfPlayElement element) => element with { Format = value }));
                    AddIntEditor("Font size", (int)p.FontSize, value => ApplyEdit(vm, (PriceOfPlayElement element) => element with { FontSize = value }));
                    AddColourEditor("Colour (#AARRGGBB)", p.Colour, value => ApplyEdit(vm, (PriceOfPlayElement element) => element with { Colour = value }));
                    AddTextEditor("Font family", p.FontFamily ?? string.Empty, value => ApplyEdit(vm, (PriceOfPlayElement element) => element with { FontFamily = NullIfEmpty(value) }));
                    AddCheckEditor("Bold", p.Bold, value => ApplyEdit(vm, (PriceOfPlayElement element) => element with { Bold = value }));
                    AddCombo("Align", Enum.GetValues<TextAlign>(), p.Align, value => ApplyEdit(vm, (PriceOfPlayElement element) => element with { Align = value }));
                }
                break;
            case StatsPanelElement s:
                AddCombo("Kind", Enum.GetValues<StatsPanelKind>(), s.Kind, value => ApplyEdit(vm, (StatsPanelElement element) => element with { Kind = value }));
                // The style and caption rows are added only for the PandaCreditMeter and
                // CabinetMeters kinds; any other kind gets only the Kind combo.
                if (s.Kind is StatsPanelKind.PandaCreditMeter or StatsPanelKind.CabinetMeters)
                {
                    AddCombo("Style", Enum.GetValues<ReadoutStyle>(), s.Style, value => ApplyEdit(vm, (StatsPanelElement element) => element with { Style = value }));
                    AddCheckEditor("Show caption", s.ShowCaption, value => ApplyEdit(vm, (StatsPanelElement element) => element with { ShowCaption = value }));
                    // The LED style and segment colours are added only when the stored readout
                    // Style is Segment.
                    if (s.Style == ReadoutStyle.Segment)
                    {
                        AddCombo("LED style", Enum.GetValues<SegmentLedStyle>(), s.LedStyle, value => ApplyEdit(vm, (StatsPanelElement element) => element with { LedStyle = value }));
                        AddColourEditor("Background (transparent / #AARRGGBB)", s.BackgroundColour, value => ApplyEdit(vm, (StatsPanelElement element) => element with { BackgroundColour = value }));
                        AddColourEditor("Lit colour (#AARRGGBB)", s.LitColour, value => ApplyEdit(vm, (StatsPanelElement element) => element with { LitColour = value }));
                        AddColourEditor("Unlit colour (#AARRGGBB)", s.UnlitColour, value => ApplyEdit(vm, (StatsPanelElement element) => element with { UnlitColour = value }));
                    }
                }
                break;
            case HopperIndicatorElement h:
                // Hopper colours use plain text editors, so they have no swatch or picker and
                // commit the typed text on focus-lost.
                AddTextEditor("Active colour (#AARRGGBB)", h.ActiveColour, value => ApplyEdit(vm, (HopperIndicatorElement element) => element with { ActiveColour = value }));
                AddTextEditor("Idle colour (#AARRGGBB)", h.IdleColour, value => ApplyEdit(vm, (HopperIndicatorElement element) => element with { IdleColour = value }));
                break;
            case PayoutChuteElement p:
                AddCombo("On finish", Enum.GetValues<PayoutChuteFinish>(), p.Finish, value => ApplyEdit(vm, (PayoutChuteElement element) => element with { Finish = value }));
                AddCheckEditor("Show tray (pile mode)", p.ShowTray, value => ApplyEdit(vm, (PayoutChuteElement element) => element with { ShowTray = value }));
                // A null CoinBrightness shows as 1, and a null Weathering shows as 0.
                AddSliderEditor("Coin brightness", p.CoinBrightness ?? 1, 0.3, 1, 0.05, value => ApplyEdit(vm, (PayoutChuteElement element) => element with { CoinBrightness = value }));
                AddSliderEditor("Weathering (grimy old coins)", p.Weathering ?? 0, 0, 1, 0.05, value => ApplyEdit(vm, (PayoutChuteElement element) => element with { Weathering = value }));
                AddPayoutPreviewButton(vm);
                break;
            case StaticImageElement img:
                AddCombo("Fit", Enum.GetValues<ImageFit>(), img.Fit, value => ApplyEdit(vm, (StaticImageElement element) => element with { Fit = value }));
                AddStaticImageRows(vm, img);
                break;
            case BackgroundElement b:
                AddCombo("Fit", Enum.GetValues<ImageFit>(), b.Fit, value => ApplyEdit(vm, (BackgroundElement element) => element with { Fit = value }));
                AddBackgroundImageRows(vm, b);
                break;
            case GlassOverlayElement g:
                AddImagePickerRow(vm, "Image", g.Image, true, path => ApplyEdit(vm, (GlassOverlayElement element) => element with { Image = path }));
                AddSliderEditor("Opacity", g.Opacity, 0, 1, 0.05, value => ApplyEdit(vm, (GlassOverlayElement element) => element with { Opacity = value }));
                break;
            // Element types with no case here get only the common controls.
            default:
                break;
        }
    }

    /// <summary>
    /// The What this button does set-up for a button: press a cabinet button, or insert a
    /// coin. A coin choice sets <see cref="ButtonElement.Coin"/>, turning the button
    /// into a coin acceptor that drops that coin on a click or its key.
    /// </summary>
    private void AddButtonActionRow(EditorElement vm, ButtonElement b)
    {
        // The list holds every CabinetButton first and then every coin. A press choice carries
        // only a Button and a coin choice only a Coin, so the two kinds are told apart by which
        // field is null.
        List<ActionChoice> choices = [];
        foreach (CabinetButton action in Enum.GetValues<CabinetButton>())
        {
            choices.Add(new ActionChoice($"Press {action}", action, null));
        }
        foreach (CoinDenomination denomination in Enum.GetValues<CoinDenomination>())
        {
            choices.Add(new ActionChoice($"Insert {CoinChoiceLabel(denomination)}", null, denomination));
        }

        // A non-null Coin takes priority: a button with Coin set selects the matching Insert entry
        // whatever its Button is, and otherwise the entry for its Button is selected.
        ActionChoice current = b.Coin is { } coin
            ? choices.First(choice => choice.Coin == coin)
            : choices.First(choice => choice.Button == b.Button);

        ComboBox combo = new()
        {
            Header = "Action",
            ItemsSource = choices,
            DisplayMemberPath = nameof(ActionChoice.Label),
            SelectedItem = current,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        combo.SelectionChanged += (_, _) =>
        {
            // Changes raised while the panel suppresses events are ignored, and so is a cleared
            // selection.
            if (_suppressPropertyPanel || combo.SelectedItem is not ActionChoice choice)
            {
                return;
            }

            // Picking an Insert entry keeps the element's existing Button and sets Coin. Picking a
            // Press entry sets Button and writes Coin as null, which turns a coin acceptor back
            // into a plain button.
            ApplyEdit(vm, (ButtonElement element) => element with { Button = choice.Button ?? element.Button, Coin = choice.Coin });
        };
        ToolTipService.SetToolTip(combo, "What this button does: press a cabinet button, or insert a coin (making it a coin acceptor that drops that coin on a click or its key).");
        PropertyHost.Children.Add(combo);
    }

    /// <summary>
    /// PoundCoin gets a fixed "£1" label, and every other denomination takes its text from
    /// CoinDenominations.Label.
    /// </summary>
    private static string CoinChoiceLabel(CoinDenomination denomination) =>
        denomination == CoinDenomination.PoundCoin ? "£1" : CoinDenominations.Label(denomination);

    private void AddReelSymbolsInViewRow(EditorElement vm, ReelElement r)
    {
        // The minimum of 1 matches the clamp in CommitReelSymbolsInView, and a SmallChange of 0.5
        // makes the spinner move in half symbols.
        NumberBox symbols = new()
        {
            Header = "Symbols in view (even = half top & bottom)",
            Value = r.SymbolsInView,
            Minimum = 1,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            SmallChange = 0.5,
            LargeChange = 1,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        ToolTipService.SetToolTip(symbols, "How many symbol pitches tall the reel window is, centred on the win line. Even shows a half symbol top and bottom (2 = the faithful glass); odd shows whole symbols. Fractions are allowed: 1.5 shows a quarter of the neighbour top and bottom.");
        symbols.ValueChanged += (_, args) =>
        {
            // A cleared box reports NaN, so it commits nothing. Math.Round rounds halves to even:
            // 1.7 doubles to 3.4, rounds to 3 and commits 1.5, while 1.75 doubles to 3.5, rounds
            // to 4 and commits 2.
            if (!_suppressPropertyPanel && !double.IsNaN(args.NewValue))
            {
                // Step in half symbols, so 2.5, 1.5 and the like stay reachable.
                CommitReelSymbolsInView(vm, Math.Round(args.NewValue * 2) / 2);
            }
        };

        Button fit = new()
        {
            Content = "Fit",
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        ToolTipService.SetToolTip(fit, "Resize to fit symbols in view: set the height so the symbols fill the window at their true aspect ratio, keeping the current width.");
        // Fit reads the reel's width and symbol aspect when it is clicked, not when the row was
        // built.
        fit.Click += (_, _) => FitReelHeightToSymbols(vm);

        // The star column gives the number box all the spare width, and the auto column sizes
        // itself to the Fit button.
        Grid row = new() { ColumnSpacing = 6 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(symbols, 0);
        Grid.SetColumn(fit, 1);
        row.Children.Add(symbols);
        row.Children.Add(fit);
        PropertyHost.Children.Add(row);
    }

    private void FitReelHeightToSymbols(EditorElement vm)
    {
        // Returns without any change when the element is no longer a reel or has no positive
        // width, because the new height is derived from the width.
        if (vm.Source is not ReelElement reel || vm.Width <= 0)
        {
            return;
        }

        double aspect = ReelSymbolAspect(reel.ReelIndex);
        // A non-positive aspect is rejected because the height calculation divides by it.
        if (aspect <= 0)
        {
            return;
        }

        // The height is SymbolsInView pitches, each width / aspect tall, and never less than 1.
        // For example, width 120, SymbolsInView 2 and aspect 1.2 give 2 × 120 / 1.2 = 200.
        double height = Math.Max(1, reel.SymbolsInView * vm.Width / aspect);
        // The Y shift keeps the vertical centre fixed: with Y 100 and Height 160, growing to 200
        // moves Y to 100 + (160 − 200) / 2 = 80.
        double top = vm.Y + (vm.Height - height) / 2;
        // The snapshot must be taken before Height and Y change, or the "before" state handed to
        // PushGeometryChange would already hold the new geometry.
        Geom before = Capture(vm);
        vm.Height = height;
        vm.Y = top;
        PushGeometryChange([(vm, before)]);
    }

    /// <summary>
    /// The pitch aspect (width over height) of a reel's symbols, from the first
    /// decoded symbol image: 1 when the reel has none yet.
    /// </summary>
    private double ReelSymbolAspect(int reelIndex)
    {
        // Scans the reel's band positions in order and uses the first symbol whose image has a
        // non-zero pixel height.
        ReelBands bands = _host.ReelBands;
        // Max(1, ...) still probes position 0 when the bands report no symbols.
        int symbols = Math.Max(1, bands.SymbolsPerReel);
        for (int position = 0; position < symbols; position++)
        {
            ReelSymbol symbol = bands.SymbolAt(reelIndex, position);
            // The symbol's enum value is cast to int to look up the document's image for it; a
            // null or zero-height image is skipped, which also keeps the division below away from
            // zero.
            BitmapImage? image = _document.ReelImage((int)symbol);
            if (image is not null && image.PixelHeight > 0)
            {
                // For example, a 200 × 160 image gives an aspect of 1.25.
                return (double)image.PixelWidth / image.PixelHeight;
            }
        }

        // With no usable image, the symbols are treated as square.
        return 1;
    }

    private void AddReelSymbolOffsetRow(EditorElement vm, ReelElement r)
    {
        // The box sets no minimum, so a negative offset moves the symbols up; the steps are 0.05
        // and 0.25 of a symbol.
        NumberBox offset = new()
        {
            Header = "Symbol offset (down, fraction of a symbol)",
            Value = r.SymbolOffset,
            SmallChange = 0.05,
            LargeChange = 0.25,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
        };
        ToolTipService.SetToolTip(offset, "Nudges the symbols up or down within the window to sit the bands on the win line. Positive moves them down; one whole unit is one symbol. Cosmetic only - it does not affect the reel motion or which symbol wins.");
        offset.ValueChanged += (_, args) =>
        {
            // Unlike symbols-in-view, the offset is committed without rounding; a cleared box
            // (NaN) commits nothing.
            if (!_suppressPropertyPanel && !double.IsNaN(args.NewValue))
            {
                CommitReelSymbolOffset(vm, args.NewValue);
            }
        };
        PropertyHost.Children.Add(offset);
    }

    /// <summary>
    /// Both reel commit helpers re-check that the element is still a reel, then replace its source
    /// through CommitSource rather than ApplyEdit.
    /// </summary>
    private void CommitReelSymbolOffset(EditorElement vm, double offset)
    {
        if (vm.Source is ReelElement reel)
        {
            CommitSource(vm, reel with { SymbolOffset = offset });
        }
    }

    private void CommitReelSymbolsInView(EditorElement vm, double requested)
    {
        if (vm.Source is ReelElement reel)
        {
            // Clamping here means the stored count is never below one symbol, whatever value the
            // box passes in.
            CommitSource(vm, reel with { SymbolsInView = Math.Max(1, requested) });
        }
    }

    /// <summary>Blank text edits back to a cleared optional property.</summary>
    private static string? NullIfEmpty(string text) =>
        string.IsNullOrWhiteSpace(text) ? null : text;

    private void AddCombo<T>(string header, IEnumerable<T> items, T current, Action<T> onPick)
    {
        // The items are boxed into a new object list so that any T, including enums and ints, can
        // serve as the ItemsSource.
        ComboBox combo = new()
        {
            Header = header,
            ItemsSource = items.Cast<object>().ToList(),
            SelectedItem = current,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // `last` holds the value most recently committed, starting from the current one, so
        // reselecting the same value does not commit it again.
        T last = current;
        combo.SelectionChanged += (_, _) =>
        {
            if (_suppressPropertyPanel)
            {
                return;
            }

            // A null selection fails the type test, and a pick equal to `last` is dropped. For
            // example, with Align at Centre, picking Left commits and sets `last` to Left, and
            // picking Left again does nothing.
            if (combo.SelectedItem is not T picked || EqualityComparer<T>.Default.Equals(picked, last))
            {
                return;
            }

            last = picked;
            onPick(picked);
        };
        ToolTipService.SetToolTip(combo, header);
        PropertyHost.Children.Add(combo);
    }

    private void AddTextEditor(string header, string? value, Action<string> commit)
    {
        // Apply on focus-lost, not per keystroke.
        string original = value ?? string.Empty;
        // `original` holds the last committed text, with null shown as empty, so leaving a blank
        // box untouched over a null value commits nothing.
        TextBox box = new()
        {
            Header = header,
            Text = original,
        };

        box.LostFocus += (_, _) =>
        {
            if (_suppressPropertyPanel || box.Text == original)
            {
                return;
            }

            // `original` is updated before the commit, so a second focus-lost with the same text
            // does not commit again.
            original = box.Text;
            commit(box.Text);
        };
        ToolTipService.SetToolTip(box, header);
        PropertyHost.Children.Add(box);
    }

    /// <summary>
    /// A colour row: a swatch button that opens a Windows colour picker (hue
    /// wheel, saturation/value square and transparency slider), next to the
    /// editable #AARRGGBB text box. The picker commits as you drag, so the
    /// emulator shows the new colour live; the text box commits on focus-lost.
    /// </summary>
    private void AddColourEditor(string header, string? value, Action<string> commit)
    {
        // Black is passed to every HexColor call as its fallback colour.
        Color black = Color.FromArgb(255, 0, 0, 0);
        string original = value ?? string.Empty;

        // The box and the swatch both start from the stored text.
        TextBox box = new() { Header = header, Text = original };
        Rectangle swatch = new()
        {
            Width = 30,
            Height = 30,
            RadiusX = 3,
            RadiusY = 3,
            StrokeThickness = 1,
            Stroke = (Brush)Application.Current.Resources["ControlElevationBorderBrush"],
            Fill = Rendering.HexColor.Brush(original, black),
        };
        Button button = new()
        {
            Content = swatch,
            Padding = new Thickness(3),
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTipService.SetToolTip(button, "Pick a colour");
        // An empty text seeds the picker with opaque black instead of parsing an empty string;
        // IsAlphaEnabled keeps the alpha channel so #AARRGGBB text round-trips.
        ColorPicker picker = new()
        {
            IsAlphaEnabled = true,
            ColorSpectrumShape = ColorSpectrumShape.Ring,
            IsColorChannelTextInputVisible = true,
            IsHexInputVisible = true,
            Color = Rendering.HexColor.Parse(original.Length == 0 ? "#FF000000" : original, black),
        };
        Flyout flyout = new() { Content = picker };
        button.Flyout = flyout;

        // The picker is reseeded from the box each time it opens, because the text may have been
        // edited since; raising the flag stops that assignment's ColorChanged from committing.
        flyout.Opening += (_, _) =>
        {
            _suppressPropertyPanel = true;
            picker.Color = Rendering.HexColor.Parse(box.Text.Length == 0 ? "#FF000000" : box.Text, black);
            _suppressPropertyPanel = false;
        };

        picker.ColorChanged += (_, args) =>
        {
            if (_suppressPropertyPanel)
            {
                return;
            }

            // Each drag step is formatted as #AARRGGBB, painted into the swatch, written to the
            // box and committed at once.
            string argb = Rendering.HexColor.FormatArgb(args.NewColor);
            swatch.Fill = Rendering.HexColor.Brush(argb, black);
            // `original` is updated so that the box's next focus-lost, seeing the same text, does
            // not commit it a second time.
            original = argb;
            // The flag keeps the programmatic text change from being treated as a user edit.
            _suppressPropertyPanel = true;
            box.Text = argb;
            _suppressPropertyPanel = false;
            commit(argb);
        };

        // On close, the box is rewritten from the picker's final colour in the same #AARRGGBB
        // format used while dragging.
        flyout.Closed += (_, _) => box.Text = Rendering.HexColor.FormatArgb(picker.Color);

        box.LostFocus += (_, _) =>
        {
            // Typed text commits only on focus-lost and only when it differs from the last
            // committed value; the swatch is then repainted from that text.
            if (_suppressPropertyPanel || box.Text == original)
            {
                return;
            }

            original = box.Text;
            swatch.Fill = Rendering.HexColor.Brush(box.Text, black);
            commit(box.Text);
        };

        // This uses the same two-column layout as the reel row: the text box stretches and the
        // swatch button sizes to its content.
        Grid row = new() { ColumnSpacing = 6 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(box, 0);
        Grid.SetColumn(button, 1);
        row.Children.Add(box);
        row.Children.Add(button);
        PropertyHost.Children.Add(row);
    }

    /// <summary>
    /// The editors above commit through here: a copy of the element's record, when it is a
    /// <typeparamref name="T"/>, changed by <paramref name="edit"/>, as one undoable step.
    /// </summary>
    private void ApplyEdit<T>(EditorElement vm, Func<T, T> edit) where T : LayoutElement => CommitIf(vm, edit);
}
