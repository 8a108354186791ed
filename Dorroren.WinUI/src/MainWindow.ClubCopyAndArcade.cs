/*
 * Implements three actions of the main window, each driven by a dialog or picker awaited on the UI
 * thread. One saves a re-identified copy of the current club and restarts on it. One builds an
 * arcade dialog whose choices of grid, screen side, options and machines are written to
 * `_settings` before the instances launch. One shows copyable CLI commands. All three report
 * through `StatusText` or `ShowErrorDialogAsync` and return early on cancel or failure, leaving
 * the settings and files untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Dorroren.Core.Audit;
using Dorroren.Core.Rng;
using Dorroren.Core.Slots;
using Dorroren.Layout;
using Dorroren.Layout.Arcade;
using Dorroren.Layout.Machines;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Dorroren.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Without a backing file there is nothing to read back, so the method stops and only updates
    /// the status line.
    /// </summary>
    private async Task OnSaveClubCopyAsync()
    {
        var currentFilePath = _masterContext.CurrentFilePath;
        if (currentFilePath is null)
        {
            StatusText.Text = "This club has no saved file to copy.";
            return;
        }

        // `SaveClub` runs before the bundle is read back from `CurrentFilePath`, so the copy is
        // built from whatever is on disk after that call rather than from in-memory state.
        SaveClub();
        LayoutBundle current;
        try
        {
            current = LayoutBundleReader.ReadFile(currentFilePath);
        }
        catch (Exception ex)
        {
            // A read failure ends the method before any picker opens, so no file is chosen or
            // written.
            await ShowErrorDialogAsync("Could not read club", ex.Message);
            return;
        }

        var picker = new Windows.Storage.Pickers.FileSavePicker
        {
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
            SuggestedFileName = current.Manifest.Name + ".dorroren",
        };
        picker.FileTypeChoices.Add("DORROREN layout", new[] { ".dorroren" });
        // WinUI 3 desktop pickers need an owner window handle before they are shown; `_hwnd`
        // supplies it.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, _hwnd);

        var file = await picker.PickSaveFileAsync();
        // `PickSaveFileAsync` returns null when the user cancels, which ends the method quietly.
        if (file is null)
        {
            return;
        }

        // The copy written is the one returned by `CloneWithFreshIds`, never the bundle read from
        // the current file.
        var relinked = ClubAssembler.CloneWithFreshIds(current);
        try
        {
            LayoutBundleWriter.WriteFile(relinked, file.Path);
        }
        catch (Exception ex)
        {
            await ShowErrorDialogAsync("Could not save copy", ex.Message);
            return;
        }

        // Recent-file registration and the relaunch run only after a successful write, so a failed
        // save never opens a half-written file.
        AddRecentFile(file.Path);
        RelaunchWith(file.Path);
    }

    /// <summary>Configure and launch an arcade of machine instances: grid, position, machines and launch options.</summary>
    private async Task OnLaunchArcadeAsync()
    {
        // With no candidates there is nothing to tick, so the dialog is never built.
        var candidates = LoadArcadeCandidates();
        if (candidates.Count == 0)
        {
            await ShowErrorDialogAsync("Arcade", "No layout bundles found. The arcade lists every .dorroren in the checkout's Layouts folder.");
            return;
        }

        var area = ArcadeWorkArea();
        var scale = ArcadeDisplayScale();
        // The suggestion also serves as the fallback when no positive column or row count has been
        // saved. For example, `ArcadeColumns` 0 with a suggestion of 4 x 3 starts the Across box
        // at 4.
        var (suggestedCols, suggestedRows) = ArcadeGrid.Suggest(area.Width, area.Height, scale);

        var colsBox = new NumberBox
        {
            Header = "Across",
            Minimum = 1,
            Maximum = 999,
            Value = _settings.ArcadeColumns > 0 ? _settings.ArcadeColumns : suggestedCols,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            Width = 200,
        };
        var rowsBox = new NumberBox
        {
            Header = "Down",
            Minimum = 1,
            Maximum = 999,
            Value = _settings.ArcadeRows > 0 ? _settings.ArcadeRows : suggestedRows,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            Width = 200,
        };
        var suggestButton = new Button
        {
            Content = $"Suggest ({suggestedCols} x {suggestedRows})",
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        // Work area and scale are read again on each click, so the suggestion follows the display
        // as it is now. The captured locals are overwritten as well.
        suggestButton.Click += (_, _) =>
        {
            (suggestedCols, suggestedRows) = ArcadeGrid.Suggest(ArcadeWorkArea().Width, ArcadeWorkArea().Height, ArcadeDisplayScale());
            colsBox.Value = suggestedCols;
            rowsBox.Value = suggestedRows;
        };
        var gridRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        gridRow.Children.Add(colsBox);
        gridRow.Children.Add(rowsBox);
        gridRow.Children.Add(suggestButton);

        var warnText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
            Foreground = new SolidColorBrush(Colors.Orange),
        };

        var anchorBox = new RadioButtons { Header = "Position on screen", MaxColumns = 3 };
        anchorBox.Items.Add("Left");
        anchorBox.Items.Add("Centre");
        anchorBox.Items.Add("Right");
        // Any anchor value that does not parse to Left or Right selects the middle button, Centre.
        anchorBox.SelectedIndex = ParseArcadeAnchor(_settings.ArcadeAnchor) switch
        {
            ArcadeAnchor.Left => 0,
            ArcadeAnchor.Right => 2,
            _ => 1,
        };

        var georgeCheck = new CheckBox { Content = "Start George on every machine", IsChecked = _settings.ArcadeStartGeorge };
        var soundCheck = new CheckBox { Content = "Launch with sound", IsChecked = _settings.DefaultSoundOn };
        var statsCheck = new CheckBox { Content = "Include stats panel", IsChecked = _settings.ArcadeIncludeStats };
        var closeCheck = new CheckBox { Content = "Close this window when the arcade launches", IsChecked = _settings.ArcadeCloseLauncher };

        // Machine choice is the ticked machines only.
        var machineList = new ListView
        {
            SelectionMode = ListViewSelectionMode.Multiple,
            ItemsSource = candidates,
            DisplayMemberPath = "DisplayName",
            MaxHeight = 300,
        };

        var countText = new TextBlock();
        var capText = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        // Recomputed on every grid or selection change. For example, 4 across by 3 down reads "2
        // selected - 12 slots.", and 1 by 1 reads "1 slot". The cap note shows only when the
        // product exceeds `ArcadeSelector.MaxInstances`.
        Action refreshCount = () =>
        {
            var slotCount = (double.IsNaN(colsBox.Value) ? 1 : Convert.ToInt32(colsBox.Value)) * (double.IsNaN(rowsBox.Value) ? 1 : Convert.ToInt32(rowsBox.Value));
            countText.Text = $"{machineList.SelectedItems.Count} selected - {slotCount} slot{(slotCount == 1 ? "" : "s")}.";
            var capped = slotCount > ArcadeSelector.MaxInstances;
            capText.Text = $"The OS runs out of controller bandwidth past {ArcadeSelector.MaxInstances} machine instances - {slotCount} requested. Shrink the grid.";
            capText.Foreground = new SolidColorBrush(Colors.OrangeRed);
            capText.Visibility = capped ? Visibility.Visible : Visibility.Collapsed;
        };
        colsBox.ValueChanged += (_, _) => refreshCount();
        rowsBox.ValueChanged += (_, _) => refreshCount();
        machineList.SelectionChanged += (_, _) =>
        {
            refreshCount();
            // Once at least one machine is ticked, any visible warning is hidden again.
            if (warnText?.Visibility == Visibility.Visible && machineList.SelectedItems.Count > 0)
            {
                warnText.Visibility = Visibility.Collapsed;
            }
        };

        var fillButton = new Button { Content = "Fill remaining randomly" };
        fillButton.Click += (_, _) =>
        {
            machineList.SelectedItems.Clear();
            foreach (var m in candidates)
            {
                machineList.SelectedItems.Add(m);
            }
        };
        var restoreButton = new Button { Content = "Last used", IsEnabled = _settings.ArcadeMachines.Count > 0 };
        restoreButton.Click += (_, _) =>
        {
            machineList.SelectedItems.Clear();
            // Bundle paths are matched case-insensitively. Saved paths with no current candidate
            // are skipped, so a removed layout simply stays unticked.
            var byPath = new Dictionary<string, ArcadeCandidate>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in candidates)
            {
                byPath[m.BundlePath] = m;
            }
            // `ArcadeMachines` holds one path per slot, repeats included, so this loop can meet
            // the same path more than once.
            foreach (var bundlePath in _settings.ArcadeMachines)
            {
                if (byPath.TryGetValue(bundlePath, out var candidate))
                {
                    machineList.SelectedItems.Add(candidate);
                }
            }
        };
        var clearButton = new Button { Content = "Clear" };
        clearButton.Click += (_, _) => machineList.SelectedItems.Clear();
        var pickRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        pickRow.Children.Add(fillButton);
        pickRow.Children.Add(restoreButton);
        pickRow.Children.Add(clearButton);

        var panel = new StackPanel { Spacing = 12, MinWidth = 560, Margin = new Thickness(0, 0, 16, 0) };
        panel.Children.Add(gridRow);
        panel.Children.Add(warnText);
        panel.Children.Add(anchorBox);
        panel.Children.Add(georgeCheck);
        panel.Children.Add(soundCheck);
        panel.Children.Add(statsCheck);
        panel.Children.Add(closeCheck);
        panel.Children.Add(new TextBlock { Text = "Machines (one process each):" });
        panel.Children.Add(pickRow);
        panel.Children.Add(machineList);
        panel.Children.Add(countText);
        panel.Children.Add(capText);

        var dialog = new ContentDialog
        {
            Title = "Arcade",
            Content = new ScrollViewer { Content = panel },
            PrimaryButtonText = "Launch",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot,
        };

        // Raising the dialog's width limit lets the panel's 560 minimum width plus its 16 right
        // margin fit without squeezing.
        dialog.Resources["ContentDialogMaxWidth"] = 760.0;
        dialog.PrimaryButtonClick += (_, args) =>
        {
            if (machineList.SelectedItems.Count == 0)
            {
                warnText.Text = "Tick at least one machine to launch.";
                warnText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
        };

        // One initial call fills in the count text, because no change event has fired yet when the
        // dialog opens.
        refreshCount();

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // A cleared `NumberBox` reports NaN, which becomes 1. Other values are truncated by the
        // int cast and clamped to at least 1, so 3.7 gives 3.
        var columns = Math.Max(1, double.IsNaN(colsBox.Value) ? 1 : (int)colsBox.Value);
        var rows = Math.Max(1, double.IsNaN(rowsBox.Value) ? 1 : (int)rowsBox.Value);
        // This is the inverse of the index mapping used when the dialog was built, with any other
        // index meaning Centre.
        var anchor = anchorBox.SelectedIndex switch { 0 => ArcadeAnchor.Left, 2 => ArcadeAnchor.Right, _ => ArcadeAnchor.Centre };
        var startGeorge = georgeCheck.IsChecked ?? false;
        var sound = soundCheck.IsChecked ?? false;
        var includeStats = statsCheck.IsChecked ?? false;
        var closeLauncher = closeCheck.IsChecked ?? false;

        // Selection order is discarded; the ticked machines are spread across the slots at random.
        var slots =
            ArcadeSelector.Expand(machineList.SelectedItems.Cast<ArcadeCandidate>().ToList(), columns * rows, System.Random.Shared);

        _settings.ArcadeColumns = columns;
        _settings.ArcadeRows = rows;
        // The anchor is stored as its lower-case enum name, for example "left".
        _settings.ArcadeAnchor = anchor.ToString().ToLowerInvariant();
        _settings.ArcadeStartGeorge = startGeorge;
        _settings.ArcadeSound = sound;
        _settings.ArcadeIncludeStats = includeStats;
        _settings.ArcadeCloseLauncher = closeLauncher;
        // Every slot, repeats included.
        _settings.ArcadeMachines = slots.Select(m => m.BundlePath).ToList();
        // Settings are saved before launching, so the choices persist even when the launcher
        // closes straight afterwards.
        SaveSettings();

        // The launcher window closes only after `LaunchArcade` has been called with the expanded
        // slots.
        LaunchArcade(slots, columns, rows, anchor, startGeorge, sound, includeStats);
        if (closeLauncher)
        {
            Close();
        }
    }

    private async Task OnShowSoakCommandsAsync()
    {
        // The command text is built once. Both the displayed text and the clipboard copy use this
        // same string.
        var commands = BuildCliCommandsText();
        var introText = new TextBlock
        {
            Text = "Run these in PowerShell from the DORROREN checkout. The percentage sweep uses every CPU core and writes a coloured HTML matrix (plus JSON/CSV) to sweep-results\\. Use a spin count well above 5000 for a real percentage check (the RTP band only enforces past convergence).",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.8,
        };
        var commandsText = new TextBlock
        {
            Text = commands,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
        };
        var box = new ScrollViewer
        {
            Content = commandsText,
            Padding = new Thickness(10),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Background = new SolidColorBrush(Colors.Black) { Opacity = 0.25 },
            BorderBrush = new SolidColorBrush(Colors.Gray) { Opacity = 0.4 },
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Width = 660,
            Height = 340,
        };

        var copyButton = new Button { Content = "Copy all", MinWidth = 96 };
        // The button stays disabled for 1200 ms while it shows "Copied", which also blocks repeat
        // clicks until the label resets.
        copyButton.Click += async (_, _) =>
        {
            var dp = new Windows.ApplicationModel.DataTransfer.DataPackage();
            dp.SetText(commands);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dp);
            copyButton.Content = "Copied";
            copyButton.IsEnabled = false;
            await Task.Delay(1200);
            copyButton.Content = "Copy all";
            copyButton.IsEnabled = true;
        };

        var panel = new StackPanel { Spacing = 12, MinWidth = 660 };
        panel.Children.Add(introText);
        panel.Children.Add(box);
        panel.Children.Add(copyButton);

        var dialog = new ContentDialog
        {
            Title = "Soak / Sweep CLI commands",
            Content = panel,
            CloseButtonText = "Close",
            XamlRoot = RootGrid.XamlRoot,
        };

        // The dialog has only a close button, so its result is not inspected.
        await dialog.ShowAsync();
    }

    /// <summary>Welcome > Arcade and the arcade relaunch fallback: the arcade set-up dialog.</summary>
    private Task ShowArcadeDialogAsync() => OnLaunchArcadeAsync();

    /// <summary>Save As on a club writes a relinked copy under fresh ids.</summary>
    private Task SaveAsClubAsync() => OnSaveClubCopyAsync();

    private Task ShowCliCommandsDialogAsync() => OnShowSoakCommandsAsync();
}
