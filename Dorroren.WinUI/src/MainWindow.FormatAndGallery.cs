/*
 * Copies one element's formatting onto other selected elements of the same kind, and builds the
 * gallery of installed layouts. Pasting works out a before and after state for each selected
 * element, applies the after state through ApplyFormatEdit and records the whole batch as one undo
 * action. The gallery is rebuilt from the layouts folder each time it opens. Each family gets a
 * header and a wrap grid of tiles, and each tile stacks a thumbnail, a caption and badges.
 * Thumbnails are drawn from the bundle's cabinet photo, reels and lit overlays, and fall back to a
 * drawn thumbnail when that fails.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Dorroren.Layout;
using Dorroren.Layout.Gallery;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Storage.Pickers;
using WinRT.Interop;
using WinUiColor = Windows.UI.Color;

namespace Dorroren.WinUI;

public sealed partial class MainWindow : Window
{
    private const double GalleryTileWidth = 200;
    private const double GalleryTileHeight = 150;
    private LayoutElement? _formatClipboard;

    // ----------------------------------------------------------------- gallery
    //
    // The WelcomeOverlay and the GalleryOverlay are built in XAML and shown
    // or hidden with Visibility.

    private void CopyFormat()
    {
        // With nothing selected the clipboard is left as it was, so an earlier copy survives.
        if (_selected.Count == 0) return;
        // The last element in the selection is the formatting source.
        _formatClipboard = _selected[^1].ToRecord();
    }

    /// <summary>
    /// Paste the copied element's formatting onto every element that can take
    /// it: same element type, every other type is skipped.
    /// </summary>
    private void PasteFormat()
    {
        // Does nothing until CopyFormat has filled the clipboard and something is selected.
        if (_formatClipboard is null || _selected.Count == 0) return;

        var edits = new List<FormatEdit>();
        foreach (EditorElement vm in _selected)
        {
            LayoutElement before = vm.Source;
            LayoutElement after = ApplyFormat(_formatClipboard, before);
            // For a different type, ApplyFormat's default arm returns the element unchanged, so
            // geometry is kept as well and the element produces no edit.
            bool crossType = before.GetType() != _formatClipboard.GetType();
            Geom gBefore = Capture(vm);
            // The record copy keeps X and Y and replaces only Width and Height.
            Geom gAfter = crossType
                ? gBefore
                // Same element type, so the copied size still belongs: stretch
                // that field too. A paste onto your own copy (or anything else
                // that is already the right size) costs nothing.
                : gBefore with { Width = _formatClipboard.Width, Height = _formatClipboard.Height };
            // Only elements whose source or geometry really changed are recorded, so the undo
            // entry holds no empty steps.
            if (!after.Equals(before) || !gAfter.Equals(gBefore))
                edits.Add(new FormatEdit(vm, before, after, gBefore, gAfter));
        }
        // If nothing changed, no undo action is pushed at all.
        if (edits.Count == 0) return;

        // Every element is moved to its after state before the handles are refreshed and the
        // single composite action is pushed, so one undo step covers the whole paste.
        foreach (FormatEdit e in edits) ApplyFormatEdit(e, useBefore: false);
        UpdateHandles();
        PushAction(new CompositeSourceEditAction(this, edits));
    }

    /// <summary>Put an element back to its <see cref="FormatEdit.AfterGeom"/> /
    /// <see cref="FormatEdit.AfterSource"/> or <see cref="FormatEdit.BeforeGeom"/> /
    /// <see cref="FormatEdit.BeforeSource"/> state, rebuilding its live control.</summary>
    private void ApplyFormatEdit(FormatEdit edit, bool useBefore)
    {
        // The useBefore flag picks which snapshot is used, so both directions go through the same
        // steps. Geometry and source are both set before the control is rebuilt, so the new
        // control reflects both.
        ApplyGeom(edit.Vm, useBefore ? edit.BeforeGeom : edit.AfterGeom);
        edit.Vm.Source = useBefore ? edit.BeforeSource : edit.AfterSource;
        RebuildElementControl(edit.Vm);
        // Photo geometry is synced last, after the control has been rebuilt.
        SyncPhotoGeometry(new[] { edit.Vm });
    }

    /// <summary>True when a format is copied and something of the same element type is selected.</summary>
    private bool CanPasteFormat() =>
        _formatClipboard is not null &&
        _selected.Exists(vm => vm.Source.GetType() == _formatClipboard.GetType());

    /// <summary>
    /// Returns a copy of dst with only the style fields taken from src, and leaves position, size
    /// and content alone. For example, a ButtonElement pasted onto another takes just LitColour and
    /// DimColour. Any pair of different types hits the final arm and returns dst itself, which
    /// PasteFormat then sees as unchanged.
    /// </summary>
    private static LayoutElement ApplyFormat(LayoutElement src, LayoutElement dst) => (src, dst) switch
    {
        (BackgroundElement a, BackgroundElement d) => d with { Fit = a.Fit },
        (StaticImageElement a, StaticImageElement d) => d with { Fit = a.Fit },
        (ButtonElement a, ButtonElement d) => d with { LitColour = a.LitColour, DimColour = a.DimColour },
        (LampElement a, LampElement d) => d with { OnColour = a.OnColour, OffColour = a.OffColour },
        (ReelElement a, ReelElement d) => d with
        { SymbolsInView = a.SymbolsInView, SymbolOffset = a.SymbolOffset, SymbolFit = a.SymbolFit },
        (SegmentDisplayElement a, SegmentDisplayElement d) => d with
        {
            Bezel = a.Bezel, BackgroundColour = a.BackgroundColour,
            LitColour = a.LitColour, UnlitColour = a.UnlitColour, Style = a.Style
        },
        (HopperIndicatorElement a, HopperIndicatorElement d) => d with
        { ActiveColour = a.ActiveColour, IdleColour = a.IdleColour },
        (TextLabelElement a, TextLabelElement d) => d with
        { FontSize = a.FontSize, Colour = a.Colour, FontFamily = a.FontFamily, Bold = a.Bold, Align = a.Align },
        (PriceOfPlayElement a, PriceOfPlayElement d) => d with
        {
            Style = a.Style, FontSize = a.FontSize, Colour = a.Colour, FontFamily = a.FontFamily,
            Bold = a.Bold, Align = a.Align, StickerFill = a.StickerFill,
            StickerTextColour = a.StickerTextColour, BorderColour = a.BorderColour,
            BorderThickness = a.BorderThickness
        },
        (StatsPanelElement a, StatsPanelElement d) => d with
        {
            Style = a.Style, ShowCaption = a.ShowCaption, LedStyle = a.LedStyle,
            BackgroundColour = a.BackgroundColour, LitColour = a.LitColour, UnlitColour = a.UnlitColour
        },
        _ => dst
    };

    /// <summary>
    /// The gallery is repopulated on every show, so newly installed layouts appear without a
    /// restart.
    /// </summary>
    private void ShowGallery()
    {
        PopulateGallery();
        WelcomeOverlay.Visibility = Visibility.Collapsed;
        GalleryOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Only the gallery is hidden here. The close handler brings the welcome screen back itself.
    /// </summary>
    private void HideGallery() => GalleryOverlay.Visibility = Visibility.Collapsed;

    private void OnWelcomeGalleryClick(object sender, RoutedEventArgs e) => ShowGallery();

    private void OnMenuBrowseMachines(object sender, RoutedEventArgs e) => ShowGallery();

    private void OnGalleryCloseClick(object sender, RoutedEventArgs e)
    {
        HideGallery();
        ShowWelcome();
    }

    // -------------------------------------------------------------- populate

    private void PopulateGallery()
    {
        // Clearing first keeps repeated opens from stacking duplicate families.
        GalleryFamilies.Children.Clear();
        string? layoutsDir = ArcadeLayoutsFolder();
        // When no layouts folder is found, the gallery shows a single caption instead of any
        // families.
        if (layoutsDir is null)
        {
            GalleryFamilies.Children.Add(new TextBlock
            {
                Text = "No Layouts folder found. Install DORROREN or set its layouts location.",
                Style = (Style)Application.Current.Resources["ChromeCaptionStyle"],
                Margin = new Thickness(0, 12, 0, 0)
            });
            return;
        }

        // EnumerateFiles with a pattern searches only the top level of the folder, so bundles in
        // subfolders are not scanned.
        GalleryCatalogue catalogue = GalleryCatalogue.Scan(Directory.EnumerateFiles(layoutsDir, "*.dorroren"));
        foreach (GalleryFamily family in catalogue.Families)
        {
            GalleryFamilies.Children.Add(BuildFamilyHeader(family));
            // Each slot is the tile size plus 16 because every tile carries an 8-unit margin on
            // each side. A 200-wide tile takes a 216-wide slot.
            var wrap = new VariableSizedWrapGrid
            {
                Orientation = Orientation.Horizontal,
                ItemWidth = GalleryTileWidth + 16,
                ItemHeight = GalleryTileHeight + 16,
                Margin = new Thickness(0, 0, 0, 10)
            };
            // Tiles are added in the order the catalogue lists the family's machines.
            foreach (GalleryMachine machine in family.Machines)
                wrap.Children.Add(BuildTile(machine));
            GalleryFamilies.Children.Add(wrap);
        }
    }

    private static TextBlock BuildFamilyHeader(GalleryFamily family)
    {
        // The header text is drawn in the family's accent colour.
        WinUiColor accent = AccentColour(family.Accent);
        return new TextBlock
        {
            Text = family.Name,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(accent),
            Margin = new Thickness(2, 14, 0, 8)
        };
    }

    // ---------------------------------------------------------------- tile

    private FrameworkElement BuildTile(GalleryMachine machine)
    {
        // The grid has no rows or columns, so the thumbnail, caption and badges share one cell.
        // Each child added later is drawn on top of the ones before it.
        var card = new Grid
        {
            Width = GalleryTileWidth,
            Height = GalleryTileHeight,
            Margin = new Thickness(8),
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Hex(11, 13, 18)),
            BorderBrush = new SolidColorBrush(Hex(44, 49, 61)),
            BorderThickness = new Thickness(1)
        };

        // The thumbnail is built first so that it sits underneath everything else on the card.
        FrameworkElement cabinet = BuildThumbnail(machine);

        card.Children.Add(cabinet);
        card.Children.Add(BuildTileCaption(machine));

        // Format badges, top-left: cabinet first, then skin kind (DX or the
        // drawn skin).
        var badges = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(8, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        };
        // The cabinet badge always comes first. The second badge depends on whether the default
        // skin is a photo skin.
        badges.Children.Add(Badge(CabinetLabel(machine.Cabinet), Hex(20, 40, 70), Hex(234, 243, 255)));
        badges.Children.Add(machine.DefaultSkinIsPhoto
            ? Badge("DX", GalleryGold, Hex(26, 18, 6))
            : Badge(DrawnSkinName, Hex(8, 9, 12), Hex(223, 228, 238)));
        card.Children.Add(badges);

        // The handler captures this machine, so each tile opens its own bundle.
        card.Tapped += (_, _) => OpenGalleryMachine(machine);
        // The tooltip shows the display name and the ROM name, which the caption does not show.
        ToolTipService.SetToolTip(card, machine.DisplayName + "  -  " + machine.RomName);
        return card;
    }

    /// <summary>
    /// The tile's caption, anchored at the foot over a dark fade: the machine's
    /// name and, when it has a headline, its stake and jackpot.
    /// </summary>
    private static FrameworkElement BuildTileCaption(GalleryMachine machine)
    {
        // The placard is bottom-aligned inside the card's single cell. Its 24-unit top padding
        // leaves room for the fade above the text.
        var placard = new Border
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Padding = new Thickness(10, 24, 10, 10)
        };

        // The fade runs top to bottom, from fully transparent to alpha 242 at 55% of the height.
        // Below that point the last stop holds, so the text sits on near-solid dark.
        var fade = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        fade.GradientStops.Add(new GradientStop { Color = WinUiColor.FromArgb(0, 5, 6, 9), Offset = 0 });
        fade.GradientStops.Add(new GradientStop { Color = WinUiColor.FromArgb(242, 5, 6, 9), Offset = 0.55 });
        placard.Background = fade;

        var inner = new StackPanel { Spacing = 5 };

        var nameText = new TextBlock
        {
            Text = machine.DisplayName,
            FontWeight = FontWeights.Bold,
            FontSize = 14,
            Foreground = new SolidColorBrush(Colors.White),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Long names are cut off with an ellipsis rather than wrapping and pushing the headline
        // down.
        inner.Children.Add(nameText);

        // The current bet first, the jackpot in gold beside it.
        if (machine.HeadlineConfig is not null)
        {
            // A machine with no headline shows only its name.
            var headlineRow = new Grid();
            // The star column takes whatever width the Auto column leaves, which pins the jackpot
            // to the right edge and the stake to the left.
            headlineRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headlineRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var bet = new TextBlock
            {
                Text = machine.StakeLabel,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Colors.White),
                VerticalAlignment = VerticalAlignment.Bottom
            };
            Grid.SetColumn(bet, 0);

            var jackpot = new TextBlock
            {
                Text = machine.JackpotLabel,
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(GalleryGold),
                VerticalAlignment = VerticalAlignment.Bottom
            };
            Grid.SetColumn(jackpot, 1);

            headlineRow.Children.Add(bet);
            headlineRow.Children.Add(jackpot);

            inner.Children.Add(headlineRow);
        }

        placard.Child = inner;
        return placard;
    }

    // ---------------------------------------------------------- thumbnail

    /// <summary>
    /// Photo thumbnail: the default skin's cabinet image, each reel's window
    /// filled from the reel theme, and the lit button and lamp overlays on top.
    /// A bundle with no usable cabinet image falls through to the drawn
    /// thumbnail.
    /// </summary>
    private FrameworkElement BuildThumbnail(GalleryMachine machine)
    {
        // Any failure while reading or decoding the bundle ends in the catch below. That catch
        // draws the plain thumbnail with no symbol.
        try
        {
            using FileStream stream = File.OpenRead(machine.BundlePath);
            LayoutBundle bundle = LayoutBundleReader.Read(stream);
            LayoutManifest manifest = bundle.Manifest;
            string? id = manifest.DefaultSkinId;
            // A null or empty default id, or an id that no skin matches, falls back to the
            // manifest's own elements.
            LayoutSkin? skin = id is { Length: > 0 }
                ? manifest.Skins.FirstOrDefault(x => SkinKey.SameSkin(x.Id, id))
                : null;
            IReadOnlyList<LayoutElement> elems = skin?.Elements ?? manifest.Elements;

            // Only a background that names an image can supply the cabinet photo. The first one
            // found is used.
            BackgroundElement? background = elems.OfType<BackgroundElement>()
                .FirstOrDefault(b => !string.IsNullOrEmpty(b.Image));

            // Symbols are taken in key order. OfType drops any entry that BundleBitmap did not
            // turn into a bitmap, so a bad symbol is skipped rather than failing the tile.
            var symbols = manifest.ReelTheme.OrderBy(kv => kv.Key)
                .Select(kv => BundleBitmap(bundle, kv.Value))
                .OfType<BitmapImage>()
                .ToList();

            if (background is not null)
            {
                byte[]? cabinetBytes = bundle.Asset(background.Image);
                BitmapImage? cabinet = cabinetBytes is null ? null : BitmapFromBytes(cabinetBytes);
                // A missing asset or bytes that do not decode fall through to the drawn thumbnail
                // below.
                if (cabinet is not null)
                    return BuildPhotoThumbnail(elems, background, cabinet, symbols, bundle.Asset);
            }

            // The drawn thumbnail shows the first symbol, or none when the theme produced no
            // symbols.
            return BuildClassicThumbnail(machine.FamilyAccent, symbols.FirstOrDefault());
        }
        catch
        {
            return BuildClassicThumbnail(machine.FamilyAccent, null);
        }
    }

    private static FrameworkElement BuildPhotoThumbnail(
        IReadOnlyList<LayoutElement> elements, BackgroundElement background, BitmapImage cabinet,
        IReadOnlyList<BitmapImage> symbols, Func<string, byte[]?> asset)
    {
        // The whole composite is laid out in layout units and scaled down as one.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        // The bounding box spans every element. The background is one of these elements, so the
        // box is never empty.
        foreach (LayoutElement e in elements)
        {
            minX = Math.Min(minX, e.X);
            minY = Math.Min(minY, e.Y);
            maxX = Math.Max(maxX, e.X + e.Width);
            maxY = Math.Max(maxY, e.Y + e.Height);
        }

        // Each child is placed at its offset from the box's top-left, so an element at X 40 with
        // minX 40 lands at canvas X 0.
        var content = new Canvas { Width = maxX - minX, Height = maxY - minY };

        Place(content, new Image
        {
            Source = cabinet,
            Stretch = Rendering.CabinetRenderHelpers.ToStretch(background.Fit)
        }, background.X - minX, background.Y - minY, background.Width, background.Height);

        // Reel windows are drawn only when the theme produced symbols. BuildReelWindow indexes
        // into the list and needs at least one.
        if (symbols.Count > 0)
        {
            // Reels are added after the cabinet photo so they cover the photo's reel area. The
            // overlays added next sit above the reels.
            foreach (ReelElement reel in elements.OfType<ReelElement>())
                Place(content, BuildReelWindow(reel, symbols), reel.X - minX, reel.Y - minY,
                    reel.Width, reel.Height);
        }

        foreach (LayoutElement e in elements)
        {
            string? lampOverlay = e switch
            {
                ButtonElement bt => bt.OnImage,
                LampElement lp => lp.OnImage,
                _ => null
            };
            BitmapImage? overlay = BitmapFromBytes(asset(lampOverlay!));
            if (overlay is not null)
                Place(content, new Image { Source = overlay, Stretch = Stretch.Fill },
                    e.X - minX, e.Y - minY, e.Width, e.Height);
        }

        // A Viewbox scales the whole composite as one, so every child keeps the
        // exact placement it was laid out at.
        return new Viewbox
        {
            Child = content,
            Stretch = Stretch.UniformToFill,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// A reel's window, clipped to the reel: the theme's symbols cycled in key
    /// order, with the middle one moved by the reel's SymbolOffset.
    /// </summary>
    private static FrameworkElement BuildReelWindow(ReelElement reel, IReadOnlyList<BitmapImage> symbols)
    {
        // Sizes are clamped to at least 1, and SymbolsInView too, so a zero value never causes a
        // division by zero.
        double w = Math.Max(1, reel.Width), h = Math.Max(1, reel.Height);
        double symbolHeight = h / Math.Max(1, reel.SymbolsInView);
        Stretch stretch = ToStretch(reel.SymbolFit);

        // The clip hides cells that hang over the window's top or bottom edge.
        var window = new Canvas { Width = w, Height = h, Clip = new RectangleGeometry { Rect = new Rect(0, 0, w, h) } };

        // With h 300 and SymbolsInView 3, symbolHeight is 100. An offset of 0 puts the middle cell
        // at top 100, and an offset of 0.5 moves it down to 150.
        double middleTop = (h - symbolHeight) / 2 + reel.SymbolOffset * symbolHeight;
        // These counts give enough cells to fill above and below the middle one. At middleTop 150,
        // before is ceil(1.5) = 2 and after is ceil(0.5) = 1, which gives tops -50, 50, 150 and
        // 250.
        int before = (int)Math.Ceiling(middleTop / symbolHeight);
        int after = (int)Math.Ceiling((h - middleTop - symbolHeight) / symbolHeight);
        for (int i = -before; i <= after; i++)
        {
            // The double modulo keeps negative i in range. With 5 symbols, i = -1 gives ((-1 % 5)
            // + 5) % 5 = 4, the last symbol.
            BitmapImage symbol = symbols[((i % symbols.Count) + symbols.Count) % symbols.Count];
            var cell = new Image { Source = symbol, Stretch = stretch, Width = w, Height = symbolHeight };
            Canvas.SetLeft(cell, 0);
            Canvas.SetTop(cell, middleTop + i * symbolHeight);
            window.Children.Add(cell);
        }

        // The window is returned at reel size, and the caller places it at the reel's offset.
        return window;
    }

    /// <summary>A bundle asset decoded as a bitmap, or null when it is missing or does not decode.</summary>
    private static BitmapImage? BundleBitmap(LayoutBundle bundle, string assetName) => BitmapFromBytes(bundle.Asset(assetName));
}
