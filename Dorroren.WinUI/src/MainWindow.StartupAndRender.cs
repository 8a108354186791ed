/*
 * Runs the emulator's main window: it sets the window's chrome, size and position, builds the
 * emulated host and its sound wiring, opens the startup layout or shows the welcome screen, and
 * draws every node on each composition frame. The constructor fixes the startup order: the host
 * exists before sounds, club stations and the cabinet are built, and the render loop is hooked
 * last. Per-node work goes through the _active context, which RenderNode swaps in and restores, so
 * one render method serves the master and each club station. A window subclass stops frame
 * rendering while the window is minimised and starts it again on restore, and it also handles
 * resizing and display changes. Recent-file, close and button-press handlers update shared
 * settings and per-host press times.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using WinRT.Interop;
using Dorroren.Core;
using Dorroren.Layout;
using Dorroren.Layout.Arcade;
using Dorroren.WinUI.Controls;
using Dorroren.WinUI.Rendering;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;

namespace Dorroren.WinUI;

public sealed partial class MainWindow : Window
{
    private const uint WM_ENTERSIZEMOVE = 0x0231;
    private const uint WM_DISPLAYCHANGE = 0x007E;
    private nint _hwnd;
    private bool _arcadeChild;
    private bool _oneWindowClub;
    private bool _renderFaulted;
    private bool _renderingPaused;
    private System.Runtime.GCLatencyMode? _priorLatencyMode;
    private LampBankViewModel[]? _lampBanks;
    private bool _lampMatrixShown;
    private byte[]? _lastLamps;
    private bool _stablePainted;
    private bool _lastIsStable;

    private void OnWelcomeClearRecentClick(object sender, RoutedEventArgs e)
    {
        // Clears the stored list, saves it, then rebuilds both the Open Recent menu and the
        // welcome list so the two views stay the same.
        _settings.RecentFiles.Clear();
        SaveSettings();
        RebuildOpenRecentMenu();
        RefreshWelcomeRecent();
        StatusText.Text = "Recent files cleared.";
    }

    private async void OnWelcomeRecentItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not RecentEntry entry) return;

        // A recent entry whose file has gone is dropped from the list instead of opened.
        if (!File.Exists(entry.FullPath))
        {
            // The comparison ignores case, so every stored copy of the path is removed, including
            // copies that differ only in letter case.
            _settings.RecentFiles.RemoveAll(p => string.Equals(p, entry.FullPath, StringComparison.OrdinalIgnoreCase));
            SaveSettings();
            RebuildOpenRecentMenu();
            RefreshWelcomeRecent();
            StatusText.Text = "Removed missing file: " + entry.FileName;
            return;
        }

        await OpenRecentPathAsync(entry.FullPath);
    }

    private async Task CloseLayoutAsync()
    {
        // A visible welcome screen means no layout is open, so there is nothing to close.
        if (WelcomeOverlay.Visibility == Visibility.Visible) return;

        // If any node has unsaved changes, the user must agree to discard them. Cancelling leaves
        // every node open and unchanged.
        if (AllNodes().Any(n => n.Item1.Dirty) && !await ConfirmDiscardAsync())
            return;

        // Returns to the body view before the station contexts are cleared.
        if (_activeStation is not null)
            SetActiveView(BodyView);

        // Pauses all hosts first so that no machine keeps running while its cabinet is reset.
        foreach (EmulatorHost host in AllNodeHosts())
            host.Paused = true;

        // Nodes are reset in the reverse of AllNodes' order. WithNode runs each reset against that
        // node, so the per-node selection, cabinet, autosave sidecar, path and dirty flag are
        // cleared for every node and not just the active one.
        foreach (var node in Enumerable.Reverse(AllNodes()))
        {
            WithNode(node.Item1, node.Item2, () =>
            {
                ClearSelection();
                ResetCabinet();
                DeleteAutosaveSidecar();
                _currentFilePath = null;
                _dirty = false;
            });
        }

        // These flags cover the whole window, so they are reset only once, after every node has
        // been cleared.
        _autosaveDirty = false;
        _layoutOpen = false;
        RebuildCabinetStyleMenu();
        UpdateStatsPanelVisibility();
        UpdateTitle();
        UpdatePropertyPanel();
        StatusText.Text = "Layout closed.";
        ShowWelcome();
    }

    // Static reference to the live main window.
    internal static MainWindow? Instance { get; private set; }

    // Arcade child mode: spawned processes to terminate when the master exits.
    private readonly List<Process> _arcadeProcesses = new();

    /// <summary>
    /// Filled once by the field initializer, before the constructor body runs.
    /// </summary>
    private readonly string _buildTag = ResolveBuildTag();

    private double _spriteAssetScale = 1.0;

    // Station numbers of the current link group; empty while unlinked.
    private int[] _lastLinkedStationNumbers = Array.Empty<int>();

    // Reverse lookups for key-held routing and input dispatch.
    private readonly Dictionary<(int Code, int Export), CabinetButton> _buttonKeyMap = new();
    /// <summary>
    /// Coin counterpart of _buttonKeyMap, keyed the same way by (Code, Export).
    /// </summary>
    private readonly Dictionary<(int Code, int Export), CoinDenomination> _coinKeyMap = new();

    // Physical key code held down per button, with the time of the key-down.
    private readonly Dictionary<int, (EmulatorHost Host, CabinetButton Button, DateTime DownAt)> _heldButtonKeys = new();
    private readonly HashSet<int> _heldCoinKeys = new();
    private readonly List<KeyboardAccelerator> _layoutAccelerators = new();
    // Key chords handled by OnLayoutKeyDownFallback.
    private readonly HashSet<(int Code, int Export)> _fallbackKeyChords = new();

    private readonly List<LayoutElement> _clipboard = new();
    // Views of the club stations beyond the master, in order.
    private readonly List<CabinetView> _stationViews = new();
    private readonly List<EmulatorHost> _stationHosts = new();
    // Per-station node contexts in the same order as _stationHosts.
    private readonly List<NodeContext> _stationContexts = new();
    // Registered cabinet numbers of the stations, parallel to _stationViews and _stationHosts.
    private int[] _clubStationNumbers = System.Array.Empty<int>();
    private readonly Dictionary<CabinetView, FrameworkElement> _nodeUnderbars = new();
    private readonly List<DiagnosticsPanel> _stationStatsPanels = new();
    private int _turntableFrom = 1;

    private readonly LearnMode _learnMode = new();

    private readonly List<EditorElement> _selected = new();
    private readonly SolidColorBrush _adornerSelected = new(Windows.UI.Color.FromArgb(255, 240, 180, 41));
    private readonly List<HashSet<string>> _groups = new();
    private readonly List<Line> _guideLines = new();
    /// <summary>
    /// The node context that per-node code reads. The constructor saves the starting value as the
    /// master context, and RenderNode swaps it for the duration of one node's render.
    /// </summary>
    private NodeContext _active = new();

    private readonly double[] _probeLastPositions = new double[3];
    private readonly GcEventProbe _gcProbe = new GcEventProbe();

    private readonly System.Collections.Generic.Dictionary<Handle, CursorHandle> _handles = new();
    private EditorSettings _settings = new();

    private readonly List<FrameworkElement> _toolbarCanonical = new();
    private readonly List<FrameworkElement> _toolbarCommands = new();
    private readonly Dictionary<FrameworkElement, bool> _toolbarModeVisible = new();
    private readonly Dictionary<FrameworkElement, double> _toolbarWidth = new();
    private string _toolbarLayoutSignature = string.Empty;

    // Brushes of the stable light, built once.
    private readonly SolidColorBrush _stableOn = new(Windows.UI.Color.FromArgb(255, 76, 194, 76));
    private readonly SolidColorBrush _stableOff = new(Windows.UI.Color.FromArgb(255, 154, 74, 68));

    /// <summary>
    /// The constructor registers the master host and its sound director with this pump.
    /// </summary>
    private readonly MachineSoundPump _machineSoundPump = new();

    // press start time per held button
    private readonly Dictionary<(EmulatorHost host, CabinetButton button), DateTime> _pressStart = new();

    // time of the last pointer press per button
    private readonly Dictionary<(EmulatorHost host, CabinetButton button), DateTime> _pointerRecentAt = new();
    public MainWindow()
    {
        // Set first so that code reached from the rest of construction can already find the window
        // through Instance.
        Instance = this;
        InitializeComponent();
        // The master context is the body in the single-window case.
        _masterContext = _active;
        _active.StatsPanel = StatsPanel;
        _cabinetEffects = new CabinetEffects(() => _settings);
        ConfigureWindow();
        RegisterDumpAccelerator();

        // Fallbacks for the accelerated layout commands; true also receives handled events.
        RootGrid.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(OnLayoutKeyDownFallback), true);
        RootGrid.AddHandler(UIElement.KeyUpEvent, new KeyEventHandler(OnLayoutKeyUpFallback), true);

        Activated += OnWindowActivated;
        GuardMenuBarFocus();
        // A layout counts as ready only when a startup bundle exists and a current file path is
        // set once the document has loaded.
        bool hasStartupBundle = StartupBundlePath() is not null;

        _document = LoadLayoutDocument();
        bool layoutReady = hasStartupBundle && _currentFilePath is not null;

        RegisterDipOverrides();

        InitialiseLogging();

        // If the host cannot be built for the loaded layout, the document falls back to the inert
        // seed, the layout is marked not ready and a second host is built. The second construction
        // has no catch, so a failure there propagates out of the constructor.
        try { _host = new EmulatorHost(_startupGameRom, _startupSoundRom, _startupBatteryPath, _startupProfile, _startupDipSwitches, _startupGamePageBRom); }
        catch (Exception ex)
        {
            _document = FallBackToInertSeed(_currentFilePath, ex);
            layoutReady = false;
            _host = new EmulatorHost(_startupGameRom, _startupSoundRom, _startupBatteryPath, _startupProfile, _startupDipSwitches, _startupGamePageBRom);
        }
        // The sound director needs the host's sound, cabinet, display and payout sources, so it
        // can only be built once _host exists.
        _machineSoundDirector = new MachineSoundDirector(
            _host.MachineSounds, new MachineSoundBank(),
            _host.Cabinet, _host.SlideFromBankDisplay, _host.PayoutFromTubes);
        _machineSoundDirector.ExtraStateProvider = () => _host.OkiStateLine;
        _machineSoundPump.Register(_host, _machineSoundDirector);
        // A refused coin plays its sound unless the machine runs in turbo.
        _host.CoinRefused = () => { if (!_host.EffectiveTurbo) _machineSoundDirector.NotifyCoinRefused(); };
        CrashBreadcrumb.SetRom(_host.RomName);
        _host.GeorgeStoppedOnDrift += () => OnGeorgeStoppedOnDrift(_host);
        _host.GeorgeStoppedOnSpinLimit += () => OnGeorgeStoppedOnSpinLimit(_host);
        _host.GeorgeStoppedOnMachineStuck += () => OnGeorgeStoppedOnMachineStuck(_host);
        // Loads the stored DIP settings for this ROM, looked up by the host's RomSha.
        _host.RefreshDipPlan(_dipStore.Get(_host.RomSha));

        _baselineManifest = _document.Manifest;
        _layoutOpen = layoutReady;
        InitialiseSkinState(_baselineManifest);
        // Club station hosts must exist before the cabinet is built and before the first frame is
        // drawn, because RenderSnapshot renders every entry in _stationContexts.
        if (_oneWindowClub)
        {
            // Station hosts are registered before the first render.
            InitialiseClubHosts();
        }
        if (layoutReady)
            BuildCabinetFrom(ActiveSkinManifest(), true);
        InitialiseEditor();
        UpdateClubMenuState();

        StatusText.Text = layoutReady ? _host.Status : "Open a layout to start the cabinet.";
        UpdateTitle();
        if (layoutReady) ApplyScratchSessionMarker();
        UpdateStatusBar();

        // Restore the resume state in single-node mode; on failure boot normally with the notice shown.
        if (layoutReady && !_isMultiNodeMaster && !_oneWindowClub)
        {
            ApplySaveGameStateOnFinish();
            if (_host.TryRestoreResumeState())
                StatusText.Text = "Resumed where you left off. Ctrl+R reboots the machine.";
            else if (_host.ResumeNotice is { } resumeNotice)
                StatusText.Text = $"{resumeNotice} Booting normally.";
        }

        // A battery notice replaces any resume message that was set above.
        if (_host.BatteryNotice is { } batteryNotice)
            StatusText.Text = batteryNotice;

        // The host starts even when no layout is ready. In that case the else branch below pauses
        // it at once.
        _host.Start();
        StartPacDrive();
        if (_oneWindowClub) StartClubStations();
        StartAutosaveTimer();
        RegisterRecoveryCheck();
        RegisterStartupLoadErrorCheck();
        RegisterSettings();
        ApplyMultiNodeMasterWindowPlacement();
        RegisterUpdateChecks();
        RegisterDockSplitters();

        if (layoutReady)
        {
            AddRecentFile(_currentFilePath);
            if (IsArcadeGeorgeRequested()) SetGeorge(true);
            // --kiosk enters full-screen kiosk mode; an arcade child enters the chromeless mode.
            if (IsKioskRequested()) EnterKiosk();
            else if (_arcadeChild) EnterArcadeChromeless();
        }
        else
        {
            // With no layout, the path is cleared, the machine is paused and the welcome screen
            // offers recent files.
            _currentFilePath = null;
            _host.Paused = true;
            ShowWelcome();
        }

        Closed += OnWindowClosed;
        AppWindow.Closing += OnAppWindowClosing;
        // The frame loop, the low-latency GC mode and the minimise gate come last, so the first
        // frame only runs after the host, the cabinet and the settings are all in place.
        Microsoft.UI.Xaml.Media.CompositionTarget.Rendering += OnCompositionRendering;
        EnterRenderLatencyMode();
        InstallRenderGate();
    }

    private void OnCompositionRendering(object? sender, object e)
    {
        // The heartbeat is recorded before the fault check, so it keeps being recorded on every
        // callback that reaches this handler.
        CrashBreadcrumb.UiBeat();
        // A guard for a callback that was already queued when the handler was removed after a
        // fault.
        if (_renderFaulted) return;
        try { RenderSnapshot(); }
        catch (Exception ex)
        {
            // Stop the render loop after the first failure and report it.
            _renderFaulted = true;
            CrashLog.AppendUnhandled("RenderLoop", ex);
            Microsoft.UI.Xaml.Media.CompositionTarget.Rendering -= OnCompositionRendering;
            // The status update has its own try because the text block may already be gone while
            // the window is being torn down.
            try { StatusText.Text = "Render loop stopped after an error - see crash.log."; } catch { /* teardown */ }
        }
    }

    private void InstallRenderGate()
    {
        _hwnd = WindowNative.GetWindowHandle(this);
        // The delegate is kept in a field so the garbage collector does not collect it while
        // native code still holds a pointer to it.
        _windowProc = new SubclassProc(RenderGateSubclassProc);
        SetWindowSubclass(_hwnd, _windowProc, RenderGateSubclassId, UIntPtr.Zero);
    }

    // Pauses rendering while the window is minimised and resumes it on restore; also keeps
    // resizing to the aspect ratio and the window on screen after a display change.
    private nint RenderGateSubclassProc(nint hWnd, uint uMsg, nuint wParam, nint lParam, nuint uIdSubclass, nuint dwRefData)
    {
        if (uMsg == 0x0005) // WM_SIZE
        {
            switch (wParam.ToUInt32())
            {
                case 1: PauseRendering(); break;             // minimised
                case 0: case 2: ResumeRendering(); break;    // restored / maximised
            }
        }
        else if (uMsg == WM_ENTERSIZEMOVE) CaptureResizeAspect();
        else if (uMsg == WM_SIZING && ConstrainResizeToAspect(wParam, lParam)) return 1;
        else if (uMsg == WM_DISPLAYCHANGE) DispatcherQueue.TryEnqueue(() => WindowPlacement.EnsureOnScreen(AppWindow));
        // Every message that is not handled above, including those processed here, goes on to the
        // default subclass procedure.
        return DefSubclassProc(hWnd, uMsg, wParam, lParam);
    }

    private void PauseRendering()
    {
        // Pause and resume each check the flag, so repeated messages are ignored. Without this, a
        // second += would subscribe the render handler twice and each frame would be drawn twice.
        if (_renderingPaused) return;
        Microsoft.UI.Xaml.Media.CompositionTarget.Rendering -= OnCompositionRendering;
        ExitRenderLatencyMode();
        _renderingPaused = true;
    }

    private void ResumeRendering()
    {
        if (!_renderingPaused) return;
        Microsoft.UI.Xaml.Media.CompositionTarget.Rendering += OnCompositionRendering;
        EnterRenderLatencyMode();
        _renderingPaused = false;
        // Repaint at once so the restored window shows a current frame.
        if (!_renderFaulted) RenderSnapshot();
    }

    private void EnterRenderLatencyMode()
    {
        // Only the first enter saves the previous GC mode. A repeated enter therefore cannot
        // overwrite the saved value with SustainedLowLatency, and a single exit restores the real
        // previous mode.
        if (_priorLatencyMode is not null) return;
        _priorLatencyMode = GCSettings.LatencyMode;
        GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
    }

    private void ExitRenderLatencyMode()
    {
        if (_priorLatencyMode is null) return;
        GCSettings.LatencyMode = _priorLatencyMode.Value;
        _priorLatencyMode = null;
    }

    internal void BringToForeground()
    {
        IntPtr ourHwnd = WindowNative.GetWindowHandle(this);

        ShowWindow(ourHwnd, 5); // SW_SHOW

        // Briefly topmost, then back to the user's always-on-top setting.
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            // Setting topmost and then restoring the user's setting raises the window in the
            // z-order without keeping it pinned.
            presenter.IsAlwaysOnTop = true;
            presenter.IsAlwaysOnTop = _settings.AlwaysOnTop;
        }

        IntPtr foreground = GetForegroundWindow();
        // Nothing more is needed when this window is already in the foreground.
        if (foreground == ourHwnd) return;

        uint foregroundThread = GetWindowThreadProcessId(foreground, out _);
        uint ourThread = GetCurrentThreadId();
        // Attach to the foreground thread only when it is a different thread.
        bool attached = foregroundThread != ourThread
            && AttachThreadInput(ourThread, foregroundThread, true);

        // While the input states are attached, this thread shares the foreground thread's input
        // state, which lets the foreground change take effect. The detach below runs only if the
        // attach succeeded.
        SetForegroundWindow(ourHwnd);
        BringWindowToTop(ourHwnd);

        if (attached)
            AttachThreadInput(ourThread, foregroundThread, false);
    }

    private void ConfigureWindow()
    {
        try
        {
            // A missing icon file is skipped without error. Any exception from setting the icon is
            // logged, and window setup continues.
            string iconPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
            if (File.Exists(iconPath))
                AppWindow.SetIcon(iconPath);
        }
        catch (Exception ex)
        {
            CrashLog.AppendUnhandled("MainWindow.SetIcon", ex);
        }

        // A --window launch is an arcade child: borderless, at the rectangle it was given.
        if (TryGetArcadeWindowRect(out Windows.Graphics.RectInt32 arcadeRect))
        {
            _arcadeChild = true;
            DorrorenWindowChrome.MakeBorderless(this);
            // An arcade child takes its rectangle as given and skips the title bar, DPI sizing and
            // centring below.
            AppWindow.MoveAndResize(arcadeRect);
            return;
        }

        ExtendsContentIntoTitleBar = true;
        if (TitleBarDragRegion is not null)
            SetTitleBar(TitleBarDragRegion);
        DorrorenWindowChrome.ApplyDarkCaptionButtons(this);
        DorrorenWindowChrome.TryApplyMica(this);

        // Size against the window's monitor DPI.
        uint dpi = GetDpiForWindow(WindowNative.GetWindowHandle(this));
        // Sizes are given for 96 DPI and scaled. For example, at 144 DPI the scale is 1.5, so the
        // window is 1515 by 1222 and the minimum is 840 by 630. A DPI of zero falls back to a
        // scale of 1.
        double scale = dpi > 0 ? dpi / 96.0 : 1.0;
        int width = (int)(1010 * scale);
        int height = (int)(815 * scale);
        AppWindow.Resize(new Windows.Graphics.SizeInt32(width, height));
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = (int)(560 * scale);
            presenter.PreferredMinimumHeight = (int)(420 * scale);
        }
        RootGrid.SizeChanged += (_, _) => UpdateTitleBarRightInset();

        if (IsOffScreenRequested())
        {
            AppWindow.Move(new Windows.Graphics.PointInt32 { X = 32000, Y = 32000 });
            return;
        }
        DisplayArea display = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary);
        // Centres the window in the work area. Math.Max keeps the left or top edge at the work
        // area's edge when the window is larger than the area.
        int x = display.WorkArea.X + Math.Max(0, (display.WorkArea.Width - width) / 2);
        int y = display.WorkArea.Y + Math.Max(0, (display.WorkArea.Height - height) / 2);
        AppWindow.Move(new Windows.Graphics.PointInt32 { X = x, Y = y });
    }

    private void ApplyMultiNodeMasterWindowPlacement()
    {
        // Applies only to a multi-node master window that runs as a plain desktop window, so it is
        // skipped for arcade children, one-window clubs, off-screen runs and kiosk runs.
        if (!_isMultiNodeMaster || _arcadeChild || _oneWindowClub || IsOffScreenRequested() || IsKioskRequested())
            return;

        try
        {
            DisplayArea display = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary);
            var work = display.WorkArea;
            int workWidth = Math.Max(1, work.Width);
            int workHeight = Math.Max(1, work.Height);
            Windows.Graphics.SizeInt32 size = AppWindow.Size;

            int width = _settings.WindowWidth > 0 ? _settings.WindowWidth : size.Width;
            int height = _settings.WindowHeight > 0 ? _settings.WindowHeight : size.Height;
            width = Math.Clamp(width, 1, workWidth);
            // The window keeps the stored width but takes half the stored height, and it is raised
            // by that half. Example: with a work area of 1920 by 1040 at the origin, 1000 by 800
            // stored and no stored position, x = 460, overlapHeight = 400, and fallbackY 120 - 400
            // is clamped to 0.
            int overlapHeight = Math.Clamp((int)Math.Round(height * 0.5), 1, workHeight);
            int x = _settings.WindowX >= 0
                ? _settings.WindowX
                : work.X + Math.Max(0, (work.Width - width) / 2);
            // Clamps x so the whole width stays inside the work area. If the window is wider than
            // the area, x is pinned to the area's left edge.
            x = Math.Clamp(x, work.X, work.X + Math.Max(0, work.Width - width));
            int fallbackY = work.Y + Math.Max(0, (work.Height - height) / 2);
            int y = _settings.WindowY >= 0 ? _settings.WindowY : fallbackY;
            y = Math.Clamp(y - overlapHeight, work.Y, work.Y + Math.Max(0, work.Height - overlapHeight));

            AppWindow.MoveAndResize(new Windows.Graphics.RectInt32 { X = x, Y = y, Width = width, Height = overlapHeight });
        }
        catch (Exception ex)
        {
            CrashLog.AppendUnhandled("MainWindow.ApplyMultiNodeMasterWindowPlacement", ex);
        }
    }

    private static bool IsOffScreenRequested()
    {
        // env mirror kept as a fallback
        if (CommandLineArgs.HasFlag("--offscreen")) return true;
        // Only the exact values "1", "true" and "TRUE" turn the mode on.
        string? value = Environment.GetEnvironmentVariable("DORROREN_OFFSCREEN");
        return value is "1" or "true" or "TRUE";
    }

    private static bool TryGetArcadeWindowRect(out Windows.Graphics.RectInt32 rect)
    {
        rect = default;
        // The value after --window is one "x,y,w,h" token.
        string[] args = Environment.GetCommandLineArgs();
        // Index 0 is the executable, and the last argument cannot be a flag followed by a value,
        // so the scan stops one early. The first --window with a value that parses wins, and a
        // value that does not parse is skipped so later ones can be tried.
        for (int i = 1; i < args.Length - 1; i++)
        {
            if (!string.Equals(args[i], "--window", StringComparison.OrdinalIgnoreCase)) continue;
            if (!ArcadeWindowArgument.TryParse(args[i + 1], out ArcadeCell cell)) continue;
            rect = new Windows.Graphics.RectInt32 { X = cell.X, Y = cell.Y, Width = cell.Width, Height = cell.Height };
            return true;
        }
        return false;
    }

    private static bool IsArcadeGeorgeRequested()
    {
        return CommandLineArgs.HasFlag("--george");
    }

    private static bool TryGetArcadeSoundOverride(out bool on)
    {
        on = false;
        string[] args = Environment.GetCommandLineArgs();
        // Looks for the first --sound followed by on or off, ignoring case. Any other value is
        // skipped and the scan goes on. If no valid pair is found, it returns false and on stays
        // false.
        for (int i = 1; i < args.Length - 1; i++)
        {
            if (!string.Equals(args[i], "--sound", StringComparison.OrdinalIgnoreCase))
                continue;
            if (string.Equals(args[i + 1], "on", StringComparison.OrdinalIgnoreCase)) { on = true; return true; }
            if (string.Equals(args[i + 1], "off", StringComparison.OrdinalIgnoreCase)) { on = false; return true; }
        }
        return false;
    }

    private static bool TryGetArcadeStatsOverride(out bool on)
    {
        on = false;
        string[] args = Environment.GetCommandLineArgs();
        // Works the same way as the --sound scan, but for --stats.
        for (int i = 1; i < args.Length - 1; i++)
        {
            if (!string.Equals(args[i], "--stats", StringComparison.OrdinalIgnoreCase))
                continue;
            if (string.Equals(args[i + 1], "on", StringComparison.OrdinalIgnoreCase)) { on = true; return true; }
            if (string.Equals(args[i + 1], "off", StringComparison.OrdinalIgnoreCase)) { on = false; return true; }
        }
        return false;
    }

    private void RenderSnapshot()
    {
        // Reset each frame and set by any node whose snapshot carries engineer text. In club mode,
        // stations render after the master, so the last station with text wins.
        _engineerTextThisFrame = null;
        if (!_oneWindowClub)
        {
            RenderNode(_active, updateChrome: true);
            ApplyEngineerFrame();
            return;
        }

        // Every node renders off its own host each frame; only the active one updates the chrome.
        RenderNode(_masterContext, updateChrome: ReferenceEquals(_masterContext, _active));
        // Each station passes updateChrome as true only when it is the active context, so exactly
        // one node updates the shared chrome.
        foreach (NodeContext station in _stationContexts)
            RenderNode(station, updateChrome: ReferenceEquals(station, _active));
        ApplyEngineerFrame();
    }

    private void RenderNode(NodeContext ctx, bool updateChrome)
    {
        NodeContext saved = _active;
        _active = ctx;
        // The finally restores the previous context even if rendering throws, so a failed node
        // never stays selected as _active.
        try { RenderNodeCore(updateChrome); }
        finally { _active = saved; }
    }

    private void RenderNodeCore(bool updateChrome)
    {
        CabinetSnapshot? snapshot = null;
        bool gotFreshSnapshot = false;

        if (_host.TryCaptureSnapshot(out CabinetSnapshot fresh))
        {
            snapshot = fresh;
            // The host returns the same snapshot between ticks; feed the smoother each one once.
            if (!ReferenceEquals(fresh, _lastSmootherSample))
            {
                // Feeds each distinct snapshot object to the smoother only once. A repeat of the
                // same object still renders, but gotFreshSnapshot stays false for the probe.
                _reelSmoother.AddSample(fresh.EmulatedUs, fresh.ReelPositions);
                _lastSmootherSample = fresh;
                gotFreshSnapshot = true;
            }
        }
        else if (_currSnapshot is not null)
        {
            // Between ticks with no capture, the last snapshot is drawn again. Before any snapshot
            // has arrived, the frame is skipped completely.
            snapshot = _currSnapshot;
        }
        else
        {
            return;
        }

        _currSnapshot = snapshot;

        if (snapshot.OxoEngineerText is not null)
            _engineerTextThisFrame = snapshot.OxoEngineerText;

        if (_oneWindowClub && ReferenceEquals(_active, _masterContext))
            UpdateClubTurntable(snapshot);

        var nowStopwatch = Stopwatch.GetTimestamp();
        // Converts stopwatch ticks to microseconds. The elapsed time is clamped to between 0 and
        // 0.1 s, so the first frame gives 0 and a 2-second stall, for example after a restore,
        // counts as only 0.1 s.
        long nowWallUs = (long)(nowStopwatch * (1_000_000.0 / Stopwatch.Frequency));
        double renderElapsedSeconds = _hasLastRenderWallUs
            ? Math.Clamp((nowWallUs - _lastRenderWallUs) / 1_000_000.0, 0, 0.1)
            : 0;
        _lastRenderWallUs = nowWallUs;
        _hasLastRenderWallUs = true;

        // Smoothed reel positions with the inertia model, unless in turbo or the smoother
        // has too little history; then the snapshot's positions are shown as they are.
        if (!_host.EffectiveTurbo && _reelSmoother.TryGetPositions(nowWallUs, _renderPositions))
        {
            _reelInertia.SetLandingFirmness(_settings.ReelStopFirmness);
            _reelInertia.Apply(nowWallUs, _renderPositions);
            // Velocities come from the inertia model only on the smoothed path. The raw path below
            // sets every velocity to zero.
            for (int i = 0; i < _renderVelocities.Length; i++)
                _renderVelocities[i] = _reelInertia.GetVelocity(i);

            if (updateChrome)
            {
                // Frame probing runs only for the node that owns the chrome, so club stations do
                // not add samples.
                ProbeFrame(nowWallUs, gotFreshSnapshot, _reelSmoother.LastQueryParked,
                    _reelSmoother.LastClockErrorUs);
            }
        }
        else
        {
            for (int i = 0; i < _renderPositions.Length; i++)
            {
                _renderPositions[i] = snapshot.ReelPositions[i];
                _renderVelocities[i] = 0;
            }
        }

        UpdateCabinet(snapshot, _renderPositions, _renderVelocities, renderElapsedSeconds, updateChrome);
        if (updateChrome) UpdateChrome(snapshot);
    }

    private void UpdateChrome(CabinetSnapshot snapshot)
    {
        // Set the stable indicator only when its value changes.
        if (!_stablePainted || snapshot.IsStable != _lastIsStable)
        {
            StableText.Text = snapshot.IsStable ? "Stable" : "Scanning";
            StableLight.Fill = snapshot.IsStable ? _stableOn : _stableOff;
            _lastIsStable = snapshot.IsStable;
            _stablePainted = true;
        }

        // ByteArrayEquals returns false while _lastLamps is null, so the first shown frame always
        // fills the lamp banks. The copy buffer is reallocated only when the lamp count changes.
        if (_lampMatrixShown && !ByteArrayEquals(snapshot.Lamps, _lastLamps))
        {
            UpdateLampBanks(snapshot.Lamps);
            if (_lastLamps is null || _lastLamps.Length != snapshot.Lamps.Length)
                _lastLamps = new byte[snapshot.Lamps.Length];
            Array.Copy(snapshot.Lamps, _lastLamps, snapshot.Lamps.Length);
        }
    }

    private static bool ByteArrayEquals(byte[] a, byte[] b)
    {
        // Only b may be null, and a null b counts as different. Arrays of different lengths are
        // never equal.
        if (b is null || a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
            if (a[i] != b[i]) return false;
        return true;
    }

    private void UpdateLampBanks(byte[] lamps)
    {
        // The bank list is rebuilt only when the number of lamp bytes changes, and each bank is
        // labelled with its index in hex, for example index 10 becomes "0x0A". Otherwise the
        // existing lamp view models are updated in place.
        if (_lampBanks is null || _lampBanks.Length != lamps.Length)
        {
            _lampBanks = lamps
                .Select((value, index) => LampBankViewModel.From($"0x{index:X2}", value, 0, 8))
                .ToArray();
            LampBanks.ItemsSource = _lampBanks;
            return;
        }

        for (int i = 0; i < lamps.Length; i++)
        {
            byte value = lamps[i];
            LampViewModel[] lampViews = _lampBanks[i].Lamps;
            for (int bit = 0; bit < lampViews.Length; bit++)
                lampViews[bit].IsLit = (value & (1 << bit)) != 0;
        }
    }

    private void OnPlayerButtonPressed(object sender, EmulatorHost host)
    {
        // A sender that does not map to a cabinet button is ignored, and no press reaches the
        // host.
        if (!TryGetButton(sender, out CabinetButton button)) return;
        DateTime now = DateTime.UtcNow;
        // Both the press-start map and the recent-pointer map get the same timestamp, which
        // replaces any earlier entry for this host and button, before the press is sent to the
        // host.
        _pressStart[(host, button)] = now;
        _pointerRecentAt[(host, button)] = now;
        host.PressButton(button);
    }
}
