/*
 * Holds the main window's per-cabinet state and its undoable layout edits. NodeContext gathers one
 * cabinet's play-mode rendering and reel state together with its layout-editor state, including
 * the Undo and Redo stacks of IEditAction. Each edit action stores enough to move an element back
 * and forth, and does the work through the window's own methods: TryGetVm, RebuildElementControl,
 * AddElementFromRecord, RemoveElement and SyncPhotoGeometry. Geometry and removal actions find
 * elements by Id each time they run, instead of keeping element references.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Dorroren.Core;
using Dorroren.Core.Render;
using Dorroren.Layout;
using Dorroren.WinUI.Controls;
using Dorroren.WinUI.Rendering;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace Dorroren.WinUI;

public sealed partial class MainWindow : Window
{
    // --- Play-mode node ---------------------------------------------------------------
    private sealed partial record SourceFace;

    /// <summary>
    /// One instance per cabinet node. Host and Document are declared non-null with null!, so they
    /// must be assigned before any member reads them.
    /// </summary>
    private sealed class NodeContext
    {
        public EmulatorHost Host = null!;
        public LayoutDocument Document = null!;
        public bool IsMasterBox;
        public MachineSoundDirector? MachineSoundDirector;
        public CabinetEffects? CabinetEffects;

        public readonly ReelMotionSmoother ReelSmoother = new ReelMotionSmoother();
        public CabinetSnapshot? LastSmootherSample;

        public readonly ReelInertia ReelInertia = new ReelInertia(14d);
        /// <summary>
        /// RenderPositions and RenderVelocities are fixed at three entries, so any ReelIndex used
        /// to index them must be 0, 1 or 2.
        /// </summary>
        public readonly double[] RenderPositions = new double[3];
        public readonly double[] RenderVelocities = new double[3];
        public CabinetSnapshot? CurrSnapshot;
        public long LastRenderWallUs;
        /// <summary>
        /// Marks whether LastRenderWallUs holds a real reading, so a stored time of 0 is not
        /// mistaken for "no previous frame".
        /// </summary>
        public bool HasLastRenderWallUs;
        /// <summary>
        /// Maps an element Id to its reel control and that reel's slot in the render arrays above.
        /// </summary>
        public readonly Dictionary<string, (ReelView ReelView, int ReelIndex)> ReelViewById = new();
        public WinPlanPanel? WinPlanPanel;
        public WinPlanArrangement WinPlanArrangement;

        public IReadOnlyList<LampBinding> WinPlanRowLamps = null!;
        public IReadOnlyList<LampBinding> WinPlanValueLamps = null!;
        public byte? LastDipForWinPlan;

        public DiagnosticsPanel? StatsPanel;

        // Layout editor state.
        public readonly ObservableCollection<EditorElement> EditorElements = new();
        /// <summary>
        /// ControlById and AdornerById are keyed by element Id, matching the Ids that the edit
        /// actions use to find elements again.
        /// </summary>
        public readonly Dictionary<string, FrameworkElement> ControlById = new();
        public readonly Dictionary<string, Rectangle> AdornerById = new();
        public string ActiveSkinId = "drawn";
        /// <summary>
        /// Undo and Redo hold IEditAction instances, and each one can replay itself in either
        /// direction.
        /// </summary>
        public readonly List<IEditAction> Undo = new();
        public readonly List<IEditAction> Redo = new();
        public LayoutManifest? WorkingManifest;
        /// <summary>
        /// WorkingManifest is the layout being edited. BaselineManifest is a second manifest kept
        /// beside it.
        /// </summary>
        public LayoutManifest? BaselineManifest;
        public bool Dirty;
        public string? CurrentFilePath;

        public UIElement? GlassOverlay;
        public LinearGradientBrush? GlassGlossBrush;
        public int GlassGen;

        public List<Action<CabinetSnapshot>>? PendingUpdaters;
        /// <summary>
        /// Snapshot update callbacks, grouped by element Id so one element's updaters can be found
        /// together.
        /// </summary>
        public readonly Dictionary<string, List<Action<CabinetSnapshot>>> UpdatersById = new();
        public ReelView? PendingReelView;

        public ReelView? DraggingReel;
        public double LastReelDragY;
    }

    /// <summary>
    /// A labelled choice that can carry a cabinet button, a coin denomination, or neither, since
    /// both are nullable.
    /// </summary>
    private sealed record ActionChoice(string Label, CabinetButton? Button, CoinDenomination? Coin);

    /// <summary>
    /// Name is stored with the position and size, so a geometry undo also restores the element's
    /// name.
    /// </summary>
    private readonly record struct Geom(double X, double Y, double Width, double Height, string Name);

    /// <summary>
    /// Undoes a change to an element's source record by swapping between two whole LayoutElement
    /// values.
    /// </summary>
    private sealed class SourceEditAction : IEditAction
    {
        private readonly MainWindow _window;
        private readonly EditorElement _vm;
        private readonly LayoutElement _before;
        private readonly LayoutElement _after;

        public SourceEditAction(MainWindow window, EditorElement vm, LayoutElement before, LayoutElement after)
        {
            _window = window;
            _vm = vm;
            _before = before;
            _after = after;
        }

        public void Undo() => Apply(_before);

        public void Redo() => Apply(_after);

        /// <summary>
        /// The source is set first because the control is rebuilt from it, and the handles are
        /// updated after that against the new control. Only a BackgroundElement source also
        /// refreshes the photo-anchored elements.
        /// </summary>
        private void Apply(LayoutElement source)
        {
            if (!_window.TryGetVm(_vm.Id, out var vm))
            {
                return;
            }
            vm.Source = source;
            _window.RebuildElementControl(vm);
            _window.UpdateHandles();
            if (source is BackgroundElement)
            {
                _window.RefreshAnchoredFromPhoto();
            }
        }
    }

    /// <summary>
    /// Each element is stored by Id rather than by reference, so every Undo or Redo looks it up
    /// again.
    /// </summary>
    private sealed class GeometryAction : IEditAction
    {
        private readonly MainWindow _window;
        private readonly List<(string Id, Geom Before, Geom After)> _items;

        public GeometryAction(MainWindow window, List<(EditorElement Vm, Geom Before, Geom After)> items)
        {
            _window = window;
            _items = items.Select(i => (i.Vm.Id, i.Before, i.After)).ToList();
        }

        public void Undo() => Apply(true);

        public void Redo() => Apply(false);

        /// <summary>
        /// An Id with no live element is skipped. Only the elements that were actually changed are
        /// passed to SyncPhotoGeometry.
        /// </summary>
        private void Apply(bool useBefore)
        {
            var touched = new List<EditorElement>(_items.Count);
            foreach ((string id, Geom before, Geom after) in _items)
            {
                if (_window.TryGetVm(id, out var vm))
                {
                    ApplyGeom(vm, useBefore ? before : after);
                    touched.Add(vm);
                }
            }
            _window.SyncPhotoGeometry(touched);
        }
    }

    /// <summary>
    /// _isAdd decides the direction. For an add, Undo removes and Redo adds; for a removal, the
    /// reverse holds.
    /// </summary>
    private sealed class AddRemoveAction : IEditAction
    {
        private readonly MainWindow _window;
        private readonly List<LayoutElement> _records;
        private readonly bool _isAdd;

        public AddRemoveAction(MainWindow window, List<LayoutElement> records, bool isAdd)
        {
            _window = window;
            _records = records;
            _isAdd = isAdd;
        }

        public void Undo()
        {
            if (_isAdd)
            {
                Remove();
            }
            else
            {
                Add();
            }
        }

        public void Redo()
        {
            if (_isAdd)
            {
                Add();
            }
            else
            {
                Remove();
            }
        }

        /// <summary>
        /// When AddElementFromRecord returns null, that record is dropped. Selection is then
        /// replaced by exactly the elements that were re-added, and their photo geometry is synced.
        /// </summary>
        private void Add()
        {
            var added = new List<EditorElement>(_records.Count);
            foreach (LayoutElement record in _records)
            {
                EditorElement? vm = _window.AddElementFromRecord(record);
                if (vm is not null)
                {
                    added.Add(vm);
                }
            }
            _window._selected.Clear();
            _window._selected.AddRange(added);
            _window.OnSelectionChanged();
            _window.SyncPhotoGeometry(added);
        }

        /// <summary>
        /// Looks each element up by the record's Id, so records with no live element are skipped.
        /// </summary>
        private void Remove()
        {
            foreach (LayoutElement record in _records)
            {
                if (_window.TryGetVm(record.Id, out var vm))
                {
                    _window.RemoveElement(vm);
                }
            }
        }
    }

    private sealed record RecentEntry(string FileName, string FullPath);

    // Lamp item template: one ellipse whose fill follows LampViewModel.Fill.
    private static DataTemplate CreateLampTemplate()
        => (DataTemplate)XamlReader.Load(
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
            "<Ellipse Fill=\"{Binding Fill, Mode=OneWay}\"/>" +
            "</DataTemplate>");

    /// <summary>
    /// Undoes a change to one editor field (such as the name) by setting the before or after
    /// value again; the element is found by Id each time, like the other actions.
    /// </summary>
    private sealed class FieldAction<T> : IEditAction
    {
        private readonly MainWindow _window;
        private readonly string _id;
        private readonly T _before;
        private readonly T _after;
        private readonly Action<EditorElement, T> _set;

        public FieldAction(MainWindow window, EditorElement vm, T before, T after, Action<EditorElement, T> set)
        {
            _window = window;
            _id = vm.Id;
            _before = before;
            _after = after;
            _set = set;
        }

        public void Undo() => Apply(_before);

        public void Redo() => Apply(_after);

        private void Apply(T value)
        {
            if (_window.TryGetVm(_id, out EditorElement? vm) && vm is not null)
            {
                _set(vm, value);
            }
        }
    }
}
