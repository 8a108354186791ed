/*
 * Routes cabinet button presses from pointer and click events into the active EmulatorHost,
 * guarantees each press is held at least 50 ms, and stops a pointer press from being repeated by
 * the Click that follows it. The two dictionaries keyed by (host, button) carry that state between
 * handlers. Other handlers adjust title-bar layout, forward toolbar toggles, and broadcast George
 * stop conditions to every host, marshalling stop notices back to the UI thread. Closing the
 * window tears down in a fixed order: window hooks, then tool windows, saves, sound, and last the
 * host. Zoom controls and the active CabinetView stay in step through the _syncingZoom guard.
 */
using System.Collections.Concurrent;
using System.Runtime;
using System.Text.Json;
using Dorroren.Core;
using Dorroren.Core.Autoplay;
using Dorroren.Core.Emulation;
using Dorroren.Layout;
using Dorroren.WinUI.Controls;
using Dorroren.WinUI.Input;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using Windows.System;
using Windows.UI;
using WinRT.Interop;
using ColorHelper = Microsoft.UI.ColorHelper;

namespace Dorroren.WinUI;

public sealed partial class MainWindow : Window
{
    private double _menuBarNaturalWidth;
    private double _titleGlyphNaturalWidth;
    private bool _syncingZoom;
    private SubclassProc? _windowProc;
    private MachineInfoWindow? _machineInfoWindow;
    private RomProfileEditorWindow? _romProfileEditorWindow;

    /// <summary>
    /// Releases a held cabinet button, keeping it down for at least 50 ms so the machine sees the press.
    /// </summary>
    private async void OnPlayerButtonReleased(object sender, EmulatorHost host)
    {
        // The button comes from the sender's Tag, parsed as a CabinetButton; senders without a
        // matching Tag are ignored.
        if (!TryGetButton(sender, out var button))
        {
            return;
        }

        if (!_pressStart.TryGetValue((host, button), out var pressedAt))
        {
            return;
        }

        try
        {
            // Example: pressed 20 ms ago gives heldMs 20 and a 30 ms wait, so the machine sees a
            // 50 ms press; a press held 80 ms is released at once.
            var heldMs = (int)(DateTime.UtcNow - pressedAt).TotalMilliseconds;
            if (heldMs < 50)
            {
                await Task.Delay(50 - heldMs);
            }
            _pressStart.Remove((host, button));
            // The release time lets OnPlayerButtonClicked recognise the Click raised by this same
            // pointer gesture and skip it.
            _pointerRecentAt[(host, button)] = DateTime.UtcNow;
            host.ReleaseButton(button);
        }
        catch (Exception ex)
        {
            // Errors are logged here rather than escaping this async void handler.
            CrashLog.AppendUnhandled("OnPlayerButtonReleased", ex, null, false, null);
        }
    }

    /// <summary>
    /// Synthesises a short press and release, unless a pointer release of the same button just happened.
    /// </summary>
    private async void OnPlayerButtonClicked(object sender, EmulatorHost host)
    {
        if (!TryGetButton(sender, out var button))
        {
            return;
        }

        // A Click within 500 ms of a pointer release counts as the same press. Example: released
        // at t, Click at t+120 ms is ignored; a Click at t+600 ms, or one from the keyboard,
        // synthesises a press.
        if (_pointerRecentAt.TryGetValue((host, button), out var releasedAt)
            && (DateTime.UtcNow - releasedAt).TotalMilliseconds < 500d)
        {
            return;
        }

        try
        {
            // The fixed 50 ms hold matches the minimum that the release handler enforces.
            host.PressButton(button);
            await Task.Delay(50);
            host.ReleaseButton(button);
        }
        catch (Exception ex)
        {
            CrashLog.AppendUnhandled("OnPlayerButtonClicked", ex, null, false, null);
        }
    }

    private static bool TryGetButton(object sender, out Dorroren.Core.CabinetButton button)
    {
        // Parsing ignores case, so a Tag of "start" and one of "Start" map to the same button.
        if (sender is Button control
            && control.Tag is string tag
            && Enum.TryParse<Dorroren.Core.CabinetButton>(tag, true, out var parsed))
        {
            button = parsed;
            return true;
        }

        button = default;
        return false;
    }

    private void OnWindowActivated(object sender, WindowActivatedEventArgs args)
    {
        // Held button keys are released when the window loses activation, since their key-up
        // events may then go to another window and leave the buttons down.
        if (args.WindowActivationState == WindowActivationState.Deactivated)
        {
            ReleaseHeldButtonKeys();
            return;
        }
        UpdateTitleBarRightInset();
        FocusKeySink();
    }

    private void UpdateTitleBarRightInset()
    {
        if (TitleBarRightSpacer == null)
        {
            return;
        }

        // RightInset is in physical pixels; dividing by the rasterization scale gives XAML units.
        // Example: 138 px at scale 1.5 gives a 92-unit spacer.
        var scale = RootGrid.XamlRoot?.RasterizationScale ?? 1d;
        var rightInset = AppWindow.TitleBar.RightInset / scale;
        TitleBarRightSpacer.Width = new GridLength(Math.Max(0d, rightInset));

        // Natural widths are recorded only while the glyph is visible and the menu bar unclamped,
        // and kept as running maxima, so a later collapse or clamp never shrinks them.
        if (TitleBarGlyph.Visibility == Visibility.Visible && TitleBarGlyph.ActualWidth > 0d)
        {
            _titleGlyphNaturalWidth = Math.Max(_titleGlyphNaturalWidth,
                TitleBarGlyph.ActualWidth + TitleBarGlyph.Margin.Left + TitleBarGlyph.Margin.Right);
        }
        if (double.IsPositiveInfinity(MainMenuBar.MaxWidth))
        {
            _menuBarNaturalWidth = Math.Max(_menuBarNaturalWidth, MainMenuBar.ActualWidth);
        }
        // Before the first layout pass these widths are zero, so nothing is hidden or clamped yet.
        if (RootGrid.ActualWidth <= 0d || _menuBarNaturalWidth <= 0d)
        {
            return;
        }

        // Example: root 1000, inset 92 gives 900 available, less 8 units of slack. Glyph 40 plus
        // menu 880 exceeds that, so the glyph hides; the menu keeps infinite MaxWidth if it fits
        // the room, otherwise it is clamped to the room.
        var available = RootGrid.ActualWidth - rightInset - 8d;
        var hideGlyph = _titleGlyphNaturalWidth + _menuBarNaturalWidth > available;
        TitleBarGlyph.Visibility = hideGlyph ? Visibility.Collapsed : Visibility.Visible;
        var menuRoom = available - (hideGlyph ? 0d : _titleGlyphNaturalWidth);
        MainMenuBar.MaxWidth = _menuBarNaturalWidth > menuRoom && menuRoom > 0d ? menuRoom : double.PositiveInfinity;
    }

    private void RegisterDumpAccelerator()
    {
        var accelerator = new KeyboardAccelerator { Key = VirtualKey.D, Modifiers = VirtualKeyModifiers.Control };
        accelerator.Invoked += OnDumpAccelerator;
        RootGrid.KeyboardAccelerators.Add(accelerator);
    }

    private void OnDumpAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        // Handled is set first, so Ctrl+D goes no further. In edit mode it duplicates the
        // selection; otherwise it dumps RAM.
        if (_editMode)
        {
            DuplicateSelected();
            return;
        }
        DumpRam();
    }

    private void OnTurboToggled(object sender, RoutedEventArgs e)
    {
        if (sender is AppBarToggleButton toggle)
        {
            // A null IsChecked is treated as off.
            SetTurbo(toggle.IsChecked.GetValueOrDefault());
        }
    }

    private void OnPlayPauseToggled(object sender, RoutedEventArgs e)
    {
        if (sender is AppBarToggleButton toggle)
        {
            SetPaused(toggle.IsChecked.GetValueOrDefault());
        }
    }

    private void OnGeorgeToggled(object sender, RoutedEventArgs e)
    {
        if (sender is AppBarToggleButton toggle)
        {
            SetGeorge(toggle.IsChecked.GetValueOrDefault());
        }
    }

    private void OnGeorgeStoppedOnDrift(EmulatorHost host)
    {
        // Stop notices may arrive off the UI thread. The toggles are cleared only for the host on
        // screen, but the status text is written for any host.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (host == ActiveHost)
            {
                GeorgeToggle.IsChecked = false;
                MenuGeorge.IsChecked = false;
            }
            StatusText.Text = $"George stopped ({host.RomName}): the machine fell £{_settings.GeorgeDriftStopPounds} behind its RTP target.";
        });
    }

    private void ApplyGeorgeDriftStop()
    {
        if (_host == null)
        {
            return;
        }
        // The pound setting is multiplied by 10 for GeorgeDriftStopTenP, so £25 becomes 250; null
        // turns the drift stop off.
        long? limitTenP = _settings.StopGeorgeAtDrift ? _settings.GeorgeDriftStopPounds * 10L : null;
        // Each George setting is broadcast to every node, not only the active one, and nothing is
        // sent before a host exists.
        BroadcastToAllNodes(host => host.GeorgeDriftStopTenP = limitTenP);
    }

    private void OnGeorgeStoppedOnSpinLimit(EmulatorHost host)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            if (host == ActiveHost)
            {
                GeorgeToggle.IsChecked = false;
                MenuGeorge.IsChecked = false;
            }
            StatusText.Text = $"George stopped ({host.RomName}): completed {_settings.GeorgeStopSpins:N0} spins.";
        });
    }

    private void OnGeorgeStoppedOnMachineStuck(EmulatorHost host)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            if (host == ActiveHost)
            {
                GeorgeToggle.IsChecked = false;
                MenuGeorge.IsChecked = false;
            }
            StatusText.Text = "George stopped (" + host.RomName + "): the machine is not crediting coins - it needs attention.";
        });
    }

    private void ApplyGeorgeSpinStop()
    {
        if (_host == null)
        {
            return;
        }
        // A null value clears any spin limit on the hosts.
        int? spins = _settings.StopGeorgeAfterSpins ? _settings.GeorgeStopSpins : null;
        BroadcastToAllNodes(host => host.SetGeorgeStopAfterSpins(spins));
    }

    private void ApplyGeorgePlayStyle()
    {
        if (_host == null)
        {
            return;
        }
        // A missing or unrecognised style name falls back to the enum's default value.
        if (!Enum.TryParse<GeorgePlayStyle>(_settings.GeorgePlayStyle, out var style))
        {
            style = default;
        }
        BroadcastToAllNodes(host => host.SetGeorgePlayStyle(style));
    }

    private void ApplyGeorgeCollectPolicy()
    {
        if (_host == null)
        {
            return;
        }
        BroadcastToAllNodes(host => host.SetGeorgeCollectAtZeroCredit(_settings.GeorgeCollectAtZeroCredit));
    }

    private void ApplyGeorgeYieldToPeerFeature()
    {
        if (_host == null)
        {
            return;
        }
        BroadcastToAllNodes(host => host.SetGeorgeYieldToPeerFeature(_settings.GeorgeYieldToPeerFeature));
    }

    private void ApplyGeorgeKeepsHopperFilled()
    {
        if (_host == null)
        {
            return;
        }
        BroadcastToAllNodes(host => host.GeorgeKeepsHopperFilled = _settings.GeorgeKeepsHopperFilled);
    }

    private void OnSoundToggleClicked(object sender, RoutedEventArgs e)
    {
        if (sender is AppBarToggleButton toggle)
        {
            SetSound(toggle.IsChecked.GetValueOrDefault());
        }
    }

    private void OnResetClick(object sender, RoutedEventArgs e)
    {
        // Turbo and simulated low cash are switched off before the reset.
        DropTurbo();
        SetSimulateLowCash(false);
        ActiveHost.Reset();
    }

    private async void OnClearRamClick(object sender, RoutedEventArgs e)
    {
        await ConfirmAndClearRamAsync(false);
    }

    private void DropTurbo()
    {
        SetTurbo(false);
    }

    private void OnWindowClosed(object sender, WindowEventArgs args)
    {
        if (_windowProc != null)
        {
            // The window subclass is removed first, so the window procedure stops calling into
            // this window while everything else is torn down.
            RemoveWindowSubclass(_hwnd, _windowProc, RenderGateSubclassId);
            _windowProc = null;
        }
        // The Rendering handler is unhooked only when rendering is not paused.
        if (!_renderingPaused)
        {
            CompositionTarget.Rendering -= OnCompositionRendering;
        }
        ExitRenderLatencyMode();
        CloseProbeLog();
        StopPacDrive();

        // Each tool window is closed and its field cleared, so nothing keeps a closed window.
        _dipWindow?.Close();
        _dipWindow = null;
        _operatorWindow?.Close();
        _operatorWindow = null;
        _helpWindow?.Close();
        _helpWindow = null;
        _spoilersWindow?.Close();
        _spoilersWindow = null;
        _settingsWindow?.Close();
        _settingsWindow = null;
        _machineInfoWindow?.Close();
        _machineInfoWindow = null;
        _snapshotsWindow?.Close();
        _snapshotsWindow = null;
        _puntersWindow?.Close();
        _puntersWindow = null;
        _keyMappingWindow?.Close();
        _keyMappingWindow = null;
        _romProfileEditorWindow?.Close();
        _romProfileEditorWindow = null;

        // The autosave timer is stopped before placement is saved, so no autosave starts during
        // teardown.
        _autosaveTimer?.Stop();
        CaptureAndSaveWindowPlacement();
        // With no unsaved changes the autosave sidecar is deleted; a failure there is ignored so
        // closing carries on.
        if (!_dirty)
        {
            try
            {
                DeleteAutosaveSidecar();
            }
            catch
            {
            }
        }

        try
        {
            // Drift watermarks are saved for the master host and each station unless battery
            // saving on dispose is suppressed; any failure is swallowed so sound and host disposal
            // still run.
            if (!_host.BatterySaveOnDisposeSuppressed && _diagnosticsPanel != null)
            {
                DriftWatermarkStore.Save(_host.BatteryPath, _diagnosticsPanel.CaptureLifetimeDriftWatermarks());
            }
            foreach (var station in _stationContexts)
            {
                if (!station.Host.BatterySaveOnDisposeSuppressed && station.StatsPanel != null)
                {
                    DriftWatermarkStore.Save(station.Host.BatteryPath, station.StatsPanel.CaptureLifetimeDriftWatermarks());
                }
            }
        }
        catch
        {
        }

        // Every sound director is unregistered before the pump is disposed, and the host is
        // disposed after the pump.
        _machineSoundPump.Unregister(_masterContext.Host, _masterContext.MachineSoundDirector);
        foreach (var station in _stationContexts)
        {
            _machineSoundPump.Unregister(station.Host, station.MachineSoundDirector);
        }
        _machineSoundPump.Dispose();
        _host.Dispose();
        if (_oneWindowClub)
        {
            TeardownClub();
        }
        // The clean-exit mark comes last, so it is written only if every step above completed
        // without throwing.
        CrashBreadcrumb.MarkCleanExit();
    }

    private void InitialiseZoomChrome()
    {
        // The guard stops the controls' ValueChanged handlers from pushing these starting values
        // into the view.
        _syncingZoom = true;
        ZoomSlider.Minimum = 100d;
        ZoomSlider.Maximum = 800d;
        ZoomSlider.StepFrequency = 10d;
        ZoomSlider.Value = 100d;
        ZoomNumberBox.Minimum = 100d;
        ZoomNumberBox.Maximum = 800d;
        ZoomNumberBox.Value = 100d;
        _syncingZoom = false;
        SubscribeViewZoom(BodyView);
        AddAppKey(VirtualKey.Number0, VirtualKeyModifiers.Control, () =>
        {
            ActiveView.ResetZoom();
            SyncZoomControl();
        });
    }

    internal void SubscribeViewZoom(CabinetView view)
    {
        view.ZoomChanged += OnViewZoomChanged;
    }

    private void OnViewZoomChanged(CabinetView view)
    {
        // Only the active view's zoom is shown, so zoom changes in other views leave the controls
        // alone.
        if (view == ActiveView)
        {
            SyncZoomControl();
        }
    }

    private void SyncZoomControl()
    {
        if (ZoomDropDown == null)
        {
            return;
        }
        // The guard keeps the slider and number box from calling SetZoomPercent again while they
        // are updated to the view's value.
        _syncingZoom = true;
        var percent = ActiveView.ZoomPercent;
        ZoomDropDown.Content = percent + "%";
        if (ZoomSlider != null)
        {
            ZoomSlider.Value = percent;
        }
        if (ZoomNumberBox != null)
        {
            ZoomNumberBox.Value = percent;
        }
        _syncingZoom = false;
        UpdateEditorChromeScale();
    }

    private void OnZoomSliderChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_syncingZoom)
        {
            return;
        }
        ActiveView.SetZoomPercent(e.NewValue);
    }

    private void OnZoomNumberChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        // A cleared NumberBox reports NaN, and that value is ignored.
        if (_syncingZoom || double.IsNaN(args.NewValue))
        {
            return;
        }
        ActiveView.SetZoomPercent(args.NewValue);
    }

    private void OnZoomInClick(object sender, RoutedEventArgs e)
    {
        // Zoom steps by 25 percentage points, so 150% becomes 175%.
        StepZoom(25);
    }

    private void OnZoomOutClick(object sender, RoutedEventArgs e)
    {
        StepZoom(-25);
    }

    private void StepZoom(int deltaPercent)
    {
        ActiveView.SetZoomPercent(ActiveView.ZoomPercent + deltaPercent);
    }

    private void OnZoomResetClick(object sender, RoutedEventArgs e)
    {
        ActiveView.ResetZoom();
        SyncZoomControl();
    }

    private void OnMenuZoomLevel(object sender, RoutedEventArgs e)
    {
        // Menu items carry their percentage in Tag; a Tag that fails to parse leaves the zoom as
        // it is.
        if (sender is MenuFlyoutItem item && double.TryParse(item.Tag as string, out var percent))
        {
            ActiveView.SetZoomPercent(percent);
            SyncZoomControl();
        }
    }

    private void OnMenuZoomReset(object sender, RoutedEventArgs e)
    {
        ActiveView.ResetZoom();
        SyncZoomControl();
    }
}
