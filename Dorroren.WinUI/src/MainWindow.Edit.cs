/*
 * Turns toolbox taps and drags into new layout elements, and keeps the undo and redo stacks behind
 * geometry edits, duplication and source replacement. Each palette entry holds a factory; a tap
 * centres the new element on the canvas, while a drag stores the factory in
 * _draggingToolboxFactory until the overlay drop centres it on the pointer. Both paths go through
 * AddNewElementAt, which clamps the element into the canvas and gives it a fresh id before
 * AddElements. Edits are recorded as IEditAction objects: a new action caps undo history at 50 and
 * empties the redo stack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorroren.Core;
using Dorroren.Layout;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;
using Windows.System;
using Point = Windows.Foundation.Point;

namespace Dorroren.WinUI;

public sealed partial class MainWindow
{
    private Func<LayoutElement>? _draggingToolboxFactory;
    private Button? _extractToolVisual;

    // === Toolbox palette: new elements appear centred on tap, or at the drop point when dragged ===

    private void PopulateToolbox()
    {
        AddTool("Button", () => LayoutPalette.Button());
        AddTool("Lamp", () => LayoutPalette.Lamp());
        AddTool("Reel", () => LayoutPalette.Reel());
        AddTool("Display", () => LayoutPalette.Display());
        AddTool("Coin slot", () => LayoutPalette.CoinSlot());
        AddTool("Hopper", () => LayoutPalette.Hopper());
        AddTool("Payout tray", () => LayoutPalette.PayoutTray());
        AddTool("Image", () => LayoutPalette.Image());
        AddTool("Text", () => LayoutPalette.Text());
        AddTool("Price of play", () => LayoutPalette.PriceOfPlay());
        AddTool("Price sticker", () => LayoutPalette.PriceSticker());
        AddTool("Credit meter", () => LayoutPalette.CreditMeter());
        AddTool("Win bank", () => LayoutPalette.WinBank());
        AddTool("Background", CreateBackgroundTemplate);
        AddTool("Glass overlay", CreateOverlayTemplate);
        AddExtractTool();
    }

    /// <summary>Extract-lamp tool; tapping it toggles extract mode instead of adding an element.</summary>
    private void AddExtractTool()
    {
        // Hit testing is off on the inner button and the grid has a transparent brush, so taps
        // land on the grid across its whole width.
        _extractToolVisual = new Button
        {
            Content = "Extract lamp", HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left, IsHitTestVisible = false,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0))
        };
        var grid = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 4),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0)),
            Tag = "extract-lamp",
            CanDrag = false
        };
        grid.Children.Add(_extractToolVisual);
        // This entry has no factory Tag and CanDrag is false, so it only toggles extract mode and
        // can't be dropped onto the canvas.
        grid.Tapped += (_, _) => ToggleExtractMode();
        ToolboxItems.Items.Add(grid);
    }

    /// <summary>One palette entry. Tag is the element factory.</summary>
    private void AddTool(string label, Func<LayoutElement> factory)
    {
        var button = new Button
        {
            Content = label, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left, IsHitTestVisible = false
        };
        // The factory is stored in Tag; OnToolboxDragStarting reads it back from there.
        var grid = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 4),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0)),
            Tag = factory,
            CanDrag = true
        };
        grid.Children.Add(button);
        // The factory runs on every tap, so each added element is built from a new template.
        grid.Tapped += (_, _) => AddNewElement(factory());
        grid.DragStarting += OnToolboxDragStarting;
        grid.DropCompleted += OnToolboxDropCompleted;
        ToolboxItems.Items.Add(grid);
    }

    private void AddNewElement(LayoutElement template)
    {
        // Example: an 800 by 600 canvas and a 100 by 50 template place the element at (350, 275).
        var cw = CabinetCanvas.Width; var ch = CabinetCanvas.Height;
        AddNewElementAt(template, (cw - template.Width) / 2, (ch - template.Height) / 2);
    }

    private void AddNewElementAt(LayoutElement template, double x, double y)
    {
        var cw = CabinetCanvas.Width; var ch = CabinetCanvas.Height;
        // Math.Max keeps the upper bound at zero or more when the template is larger than the
        // canvas, pinning it to the top-left corner. Example: canvas 800, width 100, x 750 clamps
        // to 700.
        double cx = Math.Clamp(x, 0, Math.Max(0, cw - template.Width));
        double cy = Math.Clamp(y, 0, Math.Max(0, ch - template.Height));
        // The template is copied with a new id and the clamped position; every other field is
        // kept.
        var record = template with { Id = ElementId.New(), X = cx, Y = cy };
        AddElements([record]);
    }

    /// <summary>Drop-to-canvas: the toolbox items are draggable; drops on the overlay create the element at the drop point.</summary>
    private void InitialiseToolboxDrag()
    {
        EditOverlay.AllowDrop = true;
        EditOverlay.DragOver += OnCanvasDragOver;
        EditOverlay.Drop += OnCanvasDrop;
    }

    private void OnToolboxDragStarting(UIElement sender, DragStartingEventArgs args)
    {
        // Any drag source without a factory Tag is cancelled.
        if (sender is not FrameworkElement fe || fe.Tag is not Func<LayoutElement> factory)
        { args.Cancel = true; return; }
        _draggingToolboxFactory = factory;
        // The data package carries only a marker text; the factory itself travels in the field, so
        // drops from outside the app never create elements.
        args.Data.SetText("dorroren-tool");
        args.AllowedOperations = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
    }

    private void OnToolboxDropCompleted(UIElement sender, DropCompletedEventArgs args)
    {
        // Cleared on completion whatever the outcome, including cancelled drags.
        _draggingToolboxFactory = null;
    }

    private void OnCanvasDragOver(object sender, DragEventArgs e)
    {
        // Copy is offered only in edit mode during a toolbox drag; anything else shows as not
        // droppable.
        e.AcceptedOperation = _editMode && _draggingToolboxFactory != null
            ? Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy
            : Windows.ApplicationModel.DataTransfer.DataPackageOperation.None;
    }

    private void OnCanvasDrop(object sender, DragEventArgs e)
    {
        // The field is read and cleared before the checks so a stale factory can't reach a later
        // drop.
        var factory = _draggingToolboxFactory;
        _draggingToolboxFactory = null;
        if (!_editMode || factory == null) return;
        var template = factory();
        var pos = e.GetPosition(EditOverlay);
        // Example: a drop at (200, 150) with a 100 by 50 template gives (150, 125) before
        // clamping.
        AddNewElementAt(template, pos.X - template.Width / 2, pos.Y - template.Height / 2);
        e.Handled = true;
    }

    // === Undo/redo ===
    private static Geom Capture(EditorElement vm) => new(vm.X, vm.Y, vm.Width, vm.Height, vm.Name);
    /// <summary>
    /// Restores exactly the five values Capture records, so undo returns an element to its snapshot
    /// position, size and name.
    /// </summary>
    private static void ApplyGeom(EditorElement vm, Geom g)
    {
        vm.X = g.X; vm.Y = g.Y; vm.Width = g.Width; vm.Height = g.Height; vm.Name = g.Name;
    }

    /// <summary>Global editing accelerators for the page: ctrl+Z undo, ctrl+Y redo, ctrl+A select all.</summary>
    private void RegisterUndoAccelerators()
    {
        AddKey(VirtualKey.Z, VirtualKeyModifiers.Control, Undo);
        AddKey(VirtualKey.Y, VirtualKeyModifiers.Control, Redo);
        AddKey(VirtualKey.A, VirtualKeyModifiers.Control, SelectAll);
    }

    private void PushAction(IEditAction action)
    {
        // Past 50 entries the oldest is dropped; redo is emptied because a new edit makes the
        // undone actions unreachable.
        _undo.Add(action);
        if (_undo.Count > 50) _undo.RemoveAt(0);
        _redo.Clear();
        MarkDirty();
    }

    private void Undo()
    {
        if (_undo.Count == 0) return;
        // Last in, first out; the action moves to the other stack so it can be replayed.
        var action = _undo[^1]; _undo.RemoveAt(_undo.Count - 1);
        action.Undo(); _redo.Add(action);
        // The action may have moved or removed selected elements, so selection-dependent UI is
        // refreshed.
        OnSelectionChanged();
    }

    private void Redo()
    {
        if (_redo.Count == 0) return;
        var action = _redo[^1]; _redo.RemoveAt(_redo.Count - 1);
        action.Redo(); _undo.Add(action);
        OnSelectionChanged();
    }

    /// <summary>Call after an edit completes, passing pre-edit geometry snapshots.</summary>
    private void PushGeometryChange(IReadOnlyList<(EditorElement El, Geom Before)> before)
    {
        // Only elements whose snapshot actually changed are recorded; if none changed, no action
        // is pushed, so a click without movement adds no undo step.
        var changes = new List<(EditorElement El, Geom Before, Geom After)>();
        foreach (var (el, snapshot) in before)
        {
            var after = Capture(el);
            if (!after.Equals(snapshot)) changes.Add((el, snapshot, after));
        }
        if (changes.Count > 0)
        {
            PushAction(new GeometryAction(this, changes));
            SyncPhotoGeometry(changes.Select(static x => x.El).ToList());
        }
    }

    private void SelectAll()
    {
        // Locked elements are never selected by select-all.
        _selected.Clear();
        foreach (var e in _editorElements)
            if (!e.IsLocked) _selected.Add(e);
        OnSelectionChanged();
    }

    // === Duplicate ===

    private void DuplicateSelected()
    {
        if (_selected.Count == 0) return;
        var created = new List<LayoutElement>();
        foreach (var el in _selected)
        {
            var rec = el.ToRecord();
            // Each copy is offset 16 in both directions and is not clamped. Example: an element at
            // (100, 40) is copied to (116, 56).
            var dup = rec with { Id = ElementId.New(), X = el.X + 16, Y = el.Y + 16 };
            created.Add(dup);
        }
        // All copies go through one AddElements call.
        AddElements(created);
    }

    private EditorElement AddElementFromRecord(LayoutElement record)
    {
        return BuildElement(record);
    }

    /// <summary>
    /// Replace a single element's source, keeping geometry and name, with undo.
    /// </summary>
    private void CommitSource(EditorElement vm, LayoutElement newSource)
    {
        // The control is rebuilt and handles refreshed before the action is pushed; PushAction
        // then empties redo and marks the layout dirty.
        var oldSource = vm.Source;
        vm.Source = newSource;
        RebuildElementControl(vm);
        UpdateHandles();
        PushAction(new SourceEditAction(this, vm, oldSource, newSource));
        // Replacing a background also refreshes the elements anchored to its photo.
        if (newSource is BackgroundElement) RefreshAnchoredFromPhoto();
    }

    // The Background and Glass overlay tools start canvas-sized (bodies in MainWindow.CanvasShared).
    private LayoutElement CreateBackgroundTemplate() => CreateBackground();

    private LayoutElement CreateOverlayTemplate() => CreateGlassOverlay();
}
