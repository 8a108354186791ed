/*
 * Manages the arcade and editing features of the main window. Arcade launching reads
 * single-machine layouts from the layouts folder, plans a grid over the monitor, and starts one
 * child process per machine, each placed in its cell; the launched processes are tracked so the
 * welcome screen can offer Close and Relaunch. The Arrange commands act on the selected elements
 * and record undoable actions. A native sizing hook keeps the window's aspect during resizes, and
 * a timer writes an autosave sidecar that can later be restored. At startup, the code looks for a
 * checkout root to build the title tags, and falls back to an inert document when the startup
 * layout fails to load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dorroren.Layout;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dorroren.Core;
using Dorroren.WinUI.Controls;
using Dorroren.WinUI.Rendering;

namespace Dorroren.WinUI;

public sealed partial class MainWindow : Window
{
    private const uint WM_SIZING = 0x0214;
    private const int WMSZ_LEFT = 1, WMSZ_RIGHT = 2, WMSZ_TOP = 3, WMSZ_TOPLEFT = 4, WMSZ_TOPRIGHT = 5, WMSZ_BOTTOM = 6;
    private bool _arcadeChromeless;
    private bool _arcadeMenuShown;
    private bool _arcadeToolbarShown;
    private bool _editMode;
    private bool _autosaveDirty;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _autosaveTimer;
    private double _resizeAspect;
    private double _masterCanvasAspect;
    private string? _multiNodeBundlePath;
    private List<double>? _slaveStationAspects;
    private string? _startupLoadError;

    /// <summary>
    /// The cabinet that should receive gestures and control updates: the
    /// active station when there is one, otherwise the body view.
    /// </summary>
    internal Controls.CabinetView ActiveView =>
        _activeStation ?? BodyView;

    /// <summary>
    /// These four canvases always resolve through ActiveView, so drawing and hit-testing code
    /// follows whichever cabinet is active, either the station or the body view, without checking
    /// which one it is.
    /// </summary>
    private Canvas CabinetCanvas => ActiveView.CabinetCanvasElement;
    private Canvas GlowOverlay => ActiveView.GlowOverlayElement;
    private Canvas EditOverlay => ActiveView.EditOverlayElement;
    private Canvas PlayResizeOverlay => ActiveView.PlayResizeOverlayElement;

    // ===== Arcade mode launch =====

    /// <summary>The folder of layouts, or null if it can't be found.</summary>
    private static string? ArcadeLayoutsFolder()
    {
        // The resolver may return a path that no longer exists, so existence is checked as well;
        // callers treat null as "no candidates".
        var folder = LayoutsLocation.Resolve();
        return folder != null && Directory.Exists(folder) ? folder : null;
    }

    /// <summary>
    /// Enumerate the single-machine .dorroren layouts in the layouts folder,
    /// sorted by name. Multi-node clubs are skipped; unreadable files are
    /// skipped silently.
    /// </summary>
    private static List<Dorroren.Layout.Arcade.ArcadeCandidate> LoadArcadeCandidates()
    {
        var list = new List<Dorroren.Layout.Arcade.ArcadeCandidate>();
        var folder = ArcadeLayoutsFolder();
        if (folder is null)
            return list;
        // Only the top level of the folder is scanned; files in subfolders are not listed.
        foreach (var path in Directory.EnumerateFiles(folder, "*.dorroren"))
        {
            var candidate = TryReadCandidate(path);
            if (candidate is not null)
                list.Add(candidate);
        }
        // Sorting happens after filtering and uses the display name, which may come from the
        // manifest rather than the file name, ignoring case.
        list.Sort((a, b) =>
            string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase));
        return list;
    }

    /// <summary>Build a candidate from one file, or null for anything that isn't a single machine.</summary>
    private static Dorroren.Layout.Arcade.ArcadeCandidate? TryReadCandidate(string path)
    {
        try
        {
            // The file name without its extension is the fallback display name, for example
            // "Pong.dorroren" becomes "Pong"; the extension check ignores case, so ".DORROREN" is also
            // removed.
            var displayName = Path.GetFileName(path);
            if (displayName.EndsWith(".dorroren", StringComparison.OrdinalIgnoreCase))
                displayName = displayName[..^".dorroren".Length];
            // An aspect of 0 means unknown; it stays 0 when layout.json is missing or the canvas
            // size is not positive, and the file is still returned as a candidate.
            var aspect = 0.0;
            using (var stream = File.OpenRead(path))
            using (var zip = new System.IO.Compression.ZipArchive(
                stream, System.IO.Compression.ZipArchiveMode.Read))
            {
                var entry = zip.GetEntry("layout.json");
                if (entry is not null)
                {
                    using var reader = new StreamReader(entry.Open());
                    var manifest = LayoutJson.Deserialize(reader.ReadToEnd());
                    // Any node entries mark a multi-node club, which cannot run as one tiled
                    // machine, so it is excluded entirely.
                    if (manifest.Nodes.Count > 0)
                        return null;                    // multi-node club
                    // A blank name or the default "Untitled" would be less useful than the file
                    // name, so only a real manifest name replaces it.
                    if (!string.IsNullOrWhiteSpace(manifest.Name)
                        && manifest.Name != "Untitled")
                        displayName = manifest.Name;
                    // Both sides must be positive to avoid dividing by zero; for example, a 1920
                    // by 1080 canvas gives an aspect of about 1.778.
                    if (manifest.CanvasWidth > 0 && manifest.CanvasHeight > 0)
                        aspect = manifest.CanvasWidth / manifest.CanvasHeight;
                }
            }
            return new Dorroren.Layout.Arcade.ArcadeCandidate(path, displayName,
                Dorroren.Layout.Arcade.ArcadeFamilies.Classify(displayName), aspect);
        }
        catch { return null; }   // unreadable files are skipped silently
    }

    /// <summary>The display work area of this window's monitor, falling back to the primary display.</summary>
    private Windows.Graphics.RectInt32 ArcadeWorkArea() =>
        DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;

    /// <summary>The window-placement scale: physical pixels per DIP on this window's monitor.</summary>
    private double ArcadeDisplayScale()
    {
        // The window's DPI gives the scale relative to the 96-DPI baseline; for example, 144 DPI
        // gives 1.5. A zero result falls back to 1.0 so the grid plan never becomes zero-sized.
        var dpi = GetDpiForWindow(
            WinRT.Interop.WindowNative.GetWindowHandle(this));
        return dpi > 0 ? dpi / 96.0 : 1.0;
    }

    /// <summary>
    /// Matching ignores case, and null or any unrecognised value, such as "centre", falls through
    /// to Middle.
    /// </summary>
    private static Dorroren.Layout.Arcade.ArcadeAnchor ParseArcadeAnchor(string value) =>
        value?.ToLowerInvariant() switch
        {
            "left" => Dorroren.Layout.Arcade.ArcadeAnchor.Left,
            "right" => Dorroren.Layout.Arcade.ArcadeAnchor.Right,
            _ => Dorroren.Layout.Arcade.ArcadeAnchor.Middle,
        };

    private void OnWelcomeArcadeClick(object sender, RoutedEventArgs e)
    {
        // The dialog task is discarded, so an exception from the dialog is not observed by this
        // handler.
        _ = ShowArcadeDialogAsync();
    }

    /// <summary>
    /// Launch each machine as its own process of this executable, each inside
    /// its grid cell via --window. Machines beyond the grid are not launched;
    /// a machine that fails to start is skipped.
    /// </summary>
    private void LaunchArcade(
        System.Collections.Generic.IReadOnlyList<Dorroren.Layout.Arcade.ArcadeCandidate> machines,
        int columns, int rows, Dorroren.Layout.Arcade.ArcadeAnchor anchor,
        bool george, bool sound, bool stats)
    {
        // Without the executable's own path, no child can be started; an empty selection also does
        // nothing and leaves the status text unchanged.
        var processPath = Environment.ProcessPath;
        if (processPath is null || machines.Count == 0)
            return;

        // Plan the grid over this monitor's work area at its display scale.
        var area = ArcadeWorkArea();
        var displayScale = ArcadeDisplayScale();
        var cells = Dorroren.Layout.Arcade.ArcadeGrid.PlanCells(
            area.X, area.Y, area.Width, area.Height,
            columns, rows, anchor, displayScale);
        // Only as many machines as there are cells are launched; for example, 5 machines on a 2 by
        // 2 grid launch the first 4 in list order.
        var launch = System.Math.Min(machines.Count, cells.Count);

        // Fit each machine's canvas aspect to its cell.
        var launchMachines = System.Linq.Enumerable.Take(machines, launch);
        // The fitting step takes plain aspects in the same order as the cells, so index i of
        // fitted belongs to machines[i].
        var fitInputs = new double[launch];
        for (int i = 0; i < launch; i++)
            fitInputs[i] = launchMachines.ElementAt(i).CanvasAspect;
        var fitted = Dorroren.Layout.Arcade.ArcadeGrid
            .FitUniformWindows(cells.Take(launch).ToList(), fitInputs, displayScale);

        var launched = 0;
        for (int i = 0; i < launch; i++)
        {
            var machine = machines[i];
            var fittedCell = fitted[i];
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = processPath,
                UseShellExecute = false,
            };
            // Always an argument list, never a quoted Arguments string.
            startInfo.ArgumentList.Add(machine.BundlePath);
            startInfo.ArgumentList.Add("--window");
            startInfo.ArgumentList.Add(
                Dorroren.Layout.Arcade.ArcadeWindowArgument.Format(fittedCell));
            if (george)
                startInfo.ArgumentList.Add("--george");
            startInfo.ArgumentList.Add("--sound");
            startInfo.ArgumentList.Add(sound ? "on" : "off");
            startInfo.ArgumentList.Add("--stats");
            startInfo.ArgumentList.Add(stats ? "on" : "off");
            try
            {
                var process = System.Diagnostics.Process.Start(startInfo);
                if (process is not null)
                {
                    // Exited is raised only when EnableRaisingEvents is set; the process is
                    // tracked only when Start returns an object.
                    process.EnableRaisingEvents = true;
                    process.Exited += OnArcadeProcessExited;
                    _arcadeProcesses.Add(process);
                    launched++;
                }
            }
            catch
            {
                // This machine couldn't start; the rest still launch.
            }
        }
        // When some machines failed or were beyond the grid, the count shows the shortfall, for
        // example "launched 4 of 5"; otherwise it reports the total, singular for one.
        StatusText.Text = launched != machines.Count
            ? $"Arcade launched {launched} of {machines.Count} machines."
            : $"Arcade launched: {launched} machine{(launched == 1 ? "" : "s")}.";
        // Refreshing makes the welcome row's Close button appear now that processes are tracked.
        RefreshWelcomeArcade();
    }

    private void OnArcadeProcessExited(object? sender, EventArgs e)
    {
        // Process.Exited is raised off the UI thread, so the list and the UI are changed only on
        // the window's dispatcher.
        DispatcherQueue.TryEnqueue(() =>
        {
            PruneArcadeProcesses();
            RefreshWelcomeArcade();
        });
    }

    private void PruneArcadeProcesses()
    {
        // Asking a process whether it has exited can throw, for example once it has been disposed;
        // such entries are treated as exited and dropped.
        _arcadeProcesses.RemoveAll(p =>
        {
            bool exited;
            try { exited = p.HasExited; } catch { exited = true; }
            if (exited)
            {
                p.Exited -= OnArcadeProcessExited;
                p.Dispose();
            }
            return exited;
        });
    }

    private void OnWelcomeCloseArcadeClick(object sender, RoutedEventArgs e)
    {
        // Pruning first means the count reflects only machines that were still alive.
        PruneArcadeProcesses();
        var closed = 0;
        foreach (var process in _arcadeProcesses)
        {
            try
            {
                // CloseMainWindow only asks the machine to close, so entries stay tracked until
                // their Exited events prune them; a process with no main window returns false and
                // is not counted.
                if (!process.HasExited && process.CloseMainWindow())
                    closed++;
            }
            catch
            {
                // Already exiting; nothing to close.
            }
        }
        StatusText.Text = closed > 0
            ? $"Arcade closing: asked {closed} machine{(closed == 1 ? "" : "s")} to shut down."
            : "No arcade machines are running.";
    }

    private async void OnWelcomeRelaunchArcadeClick(object sender, RoutedEventArgs e)
    {
        // The saved list holds bundle paths; an empty list means there is no last arcade, so the
        // click does nothing.
        var saved = _settings.ArcadeMachines;
        if (saved.Count == 0)
            return;
        var candidates = LoadArcadeCandidates();
        var selection = new List<Dorroren.Layout.Arcade.ArcadeCandidate>();
        foreach (var path in saved)
        {
            // Paths are matched to current candidates ignoring case; a saved path that is now a
            // multi-node club or unreadable is also treated as missing.
            var candidate = candidates.Find(c =>
                string.Equals(c.BundlePath, path, StringComparison.OrdinalIgnoreCase));
            if (candidate is null)
            {
                // Missing layout: say what's missing and offer the full set.
                StatusText.Text =
                    "Last arcade includes a missing layout: " + Path.GetFileName(path);
                // One missing layout abandons the whole relaunch rather than launching a partial
                // set.
                await ShowArcadeDialogAsync();
                return;
            }
            selection.Add(candidate);
        }
        // Saved columns and rows are raised to at least 1, so a zero or negative setting still
        // produces a grid.
        LaunchArcade(selection,
            Math.Max(1, _settings.ArcadeColumns), Math.Max(1, _settings.ArcadeRows),
            ParseArcadeAnchor(_settings.ArcadeAnchor), _settings.ArcadeStartGeorge,
            _settings.ArcadeSound, _settings.ArcadeIncludeStats);
        // The launcher closes only after LaunchArcade returns, so the children have already been
        // started.
        if (_settings.ArcadeCloseLauncher)
            Close();
    }

    /// <summary>Show Close while arcade machines are running and Relaunch while a last arcade is saved.</summary>
    private void RefreshWelcomeArcade()
    {
        // Pruning first keeps Close from showing for machines that have already exited.
        PruneArcadeProcesses();
        var running = _arcadeProcesses.Count > 0;
        var hasSaved = _settings.ArcadeMachines.Count > 0;
        WelcomeCloseArcade.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        WelcomeRelaunchArcade.Visibility = hasSaved ? Visibility.Visible : Visibility.Collapsed;
        // The row hosts both buttons, so it is hidden only when neither would be shown.
        WelcomeArcadeRow.Visibility = running || hasSaved ? Visibility.Visible : Visibility.Collapsed;
    }

    // ===== Arcade mode chromeless UI =====
    // All of these react to _arcadeChromeless and are inert otherwise.

    /// <summary>
    /// Arcade presentation: apply the chromeless menu bar, toolbar and status
    /// bar, and show the Close button.
    /// </summary>
    private void EnterArcadeChromeless()
    {
        // The flag must be set before the Apply calls, because each of them returns early when it
        // is false.
        _arcadeChromeless = true;
        ApplyMenuBarVisibility();
        ApplyToolbarVisibility();
        ApplyStatusBarVisibility();
        ArcadeCloseButton.Visibility = Visibility.Visible;
    }

    /// <summary>Row 0 visibility in arcade mode: whole menu bar, or closed.</summary>
    private void ApplyMenuBarVisibility()
    {
        if (!_arcadeChromeless)
            return;
        // Collapsing row 0 to zero height hides the menu bar while keeping it in the tree; Auto
        // restores its natural height.
        RootGrid.RowDefinitions[0].Height =
            _arcadeMenuShown ? GridLength.Auto : new GridLength(0);
    }

    /// <summary>Toggle the arcade toolbar; the key sink keeps input focus.</summary>
    private void ToggleArcadeToolbar()
    {
        _arcadeToolbarShown = !_arcadeToolbarShown;
        ApplyToolbarVisibility();
        // Clicking or toggling can move focus elsewhere; returning it to the key sink keeps arcade
        // keyboard input working.
        FocusKeySink();
    }

    /// <summary>Hide or show the whole menu bar in arcade mode.</summary>
    private void ToggleArcadeMenu()
    {
        _arcadeMenuShown = !_arcadeMenuShown;
        ApplyMenuBarVisibility();
        FocusKeySink();
    }

    private void OnArcadeCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Reflect the selection in Arrange enablement: one or more can be
    /// reordered, two or more aligned, three or more distributed.
    /// </summary>
    private void UpdateArrangeMenuState()
    {
        var selectedCount = _selected.Count;
        // Outside edit mode every Arrange item is disabled regardless of the selection; the
        // thresholds match the early returns in RestackSelection, Align and Distribute.
        var canOrder = _editMode && selectedCount >= 1;
        var canAlign = _editMode && selectedCount >= 2;
        var canDistribute = _editMode && selectedCount >= 3;
        MenuBringToFront.IsEnabled = canOrder;
        MenuSendToBack.IsEnabled = canOrder;
        MenuAlign.IsEnabled = canAlign;
        MenuDistribute.IsEnabled = canDistribute;
    }

    private void OnMenuArrangeBringToFront(object sender, RoutedEventArgs e) =>
        RestackSelection(toFront: true);

    private void OnMenuArrangeSendToBack(object sender, RoutedEventArgs e) =>
        RestackSelection(toFront: false);

    /// <summary>
    /// Move the selected elements to the front or back of the stack, keeping
    /// their relative order, renumber, and push an undoable action.
    /// </summary>
    private void RestackSelection(bool toFront)
    {
        if (!_editMode || _selected.Count == 0)
            return;

        // The list order is the stacking order, with index 0 at the back; filtering the snapshot
        // keeps the selected elements in their existing relative order.
        var before = new System.Collections.Generic.List<EditorElement>(_editorElements);
        var selected = before.Where(_selected.Contains).ToList();
        var others = before.Where(vm => !_selected.Contains(vm)).ToList();
        // For example, with A B C D and B D selected, the front order is A C B D and the back
        // order is B D A C.
        var after = toFront
            ? others.Concat(selected).ToList()
            : selected.Concat(others).ToList();
        // When the selection is already at the requested end, nothing changes and no empty undo
        // step is recorded.
        if (after.SequenceEqual(before))
            return;

        ReorderElements(after);
        // The action is given both full orders, so undo and redo can apply either one.
        PushAction(new ZOrderAction(this, before, after));
    }

    /// <summary>
    /// Make the list order the visible order: move the elements to match the
    /// order and renumber Canvas.ZIndex by position.
    /// </summary>
    private void ReorderElements(System.Collections.Generic.IReadOnlyList<EditorElement> order)
    {
        // Moving each element into its target index in ascending order leaves positions 0 through
        // target already settled, so a single pass matches the list to the order; elements not
        // found are skipped.
        for (int target = 0; target < order.Count; target++)
        {
            var current = _editorElements.IndexOf(order[target]);
            if (current >= 0 && current != target)
                _editorElements.Move(current, target);
        }
        // Z-indices are renumbered from list positions, so control and adorner share the same
        // index; for example, the third element gets ZIndex 2 on both.
        for (int i = 0; i < _editorElements.Count; i++)
        {
            var id = _editorElements[i].Id;
            if (_controlById.TryGetValue(id, out var control))
                Canvas.SetZIndex(control, i);
            if (_adornerById.TryGetValue(id, out var adorner))
                Canvas.SetZIndex(adorner, i);
        }
    }

    private void OnMenuArrangeAlignLeft(object sender, RoutedEventArgs e) => Align(AlignEdge.Left);
    private void OnMenuArrangeAlignCentre(object sender, RoutedEventArgs e) => Align(AlignEdge.CentreX);
    private void OnMenuArrangeAlignRight(object sender, RoutedEventArgs e) => Align(AlignEdge.Right);
    private void OnMenuArrangeAlignTop(object sender, RoutedEventArgs e) => Align(AlignEdge.Top);
    private void OnMenuArrangeAlignMiddle(object sender, RoutedEventArgs e) => Align(AlignEdge.CentreY);
    private void OnMenuArrangeAlignBottom(object sender, RoutedEventArgs e) => Align(AlignEdge.Bottom);

    /// <summary>
    /// Align the selection to a shared edge: left/right/top/bottom sides or
    /// horizontal/vertical centre, gathered into one undoable action.
    /// </summary>
    private void Align(AlignEdge edge)
    {
        if (!_editMode || _selected.Count < 2)
            return;

        // The bounds cover the whole selection; for example, elements spanning X from 0 to 100
        // give a horizontal centre cx of 50.
        double minX = _selected.Min(vm => vm.X);
        double maxX = _selected.Max(vm => vm.X + vm.Width);
        double minY = _selected.Min(vm => vm.Y);
        double maxY = _selected.Max(vm => vm.Y + vm.Height);
        double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;

        // Geometry is captured before any element moves, which lets one pushed change undo the
        // whole alignment.
        var before = _selected.Select(vm => (vm, g: Capture(vm))).ToList();
        foreach (var vm in _selected)
        {
            switch (edge)
            {
                case AlignEdge.Left: vm.X = minX; break;
                // Centring subtracts half the element's own size; continuing the example, a
                // 20-wide element gets X = 50 - 10 = 40.
                case AlignEdge.CentreX: vm.X = cx - vm.Width / 2; break;
                case AlignEdge.Right: vm.X = maxX - vm.Width; break;
                case AlignEdge.Top: vm.Y = minY; break;
                case AlignEdge.CentreY: vm.Y = cy - vm.Height / 2; break;
                case AlignEdge.Bottom: vm.Y = maxY - vm.Height; break;
            }
        }
        PushGeometryChange(before);
        UpdateHandles();
    }

    private void OnMenuArrangeDistributeHorizontally(object sender, RoutedEventArgs e) => Distribute(true);
    private void OnMenuArrangeDistributeVertically(object sender, RoutedEventArgs e) => Distribute(false);

    /// <summary>
    /// Give three or more elements equal gaps along one axis, keeping the two
    /// outermost fixed, in one undoable action.
    /// </summary>
    private void Distribute(bool horizontal)
    {
        if (!_editMode || _selected.Count < 3)
            return;

        // Elements are ordered by their leading edge, so the first and last in this order stay
        // fixed and the rest are placed between them.
        var items = (horizontal
            ? _selected.OrderBy(vm => vm.X)
            : _selected.OrderBy(vm => vm.Y)).ToList();
        double first = horizontal ? items[0].X : items[0].Y;
        var last = items[^1];
        double end = horizontal ? last.X + last.Width : last.Y + last.Height;
        double sizes = items.Sum(vm => horizontal ? vm.Width : vm.Height);
        // The spare length is shared between the Count - 1 gaps; for example, X 0 width 10, X 30
        // width 10 and X 100 width 20 give end 120, sizes 40 and gap 40, placing them at 0, 50 and
        // 100. Overlapping elements can produce a negative gap.
        double gap = (end - first - sizes) / (items.Count - 1);

        var before = _selected.Select(vm => (vm, g: Capture(vm))).ToList();
        double position = first;
        foreach (var vm in items)
        {
            if (horizontal)
                vm.X = position;
            else
                vm.Y = position;
            // Each step advances past the element's own size plus the gap, so the last element
            // lands back on its original position.
            position += (horizontal ? vm.Width : vm.Height) + gap;
        }
        PushGeometryChange(before);
        UpdateHandles();
    }

    // ===== Aspect-locked native interactive resize =====

    /// <summary>
    /// Capture the window's current aspect as the lock target. Called when the
    /// system resize-move loop begins, so the first WM_SIZING already has a
    /// target to constrain to.
    /// </summary>
    private void CaptureResizeAspect()
    {
        // The current outer size becomes the ratio that later WM_SIZING messages keep; a zero
        // dimension leaves the previous ratio in place.
        var size = AppWindow.Size;
        if (size.Width > 0 && size.Height > 0)
            _resizeAspect = (double)size.Width / size.Height;
    }

    /// <summary>
    /// Adjust the WM_SIZING rect so width/height matches the lock aspect,
    /// growing or shrinking from the edge/corner being dragged. Returns true
    /// when the rect was modified (caller must mark lParam dirty).
    /// </summary>
    private bool ConstrainResizeToAspect(nuint wParam, nint lParam)
    {
        // Nothing is changed when the setting is off, no ratio has been captured yet, or there is
        // no rectangle to edit.
        if (!_settings.KeepAspectRatio || _resizeAspect <= 0 || lParam == IntPtr.Zero)
            return false;

        var rect = System.Runtime.InteropServices.Marshal.PtrToStructure<NativeRect>(lParam);
        var width = rect.Right - rect.Left;
        var height = rect.Bottom - rect.Top;

        switch ((int)wParam)
        {
            case WMSZ_LEFT:
            case WMSZ_RIGHT:
                // Dragging a side edge keeps the width and derives the height, growing downward
                // from the fixed top; for example, width 300 at ratio 1.5 gives height 200.
                height = (int)Math.Round(width / _resizeAspect);
                rect.Bottom = rect.Top + height;
                break;
            // Dragging the top or bottom edge keeps the height and derives the width, extending to
            // the right from the fixed left side.
            case WMSZ_TOP:
            case WMSZ_BOTTOM:
                width = (int)Math.Round(height * _resizeAspect);
                rect.Right = rect.Left + width;
                break;
            default:
                // At corners the width leads; for top corners the bottom edge stays put and the
                // top moves, so the dragged corner is the one that follows.
                height = (int)Math.Round(width / _resizeAspect);
                if ((int)wParam == WMSZ_TOPLEFT || (int)wParam == WMSZ_TOPRIGHT)
                    rect.Top = rect.Bottom - height;
                else
                    rect.Bottom = rect.Top + height;
                break;
        }

        // The edited rectangle is written back into the message's memory; the system reads it only
        // if the caller reports the change.
        System.Runtime.InteropServices.Marshal.StructureToPtr(rect, lParam, false);
        return true;
    }

    // ===== Crash recovery: autosave sidecar =====

    /// <summary>Sidecar path for a saved layout: the main file with ".autosave" appended.</summary>
    private static string? SidecarPath(string? mainPath) =>
        mainPath is null ? null : mainPath + ".autosave";

    /// <summary>
    /// The stamp is built from local time with an ordinal day, for example "21st March 2024 at
    /// 14:05".
    /// </summary>
    private static string FormatLocalStamp(DateTime utc)
    {
        var local = utc.ToLocalTime();
        var day = local.Day;
        // Day pairs of ones digit and last two digits decide the suffix: 11, 12 and 13 match the
        // first arm and get "th", while 1, 21 and 31 get "st".
        var suffix = (day % 10, day % 100) switch
        {
            (1, 11) or (2, 12) or (3, 13) => "th",
            (1, _) => "st",
            (2, _) => "nd",
            (3, _) => "rd",
            _ => "th",
        };
        // Invariant culture keeps month names and digits the same whatever the user's locale is.
        return local.ToString("d'" + suffix + "' MMMM yyyy 'at' HH:mm",
            System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Arm the 30-second ticker that writes the autosave sidecar while a saved
    /// (non-inert) layout is being edited.
    /// </summary>
    internal void StartAutosaveTimer()
    {
        // Each call creates and starts a new repeating timer, running on the window's dispatcher
        // thread.
        _autosaveTimer = DispatcherQueue.CreateTimer();
        _autosaveTimer.Interval = TimeSpan.FromSeconds(30);
        _autosaveTimer.IsRepeating = true;
        _autosaveTimer.Tick += OnAutosaveTick;
        _autosaveTimer.Start();
    }

    /// <summary>
    /// Every 30 seconds with unsaved changes and a real file open, write an
    /// autosave sidecar. Skipped while inert (no file) or clean.
    /// </summary>
    private void OnAutosaveTick(Microsoft.UI.Dispatching.DispatcherQueueTimer sender, object args)
    {
        // Both conditions must hold: there must be changes since the last autosave and a file path
        // to name the sidecar after.
        if (!_autosaveDirty || _currentFilePath is null)
            return;
        var sidecar = SidecarPath(_currentFilePath);
        if (sidecar is null)
            return;
        try
        {
            // The sidecar is a full bundle of the current manifest, assets, ROMs and profile, so
            // it can be read back like any saved layout.
            var bundle = new LayoutBundle(BuildCurrentManifest(), _document.Assets, _document.Roms, null)
            {
                ProfileJson = _document.ProfileJson,
            };
            LayoutBundleWriter.WriteFile(bundle, sidecar);
            // The flag is cleared only after a successful write, so a failed write is retried on
            // the next tick.
            _autosaveDirty = false;
        }
        catch
        {
            // Autosave is best-effort; a failure just tries again next tick.
        }
    }

    /// <summary>
    /// Remove the autosave sidecar of the current file, if there is one.
    /// </summary>
    internal void DeleteAutosaveSidecar()
    {
        // With no current file there is no sidecar path, so the method does nothing.
        var sidecar = SidecarPath(_currentFilePath);
        if (sidecar is null)
            return;
        try
        {
            if (File.Exists(sidecar))
                File.Delete(sidecar);
        }
        catch
        {
            // Best-effort cleanup; a stale sidecar only causes one recovery prompt.
        }
    }

    /// <summary>
    /// Subscribe to the root grid's loading so the recovery check runs after
    /// the main window is up.
    /// </summary>
    internal void RegisterRecoveryCheck()
    {
        // The check waits for Loaded so that any recovery prompt has a loaded visual tree to
        // appear on.
        RootGrid.Loaded += OnRootGridLoadedForRecovery;
    }

    /// <summary>
    /// Load the autosave sidecar through the normal layout-loading path but
    /// keep the user's original file path, then drop the sidecar.
    /// </summary>
    private void RestoreFromSidecar(string sidecarPath)
    {
        // The cache folder is keyed by the manifest Id, so the restored layout shares its asset
        // cache with the original file.
        var bundle = LayoutBundleReader.ReadFile(sidecarPath);
        var cacheDir = System.IO.Path.Combine(
            DorrorenStorage.DataDirectory, "layout-cache", bundle.Manifest.Id);
        _document = Rendering.LayoutDocument.Load(
            bundle, _document.Catalogue, cacheDir);
        ClearSelection();
        ResetCabinet();

        // The undo and redo history refers to the document that was just replaced, so it is
        // discarded.
        _undo.Clear();
        _redo.Clear();
        _baselineManifest = _document.Manifest;
        InitialiseSkinState(_baselineManifest);
        BuildCabinetFrom(ActiveSkinManifest(), true);
        // The restored content is marked dirty because it differs from the file on disk, while the
        // autosave flag is clear because it matches the sidecar being deleted; _currentFilePath is
        // left untouched, so a later save writes to the original file.
        _dirty = true;
        _autosaveDirty = false;
        UpdateTitle();
        UpdatePropertyPanel();
        DeleteAutosaveSidecar();
    }


    /// <summary>
    /// For example, a tag of Main gives "[Main] "; with no checkout the prefix is empty.
    /// </summary>
    private string BuildTagPrefix =>
        _buildTag is null ? string.Empty : $"[{_buildTag}] ";

    private string DebugTagPrefix =>
        _debuggerAttached ? "[Debug] " : string.Empty;

    private static bool ResolveDebuggerAttached()
    {
        try
        {
            // Either the managed debugger flag or the native IsDebuggerPresent check counts as
            // attached; any failure reports not attached.
            return System.Diagnostics.Debugger.IsAttached || IsDebuggerPresent();
        }
        catch
        {
            return false;
        }
    }

    private static string? CheckoutRootPath => _checkoutRoot?.FullName;

    /// <summary>
    /// The working tree containing the launching executable, found by walking
    /// upwards until a .git file (a worktree's pointer) or directory appears.
    /// Null when the app runs from an install rather than a checkout.
    /// </summary>
    private static DirectoryInfo? ResolveCheckoutRoot()
    {
        try
        {
            // The walk starts at the executable's folder and stops at the first ancestor with
            // .git, or at the filesystem root where Parent is null.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir is not null)
            {
                var git = Path.Combine(dir.FullName, ".git");
                if (File.Exists(git) || Directory.Exists(git))
                    return dir;
                dir = dir.Parent;
            }
        }
        catch
        {
            // Any unexpected path error simply means no checkout is reported.
        }
        return null;
    }

    private static string? ResolveBuildTag()
    {
        var checkout = _checkoutRoot;
        if (checkout is null)
            return null;
        // Inside a folder named DORROREN.worktrees, the worktree's own folder name becomes the tag; a
        // checkout folder named DORROREN is tagged Main; any other checkout uses its folder name.
        if (string.Equals(checkout.Parent?.Name, "DORROREN.worktrees", StringComparison.OrdinalIgnoreCase))
            return checkout.Name;
        if (string.Equals(checkout.Name, "DORROREN", StringComparison.OrdinalIgnoreCase))
            return "Main";
        return checkout.Name;
    }

    /// <summary>
    /// Load the configured startup layout, or else the startup engine; with
    /// neither, start inert. A broken file becomes an inert startup instead of
    /// taking the app down.
    /// </summary>
    private Rendering.LayoutDocument LoadLayoutDocument()
    {
        // A configured startup layout takes priority over the engine bundle; with neither present,
        // the inert document is returned without any error.
        var engine = StartupBundlePath() ?? FindStartupEngineBundle();
        if (engine is null)
            return LoadInertSeedDocument();
        try
        {
            return LoadBundleDocument(engine);
        }
        catch (Exception ex)
        {
            // FallBackToInertSeed always appends its message to _startupLoadError, so the earlier
            // value is saved first and restored when the engine was being loaded, which drops the
            // engine's detail.
            var preExisting = _startupLoadError;
            var inert = FallBackToInertSeed(engine, ex);
            // When the engine rather than a configured startup layout
            // failed, keep the earlier error message.
            if (StartupBundlePath() is null)
                _startupLoadError = preExisting;
            return inert;
        }
    }

    /// <summary>
    /// The startup layout would not open: say so and start inert. Nothing on
    /// disk is modified.
    /// </summary>
    private Rendering.LayoutDocument FallBackToInertSeed(string? bundlePath, Exception ex)
    {
        // Clear any multi-node state so an inert start inherits none.
        _multiNodeBundlePath = null;
        // These fields are all reset, so a half-loaded multi-node layout cannot leave master,
        // slave or club state behind in the inert document.
        _masterCanvasAspect = 0;
        _slaveStationAspects = null;
        _oneWindowClub = false;
        _clubStationBundles = null;
        _isMultiNodeMaster = false;
        _active.IsMasterBox = false;

        // The message names the file when a path is given, and otherwise blames the engine build;
        // it includes the exception text.
        var detail = bundlePath is null
            ? "The startup engine could not be built:\n\n" + ex.Message
            : $"The layout \"{Path.GetFileName(bundlePath)}\" could not be opened:\n\n{ex.Message}";
        // Messages build up instead of replacing each other, separated by a blank line, so an
        // earlier startup problem is kept alongside this one.
        _startupLoadError = _startupLoadError is null ? detail : _startupLoadError + "\n\n" + detail;
        return LoadInertSeedDocument();
    }

    /// <summary>
    /// Once the window is up: an autosave sidecar beside the layout means edits were not saved
    /// last time (saving, reverting and a clean close delete it); the user may restore them (the
    /// layout keeps its path and is dirty) or discard them (the sidecar is deleted).
    /// </summary>
    private async void OnRootGridLoadedForRecovery(object sender, RoutedEventArgs e)
    {
        RootGrid.Loaded -= OnRootGridLoadedForRecovery;
        string? sidecar = SidecarPath(_currentFilePath);
        if (sidecar is null || !File.Exists(sidecar) || _arcadeChild)
        {
            return;
        }
        DateTime savedAt = File.GetLastWriteTimeUtc(sidecar);
        bool restore = await ConfirmAsync(
            "Restore unsaved changes?",
            $"DORROREN closed before the changes to {Path.GetFileName(_currentFilePath)} were saved. An autosave from {FormatLocalStamp(savedAt)} is available.",
            "Restore",
            "Discard");
        try
        {
            if (restore) RestoreFromSidecar(sidecar);
            else DeleteAutosaveSidecar();
        }
        catch (Exception ex)
        {
            await ShowErrorDialogAsync("Could not restore the autosave", ex.Message);
        }
    }
}
