/*
 * Builds main-window editor pieces: fallback gallery thumbnails, pill badges, accent hex parsing
 * and byte-to-bitmap decoding. It keeps element groups as id sets in _groups, which grouping
 * shortcuts, group-aware selection and the menu state all read; any group left with fewer than two
 * ids is pruned. During a drag, ApplyGuideSnap gathers edge and centre targets from other visible
 * elements and the overlay, tests the dragged box's edges and centre against them, draws at most
 * two pooled guide lines, and moves the element only when snapping is on. Image picker rows commit
 * a picked or cleared path through a callback and may then resize the element box to the image's
 * pixel size.
 */
using System.Globalization;
using Dorroren.Core;
using Dorroren.Layout;
using Dorroren.Layout.Gallery;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;
using Windows.System;
using Point = Windows.Foundation.Point;
using UiColor = Windows.UI.Color;

namespace Dorroren.WinUI;

public sealed partial class MainWindow : Window
{
    private const int OverlayFurnitureZIndex = 1000;
    private int _activeGuideCount;
    private bool _snapToGuides;

    // Plain three-reel face for machines without a list button: accent gradient
    // behind a dark frame holding three symbol cells (or blank cells).
    private static FrameworkElement BuildClassicThumbnail(string? accentHex, BitmapImage? symbol)
    {
        // An invalid or missing hex string falls back to GalleryFamilyDefault inside AccentColour,
        // so the gradient always has a colour.
        var accent = AccentColour(accentHex);
        var backdrop = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        backdrop.GradientStops.Add(new GradientStop { Color = accent, Offset = 0 });
        // The bottom stop is the accent pulled 80% toward near-black, so the face darkens toward
        // its lower edge.
        backdrop.GradientStops.Add(new GradientStop { Color = Mix(accent, Hex(11, 13, 18), 0.8), Offset = 1 });
        var root = new Grid { Background = backdrop };

        var frame = new Border
        {
            Background = new SolidColorBrush(Hex(5, 7, 11)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(6),
            Margin = new Thickness(14),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            BorderBrush = new SolidColorBrush(UiColor.FromArgb(51, 255, 255, 255)),
            BorderThickness = new Thickness(1),
        };
        // Three equal star columns share the frame width; every cell shows the same symbol bitmap,
        // or a blank dark cell when no symbol was decoded.
        var reels = new Grid();
        for (int column = 0; column < 3; column++)
            reels.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int column = 0; column < 3; column++)
        {
            FrameworkElement cell = symbol is null
                ? new Border
                {
                    Width = 38, Height = 50, Margin = new Thickness(3),
                    Background = new SolidColorBrush(Hex(18, 20, 26)),
                    CornerRadius = new CornerRadius(3),
                }
                : new Image
                {
                    Source = symbol, Stretch = Stretch.Uniform,
                    Width = 38, Height = 50, Margin = new Thickness(3),
                };
            Grid.SetColumn(cell, column);
            reels.Children.Add(cell);
        }
        frame.Child = reels;
        root.Children.Add(frame);
        return root;
    }

    private static void Place(Canvas canvas, FrameworkElement el, double x, double y, double w, double h)
    {
        // Sizes are clamped to at least 1, so a zero or negative width or height still gives a
        // 1-unit element instead of an invalid size.
        el.Width = Math.Max(1, w);
        el.Height = Math.Max(1, h);
        Canvas.SetLeft(el, x);
        Canvas.SetTop(el, y);
        canvas.Children.Add(el);
    }

    private void OpenGalleryMachine(GalleryMachine machine)
    {
        HideGallery();
        // The returned task is discarded, so this returns before validation and opening finish.
        _ = ValidateAndOpenBundleAsync(machine.BundlePath);
    }

    private static Border Badge(string text, UiColor back, UiColor ink) => new()
    {
        Background = new SolidColorBrush(UiColor.FromArgb(204, back.R, back.G, back.B)),
        CornerRadius = new CornerRadius(999),
        Padding = new Thickness(7, 1, 7, 2),
        Child = new TextBlock
        {
            Text = text,
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(ink),
        },
    };

    /// <summary>
    /// Any cabinet value not listed, including ones added later to the enum, is labelled "MACHINE".
    /// </summary>
    private static string CabinetLabel(Cabinet cabinet) => cabinet switch
    {
        Cabinet.Casino => "CASINO",
        Cabinet.Deluxe => "DELUXE",
        Cabinet.FlatTop => "FLAT TOP",
        _ => "MACHINE",
    };

    private static UiColor AccentColour(string? hex)
    {
        // Only the exact "#RRGGBB" form is accepted; for example "#1A2B3C" gives r=26, g=43, b=60,
        // while "#FFF", "#AARRGGBB" or a non-hex digit all return the default.
        if (hex is { Length: 7 } && hex[0] == '#'
            && byte.TryParse(hex.AsSpan(1, 2), NumberStyles.HexNumber, null, out var r)
            && byte.TryParse(hex.AsSpan(3, 2), NumberStyles.HexNumber, null, out var g)
            && byte.TryParse(hex.AsSpan(5, 2), NumberStyles.HexNumber, null, out var b))
            return Hex(r, g, b);
        return GalleryFamilyDefault;
    }

    private static UiColor Hex(byte r, byte g, byte b) => UiColor.FromArgb(255, r, g, b);

    /// <summary>
    /// Linear blend per channel, with t=0 giving a and t=1 giving b; the cast truncates, so R 200
    /// toward 11 at t=0.8 gives 200 - 151.2 = 48.8, stored as 48. Alpha is always 255.
    /// </summary>
    private static UiColor Mix(UiColor a, UiColor b, double t) => UiColor.FromArgb(255,
        (byte)(a.R + (b.R - a.R) * t),
        (byte)(a.G + (b.G - a.G) * t),
        (byte)(a.B + (b.B - a.B) * t));

    private static BitmapImage? BitmapFromBytes(byte[]? bytes)
    {
        // Null or empty input returns null before any stream is created.
        if (bytes is null || bytes.Length == 0)
            return null;
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            // The wrapper stream buffers writes, so Flush is needed before the bytes reach the
            // in-memory stream, and Seek(0) rewinds past the written data so the decoder reads
            // from the start.
            using var writer = stream.AsStreamForWrite();
            writer.Write(bytes, 0, bytes.Length);
            writer.Flush();
            stream.Seek(0);
            var bitmap = new BitmapImage();
            bitmap.SetSource(stream);
            return bitmap;
        }
        catch
        {
            // Any failure while writing or decoding returns null, the same result as having no
            // bytes.
            return null;
        }
    }

    // Ctrl+G groups (or toggles George outside edit mode); Ctrl+Shift+G ungroups.
    private void RegisterGroupingAccelerators()
    {
        // Ctrl+G gets its own handler instead of AddKey because its action depends on edit mode.
        var groupKey = new KeyboardAccelerator { Key = VirtualKey.G, Modifiers = VirtualKeyModifiers.Control };
        groupKey.Invoked += OnGroupOrGeorgeAccelerator;
        RootGrid.KeyboardAccelerators.Add(groupKey);
        AddKey(VirtualKey.G, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, UngroupSelected);
    }

    private void OnGroupOrGeorgeAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        // Marked handled first, so the key stops here even when nothing is done.
        args.Handled = true;
        if (_editMode)
        {
            // In edit mode, grouping is skipped while a text input has focus.
            if (IsTextInputFocused()) return;
            GroupSelected();
        }
        else
            SetGeorge(!MenuGeorge.IsChecked);
    }

    // MARK: - Groups

    private HashSet<string>? GroupContaining(string id) => _groups.FirstOrDefault(g => g.Contains(id));

    private void GroupSelected()
    {
        // A group needs at least two elements; fewer only updates the status text.
        if (_selected.Count < 2) { StatusText.Text = "Select two or more elements to group"; return; }
        var ids = _selected.Select(vm => vm.Id).ToHashSet();
        // Selected ids are first removed from every existing group so each id belongs to one
        // group; for example groups {a,b,c} and a selection {c,d} leave {a,b} and add {c,d}, while
        // a group reduced to one id is then pruned.
        foreach (var group in _groups) group.ExceptWith(ids);
        PruneSmallGroups();
        _groups.Add(ids);
        StatusText.Text = $"Grouped {ids.Count} elements";
        UpdateGroupingMenuState();
    }

    private void UngroupSelected()
    {
        var ids = _selected.Select(vm => vm.Id).ToHashSet();
        // Every group that shares any selected id is dissolved whole, even if only one member is
        // selected; when none matched, the status and menu are left unchanged.
        if (_groups.RemoveAll(g => g.Overlaps(ids)) == 0) return;
        StatusText.Text = "Ungrouped";
        UpdateGroupingMenuState();
    }

    private void SelectWithGroup(EditorElement vm, bool toggle)
    {
        var group = GroupContaining(vm.Id);
        // An ungrouped element follows plain selection: toggle when additive, otherwise select
        // only it.
        if (group is null)
        {
            if (toggle) ToggleSelect(vm);
            else SelectOnly(vm);
            return;
        }

        // Only unlocked, visible members are selected; if every member is locked or hidden, the
        // click changes nothing.
        var members = _editorElements.Where(e => group.Contains(e.Id) && !e.IsLocked && e.IsVisible).ToList();
        if (members.Count == 0) return;
        if (!toggle)
        {
            _selected.Clear();
            _selected.AddRange(members);
            OnSelectionChanged();
            return;
        }
        else if (members.Any(_selected.Contains))
        {
            foreach (var member in members) _selected.Remove(member);
        }
        else
        {
            foreach (var member in members)
                if (!_selected.Contains(member)) _selected.Add(member);
        }

        OnSelectionChanged();
    }

    private void RemoveFromGroups(string id)
    {
        // The touched flag limits pruning to cases where the id actually left a group.
        bool touched = false;
        foreach (var group in _groups) touched |= group.Remove(id);
        if (touched) PruneSmallGroups();
    }

    private void ClearGroups() => _groups.Clear();

    /// <summary>
    /// A group shrunk below two members no longer groups anything, so it is dropped.
    /// </summary>
    private void PruneSmallGroups() => _groups.RemoveAll(g => g.Count < 2);

    private void UpdateGroupingMenuState()
    {
        // Both menu items are disabled outside edit mode, whatever the selection.
        var canGroup = _editMode && _selected.Count >= 2;
        var canUngroup = _editMode && _selected.Any(vm => GroupContaining(vm.Id) is not null);
        MenuGroup.IsEnabled = canGroup;
        MenuUngroup.IsEnabled = canUngroup;
    }

    // MARK: - Snap to guides

    private (double X, double Y) ApplyGuideSnap(EditorElement vm, double proposedX, double proposedY)
    {
        // Snapping applies only to a single selected element; with a multi-selection the proposed
        // position is returned and the guides are not redrawn.
        if (_selected.Count != 1) return (proposedX, proposedY);
        double width = vm.Width;
        double height = vm.Height;

        var targetXs = new List<double>();
        var targetYs = new List<double>();
        CollectTargets(vm, targetXs, targetYs);

        // The threshold is in the same units as element X, Y, Width and Height.
        const double threshold = 6.0;

        double snappedX = proposedX;
        // The best distance starts at the threshold and is passed by ref with the snapped value
        // and guide position, so each target is compared against the best found so far.
        double bestX = threshold;
        double? verticalX = null;
        foreach (var target in targetXs)
        {
            // Three probes per target (left edge, centre, right edge); the last argument is that
            // probe's offset from the element's left edge.
            ConsiderSnapTarget(target, proposedX, ref bestX, ref snappedX, ref verticalX, 0);
            ConsiderSnapTarget(target, proposedX + width / 2, ref bestX, ref snappedX, ref verticalX, width / 2);
            ConsiderSnapTarget(target, proposedX + width, ref bestX, ref snappedX, ref verticalX, width);
        }

        double snappedY = proposedY;
        double bestY = threshold;
        double? horizontalY = null;
        foreach (var target in targetYs)
        {
            ConsiderSnapTarget(target, proposedY, ref bestY, ref snappedY, ref horizontalY, 0);
            ConsiderSnapTarget(target, proposedY + height / 2, ref bestY, ref snappedY, ref horizontalY, height / 2);
            ConsiderSnapTarget(target, proposedY + height, ref bestY, ref snappedY, ref horizontalY, height);
        }

        // Guides are drawn even when snapping is off, so alignment still shows while the element
        // moves freely.
        DrawGuides(verticalX, horizontalY);
        if (!_snapToGuides)
            return (proposedX, proposedY);
        return (snappedX, snappedY);
    }

    /// <summary>
    /// The dragged element is skipped by reference and hidden elements are skipped; locked elements
    /// still provide targets.
    /// </summary>
    private void CollectTargets(EditorElement dragged, List<double> xs, List<double> ys)
    {
        foreach (var other in _editorElements)
        {
            if (ReferenceEquals(other, dragged)) continue;
            if (!other.IsVisible) continue;
            xs.Add(other.X);
            xs.Add(other.X + other.Width / 2);
            xs.Add(other.X + other.Width);
            ys.Add(other.Y);
            ys.Add(other.Y + other.Height / 2);
            ys.Add(other.Y + other.Height);
        }
        // Overlay edges and centre are added only for a positive size; an unset Width is NaN,
        // which also fails the > 0 check.
        double cw = EditOverlay.Width;
        double ch = EditOverlay.Height;
        if (cw > 0)
        {
            xs.Add(0);
            xs.Add(cw / 2);
            xs.Add(cw);
        }
        if (ch > 0)
        {
            ys.Add(0);
            ys.Add(ch / 2);
            ys.Add(ch);
        }
    }

    private void DrawGuides(double? verticalX, double? horizontalY)
    {
        // At most two lines are needed: one vertical and one horizontal.
        int used = 0;
        if (verticalX.HasValue) used++;
        if (horizontalY.HasValue) used++;
        EnsureGuideLines(used);

        // Lines shown by the previous call but not needed now are collapsed; for example two
        // active before and one now hides index 1.
        for (int index = used; index < _activeGuideCount; index++)
            _guideLines[index].Visibility = Visibility.Collapsed;
        _activeGuideCount = used;

        int next = 0;
        double totalWidth = EditOverlay.Width;
        double totalHeight = EditOverlay.Height;
        if (verticalX is double x)
        {
            // The vertical guide takes slot 0, and the horizontal guide takes the next free slot,
            // which is slot 0 when there is no vertical guide.
            var line = _guideLines[next++];
            line.X1 = x;
            line.X2 = x;
            line.Y1 = 0;
            line.Y2 = totalHeight;
            line.Visibility = Visibility.Visible;
        }
        if (horizontalY is double y)
        {
            var line = _guideLines[next];
            line.X1 = 0;
            line.X2 = totalWidth;
            line.Y1 = y;
            line.Y2 = y;
            line.Visibility = Visibility.Visible;
        }
    }

    private void EnsureGuideLines(int count)
    {
        // The pool only grows; new lines start collapsed, sit at OverlayFurnitureZIndex, and are
        // not hit-testable, so they never take pointer input.
        while (_guideLines.Count < count)
        {
            var line = new Microsoft.UI.Xaml.Shapes.Line
            {
                Stroke = GuideBrush,
                StrokeThickness = EditorChromeScale,
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed,
            };
            Canvas.SetZIndex(line, OverlayFurnitureZIndex);
            EditOverlay.Children.Add(line);
            _guideLines.Add(line);
        }
    }

    private void ClearGuides()
    {
        foreach (var line in _guideLines)
            line.Visibility = Visibility.Collapsed;
        _activeGuideCount = 0;
    }

    private void ResetGuideLines()
    {
        // Only the pool list and count are cleared; the overlay's children are not touched, and
        // the next DrawGuides creates new lines.
        _guideLines.Clear();
        _activeGuideCount = 0;
    }

    private void OnGuideSnapToggled(object sender, RoutedEventArgs e)
    {
        if (sender is not AppBarToggleButton toggle) return;
        // A null IsChecked counts as off; the choice is saved to settings immediately.
        _snapToGuides = toggle.IsChecked == true;
        _settings.SnapToGuides = _snapToGuides;
        SaveSettings();
    }

    // MARK: - Per-element image pickers

    private void AddBackgroundImageRows(EditorElement vm, BackgroundElement bg)
    {
        // Background rows have no extract button and never resize the box.
        AddImagePickerRow(vm, "Image", bg.Image, allowClear: true,
            commit: path => CommitIf<BackgroundElement>(vm, b => b with { Image = path }));
        AddImagePickerRow(vm, "Lit twin (extract source)", bg.LitImage, allowClear: true,
            commit: path =>
            {
                // A replaced or cleared lit twin leaves the bundle once nothing else uses it.
                string? oldLit = (vm.Source as BackgroundElement)?.LitImage;
                CommitIf<BackgroundElement>(vm, b => b with { LitImage = path });
                if (oldLit is not null && oldLit != path) PruneAssetIfUnreferenced(oldLit);
            });
    }

    private void AddStaticImageRows(EditorElement vm, StaticImageElement img)
    {
        AddImagePickerRow(vm, "Image", img.Image, allowClear: true, commit: path =>
        {
            CommitIf<StaticImageElement>(vm, s => s with { Image = path });
            // Runs after the commit; a Clear passes null, which SnapStaticImageBoxToAspect
            // ignores.
            SnapStaticImageBoxToAspect(vm, path);
        });
    }

    private void SnapStaticImageBoxToAspect(EditorElement vm, string? path)
    {
        // Only Fit and Fill boxes are resized.
        if (path is null || vm.Source is not StaticImageElement si ||
            si.Fit is not (ImageFit.Fit or ImageFit.Fill))
            return;
        // An unknown or non-positive pixel size, or a box with no positive size, leaves the box
        // unchanged.
        if (_document.PixelSize(path) is not (int px, int py) || px <= 0 || py <= 0 ||
            vm.Width <= 0 || vm.Height <= 0)
            return;
        // Width is kept and height follows the image aspect: a 300-wide box with a 600x200 image
        // gets height 300*200/600 = 100.
        var fitted = vm.Width * py / px;
        // Differences within 1.5% of the height (at least 1 unit) are ignored; for a height of 100
        // that is 1.5 units.
        if (Math.Abs(fitted - vm.Height) <= Math.Max(1.0, vm.Height) * 0.015) return;
        // Geometry is captured before the height changes and passed to PushGeometryChange.
        var before = new[] { (vm, Capture(vm)) };
        vm.Height = fitted;
        PushGeometryChange(before);
        StatusText.Text = "Box height snapped to the image's aspect so the whole box paints.";
    }

    // ButtonElement's two sprite pickers; each snaps the box to the picked image.
    private void AddButtonImageRows(EditorElement vm, ButtonElement b)
    {
        AddImagePickerRow(vm, "On image", b.OnImage, allowClear: true,
            path =>
            {
                CommitIf<ButtonElement>(vm, s => s with { OnImage = path });
                SnapSpriteBoxToImage(vm, path);
            },
            (src, path) => src is ButtonElement sb ? sb with { OnImage = path } : src);
        AddImagePickerRow(vm, "Off image", b.OffImage, allowClear: true,
            path =>
            {
                CommitIf<ButtonElement>(vm, s => s with { OffImage = path });
                SnapSpriteBoxToImage(vm, path);
            },
            (src, path) => src is ButtonElement sb ? sb with { OffImage = path } : src);
    }

    // Lamp off/on image pickers; each snaps the box to the picked image.
    private void AddLampImageRows(EditorElement vm, LampElement l)
    {
        AddImagePickerRow(vm, "On image", l.OnImage, allowClear: true,
            path =>
            {
                CommitIf<LampElement>(vm, s => s with { OnImage = path });
                SnapSpriteBoxToImage(vm, path);
            },
            (src, path) => src is LampElement sl ? sl with { OnImage = path } : src);
        AddImagePickerRow(vm, "Off image", l.OffImage, allowClear: true,
            path =>
            {
                CommitIf<LampElement>(vm, s => s with { OffImage = path });
                SnapSpriteBoxToImage(vm, path);
            },
            (src, path) => src is LampElement sl ? sl with { OffImage = path } : src);
    }

    private void SnapSpriteBoxToImage(EditorElement vm, string? path)
    {
        if (path is null || _document.PixelSize(path) is not (int px, int py) ||
            px <= 0 || py <= 0)
            return;
        double scaleX = 1, scaleY = 1;
        // Without a live photo frame, image pixels map 1:1 to layout units.
        if (TryGetLivePhotoFrame(out var frame))
        {
            scaleX = frame.ScaleX;
            scaleY = frame.ScaleY;
        }
        // For example, a 40x20 px image at scale 0.5 gives a 20x10 box.
        double fitted_w = px * scaleX, fitted_h = py * scaleY;
        // The box is left alone only when both dimensions are within 1.5% of the fitted size.
        if (Math.Abs(fitted_w - vm.Width) <= Math.Max(1.0, vm.Width) * 0.015
            && Math.Abs(fitted_h - vm.Height) <= Math.Max(1.0, vm.Height) * 0.015)
            return;
        var before = new[] { (vm, Capture(vm)) };
        // Offsets keep the box centre fixed: a 100-wide box fitted to 20 moves X right by 40.
        vm.X += (vm.Width - fitted_w) / 2;
        vm.Y += (vm.Height - fitted_h) / 2;
        vm.Width = fitted_w;
        vm.Height = fitted_h;
        PushGeometryChange(before);
        StatusText.Text = "Box snapped to the image's natural size, so it matches the background "
            + "it was cut from.";
    }

    // Shared row: caption + read-only name field + Browse... + (optional) Clear.
    private void AddImagePickerRow(
        EditorElement vm, string header, string? currentPath, bool allowClear,
        Action<string?> commit,
        Func<LayoutElement, string?, LayoutElement>? extractApply = null)
    {
        // Only the file name is shown, not the full path.
        var value = currentPath is null ? "(none)" : Path.GetFileName(currentPath);
        var nameLabel = new TextBlock
        {
            Text = value,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = 11,
            Opacity = 0.7,
        };
        var browse = new Button { Content = "Browse...", Padding = new Thickness(8, 4, 8, 4), MinWidth = 0 };
        // The label is passed along with the commit callback, and the returned task is not
        // awaited.
        browse.Click += (_, _) => BrowseForImageAsync(nameLabel, commit);
        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        stack.Children.Add(browse);
        // The extract button appears only when an extract delegate is supplied, as for button and
        // lamp rows.
        if (extractApply is not null)
            stack.Children.Add(BuildExtractButton(vm, extractApply));
        stack.Children.Add(nameLabel);
        if (allowClear)
        {
            var clear = new Button { Content = "Clear", Padding = new Thickness(8, 4, 8, 4), MinWidth = 0 };
            clear.Click += (_, _) =>
            {
                // Clicks are ignored while the property panel is suppressed.
                if (_suppressPropertyPanel) return;
                // The label is reset before the commit, so it reads "(none)" even if the commit
                // callback does nothing.
                nameLabel.Text = "(none)";
                commit(null);
            };
            stack.Children.Add(clear);
        }
        AddRow(header, stack);
    }

    /// <summary>One snap probe (an edge or the centre, offset from the element's near edge); body in MainWindow.CanvasShared.</summary>
    private static void ConsiderSnapTarget(double target, double probe, ref double best, ref double snapped, ref double? guide, double offset) =>
        TrySnap(target, probe, ref best, ref snapped, ref guide, offset);
}
