/*
 * Fills the properties panel for whichever layout element is selected, using only the fields that
 * suit that element's runtime type. BuildProps empties the panel, matches on vm.Current and, in
 * that one case, adds labelled rows of text boxes, number fields, checkboxes and enum combos, each
 * given the element's present values. Every control's change handler builds a new element with a
 * record with-expression that alters one property and hands it to CommitIf. The panel itself keeps
 * no copy of the element.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Dorroren.Core;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Markup;

using Dorroren.Layout;
using Microsoft.UI.Input;
using System.Collections.Concurrent;

namespace Dorroren.WinUI
{
    public sealed partial class MainWindow : Window
    {
        // Builds every property field for the selected element. Each edit commits
        // a modified copy of the element through CommitIf; Revert repaints the fields
        // from the current element.
        public void BuildProps(EditorElement vm, ElementPropertiesView pv)
        {
            // The lambda captures vm and pv rather than the element, so a later Revert rebuilds
            // from whatever vm.Current holds then. Assigning it on every build replaces the
            // previous delegate instead of stacking them.
            vm.Revert = () => BuildProps(vm, pv);
            var p = pv.PropertyPanel;
            // Clearing first stops rows from a previously selected element, possibly of another
            // type, from piling up. The removed controls still hold their handlers but are no
            // longer in the panel.
            p.Children.Clear();
            // Pattern matching on the runtime type picks exactly one case. A type with no case
            // leaves the panel empty, since there is no default branch. If one element type
            // derived from another, the earlier case would win.
            switch (vm.Current)
            {
                case ButtonElement b:
                    {
                        // Text boxes come from Cap.TextFor with a slot number and are wired by
                        // Cap.Hook with that same number. Within each case every box gets its own
                        // number, and the numbering starts again for the next element type.
                        TextBox capt = Cap.TextFor(0, b.Caption);
                        // The new text goes through NullIfEmpty before it is stored. Several
                        // price-of-play strings further down instead store string.Empty for null.
                        Cap.Hook(0, capt, t => CommitIf<ButtonElement>(vm, s => s with { Caption = NullIfEmpty(t) }));
                        p.Children.Add(Row("Caption", capt));
                        Alignment? captionAlign = b.CaptionAlign;
                        // ButtonSnap doubles as the display value for an unset alignment, so a
                        // null CaptionAlign opens the combo on ButtonSnap.
                        Dorroren.Layout.Alignment? shownCaptionAlign = captionAlign.HasValue ? captionAlign : Dorroren.Layout.Alignment.ButtonSnap;
                        ComboBox capAlign = Enum<Dorroren.Layout.Alignment>(shownCaptionAlign);
                        // The handler is subscribed only after Enum has returned, so the initial
                        // selection never commits. The reverse mapping turns a pick of ButtonSnap
                        // back into null. For example, null shows ButtonSnap, picking ButtonSnap
                        // stores null, and picking any other member stores that member. An empty
                        // selection unboxes to null as well.
                        capAlign.SelectionChanged += (_, _) =>
                            CommitIf<ButtonElement>(vm, s => s with
                            {
                                CaptionAlign = (Dorroren.Layout.Alignment?)capAlign.SelectedItem == Dorroren.Layout.Alignment.ButtonSnap
                                              ? null : (Dorroren.Layout.Alignment?)capAlign.SelectedItem
                            });
                        p.Children.Add(Row("Caption align", capAlign));

                        // Same pattern as the caption, on slot 1.
                        TextBox subCaption = Cap.TextFor(1, b.SubCaption);
                        Cap.Hook(1, subCaption, t => CommitIf<ButtonElement>(vm, s => s with { SubCaption = NullIfEmpty(t) }));
                        p.Children.Add(Row("Sub-caption", subCaption));
                        Alignment? subCaptionAlign = b.SubCaptionAlign;
                        // The sub-caption alignment uses the same ButtonSnap-as-null round trip as
                        // the caption alignment.
                        Dorroren.Layout.Alignment? shownSubCaptionAlign = subCaptionAlign.HasValue ? subCaptionAlign : Dorroren.Layout.Alignment.ButtonSnap;
                        ComboBox subAlign = Enum<Dorroren.Layout.Alignment>(shownSubCaptionAlign);
                        subAlign.SelectionChanged += (_, _) =>
                            CommitIf<ButtonElement>(vm, s => s with
                            {
                                SubCaptionAlign = (Dorroren.Layout.Alignment?)subAlign.SelectedItem == Dorroren.Layout.Alignment.ButtonSnap
                                              ? null : (Dorroren.Layout.Alignment?)subAlign.SelectedItem
                            });
                        p.Children.Add(Row("Sub-caption align", subAlign));
                        // KeyCombo is seeded with the current key. The handler casts the selected
                        // item straight to KeyChord.
                        ComboBox key = KeyCombo(b.Key);
                        key.SelectionChanged += (_, _) => CommitIf<ButtonElement>(vm, s => s with { Key = (Dorroren.Layout.KeyChord)key.SelectedItem });
                        p.Children.Add(Row("Key", key));
                        // Slot 2 follows the two caption boxes on slots 0 and 1.
                        TextBox lit = Cap.TextFor(2, b.LitColour);
                        Cap.Hook(2, lit, t => CommitIf<ButtonElement>(vm, s => s with { LitColour = NullIfEmpty(t) }));
                        p.Children.Add(Row("Lit colour", lit));
                    }
                    break;
                case LampElement lp:
                    {
                        // Lamp boxes use slots 0, 2, 3 and 4; slot 1 is not used in this case.
                        TextBox capt = Cap.TextFor(0, lp.Caption);
                        Cap.Hook(0, capt, t => CommitIf<LampElement>(vm, s => s with { Caption = NullIfEmpty(t) }));
                        p.Children.Add(Row("Caption", capt));
                        TextBox on = Cap.TextFor(2, lp.OnColour);
                        Cap.Hook(2, on, t => CommitIf<LampElement>(vm, s => s with { OnColour = NullIfEmpty(t) }));
                        p.Children.Add(Row("On colour", on));
                        TextBox off = Cap.TextFor(3, lp.OffColour);
                        Cap.Hook(3, off, t => CommitIf<LampElement>(vm, s => s with { OffColour = NullIfEmpty(t) }));
                        p.Children.Add(Row("Off colour", off));
                        // Num builds a whole labelled row itself, so it is added without Row. An
                        // unset radius is shown as 20, but the first edit stores whatever number
                        // is entered, even 20, so the property stops being null.
                        p.Children.Add(Num("Bloom radius", lp.BloomRadius ?? 20, v => CommitIf<LampElement>(vm, s => s with { BloomRadius = v })));
                        TextBox glow = Cap.TextFor(4, lp.GlowColour);
                        Cap.Hook(4, glow, t => CommitIf<LampElement>(vm, s => s with { GlowColour = NullIfEmpty(t) }));
                        p.Children.Add(Row("Glow colour", glow));
                        // Shown as 0.6 when unset. Entries are clamped into 0..1, so 1.4 stores 1
                        // and -0.2 stores 0.
                        p.Children.Add(Num("Halo opacity", lp.HaloOpacity ?? 0.6, v => CommitIf<LampElement>(vm, s => s with { HaloOpacity = Math.Clamp(v, 0, 1) })));
                    }
                    break;

                case ReelElement re:
                    {
                        // The cast truncates toward zero with no clamp: 2.7 stores 2, -0.5 stores
                        // 0, and -3 is kept as -3.
                        p.Children.Add(Num("Reel index", re.ReelIndex, v => CommitIf<ReelElement>(vm, s => s with { ReelIndex = (int)v })));
                        ComboBox sym = Enum<ReelSymbolFit>(re.SymbolFit);
                        sym.SelectionChanged += (_, _) => CommitIf<ReelElement>(vm, s => s with { SymbolFit = (ReelSymbolFit)sym.SelectedItem });
                        p.Children.Add(Row("Symbol fit", sym));
                    }
                    break;

                case SegmentDisplayElement sd:
                    {
                        p.Children.Add(Num("Channel", sd.Channel, v => CommitIf<SegmentDisplayElement>(vm, s => s with { Channel = (int)v })));
                        // At least one digit is enforced after truncation: 0 or 0.9 both store 1,
                        // and 3.9 stores 3.
                        p.Children.Add(Num("Digits", sd.Digits, v => CommitIf<SegmentDisplayElement>(vm, s => s with { Digits = Math.Max(1, (int)v) })));
                        // IsChecked is set in the initializer before the handlers are attached, so
                        // building the panel does not commit. Checked and Unchecked each commit a
                        // fixed value rather than reading the box.
                        CheckBox rev = new() { IsChecked = sd.ReverseDigits };
                        rev.Checked += (_, _) => CommitIf<SegmentDisplayElement>(vm, s => s with { ReverseDigits = true });
                        rev.Unchecked += (_, _) => CommitIf<SegmentDisplayElement>(vm, s => s with { ReverseDigits = false });
                        p.Children.Add(Row("Reverse digits", rev));
                        CheckBox bez = new() { IsChecked = sd.Bezel };
                        bez.Checked += (_, _) => CommitIf<SegmentDisplayElement>(vm, s => s with { Bezel = true });
                        bez.Unchecked += (_, _) => CommitIf<SegmentDisplayElement>(vm, s => s with { Bezel = false });
                        p.Children.Add(Row("Bezel", bez));
                        // Stored as the truncated number without bounds; by the label, 0 means no
                        // decimal point.
                        p.Children.Add(Num("Decimal digit (0=off)", sd.DecimalDigit, v => CommitIf<SegmentDisplayElement>(vm, s => s with { DecimalDigit = (int)v })));
                        ComboBox style = Enum<SegmentLedStyle>(sd.Style);
                        style.SelectionChanged += (_, _) => CommitIf<SegmentDisplayElement>(vm, s => s with { Style = (SegmentLedStyle)style.SelectedItem });
                        p.Children.Add(Row("LED style", style));
                        // Colour boxes start again at slot 0. The numeric, checkbox and combo
                        // fields before them do not go through Cap.
                        TextBox bg = Cap.TextFor(0, sd.BackgroundColour);
                        Cap.Hook(0, bg, t => CommitIf<SegmentDisplayElement>(vm, s => s with { BackgroundColour = NullIfEmpty(t) }));
                        p.Children.Add(Row("Background", bg));
                        TextBox lit = Cap.TextFor(1, sd.LitColour);
                        Cap.Hook(1, lit, t => CommitIf<SegmentDisplayElement>(vm, s => s with { LitColour = NullIfEmpty(t) }));
                        p.Children.Add(Row("Lit colour", lit));
                        TextBox unlit = Cap.TextFor(2, sd.UnlitColour);
                        Cap.Hook(2, unlit, t => CommitIf<SegmentDisplayElement>(vm, s => s with { UnlitColour = NullIfEmpty(t) }));
                        p.Children.Add(Row("Unlit colour", unlit));
                    }
                    break;

                case TextLabelElement tl:
                    {
                        TextBox txt = Cap.TextFor(0, tl.Text);
                        // The lambda parameters swap roles here: s is the new text and e the
                        // element. Text falls back to string.Empty instead of null.
                        Cap.Hook(0, txt, s => CommitIf<TextLabelElement>(vm, e => e with { Text = s ?? string.Empty }));
                        p.Children.Add(Row("Text", txt));
                        // Font size is truncated and held at 1 or more, so 0.5 stores 1 and 14.8
                        // stores 14.
                        p.Children.Add(Num("Font size", tl.FontSize, v => CommitIf<TextLabelElement>(vm, e => e with { FontSize = Math.Max(1, (int)v) })));
                        TextBox col = Cap.TextFor(1, tl.Colour);
                        Cap.Hook(1, col, s => CommitIf<TextLabelElement>(vm, e => e with { Colour = NullIfEmpty(s) }));
                        p.Children.Add(Row("Colour", col));
                        TextBox ff = Cap.TextFor(2, tl.FontFamily);
                        Cap.Hook(2, ff, s => CommitIf<TextLabelElement>(vm, e => e with { FontFamily = NullIfEmpty(s) }));
                        p.Children.Add(Row("Font family", ff));
                        CheckBox bold = new() { IsChecked = tl.Bold };
                        bold.Checked += (_, _) => CommitIf<TextLabelElement>(vm, e => e with { Bold = true });
                        bold.Unchecked += (_, _) => CommitIf<TextLabelElement>(vm, e => e with { Bold = false });
                        p.Children.Add(Row("Bold", bold));
                        // Unlike the button alignments, there is no sentinel mapping: the selected
                        // TextAlign member is stored as is.
                        ComboBox al = Enum<TextAlign>(tl.Align);
                        al.SelectionChanged += (_, _) => CommitIf<TextLabelElement>(vm, e => e with { Align = (TextAlign)al.SelectedItem });
                        p.Children.Add(Row("Align", al));
                    }
                    break;

                case PriceOfPlayElement pp:
                    {
                        // Style is the first field here, seeded from pp.Style and committed as the
                        // selected PriceOfPlayStyle member.
                        ComboBox st = Enum<PriceOfPlayStyle>(pp.Style);
                        st.SelectionChanged += (_, _) => CommitIf<PriceOfPlayElement>(vm, e => e with { Style = (PriceOfPlayStyle)st.SelectedItem });
                        p.Children.Add(Row("Style", st));
                        TextBox play = Cap.TextFor(0, pp.PlayLabel);
                        // The play label, sticker, border and format strings all store
                        // string.Empty for null. Colour and FontFamily below go through
                        // NullIfEmpty like the other elements' colours.
                        Cap.Hook(0, play, s => CommitIf<PriceOfPlayElement>(vm, e => e with { PlayLabel = s ?? string.Empty }));
                        p.Children.Add(Row("Play label", play));
                        TextBox sticker = Cap.TextFor(1, pp.StickerFill);
                        Cap.Hook(1, sticker, s => CommitIf<PriceOfPlayElement>(vm, e => e with { StickerFill = s ?? string.Empty }));
                        p.Children.Add(Row("Sticker fill", sticker));
                        TextBox stickerText = Cap.TextFor(2, pp.StickerTextColour);
                        Cap.Hook(2, stickerText, s => CommitIf<PriceOfPlayElement>(vm, e => e with { StickerTextColour = s ?? string.Empty }));
                        p.Children.Add(Row("Sticker text", stickerText));
                        TextBox bord = Cap.TextFor(3, pp.BorderColour);
                        Cap.Hook(3, bord, s => CommitIf<PriceOfPlayElement>(vm, e => e with { BorderColour = s ?? string.Empty }));
                        p.Children.Add(Row("Border", bord));
                        // Negative thickness is floored to 0 after truncation: -3 stores 0 and 2.6
                        // stores 2.
                        p.Children.Add(Num("Border thickness", pp.BorderThickness, v => CommitIf<PriceOfPlayElement>(vm, e => e with { BorderThickness = Math.Max(0, (int)v) })));
                        TextBox fmt = Cap.TextFor(4, pp.Format);
                        Cap.Hook(4, fmt, s => CommitIf<PriceOfPlayElement>(vm, e => e with { Format = s ?? string.Empty }));
                        p.Children.Add(Row("Format", fmt));
                        // Same rule as the label font size: truncated, never below 1.
                        p.Children.Add(Num("Font size", pp.FontSize, v => CommitIf<PriceOfPlayElement>(vm, e => e with { FontSize = Math.Max(1, (int)v) })));
                        TextBox col = Cap.TextFor(5, pp.Colour);
                        Cap.Hook(5, col, s => CommitIf<PriceOfPlayElement>(vm, e => e with { Colour = NullIfEmpty(s) }));
                        p.Children.Add(Row("Colour", col));
                        TextBox ff = Cap.TextFor(6, pp.FontFamily);
                        Cap.Hook(6, ff, s => CommitIf<PriceOfPlayElement>(vm, e => e with { FontFamily = NullIfEmpty(s) }));
                        p.Children.Add(Row("Font family", ff));
                        CheckBox bold = new() { IsChecked = pp.Bold };
                        bold.Checked += (_, _) => CommitIf<PriceOfPlayElement>(vm, e => e with { Bold = true });
                        bold.Unchecked += (_, _) => CommitIf<PriceOfPlayElement>(vm, e => e with { Bold = false });
                        p.Children.Add(Row("Bold", bold));
                        ComboBox al = Enum<TextAlign>(pp.Align);
                        al.SelectionChanged += (_, _) => CommitIf<PriceOfPlayElement>(vm, e => e with { Align = (TextAlign)al.SelectedItem });
                        p.Children.Add(Row("Align", al));
                    }
                    break;

                case StatsPanelElement st:
                    {
                        // Kind and readout style are independent combos; each stores its selected
                        // member directly.
                        ComboBox kind = Enum<StatsPanelKind>(st.Kind);
                        kind.SelectionChanged += (_, _) => CommitIf<StatsPanelElement>(vm, s => s with { Kind = (StatsPanelKind)kind.SelectedItem });
                        p.Children.Add(Row("Kind", kind));
                        ComboBox style = Enum<ReadoutStyle>(st.Style);
                        style.SelectionChanged += (_, _) => CommitIf<StatsPanelElement>(vm, s => s with { Style = (ReadoutStyle)style.SelectedItem });
                        p.Children.Add(Row("Readout style", style));
                        // This local checkbox named cap is a different identifier from the Cap
                        // helper used below, since C# names are case-sensitive.
                        CheckBox cap = new() { IsChecked = st.ShowCaption };
                        cap.Checked += (_, _) => CommitIf<StatsPanelElement>(vm, s => s with { ShowCaption = true });
                        cap.Unchecked += (_, _) => CommitIf<StatsPanelElement>(vm, s => s with { ShowCaption = false });
                        p.Children.Add(Row("Show caption", cap));
                        ComboBox led = Enum<SegmentLedStyle>(st.LedStyle);
                        led.SelectionChanged += (_, _) => CommitIf<StatsPanelElement>(vm, s => s with { LedStyle = (SegmentLedStyle)led.SelectedItem });
                        p.Children.Add(Row("LED style", led));
                        // The stats colours use slots 0 to 2, the same numbers the segment display
                        // uses for its three colours.
                        TextBox bg = Cap.TextFor(0, st.BackgroundColour);
                        Cap.Hook(0, bg, t => CommitIf<StatsPanelElement>(vm, s => s with { BackgroundColour = NullIfEmpty(t) }));
                        p.Children.Add(Row("Background", bg));
                        TextBox lit = Cap.TextFor(1, st.LitColour);
                        Cap.Hook(1, lit, t => CommitIf<StatsPanelElement>(vm, s => s with { LitColour = NullIfEmpty(t) }));
                        p.Children.Add(Row("Lit colour", lit));
                        TextBox unlit = Cap.TextFor(2, st.UnlitColour);
                        Cap.Hook(2, unlit, t => CommitIf<StatsPanelElement>(vm, s => s with { UnlitColour = NullIfEmpty(t) }));
                        p.Children.Add(Row("Unlit colour", unlit));
                    }
                    break;

                case HopperIndicatorElement hi:
                    {
                        // Only two colour boxes here, on slots 0 and 1, both stored through
                        // NullIfEmpty.
                        TextBox act = Cap.TextFor(0, hi.ActiveColour);
                        Cap.Hook(0, act, t => CommitIf<HopperIndicatorElement>(vm, s => s with { ActiveColour = NullIfEmpty(t) }));
                        p.Children.Add(Row("Active colour", act));
                        TextBox idle = Cap.TextFor(1, hi.IdleColour);
                        Cap.Hook(1, idle, t => CommitIf<HopperIndicatorElement>(vm, s => s with { IdleColour = NullIfEmpty(t) }));
                        p.Children.Add(Row("Idle colour", idle));
                    }
                    break;

                case PayoutChuteElement pc:
                    {
                        // Finish is stored as the selected PayoutChuteFinish member.
                        ComboBox fin = Enum<PayoutChuteFinish>(pc.Finish);
                        fin.SelectionChanged += (_, _) => CommitIf<PayoutChuteElement>(vm, s => s with { Finish = (PayoutChuteFinish)fin.SelectedItem });
                        p.Children.Add(Row("Finish", fin));
                        CheckBox tray = new() { IsChecked = pc.ShowTray };
                        tray.Checked += (_, _) => CommitIf<PayoutChuteElement>(vm, s => s with { ShowTray = true });
                        tray.Unchecked += (_, _) => CommitIf<PayoutChuteElement>(vm, s => s with { ShowTray = false });
                        p.Children.Add(Row("Show tray glow", tray));
                        // Values near the top snap back to null, which shows again as 1. For
                        // example, 0.997 stores null, 0.8 stores 0.8, and 0.2 is raised to 0.3.
                        // Anything from 0.995 up counts as full, so a stored value stays below
                        // that.
                        p.Children.Add(Num("Coin brightness", pc.CoinBrightness ?? 1, v => CommitIf<PayoutChuteElement>(vm, s => s with { CoinBrightness = v >= 0.995 ? null : Math.Clamp(v, 0.3, 1) })));
                        // Mirror of brightness at the low end: 0.003 or any negative entry stores
                        // null (shown as 0), 0.5 stores 0.5, and 1.5 is cut to 1.
                        p.Children.Add(Num("Weathering", pc.Weathering ?? 0, v => CommitIf<PayoutChuteElement>(vm, s => s with { Weathering = v <= 0.005 ? null : Math.Clamp(v, 0, 1) })));
                    }
                    break;

                case StaticImageElement si:
                {
                    // The braces here sit at a different indent but scope the same way, so
                    // imgSelect here and in the background case are separate locals.
                    var imgSelect = Enum<ImageFit>(si.Fit);
                    imgSelect.SelectionChanged += (_, _) => { CommitIf<StaticImageElement>(vm, s => s with { Fit = (ImageFit)imgSelect.SelectedItem }); };
                    p.Children.Add(Row("Fit", imgSelect));
                } break;
                // Reusing the name b from the button case is legal because a pattern variable's
                // scope ends with its switch section.
                case BackgroundElement b:
                {
                    ComboBox imgSelect = Enum<ImageFit>(b.Fit);
                    imgSelect.SelectionChanged += (_, _) => { CommitIf<BackgroundElement>(vm, s => s with { Fit = (ImageFit)imgSelect.SelectedItem }); };
                    p.Children.Add(Row("Fit", imgSelect));
                } break;
                case GlassOverlayElement g:
                {
                    // GlassRow takes the current image and a callback. The path it reports is
                    // stored on Image unchanged, with no empty-to-null mapping.
                    p.Children.Add(GlassRow(g.Image, path => CommitIf<GlassOverlayElement>(vm, s => s with { Image = path })));
                    // Opacity is clamped into 0..1 but never snapped to null, unlike the payout
                    // chute values: 1.2 stores 1.
                    p.Children.Add(Num("Opacity", g.Opacity, v => CommitIf<GlassOverlayElement>(vm, s => s with { Opacity = Math.Clamp(v, 0, 1) })));
                }
                    break;
            }

            // A combo of every value of T, opened on the given one. Local, so the class's own
            // Enum.GetValues calls elsewhere still mean System.Enum.
            static ComboBox Enum<T>(T? selected) where T : struct, System.Enum
            {
                var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
                foreach (T value in System.Enum.GetValues<T>()) combo.Items.Add(value);
                if (selected is { } s) combo.SelectedItem = s;
                return combo;
            }
        }

        /// <summary>
        /// Hands the element's source, when it is a <typeparamref name="T"/>, to <paramref name="edit"/>
        /// and commits the result as one undoable step; an unchanged result or another type is ignored.
        /// </summary>
        private void CommitIf<T>(EditorElement vm, Func<T, T> edit) where T : LayoutElement
        {
            if (_suppressPropertyPanel || vm.Source is not T current)
            {
                return;
            }
            T next = edit(current);
            if (!next.Equals(current))
            {
                CommitSource(vm, next);
            }
        }

        /// <summary>A labelled property row: the caption on the left, the editor filling the rest.</summary>
        private static Grid Row(string label, UIElement control)
        {
            var row = new Grid { ColumnSpacing = 8, Margin = new Thickness(0, 2, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var caption = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            row.Children.Add(caption);
            Grid.SetColumn((FrameworkElement)control, 1);
            row.Children.Add(control);
            return row;
        }

        /// <summary>A labelled number box; a cleared box (NaN) commits nothing.</summary>
        private static NumberBox Num(string label, double value, Action<double> commit)
        {
            var box = new NumberBox
            {
                Header = label,
                Value = value,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            };
            box.ValueChanged += (_, args) =>
            {
                if (!double.IsNaN(args.NewValue)) commit(args.NewValue);
            };
            return box;
        }

        /// <summary>
        /// The key choices for a panel button: the digits, the letters and F1–F12 without modifiers,
        /// plus the current chord when it is none of those. The items are the KeyChord values.
        /// </summary>
        private static ComboBox KeyCombo(Dorroren.Layout.KeyChord? current)
        {
            var chords = new List<Dorroren.Layout.KeyChord>();
            void AddRange(Windows.System.VirtualKey first, Windows.System.VirtualKey last)
            {
                for (int key = (int)first; key <= (int)last; key++) chords.Add(new(key, 0));
            }
            AddRange(Windows.System.VirtualKey.Number0, Windows.System.VirtualKey.Number9);
            AddRange(Windows.System.VirtualKey.A, Windows.System.VirtualKey.Z);
            AddRange(Windows.System.VirtualKey.F1, Windows.System.VirtualKey.F12);
            if (current is not null && !chords.Contains(current)) chords.Add(current);
            var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            foreach (var chord in chords) combo.Items.Add(chord);
            if (current is not null) combo.SelectedItem = current;
            return combo;
        }

        /// <summary>The glass image row: the current asset name and a Browse button that imports a new one.</summary>
        private FrameworkElement GlassRow(string? image, Action<string> commit)
        {
            var name = new TextBlock { Text = image ?? "(none)", VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            var browse = new Button { Content = "Browse…" };
            browse.Click += (_, _) => BrowseForImageAsync(name, commit);
            var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            stack.Children.Add(browse);
            stack.Children.Add(name);
            return Row("Image", stack);
        }

        /// <summary>
        /// Text boxes of the properties pane by slot: TextFor makes one showing a value, Hook commits
        /// its text (null when blank) when it loses focus or Enter is pressed, once per change.
        /// </summary>
        private static class Cap
        {
            public static TextBox TextFor(int slot, string? value) =>
                new() { Text = value ?? string.Empty, Tag = slot, HorizontalAlignment = HorizontalAlignment.Stretch };

            public static void Hook(int slot, TextBox box, Action<string?> commit)
            {
                string committed = box.Text;
                void Commit()
                {
                    if (box.Text == committed) return;
                    committed = box.Text;
                    commit(string.IsNullOrWhiteSpace(box.Text) ? null : box.Text);
                }
                box.Tag = slot;
                box.LostFocus += (_, _) => Commit();
                box.KeyDown += (_, e) =>
                {
                    if (e.Key == Windows.System.VirtualKey.Enter) { Commit(); e.Handled = true; }
                };
            }
        }
    }
}
