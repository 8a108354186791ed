/*
 * Builds and runs the editing layer of the cabinet canvas. Each layout element gets an editor
 * model and a transparent adorner rectangle on the overlay, and both are keyed by the element's id
 * alongside its rendered control. Pointer presses on adorners select and drag elements, and
 * presses on the bare overlay draw a marquee. Keyboard accelerators nudge and delete the
 * selection. Every geometry change flows back through OnEditorElementChanged, which moves the
 * control and the adorner together, and every change of selection funnels into OnSelectionChanged,
 * which rebuilds the adorner strokes, the layers list, the property panel and the handles.
 */
using Dorroren.Core.Extensions;
using Dorroren.Layout;
using Dorroren.WinUI.Rendering;
using Dorroren.WinUI.Rendering.Drawing;
using Windows.Storage;
using Dorroren.WinUI.Services;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dorroren.WinUI.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Windows.System.Power;
using Dorroren.Core.Interop;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using WinRT.Interop;

namespace Dorroren.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>Opacity of a hidden-in-play element while the designer shows it.</summary>
    private const double HiddenInPlayOpacity = 0.4;
    private bool _gridSnap;
    private bool _dragging;
    private bool _dragMoved;
    private Windows.Foundation.Point _dragLast;
    private List<(EditorElement element, Geom geom)>? _dragBefore;
    private Rectangle? _marquee;
    private bool _marqueeActive;
    private Windows.Foundation.Point _marqueeStart;
    private TextBox? _nameBox;

    // Registers the pending view updaters under the new element's id.
    // Each element also gets a transparent, hit-testable adorner sized to the
    // item.
    private EditorElement RegisterEditable(LayoutElement element, FrameworkElement control)
    {
        // The pending updaters and reel view are set by the caller just before this call and are
        // consumed here, so the caller must build the control and register it in that order.
        EditorElement vm = new(element);
        _editorElements.Add(vm);
        _controlById[vm.Id] = control;
        if (_pendingUpdaters is not null)
            _updatersById[vm.Id] = _pendingUpdaters;

        // Register the reel view, if any.
        if (_pendingReelView is not null && element is ReelElement re)
            _reelViewById[vm.Id] = (_pendingReelView, re.ReelIndex);

        // Clearing both slots keeps the next registered element from inheriting this element's
        // updaters or reel view.
        _pendingUpdaters = null;
        _pendingReelView = null;

        Rectangle adorner = new()
        {
            Width = vm.Width,
            Height = vm.Height,
            Fill = Transparent,
            Stroke = Transparent,
            StrokeThickness = AdornerStrokeThickness * EditorChromeScale,
            Tag = vm.Id
        };
        Canvas.SetLeft(adorner, vm.X);
        Canvas.SetTop(adorner, vm.Y);
        // The z-index is the element's position in the list, so the first element sits lowest and
        // later elements stack above it.
        Canvas.SetZIndex(adorner, _editorElements.Count - 1);
        adorner.PointerPressed += OnAdornerPressed;
        adorner.PointerMoved += OnAdornerMoved;
        adorner.PointerReleased += OnAdornerReleased;
        // Losing capture ends a drag the same way a release does, so a drag cannot stay stuck on.
        adorner.PointerCaptureLost += OnAdornerReleased;
        adorner.RightTapped += OnAdornerRightTapped;
        EditOverlay.Children.Add(adorner);
        _adornerById[vm.Id] = adorner;
        // From here on, every change to the model's geometry, visibility or lock state reaches the
        // canvas through OnEditorElementChanged.
        vm.PropertyChanged += OnEditorElementChanged;

        return vm;
    }

    private void InitialiseEditTools()
    {
        EditOverlay.PointerPressed += OnOverlayPressed;
        EditOverlay.PointerMoved += OnOverlayMoved;
        EditOverlay.PointerReleased += OnOverlayReleased;
        EditOverlay.PointerCaptureLost += OnOverlayReleased;

        // The layers list shows the same collection the editor uses, so adding or removing an
        // element updates it directly.
        LayersList.ItemsSource = _editorElements;
        LayersList.SelectionChanged += OnLayersSelectionChanged;

        CreateHandles();
        CreatePlayGrip();
        PopulateToolbox();
        InitialiseToolboxDrag();
        RegisterEditAccelerators();
        RegisterUndoAccelerators();
        RegisterClipboardAccelerators();
        RegisterFileAccelerators();
        RegisterGroupingAccelerators();

        // The panel is built once at start so it shows the empty-selection caption before anything
        // is clicked.
        UpdatePropertyPanel();
    }

    #region Selection

    /// <summary>
    /// The most recently added element is the primary one, which drives the layers list, the
    /// property panel and the single-element handles.
    /// </summary>
    private EditorElement? Primary => _selected.Count > 0 ? _selected[^1] : null;

    private void SelectOnly(EditorElement vm)
    {
        // A locked element clears the selection but is never added, so clicking one leaves nothing
        // selected.
        _selected.Clear();
        if (!vm.IsLocked)
            _selected.Add(vm);
        OnSelectionChanged();
    }

    private void ToggleSelect(EditorElement vm)
    {
        if (vm.IsLocked)
            return;
        // Remove returns false when the element was not selected, and the element is then added
        // instead, so one call toggles it.
        if (!_selected.Remove(vm))
            _selected.Add(vm);
        OnSelectionChanged();
    }

    private void ClearSelection()
    {
        // Returning early when nothing is selected avoids a full rebuild of the panel and handles
        // for a no-op.
        if (_selected.Count == 0)
            return;
        _selected.Clear();
        OnSelectionChanged();
    }

    private void OnSelectionChanged()
    {
        foreach (EditorElement element in _editorElements)
        {
            if (_adornerById.TryGetValue(element.Id, out Rectangle? adorner))
                adorner.Stroke = _selected.Contains(element) ? _adornerSelected : Transparent;
        }

        SyncLayersSelection();
        UpdatePropertyPanel();
        UpdateHandles();
        RefreshClipboardMenuState();
        UpdateGroupingMenuState();
        if (_learnModeActive)
            UpdateLearnPanel();
    }

    private void SyncLayersSelection()
    {
        if (LayersList is null)
            return;
        // Unhooking the handler stops the programmatic change from coming back as a user pick,
        // which would call SelectOnly and collapse a multi-selection down to the primary element.
        LayersList.SelectionChanged -= OnLayersSelectionChanged;
        LayersList.SelectedItem = Primary;
        LayersList.SelectionChanged += OnLayersSelectionChanged;
    }

    private void OnLayersSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Picking a row replaces the whole selection, and a cleared row clears it.
        if (LayersList.SelectedItem is EditorElement vm)
            SelectOnly(vm);
        else
            ClearSelection();
    }

    #endregion

    #region Adorners

    private void OnAdornerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (!_editMode || sender is not Rectangle adorner || adorner.Tag is not string id)
            return;

        // In extract mode every press on an adorner starts a marquee.
        if (_extractModeActive)
        {
            // The marquee is started from the adorner's press but is then tracked by the overlay's
            // move and release handlers, because BeginMarquee captures the pointer on the overlay.
            BeginMarquee(e);
            e.Handled = true;
            return;
        }

        // Touch and pen presses go through undistinguished; only a mouse press is
        // gated behind the left button so a right-click reaches OnAdornerRightTapped
        // instead of starting a drag.
        PointerPoint pointer = e.GetCurrentPoint(EditOverlay);
        if (e.Pointer.PointerDeviceType == PointerDeviceType.Mouse
            && !pointer.Properties.IsLeftButtonPressed)
        {
            return;
        }

        // The id comes from the adorner's Tag, which RegisterEditable sets to the model's id.
        if (!TryGetVm(id, out EditorElement? vm))
            return;

        bool toggle = (e.KeyModifiers & VirtualKeyModifiers.Shift) != 0;

        // An unmodified press on a background or glass overlay adorner pans the
        // view when the view accepts it; a modified press still edits the
        // background.
        bool coverByBackground = vm.Source is BackgroundElement or GlassOverlayElement;
        if (!toggle && coverByBackground && ActiveView.TryBeginEditorPan(e))
        {
            e.Handled = true;
            return;
        }

        if (vm.IsLocked)
        {
            // A press on a locked element starts a marquee instead of a drag.
            BeginMarquee(e);
            e.Handled = true;
            return;
        }

        // A Shift press on a background element follows a different rule only while the view is
        // zoomed past 1.0; at normal zoom it toggles like any other element.
        if (toggle && coverByBackground && ActiveView.UserZoom > 1.0)
        {
            // While zoomed in, a modified press on the background adds it to the
            // selection when it is not in one already, but never toggles it off.
            if (!_selected.Contains(vm))
                SelectWithGroup(vm, toggle: false);
        }
        else if (toggle)
        {
            SelectWithGroup(vm, toggle: true);
        }
        else if (!_selected.Contains(vm))
        {
            SelectWithGroup(vm, toggle: false);
        }

        // The geometry of every selected element is captured before any move so that the whole
        // drag becomes one undo step on release.
        _dragging = true;
        _dragMoved = false;
        _dragLast = pointer.Position;
        _dragBefore = _selected.Select(s => (element: s, geom: Capture(s))).ToList();
        ClearGuides();
        // Capturing the pointer keeps move and release events coming to this adorner even when the
        // pointer leaves its bounds.
        adorner.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void OnAdornerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_dragging)
            return;

        // Movement is a delta from the last pointer position; for example, a last point of (100,
        // 50) and a new point of (104, 48) give dx = 4 and dy = -2.
        Point point = e.GetCurrentPoint(EditOverlay).Position;
        double dx = point.X - _dragLast.X;
        double dy = point.Y - _dragLast.Y;
        if (dx == 0 && dy == 0)
            return;
        // A single dragged element may snap to guides; a multi-selection moves
        // by the raw pointer delta.
        if (_selected.Count == 1)
        {
            // Only the one element passes through ApplyGuideSnap, and the position it returns
            // replaces the raw one.
            EditorElement target = _selected[0];
            (double x, double y) = ApplyGuideSnap(target, target.X + dx, target.Y + dy);
            target.X = x;
            target.Y = y;
        }
        else
        {
            foreach (EditorElement selected in _selected)
            {
                selected.X += dx;
                selected.Y += dy;
            }
        }
        // The raw pointer point is stored, not the snapped element position, so the next delta is
        // measured between pointer positions.
        _dragLast = point;
        _dragMoved = true;
        e.Handled = true;
    }

    private void OnAdornerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_dragging)
            return;
        // The flag is cleared first because releasing capture can raise PointerCaptureLost, which
        // calls this handler again and must then return at the guard.
        _dragging = false;
        if (sender is Rectangle adorner)
            adorner.ReleasePointerCapture(e.Pointer);

        ClearGuides();
        // Grid snapping runs once, on release, to multiples of 8; for example, X = 13 becomes 16.
        if (_dragMoved && _gridSnap)
        {
            foreach (EditorElement selected in _selected)
            {
                selected.X = Snap(selected.X);
                selected.Y = Snap(selected.Y);
            }
        }

        // A press and release with no movement pushes no undo step.
        if (_dragMoved && _dragBefore is not null)
            PushGeometryChange(_dragBefore);

        _dragBefore = null;
        e.Handled = true;
    }

    #endregion

    #region Marquee

    private void OnOverlayPressed(object sender, PointerRoutedEventArgs e)
    {
        // Only a press on the overlay itself starts a marquee here; presses on adorners and other
        // children are handled elsewhere or ignored.
        if (!_editMode || e.OriginalSource != EditOverlay)
            return;

        BeginMarquee(e);
        e.Handled = true;
    }

    private void BeginMarquee(PointerRoutedEventArgs e)
    {
        _marqueeActive = true;
        _marqueeStart = e.GetCurrentPoint(EditOverlay).Position;

        // Each marquee is a new rectangle, and release removes it from the overlay.
        _marquee = new Rectangle
        {
            Stroke = _adornerSelected,
            StrokeThickness = EditorChromeScale,
            StrokeDashArray = new DoubleCollection { 3, 3 },
            Fill = new SolidColorBrush(Color.FromArgb(0x22, 0xF0, 0xB4, 0x29))
        };
        Canvas.SetLeft(_marquee, _marqueeStart.X);
        Canvas.SetTop(_marquee, _marqueeStart.Y);
        // The marquee sits at the overlay furniture z-index so it draws above the adorners.
        Canvas.SetZIndex(_marquee, OverlayFurnitureZIndex);
        EditOverlay.Children.Add(_marquee);

        EditOverlay.CapturePointer(e.Pointer);
    }

    private void OnOverlayMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_marqueeActive || _marquee is null)
            return;

        Point current = e.GetCurrentPoint(EditOverlay).Position;
        // The rectangle is rebuilt from the start point and the current point in whatever
        // direction the pointer went; for example, a start of (50, 80) and a current point of (20,
        // 100) give left 20, top 80, width 30 and height 20.
        double x = Math.Min(current.X, _marqueeStart.X);
        double y = Math.Min(current.Y, _marqueeStart.Y);
        Canvas.SetLeft(_marquee, x);
        Canvas.SetTop(_marquee, y);
        _marquee.Width = Math.Abs(current.X - _marqueeStart.X);
        _marquee.Height = Math.Abs(current.Y - _marqueeStart.Y);
    }

    private void OnOverlayReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_marqueeActive)
            return;
        _marqueeActive = false;
        EditOverlay.ReleasePointerCapture(e.Pointer);

        // With no marquee the rectangle is the default, zero by zero, so the release falls into
        // the click case below.
        Rect rect = _marquee is not null
            ? new Rect(
                Canvas.GetLeft(_marquee), Canvas.GetTop(_marquee),
                double.IsNaN(_marquee.Width) ? 0 : _marquee.Width,
                double.IsNaN(_marquee.Height) ? 0 : _marquee.Height)
            : default;

        if (_marquee is not null)
        {
            EditOverlay.Children.Remove(_marquee);
            _marquee = null;
        }

        // A plain click lands here too - it is just a marquee too small to
        // bother about.
        if (rect.Width < 3 && rect.Height < 3)
        {
            // In extract mode a click leaves the selection alone.
            if (!_extractModeActive)
                ClearSelection();
            return;
        }

        if (_extractModeActive)
        {
            ExtractOnMarqueeReleaseAsync(rect);
            return;
        }

        // Select every unlocked element the marquee touches.
        _selected.Clear();
        foreach (EditorElement element in _editorElements)
        {
            if (element.IsLocked)
                continue;
            Rect bounds = new(element.X, element.Y, element.Width, element.Height);
            if (Intersects(rect, bounds))
                _selected.Add(element);
        }
        OnSelectionChanged();
    }

    /// <summary>
    /// The comparisons are strict, so rectangles that only share an edge do not intersect; a
    /// marquee whose right edge is at 100 misses an element whose left edge is at 100.
    /// </summary>
    private static bool Intersects(Rect a, Rect b) =>
        a.Left < b.Right && a.Right > b.Left && a.Top < b.Bottom && a.Bottom > b.Top;

    #endregion

    #region Element edits

    private void OnEditorElementChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not EditorElement vm)
            return;

        switch (e.PropertyName)
        {
            case nameof(EditorElement.Width):
            case nameof(EditorElement.Height):
            case nameof(EditorElement.X):
            case nameof(EditorElement.Y):
                // The control and the adorner are moved together so the hit area always matches
                // what is drawn.
                RepositionElement(vm);
                if (_reelViewById.TryGetValue(vm.Id, out (ReelView View, int Reel) reelView))
                    reelView.View.Resize(vm.Width, vm.Height);
                MarkDirty();
                // Handles belong only to a single selection, so changes to other elements or
                // within a group selection leave them alone.
                if (ReferenceEquals(vm, Primary) && _selected.Count == 1)
                    UpdateHandles();
                // While the panel is being rebuilt this refresh is skipped, because its boxes are
                // still being created.
                if (!_suppressPropertyPanel && ReferenceEquals(vm, Primary))
                    RefreshPropertyValues();
                break;
            case nameof(EditorElement.Name):
                MarkDirty();
                break;
            case nameof(EditorElement.IsVisible):
                Visibility visibility = vm.IsVisible ? Visibility.Visible : Visibility.Collapsed;
                if (_controlById.TryGetValue(vm.Id, out FrameworkElement? control))
                    control.Visibility = visibility;
                if (_adornerById.TryGetValue(vm.Id, out Rectangle? adorner))
                {
                    // A hidden element's adorner stops taking hits, so clicks fall through to
                    // whatever lies beneath it.
                    adorner.IsHitTestVisible = vm.IsVisible;
                    if (!vm.IsVisible && !_selected.Contains(vm))
                        adorner.Stroke = Transparent;
                }
                break;
            case nameof(EditorElement.IsLocked):
                // Locking an element drops it from the selection and refreshes everything that
                // depends on the selection; an unselected element only marks the document dirty.
                if (vm.IsLocked && _selected.Remove(vm))
                    OnSelectionChanged();
                MarkDirty();
                break;
            case nameof(EditorElement.HideInViewMode):
                if (_controlById.TryGetValue(vm.Id, out FrameworkElement? hostControl))
                {
                    if (vm.HideInViewMode)
                    {
                        hostControl.Opacity = HiddenInPlayOpacity;
                    }
                    else
                    {
                        hostControl.Opacity = 1;
                        // Clearing the flag restores visibility from IsVisible, so an element that
                        // is also hidden stays collapsed.
                        hostControl.Visibility = vm.IsVisible ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
                MarkDirty();
                break;
        }
    }

    private void RepositionElement(EditorElement vm)
    {
        if (_controlById.TryGetValue(vm.Id, out FrameworkElement? control))
        {
            Canvas.SetLeft(control, vm.X);
            Canvas.SetTop(control, vm.Y);
            control.Width = vm.Width;
            control.Height = vm.Height;
            // Cabinet effects are moved with the control so they stay aligned with it.
            _cabinetEffects.RepositionForRoot(control, vm.X, vm.Y, vm.Width, vm.Height);
            if (vm.Source is StatsPanelElement panel && panel.Kind == StatsPanelKind.Play)
                control.MaxHeight = Math.Max(PlayPanelMinSize, CabinetCanvas.Height - vm.Y);
        }
        if (_adornerById.TryGetValue(vm.Id, out Rectangle? adorner))
        {
            Canvas.SetLeft(adorner, vm.X);
            Canvas.SetTop(adorner, vm.Y);
            adorner.Width = vm.Width;
            adorner.Height = vm.Height;
        }
    }

    #endregion

    #region Nudging, alignment, delete

    private void RegisterEditAccelerators()
    {
        // Arrows move the selection 1 unit and Shift with an arrow moves it 10; each press is its
        // own undo step.
        AddKey(VirtualKey.Left, default, () => Nudge(-1, 0));
        AddKey(VirtualKey.Right, default, () => Nudge(1, 0));
        AddKey(VirtualKey.Up, default, () => Nudge(0, -1));
        AddKey(VirtualKey.Down, default, () => Nudge(0, 1));
        AddKey(VirtualKey.Left, VirtualKeyModifiers.Shift, () => Nudge(-10, 0));
        AddKey(VirtualKey.Right, VirtualKeyModifiers.Shift, () => Nudge(10, 0));
        AddKey(VirtualKey.Up, VirtualKeyModifiers.Shift, () => Nudge(0, -10));
        AddKey(VirtualKey.Down, VirtualKeyModifiers.Shift, () => Nudge(0, 10));
        AddKey(VirtualKey.Delete, default, DeleteSelected);
        AddKey(VirtualKey.Escape, default, OnEditEscape);
    }

    private void OnEditEscape()
    {
        if (_extractModeActive)
            CancelExtractMode();
        else
            ClearSelection();
    }

    private void AddKey(VirtualKey key, VirtualKeyModifiers mods, Action action)
    {
        KeyboardAccelerator accelerator = new() { Key = key, Modifiers = mods };
        accelerator.Invoked += (_, args) =>
        {
            // The check runs when the key fires, so these accelerators stay registered but do
            // nothing outside edit mode.
            if (!_editMode)
                return;
            // Typing in the property panel edits text, not the layout.
            if (IsTextInputFocused())
                return;
            // Handled is set only when the action runs, so arrow and Delete keys still reach a
            // focused text field.
            args.Handled = true;
            action();
        };
        RootGrid.KeyboardAccelerators.Add(accelerator);
    }

    private bool IsTextInputFocused()
    {
        object? focused = FocusManager.GetFocusedElement(RootGrid.XamlRoot);
        // Any of these input controls with focus counts as typing, and the layout key bindings
        // step aside.
        return focused is TextBox or RichEditBox or PasswordBox or AutoSuggestBox or NumberBox;
    }

    private void Nudge(double dx, double dy)
    {
        if (_selected.Count == 0)
            return;
        // Geometry is captured before the move so undo can restore the exact prior positions.
        List<(EditorElement element, Geom geom)> before = _selected.Select(vm => (vm, Capture(vm))).ToList();
        foreach (EditorElement vm in _selected)
        {
            vm.X += dx;
            vm.Y += dy;
        }
        PushGeometryChange(before);
    }

    private void DeleteSelected()
    {
        if (_selected.Count == 0)
            return;
        // Records are taken before removal so undo can add the same elements back.
        List<LayoutElement> removed = _selected.Select(vm => vm.ToRecord()).ToList();
        // The loop walks a copy of the selection, not the live list.
        foreach (EditorElement vm in _selected.ToList())
            RemoveElement(vm);
        _selected.Clear();
        PushAction(new AddRemoveAction(this, removed, false));
        OnSelectionChanged();
    }

    private void RemoveElement(EditorElement vm)
    {
        RemoveFromGroups(vm.Id);
        // The handler is unhooked before the element leaves the canvas, so no later change to a
        // removed model reaches the canvas code.
        vm.PropertyChanged -= OnEditorElementChanged;
        _updatersById.Remove(vm.Id);
        _reelViewById.Remove(vm.Id);
        if (_controlById.TryGetValue(vm.Id, out FrameworkElement? control))
        {
            CabinetCanvas.Children.Remove(control);
            _controlById.Remove(vm.Id);
        }
        if (_adornerById.TryGetValue(vm.Id, out Rectangle? adorner))
        {
            EditOverlay.Children.Remove(adorner);
            _adornerById.Remove(vm.Id);
        }
        // Removing the model last also removes its row from the layers list, which uses this
        // collection as its source.
        _editorElements.Remove(vm);
    }

    private void OnGridSnapToggled(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox checkBox)
            _gridSnap = checkBox.IsChecked == true;
    }

    private void OnMaintainAspectToggled(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox checkBox)
            _maintainAspect = checkBox.IsChecked == true;
    }

    #endregion

    /// <summary>
    /// Math.Round rounds midpoints to even, so 12 (1.5 steps) becomes 16 and 20 (2.5 steps) also
    /// becomes 16.
    /// </summary>
    private static double Snap(double value) => Math.Round(value / 8) * 8;

    #region Property panel

    private void UpdatePropertyPanel()
    {
        // Property values are not refreshed from element changes while the
        // panel is being rebuilt.
        _suppressPropertyPanel = true;
        try
        {
            PropertyHost.Children.Clear();
            // The old boxes are dropped from the fields so later refreshes never write into
            // controls that are no longer shown.
            _xBox = _yBox = _wBox = _hBox = null;
            _nameBox = null;

            EditorElement? vm = Primary;
            if (vm is null)
            {
                PropertyHost.Children.Add(new TextBlock
                {
                    Text = _selected.Count > 1 ? $"{_selected.Count} selected." : "No selection.",
                    Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["CaptionStyle"]
                });
                return;
            }

            PropertyHost.Children.Add(new TextBlock
            {
                Text = vm.TypeName,
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["PanelHeaderStyle"]
            });

            _nameBox = new TextBox { Header = "Name", Text = vm.Name ?? string.Empty };
            // The name from when the field gained focus is the start point of the single undo step
            // pushed when it loses focus.
            string nameOnFocus = vm.Name ?? string.Empty;
            _nameBox.GotFocus += (_, _) => nameOnFocus = vm.Name ?? string.Empty;
            // Edit the new name as typed (with undo); refresh on focus-lost in case
            // the new value does not stick.
            _nameBox.TextChanged += (_, _) => vm.Name = _nameBox.Text;
            _nameBox.LostFocus += (_, _) =>
            {
                string name = vm.Name ?? string.Empty;
                // A focus visit that leaves the name unchanged pushes no undo step.
                if (name != nameOnFocus)
                    PushAction(new FieldAction<string?>(this, vm, nameOnFocus, name, (e, x) => e.Name = x));
                RefreshPropertyValues();
            };
            PropertyHost.Children.Add(_nameBox);

            // The boxes are kept in fields so RefreshPropertyValues can update them when the
            // element is dragged or nudged.
            _xBox = AddNumberBox(vm, "X", vm.X, value => vm.X = value);
            _yBox = AddNumberBox(vm, "Y", vm.Y, value => vm.Y = value);
            _wBox = AddNumberBox(vm, "Width", vm.Width, value => vm.Width = value);
            _hBox = AddNumberBox(vm, "Height", vm.Height, value => vm.Height = value);
            AddHideInViewModeRow(vm);

            BuildTypeSpecificEditors(vm);
        }
        finally
        {
            _suppressPropertyPanel = false;
        }
    }
    #endregion

    /// <summary>
    /// Right-click on an element: selects it (with its group) unless it is already selected, then
    /// offers the edit and arrange commands for the selection.
    /// </summary>
    private void OnAdornerRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if (!_editMode || _extractModeActive || sender is not Rectangle adorner || adorner.Tag is not string id
            || !TryGetVm(id, out EditorElement? vm) || vm is null)
        {
            return;
        }
        if (!_selected.Contains(vm))
        {
            SelectWithGroup(vm, toggle: false);
        }
        var menu = new MenuFlyout();
        void Item(string text, RoutedEventHandler click)
        {
            var item = new MenuFlyoutItem { Text = text };
            item.Click += click;
            menu.Items.Add(item);
        }
        Item("Cut", OnMenuEditCut);
        Item("Copy", OnMenuEditCopy);
        Item("Duplicate", OnMenuEditDuplicate);
        Item("Delete", OnMenuEditDelete);
        menu.Items.Add(new MenuFlyoutSeparator());
        Item("Bring to front", OnMenuArrangeBringToFront);
        Item("Send to back", OnMenuArrangeSendToBack);
        // A locked element is never selected, so it is unlocked directly; it can then be selected.
        if (vm.IsLocked) Item("Unlock", (_, _) => vm.IsLocked = false);
        else Item("Lock", OnMenuEditLock);
        Item("Pin to photo", (_, _) => PinSelectionToPhoto());
        Item("Unpin from photo", (_, _) => UnpinSelectionFromPhoto());
        menu.ShowAt(adorner, e.GetPosition(adorner));
        e.Handled = true;
    }
}
