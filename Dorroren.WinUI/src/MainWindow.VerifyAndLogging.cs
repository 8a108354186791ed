/*
 * Shows three kinds of modal dialog on the window's RootGrid. The first checks payout switch
 * settings: it pauses the live cabinet, runs DipVerifier on a worker thread with cancellation and
 * throttled progress, and resumes the cabinet only after the dialog closes. The second edits the
 * live LoggingSettings object and, on Save, persists it and re-initialises LogManager. The rest
 * are plain OK boxes. The fields _dipVerifyCts and _dipVerifyProgress link the run handler, the
 * worker callback, the progress timer and the dialog's Closing handler.
 */
using System.IO;
using System.Text.Json;
using Windows.Foundation;
using Windows.Storage.Pickers;
using Dorroren.Core;
using Dorroren.Core.Roms;
using Dorroren.Layout;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using WinRT.Interop;

namespace Dorroren.WinUI;

public sealed partial class MainWindow : Window
{
    private CancellationTokenSource? _dipVerifyCts;
    /// <summary>The latest progress a DIP verification worker reported; the UI timer applies it.</summary>
    private (string Phase, int Done, int Total)? _dipVerifyProgress;

    /// <summary>Developer > Statistical DIP verify: the scoped, statistical run of <see cref="OnDipVerify"/>.</summary>
    private async void OnMenuDevStatisticalDipVerify(object sender, RoutedEventArgs e) => await OnDipVerify();

    private async Task OnDipVerify()
    {
        // Without a host there is no machine to copy, so no dialog is shown and the pause/resume
        // below never happens.
        if (_host is null)
        {
            return;
        }

        // The four radio buttons share one GroupName, so exactly one scope is checked, starting
        // with the current settings.
        var scopePanel = new StackPanel { Spacing = 4 };
        var scopeCurrent = new RadioButton { Content = "Current settings (stake + percentage as configured)", GroupName = "DipVerifyScope", IsChecked = true };
        var scopeStake = new RadioButton { Content = "All stake settings (fast)", GroupName = "DipVerifyScope" };
        var scopePercent = new RadioButton { Content = "All percentage settings (long)", GroupName = "DipVerifyScope" };
        var scopeEverything = new RadioButton { Content = "Everything (longest)", GroupName = "DipVerifyScope" };
        scopePanel.Children.Add(scopeCurrent);
        scopePanel.Children.Add(scopeStake);
        scopePanel.Children.Add(scopePercent);
        scopePanel.Children.Add(scopeEverything);

        var spinsBox = new NumberBox { Header = "Spins per percentage cell", Value = 10_000, Minimum = 100, Maximum = 10_000_000, SmallChange = 1000, LargeChange = 5000, Width = 200, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Hidden };
        var tolBox = new NumberBox { Header = "RTP tolerance +/-%", Value = 2, Minimum = 0.5, Maximum = 100, SmallChange = 0.5, LargeChange = 1, Width = 160, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Hidden };
        var options = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        options.Children.Add(spinsBox);
        options.Children.Add(tolBox);

        var runButton = new Button { Content = "Run", MinWidth = 96 };
        var openButton = new Button { Content = "Open report", MinWidth = 96, IsEnabled = false };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        buttons.Children.Add(runButton);
        buttons.Children.Add(openButton);
        var progress = new ProgressBar { Minimum = 0, Maximum = 100, Value = 0 };
        var statusText = new TextBlock
        {
            Text = "Idle.",
            FontFamily = new FontFamily("Consolas"),
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
        };
        var resultText = new TextBlock
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
            IsTextSelectionEnabled = true,
        };
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(statusText);
        body.Children.Add(resultText);
        var scroller = new ScrollViewer { Content = body, MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        var panel = new StackPanel { Spacing = 12, MinWidth = 560 };
        panel.Children.Add(new TextBlock
        {
            Text = "Runs the verification on separate emulated machines. The running game, its credits, battery RAM and settings are NOT touched. The cabinet is paused while it runs. Results vary run to run (statistical).",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.85,
        });
        panel.Children.Add(scopePanel);
        panel.Children.Add(options);
        panel.Children.Add(buttons);
        panel.Children.Add(progress);
        panel.Children.Add(scroller);

        var dialog = new ContentDialog
        {
            Title = "DIP Verification",
            Content = panel,
            CloseButtonText = "Close",
            XamlRoot = RootGrid.XamlRoot,
        };

        // These locals are captured by every handler below and persist for the dialog's lifetime.
        // dq is taken here so the worker-thread progress callback can reach the UI thread's
        // dispatcher queue.
        var running = false;
        var reportPath = string.Empty;
        var dq = DispatcherQueue;

        // Sets the spins and tolerance boxes from the checked scope, and resets the spins value on
        // every call. Current or Stake: stakes=true, anyNumeric=false, so tolerance is enabled,
        // the spins range is 0..0, and spins is disabled and dimmed. Percentage: stakes=false,
        // anyNumeric=true, giving "Spins per stake value" with value 100, range 100..10,000,000,
        // and tolerance disabled. Everything: both flags are true, so the value is 10,000 and both
        // boxes are enabled.
        void ApplyRom()
        {
            bool stakes = scopePercent.IsChecked != true;
            bool anyNumeric = scopePercent.IsChecked == true || scopeEverything.IsChecked == true;
            tolBox.IsEnabled = stakes;
            spinsBox.Header = stakes ? "Spins per percentage cell" : "Spins per stake value";
            spinsBox.Value = stakes ? 10_000 : 100;
            spinsBox.Minimum = anyNumeric ? 100 : 0;
            spinsBox.Maximum = anyNumeric ? 10_000_000 : 0;
            spinsBox.IsEnabled = anyNumeric;
            spinsBox.Opacity = anyNumeric ? 1 : 0.5;
        }

        scopeCurrent.Checked += (s, e) => ApplyRom();
        scopeStake.Checked += (s, e) => ApplyRom();
        scopePercent.Checked += (s, e) => ApplyRom();
        scopeEverything.Checked += (s, e) => ApplyRom();
        // Runs once up front so the boxes match the initially checked Current scope before any
        // Checked event fires.
        ApplyRom();

        runButton.Click += async (s, e) =>
        {
            // While a run is active the same button reads "Cancel". Cancelling the shared token
            // source makes the awaited run end in OperationCanceledException, and its handler then
            // does the cleanup.
            if (running)
            {
                _dipVerifyCts?.Cancel();
                return;
            }

            // The CPU is fetched on the UI thread before pausing; if this throws, the error is
            // shown and no run starts.
            CpuIntrospection cpu;
            try
            {
                cpu = _host.GetCpu();
            }
            catch (Exception ex)
            {
                await ShowContentDialogAsync("DIP Verification", ex.Message);
                return;
            }

            // Any spins value below 1, or a cleared box, becomes 0 samples; otherwise the value is
            // truncated, e.g. 2500.7 becomes 2500.
            int samples = !(spinsBox.Value >= 1) ? 0 : (int)spinsBox.Value;
            // A zero or cleared tolerance falls back to 2%.
            double tolerance = double.IsNaN(tolBox.Value) || tolBox.Value == 0 ? 2.0 : tolBox.Value;
            // Checked in order Everything, Percentage, Current; if none of those is checked, the
            // scope is Stake.
            var scope = scopeEverything.IsChecked == true ? DipVerificationScope.Everything
                      : scopePercent.IsChecked == true ? DipVerificationScope.Percentage
                      : scopeCurrent.IsChecked == true ? DipVerificationScope.Current
                      : DipVerificationScope.Stake;

            // Freeze the running cabinet for the duration (verification machines are separate and
            // do not touch the live ones, so the running game / credits / RAM / settings are untouched).
            _host.Paused = true;

            // Locks every input for the run; the finally block below restores them.
            running = true;
            reportPath = string.Empty;
            resultText.Visibility = Visibility.Collapsed;
            openButton.IsEnabled = false;
            runButton.Content = "Cancel";
            statusText.Text = "Starting…";
            progress.IsIndeterminate = false;
            progress.Value = 0;
            scopeCurrent.IsEnabled = scopeStake.IsEnabled = scopePercent.IsEnabled = scopeEverything.IsEnabled = false;
            spinsBox.IsEnabled = tolBox.IsEnabled = false;

            // Stored in the field so both the Cancel click and the dialog's Closing handler can
            // cancel this run.
            var cts = new CancellationTokenSource();
            _dipVerifyCts = cts;
            // The timer ticks on the dispatcher queue's thread every 250 ms. While running, it
            // applies whatever progress the worker last recorded, so UI refresh is decoupled from
            // how often the worker reports.
            var progressApplier = dq.CreateTimer();
            progressApplier.Interval = TimeSpan.FromMilliseconds(250);
            progressApplier.Tick += (ts, te) =>
            {
                if (running)
                {
                    ApplyDipVerifyProgress(statusText, progress);
                }
            };
            progressApplier.Start();
            try
            {
                // Task.Run keeps the UI thread free during the long statistical run. Execution
                // resumes on the UI thread afterwards, so the result controls can be set directly.
                var report = await Task.Run(() => DipVerifier.Run(
                    _host!.Root,
                    LayoutRom.Parse(_host.RomName.ToString()),
                    cpu,
                    _history,
                    scope,
                    samples,
                    tolerance,
                    cts.Token,
                    (phase, done, total) =>
                    {
                        // Runs on the worker thread; each call overwrites the shared tuple with
                        // the latest phase and counts.
                        _dipVerifyProgress = (phase, done, total);
                        RequestDipVerifyUpdate(dq, statusText, progress);
                    }));
                resultText.Text = DipVerifier.FormatResult(report);
                resultText.Visibility = Visibility.Visible;
                statusText.Text = report.AllPass ? "All consistent." : "Problems found — see details.";
                // The open button is enabled only if the resolved report path exists on disk.
                reportPath = ReportFullPath(report.ReportFile, _host.Root);
                openButton.IsEnabled = File.Exists(reportPath);
                progress.Value = 100;
            }
            catch (OperationCanceledException)
            {
                statusText.Text = "Cancelled.";
                progress.Value = 0;
            }
            catch (Exception ex)
            {
                statusText.Text = "Failed.";
                resultText.Text = ex.Message;
                resultText.Visibility = Visibility.Visible;
                progress.Value = 0;
            }
            finally
            {
                // The timer is stopped first so no tick runs after cleanup. One final apply shows
                // the last recorded progress, and the field is then cleared so the next run starts
                // without stale values.
                progressApplier.Stop();
                ApplyDipVerifyProgress(statusText, progress);
                _dipVerifyProgress = null;
                running = false;
                runButton.Content = "Run";
                scopeCurrent.IsEnabled = scopeStake.IsEnabled = scopePercent.IsEnabled = scopeEverything.IsEnabled = true;
                // Scope buttons are re-enabled above, and ApplyRom then restores the spins and
                // tolerance state for the checked scope, resetting the spins value.
                ApplyRom();
            }
        };

        openButton.Click += async (s, e) =>
        {
            // Checked again because the file can vanish between the run and the click.
            if (!File.Exists(reportPath))
            {
                await ShowContentDialogAsync("DIP Verification", "Report file was not found.");
                return;
            }

            using var process = new System.Diagnostics.Process();
            // UseShellExecute opens the report with the application Windows associates with its
            // file type.
            process.StartInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = reportPath,
                UseShellExecute = true,
            };
            try
            {
                process.Start();
            }
            catch (Exception ex)
            {
                await ShowContentDialogAsync("DIP Verification", ex.Message);
            }
        };

        // Closing the dialog mid-run cancels the worker. The run handler's finally still runs when
        // the awaited task ends.
        dialog.Closing += (sender, e) =>
        {
            _dipVerifyCts?.Cancel();
        };

        await dialog.ShowAsync();
        // Reached only after the dialog has closed. The field is cleared so a later Cancel or
        // Closing call does not touch a disposed source.
        _dipVerifyCts?.Dispose();
        _dipVerifyCts = null;

        // Release the freeze; the cabinet resumes.
        _host.Paused = false;
    }

    /// <summary>
    /// ContentDialog needs a XamlRoot in a desktop WinUI app, so every box here is anchored to
    /// RootGrid.
    /// </summary>
    private async Task ShowContentDialogAsync(string title, string message)
    {
        var ok = new ContentDialog { Title = title, Content = message, CloseButtonText = "OK", XamlRoot = RootGrid.XamlRoot };
        await ok.ShowAsync();
    }

    /// <summary>
    /// Same OK box as above, but with a fixed title for image import errors.
    /// </summary>
    private async Task ShowImageImportFailedAsync(string message)
    {
        var ok = new ContentDialog { Title = "Image import failed", Content = message, CloseButtonText = "OK", XamlRoot = RootGrid.XamlRoot };
        await ok.ShowAsync();
    }

    /// <summary>Opens the Logging dialog: per-channel checkboxes, the log folder, and the
    /// retention window. Saving persists to settings and re-initialises the writer.</summary>
    private async Task OnLogging()
    {
        // This is the settings object itself. Controls are only seeded from it, and it changes
        // only if the user presses Save.
        LoggingSettings log = _settings.Logging;

        var george = new CheckBox { Content = "George autoplay trace (george.log)", IsChecked = log.George };
        var session = new CheckBox { Content = "Play session: serial + lamp I/O (play_log_<ROM>.csv)", IsChecked = log.PlaySession };
        var sound = new CheckBox { Content = "Sound-board commands (sound_commands.csv)", IsChecked = log.SoundCommands };
        var alarms = new CheckBox { Content = "\"PP\" alarm dumps (pp_alarms.jsonl)", IsChecked = log.PpAlarms };
        var glyph = new CheckBox { Content = "'P' glyph display-write tracer (pp_pwrite.jsonl)", IsChecked = log.PGlyph };
        var gameEnable = new CheckBox { Content = "issC287 game-enable tracer (game_enable.jsonl)", IsChecked = log.GameEnable };
        var channels = new StackPanel { Spacing = 2 };
        channels.Children.Add(new TextBlock { Text = "Channels", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        channels.Children.Add(george);
        channels.Children.Add(session);
        channels.Children.Add(sound);
        channels.Children.Add(alarms);
        channels.Children.Add(glyph);
        channels.Children.Add(gameEnable);

        // A blank box means the default folder, which the placeholder shows as LogManager's
        // current directory.
        var dirBox = new TextBox
        {
            Text = log.Directory ?? string.Empty,
            PlaceholderText = LogManager.LogDirectory,
            Header = "Log folder (blank = default)",
            FontFamily = new FontFamily("Consolas"),
        };
        var browseButton = new Button { Content = "Browse..." };
        var openFolderButton = new Button { Content = "Open folder" };
        var folderButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        folderButtons.Children.Add(browseButton);
        folderButtons.Children.Add(openFolderButton);
        browseButton.Click += async (s, ev) =>
        {
            // A desktop app must bind the picker to its window handle, and a filter entry must be
            // present before PickSingleFolderAsync is called. Cancelling the picker returns null
            // and leaves the box unchanged.
            var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
            picker.FileTypeFilter.Add("*");
            nint hwnd = WindowNative.GetWindowHandle(this);
            InitializeWithWindow.Initialize(picker, hwnd);
            var folder = await picker.PickSingleFolderAsync();
            if (folder is not null)
            {
                dirBox.Text = folder.Path;
            }
        };
        openFolderButton.Click += (s, ev) =>
        {
            // Open what is shown even if unsaved; fall back to the effective folder so the
            // button always works even with nothing sensible in the box.
            string shown = dirBox.Text.Trim();
            // A blank or nonexistent path falls back, so "   " or a deleted folder opens
            // LogManager.LogDirectory instead.
            string target = shown.Length > 0 && Directory.Exists(shown) ? shown : LogManager.LogDirectory;
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = System.IO.Path.GetFullPath(target),
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                // Discarded rather than awaited because this click handler is synchronous.
                _ = ShowContentDialogAsync("Open folder", ex.Message);
            }
        };

        // Days from 0 to 3650, where 0 keeps logs forever.
        var retentionBox = new NumberBox
        {
            Header = "Keep logs for (days; 0 = forever)",
            Value = log.RetentionDays,
            Minimum = 0,
            Maximum = 3650,
            SmallChange = 1,
            LargeChange = 7,
            Width = 240,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
        };

        var hint = new TextBlock
        {
            Text = "crash.log and the activity database are always kept and are not pruned here.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7,
            FontSize = 12,
        };

        var panel = new StackPanel { Spacing = 12, MinWidth = 520 };
        panel.Children.Add(new TextBlock
        {
            Text = "Choose which diagnostic logs the cabinet writes. Logs are dated "
                 + "and pruned after the retention window. Changes take effect the "
                 + "next time a machine is built (relaunch, or File > Open a layout).",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.85,
        });
        panel.Children.Add(channels);
        panel.Children.Add(dirBox);
        panel.Children.Add(folderButtons);
        panel.Children.Add(retentionBox);
        panel.Children.Add(hint);

        var dialog = new ContentDialog
        {
            Title = "Logging",
            Content = new ScrollViewer { Content = panel, MaxHeight = 560, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot,
        };
        // Cancel or any other dismissal returns here, so no field of log changes.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // IsChecked is a nullable bool; comparing with true maps an indeterminate (null) box to
        // false.
        log.George = george.IsChecked == true;
        log.PlaySession = session.IsChecked == true;
        log.SoundCommands = sound.IsChecked == true;
        log.PpAlarms = alarms.IsChecked == true;
        log.PGlyph = glyph.IsChecked == true;
        log.GameEnable = gameEnable.IsChecked == true;

        string dirText = dirBox.Text.Trim();
        // Whitespace-only input is trimmed to empty and stored as null, which selects the default
        // folder.
        log.Directory = dirText.Length == 0 ? null : dirText;
        // A cleared NumberBox reports NaN, so the previous retention is kept. Other values are
        // truncated, e.g. 7.9 days becomes 7.
        log.RetentionDays = double.IsNaN(retentionBox.Value) ? log.RetentionDays : (int)retentionBox.Value;
        log.UserConfigured = true;

        // Settings are persisted before LogManager is rebuilt from the same object, so the saved
        // file and the active writer agree.
        SaveSettings();
        // Rebuild the writer with the new flags/directory.
        LogManager.Initialise(log);
        StatusText.Text = "Logging settings saved (applies on next machine build).";
        UpdateLoggingMenuIndicator();
    }

    private async void OnMenuDevLogging(object sender, RoutedEventArgs e) => await OnLogging();

    private Task ShowErrorDialogAsync(string title, string message) => ShowMessageDialogAsync(title, message);

    private Task ShowInfoAsync(string title, string message) => ShowMessageDialogAsync(title, message);

    private Task ShowRestoreErrorAsync(string message) => ShowContentDialogAsync("Restore failed", message);

    /// <summary>Shows a dialog built elsewhere, anchored to the root grid when it has no XamlRoot yet.</summary>
    private async Task<ContentDialogResult> ShowDialogAsync(ContentDialog dialog)
    {
        dialog.XamlRoot ??= RootGrid.XamlRoot;
        return await dialog.ShowAsync();
    }

    /// <summary>The run history handed to the statistical DIP verifier; no history is kept between runs yet.</summary>
    private object? _history;

    /// <summary>Shows the progress the worker last recorded: "phase done/total" and the bar.</summary>
    private void ApplyDipVerifyProgress(TextBlock statusText, ProgressBar progress)
    {
        if (_dipVerifyProgress is not { } p) return;
        statusText.Text = p.Total > 0 ? $"{p.Phase} {p.Done}/{p.Total}" : p.Phase;
        progress.Value = p.Total > 0 ? 100.0 * Math.Clamp(p.Done, 0, p.Total) / p.Total : 0;
    }

    /// <summary>
    /// Called on the worker thread after each report. The 250 ms timer shows ordinary progress;
    /// only a finished phase is shown at once, so no phase end is missed.
    /// </summary>
    private void RequestDipVerifyUpdate(DispatcherQueue dq, TextBlock statusText, ProgressBar progress)
    {
        if (_dipVerifyProgress is { } p && p.Total > 0 && p.Done >= p.Total)
        {
            dq.TryEnqueue(() => ApplyDipVerifyProgress(statusText, progress));
        }
    }

    /// <summary>A report path as written by the verifier, made absolute against the host's root folder.</summary>
    private static string ReportFullPath(string reportFile, string? root) =>
        Path.IsPathRooted(reportFile) ? reportFile : Path.GetFullPath(Path.Combine(root ?? AppContext.BaseDirectory, reportFile));
}
