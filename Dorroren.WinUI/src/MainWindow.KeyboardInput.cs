/*
 * Routes keyboard input to the emulated cabinet in two ways: KeyboardAccelerators built from the
 * layout's chord maps, and a KeyDown/KeyUp fallback for chords the VirtualKey enum lacks and for
 * the bare T test switch. Held keys are tracked in _heldButtonKeys and _heldCoinKeys, so a press
 * fires once, its release reaches the host it was pressed on, and any tap under 50 ms is
 * stretched. Each menu or toolbar setting goes through one setter that saves it, syncs every
 * checked control and hands focus back to the key sink. Snapshot and save-state callbacks store
 * meter counts and diagnostics tracking with the saved data. Turbo, pause and sound go to every
 * node host, while George autoplay acts only on the active machine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Dorroren.Core;
using Dorroren.Layout;
using Dorroren.WinUI.Controls;
using Dorroren.WinUI.Rendering;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;
using WinRT.Interop;

namespace Dorroren.WinUI;

public sealed partial class MainWindow : Window
{
    private bool _kioskMode;
    private bool? _kioskStatsOverride;
    private bool _simulateLowCash;
    private bool _testSwitchKeyHeld;
    private DateTime _testSwitchKeyDownAt;
    private SettingsWindow? _settingsWindow;
    private SnapshotsWindow? _snapshotsWindow;

    /// <summary>
    /// Row building is left to WinPlanPanel; this passes the active machine's master-box flag and
    /// the window's lamp collections for rows and values along with the DIP switches.
    /// </summary>
    private IReadOnlyList<PaytableRowViewModel> BuildWinPlanRows(DipSwitches dip)
    {
        return WinPlanPanel.BuildRows(
            _active.IsMasterBox,
            _host,
            _document,
            dip,
            _winPlanRowLamps,
            _winPlanValueLamps);
    }

    /// <summary>
    /// Finds the catalogue entry for the binding's port and bit; with no match the result is null,
    /// and the callers' chains then reach DefaultLampOn.
    /// </summary>
    private string? CatalogueColour(LampBinding binding) =>
        _document.Catalogue.FindLamp(binding.Port, binding.Bit)?.DefaultColour;

    /// <summary>
    /// A lit lamp's glow: the element's own colour, then the catalogue default for
    /// its bit.
    /// </summary>
    private Windows.UI.Color LampGlowColour(LampElement element) =>
        HexColor.Parse(element.GlowColour ?? element.OnColour ?? CatalogueColour(element.Lamp), DefaultLampOn);

    /// <summary>
    /// Colour order is GlowColour, then LitColour, then the catalogue colour, which is used only
    /// when the button has a lamp binding; DefaultLampOn is passed to HexColor.Parse for the case
    /// where none gives a colour.
    /// </summary>
    private Windows.UI.Color ButtonGlowColour(ButtonElement element) =>
        HexColor.Parse(
            element.GlowColour ?? element.LitColour ?? (element.Lamp != null ? CatalogueColour(element.Lamp) : null),
            DefaultLampOn);

    /// <summary>
    /// The mask picks bits within the port's lamp byte, so one port can hold several lamps.
    /// </summary>
    private static bool IsLampLit(CabinetSnapshot snapshot, int port, byte mask) =>
        Display.IsLampLit(snapshot.Lamps, port, mask);

    /// <summary>
    /// In a one-window club, binds each station button's layout key chord once at
    /// build: coin buttons to their denomination, other buttons (bar note buttons)
    /// to their cabinet button. The first binding of a chord wins.
    /// </summary>
    private void AddClubStationKeyBindings()
    {
        // Other window modes add no station bindings.
        if (!_oneWindowClub)
        {
            return;
        }
        foreach (var context in _stationContexts)
        {
            foreach (var machineElement in context.EditorElements)
            {
                // Skips elements that are not buttons, and buttons with no key chord.
                if (machineElement.Source is not ButtonElement { Key: { } chord } button)
                {
                    continue;
                }
                if (button.Coin is { } denomination)
                {
                    // TryAdd keeps the first denomination bound to a chord; a later station's coin
                    // button with the same chord gets no binding.
                    _coinKeyMap.TryAdd((chord.Key, chord.Modifiers), denomination);
                }
                else if (button.Note is null)
                {
                    // Buttons that carry a Note fall through both branches and get no binding
                    // here; only note-less buttons map to their cabinet button.
                    _buttonKeyMap.TryAdd((chord.Key, chord.Modifiers), button.Button);
                }
            }
        }
    }

    private void RegisterLayoutAccelerators()
    {
        // The two maps can share a chord; the set builds one accelerator per chord, and the
        // handler then tries the coin map before the button map.
        var chords = new HashSet<(int Key, int Mods)>();
        foreach (var chord in _buttonKeyMap.Keys)
        {
            chords.Add(chord);
        }
        foreach (var chord in _coinKeyMap.Keys)
        {
            chords.Add(chord);
        }
        foreach (var (key, mods) in chords)
        {
            if (!Enum.IsDefined(typeof(VirtualKey), key))
            {
                // A virtual-key code the VirtualKey enum does not list - no accelerator
                // can be built for it, so the fallback dispatcher claims it.
                _fallbackKeyChords.Add((key, mods));
                continue;
            }
            // The stored modifier int is cast straight to VirtualKeyModifiers, so it must hold
            // those flag values.
            var accelerator = new KeyboardAccelerator
            {
                Key = (VirtualKey)key,
                Modifiers = (VirtualKeyModifiers)mods,
            };
            accelerator.Invoked += OnLayoutKeyAccelerator;
            // Attached to RootGrid, so the chord fires wherever focus sits inside the window's
            // tree.
            RootGrid.KeyboardAccelerators.Add(accelerator);
            _layoutAccelerators.Add(accelerator);
        }
    }

    /// <summary>
    /// Returns keyboard focus to the invisible key sink, so shortcuts reach the
    /// machine. No-op in the layout editor. The sink only takes focus while this
    /// window is the foreground window: focusing a window that is not foreground
    /// would pull it in front of whatever the user is working in.
    /// </summary>
    private void FocusKeySink()
    {
        if (_editMode)
        {
            return;
        }
        // The window's HWND is compared with the OS foreground window.
        var hwnd = WindowNative.GetWindowHandle(this);
        if (GetForegroundWindow() != hwnd)
        {
            return;
        }
        KeyFocusSink.Focus(FocusState.Programmatic);
    }

    private bool IsTextEntryFocused()
    {
        // Only a focused TextBox counts as text entry; any other focused control leaves keys to
        // the machine.
        return FocusManager.GetFocusedElement(RootGrid.XamlRoot) is TextBox;
    }

    /// <summary>
    /// Test switch key - a bare <c>T</c> holds the operator test switch. A plain
    /// key has no accelerator: those are built from the layout's buttons, and the
    /// test switch is not one of them.
    /// </summary>
    private bool TryHandleTestSwitchKeyDown(KeyRoutedEventArgs args)
    {
        if (args.Key != VirtualKey.T)
        {
            return false;
        }
        if (_editMode || IsTextEntryFocused())
        {
            return false;
        }
        // Modifiers are read from KeyChordInput rather than the event args.
        var chord = (Key: (int)args.Key, Modifiers: (int)KeyChordInput.CurrentModifiers());
        if (chord.Modifiers != 0)
        {
            return false;
        }
        // A layout `T` button keeps the key - its switch is not the target then.
        if (_buttonKeyMap.ContainsKey(chord) || _coinKeyMap.ContainsKey(chord))
        {
            return false;
        }
        // A machine without a test switch line leaves the key inert.
        if (ActiveHost.OperatorSwitches.Line(OperatorSwitch.TestSwitch) is null)
        {
            return false;
        }
        // Marked handled before the held check, so auto-repeat keydowns of T are swallowed too.
        args.Handled = true;
        // The flag makes auto-repeat a no-op and the timestamp feeds the 50 ms floor applied on
        // release.
        if (!_testSwitchKeyHeld)
        {
            _testSwitchKeyHeld = true;
            _testSwitchKeyDownAt = DateTime.UtcNow;
            ActiveHost.SetOperatorSwitch(OperatorSwitch.TestSwitch, true);
        }
        return true;
    }

    /// <summary>
    /// Keyboard dispatch for chords that have no accelerator. An unhandled KeyDown
    /// reaches this handler, which presses the mapped button; coin chords insert
    /// once per press (auto-repeat is ignored).
    /// </summary>
    private void OnLayoutKeyDownFallback(object sender, KeyRoutedEventArgs args)
    {
        // First: the test switch key owns both its KeyDown and its KeyUp.
        if (TryHandleTestSwitchKeyDown(args))
        {
            return;
        }
        // Station cycling is tried before any layout chord.
        if (TryHandleStationCycleKeyDown(args))
        {
            return;
        }
        // With no fallback chords every key here already has an accelerator, so there is nothing
        // to dispatch.
        if (_editMode || _fallbackKeyChords.Count == 0)
        {
            return;
        }
        // A key typed into a text box belongs to the text box, not the machine.
        if (IsTextEntryFocused())
        {
            return;
        }
        var chord = (Key: (int)args.Key, Modifiers: (int)KeyChordInput.CurrentModifiers());
        // Only chords that RegisterLayoutAccelerators could not turn into accelerators are
        // claimed; the rest are left to the accelerators.
        if (!_fallbackKeyChords.Contains(chord))
        {
            return;
        }
        args.Handled = true;
        if (_coinKeyMap.TryGetValue(chord, out var denomination))
        {
            // WasKeyDown is true on auto-repeat, so a held coin key inserts once; this path does
            // not use _heldCoinKeys.
            if (!args.KeyStatus.WasKeyDown)
            {
                ActiveHost.InsertCoin(denomination);
            }
            return;
        }
        if (_buttonKeyMap.TryGetValue(chord, out var button))
        {
            // The hold is keyed by the raw virtual key, matching how the keyup looks it up.
            PressButtonFromKey((int)args.Key, button);
        }
    }

    /// <summary>
    /// Holds a machine button on behalf of a keyboard key, remembering the host
    /// it was pressed on so the release lands even if the window switches
    /// machines mid-hold. Repeats (held auto-repeat keydowns) drop out.
    /// </summary>
    private void PressButtonFromKey(int key, CabinetButton button)
    {
        // Keyed by virtual key alone, so while a key holds a button any further keydown of it,
        // with any modifiers, is ignored until its keyup.
        if (_heldButtonKeys.ContainsKey(key))
        {
            return;
        }
        var host = ActiveHost;
        // Host, button and press time are kept together so the release goes to this host and can
        // apply the 50 ms floor.
        _heldButtonKeys[key] = (host, button, DateTime.UtcNow);
        host.PressButton(button);
    }

    /// <summary>
    /// Both paths await a delay before releasing, so errors are caught and written to CrashLog
    /// rather than escaping the handler.
    /// </summary>
    private async void OnLayoutKeyUpFallback(object sender, KeyRoutedEventArgs args)
    {
        if (args.Key == VirtualKey.T && _testSwitchKeyHeld)
        {
            _testSwitchKeyHeld = false;
            try
            {
                // The same 50ms floor the machine buttons use.
                var heldMs = (int)(DateTime.UtcNow - _testSwitchKeyDownAt).TotalMilliseconds;
                // Example: T released 20 ms after pressing waits 30 ms more, so the switch reads
                // as held for 50 ms.
                if (heldMs < 50)
                {
                    await Task.Delay(50 - heldMs);
                }
                // The switch is released on whichever host is active at release time.
                ActiveHost.SetOperatorSwitch(OperatorSwitch.TestSwitch, false);
            }
            catch (Exception ex)
            {
                CrashLog.AppendUnhandled("OnLayoutKeyUpFallback(Test)", ex, null, false, null);
            }
            return;
        }
        // Any keyup ends a coin hold, so the next press of that key inserts again; removing an
        // absent key does nothing.
        _heldCoinKeys.Remove((int)args.Key);
        // A keyup for a key that holds no button stops here.
        if (!_heldButtonKeys.Remove((int)args.Key, out var held))
        {
            return;
        }
        try
        {
            // A press released too quickly may never be seen by the machine. Hold
            // any tap shorter than 50 ms open for the rest of that time before the
            // release.
            var heldMs = (int)(DateTime.UtcNow - held.DownAt).TotalMilliseconds;
            // Example: a tap held 12 ms waits 38 ms before the release.
            if (heldMs < 50)
            {
                await Task.Delay(50 - heldMs);
            }
            // Released on the host recorded at press, not the current one.
            held.Host.ReleaseButton(held.Button);
        }
        catch (Exception ex)
        {
            CrashLog.AppendUnhandled("OnLayoutKeyUpFallback", ex, null, false, null);
        }
    }

    /// <summary>
    /// Releases every button a keyboard key still holds - for when the matching
    /// keyup will go elsewhere or not arrive at all.
    /// </summary>
    private void ReleaseHeldButtonKeys()
    {
        // A held test switch key must not leave the switch pressed.
        if (_testSwitchKeyHeld)
        {
            _testSwitchKeyHeld = false;
            // The switch is released at once, with no 50 ms floor.
            ActiveHost.SetOperatorSwitch(OperatorSwitch.TestSwitch, false);
        }
        foreach (var held in _heldButtonKeys.Values)
        {
            // Each button is released on the host it was pressed on.
            held.Host.ReleaseButton(held.Button);
        }
        // Cleared so a later keyup finds nothing and does not release again.
        _heldButtonKeys.Clear();
        _heldCoinKeys.Clear();
    }

    /// <summary>
    /// The handler of every layout accelerator (button and coin chords). On a
    /// chord it returns keyboard focus to the invisible key sink, then inserts
    /// the coin or presses the button mapped to the chord. No-op in the layout
    /// editor.
    /// </summary>
    private void OnLayoutKeyAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        // A chord meant for a text box (Delete in the name field, ...) must reach
        // it - firing it here would press machine buttons, and args.Handled would
        // eat the keystroke.
        if (IsTextEntryFocused())
        {
            return;
        }
        // Set before the edit-mode check, so in the editor the chord is consumed yet does nothing.
        args.Handled = true;
        if (_editMode)
        {
            return;
        }
        // Focus moves to the key sink first, so the later keyup lands where the fallback handler
        // can see it.
        FocusKeySink();
        // The chord comes from the accelerator's own key and modifiers, which were built from the
        // map keys, so the lookup matches exactly.
        var chord = (Key: (int)sender.Key, Modifiers: (int)sender.Modifiers);
        if (_coinKeyMap.TryGetValue(chord, out var denomination))
        {
            // One insert per press: auto-repeat or a held chord must not insert
            // again until the key is released.
            var key = (int)sender.Key;
            // Add returns false while the key is already held, which blocks repeat inserts until
            // OnLayoutKeyUpFallback removes it.
            if (_heldCoinKeys.Add(key))
            {
                ActiveHost.InsertCoin(denomination);
            }
            return;
        }
        if (_buttonKeyMap.TryGetValue(chord, out var button))
        {
            PressButtonFromKey((int)sender.Key, button);
        }
    }

    /// <summary>
    /// Keeps the menu bar from holding keyboard focus: a menu bar item that takes
    /// focus with no menu open hands it back to the key sink.
    /// </summary>
    private void GuardMenuBarFocus()
    {
        // Every top-level MenuBarItem shares one GotFocus handler.
        foreach (var item in MainMenuBar.Items)
        {
            item.GotFocus += OnMenuBarItemGotFocus;
        }
    }

    private void OnMenuBarItemGotFocus(object sender, RoutedEventArgs e)
    {
        // Deferred at low priority so it runs after the bar's own focus handling.
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
        {
            // In the editor, with no layout open, or before the XAML root exists, focus is left
            // alone.
            if (_editMode || !_layoutOpen || RootGrid.XamlRoot is null)
            {
                return;
            }
            if (VisualTreeHelper.GetOpenPopupsForXamlRoot(RootGrid.XamlRoot).Count > 0)
            {
                return; // a menu is open - it keeps focus
            }
            // Re-checked after the deferral, since focus may have moved to something other than a
            // bar item by then.
            if (FocusManager.GetFocusedElement(RootGrid.XamlRoot) is MenuBarItem)
            {
                FocusKeySink();
            }
        });
    }

    /// <summary>
    /// File and Edit commands forward straight to their window operations; anything those calls
    /// return is discarded.
    /// </summary>
    private void OnMenuFileNew(object sender, RoutedEventArgs e) => NewAsync();
    private void OnMenuFileOpen(object sender, RoutedEventArgs e) => OpenAsync();
    private void OnMenuFileNewFromRom(object sender, RoutedEventArgs e) => NewFromRomAsync();
    private void OnMenuFileSave(object sender, RoutedEventArgs e) => SaveAsync();
    private void OnMenuFileSaveAs(object sender, RoutedEventArgs e) => SaveAsAsync();
    private void OnMenuFileCloseLayout(object sender, RoutedEventArgs e) => CloseLayoutAsync();
    private void OnMenuFileExit(object sender, RoutedEventArgs e) => Application.Current.Exit();
    private void OnMenuEditUndo(object sender, RoutedEventArgs e) => Undo();
    private void OnMenuEditRedo(object sender, RoutedEventArgs e) => Redo();
    private void OnMenuEditSelectAll(object sender, RoutedEventArgs e) => SelectAll();
    private void OnMenuEditCut(object sender, RoutedEventArgs e) => CutSelection();
    private void OnMenuEditCopy(object sender, RoutedEventArgs e) => CopySelection();
    private void OnMenuEditPaste(object sender, RoutedEventArgs e) => PasteClipboard();
    private void OnMenuEditDuplicate(object sender, RoutedEventArgs e) => DuplicateSelected();
    private void OnMenuEditDelete(object sender, RoutedEventArgs e) => DeleteSelected();
    private void OnMenuEditGroup(object sender, RoutedEventArgs e) => GroupSelected();
    private void OnMenuEditUngroup(object sender, RoutedEventArgs e) => UngroupSelected();

    private void OnMenuEditCopyFormat(object sender, RoutedEventArgs e)
    {
        CopyFormat();
        RefreshClipboardMenuState();
    }

    private void OnMenuEditPasteFormat(object sender, RoutedEventArgs e) => PasteFormat();
    private void OnMenuEditLock(object sender, RoutedEventArgs e) => LockSelection();
    /// <summary>
    /// The toggle item's IsChecked already holds the new state when Click runs.
    /// </summary>
    private void OnMenuViewPlayEdit(object sender, RoutedEventArgs e) => SetEditMode(MenuPlayEdit.IsChecked);
    private void OnMenuViewFullscreen(object sender, RoutedEventArgs e) => SetFullscreen(MenuFullscreen.IsChecked);

    // Stats panel visibility: menu, toolbar switch, and the panel's X all route
    // here - one setting, one place that saves and repaints. In kiosk mode it is
    // a runtime override instead, and is not saved.
    private void OnMenuViewStatsPanel(object sender, RoutedEventArgs e)
    {
        SetStatsPanelShown(MenuStatsPanel.IsChecked);
        FocusKeySink();
    }

    private void OnStatsPanelToggled(object sender, RoutedEventArgs e)
    {
        // IsChecked is nullable here; null counts as hidden.
        SetStatsPanelShown(StatsPanelToggle.IsChecked == true);
        FocusKeySink();
    }

    /// <summary>
    /// Flips the effective value: the kiosk override when set, else the saved setting. Example: in
    /// kiosk with no override and ShowStatsPanel true, the panel is set hidden.
    /// </summary>
    private void ToggleStatsPanel() =>
        SetStatsPanelShown(!(_kioskStatsOverride ?? _settings.ShowStatsPanel));

    private void SetStatsPanelShown(bool on)
    {
        if (_kioskMode)
        {
            // Kiosk changes live only in the override, so the saved setting keeps its value for
            // the next non-kiosk run.
            _kioskStatsOverride = on;
            UpdateStatsPanelVisibility();
            return;
        }
        _settings.ShowStatsPanel = on;
        SaveSettings();
        UpdateStatsPanelVisibility();
    }

    // Toolbar visibility: the menu and the Hide button route here - one
    // setting, one place that saves, syncs, and repaints.
    private void SetToolbarShown(bool on)
    {
        _settings.ShowToolbar = on;
        SaveSettings();
        MenuShowToolbar.IsChecked = on;
        ApplyToolbarVisibility();
    }

    private void ApplyToolbarVisibility()
    {
        // Arcade chromeless follows its own toolbar toggle. Otherwise fullscreen,
        // kiosk and desktop machines always hide it, and play edit always shows
        // the toolbar.
        bool show = _arcadeChromeless ? _arcadeToolbarShown
            : !_isFullscreen && !_kioskMode && !_desktopMachine
              && (_editMode || _settings.ShowToolbar);
        // Row 1 of RootGrid holds the toolbar; a zero height collapses the row without removing
        // its content.
        RootGrid.RowDefinitions[1].Height = show ? GridLength.Auto : new GridLength(0);
    }

    // The status bar hides in fullscreen, kiosk, arcade chromeless and
    // desktop-machine modes, and on a multi-node master that is not a
    // one-window club.
    private void ApplyStatusBarVisibility()
    {
        // A multi-node master outside a one-window club drops the status bar.
        bool playerNotices = _isMultiNodeMaster && !_oneWindowClub;
        bool show = !_isFullscreen && !_kioskMode && !_arcadeChromeless
            && !_desktopMachine && !playerNotices;
        // Row 4 of RootGrid holds the status bar.
        RootGrid.RowDefinitions[4].Height = show ? GridLength.Auto : new GridLength(0);
    }

    private void OnMenuViewShowToolbar(object sender, RoutedEventArgs e)
    {
        SetToolbarShown(MenuShowToolbar.IsChecked);
        FocusKeySink();
    }

    /// <summary>
    /// Saves the always-on-top setting, syncs the menu, and applies it to this
    /// window and the secondary windows.
    /// </summary>
    private void SetAlwaysOnTop(bool on)
    {
        _settings.AlwaysOnTop = on;
        SaveSettings();
        MenuAlwaysOnTop.IsChecked = on;
        ApplyAlwaysOnTop();
    }

    /// <summary>
    /// Reports the saved setting, not the presenter's live state.
    /// </summary>
    internal bool IsAlwaysOnTop => _settings.AlwaysOnTop;

    private void ApplyAlwaysOnTop()
    {
        // Secondary windows follow the same setting.
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            // Only an overlapped presenter takes the flag; under any other presenter the secondary
            // windows are still updated below.
            presenter.IsAlwaysOnTop = _settings.AlwaysOnTop;
        }
        DorrorenWindowChrome.SetSecondaryWindowsAlwaysOnTop(_settings.AlwaysOnTop);
    }

    private void OnMenuViewAlwaysOnTop(object sender, RoutedEventArgs e)
    {
        SetAlwaysOnTop(MenuAlwaysOnTop.IsChecked);
        FocusKeySink();
    }

    private void OnHideToolbarClick(object sender, RoutedEventArgs e)
    {
        SetToolbarShown(false);
        FocusKeySink();
    }

    private void OnMenuViewLampMatrix(object sender, RoutedEventArgs e)
    {
        SetLampMatrix(MenuLampMatrix.IsChecked);
        FocusKeySink();
    }

    /// <summary>
    /// Machine menu > Clear RAM: clears the machine's RAM (it wipes the battery
    /// save) after a confirmation, forced.
    /// </summary>
    private async void OnMenuMachineClearRam(object sender, RoutedEventArgs e) =>
        await ConfirmAndClearRamAsync(true);

    /// <summary>
    /// Machine > Reset: resets the active machine.
    /// </summary>
    private void OnMenuMachineReset(object sender, RoutedEventArgs e)
    {
        // A reset drops turbo and the simulated low cash too.
        DropTurbo();
        // Clears the low-cash flag on both the window and the host before the reset.
        SetSimulateLowCash(false);
        ActiveHost.Reset();
        FocusKeySink();
    }

    /// <summary>
    /// Machine > Show Save File: select the machine's battery save in Explorer
    /// (writing it first if the machine has not saved yet).
    /// </summary>
    private void OnMenuMachineShowSaveFile(object sender, RoutedEventArgs e)
    {
        // Written first so a machine that has not saved yet still gets a file to reveal.
        _host.SaveBatteryNow();
        var path = _host.BatteryPath;
        // The path is checked anyway, since a save may leave no file; the status bar then says so.
        if (File.Exists(path))
        {
            RevealInExplorer(path);
            StatusText.Text = "Battery file: " + path;
        }
        else
        {
            StatusText.Text = "No battery file yet - play a game first.";
        }
        FocusKeySink();
    }

    private void OnMenuMachineSnapshots(object sender, RoutedEventArgs e)
    {
        // An already open snapshots window is focused rather than rebuilt; a new one gets the
        // current host and name, with this window's save and restore callbacks.
        DorrorenWindowChrome.OpenOrFocus(
            () => _snapshotsWindow,
            w => _snapshotsWindow = w,
            () => new SnapshotsWindow(
                _host,
                DisplayMachineName(),
                OnSnapshotSave,
                OnSnapshotRestore,
                OnSaveStateSave,
                OnSaveStateRestore));
        FocusKeySink();
    }

    /// <summary>
    /// Saves the machine's battery as a named snapshot, recording the current
    /// round count and winnings with it.
    /// </summary>
    private BatterySnapshot OnSnapshotSave(string name)
    {
        // Round count and winnings in tenths of a penny, stored with the snapshot so a restore
        // puts the meters back.
        var (gamesPlayed, winningsTenP) = _host.CaptureMeterState();
        var stats = new SnapshotStats
        {
            GamesPlayed = gamesPlayed,
            WinningsTenP = winningsTenP,
        };
        // The diagnostics panel, when present, adds its tracking data to the stats before they are
        // written.
        _diagnosticsPanel?.CaptureTracking(stats);
        // The store creates the snapshot entry from the battery path; the host then writes the
        // battery bytes to the snapshot's own path.
        var snapshot = BatterySnapshotStore.Create(_host.BatteryPath, name, stats);
        _host.SaveBatterySnapshot(snapshot.BatteryPath);
        StatusText.Text = "Snapshot saved: " + name + ".";
        return snapshot;
    }

    /// <summary>
    /// Restores the machine's battery from a snapshot, with the round count and
    /// winnings the snapshot recorded.
    /// </summary>
    private void OnSnapshotRestore(BatterySnapshot snapshot)
    {
        // Turbo is dropped before the battery is replaced.
        DropTurbo();
        // A null result means the snapshot recorded no stats.
        var stats = BatterySnapshotStore.ReadStats(snapshot);
        if (stats != null)
        {
            _host.RestoreBatterySnapshot(snapshot.BatteryPath, stats.GamesPlayed, stats.WinningsTenP);
            _diagnosticsPanel?.RestoreTracking(stats);
        }
        else
        {
            // No stats recorded: restore with zero counts and restart tracking.
            _host.RestoreBatterySnapshot(snapshot.BatteryPath, 0, 0L);
            _diagnosticsPanel?.RelaunchTracking();
        }
        StatusText.Text = "Machine rolled back to a saved snapshot.";
    }

    private SaveState OnSaveStateSave(string name)
    {
        var (gamesPlayed, winningsTenP) = _host.CaptureMeterState();
        var stats = new SnapshotStats
        {
            GamesPlayed = gamesPlayed,
            WinningsTenP = winningsTenP,
        };
        _diagnosticsPanel?.CaptureTracking(stats);
        // The round count is passed both on its own and inside the stats object.
        var state = SaveStateStore.Create(
            _host.BatteryPath, name, _host.RomSha, _host.RomName, stats.GamesPlayed, stats);

        // The machine state is captured into bytes before the file is written.
        byte[] bytes = _host.CaptureSaveState();
        try
        {
            // AtomicFile writes the whole state file or fails without leaving a partial one.
            Dorroren.Core.Storage.AtomicFile.WriteAllBytes(state.StatePath, bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // On an IO or access failure the store entry is removed and the error goes to the
            // status bar.
            SaveStateStore.Delete(state);
            StatusText.Text = "Save state failed: " + ex.Message;
            return state;
        }

        StatusText.Text = "Save state saved: " + name + ".";
        return state;
    }

    /// <summary>
    /// Restore a save state with the machine paused. The state's info supplies
    /// the recorded round count and winnings (zero when absent).
    /// </summary>
    private async void OnSaveStateRestore(SaveState state)
    {
        DropTurbo();
        // The machine stays paused while the state is mounted.
        var wasPaused = _host.Paused;
        _host.Paused = true;
        byte[] bytes;
        try
        {
            var info = SaveStateStore.ReadInfo(state);
            // Missing info or stats give zero counts, as with a snapshot that recorded none.
            var gamesPlayed = info?.Stats?.GamesPlayed ?? 0;
            var winningsTenP = info?.Stats?.WinningsTenP ?? 0;
            try
            {
                bytes = File.ReadAllBytes(state.StatePath);
            }
            catch (IOException ex)
            {
                // Read errors are shown in a dialog and end the restore; the finally block still
                // puts back the earlier pause state.
                await ShowRestoreErrorAsync("Could not read the save-state file: " + ex.Message);
                return;
            }
            catch (UnauthorizedAccessException ex)
            {
                await ShowRestoreErrorAsync("Could not read the save-state file: " + ex.Message);
                return;
            }

            // A null reason means the state was mounted; any other value is the mismatch message
            // shown to the user.
            var reason = _host.RestoreSaveState(bytes, gamesPlayed, winningsTenP);
            if (reason != null)
            {
                await ShowRestoreErrorAsync("This save state does not match the current machine.\n\n" + reason);
                return;
            }
            // Recorded tracking is restored; without it, tracking starts over.
            if (info?.Stats != null)
            {
                _diagnosticsPanel?.RestoreTracking(info.Stats);
            }
            else
            {
                _diagnosticsPanel?.RelaunchTracking();
            }
            StatusText.Text = "Machine restored to the saved state.";
        }
        finally
        {
            // Runs on every exit, including the error returns, and puts back the pause state
            // the machine had before the restore.
            _host.Paused = wasPaused;
        }
    }

    private void OnMenuCabinetMachineInfo(object sender, RoutedEventArgs e)
    {
        DorrorenWindowChrome.OpenOrFocus(() => _machineInfoWindow, w => _machineInfoWindow = w,
            () => new MachineInfoWindow(_host));
    }

    /// <summary>
    /// Dev > ROM Profile Editor for the loaded file. A reload request relaunches
    /// with the current file.
    /// </summary>
    private void OnMenuDevRomProfileEditor(object sender, RoutedEventArgs e)
    {
        // Needs a host and a loaded file path; otherwise the menu item does nothing.
        if (_host == null || string.IsNullOrEmpty(_currentFilePath))
        {
            return;
        }
        // The reload hook is attached only when the window is created, and reads _currentFilePath
        // at the moment of the request.
        DorrorenWindowChrome.OpenOrFocus(() => _romProfileEditorWindow, w => _romProfileEditorWindow = w,
            () => new RomProfileEditorWindow(_host, _currentFilePath),
            w => w.ReloadRequested += () => RelaunchWith(_currentFilePath));
    }

    /// <summary>
    /// The settings window gets the live settings object and one apply callback per group of
    /// options, so each change takes effect without a restart; closing it writes settings.json.
    /// </summary>
    private void OnMenuSettings(object sender, RoutedEventArgs e) =>
        DorrorenWindowChrome.OpenOrFocus(
            () => _settingsWindow,
            w => _settingsWindow = w,
            () => new SettingsWindow(
                _settings,
                _arcadeChild,
                ApplyGeorgeDriftStop,
                ApplyGeorgeSpinStop,
                ApplyGeorgePlayStyle,
                ApplyGeorgeCollectPolicy,
                ApplyGeorgeYieldToPeerFeature,
                ApplyGeorgeKeepsHopperFilled,
                ApplyMachineSoundState,
                ApplyDeveloperToolsVisibility,
                ApplyEmulateHopperLevels,
                ApplyVisualEffects,
                ApplyGlassReflection,
                ApplySaveGameStateOnFinish,
                ApplyPacDriveSettings),
            w => w.Closed += (_, _) => SaveSettings());

    private void OnMenuMachineSound(object sender, RoutedEventArgs e)
    {
        SetSound(MenuSound.IsChecked);
        FocusKeySink();
    }

    private void OnMenuDevTurbo(object sender, RoutedEventArgs e)
    {
        SetTurbo(MenuTurbo.IsChecked);
        FocusKeySink();
    }

    private void OnMenuMachinePause(object sender, RoutedEventArgs e)
    {
        SetPaused(MenuPause.IsChecked);
        FocusKeySink();
    }

    private void OnMenuMachineGeorge(object sender, RoutedEventArgs e)
    {
        SetGeorge(MenuGeorge.IsChecked);
        FocusKeySink();
    }

    /// <summary>
    /// The sync buttons are window-level, so each sets every node.
    /// </summary>
    private void BroadcastToAllNodes(System.Action<EmulatorHost> apply)
    {
        // Runs the action on every host AllNodeHosts returns, the active one included.
        foreach (var host in AllNodeHosts())
        {
            apply(host);
        }
    }

    private void SetTurbo(bool on)
    {
        // The host flag is set first, then the toolbar toggle and menu item are synced to match.
        BroadcastToAllNodes(host => host.Turbo = on);
        TurboToggle.IsChecked = on;
        MenuTurbo.IsChecked = on;
    }

    private void SetPaused(bool on)
    {
        BroadcastToAllNodes(host => host.Paused = on);
        PlayPauseToggle.IsChecked = on;
        MenuPause.IsChecked = on;
        // The second pause toggle stays in sync too.
        PauseToggle.IsChecked = on;
    }

    private void SetSound(bool on)
    {
        BroadcastToAllNodes(host => host.SoundEnabled = on);
        SoundToggleButton.IsChecked = on;
        MenuSound.IsChecked = on;
    }

    private void SetGeorge(bool on)
    {
        // A model not certified for George autoplay refuses it outright.
        if (on && !ActiveHost.Profile.SoakDrivable)
        {
            // Disengaged even on refusal, so the machine is sure to end with George off.
            ActiveHost.DisengageGeorge();
            GeorgeToggle.IsChecked = false;
            MenuGeorge.IsChecked = false;
            // The refusal is reported on the status bar with the model's name.
            StatusText.Text = ActiveHost.Profile.ModelName + " is not certified for George autoplay.";
            return;
        }
        if (on)
        {
            ActiveHost.EngageGeorge();
        }
        else
        {
            ActiveHost.DisengageGeorge();
        }
        GeorgeToggle.IsChecked = on;
        MenuGeorge.IsChecked = on;
    }

    /// <summary>
    /// Checked state follows the active machine: George is a per-machine
    /// engagement, so the buttons show the selected machine's state.
    /// </summary>
    private void SyncGeorgeToggle()
    {
        // Called when the active machine changes, since each host keeps its own engagement.
        bool on = ActiveHost.GeorgeEngaged;
        GeorgeToggle.IsChecked = on;
        MenuGeorge.IsChecked = on;
    }

    private void SetLampMatrix(bool show)
    {
        _lampMatrixShown = show;
        MenuLampMatrix.IsChecked = show;
        // Collapsed rather than hidden, so the panel takes no layout space.
        LampMatrixPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // Filled the moment the panel appears, without waiting for the next
        // refresh tick.
        if (show && _lastLamps != null)
        {
            // Uses the last lamp state received; before any arrives the panel stays empty until
            // the next tick.
            UpdateLampBanks(_lastLamps);
        }
    }

    private void OnMenuDevSimulateLowCash(object sender, RoutedEventArgs e)
    {
        SetSimulateLowCash(MenuSimulateLowCash.IsChecked);
        FocusKeySink();
    }

    private void SetSimulateLowCash(bool on)
    {
        _simulateLowCash = on;
        MenuSimulateLowCash.IsChecked = on;
        // Only the primary host gets the flag; it is not broadcast to other nodes.
        _host.SimulateLowCash = on;
    }

    /// <summary>
    /// Edit > Lock: locks every selected element, or unlocks them all when all are already locked.
    /// A locked element is skipped by select-all and cannot be dragged or resized.
    /// </summary>
    private void LockSelection()
    {
        if (!_editMode || _selected.Count == 0) return;
        bool lockAll = _selected.Any(vm => !vm.IsLocked);
        // A copy: locking an element takes it out of _selected (OnEditorElementChanged).
        List<EditorElement> targets = _selected.ToList();
        foreach (EditorElement vm in targets) vm.IsLocked = lockAll;
        MarkDirty();
        OnSelectionChanged();
        StatusText.Text = lockAll ? $"Locked {targets.Count} element(s)." : $"Unlocked {targets.Count} element(s).";
    }
}
