/*
 * Provides the editor-side logic of the main window: dragging one selected layout element's resize
 * handles, opening a rewind view of machine history, and keeping editor settings, window
 * placement, recent files and the active cabinet style in step with the UI. A resize is computed
 * from the rectangle and pointer position held at the start of the drag, and grid snapping plus
 * the undo record happen only on release. Settings live in one EditorSettings instance that is
 * reloaded from the JSON file at start-up, changed by the Apply and handler methods, and written
 * back through SaveSettings after each change. Cabinet styles are either the manifest's top-level
 * drawn elements or one of its skins. Before switching, the current editor elements are folded
 * into _workingManifest, and the menu and selector are then rebuilt from it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Windowing;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Dorroren.Core;
using Dorroren.Core.Diagnostics;
using Dorroren.Core.Input;
using Dorroren.Core.Paths;
using Dorroren.Core.Persistence;
using Dorroren.Layout;
using Dorroren.WinUI.Controls;
using Dorroren.WinUI.Services;
using System.IO.Compression;
using DevicePath = Dorroren.Core.Paths.DevicePath;
using Bitmap = Dorroren.Core.Bitmap;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using System.Text.Json;
using System.Linq;
using System.Reflection.Metadata;
using Path = System.IO.Path;

namespace Dorroren.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>Id of the drawn (Classic) cabinet style, which has no manifest skin entry.</summary>
    private const string DrawnSkinId = "drawn";
    private const string SkinArgument = "--skin";
    private const int MaxRecentFiles = 10;
    private bool _layoutOpen;
    private bool _isMultiNodeMaster;
    private bool _maintainAspect;
    private bool _windowRestoreDone;
    private bool _resizing;
    private Handle _resizeHandle;
    private Windows.Foundation.Point _resizeStartPointer;
    private Windows.Foundation.Rect _resizeStartRect;
    private Geom _resizeBefore;

    // ---- Single-node resize math ----------------------------------------
    private void OnHandleMoved(object sender, PointerRoutedEventArgs e)
    {
        // Only a drag of exactly one selected element is handled. Each move recomputes geometry
        // from the start rectangle plus the total pointer offset, so small per-event deltas do not
        // pile up.
        if (!_resizing || _selected.Count != 1) return;
        var start = _resizeStartRect;
        var pt = e.GetCurrentPoint(EditOverlay).Position;
        double dx = pt.X - _resizeStartPointer.X, dy = pt.Y - _resizeStartPointer.Y;
        // An edge handle raises one of these flags and a corner handle raises one horizontal and
        // one vertical flag. Edges whose flag is clear stay where they were at the start.
        bool movesLeft = _resizeHandle is Handle.Left or Handle.TL or Handle.BL;
        bool movesRight = _resizeHandle is Handle.Right or Handle.TR or Handle.BR;
        bool movesTop = _resizeHandle is Handle.Top or Handle.TL or Handle.TR;
        bool movesBottom = _resizeHandle is Handle.Bottom or Handle.BL or Handle.BR;
        var x1 = movesLeft ? start.X + dx : start.X;
        var x2 = movesRight ? start.Right + dx : start.Right;
        var y1 = movesTop ? start.Y + dy : start.Y;
        var y2 = movesBottom ? start.Bottom + dy : start.Bottom;
        // Keeps each side at least 8 units by moving the dragged edge back. For example, with
        // start X=100 and Right=150, dragging Left by dx=+60 gives x1=160 and a width of -10, so
        // x1 becomes 142. If neither horizontal edge moves, the right edge grows instead.
        if (x2 - x1 < 8)
        {
            if (movesLeft) x1 = x2 - 8; else x2 = x1 + 8;
        }
        if (y2 - y1 < 8)
        {
            if (movesTop) y1 = y2 - 8; else y2 = y1 + 8;
        }
        var width = x2 - x1;
        var height = y2 - y1;

        // Aspect lock applies only to corner handles. Shift inverts _maintainAspect, so the lock
        // is on when exactly one of the two is set. Height is rebuilt from the new width and the
        // start ratio, and the dragged vertical edge moves to fit. For example, a 200x100 start
        // (ratio 2) dragged to width 300 gives height 150.
        bool isCorner = (movesLeft || movesRight) && (movesTop || movesBottom);
        bool aspectMods = (e.KeyModifiers & Windows.System.VirtualKeyModifiers.Shift) != 0;
        if (isCorner && aspectMods != _maintainAspect && start.Height > 0)
        {
            double ar = start.Width / start.Height;
            height = ar > 0 ? Math.Max(8, width / ar) : height;
            if (movesTop) y1 = y2 - height; else y2 = y1 + height;
        }
        var sel = _selected[0];
        // The element is changed live on every move. The undo history is fed only once, on
        // release.
        sel.X = x1; sel.Y = y1; sel.Width = Math.Max(8, x2 - x1); sel.Height = Math.Max(8, y2 - y1);
        e.Handled = true;
    }

    private void OnHandleReleased(object sender, PointerRoutedEventArgs e)
    {
        // Clearing _resizing first makes any later move events return at once.
        if (!_resizing) return; _resizing = false;
        if (sender is CursorHandle h) h.ReleasePointerCapture(e.Pointer);
        if (_selected.Count == 1)
        {
            var sel = _selected[0];
            // Snapping only at release lets the element follow the pointer smoothly during the
            // drag. The 8-unit minimum is applied again after snapping, because a snapped size can
            // fall below it.
            if (_gridSnap)
            {
                sel.X = Snap(sel.X); sel.Y = Snap(sel.Y);
                sel.Width = Math.Max(8, Snap(sel.Width)); sel.Height = Math.Max(8, Snap(sel.Height));
            }
            // Records one geometry change per drag, pairing the element with _resizeBefore,
            // instead of one change per move event.
            PushGeometryChange([(sel, _resizeBefore)]);
        }
        e.Handled = true;
    }

    /// <summary>
    /// Keyboard focus goes back to the key sink after the dialog closes, whatever the outcome.
    /// </summary>
    private async void OnMenuMachineRewind(object sender, RoutedEventArgs e)
    {
        if (_host == null) return;
        await ShowRewindDialogAsync();
        FocusKeySink();
    }

    private async Task ShowRewindDialogAsync()
    {
        try
        {
            // The dialog opens only when the host grants the rewind request. It receives the host
            // and the begin/end inspect callbacks so it can drive inspection while open.
            if (_host!.RequestMachineRewind())
            {
                var dialog = new RewindDialog(_host, BeginRewindInspect, EndRewindInspect)
                {
                    XamlRoot = RootGrid.XamlRoot
                };
                await dialog.ShowAsync();
            }
        }
        catch (Exception ex)
        {
            // The error dialog is awaited inside the catch, so it is shown before the finally
            // block runs.
            await ShowRewindErrorAsync(ex.Message);
        }
        finally
        {
            // Release runs on every path: after the dialog, after a refused request and after an
            // exception.
            _host!.ReleaseMachineRewind();
        }
    }

    private async Task ShowRewindErrorAsync(string message)
    {
        // In WinUI 3 a ContentDialog needs its XamlRoot set to show. RootGrid supplies it here, as
        // it does for the rewind dialog.
        Microsoft.UI.Xaml.Controls.ContentDialog error = new Microsoft.UI.Xaml.Controls.ContentDialog()
        {
            Title = "Rewind Error",
            Content = $"Unable to prepare established history.\n" + message,
            CloseButtonText = "OK",
            XamlRoot = RootGrid.XamlRoot
        };
        _ = await error.ShowAsync();
    }

    private static string SettingsFilePath => Path.Combine(DorrorenStorage.DataDirectory, "settings.json");

    /// <summary>
    /// This method never throws. A missing file, an unreadable file, invalid JSON or a null result
    /// all produce default settings, and the next save overwrites the file on disk.
    /// </summary>
    internal static EditorSettings LoadSettings()
    {
        try
        {
            var path = SettingsFilePath;
            if (!File.Exists(path)) return new EditorSettings();
            return System.Text.Json.JsonSerializer.Deserialize<EditorSettings>(File.ReadAllText(path), SettingsJsonOptions) ?? new EditorSettings();
        }
        catch { return new EditorSettings(); }
    }

    private void SaveSettings()
    {
        // The arcade child process never writes settings.json.
        if (_arcadeChild) return;
        // Uses the same serializer options as LoadSettings so the file round-trips. Failures are
        // swallowed, which leaves _settings changed only in memory.
        try
        {
            var path = SettingsFilePath;
            var directory = Path.GetDirectoryName(path);
            if (directory != null)
                Directory.CreateDirectory(directory);
            var json = System.Text.Json.JsonSerializer.Serialize(_settings, SettingsJsonOptions);
            Dorroren.Core.Storage.AtomicFile.WriteAllText(path, json);
        }
        catch { /* best-effort */ }
    }

    internal void InitialiseLogging()
    {
        // Defaults are saved right away, so the logging configuration on disk matches what
        // LogManager is initialised with.
        _settings = LoadSettings();
        _settings.Logging.ApplyDefaultsUntilConfigured(ShowDeveloperAffordances());
        SaveSettings();
        LogManager.Initialise(_settings.Logging);
    }

    /// <summary>
    /// Developer affordances are hidden in public release builds.
    /// </summary>
    private static bool ShowDeveloperAffordances() => !AppVersionInfo.IsPublicRelease;

    internal void RegisterSettings()
    {
        // Reloads settings from disk, replacing the instance that InitialiseLogging loaded. The
        // arcade stats override changes only the in-memory value at this point.
        _settings = LoadSettings();
        if (TryGetArcadeStatsOverride(out var arcadeStats)) _settings.ShowStatsPanel = arcadeStats;

        // ApplyDeveloperToolsDefault must run before ApplyDeveloperToolsVisibility so the
        // visibility uses the defaulted value. ApplyTurboAvailability runs both directly and from
        // the visibility step.
        ApplyStartupSoundState();
        ApplyGeorgeDriftStop();
        ApplyGeorgeSpinStop();
        ApplyGeorgePlayStyle();
        ApplyGeorgeCollectPolicy();
        ApplyGeorgeYieldToPeerFeature();
        ApplyGeorgeKeepsHopperFilled();
        ApplyEmulateHopperLevels();
        ApplySaveGameStateOnFinish();
        ApplyVisualEffects();
        ApplyGlassReflection();
        ApplyDeveloperToolsDefault();
        ApplyDeveloperToolsVisibility();
        ApplyTurboAvailability();
        ApplyPublicEditionRemovals();
        RebuildOpenRecentMenu();

        _diagnosticsPanel = StatsPanel;
        try
        {
            // The battery path comes from the host, which is asserted non-null here. Failures
            // while loading or seeding watermarks are ignored.
            var watermarks = DriftWatermarkStore.Load(_host!.BatteryPath);
            if (watermarks != null)
                _diagnosticsPanel.SeedLifetimeDriftWatermarks(watermarks);
        }
        catch { /* best-effort */ }
        // These handlers read _host when they are invoked, so they reach whichever host is current
        // at that moment.
        StatsPanel.EmptyCashboxRequested += () => _host.EmptyCashbox();
        StatsPanel.ClearLosingStreakRequested += () => _host.ResetLosingStreak();
        StatsPanel.RestoreLosingStreakRequested += (current, longest) => _host.RestoreLosingStreak(current, longest);
        WireClubStationStatsPanels();
        RegisterStatsPanelWidth();

        _snapToGuides = _settings.SnapToGuides;
        GuideSnapToggle.IsChecked = _snapToGuides;
        MenuShowToolbar.IsChecked = _settings.ShowToolbar;
        ApplyToolbarVisibility();
        MenuAlwaysOnTop.IsChecked = _settings.AlwaysOnTop;
        ApplyAlwaysOnTop();
        InitEngineerDisplay();

        // Restore is attempted now and again when RootGrid loads. The once-only flag means only
        // the first attempt takes effect.
        TryRestoreWindowPlacementOnce();

        RootGrid.Loaded += OnRootGridLoadedForSettings;

        UpdateStatsPanelVisibility();
        UpdateLoggingMenuIndicator();
    }

    /// <summary>
    /// Show developer tools by default only while unconfigured and not a public release.
    /// </summary>
    private void ApplyDeveloperToolsDefault()
    {
        // The default applies only until the user configures the setting. After that the stored
        // choice is kept.
        if (!_settings.ShowDeveloperToolsConfigured)
            _settings.ShowDeveloperTools = ShowDeveloperAffordances();
    }

    private void ApplyPublicEditionRemovals()
    {
        if (AppVersionInfo.IsPublicRelease)
            MenuDevDumpRam.Visibility = Visibility.Collapsed;
    }

    private void ApplyDeveloperToolsVisibility()
    {
        MenuDeveloper.Visibility = _settings.ShowDeveloperTools ? Visibility.Visible : Visibility.Collapsed;
        ApplyTurboAvailability();
    }

    private void ApplyTurboAvailability()
    {
        // With developer tools on, the toggle is shown outside edit mode, and its visibility is
        // left alone in edit mode. With them off, the toggle is hidden and turbo is dropped.
        if (_settings.ShowDeveloperTools)
        {
            if (!_editMode)
                TurboToggle.Visibility = Visibility.Visible;
            return;
        }

        TurboToggle.Visibility = Visibility.Collapsed;
        DropTurbo();
    }

    private void ApplySaveGameStateOnFinish()
    {
        if (_host == null) return;
        // Every condition must hold. A closed layout, a multi-node master or a one-window club
        // each disables saving resume state on finish.
        _host.SaveResumeStateOnFinish = _settings.SaveGameStateOnFinish
            && _layoutOpen
            && !_isMultiNodeMaster
            && !_oneWindowClub;
    }

    private void ApplyEmulateHopperLevels()
    {
        if (_host == null) return;
        // The same value is pushed to every node's host, not only the main one.
        BroadcastToAllNodes(host => host.EmulateHopperLevels = _settings.EmulateHopperLevels);
    }

    private void RegisterStatsPanelWidth()
    {
        foreach (var panel in AllStatsPanels())
        {
            panel.UserWidthChanged += OnStatsPanelWidthChanged;
            panel.UserWidthCommitted += OnStatsPanelWidthCommitted;
        }
        // A stored width of zero or less means no width has been saved, so the panels keep their
        // own width.
        if (_settings.StatsPanelWidth > 0)
        {
            foreach (var panel in AllStatsPanels())
                panel.SetUserWidth(_settings.StatsPanelWidth);
        }
    }

    private void OnStatsPanelWidthChanged(double width)
    {
        // Live drags keep all panels the same width but write nothing. Saving happens only on
        // commit.
        foreach (var panel in AllStatsPanels())
            panel.SetUserWidth(width);
    }

    private void OnStatsPanelWidthCommitted(double width)
    {
        // Rounds before comparing, so a tiny change does not trigger a save. For example, 300.4
        // rounds to 300, and nothing is written if 300 is already stored.
        int rounded = (int)Math.Round(width);
        if (rounded == _settings.StatsPanelWidth) return;
        _settings.StatsPanelWidth = rounded;
        SaveSettings();
    }

    private void ApplyVisualEffects()
    {
        // With no layout open, only the effects are detached.
        if (!_layoutOpen)
        {
            _cabinetEffects.DetachAll();
            return;
        }
        // Snapshots the editor into _workingManifest before tearing down the cabinet, so unsaved
        // edits survive the rebuild. preserveTransform keeps the current view.
        _workingManifest = BuildCurrentManifest();
        ClearSelection();
        ResetCabinet();
        BuildCabinetFrom(ActiveSkinManifest(), true);
        UpdatePropertyPanel();
    }

    private void ApplyGlassReflection()
    {
        if (!_layoutOpen)
        {
            if (_glassOverlay != null) _glassOverlay.Visibility = Visibility.Collapsed;
            return;
        }
        AddGlassOverlay(ActiveSkinManifest());
    }

    private void ApplyStartupSoundState()
    {
        // An arcade sound override wins over the DefaultSoundOn setting.
        bool soundOn = TryGetArcadeSoundOverride(out bool arcadeSound) ? arcadeSound : _settings.DefaultSoundOn;
        SetSound(soundOn);
        ApplyMachineSoundState();
    }

    private void ApplyMachineSoundState()
    {
        if (_host == null) return;
        BroadcastToAllNodes(host =>
        {
            host.MachineSounds.Enabled = _settings.MachineSounds;
            // Volume is stored as a percentage and converted to a 0–1 float; for example, 75
            // becomes 0.75.
            host.MachineSounds.Volume = _settings.MachineSoundVolume / 100.0f;
        });
        MachineSoundProbe.Log($"mixer: Enabled={_settings.MachineSounds} volume={_settings.MachineSoundVolume}");
    }

    private void OnRootGridLoadedForSettings(object sender, RoutedEventArgs e)
    {
        // The handler unsubscribes itself, so it runs for the first Loaded event only.
        RootGrid.Loaded -= OnRootGridLoadedForSettings;
        TryRestoreWindowPlacementOnce();
    }

    private void TryRestoreWindowPlacementOnce()
    {
        if (_windowRestoreDone) return;
        // The flag is set before restoring, so a restore that throws still counts as done.
        _windowRestoreDone = true;
        RestoreWindowPlacement();
    }

    private void RestoreWindowPlacement()
    {
        try
        {
            // Arcade children and off-screen runs never restore placement, and neither does a
            // multi-node master unless it is a one-window club.
            if (_arcadeChild || IsOffScreenRequested() || (_isMultiNodeMaster && !_oneWindowClub)) return;
            var s = _settings;
            // Zero or negative sizes skip the restore, which also covers settings where no
            // placement was ever saved.
            if (s.WindowWidth <= 0 || s.WindowHeight <= 0) return;
            var rect = new RectInt32(s.WindowX, s.WindowY, s.WindowWidth, s.WindowHeight);
            // The saved bounds are applied first and then pulled onto a visible screen. Maximising
            // comes last so it happens where the window now sits.
            AppWindow.MoveAndResize(rect);
            WindowPlacement.EnsureOnScreen(AppWindow);
            if (s.WindowMaximized && AppWindow.Presenter is OverlappedPresenter ovp)
                ovp.Maximize();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Window placement not restored: " + ex.Message;
        }
    }

    internal void CaptureAndSaveWindowPlacement()
    {
        try
        {
            // Skips the same multi-node case as restore, and also kiosk mode and off-screen runs,
            // leaving any saved placement as it was.
            if (_isMultiNodeMaster && !_oneWindowClub) return;
            if (_kioskMode || IsOffScreenRequested()) return;
            var pos = AppWindow.Position;
            var size = AppWindow.Size;
            bool maximized = AppWindow.Presenter is OverlappedPresenter ovp
                && ovp.State == OverlappedPresenterState.Maximized;

            _settings.WindowX = pos.X;
            _settings.WindowY = pos.Y;
            _settings.WindowWidth = size.Width;
            _settings.WindowHeight = size.Height;
            _settings.WindowMaximized = maximized;
            SaveSettings();
        }
        catch
        {
            // Best-effort.
        }
    }

    internal void AddRecentFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // Keeps a most-recent-first list with no duplicates, matched case-insensitively. For
        // example, [a, b, c] with B opened becomes [B, a, c], keeping the new spelling. Entries
        // beyond MaxRecentFiles are then trimmed from the end.
        _settings.RecentFiles.RemoveAll(p =>
            string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        _settings.RecentFiles.Insert(0, path);
        if (_settings.RecentFiles.Count > MaxRecentFiles)
            _settings.RecentFiles.RemoveRange(MaxRecentFiles, _settings.RecentFiles.Count - MaxRecentFiles);

        SaveSettings();
        RebuildOpenRecentMenu();
    }

    private void RebuildOpenRecentMenu()
    {
        // The menu is rebuilt from scratch each time. An empty list leaves the submenu disabled
        // with no Clear item.
        MenuOpenRecent.Items.Clear();

        if (_settings.RecentFiles.Count == 0)
        {
            MenuOpenRecent.IsEnabled = false;
            return;
        }

        MenuOpenRecent.IsEnabled = true;

        foreach (var path in _settings.RecentFiles)
        {
            // The item shows only the file name. The full path is kept in Tag for opening and
            // shown in the tooltip.
            var item = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem
            {
                Text = Path.GetFileName(path),
                Tag = path
            };
            Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(item, path);
            item.Click += OnRecentFileClick;
            MenuOpenRecent.Items.Add(item);
        }

        MenuOpenRecent.Items.Add(new Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator());
        var clearRecentItem = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem
        {
            Text = "Clear Recent"
        };
        clearRecentItem.Click += OnClearRecentClick;
        MenuOpenRecent.Items.Add(clearRecentItem);
    }

    private void OnClearRecentClick(object sender, RoutedEventArgs e)
    {
        _settings.RecentFiles.Clear();
        SaveSettings();
        RebuildOpenRecentMenu();
        StatusText.Text = "Recent files cleared.";
    }

    private async void OnRecentFileClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Microsoft.UI.Xaml.Controls.MenuFlyoutItem item
            || item.Tag is not string path) return;

        // A file that no longer exists is pruned from the list and saved, rather than opened.
        if (!File.Exists(path))
        {
            _settings.RecentFiles.RemoveAll(p =>
                string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            SaveSettings();
            RebuildOpenRecentMenu();
            StatusText.Text = $"Removed missing file: {Path.GetFileName(path)}";
            return;
        }

        await OpenRecentPathAsync(path);
    }

    private async Task OpenRecentPathAsync(string path)
    {
        // With unsaved changes, declining the discard prompt cancels the open.
        if (_dirty && !await ConfirmDiscardAsync()) return;
        await ValidateAndOpenBundleAsync(path);
    }

    private void InitialiseSkinState(LayoutManifest manifest)
    {
        _workingManifest = manifest;
        var requested = StartupSkinArgument();
        // A start-up skin argument overrides the manifest's default style.
        _activeSkinId = requested != null ? ResolveStartupSkinId(manifest, requested) : ResolveSkinId(manifest, manifest.DefaultSkinId);
        RebuildCabinetStyleMenu();
    }

    internal static string? StartupSkinArgument() => CommandLineArgs.ValueAfter(SkinArgument);

    private static string ResolveStartupSkinId(LayoutManifest manifest, string requested)
    {
        // Matching order is the drawn id or name first, then a skin id, then a skin name, all
        // case-insensitive. An unmatched request falls back to the manifest default, and from
        // there to the drawn style.
        if (requested.Equals(DrawnSkinId, StringComparison.OrdinalIgnoreCase)
            || requested.Equals(DrawnSkinName, StringComparison.OrdinalIgnoreCase))
            return DrawnSkinId;
        var skin = manifest.Skins.FirstOrDefault(s => s.Id.Equals(requested, StringComparison.OrdinalIgnoreCase))
            ?? manifest.Skins.FirstOrDefault(s => s.Name.Equals(requested, StringComparison.OrdinalIgnoreCase));
        return skin?.Id ?? ResolveSkinId(manifest, manifest.DefaultSkinId);
    }

    public void SwitchActiveSkin(string skinId)
    {
        // An id that does not resolve to itself, such as an unknown skin, is ignored. Reselecting
        // the active style only refreshes the menu.
        var resolved = ResolveSkinId(_workingManifest, skinId);
        if (resolved != skinId) return;
        if (resolved == _activeSkinId) { RebuildCabinetStyleMenu(); return; }
        CloseKeyMappingWindow();
        // Current editor elements must be folded into the manifest while _activeSkinId still names
        // the old style. Otherwise the edits would be written into the new one.
        _workingManifest = BuildCurrentManifest();
        _activeSkinId = resolved;
        ClearSelection();
        ResetCabinet();
        // Undo and redo are cleared so no step crosses a style switch.
        _undo.Clear();
        _redo.Clear();
        BuildCabinetFrom(ActiveSkinManifest(), true);
        RebuildCabinetStyleMenu();
        UpdatePropertyPanel();
        // First cannot fail here, because resolved has already been checked against the manifest's
        // skins.
        StatusText.Text = resolved == DrawnSkinId
            ? $"Cabinet style: {DrawnSkinName}"
            : $"Cabinet style: {_workingManifest.Skins.First(s => s.Id == resolved).Name}";
    }

    private LayoutManifest CommitActiveSkinElements(LayoutManifest manifest)
    {
        // Editor elements go to the top-level Elements for the drawn style, or else into the skin
        // whose id matches. Other skins are returned unchanged. The records are rebuilt with
        // `with`, so the manifest passed in is not modified.
        var elements = _editorElements.Select(vm => vm.ToRecord()).ToList();
        if (_activeSkinId == DrawnSkinId)
            return manifest with { Elements = elements };
        var skins = manifest.Skins.Select(skin =>
        {
            if (skin.Id != _activeSkinId) return skin;
            return skin with { Elements = elements };
        }).ToList();
        return manifest with { Skins = skins };
    }

    private LayoutManifest ActiveSkinManifest()
    {
        // For the drawn style, or a skin that cannot be found, skin is null, and the canvas size
        // and background come from the manifest itself.
        var skin = _activeSkinId == DrawnSkinId ? null : _workingManifest.Skins.FirstOrDefault(s => s.Id == _activeSkinId);
        return _workingManifest with
        {
            Elements = ActiveElements(_workingManifest, _activeSkinId),
            CanvasWidth = skin?.CanvasWidth ?? _workingManifest.CanvasWidth,
            CanvasHeight = skin?.CanvasHeight ?? _workingManifest.CanvasHeight,
            BackgroundColour = skin?.BackgroundColour ?? _workingManifest.BackgroundColour
        };
    }

    /// <summary>
    /// First throws if the id is not a skin, so callers pass ids already resolved.
    /// </summary>
    private static IReadOnlyList<LayoutElement> ActiveElements(LayoutManifest manifest, string skinId)
        => skinId == DrawnSkinId ? manifest.Elements : manifest.Skins.First(skin => skin.Id == skinId).Elements;

    /// <summary>
    /// A null id, the drawn id or an id with no matching skin all map to DrawnSkinId.
    /// </summary>
    private static string ResolveSkinId(LayoutManifest manifest, string? skinId)
        => skinId != null && skinId != DrawnSkinId && manifest.Skins.Any(skin => skin.Id == skinId)
            ? skinId : DrawnSkinId;

    private void RebuildCabinetStyleMenu()
    {
        MenuCabinetStyle.Items.Clear();
        MenuCabinetStyle.IsEnabled = _layoutOpen;
        // The drawn style cannot be renamed. The sprite-based additions need a photo skin to be
        // active.
        MenuRenameSkin.IsEnabled = _layoutOpen && _activeSkinId != DrawnSkinId;
        MenuDuplicateSkin.IsEnabled = _layoutOpen;
        MenuImportSkin.IsEnabled = _layoutOpen;
        MenuAddPhotoSkin.IsEnabled = _layoutOpen;
        MenuAddPhotoSkinFromImage.IsEnabled = _layoutOpen;
        MenuAddLampFromSprites.IsEnabled = _layoutOpen && IsPhotoSkinActive();
        MenuAddButtonFromSprites.IsEnabled = _layoutOpen && IsPhotoSkinActive();

        AddCabinetStyleMenuItem(DrawnSkinName, DrawnSkinId);
        foreach (var skin in _workingManifest.Skins)
            AddCabinetStyleMenuItem(string.IsNullOrWhiteSpace(skin.Name) ? skin.Id : skin.Name, skin.Id);

        MenuCabinetStyle.Items.Add(new Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator());
        // The drawn style counts as the default when DefaultSkinId is null, and a skin counts when
        // its id is stored there.
        bool alreadyDefault = _activeSkinId == DrawnSkinId
            ? _workingManifest.DefaultSkinId == null
            : _workingManifest.DefaultSkinId == _activeSkinId;
        var setDefault = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem
        {
            Text = "Set current style as default",
            IsEnabled = _layoutOpen && !alreadyDefault
        };
        setDefault.Click += OnMenuSetDefaultSkin;
        MenuCabinetStyle.Items.Add(setDefault);
        RebuildSkinSelector();
    }

    private void RebuildSkinSelector()
    {
        // The flag stays raised while items and SelectedIndex change programmatically. It is
        // cleared in finally, even if rebuilding throws.
        _suppressSkinSelector = true;
        try
        {
            // Items are replaced only when they no longer match the manifest, so an unchanged list
            // keeps its existing items.
            if (!SkinSelectorItemsMatchManifest())
            {
                SkinSelector.Items.Clear();
                SkinSelector.Items.Add(new Microsoft.UI.Xaml.Controls.ComboBoxItem { Content = DrawnSkinName, Tag = DrawnSkinId });
                foreach (var skin in _workingManifest.Skins)
                    SkinSelector.Items.Add(new Microsoft.UI.Xaml.Controls.ComboBoxItem { Content = string.IsNullOrWhiteSpace(skin.Name) ? skin.Id : skin.Name, Tag = skin.Id });
            }
            SkinSelector.SelectedIndex = ActiveSkinSelectorIndex();
            // The selector is shown only with a layout open and at least one skin besides the
            // drawn style.
            SkinSelector.Visibility = _layoutOpen && _workingManifest.Skins.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        finally { _suppressSkinSelector = false; }
    }

    private bool SkinSelectorItemsMatchManifest()
    {
        // Expects the drawn item first and then one item per skin in manifest order; for example,
        // two skins require three items. Each item is checked by tag and by display text.
        if (SkinSelector.Items.Count != _workingManifest.Skins.Count + 1)
            return false;
        if (SkinSelector.Items[0] is not Microsoft.UI.Xaml.Controls.ComboBoxItem drawn
            || (string?)drawn.Tag != DrawnSkinId
            || (string?)drawn.Content != DrawnSkinName)
            return false;
        for (int i = 0; i < _workingManifest.Skins.Count; i++)
        {
            var skin = _workingManifest.Skins[i];
            var name = string.IsNullOrWhiteSpace(skin.Name) ? skin.Id : skin.Name;
            if (SkinSelector.Items[i + 1] is not Microsoft.UI.Xaml.Controls.ComboBoxItem item
                || (string?)item.Tag != skin.Id
                || (string?)item.Content != name)
                return false;
        }
        return true;
    }

    private int ActiveSkinSelectorIndex()
    {
        // Index 0 is the drawn style and skin i sits at i + 1. An active id that cannot be found
        // falls back to 0.
        if (_activeSkinId == DrawnSkinId)
            return 0;
        for (int i = 0; i < _workingManifest.Skins.Count; i++)
        {
            if (_workingManifest.Skins[i].Id == _activeSkinId)
                return i + 1;
        }
        return 0;
    }

    /// <summary>Whether the machine was paused before the rewind dialog began inspecting history.</summary>
    private bool _pausedBeforeRewindInspect;

    /// <summary>The rewind dialog starts showing a past moment: the live machine holds still meanwhile.</summary>
    private void BeginRewindInspect()
    {
        _pausedBeforeRewindInspect = _host.Paused;
        _host.Paused = true;
        StatusText.Text = "Inspecting rewind history…";
    }

    /// <summary>The rewind dialog stops inspecting: the machine runs again unless it was paused before.</summary>
    private void EndRewindInspect()
    {
        _host.Paused = _pausedBeforeRewindInspect;
        StatusText.Text = _host.Status;
    }

    /// <summary>Developer > Logging… reads "Logging (n on)…" while any log channel is on.</summary>
    private void UpdateLoggingMenuIndicator()
    {
        LoggingSettings log = _settings.Logging;
        int on = new[] { log.George, log.PlaySession, log.SoundCommands, log.PpAlarms, log.PGlyph, log.GameEnable, log.PlayStats }
            .Count(flag => flag);
        MenuDevLogging.Text = on > 0 ? $"Logging ({on} on)..." : "Logging...";
    }
}
