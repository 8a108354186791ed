/*
 * Opens, validates and reloads layout bundles for the host window, and keeps per-node editor state
 * behind forwarding properties. It pins editor elements to the background picture with undoable
 * edits and runs a drag grip that resizes the play stats panel. Opening goes from OpenAsync to
 * ValidateAndOpenBundleAsync, which either relaunches the process through RelaunchWith or rebinds
 * in place through LoadLayoutFromBundle. The manifest, dirty flag, undo and redo lists and file
 * path all read and write through _active, so switching that context swaps all of them at once.
 * Photo anchoring takes a live frame from the first sized background element and maps anchored
 * boxes to and from it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dorroren.Core;
using Dorroren.Layout;

using Dorroren.WinUI.Controls;
using Dorroren.WinUI.Interop;
using Dorroren.WinUI.Rendering;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using Windows.UI.Core;

namespace Dorroren.WinUI;

/// <summary>
/// The DORROREN host surface: the emulator's framebuffer composed under the cabinet layout, with the
/// layout editor layer above it.
/// </summary>
public sealed partial class MainWindow : Window
{
    private const double PlayPanelMinSize = 80;
    private EditorElement? _statsPanelVm;
    private CursorHandle? _playGrip;
    private bool _playResizing;
    private Windows.Foundation.Point _playResizeStartPointer;
    private Windows.Foundation.Rect _playResizeStartRect;
    private Dorroren.WinUI.PacDrive.PacDriveController? _pacDrive;

    /// <summary>
    /// The manifest of the layout this window has open, held by the active node context.
    /// </summary>
    private LayoutManifest? _baselineManifest
    {
        // Nothing is cached on the window; every read and write goes straight to the active
        // context, so each node context keeps its own manifest.
        get => _active.BaselineManifest;
        set => _active.BaselineManifest = value;
    }
    /// <summary>
    /// The dirty flag, history lists and file path forward to the same context as the manifest, so
    /// they all change together when _active changes.
    /// </summary>
    private bool _dirty
    {
        get => _active.Dirty;
        set => _active.Dirty = value;
    }
    /// <summary>
    /// The getters return the context's own lists rather than copies, so the Clear calls below
    /// empty that context's history.
    /// </summary>
    private List<IEditAction> _undo => _active.Undo;
    private List<IEditAction> _redo => _active.Redo;
    private string? _currentFilePath
    {
        get => _active.CurrentFilePath;
        set => _active.CurrentFilePath = value;
    }

    /// <summary>
    /// The cabinet, document, render and editor state below belong to one node and forward to the
    /// active context in the same way, so a station swap (WithNode) swaps them all.
    /// </summary>
    private EmulatorHost _host { get => _active.Host; set => _active.Host = value; }
    private LayoutDocument _document { get => _active.Document; set => _active.Document = value; }
    private MachineSoundDirector? _machineSoundDirector { get => _active.MachineSoundDirector; set => _active.MachineSoundDirector = value; }
    private CabinetEffects? _cabinetEffects { get => _active.CabinetEffects; set => _active.CabinetEffects = value; }
    private CabinetSnapshot? _lastSmootherSample { get => _active.LastSmootherSample; set => _active.LastSmootherSample = value; }
    private CabinetSnapshot? _currSnapshot { get => _active.CurrSnapshot; set => _active.CurrSnapshot = value; }
    private long _lastRenderWallUs { get => _active.LastRenderWallUs; set => _active.LastRenderWallUs = value; }
    private bool _hasLastRenderWallUs { get => _active.HasLastRenderWallUs; set => _active.HasLastRenderWallUs = value; }
    private WinPlanPanel? _winPlanPanel { get => _active.WinPlanPanel; set => _active.WinPlanPanel = value; }
    private WinPlanArrangement _winPlanArrangement { get => _active.WinPlanArrangement; set => _active.WinPlanArrangement = value; }
    private IReadOnlyList<LampBinding> _winPlanRowLamps { get => _active.WinPlanRowLamps; set => _active.WinPlanRowLamps = value; }
    private IReadOnlyList<LampBinding> _winPlanValueLamps { get => _active.WinPlanValueLamps; set => _active.WinPlanValueLamps = value; }
    private byte? _lastDipForWinPlan { get => _active.LastDipForWinPlan; set => _active.LastDipForWinPlan = value; }
    private DiagnosticsPanel? _diagnosticsPanel { get => _active.StatsPanel; set => _active.StatsPanel = value; }
    private string _activeSkinId { get => _active.ActiveSkinId; set => _active.ActiveSkinId = value; }
    private LayoutManifest? _workingManifest { get => _active.WorkingManifest; set => _active.WorkingManifest = value; }
    private UIElement? _glassOverlay { get => _active.GlassOverlay; set => _active.GlassOverlay = value; }
    private LinearGradientBrush? _glassGlossBrush { get => _active.GlassGlossBrush; set => _active.GlassGlossBrush = value; }
    private int _glassGen { get => _active.GlassGen; set => _active.GlassGen = value; }
    private List<Action<CabinetSnapshot>>? _pendingUpdaters { get => _active.PendingUpdaters; set => _active.PendingUpdaters = value; }
    private ReelView? _pendingReelView { get => _active.PendingReelView; set => _active.PendingReelView = value; }
    private ReelView? _draggingReel { get => _active.DraggingReel; set => _active.DraggingReel = value; }
    private double _lastReelDragY { get => _active.LastReelDragY; set => _active.LastReelDragY = value; }
    private Dorroren.Core.Render.ReelMotionSmoother _reelSmoother => _active.ReelSmoother;
    private Dorroren.Core.Render.ReelInertia _reelInertia => _active.ReelInertia;
    private double[] _renderPositions => _active.RenderPositions;
    private double[] _renderVelocities => _active.RenderVelocities;
    private Dictionary<string, (ReelView ReelView, int ReelIndex)> _reelViewById => _active.ReelViewById;
    private System.Collections.ObjectModel.ObservableCollection<EditorElement> _editorElements => _active.EditorElements;
    private Dictionary<string, FrameworkElement> _controlById => _active.ControlById;
    private Dictionary<string, Rectangle> _adornerById => _active.AdornerById;
    private Dictionary<string, List<Action<CabinetSnapshot>>> _updatersById => _active.UpdatersById;

    /// <summary>
    /// The hardware catalogue the layout editor picks from, resolved from the startup profile.
    /// </summary>
    private HardwareCatalogue LoadCatalogue() => ResolveCatalogue(_startupProfile);

    /// <summary>
    /// Catalogue from the game's own profile when it declares hardware, otherwise empty.
    /// </summary>
    private static HardwareCatalogue ResolveCatalogue(RomProfile? profile)
    {
        // A hardware block whose five arrays are all empty is treated like a missing one, giving
        // an empty catalogue rather than one with a Rom but no parts.
        var hardware = profile?.Hardware;
        if (hardware is null ||
            (hardware.Lamps.Length == 0 && hardware.Buttons.Length == 0 &&
             hardware.Coins.Length == 0 && hardware.Reels.Length == 0 && hardware.Displays.Length == 0))
        {
            return new HardwareCatalogue();
        }

        return ToCatalogue(hardware);
    }

    /// <summary>
    /// Maps each profile DTO one-to-one into a catalogue record; only coins are filtered rather
    /// than copied straight across.
    /// </summary>
    private static HardwareCatalogue ToCatalogue(ProfileJson.HardwareDto hw) => new()
    {
        Rom = hw.Rom,
        Lamps = hw.Lamps.Select(l => new CatalogLamp(l.Port, l.Bit, l.Name, l.DefaultColour)).ToArray(),
        Buttons = hw.Buttons.Select(b => new CatalogButton(b.Id, b.DisplayName)).ToArray(),
        Coins = hw.Coins
            .Where(c => Enum.TryParse<CoinDenomination>(c.Denomination, ignoreCase: true, out _))
            .Select(c => new CatalogCoin(Enum.Parse<CoinDenomination>(c.Denomination, true), c.DisplayName))
            .ToArray(),
        Reels = hw.Reels.Select(r => new CatalogReel(r.Index, r.DisplayName)).ToArray(),
        Displays = hw.Displays.Select(d => new CatalogDisplay(d.Channel, d.Digits, d.Name)).ToArray(),
    };

    /// <summary>
    /// Load a full layout bundle into the editor: asset decode folder, dirty state, undo, then
    /// rebuild the cabinet under the manifest graph.
    /// </summary>
    private void LoadLayoutFromBundle(LayoutBundle bundle, string? filePath)
    {
        var catalogue = LoadCatalogue();
        // Decoded assets go to a folder keyed by the manifest id under the data directory, so two
        // bundles with the same id share one cache folder.
        var assetRoot = System.IO.Path.Combine(DorrorenStorage.DataDirectory, "layout-cache", bundle.Manifest.Id);
        _document = LayoutDocument.Load(bundle, catalogue, assetRoot);
        _baselineManifest = bundle.Manifest;
        _currentFilePath = filePath;
        // Both dirty flags are cleared, so a freshly loaded layout neither asks to discard changes
        // nor counts as pending for autosave.
        _dirty = false;
        _autosaveDirty = false;
        _layoutOpen = true;
        // Skin state is set up from the new baseline first, because the cabinet is then built from
        // ActiveSkinManifest().
        InitialiseSkinState(_baselineManifest);

        // The selection and the old cabinet are torn down before the rebuild from the new
        // manifest.
        ClearSelection();
        ResetCabinet();
        BuildCabinetFrom(ActiveSkinManifest(), true);
        // History is cleared after the rebuild, so actions recorded against the previous layout's
        // elements cannot be replayed onto the new ones.
        _undo.Clear();
        _redo.Clear();
        UpdatePropertyPanel();
        UpdateTitle();
        HideWelcome();
        // Opening always starts unpaused.
        _host.Paused = false;
        // A null filePath means a new layout, which skips ROM matching and DIP switches entirely.
        if (filePath is not null)
        {
            // Apply the bundle's DIP switches only when it is built for the game the host is
            // running - a mismatched bundle keeps the host's defaults.
            var romBytes = bundle.GameRom();
            // The comparison ignores case, so a stored hash in upper case still matches the hex
            // from AssetHash.Sha256Hex.
            if (romBytes is not null &&
                string.Equals(_host.RomSha, AssetHash.Sha256Hex(romBytes),
                    StringComparison.OrdinalIgnoreCase))
            {
                // A manifest with no DipSwitches applies 0; the win-plan panel is then rebuilt
                // from the host's own snapshot, not from the manifest value.
                _host.ApplyDipByte(bundle.Manifest.DipSwitches ?? 0);
                _winPlanPanel?.Update(BuildWinPlanRows(_host.SnapshotDipSwitches()));
                UpdateTitle();
            }
        }
        // Simulated low cash is always switched off on open, whatever the previous layout had.
        SetSimulateLowCash(false);

        StatusText.Text = filePath is not null ? $"Opened {System.IO.Path.GetFileName(filePath)}" : "New layout created.";
        // Track the loaded bundle in this window's recent-files list.
        AddRecentFile(filePath);
    }

    // Starts a fresh process on the given bundle and closes this window.
    internal void RelaunchWith(string bundlePath)
    {
        // Without a known executable path nothing happens and this window stays open.
        var exe = Environment.ProcessPath;
        if (exe is null) return;
        // Battery ownership is released before the new process is started, so the two processes
        // never hold it at the same time.
        _host.ReleaseBatteryOwnership();
        // With UseShellExecute off, ArgumentList passes the bundle path as one argument, spaces
        // included.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = exe,
            UseShellExecute = false,
            ArgumentList = { bundlePath }
        });
        Close();
    }

    // ----- Open / New -----

    private async Task OpenAsync()
    {
        // When there are unsaved changes, declining the discard prompt aborts before the picker
        // opens.
        if (_dirty && !await ConfirmDiscardAsync()) return;
        var file = FileDialog.PickSingleFile(_hwnd, LayoutsFolder(),
            new[] { ("DORROREN layout (*.dorroren)", "*.dorroren"), ("All files", "*.*") }, "Open layout");
        if (file == null) return;
        await ValidateAndOpenBundleAsync(file);
    }

    /// <summary>
    /// Checks run in order: the bundle is readable, it embeds a game ROM, and its profile
    /// validates. Each failure shows a dialog and returns without touching the current layout; only
    /// then is the open routed to a relaunch or a rebind.
    /// </summary>
    private async Task ValidateAndOpenBundleAsync(string path)
    {
        LayoutBundle bundle;
        try { bundle = LayoutBundleReader.ReadFile(path); }
        catch (Exception ex)
        {
            await ShowErrorDialogAsync("Could not open layout", $"The file could not be read as an DORROREN layout bundle:\n\n{ex.Message}");
            return;
        }
        var rom = bundle.GameRom();
        if (rom is null)
        {
            await ShowErrorDialogAsync("No game ROM in layout", "This layout bundle does not contain a game ROM (.rom or .bin file). Drop one into the .dorroren before opening.");
            return;
        }
        // Validate the embedded profile before relaunching into a window that would fail on it.
        try { BundleProfileLoader.LoadValidated(rom, bundle.ProfileJson); }
        catch (Exception ex)
        {
            await ShowErrorDialogAsync("Cannot open layout", ex.Message);
            return;
        }

        // A multi-node bundle always relaunches into a fresh process rather than rebinding.
        if (bundle.IsMultiNode)
        {
            // The path is recorded as recent before relaunching, because RelaunchWith closes this
            // window.
            AddRecentFile(path);
            RelaunchWith(path);
            return;
        }
        // A window that never opened a layout has nothing to rebind - it relaunches too.
        if (!_layoutOpen)
        {
            AddRecentFile(path);
            RelaunchWith(path);
            return;
        }

        // Rebinding the live cabinet only makes sense for the same game; a different game's
        // layout opens in its own process.
        var newSha = AssetHash.Sha256Hex(rom);
        // The current game hash is the first Game-role ROM in the baseline manifest. A manifest
        // with none leaves currentSha null, which falls through to rebinding, as do equal hashes.
        var currentSha = _baselineManifest.Roms
            .FirstOrDefault(r => r.Role == RomRole.Game)?.Sha256;
        if (currentSha is not null &&
            !string.Equals(newSha, currentSha, StringComparison.OrdinalIgnoreCase))
        {
            AddRecentFile(path);
            RelaunchWith(path);
            return;
        }

        // Same game, or no recorded game hash: rebind in place and keep the running host.
        LoadLayoutFromBundle(bundle, path);
    }

    internal void RegisterOpenNewAccelerators()
    {
        // The handlers are fire-and-forget; the returned tasks are discarded.
        AddAppKey(VirtualKey.O, VirtualKeyModifiers.Control, () => _ = OpenAsync());
        AddAppKey(VirtualKey.N, VirtualKeyModifiers.Control, () => _ = NewAsync());
    }

    private void StartPacDrive()
    {
        // Creates nothing without a host, and a second call keeps the existing controller.
        if (_host is null || _pacDrive is not null) return;
        _pacDrive = new Dorroren.WinUI.PacDrive.PacDriveController(_host, _settings.PacDrive);
    }

    private void ApplyPacDriveSettings()
    {
        // Pushes changed settings into the running controller, and does nothing when none was
        // started.
        _pacDrive?.Apply(_settings.PacDrive);
    }

    private void StopPacDrive()
    {
        // Nulling after Dispose lets the start method create a fresh controller later.
        _pacDrive?.Dispose();
        _pacDrive = null;
    }

    // ----- Photo anchoring (editor-side glue; geometry + model live in Dorroren.Layout) -----

    /// <summary>
    /// The picture's live on-screen frame, or <c>false</c> when the design has no picture or the
    /// picture's pixel size is not known yet.
    /// </summary>
    private bool TryGetLivePhotoFrame(out PhotoFrame frame)
    {
        // Only the first background element with an image, a known pixel size and a positive box
        // is used. Its result is returned even when the frame is unusable, so later backgrounds
        // are never tried.
        foreach (var vm in _editorElements)
        {
            if (vm.Source is not BackgroundElement { Image: { } imageName } bg) continue;
            // An element whose image has no pixel size yet is skipped.
            if (_document.PixelSize(imageName) is not var (pw, ph)) continue;
            if (vm.Width <= 0 || vm.Height <= 0) continue;
            // The frame fits the image's pixels into the element box according to bg.Fit.
            frame = PhotoAnchorGeometry.Frame(vm.X, vm.Y, vm.Width, vm.Height, bg.Fit, pw, ph);
            return frame.IsUsable;
        }
        frame = default;
        return false;
    }

    /// <summary>
    /// Recompute every anchored element's box from the picture's live frame, so an anchored
    /// part tracks the photo.
    /// </summary>
    private void RefreshAnchoredFromPhoto()
    {
        // Without a usable frame, anchored elements keep their last box.
        if (!TryGetLivePhotoFrame(out var frame)) return;
        var changed = false;
        foreach (var vm in _editorElements)
        {
            if (vm.Source.PhotoAnchor is not { } anchor) continue;
            if (vm.Source is BackgroundElement) continue; // a picture cannot be anchored to itself
            var (x, y, w, h) = PhotoAnchorGeometry.DeriveBox(anchor, frame);
            // Unchanged boxes are skipped, so handles are redrawn only when something actually
            // moved.
            if (x == vm.X && y == vm.Y && w == vm.Width && h == vm.Height) continue;
            vm.X = x; vm.Y = y; vm.Width = w; vm.Height = h;
            changed = true;
        }
        if (changed) UpdateHandles();
    }

    /// <summary>
    /// Pin the selection to the photo: each element's current box becomes normalized coordinates
    /// relative to the picture frame. One undoable action for the whole pin.
    /// </summary>
    private void PinSelectionToPhoto()
    {
        if (!TryGetLivePhotoFrame(out var frame)) return;
        var edits = new List<FormatEdit>();
        foreach (var vm in _selected)
        {
            if (vm.Source is BackgroundElement) continue;
            // The same geometry serves as both before and after, because pinning changes only the
            // source's anchor and not the box.
            var geom = Capture(vm);
            // The with expression makes a new record, so the old source stays intact in the edit
            // for undo.
            var src = vm.Source with
            {
                PhotoAnchor = PhotoAnchorGeometry.AnchorFor(vm.X, vm.Y, vm.Width, vm.Height, frame),
            };
            edits.Add(new FormatEdit(vm, vm.Source, src, geom, geom));
        }
        // A selection that is empty or holds only backgrounds adds no undo entry.
        if (edits.Count == 0) return;
        // The edits are applied to the live elements first and then recorded as one composite
        // action, so a single undo reverts the whole pin.
        foreach (var edit in edits) ApplyFormatEdit(edit, false);
        UpdateHandles();
        PushAction(new CompositeSourceEditAction(this, edits));
        StatusText.Text = edits.Count == 1
            ? "Pinned to the photo - it now follows the background wherever it goes."
            : $"Pinned {edits.Count} elements to the photo - they now follow the background wherever it goes.";
    }

    /// <summary>
    /// Unpin the selection: each element keeps its current on-screen box as plain geometry.
    /// </summary>
    private void UnpinSelectionFromPhoto()
    {
        var edits = new List<FormatEdit>();
        foreach (var vm in _selected)
        {
            // Only pinned elements produce an edit, so unpinning a selection with nothing pinned
            // records nothing.
            if (vm.Source.PhotoAnchor is null) continue;
            var geom = Capture(vm);
            var src = vm.Source with { PhotoAnchor = null };
            edits.Add(new FormatEdit(vm, vm.Source, src, geom, geom));
        }
        if (edits.Count == 0) return;
        foreach (var edit in edits) ApplyFormatEdit(edit, false);
        UpdateHandles();
        PushAction(new CompositeSourceEditAction(this, edits));
        StatusText.Text = edits.Count == 1
            ? "Unpinned from the photo."
            : $"Unpinned {edits.Count} elements from the photo.";
    }

    /// <summary>
    /// After a geometry edit that touched the picture, recompute the anchored elements; an
    /// anchored element that was moved or resized directly gets its anchor re-derived from its
    /// new box so the edit sticks.
    /// </summary>
    private void SyncPhotoGeometry(IReadOnlyList<EditorElement> changed)
    {
        // The refresh runs first, so anchored parts follow a moved picture before directly edited
        // parts are re-anchored against the same frame.
        if (changed.Any(vm => vm.Source is BackgroundElement)) RefreshAnchoredFromPhoto();
        if (!TryGetLivePhotoFrame(out var frame)) return;
        foreach (var vm in changed)
        {
            if (vm.Source is BackgroundElement) continue;
            // Only a part already pinned is re-anchored, from its current box against the frame.
            if (vm.Source.PhotoAnchor is null) continue;
            // Only the Source record is replaced; the box stays exactly as edited.
            vm.Source = vm.Source with
            {
                PhotoAnchor = PhotoAnchorGeometry.AnchorFor(vm.X, vm.Y, vm.Width, vm.Height, frame),
            };
        }
    }
    // ----- Play-panel resize grip (shown with a play stats panel) -----

    private void CreatePlayGrip()
    {
        // The grip starts collapsed and is shown only once a play stats panel is found.
        var accent = new SolidColorBrush(Windows.UI.Color.FromArgb(0xC0, 0xF0, 0xB4, 0x29));
        var ink = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x15, 0x11, 0x0B));
        _playGrip = new CursorHandle
        {
            Width = 16,
            Height = 16,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Visibility = Visibility.Collapsed,
            Content = new Rectangle { Fill = accent, Stroke = ink, StrokeThickness = 1, RadiusX = 3, RadiusY = 3 },
        };
        ToolTipService.SetToolTip(_playGrip, "Drag to resize the diagnostics panel");
        _playGrip.SetCursor(InputSystemCursorShape.SizeNorthwestSoutheast);
        // PointerCaptureLost shares the release handler, so a lost capture still ends the drag and
        // records the change.
        _playGrip.PointerPressed += OnPlayGripPressed;
        _playGrip.PointerMoved += OnPlayGripMoved;
        _playGrip.PointerReleased += OnPlayGripReleased;
        _playGrip.PointerCaptureLost += OnPlayGripReleased;
        PlayResizeOverlay.Children.Add(_playGrip);
    }

    /// <summary>
    /// Clearing the overlay removes every child, so the grip is added back to stay available for
    /// the next layout. The panel reference and the drag flag are reset with it.
    /// </summary>
    private void ResetPlayResizeOverlay()
    {
        _statsPanelVm = null;
        _playResizing = false;
        PlayResizeOverlay.Children.Clear();
        if (_playGrip is not null)
        {
            _playGrip.Visibility = Visibility.Collapsed;
            PlayResizeOverlay.Children.Add(_playGrip);
        }
        PlayResizeOverlay.Visibility = Visibility.Collapsed;
    }

    private void ConfigurePlayResizeGrip()
    {
        // The overlay matches the cabinet's size, so grip positions use the same coordinates as
        // the elements.
        PlayResizeOverlay.Width = CabinetCanvas.Width;
        PlayResizeOverlay.Height = CabinetCanvas.Height;
        // Only the first PlayTopology stats panel gets a grip.
        _statsPanelVm = _editorElements.FirstOrDefault(vm =>
            vm.Source is StatsPanelElement { Kind: StatsPanelKind.PlayTopology });
        UpdatePlayResizeGrip();
    }

    private void UpdatePlayResizeGrip()
    {
        if (_playGrip is null) return;
        // The grip and its overlay are hidden in edit mode or when there is no play panel.
        if (_statsPanelVm is null || _editMode)
        {
            _playGrip.Visibility = Visibility.Collapsed;
            PlayResizeOverlay.Visibility = Visibility.Collapsed;
            return;
        }
        var vm = _statsPanelVm;
        // The 16-pixel grip sits over the panel's bottom-right corner, pulled back by 8 so it
        // straddles the edge. A panel at (100,50) sized 200×120 puts the grip at (292,162).
        const double gripMargin = 8.0;
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(_playGrip, vm.X + vm.Width - gripMargin);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(_playGrip, vm.Y + vm.Height - gripMargin);
        _playGrip.Visibility = Visibility.Visible;
        PlayResizeOverlay.Visibility = Visibility.Visible;
    }

    private void OnPlayGripPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_editMode || _statsPanelVm is null || _playGrip is null) return;
        _playResizing = true;
        // The start pointer and start box are kept, so each move sizes from the original box
        // rather than adding up small steps.
        _playResizeStartPointer = e.GetCurrentPoint(PlayResizeOverlay).Position;
        _playResizeStartRect = new Windows.Foundation.Rect(
            _statsPanelVm.X, _statsPanelVm.Y, _statsPanelVm.Width, _statsPanelVm.Height);
        // Capturing the pointer keeps move events arriving after the cursor leaves the small grip.
        _playGrip.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void OnPlayGripMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_playResizing || _statsPanelVm is null) return;
        var current = e.GetCurrentPoint(PlayResizeOverlay).Position;
        var dx = current.X - _playResizeStartPointer.X;
        var dy = current.Y - _playResizeStartPointer.Y;
        var cabinetW = CabinetCanvas.Width;
        var cabinetH = CabinetCanvas.Height;
        // The maximum is the room left to the cabinet's right or bottom edge, but never below the
        // minimum, so Clamp's bounds stay ordered. With cabinet width 800, panel X 700, start
        // width 90 and dx +50, maxW is 100 and nextW clamps 140 down to 100, given a minimum under
        // 100.
        var maxW = Math.Max(PlayPanelMinSize, cabinetW - _statsPanelVm.X);
        var maxH = Math.Max(PlayPanelMinSize, cabinetH - _statsPanelVm.Y);
        var nextW = Math.Clamp(_playResizeStartRect.Width + dx, PlayPanelMinSize, maxW);
        var nextH = Math.Clamp(_playResizeStartRect.Height + dy, PlayPanelMinSize, maxH);
        _statsPanelVm.Width = nextW;
        _statsPanelVm.Height = nextH;
        UpdatePlayResizeGrip();
        e.Handled = true;
    }

    private void OnPlayGripReleased(object sender, PointerRoutedEventArgs e)
    {
        // The guard stops a capture-lost event that follows a normal release from pushing a second
        // change.
        if (!_playResizing) return;
        _playResizing = false;
        _playGrip?.ReleasePointerCapture(e.Pointer);
        if (_statsPanelVm is not null)
        {
            // The pre-drag box is handed over with the panel, so the whole drag becomes one
            // geometry change instead of one per move.
            var start = new Geom(
                _playResizeStartRect.X, _playResizeStartRect.Y,
                _playResizeStartRect.Width, _playResizeStartRect.Height, _statsPanelVm.Name);
            PushGeometryChange(new[] { (_statsPanelVm, start) });
        }
        e.Handled = true;
    }
}
