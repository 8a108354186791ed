/*
 * Implements the main window's helper actions: diagnostic dumps, the help window and its shortcut
 * list, fullscreen switching, the status bar, clipboard editing and the one-window club view. Most
 * methods read and write window fields shared across the partial class, such as `_host`,
 * `_active`, `_activeStation`, `_selected` and `_clipboard`. The club path builds a host, document
 * and `NodeContext` for each station, then lays out their views under the master cabinet. It can
 * also slide the master frame along the station row to follow the turntable position reported in
 * each snapshot. Station hosts, views and contexts are kept in parallel lists whose indices must
 * stay aligned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Dorroren.Core;
using Dorroren.Layout;
using Dorroren.WinUI.Controls;
using Dorroren.WinUI.Rendering;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.System;

namespace Dorroren.WinUI;

public sealed partial class MainWindow
{
    private NodeContext _masterContext = null!;
    private CabinetView? _activeStation;
    private IReadOnlyList<LayoutBundle>? _clubStationBundles;
    private bool _isFullscreen;
    private bool _desktopMachine;
    private DispatcherTimer? _fullscreenHintTimer;
    private HelpWindow? _helpWindow;
    private FrameworkElement? _turntableMasterFrame;
    private Grid? _turntableClubGrid;
    private TranslateTransform? _turntableTransform;
    private int _turntableStationCols;
    private double _turntableRowWidth;
    private double _turntableFrameWidth;
    private int _turntableTo;
    private double _turntableProgress;

    /// <summary>
    /// Writes the host's diagnostics to a file beside the app, then reveals it
    /// in Explorer when the settings ask for that. Not available in public
    /// releases.
    /// </summary>
    private void DumpRam()
    {
        // Public releases return here without touching the status bar, so the command does nothing
        // visible.
        if (AppVersionInfo.IsPublicRelease)
        {
            return;
        }

        // The timestamp uses hyphens in place of colons because Windows file names cannot contain
        // colons.
        var fileName = $"ram_dump_{_host.RomName}_{DateTime.Now:yyyy-MM-ddTHH-mm-ss}.txt";
        var path = Path.Combine(AppContext.BaseDirectory, fileName);
        try
        {
            _host.DumpDiagnostics(path);
            // The club-link section is appended to the same file after the host has written it, so
            // it must come second.
            AppendClubLinkDiagnostics(path);
            StatusText.Text = "Wrote " + path;
            if (_settings.OpenRamDumpAfterExport)
            {
                RevealInExplorer(path);
            }
        }
        catch (Exception ex)
        {
            // A failure in either the host dump or the club-link append lands here, and the status
            // reports the failure instead of a path.
            StatusText.Text = "Dump failed: " + ex.Message;
        }
    }

    private void AppendClubLinkDiagnostics(string path)
    {
        (_oneWindowClub ? _masterContext.Host : _host).AppendClubLinkDiagnostics(path);
    }

    private void RevealInExplorer(string path)
    {
        try
        {
            // `/select,` makes Explorer open the folder with the file highlighted; the path is
            // quoted so spaces survive.
            var info = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "/select,\"" + path + "\"",
                UseShellExecute = true
            };
            // The `using` only releases the process handle; Explorer keeps running.
            using (System.Diagnostics.Process.Start(info))
            {
            }
        }
        catch (Exception ex)
        {
            // The file was already written, so the status still reports the path and adds why
            // Explorer could not open.
            StatusText.Text = $"Wrote {path} (could not open Explorer: {ex.Message})";
        }
    }

    private void OnMenuDevDumpRam(object sender, RoutedEventArgs e)
    {
        DumpRam();
        FocusKeySink();
    }

    internal void OpenHelp(string tag = "welcome")
    {
        // The rows are rebuilt on every call, so an open help window picks up key changes made to
        // the layout since it was opened.
        var shortcuts = BuildLayoutShortcutRows();
        if (_helpWindow is null)
        {
            _helpWindow = new HelpWindow(tag, shortcuts);
            // Clearing the field when the window closes makes the next call create a fresh window
            // rather than reuse a closed one.
            _helpWindow.Closed += (_, _) => { _helpWindow = null; };
        }
        else
        {
            _helpWindow.ShowPage(tag, shortcuts);
        }
        DorrorenWindowChrome.ActivateAndRaise(_helpWindow);
    }

    /// <summary>One row per layout button that has a key chord, sorted by the keys.</summary>
    private IReadOnlyList<LayoutShortcut> BuildLayoutShortcutRows()
    {
        var rows = new List<LayoutShortcut>();
        foreach (EditorElement element in _editorElements)
        {
            // Only buttons with a key chord are listed; buttons without one produce no row.
            if (element.Source is ButtonElement button && button.Key is { } chord)
            {
                rows.Add(new LayoutShortcut(KeyChordInput.DescribeChord(chord), LayoutShortcutAction(button)));
            }
        }
        // Rows sort by the chord's description, case-insensitively and ordinally, so the order
        // does not depend on culture.
        rows.Sort((a, b) => string.Compare(a.Keys, b.Keys, StringComparison.OrdinalIgnoreCase));
        return rows;
    }

    private string LayoutShortcutAction(ButtonElement button)
    {
        // A coin button is always described by its coin, even if it also has a caption.
        if (button.Coin is { } coin)
        {
            return "Insert " + CoinLabel(coin);
        }

        // Blank parts are dropped before joining, so Caption "Hold" and SubCaption "1" give "Hold
        // 1", and a lone SubCaption "Cancel" gives "Cancel".
        var caption = string.Join(" ", new[] { button.Caption, button.SubCaption }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        if (!string.IsNullOrWhiteSpace(caption))
        {
            return caption;
        }
        // When no text is set, the button enum's name is the last fallback.
        return button.Button.ToString();
    }

    private void OnMenuHelpDocumentation(object sender, RoutedEventArgs e)
    {
        OpenHelp("welcome");
    }

    private void OnMenuHelpShortcuts(object sender, RoutedEventArgs e)
    {
        OpenHelp("shortcuts");
    }

    private void SetFullscreen(bool on)
    {
        // The flag and the menu check change before either branch runs, so both stay in step
        // whichever way the presenter goes.
        _isFullscreen = on;
        MenuFullscreen.IsChecked = on;
        if (on)
        {
            AppWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
            // Collapsing the root grid's first row to zero height hides it in fullscreen; the
            // other branch sets it back to Auto.
            RootGrid.RowDefinitions[0].Height = new GridLength(0);
            ApplyStatusBarVisibility();
            ApplyToolbarVisibility();
            ShowFullscreenHint();
            return;
        }

        AppWindow.SetPresenter(AppWindowPresenterKind.Default);
        RootGrid.RowDefinitions[0].Height = GridLength.Auto;
        ApplyStatusBarVisibility();
        ApplyToolbarVisibility();
        HideFullscreenHint();
    }

    /// <summary>Shows the fullscreen hint, then fades it out after a short while.</summary>
    private void ShowFullscreenHint()
    {
        // Kiosk mode never shows the hint.
        if (_kioskMode || FullscreenHint is null)
        {
            return;
        }

        FullscreenHint.Opacity = 1;
        FullscreenHint.Visibility = Visibility.Visible;
        // Stopping any pending timer lets a repeated call restart the 2.5 second countdown instead
        // of stacking two fades.
        _fullscreenHintTimer?.Stop();
        _fullscreenHintTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        _fullscreenHintTimer.Tick += (_, _) =>
        {
            // The timer stops itself on its first tick, so it fires once.
            _fullscreenHintTimer?.Stop();
            _fullscreenHintTimer = null;
            var storyboard = new Storyboard();
            var fade = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = new Duration(TimeSpan.FromSeconds(0.5))
            };
            Storyboard.SetTarget(fade, FullscreenHint);
            Storyboard.SetTargetProperty(fade, "Opacity");
            storyboard.Children.Add(fade);
            // The hint is collapsed only after the half-second fade ends, so it stays in the
            // layout while it fades.
            storyboard.Completed += (_, _) => { FullscreenHint.Visibility = Visibility.Collapsed; };
            storyboard.Begin();
        };
        _fullscreenHintTimer.Start();
    }

    private void HideFullscreenHint()
    {
        _fullscreenHintTimer?.Stop();
        _fullscreenHintTimer = null;
        if (FullscreenHint is not null)
        {
            FullscreenHint.Visibility = Visibility.Collapsed;
            // Opacity goes back to 1 so that a hint hidden mid-fade starts fully visible next
            // time.
            FullscreenHint.Opacity = 1;
        }
    }

    internal void RegisterFullscreenAccelerator()
    {
        AddAppKey(VirtualKey.F11, VirtualKeyModifiers.None, () =>
        {
            // F11 is ignored in kiosk mode, so a kiosk cannot leave fullscreen this way.
            if (!_kioskMode)
            {
                SetFullscreen(!_isFullscreen);
            }
        });
        // Each Escape press undoes only one mode, in priority order: kiosk, then fullscreen, then
        // desktop-machine mode.
        AddAppKey(VirtualKey.Escape, VirtualKeyModifiers.None, () =>
        {
            if (_kioskMode)
            {
                ExitKiosk();
                return;
            }
            if (_isFullscreen)
            {
                SetFullscreen(false);
                return;
            }
            if (_desktopMachine)
            {
                SetDesktopMachine(false);
                return;
            }
            // This accelerator is registered before the editor's own Escape and marks the key
            // handled, so the editor's Escape (cancel extract, clear selection) runs from here.
            if (_editMode && !IsTextInputFocused())
            {
                OnEditEscape();
            }
        });
        RegisterDesktopMachineAccelerator();
    }

    internal void UpdateStatusBar()
    {
        ApplyStatusBarVisibility();
        // A multi-node master outside a one-window club keeps only the visibility update; its
        // mode, layout and ROM texts are left as they were.
        if (_isMultiNodeMaster && !_oneWindowClub)
        {
            return;
        }

        StatusModeText.Text = _editMode ? "Edit" : "Play";
        if (!_layoutOpen)
        {
            StatusLayoutText.Text = string.Empty;
            StatusRomText.Text = string.Empty;
            return;
        }

        StatusLayoutText.Text = DisplayMachineName();
        // The game file name comes from scanning the document's ROM keys, and the hash from the
        // baseline manifest's game ROM; either can be present without the other.
        var gameFile = _document != null ? RomScanner.Scan(_document.Roms.Keys.ToList()).GameFile : null;
        var gameRom = _baselineManifest?.Roms.FirstOrDefault(r => r.Role == RomRole.Game);
        if (gameFile != null || gameRom is not null)
        {
            var file = gameFile ?? string.Empty;
            // A SHA-256 of at least 8 characters is cut to its first 8, a shorter one is shown
            // whole, and a missing one becomes empty.
            var hash = gameRom?.Sha256 is { Length: >= 8 } sha
                ? sha.Substring(0, 8)
                : gameRom?.Sha256 ?? string.Empty;
            // File "game.bin" with hash "a1b2c3d4…" shows "game.bin [a1b2c3d4]"; with no hash only
            // the file name shows, which is empty when only the manifest ROM was found.
            StatusRomText.Text = hash.Length > 0 ? string.Concat(file, " [", hash, "]") : file;
            return;
        }
        StatusRomText.Text = string.Empty;
    }

    internal void UpdateEditMenuState(bool editOn)
    {
        var visibility = editOn ? Visibility.Visible : Visibility.Collapsed;
        MenuEdit.Visibility = visibility;
        MenuArrange.Visibility = visibility;
        MenuUndo.IsEnabled = editOn;
        MenuRedo.IsEnabled = editOn;
        MenuSelectAll.IsEnabled = editOn;
        MenuPlayEdit.IsChecked = editOn;
        MenuLearnLampBits.IsEnabled = editOn;
        // Leaving edit mode also unchecks lamp-bit learning, so it cannot stay on while its menu
        // item is disabled.
        if (!editOn)
        {
            MenuLearnLampBits.IsChecked = false;
        }
        // The clipboard and grouping items depend on the edit flag as well as the selection, so
        // they are refreshed here too.
        RefreshClipboardMenuState();
        UpdateGroupingMenuState();
    }

    private async void OnMenuDevCliCommands(object sender, RoutedEventArgs e)
    {
        await ShowCliCommandsDialogAsync();
    }

    private string BuildCliCommandsText()
    {
        // Placeholders stand in when no checkout root is known or no host is loaded, so the text
        // can always be built.
        var root = CheckoutRootPath ?? "<path to your DORROREN checkout>";
        var rom = _host?.RomName ?? "<machine>";
        var sb = new StringBuilder();
        sb.AppendLine("# DORROREN headless CLI - run in PowerShell");
        sb.AppendLine($"cd \"{root}\"");
        sb.AppendLine();
        sb.AppendLine("# Percentage sweep: every drivable ROM x every percentage, all cores");
        sb.AppendLine("# -> sweep-results\\sweep-*.html (open in a browser) + .json + .csv");
        sb.AppendLine("dotnet run --project src/Dorroren.Cli -c Release -- --sweep --spins 10000");
        sb.AppendLine();
        sb.AppendLine($"# Percentage sweep: just the loaded ROM ({rom})");
        sb.AppendLine($"dotnet run --project src/Dorroren.Cli -c Release -- --sweep {rom} --spins 10000");
        sb.AppendLine();
        sb.AppendLine("# Soak test: the loaded ROM on its factory DIP");
        sb.AppendLine($"dotnet run --project src/Dorroren.Cli -c Release -- --soak {rom} --spins 10000");
        sb.AppendLine();
        sb.AppendLine("# Soak test: every drivable ROM");
        sb.AppendLine("dotnet run --project src/Dorroren.Cli -c Release -- --soak ALL --spins 10000");
        // `TrimEnd` drops the trailing newline left by the last `AppendLine`.
        return sb.ToString().TrimEnd();
    }

    private void RegisterClipboardAccelerators()
    {
        AddKey(VirtualKey.C, VirtualKeyModifiers.Control, CopySelection);
        AddKey(VirtualKey.X, VirtualKeyModifiers.Control, CutSelection);
        AddKey(VirtualKey.V, VirtualKeyModifiers.Control, PasteClipboard);
    }

    private void CopySelection()
    {
        // An empty selection keeps the previous clipboard contents instead of clearing them.
        if (_selected.Count == 0)
        {
            return;
        }

        // The clipboard is replaced wholesale and holds records taken from the elements, not the
        // live editor elements.
        _clipboard.Clear();
        foreach (EditorElement element in _selected)
        {
            _clipboard.Add(element.ToRecord());
        }
        RefreshClipboardMenuState();
    }

    private void CutSelection()
    {
        // Checked here because `CopySelection` only returns on an empty selection and would not
        // stop `DeleteSelected` from running.
        if (_selected.Count == 0)
        {
            return;
        }

        CopySelection();
        DeleteSelected();
    }

    /// <summary>
    /// Pastes fresh copies offset from the originals, and moves the clipboard
    /// along by the same step so repeated pastes cascade.
    /// </summary>
    private void PasteClipboard()
    {
        if (_clipboard.Count == 0)
        {
            return;
        }

        var records = new List<LayoutElement>(_clipboard.Count);
        foreach (LayoutElement record in _clipboard)
        {
            // Each copy gets a new Id so it never clashes with the element it came from. Its
            // position is offset by 16 in X and Y, so a record at (100, 40) pastes at (116, 56).
            records.Add(record with { Id = ElementId.New(), X = record.X + 16, Y = record.Y + 16 });
        }
        for (int i = 0; i < _clipboard.Count; i++)
        {
            // The stored records move by the same 16 so the next paste lands at (132, 72),
            // cascading rather than stacking.
            _clipboard[i] = _clipboard[i] with { X = _clipboard[i].X + 16, Y = _clipboard[i].Y + 16 };
        }
        AddElements(records);
    }

    private void RefreshClipboardMenuState()
    {
        // Every item is gated on edit mode, so play mode disables them all whatever the selection.
        bool hasSelection = _editMode && _selected.Count > 0;
        MenuCut.IsEnabled = hasSelection;
        MenuCopy.IsEnabled = hasSelection;
        MenuDuplicate.IsEnabled = hasSelection;
        MenuDelete.IsEnabled = hasSelection;
        MenuPaste.IsEnabled = _editMode && _clipboard.Count > 0;
        MenuCopyFormat.IsEnabled = hasSelection;
        MenuPasteFormat.IsEnabled = _editMode && CanPasteFormat();
        MenuLock.IsEnabled = hasSelection;
        UpdateArrangeMenuState();
    }

    private void AddElements(IReadOnlyList<LayoutElement> records)
    {
        var built = new List<EditorElement>(records.Count);
        foreach (LayoutElement record in records)
        {
            // `BuildElement` can return null, and such records are left out of the new selection.
            var element = BuildElement(record);
            if (element is not null)
            {
                built.Add(element);
            }
        }
        // The pasted elements replace the selection entirely, so the user can move them as one
        // group.
        _selected.Clear();
        _selected.AddRange(built);
        OnSelectionChanged();
        // The add action is pushed after the elements exist, with add set to true, so undo can
        // remove them.
        PushAction(new AddRemoveAction(this, records.ToList(), true));
        SyncPhotoGeometry(built);
    }

    private bool StatsPanelShown =>
        _layoutOpen && !_editMode && (_kioskStatsOverride ?? _settings.ShowStatsPanel);

    private IEnumerable<DiagnosticsPanel> AllStatsPanels()
    {
        // The master's panel always comes first, followed by the station panels in their stored
        // order.
        yield return StatsPanel;
        foreach (DiagnosticsPanel panel in _stationStatsPanels)
        {
            yield return panel;
        }
    }

    /// <summary>
    /// Being a club needs both the one-window mode and station bundles.
    /// </summary>
    private bool IsClub => _oneWindowClub && _clubStationBundles != null;

    /// <summary>
    /// With no station active, the master `_host` is used.
    /// </summary>
    private EmulatorHost ActiveHost => _activeStation?.Host ?? _host;

    private IEnumerable<EmulatorHost> AllNodeHosts()
    {
        yield return _masterContext.Host;
        // Stations are only included in one-window club mode; otherwise only the master is
        // returned.
        if (_oneWindowClub)
        {
            foreach (NodeContext context in _stationContexts)
            {
                yield return context.Host;
            }
        }
    }

    private IEnumerable<(NodeContext, CabinetView)> AllNodes()
    {
        yield return (_masterContext, BodyView);
        if (_oneWindowClub)
        {
            // Contexts and views are paired by index, which holds because `InitialiseClubHosts`
            // appends to both lists in the same iteration.
            for (int i = 0; i < _stationContexts.Count; i++)
            {
                yield return (_stationContexts[i], _stationViews[i]);
            }
        }
    }

    /// <summary>Runs <paramref name="body"/> with the given node made active, then restores the previous one.</summary>
    private void WithNode(NodeContext context, CabinetView view, Action body)
    {
        var previousContext = _active;
        var previousStation = _activeStation;
        _active = context;
        // The master's `BodyView` is stored as a null active station, matching how `ActiveHost`
        // falls back to `_host`.
        _activeStation = view == BodyView ? null : view;
        try
        {
            body();
        }
        finally
        {
            // Restoring in `finally` puts the previous node back even when `body` throws.
            _active = previousContext;
            _activeStation = previousStation;
        }
    }

    private void InitialiseClubHosts()
    {
        var bundles = _clubStationBundles;
        if (bundles == null)
        {
            return;
        }

        // Hosts are grouped only when this host is an OSR community master with at least two
        // stations; the ring needs only one.
        bool grouped = _host.IsOsrCommunityMaster && bundles.Count >= 2;
        _host.BeginClubGroup(grouped);
        if (_host.IsOsrCommunityMaster && bundles.Count >= 1)
        {
            _host.EnableOsrMasterRing();
        }

        var numbers = new List<int>(bundles.Count);
        for (int i = 0; i < bundles.Count; i++)
        {
            // Station numbers are 1-based, so bundle 0 is station 1.
            int stationNumber = i + 1;
            var (host, document) = BuildClubNode(bundles[i]);
            _host.AdoptClubStation(host, stationNumber);
            // Each handler captures this iteration's `host`, so each event reports the station
            // that raised it.
            host.GeorgeStoppedOnDrift += () => OnGeorgeStoppedOnDrift(host);
            host.GeorgeStoppedOnSpinLimit += () => OnGeorgeStoppedOnSpinLimit(host);
            host.GeorgeStoppedOnMachineStuck += () => OnGeorgeStoppedOnMachineStuck(host);
            var view = new CabinetView { SuppressCanvasBackground = _desktopMachine };
            var context = BuildStationNode(host, document, view);
            // The three lists grow together, which keeps index i pointing at station i + 1 in all
            // of them.
            _stationHosts.Add(host);
            _stationViews.Add(view);
            _stationContexts.Add(context);
            numbers.Add(stationNumber);
            SubscribeViewZoom(view);
            view.EditModeActive = _editMode;
        }
        _clubStationNumbers = numbers.ToArray();
        // Layout runs only after every station view exists, because it builds the grid from
        // `_stationViews`.
        LayoutClub();
    }

    private NodeContext BuildStationNode(EmulatorHost host, LayoutDocument document, CabinetView view)
    {
        var context = new NodeContext
        {
            Host = host,
            Document = document,
            BaselineManifest = document.Manifest,
            WorkingManifest = document.Manifest
        };
        context.CabinetEffects = new CabinetEffects(() => _settings);
        context.MachineSoundDirector = new MachineSoundDirector(
            host.MachineSounds, new MachineSoundBank(), host.Cabinet, host.SlideFromBankDisplay, host.PayoutFromTubes);
        // The refusal sound is skipped while the host runs in turbo.
        host.CoinRefused = () =>
        {
            if (!host.EffectiveTurbo)
            {
                context.MachineSoundDirector.NotifyCoinRefused();
            }
        };

        // The same node swap as `WithNode`, but here the station view is always set as the active
        // station, so `BuildCabinetFrom` builds into this station's context and view.
        var previousContext = _active;
        var previousStation = _activeStation;
        _active = context;
        _activeStation = view;
        try
        {
            BuildCabinetFrom(document.Manifest, false);
        }
        finally
        {
            _active = previousContext;
            _activeStation = previousStation;
        }
        // The director is registered with the sound pump only after the cabinet is built.
        _machineSoundPump.Register(host, context.MachineSoundDirector);
        return context;
    }

    private (EmulatorHost, LayoutDocument) BuildClubNode(LayoutBundle nodeBundle)
    {
        var gameRom = nodeBundle.GameRom();
        // The profile is only loaded when the bundle has a game ROM; otherwise it stays null.
        var profile = gameRom != null ? BundleProfileLoader.LoadValidated(gameRom, nodeBundle.ProfileJson) : null;
        var soundRom = nodeBundle.SoundRom();
        // A manifest using the default battery file shares "battery.nvram"; any other gets a file
        // keyed by its manifest Id.
        var batteryPath = nodeBundle.Manifest.UsesDefaultBatteryFile
            ? DorrorenStorage.BatteryPath("battery.nvram")
            : DorrorenStorage.BatteryPath("battery-" + nodeBundle.Manifest.Id + ".nvram");
        var dipSwitches = nodeBundle.Manifest.DipSwitches;
        var catalogue = ResolveCatalogue(profile);
        // The layout cache directory is keyed by manifest Id, so each station gets its own.
        var cacheDir = Path.Combine(DorrorenStorage.DataDirectory, "layout-cache", nodeBundle.Manifest.Id);
        var document = LayoutDocument.Load(nodeBundle, catalogue, cacheDir);
        return (new EmulatorHost(gameRom, soundRom, batteryPath, profile, dipSwitches, null), document);
    }

    /// <summary>
    /// Puts the master cabinet on the top row and the stations in a grid
    /// below it (two rows once there are more than four stations).
    /// </summary>
    private void LayoutClub()
    {
        // `BodyView` is detached first because a XAML element can have only one parent and it is
        // re-hosted inside a frame.
        BodyRootGrid.Children.Remove(BodyView);
        var clubGrid = new Grid { Margin = new Thickness(12) };
        Grid.SetColumn(clubGrid, 2);
        // The 0.5* and 1* rows give the master a third of the height and the stations two thirds.
        clubGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.5, GridUnitType.Star) });
        clubGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        BodyView.Margin = new Thickness(0, 0, 0, 6);
        var masterFrame = MakeNodeFrame(BodyView);
        Grid.SetColumn(masterFrame, 0);
        Grid.SetRow(masterFrame, 0);
        clubGrid.Children.Add(masterFrame);

        int count = _stationViews.Count;
        // Five stations give 2 rows and ⌈5/2⌉ = 3 columns, so station index 4 sits at column 1,
        // row 1; four or fewer stay on a single row.
        int rows = count > 4 ? 2 : 1;
        int cols = (int)Math.Ceiling((double)count / rows);
        var stationGrid = new Grid();
        for (int c = 0; c < cols; c++)
        {
            stationGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        for (int r = 0; r < rows; r++)
        {
            stationGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        }
        for (int i = 0; i < count; i++)
        {
            var frame = MakeNodeFrame(_stationViews[i]);
            Grid.SetColumn(frame, i % cols);
            Grid.SetRow(frame, i / cols);
            stationGrid.Children.Add(frame);
        }
        Grid.SetRow(stationGrid, 1);
        clubGrid.Children.Add(stationGrid);

        // The sliding turntable is only installed for a single station row with at least two
        // stations.
        if (_host.HasOxoTurntable && count >= 2 && rows == 1)
        {
            InstallClubTurntable(masterFrame, clubGrid, cols);
        }

        BodyRootGrid.Children.Add(clubGrid);
        BuildClubStatsDock();
        SetActiveView(BodyView);
    }

    private void InstallClubTurntable(FrameworkElement masterFrame, Grid clubGrid, int stationCols)
    {
        _turntableMasterFrame = masterFrame;
        _turntableClubGrid = clubGrid;
        _turntableStationCols = stationCols;
        _turntableTransform = new TranslateTransform();
        // Left alignment makes the frame's resting position the row's left edge, which is where
        // the transform's X is measured from.
        masterFrame.HorizontalAlignment = HorizontalAlignment.Left;
        masterFrame.RenderTransform = _turntableTransform;
        // Any size change of the club grid re-sizes and re-positions the frame.
        clubGrid.SizeChanged += (_, _) => SizeClubTurntable();
    }

    private void SizeClubTurntable()
    {
        if (_turntableMasterFrame is not { } frame || _turntableClubGrid is not { } grid)
        {
            return;
        }

        double rowWidth = grid.ActualWidth;
        // Before the first layout pass the width is zero, so nothing is computed.
        if (rowWidth <= 0 || _turntableStationCols <= 0)
        {
            return;
        }

        _turntableRowWidth = rowWidth;
        double masterHeight = grid.ActualHeight * 0.5 / 1.5;
        double aspect = MasterCanvasAspect();
        // The frame is at most two columns wide: a 1200-wide row with 4 columns caps it at 600,
        // and the lower bound is min(600, 180) = 180.
        double maxWidth = rowWidth * Math.Min(1, 2.0 / _turntableStationCols);
        // Without a usable height or aspect ratio the frame takes the maximum width.
        double width = masterHeight > 0 && aspect > 0 ? masterHeight * aspect : maxWidth;
        _turntableFrameWidth = Math.Clamp(width, Math.Min(maxWidth, rowWidth * 0.15), maxWidth);
        frame.Width = _turntableFrameWidth;
        ApplyClubTurntable();
    }

    private double MasterCanvasAspect()
    {
        var manifest = _masterContext.WorkingManifest;
        // The negated test also catches a NaN height; 0 tells the caller to fall back to the
        // maximum width.
        if (manifest is null || !(manifest.CanvasHeight > 0))
        {
            return 0;
        }
        return manifest.CanvasWidth / manifest.CanvasHeight;
    }

    private void UpdateClubTurntable(CabinetSnapshot snapshot)
    {
        // A position of zero or less carries no turntable data, so the frame stays where it was.
        if (_turntableTransform is null || snapshot.OxoTurntablePosition <= 0)
        {
            return;
        }

        _turntableFrom = snapshot.OxoTurntablePosition;
        _turntableTo = snapshot.OxoTurntableTarget;
        _turntableProgress = snapshot.OxoTurntableMoveProgress;
        ApplyClubTurntable();
    }

    private void ApplyClubTurntable()
    {
        if (_turntableTransform is not { } transform || _turntableMasterFrame is not { } frame)
        {
            return;
        }
        if (_turntableRowWidth <= 0 || _turntableFrameWidth <= 0)
        {
            return;
        }

        double left = ClubTurntableFrameLeft(_turntableFrom);
        // A target above zero means a move is under way, so the left edge is interpolated by the
        // clamped progress. From position 1 (left 0) to position 3 (left 550) at progress 0.5
        // gives 275.
        if (_turntableTo > 0)
        {
            left += (ClubTurntableFrameLeft(_turntableTo) - left) * Math.Clamp(_turntableProgress, 0, 1);
        }
        // The margin is subtracted because layout has already placed the frame at its left margin.
        transform.X = left - frame.Margin.Left;
    }

    /// <summary>Left edge that centres the master frame over the station at <paramref name="position"/>, kept inside the row.</summary>
    private double ClubTurntableFrameLeft(int position)
    {
        // Positions are 1-based and clamped to the columns. With a 1200 row and 4 columns,
        // position 3 centres at 2.5 × 300 = 750.
        double centre = (Math.Clamp(position - 1, 0, _turntableStationCols - 1) + 0.5) * _turntableRowWidth / _turntableStationCols;
        // A 400-wide frame at centre 750 starts at 550; at position 1 (centre 150) it clamps to 0,
        // and at position 4 (centre 1050) to 800.
        return Math.Clamp(centre - _turntableFrameWidth / 2, 0, Math.Max(0, _turntableRowWidth - _turntableFrameWidth));
    }

    // --- One-window club: node frames, the active node, station stats, start and teardown -----

    /// <summary>
    /// Wraps a node's view in a thin frame with an accent underbar; the underbar marks the active
    /// node, and a press anywhere in the frame makes that node active.
    /// </summary>
    private FrameworkElement MakeNodeFrame(CabinetView view)
    {
        var underbar = new Border
        {
            Height = 4,
            Background = NodeAccentBrush,
            VerticalAlignment = VerticalAlignment.Bottom,
            Visibility = Visibility.Collapsed,
        };
        _nodeUnderbars[view] = underbar;
        var content = new Grid();
        content.Children.Add(view);
        content.Children.Add(underbar);
        var frame = new Border
        {
            BorderBrush = NodeBorderBrush,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(4),
            Child = content,
        };
        // Handled presses (cabinet buttons) still select the node.
        frame.AddHandler(UIElement.PointerPressedEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => SetActiveView(view)), true);
        return frame;
    }

    /// <summary>
    /// Makes the node shown by <paramref name="view"/> the active one: its context receives
    /// gestures, keys and menu commands, its frame shows the underbar and its stats panel shows.
    /// </summary>
    private void SetActiveView(CabinetView view)
    {
        int index = _stationViews.IndexOf(view);
        _active = index >= 0 ? _stationContexts[index] : _masterContext;
        _activeStation = index >= 0 ? view : null;
        _visibleStationStatsIndex = index;
        foreach (var (nodeView, underbar) in _nodeUnderbars)
        {
            underbar.Visibility = nodeView == view && IsClub ? Visibility.Visible : Visibility.Collapsed;
        }
        UpdateStatsPanelVisibility();
        UpdateStatusBar();
    }

    /// <summary>
    /// Gives every station a stats panel of its own, stacked under the master's panel in its
    /// column of the body grid; only the active station's panel shows.
    /// </summary>
    private void BuildClubStatsDock()
    {
        if (StatsPanel.Parent is not Panel dock || _stationStatsPanels.Count > 0)
        {
            return;
        }
        int slot = dock.Children.IndexOf(StatsPanel);
        dock.Children.RemoveAt(slot);
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(StatsPanel);
        for (int i = 0; i < _stationContexts.Count; i++)
        {
            var panel = new DiagnosticsPanel { Visibility = Visibility.Collapsed };
            _stationContexts[i].StatsPanel = panel;
            _stationStatsPanels.Add(panel);
            stack.Children.Add(panel);
        }
        var scroller = new ScrollViewer { Content = stack };
        Grid.SetColumn(scroller, Grid.GetColumn(StatsPanel));
        dock.Children.Insert(slot, scroller);
    }

    /// <summary>Points each station panel's buttons at its own station and seeds its drift watermarks.</summary>
    private void WireClubStationStatsPanels()
    {
        foreach (NodeContext station in _stationContexts)
        {
            if (station.StatsPanel is not { } panel)
            {
                continue;
            }
            EmulatorHost host = station.Host;
            panel.EmptyCashboxRequested += () => host.EmptyCashbox();
            panel.ClearLosingStreakRequested += () => host.ResetLosingStreak();
            panel.RestoreLosingStreakRequested += (current, longest) => host.RestoreLosingStreak(current, longest);
            try
            {
                if (DriftWatermarkStore.Load(host.BatteryPath) is { } watermarks)
                {
                    panel.SeedLifetimeDriftWatermarks(watermarks);
                }
            }
            catch { /* best-effort, as for the master */ }
        }
    }

    /// <summary>Starts every station host after the master has started.</summary>
    private void StartClubStations()
    {
        foreach (NodeContext station in _stationContexts)
        {
            station.Host.Start();
        }
    }

    /// <summary>
    /// Disposes every host of the club (saving their batteries; Dispose runs once per host, so
    /// the one already disposed as _host is skipped) and forgets the stations; the master
    /// context becomes the active one again.
    /// </summary>
    private void TeardownClub()
    {
        _active = _masterContext;
        _activeStation = null;
        _masterContext.Host.Dispose();
        foreach (NodeContext station in _stationContexts)
        {
            station.Host.Dispose();
        }
        _stationContexts.Clear();
        _stationHosts.Clear();
        _stationViews.Clear();
        _stationStatsPanels.Clear();
        _nodeUnderbars.Clear();
        _clubStationNumbers = Array.Empty<int>();
        _visibleStationStatsIndex = -1;
    }

    /// <summary>The Club menu shows only for a one-window club.</summary>
    private void UpdateClubMenuState()
    {
        MenuClub.Visibility = IsClub ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Tab moves to the next node of a one-window club and Shift+Tab to the previous one (the
    /// master counts as node 0). Not in edit mode, and not while a text box has the key.
    /// </summary>
    private bool TryHandleStationCycleKeyDown(Microsoft.UI.Xaml.Input.KeyRoutedEventArgs args)
    {
        if (!IsClub || _editMode || args.Key != VirtualKey.Tab || _stationViews.Count == 0
            || args.OriginalSource is TextBox)
        {
            return false;
        }
        bool back = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        int count = _stationViews.Count + 1;
        int current = _activeStation is null ? 0 : _stationViews.IndexOf(_activeStation) + 1;
        int next = (current + (back ? count - 1 : 1)) % count;
        SetActiveView(next == 0 ? BodyView : _stationViews[next - 1]);
        args.Handled = true;
        return true;
    }

    private async void OnMenuClubAddStation(object sender, RoutedEventArgs e) => await ChangeClubStationCountAsync(+1);

    private async void OnMenuClubRemoveStation(object sender, RoutedEventArgs e) => await ChangeClubStationCountAsync(-1);

    /// <summary>
    /// Adds a copy of the last station (new id, so its own battery) or removes the last station,
    /// writes the club file and reopens it. Stations stay within 1 to ClubAssembler.MaxStations.
    /// </summary>
    private async System.Threading.Tasks.Task ChangeClubStationCountAsync(int delta)
    {
        string? path = _masterContext.CurrentFilePath;
        if (!IsClub || path is null)
        {
            StatusText.Text = "Save the club to a file before changing its stations.";
            return;
        }
        SaveClub();
        LayoutBundle club;
        try { club = LayoutBundleReader.ReadFile(path); }
        catch (Exception ex)
        {
            await ShowErrorDialogAsync("Could not read club", ex.Message);
            return;
        }
        int count = club.Nodes.Count + delta;
        if (club.Nodes.Count == 0 || count < 1 || count > ClubAssembler.MaxStations)
        {
            StatusText.Text = $"A club has 1 to {ClubAssembler.MaxStations} stations.";
            return;
        }
        var nodes = club.Manifest.Nodes.ToList();
        var stations = club.Nodes.ToList();
        if (delta > 0)
        {
            LayoutBundle last = stations[^1];
            var node = new LayoutNode(NodeRole.Panel, count, ElementId.New(), $"station{count}/", last.Manifest.DipSwitches);
            nodes.Add(node);
            stations.Add(new LayoutBundle(last.Manifest with
            {
                Id = node.Id,
                Name = last.Manifest.Name.Replace($"(station {count - 1})", $"(station {count})"),
            }, last.Assets, last.Roms, null) { ProfileJson = last.ProfileJson });
        }
        else
        {
            if (!await ConfirmAsync("Remove station?", $"Station {count + 1} leaves the club. Its saved machine state stays on disk.", "Remove", "Cancel"))
            {
                return;
            }
            nodes.RemoveAt(nodes.FindLastIndex(n => n.Role == NodeRole.Panel));
            stations.RemoveAt(stations.Count - 1);
        }
        var changed = new LayoutBundle(club.Manifest with { Nodes = nodes }, club.Assets, club.Roms, stations) { ProfileJson = club.ProfileJson };
        try { LayoutBundleWriter.WriteFile(changed, path); }
        catch (Exception ex)
        {
            await ShowErrorDialogAsync("Could not save club", ex.Message);
            return;
        }
        RelaunchWith(path);
    }

    // --- Desktop machine: the cabinet alone on the desktop, without window chrome -----------

    private void OnMenuViewDesktopMachine(object sender, RoutedEventArgs e) => SetDesktopMachine(MenuDesktopMachine.IsChecked);

    private void OnDesktopMachineExitClick(object sender, RoutedEventArgs e) => SetDesktopMachine(false);

    /// <summary>Dragging the grip moves the borderless window, as a title bar would.</summary>
    private void OnDesktopMachineMoveGripPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        ReleaseCapture();
        SendMessage(_hwnd, WM_NCLBUTTONDOWN, HTCAPTION, 0);
        e.Handled = true;
    }

    /// <summary>Ctrl+Shift+D switches the desktop machine on and off (Esc also leaves it).</summary>
    private void RegisterDesktopMachineAccelerator() =>
        AddAppKey(VirtualKey.D, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, () =>
        {
            if (!_kioskMode && !_arcadeChromeless) SetDesktopMachine(!_desktopMachine);
        });

    /// <summary>
    /// Shows the cabinet on its own: no title bar, border, menu, toolbar or status bar, and the
    /// desktop visible through the canvas. Leaving restores the normal window.
    /// </summary>
    private void SetDesktopMachine(bool on)
    {
        if (on && (_editMode || _isFullscreen || _kioskMode))
        {
            if (_kioskMode) { MenuDesktopMachine.IsChecked = false; return; }
            if (_editMode) SetEditMode(false);
            if (_isFullscreen) SetFullscreen(false);
        }
        _desktopMachine = on;
        MenuDesktopMachine.IsChecked = on;
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.SetBorderAndTitleBar(!on, !on);
        }
        RootGrid.Background = on ? new SolidColorBrush(Microsoft.UI.Colors.Transparent) : null;
        RootGrid.RowDefinitions[0].Height = on ? new GridLength(0) : GridLength.Auto;
        ApplyCanvasBackgroundSuppression(on);
        ApplyBlurBehindAlpha(_hwnd, on);
        DesktopMachineMoveGrip.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        DesktopMachineExitButton.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        ApplyStatusBarVisibility();
        ApplyToolbarVisibility();
    }
}
