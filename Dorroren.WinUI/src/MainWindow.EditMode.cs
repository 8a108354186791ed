/*
 * Runs the Edit Mode and cabinet-settings side of the main window. The DIP switch window reports
 * changes to the machine name, DIP switches and jackpot medium through callbacks. Each change
 * updates the working and baseline manifests and the title, and is written into the open .dorroren
 * bundle when the file allows it. Edit Mode shows or hides the docks, overlay and editor buttons
 * and hides the machine controls. On exit it offers to save a dirty layout, and Revert rebuilds
 * the cabinet from the baseline manifest. Dock splitters drag-resize the side panels and persist
 * their widths, and learn mode lists captured port bits so they can be bound to the selected lamp
 * or button.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Dorroren.Core;
using Dorroren.Core.Soak;
using Dorroren.Core.WinPlan;
using Dorroren.Layout;
using Dorroren.WinUI.Controls;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using WinRT.Interop;

namespace Dorroren.WinUI;

/// <summary>
/// The cabinet emulator main window: toolbar, the arcade cabinet view, and the Edit Mode
/// docks and overlay.
/// </summary>
public sealed partial class MainWindow : Window
{
    private const uint DWM_BB_ENABLE = 0x1;
    private const uint DWM_BB_BLURREGION = 0x2;
    private const double MinDockWidth = 160;
    private const double MaxDockWidth = 640;
    private Border? _draggingDock;
    private bool _dockDragIsLeft;
    private double _dockDragStartX;
    private double _dockDragStartWidth;
    private DipOverrideStore _dipStore = null!;
    private DipSwitchesWindow? _dipWindow;
    private OperatorSwitchesWindow? _operatorWindow;

    /// <summary>
    /// Sets the flag on the body view and on every station view so that all cabinet views draw
    /// their canvas background the same way.
    /// </summary>
    private void ApplyCanvasBackgroundSuppression(bool on)
    {
        BodyView.SuppressCanvasBackground = on;
        foreach (var view in _stationViews)
        {
            view.SuppressCanvasBackground = on;
        }
    }

    /// <summary>
    /// Makes the desktop show through this window's transparent pixels.
    /// </summary>
    private void ApplyBlurBehindAlpha(IntPtr hwnd, bool on)
    {
        // Any failure in the DWM or GDI calls is logged rather than thrown, so the window keeps
        // running without the see-through effect.
        try
        {
            // An all-zero MARGINS value is passed, so the frame is not extended into the client
            // area before blur-behind is set.
            var margins = default(MARGINS);
            DwmExtendFrameIntoClientArea(hwnd, ref margins);

            // Turning the effect on needs a blur region, so a tiny region placed outside the
            // client area is created; turning it off passes no region.
            var region = on ? CreateRectRgn(-2, -2, -1, -1) : IntPtr.Zero;
            try
            {
                var blur = new DWM_BLURBEHIND
                {
                    dwFlags = DWM_BB_ENABLE | (on ? DWM_BB_BLURREGION : 0),
                    fEnable = on,
                    hRgnBlur = region,
                    fTransitionOnMaximized = false,
                };
                DwmEnableBlurBehindWindow(hwnd, ref blur);
            }
            finally
            {
                // The region is deleted here once the blur call returns, whether or not it
                // succeeded, so each call leaves no GDI region handle behind.
                if (region != IntPtr.Zero)
                {
                    DeleteObject(region);
                }
            }
        }
        catch (Exception ex)
        {
            CrashLog.AppendUnhandled("DesktopMachine.BlurBehind", ex);
        }
    }

    /// <summary>
    /// DIP overrides are kept in one JSON file in the app data directory, shared by every machine
    /// and keyed by ROM inside the store.
    /// </summary>
    private static string DipOverridesPath =>
        Path.Combine(DorrorenStorage.DataDirectory, "dip-overrides.json");

    private void RegisterDipOverrides() => _dipStore = new DipOverrideStore(DipOverridesPath);

    private void OnMenuCabinetDipSwitches(object sender, RoutedEventArgs e)
    {
        // Reuses the open DIP switch window if there is one. Otherwise it creates one wired to the
        // DIP, name and jackpot callbacks below, seeded with the baseline machine name.
        DorrorenWindowChrome.OpenOrFocus(
            () => _dipWindow,
            w => _dipWindow = w,
            () => new DipSwitchesWindow(
                _host,
                _dipStore,
                NotifyDipChanged,
                _baselineManifest?.Name,
                OnMachineNameChanged,
                OnJackpotInTokensChanged));
    }

    private void OnMachineNameChanged(string name)
    {
        // A null name becomes an empty string, and surrounding spaces are trimmed before the name
        // is stored or written.
        var cleaned = name?.Trim() ?? string.Empty;
        // The baseline is updated as well as the working manifest, so a later Revert keeps the new
        // name and the rename does not count as an unsaved layout change.
        _workingManifest = _workingManifest with { Name = cleaned };
        if (_baselineManifest is not null)
        {
            _baselineManifest = _baselineManifest with { Name = cleaned };
        }

        UpdateTitle();

        // Only an existing .dorroren bundle is written to. Layout files of other types and unsaved
        // sessions keep the change in memory only.
        if (_currentFilePath is not null
            && File.Exists(_currentFilePath)
            && _currentFilePath.EndsWith(".dorroren", StringComparison.OrdinalIgnoreCase))
        {
            // Write returning false is treated as a bundle that cannot be written, so the name
            // lives only for this session.
            var saved = BundleManifestNameWriter.Write(_currentFilePath, cleaned);
            StatusText.Text = saved
                ? "Machine name saved."
                : "Machine name changed (session only - bundle is read-only).";
            return;
        }

        StatusText.Text = "Machine name changed.";
    }

    private void OnJackpotInTokensChanged(bool[] flags)
    {
        // The host gets the new token flags together with the stored DIP override for the current
        // ROM. The win plan panel, if shown, is then rebuilt from the fresh DIP snapshot.
        _host.SetJackpotInTokens(flags, _dipStore.Get(_host.RomSha));
        _winPlanPanel?.Update(BuildWinPlanRows(_host.SnapshotDipSwitches()));
        // The open layout's profile takes the flags too, so a later Save writes them rather than
        // the profile as it was loaded.
        _document.ProfileJson = BundleProfileTokenWriter.SetFlags(_document.ProfileJson, flags) ?? _document.ProfileJson;

        if (_currentFilePath is not null
            && File.Exists(_currentFilePath)
            && _currentFilePath.EndsWith(".dorroren", StringComparison.OrdinalIgnoreCase))
        {
            var saved = BundleProfileTokenWriter.Write(_currentFilePath, flags);
            StatusText.Text = saved
                ? "Jackpot medium saved."
                : "Jackpot medium changed (session only - bundle is read-only).";
            return;
        }

        StatusText.Text = "Jackpot medium changed.";
    }

    private void OnMenuCabinetDoorsKeys(object sender, RoutedEventArgs e)
    {
        DorrorenWindowChrome.OpenOrFocus(
            () => _operatorWindow,
            w => _operatorWindow = w,
            () => new OperatorSwitchesWindow(_host));
    }

    private void NotifyDipChanged()
    {
        // Turbo is dropped first, so play after a DIP change runs at normal speed.
        DropTurbo();
        var dip = _host.SnapshotDipSwitches();
        // The packed DIP value goes into both manifests, like the machine name, so Revert does not
        // undo a DIP change.
        _workingManifest = _workingManifest with { DipSwitches = dip.PackedValue };
        if (_baselineManifest is not null)
        {
            _baselineManifest = _baselineManifest with { DipSwitches = dip.PackedValue };
        }

        UpdateTitle();
        _winPlanPanel?.Update(BuildWinPlanRows(_host.SnapshotDipSwitches()));

        if (_currentFilePath is not null
            && File.Exists(_currentFilePath)
            && _currentFilePath.EndsWith(".dorroren", StringComparison.OrdinalIgnoreCase))
        {
            // The status line keeps the host status and appends the save outcome, for example
            // "<host status>  -  DIP saved.".
            var saved = BundleDipSwitchWriter.Write(_currentFilePath, dip.PackedValue);
            StatusText.Text = saved
                ? $"{_host.Status}  -  DIP saved."
                : $"{_host.Status}  -  DIP changed (session only - bundle is read-only).";
            return;
        }

        StatusText.Text = _host.Status + "  -  DIP changed.";
    }

    // The developer DIP roundtrip verification, an entry in the Dev menu. Shows a summary of
    // the stake, percentage and prize checks and the path of the written report.
    private async void OnMenuDevDipVerify(object sender, RoutedEventArgs e)
    {
        await ShowDipVerifyDialogAsync();
    }

    private async Task ShowDipVerifyDialogAsync()
    {
        const string Caption = "DIP roundtrip verification (dev)";
        try
        {
            // When the host reports the check as not available, its message is shown instead of a
            // summary.
            var result = _host.RunDipVerifyRoundtrip();
            var summary = result.Available ? BuildDipVerifySummary(result.Rom, result.ReportPath) : result.Message;
            if (XamlRoot is null)
            {
                // No XamlRoot yet (the window is not attached to the tree) -- nothing to show the dialog on.
                return;
            }

            await DorrorenDialogs.ShowMessageAsync(XamlRoot, Caption, summary);
        }
        catch (Exception ex)
        {
            // Failures are logged and, where a XamlRoot exists, shown in the same dialog caption
            // rather than thrown from the async void handler.
            CrashLog.AppendUnhandled("DipVerify", ex);
            if (XamlRoot is not null)
            {
                await DorrorenDialogs.ShowMessageAsync(XamlRoot, Caption, $"DIP verification failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Builds one text line per stake, percentage and prize check, then a fixed DIP8 payout line,
    /// an optional skip note, a tally line and the report path. Trailing blank space is trimmed.
    /// </summary>
    private static string BuildDipVerifySummary(DipVerifyRomResult rom, string reportPath)
    {
        var sb = new System.Text.StringBuilder();

        foreach (var stake in rom.Stakes)
        {
            // A negative CreditsApplied means the credit count could not be read. For example, 4
            // credits for 20p with a realised rate of 5.0 gives "4 credits for 20p = 5.0p/credit".
            var credits = stake.CreditsApplied >= 0
                ? stake.RealisedPencePerCredit is double ppc
                    ? $"{stake.CreditsApplied} credits for {stake.InsertedPence}p = {ppc.ToString("0.0", CultureInfo.InvariantCulture)}p/credit"
                    : $"{stake.CreditsApplied} credits for {stake.InsertedPence}p"
                : "unreadable";

            sb.AppendLine(
                $"DIP1/2 cost{stake.CostIndex}   0x{stake.DipByte:X2}  claimed {stake.CostLabel}    -> {credits}   {FormatVerdict(stake.Verdict)}");
        }

        foreach (var percent in rom.Percents)
        {
            var sweep = percent.Sweep;
            // Percentages use the invariant culture with two decimals, so a decimal point is
            // always shown whatever the user's locale is.
            var rtp = sweep.Soak is { } soak
                ? $"realised {soak.RtpPercent.ToString("0.00", CultureInfo.InvariantCulture)}% ({soak.Spins} spins, delta {sweep.DeltaPercent.ToString("0.00", CultureInfo.InvariantCulture)})"
                : "no soak data";

            sb.AppendLine(
                $"{sweep.Spec.SelectorLabel} pct{sweep.Spec.SelectorIndex} 0x{sweep.Spec.DipByte:X2}  claimed {sweep.Spec.TargetPercent}%    -> {rtp}   {FormatVerdict(percent.Verdict)}");
        }

        foreach (var prize in rom.Prizes)
        {
            // A ladder of £1, £5 and £10 prints as "£1/£5/£10". The observed list keeps only the
            // entries seen during the run, and shows "none" when no entry was seen.
            var ladder = string.Join("/", prize.Entries.Select(e => $"£{e.PrizeGbp}"));
            var observed = string.Join("/", prize.Entries.Where(e => e.Observed).Select(e => $"£{e.PrizeGbp}"));
            if (string.IsNullOrEmpty(observed)) observed = "none";

            sb.AppendLine(
                $"DIP6/7 prize{prize.PrizeIndex}  ladder {ladder} -> observed {observed}, off-ladder {prize.OffLadderWins.Count} amounts   {FormatVerdict(prize.Verdict)}");
        }

        // The payout setting is never exercised by the check, so its line always reads NOT TESTED
        // and is tallied separately in TallyLine.
        sb.AppendLine($"DIP8 payout    off: {rom.PayoutOffLabel} / on: {rom.PayoutOnLabel}   NOT TESTED");

        if (!string.IsNullOrEmpty(rom.SkipReason))
        {
            sb.AppendLine($"(percentage phase skipped: {rom.SkipReason})");
        }

        sb.AppendLine();
        sb.AppendLine(TallyLine(rom));
        if (!string.IsNullOrEmpty(reportPath))
        {
            sb.AppendLine($"Report: {reportPath}");
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Verdicts print as their enum names in capitals, for example Confirmed becomes CONFIRMED.
    /// </summary>
    private static string FormatVerdict(DipVerifyVerdict verdict) => verdict.ToString().ToUpperInvariant();

    private static string TallyLine(DipVerifyRomResult rom)
    {
        int confirmed = 0, mismatch = 0, advisory = 0, fail = 0, notTested = 0, unreadable = 0;

        // Any verdict without its own case, such as NotProbed, is counted as not tested.
        void Tally(DipVerifyVerdict v)
        {
            switch (v)
            {
                case DipVerifyVerdict.Confirmed: confirmed++; break;
                case DipVerifyVerdict.Mismatch: mismatch++; break;
                case DipVerifyVerdict.Advisory: advisory++; break;
                case DipVerifyVerdict.Fail: fail++; break;
                case DipVerifyVerdict.Unreadable: unreadable++; break;
                default: notTested++; break;
            }
        }

        foreach (var s in rom.Stakes) Tally(s.Verdict);
        foreach (var p in rom.Percents) Tally(p.Verdict);
        foreach (var r in rom.Prizes) Tally(r.Verdict);
        // Counts the DIP8 payout line, which has no verdict object of its own. With one confirmed
        // stake and nothing else, the tally reads 1 confirmed and 1 not tested.
        Tally(DipVerifyVerdict.NotProbed);

        return $"Tally: {confirmed} confirmed, {mismatch} mismatch, {advisory} advisory, {fail} fail, {notTested} not tested, {unreadable} unreadable.";
    }

    private void RegisterDockSplitters()
    {
        WireSplitter(LeftDockSplitter, isLeft: true);
        WireSplitter(RightDockSplitter, isLeft: false);

        // A saved width of zero or less means none was stored, so the XAML default stays. A stored
        // width is clamped so an out-of-range settings value cannot make a dock unusable.
        if (_settings.LeftDockWidth > 0)
        {
            LeftDockPanel.Width = Math.Clamp(_settings.LeftDockWidth, MinDockWidth, MaxDockWidth);
        }

        if (_settings.RightDockWidth > 0)
        {
            RightDockPanel.Width = Math.Clamp(_settings.RightDockWidth, MinDockWidth, MaxDockWidth);
        }
    }

    private void WireSplitter(UIElement splitter, bool isLeft)
    {
        // The pressed handler receives which dock this splitter drives. Losing capture ends the
        // drag the same way as releasing the pointer.
        splitter.PointerPressed += (s, e) => OnDockSplitterPressed(isLeft, (UIElement)s, e);
        splitter.PointerMoved += OnDockSplitterMoved;
        splitter.PointerReleased += OnDockSplitterReleased;
        splitter.PointerCaptureLost += OnDockSplitterReleased;
    }

    private void OnDockSplitterPressed(bool isLeft, UIElement splitter, PointerRoutedEventArgs e)
    {
        _draggingDock = isLeft ? LeftDockPanel : RightDockPanel;
        _dockDragIsLeft = isLeft;
        // The start X is taken relative to RootGrid, so later moves measure their offset in the
        // same coordinates.
        _dockDragStartX = e.GetCurrentPoint(RootGrid).Position.X;
        var width = _draggingDock.Width;
        // A dock still sized automatically has a NaN Width, so its rendered width is used as the
        // starting width instead.
        _dockDragStartWidth = double.IsNaN(width) ? _draggingDock.ActualWidth : width;
        // Capturing the pointer keeps move events coming while the pointer leaves the thin
        // splitter during a fast drag.
        splitter.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void OnDockSplitterMoved(object sender, PointerRoutedEventArgs e)
    {
        // Moves with no drag in progress, such as hovering over the splitter, are ignored.
        if (_draggingDock is null)
        {
            return;
        }

        var delta = e.GetCurrentPoint(RootGrid).Position.X - _dockDragStartX;
        // The right dock grows when the pointer moves left, so its delta is subtracted. Starting
        // at 300 and moving −40 makes the left dock 260 and the right dock 340, before clamping.
        var proposed = _dockDragIsLeft
            ? _dockDragStartWidth + delta
            : _dockDragStartWidth - delta;

        _draggingDock.Width = Math.Clamp(proposed, MinDockWidth, MaxDockWidth);
        e.Handled = true;
    }

    private void OnDockSplitterReleased(object sender, PointerRoutedEventArgs e)
    {
        // Releasing capture raises PointerCaptureLost, which calls this handler again. The null
        // check makes that second call return without saving twice.
        if (_draggingDock is null)
        {
            return;
        }

        if (sender is UIElement splitter)
        {
            splitter.ReleasePointerCapture(e.Pointer);
        }

        // Both dock widths are stored after any drag, rounded to whole pixels, and applied clamped
        // by RegisterDockSplitters on the next start.
        _settings.LeftDockWidth = (int)Math.Round(LeftDockPanel.Width);
        _settings.RightDockWidth = (int)Math.Round(RightDockPanel.Width);
        SaveSettings();
        _draggingDock = null;
        e.Handled = true;
    }

    /// <summary>
    /// Keyboard shortcuts for the editor chrome. F2 toggles Edit Mode -- it only fires while
    /// this window has focus.
    /// </summary>
    private void InitialiseEditor()
    {
        // The accelerator sits on RootGrid, so it reaches only keys routed through this window's
        // tree.
        var f2 = new KeyboardAccelerator { Key = Windows.System.VirtualKey.F2 };
        f2.Invoked += (_, args) =>
        {
            args.Handled = true;
            ToggleEditMode();
        };
        RootGrid.KeyboardAccelerators.Add(f2);

        RegisterFullscreenAccelerator();

        // Ctrl+T and Ctrl+M each have two meanings. In chromeless arcade mode they toggle the
        // arcade toolbar and menu; otherwise they toggle the saved toolbar setting and sound.
        AddAppKey(Windows.System.VirtualKey.T, Windows.System.VirtualKeyModifiers.Control,
            () =>
           {
               if (_arcadeChromeless) ToggleArcadeToolbar(); else SetToolbarShown(!_settings.ShowToolbar);
           });
        AddAppKey(Windows.System.VirtualKey.M, Windows.System.VirtualKeyModifiers.Control,
            () =>
           {
               if (_arcadeChromeless) ToggleArcadeMenu(); else SetSound(!MenuSound.IsChecked);
           });
        AddAppKey(Windows.System.VirtualKey.R, Windows.System.VirtualKeyModifiers.Control,
            () => OnMenuMachineReset(this, new RoutedEventArgs()));
        // Ctrl+R and Ctrl+Shift+R differ only by modifiers: the first resets the machine and the
        // second asks before clearing RAM. The task is started without waiting for it.
        AddAppKey(Windows.System.VirtualKey.R, Windows.System.VirtualKeyModifiers.Control | Windows.System.VirtualKeyModifiers.Shift,
            () => _ = ConfirmAndClearRamAsync(explicitRequest: true));

        AddAppKey(Windows.System.VirtualKey.P, Windows.System.VirtualKeyModifiers.Control, ToggleStatsPanel);

        InitialiseZoomChrome();
        InitialiseEditTools();
        InitialiseToolbarOverflow();
    }

    private void OnEditModeToggled(object sender, RoutedEventArgs e)
    {
        if (sender is AppBarToggleButton toggle)
        {
            SetEditMode(toggle.IsChecked == true);
        }
    }

    private void ToggleEditMode() => SetEditMode(!_editMode);

    private void OnPauseToggled(object sender, RoutedEventArgs e)
    {
        if (sender is AppBarToggleButton toggle)
        {
            SetPaused(toggle.IsChecked == true);
        }
    }

    private void SetEditMode(bool on)
    {
        // Kiosk mode blocks entering Edit Mode, but turning it off is still allowed.
        if (on && _kioskMode)
        {
            return;
        }

        _editMode = on;
        EditModeToggle.IsChecked = on;
        // One visibility value drives every editor-only control, so the docks, splitters, overlay
        // and edit buttons always appear and disappear together.
        var editorVisibility = on ? Visibility.Visible : Visibility.Collapsed;
        LeftDockPanel.Visibility = editorVisibility;
        RightDockPanel.Visibility = editorVisibility;
        LeftDockSplitter.Visibility = editorVisibility;
        RightDockSplitter.Visibility = editorVisibility;
        EditOverlay.Visibility = editorVisibility;
        PauseToggle.Visibility = editorVisibility;
        SaveButton.Visibility = editorVisibility;
        RevertButton.Visibility = editorVisibility;
        GuideSnapToggle.Visibility = editorVisibility;
        LearnLampBitsToggle.Visibility = editorVisibility;
        ZoomDropDown.Visibility = editorVisibility;
        BodyView.EditModeActive = on;
        foreach (var view in _stationViews)
        {
            view.EditModeActive = on;
        }
        // The zoom control and the view-mode, win plan height, resize grip and stats panel updates
        // run after the EditModeActive flags are set, since they follow the new mode.
        SyncZoomControl();

        ApplyViewModeVisibility();
        ApplyWinPlanHeightForMode();
        UpdatePlayResizeGrip();

        UpdateStatsPanelVisibility();

        // RAM / Clear RAM / Machine Reset and the machine controls make sense while playing,
        // not while laying out the cabinet.
        var machineVisible = on ? Visibility.Collapsed : Visibility.Visible;
        foreach (FrameworkElement machineControl in new FrameworkElement[]
        {
            ClearRamButton, ResetButton, TurboToggle, PlayPauseToggle,
            GeorgeToggle, SoundToggleButton, HideToolbarButton
        })
        {
            machineControl.Visibility = machineVisible;
        }

        ApplyToolbarVisibility();
        ApplyTurboAvailability();

        // On leaving Edit Mode the machine is unpaused and turbo is dropped, so play resumes at
        // normal speed.
        if (!on)
        {
            SetPaused(false);
            DropTurbo();
        }

        StatusText.Text = on ? "Edit mode - click an element to select it." : _host.Status;
        UpdateEditMenuState(on);
        UpdateStatusBar();
        FocusKeySink();
        // Learn mode is switched off whenever edit mode changes.
        SetLearnMode(false);
        // The prompt is started without waiting, so the mode switch finishes first. The prompt
        // then saves, reverts or turns Edit Mode back on.
        if (!on && _dirty)
        {
            _ = PromptSaveOnExitEditAsync();
        }
    }

    private async Task PromptSaveOnExitEditAsync()
    {
        var result = await DorrorenDialogs.ShowAsync(
            XamlRoot,
            "Save layout changes?",
            $"{DisplayMachineName()} has unsaved layout changes. Save before leaving Edit Mode?",
            primaryText: "Save",
            secondaryText: "Leave without saving",
            cancelText: "Stay in Edit Mode",
            defaultChoice: DorrorenDialogChoice.Primary,
            isSecondaryDestructive: true);

        // The chosen button is logged by name under the editmode.exit_prompt event.
        CrashLog.Info(
            "editmode.exit_prompt",
            "Unsaved layout prompt answered.",
            new Dictionary<string, string?> { ["choice"] = result.ToString() });

        switch (result)
        {
            case DorrorenDialogChoice.Primary:
                OnSaveClick(this, new RoutedEventArgs());
                break;

            case DorrorenDialogChoice.Secondary:
                RevertToBaseline();
                break;

            // Cancel or closing the dialog returns to Edit Mode with the changes still unsaved.
            default:
                SetEditMode(true);
                break;
        }
    }

    /// <summary>
    /// Learn mode: when on, recently captured I/O reads are listed in the learn panel so one
    /// can be bound to the selected lamp or button element.
    /// </summary>
    private void SetLearnMode(bool active)
    {
        _learnModeActive = active;
        if (MenuLearnLampBits is not null)
        {
            MenuLearnLampBits.IsChecked = active;
        }

        if (LearnLampBitsToggle is not null)
        {
            LearnLampBitsToggle.IsChecked = active;
        }

        // Switching learn mode off clears the captured entries and the frame counter, so the next
        // session starts with an empty list.
        if (!active)
        {
            _learnMode.Clear();
            _learnFrameCounter = 0;
        }

        // Visibility is driven purely by the toggle.
        if (LearnPanel is not null)
        {
            LearnPanel.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        }

        UpdateLearnPanel();
    }

    private void OnLearnLampBitsToggled(object sender, RoutedEventArgs e)
    {
        if (sender is AppBarToggleButton toggle)
        {
            SetLearnMode(toggle.IsChecked == true);
        }
    }

    /// <summary>
    /// Edit ▸ Learn lamp bits... is a checkbox item -- flipping it flips Learn mode.
    /// </summary>
    private void OnMenuLearnLampBits(object sender, RoutedEventArgs e)
    {
        SetLearnMode(MenuLearnLampBits.IsChecked);
    }

    private void UpdateLearnPanel()
    {
        if (LearnTogglesHost is null || LearnHint is null)
        {
            return;
        }

        // The panel is rebuilt from scratch on each call: one row per recent captured toggle, each
        // with a label and a Bind button.
        LearnTogglesHost.Children.Clear();

        // Binding is only possible while a lamp or button element is selected.
        var hasLampSelection = Primary?.Source is LampElement or ButtonElement;
        LearnHint.Text = hasLampSelection
            ? "Flash the lamp on the cabinet, then click Bind next to the matching entry."
            : "Select a lamp or button element to enable binding.";

        foreach (var toggle in _learnMode.Recent)
        {
            var row = new Grid { ColumnSpacing = 6 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var label = new TextBlock
            {
                Text = $"0x{toggle.Port:X2}.{toggle.Bit}",
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            };

            // The Bind buttons stay listed but disabled until a lamp or button element is the
            // primary selection.
            var bind = new Button { Content = "Bind", IsEnabled = hasLampSelection };

            LearnToggle captured = toggle;
            // Each button's handler binds the captured entry of its own row.
            bind.Click += (_, _) => BindLearnToggle(captured);

            Grid.SetColumn(label, 0);
            Grid.SetColumn(bind, 1);
            row.Children.Add(label);
            row.Children.Add(bind);
            LearnTogglesHost.Children.Add(row);
        }
    }

    private void BindLearnToggle(LearnToggle toggle)
    {
        var element = Primary;
        if (element is null)
        {
            return;
        }

        var binding = new LampBinding(toggle.Port, toggle.Bit);
        // The element's source type decides which record is rebuilt with the new Lamp binding.
        // Other element types are left unchanged and the status text is not updated.
        switch (element.Source)
        {
            case LampElement:
                CommitIf<LampElement>(element, source => source with { Lamp = binding });
                break;
            case ButtonElement:
                CommitIf<ButtonElement>(element, source => source with { Lamp = binding });
                break;
            default:
                return;
        }

        UpdatePropertyPanel();
        StatusText.Text = $"Bound to 0x{toggle.Port:X2}.{toggle.Bit}.";
    }

    private void MarkDirty()
    {
        // The autosave flag is set on every edit, but the title is refreshed only on the first
        // change after a save or revert, when the asterisk first appears.
        _autosaveDirty = true;
        if (_dirty)
        {
            return;
        }

        _dirty = true;
        UpdateTitle();
    }

    private void UpdateTitle()
    {
        string newTitle;
        // With no layout open, the title is just the build and debug prefixes followed by "DORROREN
        // Cabinet".
        if (!_layoutOpen)
        {
            newTitle = BuildTagPrefix + DebugTagPrefix + "DORROREN Cabinet";
        }
        else
        {
            var machineDisplay = DisplayMachineName();
            var draftProfileSuffix = LoadedLayoutUsesDraftProfile() ? " [draft profile]" : string.Empty;
            // An open layout adds the machine name, "*" when dirty, an optional draft-profile tag
            // and the DIP settings line, for example "DORROREN Cabinet - Reels*  -  <dip settings>".
            newTitle = $"{BuildTagPrefix}{DebugTagPrefix}DORROREN Cabinet - {machineDisplay}{(_dirty ? "*" : string.Empty)}{draftProfileSuffix}{StakeAndPrizeSuffix()}";
        }

        Title = newTitle;
        // The custom title bar text is kept in sync with Window.Title by hand.
        if (TitleBarText is not null)
        {
            TitleBarText.Text = newTitle;
        }

        UpdateStatusBar();
    }

    private string DisplayMachineName()
    {
        var name = _baselineManifest?.Name;
        if (!string.IsNullOrWhiteSpace(name) && !string.Equals(name, "Untitled", StringComparison.Ordinal))
        {
            return name;
        }

        // Fall back to the bundle/layout filename stem when the manifest name is empty or
        // literally "Untitled".
        if (!string.IsNullOrEmpty(_currentFilePath))
        {
            // "Reels.dorroren" becomes "Reels". A file with any other extension keeps its full name,
            // extension included.
            var fileNameStem = Path.GetFileName(_currentFilePath);
            if (fileNameStem.EndsWith(".dorroren", StringComparison.OrdinalIgnoreCase))
            {
                fileNameStem = fileNameStem[..^".dorroren".Length];
            }

            if (!string.IsNullOrWhiteSpace(fileNameStem))
            {
                return fileNameStem;
            }
        }

        // Used when there is neither a usable manifest name nor a non-empty file name stem.
        return "DORROREN";
    }

    /// <summary>
    /// True when the loaded layout's profile JSON has GeneratedBy set -- informs the title
    /// bar ([draft profile] suffix).
    /// </summary>
    private bool LoadedLayoutUsesDraftProfile()
    {
        try
        {
            var json = _document.ProfileJson;
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            // Any parse failure of the stored profile JSON is caught below and treated as no draft
            // profile, so a bad profile cannot break the title.
            var profile = RomProfileJson.Deserialize(json);
            return !string.IsNullOrEmpty(profile.GeneratedBy);
        }
        catch
        {
            return false;
        }
    }

    private string StakeAndPrizeSuffix()
    {
        // Returns nothing until the host exists, so titles built during start-up carry no DIP
        // suffix.
        if (_host is null)
        {
            return string.Empty;
        }

        return "  -  " + DipSettingsLine();
    }

    private async void OnRevertClick(object sender, RoutedEventArgs e)
    {
        var result = await DorrorenDialogs.ShowAsync(
            XamlRoot,
            "Discard changes?",
            $"Restore {DisplayMachineName()} to the last saved layout? This cannot be undone.",
            primaryText: "Delete",
            secondaryText: null,
            cancelText: "Cancel",
            defaultChoice: DorrorenDialogChoice.Primary,
            isPrimaryDestructive: true);

        // Only the destructive primary choice reverts; Cancel or closing the dialog leaves the
        // layout untouched.
        if (result != DorrorenDialogChoice.Primary)
        {
            return;
        }

        RevertToBaseline();
    }

    private void RevertToBaseline()
    {
        // Capture before InitialiseSkinState re-seeds _activeSkinId from _baselineManifest, so
        // the previously displayed skin is kept when it is the drawn skin or still in the
        // manifest's skins.
        var previousSkinId = _activeSkinId;

        // Skin state is re-seeded from the baseline, then the previous skin is restored only if
        // the drawn skin or a baseline skin still matches it. Otherwise the re-seeded skin stays.
        InitialiseSkinState(_baselineManifest);
        if (previousSkinId == DrawnSkinId ||
            _baselineManifest.Skins.Any(skin => skin.Id == previousSkinId))
        {
            _activeSkinId = previousSkinId;
        }

        // The selection is cleared and undo and redo history dropped before the rebuild, so no
        // entry can refer to elements from the discarded layout.
        ClearSelection();
        ResetCabinet();
        _undo.Clear();
        _redo.Clear();
        // rebaseline: true rebuilds the cabinet from the chosen skin's manifest as the new
        // starting point, and the style menu is then rebuilt to match it.
        BuildCabinetFrom(ActiveSkinManifest(), true);
        RebuildCabinetStyleMenu();

        // Both dirty flags are cleared and the autosave sidecar deleted, so a restart does not
        // offer the discarded edits again.
        _dirty = false;
        _autosaveDirty = false;
        UpdateTitle();
        UpdatePropertyPanel();
        DeleteAutosaveSidecar();
        StatusText.Text = "Reverted to the loaded layout.";
    }

    /// <summary>
    /// Inverse of the cabinet zoom factor (never above 1) -- divides per-element editor chrome
    /// so it holds its size when zoomed in.
    /// </summary>
    private double EditorChromeScale => 1.0 / Math.Max(1.0, ActiveView.UserZoom);

    /// <summary>Where this window's dialogs are shown (a Window has no XamlRoot of its own).</summary>
    private XamlRoot XamlRoot => RootGrid.XamlRoot;
}
