/*
 * Builds the edit-mode property panel for the selected layout element and runs a few window-level
 * services beside it. The editor builders make integer spinners, sliders, checkboxes,
 * payout-preview buttons and per-symbol reel-image rows, append each to PropertyHost, and commit
 * nothing while _suppressPropertyPanel is set. A reel-image change goes to the document and both
 * manifests, then every reel control is rebuilt. The menu opens or re-raises one players' floor
 * window. Each rendered frame can be fed to the stutter probe, which appends CSV lines to a log.
 * Eight resize handles are created once, placed around a single unlocked selection, and start a
 * resize drag when pressed.
 */
using Dorroren.Core;
using Dorroren.Core.Punters;
using Dorroren.WinUI.Controls;
using Dorroren.WinUI.Rendering;
using Dorroren.Layout;
using Microsoft.Data.Sqlite;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using Windows.System;
using Windows.UI;
using Windows.UI.ViewManagement.Core;
using WinRT.Interop;

namespace Dorroren.WinUI
{
    public sealed partial class MainWindow : Window
    {
        private const int OverlayHandleZIndex = 2000;
        private const double ProbeFrameEmaAlpha = 0.05;
        private const double ProbeFrameOverrunRatio = 1.5;
        private const double ProbeFrameOverrunFloorUs = 4_000;
        private const long ProbeResumeGapUs = 250_000;
        private const long ProbeMotionWindowUs = 500_000;
        private const long ProbeHeartbeatUs = 1_000_000;
        private const int ProbeMaxLines = 100_000;
        private long _probeLastFrameUs;
        private long _probeLastMotionUs;
        private long _probeLastPublishUs;
        private long _probeParkStartUs;
        private long _probeHeartbeatDueUs;
        private double _probeFrameEmaUs;
        private int _probeHeartbeatFrames;
        private int _probeHeartbeatMovingFrames;
        private int _probeLinesWritten;
        private bool _probeLogFailed;
        private StreamWriter? _probeLog;
        private PuntersWindow? _puntersWindow;

        /// <summary>
        /// Spinner whose arrows step by 1 and page keys by 8; the tooltip repeats the header.
        /// </summary>
        private void AddIntEditor(string header, int value, Action<int> commit)
        {
            var box = new NumberBox
            {
                Header = header,
                Value = value,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
                SmallChange = 1,
                LargeChange = 8,
            };
            box.ValueChanged += (_, args) =>
            {
                // An emptied NumberBox reports NaN, so returning here keeps commit from ever
                // receiving an undefined integer.
                if (_suppressPropertyPanel || double.IsNaN(args.NewValue))
                {
                    return;
                }
                // Math.Round rounds halves to even by default: a typed 2.5 commits 2 and 3.5
                // commits 4.
                commit((int)Math.Round(args.NewValue));
            };
            ToolTipService.SetToolTip(box, header);
            PropertyHost.Children.Add(box);
        }

        /// <summary>
        /// While the pointer is down only the value text follows the thumb, and a single commit is
        /// made when the drag ends. Keyboard or programmatic changes commit at once. The label and
        /// value share the top row, with the slider spanning both columns below.
        /// </summary>
        private void AddSliderEditor(string header, double value, double min, double max, double step, Action<double> commit)
        {
            var valueText = new TextBlock
            {
                Text = FormatSliderValue(value),
                MinWidth = 42,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
            };
            var slider = new Slider
            {
                Minimum = min,
                Maximum = max,
                StepFrequency = step,
                Value = value,
                IsThumbToolTipEnabled = false,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Captured by the lambdas below, so every slider built here keeps its own drag flag
            // and last committed value.
            bool dragging = false;
            double committed = value;

            // Snaps to the step grid anchored at min, then clamps. Example: min 0.5, step 0.25,
            // value 1.1 gives (0.6/0.25)=2.4, rounded to 2, so 0.5+0.5 = 1.0.
            void Commit(double newValue)
            {
                if (step > 0)
                {
                    newValue = Math.Round((newValue - min) / step) * step + min;
                }
                // Clamping comes after snapping because snapping can overshoot: max 1, min 0, step
                // 0.6 turns 1 into round(1.67)=2 and then 1.2, which is clamped back to 1.
                newValue = Math.Max(min, Math.Min(max, newValue));
                // Exact equality stops a repeat commit when a drag ends with both capture loss and
                // release, or when the thumb returns to where it started.
                if (_suppressPropertyPanel || newValue == committed)
                {
                    return;
                }
                committed = newValue;
                commit(newValue);
            }

            // Registered with handledEventsToo set, so the flag is raised even if the slider has
            // already marked the press handled.
            slider.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, _) => dragging = true), true);
            // Ends a drag that finishes without a release reaching the slider and commits the
            // current value. A following release commits nothing new.
            slider.PointerCaptureLost += (_, _) =>
            {
                dragging = false;
                Commit(slider.Value);
            };
            slider.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler((_, _) =>
            {
                dragging = false;
                Commit(slider.Value);
            }), true);
            // The text always tracks the value. Commits from here happen only outside a drag.
            slider.ValueChanged += (_, args) =>
            {
                valueText.Text = FormatSliderValue(args.NewValue);
                if (!dragging)
                {
                    Commit(args.NewValue);
                }
            };

            var label = new TextBlock
            {
                Text = header,
                Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
            };
            var grid = new Grid { ColumnSpacing = 6 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumn(label, 0);
            Grid.SetColumn(valueText, 1);
            Grid.SetRow(slider, 1);
            Grid.SetColumnSpan(slider, 2);
            grid.Children.Add(label);
            grid.Children.Add(valueText);
            grid.Children.Add(slider);
            ToolTipService.SetToolTip(grid, header);
            PropertyHost.Children.Add(grid);
        }

        /// <summary>
        /// Shows up to two decimals without trailing zeros, using the current culture: 3 gives "3",
        /// 0.5 gives "0.5", 1.256 gives "1.26".
        /// </summary>
        private static string FormatSliderValue(double value)
        {
            return value.ToString("0.##");
        }

        /// <summary>
        /// Checked and Unchecked each commit their fixed value. A two-state CheckBox raises nothing
        /// else here.
        /// </summary>
        private void AddCheckEditor(string header, bool value, Action<bool> commit)
        {
            var check = new CheckBox { Content = header, IsChecked = value };
            check.Checked += (_, _) =>
            {
                if (!_suppressPropertyPanel)
                {
                    commit(true);
                }
            };
            check.Unchecked += (_, _) =>
            {
                if (!_suppressPropertyPanel)
                {
                    commit(false);
                }
            };
            ToolTipService.SetToolTip(check, header);
            PropertyHost.Children.Add(check);
        }

        /// <summary>
        /// Both buttons act on the given element only. Preview always drops exactly 10 coins.
        /// </summary>
        private void AddPayoutPreviewButton(EditorElement vm)
        {
            var preview = new Button { Content = "Preview (drop 10 coins)" };
            preview.Click += (_, _) => PreviewPayout(vm, 10);
            ToolTipService.SetToolTip(preview, "Drop 10 coins into this tray to preview the animation");
            var clear = new Button { Content = "Clear" };
            clear.Click += (_, _) => ClearPayoutPreview(vm);
            ToolTipService.SetToolTip(clear, "Remove the previewed coins from this tray");
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(0, 6, 0, 0),
            };
            row.Children.Add(preview);
            row.Children.Add(clear);
            PropertyHost.Children.Add(row);
        }

        private void ApplyScratchSessionMarker()
        {
            // Only ever shows the badge; nothing here hides it again.
            if (_host.IsScratchSession)
            {
                ScratchBadge.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Keeps at most one floor window. If raising the existing one throws, the stale reference
        /// is dropped and a new window is built.
        /// </summary>
        private void OnMenuViewPunters(object sender, RoutedEventArgs e)
        {
            if (_puntersWindow != null)
            {
                try
                {
                    DorrorenWindowChrome.ActivateAndRaise(_puntersWindow);
                    return;
                }
                catch
                {
                    _puntersWindow = null;
                }
            }

            // The window receives the floor data and OnPuntersPlayThis as the callback for
            // starting a chosen game.
            var (bundles, floor) = PuntersWindow.BuildFloor();
            _puntersWindow = new PuntersWindow(bundles, floor, OnPuntersPlayThis);
            DorrorenWindowChrome.ActivateAndRaise(_puntersWindow);
            // Clearing the field on close lets the next menu use build a fresh window instead of
            // raising a closed one.
            _puntersWindow.Closed += (_, _) => _puntersWindow = null;
        }

        /// <summary>
        /// When the chosen battery file is the one the current host uses, the host is told not to
        /// save its battery on dispose, and then the app relaunches on the chosen bundle.
        /// </summary>
        private void OnPuntersPlayThis(string bundlePath, string batteryPath)
        {
            if (SamePath(_host.BatteryPath, batteryPath))
            {
                _host.SuppressBatterySaveOnDispose();
            }
            RelaunchWith(bundlePath);
        }

        /// <summary>
        /// Compares full paths without regard to case, so "C:\x\..\a.bat" matches "c:\A.BAT". If
        /// GetFullPath throws, for example on null or invalid characters, the raw strings are
        /// compared the same way.
        /// </summary>
        private static bool SamePath(string a, string b)
        {
            try
            {
                return string.Equals(System.IO.Path.GetFullPath(a), System.IO.Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// A section header, then one row for every symbol the host defines, in the order
        /// DefinedSymbols yields them.
        /// </summary>
        private void AddReelThemeEditor()
        {
            PropertyHost.Children.Add(new TextBlock
            {
                Text = "Reel theme (per-symbol images)",
                Style = (Style)Application.Current.Resources["PanelHeaderStyle"],
                Margin = new Thickness(0, 8, 0, 0),
            });
            foreach (ReelSymbol symbol in _host.Symbols.DefinedSymbols)
            {
                AddReelThemeRow(symbol);
            }
        }

        /// <summary>
        /// Row layout: thumbnail, Set button, assigned file name, Clear button, all labelled with
        /// the symbol's glyph. The enum value is used as the pay code key.
        /// </summary>
        private void AddReelThemeRow(ReelSymbol symbol)
        {
            int payCode = (int)symbol;
            var thumb = new Image
            {
                Width = 28,
                Height = 28,
                Stretch = Stretch.Uniform,
                Source = _document.ReelImage(payCode),
            };
            var frame = new Border
            {
                Width = 30,
                Height = 30,
                BorderThickness = new Thickness(1),
                BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
                Child = thumb,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var nameLabel = new TextBlock
            {
                Text = AssignedFileName(payCode),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontSize = 11,
                Opacity = 0.7,
            };
            var setButton = new Button
            {
                Content = "Set...",
                Padding = new Thickness(8, 4, 8, 4),
                MinWidth = 0,
            };
            setButton.Click += (_, _) =>
            {
                // The image browser receives a throwaway TextBlock that is never added to the
                // panel. A null path leaves the theme and the row unchanged.
                BrowseForImageAsync(new TextBlock(), path =>
                {
                    if (path == null)
                    {
                        return;
                    }
                    // The thumbnail and name are re-read from the document afterwards, so they
                    // show what was stored even when CommitReelTheme returned early.
                    CommitReelTheme(payCode, path);
                    thumb.Source = _document.ReelImage(payCode);
                    nameLabel.Text = AssignedFileName(payCode);
                });
            };
            var clearButton = new Button
            {
                Content = "Clear",
                Padding = new Thickness(8, 4, 8, 4),
                MinWidth = 0,
            };
            clearButton.Click += (_, _) =>
            {
                // Checked here because the UI is blanked directly below; without it, the row would
                // read "(none)" while CommitReelTheme skipped the change.
                if (_suppressPropertyPanel)
                {
                    return;
                }
                CommitReelTheme(payCode, null);
                thumb.Source = null;
                nameLabel.Text = "(none)";
            };
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
            };
            row.Children.Add(frame);
            row.Children.Add(setButton);
            row.Children.Add(nameLabel);
            row.Children.Add(clearButton);
            AddRow(SymbolLabel(symbol), row);
        }

        private string SymbolLabel(ReelSymbol symbol)
        {
            return _host.Symbols.Glyph(symbol);
        }

        /// <summary>
        /// Only the file name is shown, or "(none)" when the document has no path for this code.
        /// </summary>
        private string AssignedFileName(int payCode)
        {
            string path = _document.ReelThemePath(payCode);
            if (path == null)
            {
                return "(none)";
            }
            return System.IO.Path.GetFileName(path);
        }

        /// <summary>
        /// Writes the image to the document, then builds one new map from the baseline theme and
        /// puts it on both the baseline and working manifests. The change therefore lands in the
        /// baseline too, and any theme entries that differ only in the working manifest are
        /// replaced. Afterwards the document is marked dirty and the reels are redrawn.
        /// </summary>
        private void CommitReelTheme(int payCode, string assetPath)
        {
            if (_suppressPropertyPanel)
            {
                return;
            }
            _document.SetReelTheme(payCode, assetPath);
            // A fresh copy, so the dictionary held by the existing manifest records is never
            // mutated.
            var theme = new Dictionary<int, string>(_baselineManifest.ReelTheme);
            if (assetPath == null)
            {
                theme.Remove(payCode);
            }
            else
            {
                theme[payCode] = assetPath;
            }
            _baselineManifest = _baselineManifest with { ReelTheme = theme };
            _workingManifest = _workingManifest with { ReelTheme = theme };
            MarkDirty();
            RefreshReels();
        }

        /// <summary>
        /// Every reel element's control is rebuilt so the new symbol images appear. Other elements
        /// are left untouched.
        /// </summary>
        private void RefreshReels()
        {
            foreach (EditorElement element in _editorElements)
            {
                if (element.Source is ReelElement)
                {
                    RebuildElementControl(element);
                }
            }
        }

        /// <summary>
        /// Called once per rendered frame with wall time in microseconds. It keeps the last publish
        /// and motion times and a moving average of frame length. It logs overlong frames, how long
        /// a park lasted, queued GC pauses, and a heartbeat with frame counts.
        /// </summary>
        private void ProbeFrame(long wallUs, bool newPublish, bool parked, double clockErrorUs)
        {
            if (newPublish)
            {
                _probeLastPublishUs = wallUs;
            }

            bool moving = false;
            // A reel counts as moving when it shifts more than 0.05 since the previous frame.
            // _probeLastPositions must be at least as long as _renderPositions.
            for (int i = 0; i < _renderPositions.Length; i++)
            {
                if (Math.Abs(_renderPositions[i] - _probeLastPositions[i]) > 0.05)
                {
                    moving = true;
                }
                _probeLastPositions[i] = _renderPositions[i];
            }
            if (moving)
            {
                _probeLastMotionUs = wallUs;
            }

            // The first frame only seeds the timestamp, because there is no interval to measure
            // yet.
            if (_probeLastFrameUs == 0)
            {
                _probeLastFrameUs = wallUs;
                return;
            }

            long frameUs = wallUs - _probeLastFrameUs;
            _probeLastFrameUs = wallUs;
            // A gap this long is treated as a resume: the average is reset so the pause is neither
            // logged nor averaged in, and the next frame reseeds it.
            if (frameUs >= ProbeResumeGapUs)
            {
                _probeFrameEmaUs = 0;
            }
            else if (_probeFrameEmaUs <= 0)
            {
                _probeFrameEmaUs = frameUs;
            }
            else
            {
                // The limit is the larger of a ratio and an absolute margin. With an average of
                // 16,667 µs, a ratio of 1.5 and a floor of 4,000 µs, it is max(25,000, 20,667) =
                // 25,000 µs.
                double limit = Math.Max(_probeFrameEmaUs * ProbeFrameOverrunRatio, _probeFrameEmaUs + ProbeFrameOverrunFloorUs);
                if (frameUs > limit)
                {
                    ProbeLog("frame", wallUs, frameUs, clockErrorUs);
                }
                else
                {
                    // Overrun frames stay out of the average, so a burst of spikes does not raise
                    // the baseline they are judged against.
                    _probeFrameEmaUs += ProbeFrameEmaAlpha * (frameUs - _probeFrameEmaUs);
                }
            }

            // Park timing starts only if motion was seen within the motion window and no park is
            // already being timed. Leaving the parked state logs the elapsed time and clears the
            // start.
            if (parked && wallUs - _probeLastMotionUs < ProbeMotionWindowUs && _probeParkStartUs == 0)
            {
                _probeParkStartUs = wallUs;
            }
            else if (!parked && _probeParkStartUs != 0)
            {
                ProbeLog("park", wallUs, wallUs - _probeParkStartUs, clockErrorUs);
                _probeParkStartUs = 0;
            }

            // Drains every GC observation queued since the last frame and converts each pause from
            // ms to µs so it matches the log's units.
            while (_gcProbe.TryDequeue(out GcEventProbe.GcObservation gc))
            {
                ProbeLog($"gc-gen{gc.Generation}-{gc.Reason}-{gc.Type}", wallUs, (long)(gc.PauseMs * 1000), clockErrorUs);
            }

            _probeHeartbeatFrames++;
            if (moving)
            {
                _probeHeartbeatMovingFrames++;
            }
            // The first counted frame only schedules the first beat; the frame counters keep
            // running.
            if (_probeHeartbeatDueUs == 0)
            {
                _probeHeartbeatDueUs = wallUs + ProbeHeartbeatUs;
                return;
            }
            // Each beat logs the frames and moving frames counted since the previous beat, with a
            // value of 0, then resets both counts.
            if (wallUs >= _probeHeartbeatDueUs)
            {
                ProbeLog($"beat-{_probeHeartbeatFrames}f-{_probeHeartbeatMovingFrames}moving", wallUs, 0, clockErrorUs);
                _probeHeartbeatDueUs = wallUs + ProbeHeartbeatUs;
                _probeHeartbeatFrames = 0;
                _probeHeartbeatMovingFrames = 0;
            }
        }

        private void ProbeLog(string kind, long wallUs, long valueUs, double clockErrorUs)
        {
            // Logging stops for good after the first failure or once ProbeMaxLines lines are
            // written. The writer is opened lazily on the first line.
            if (_probeLogFailed || _probeLinesWritten >= ProbeMaxLines)
            {
                return;
            }
            try
            {
                _probeLog ??= CreateProbeLog();
                // Invariant culture keeps decimal points from clashing with the comma separators.
                // Microsecond values are divided by 1000 and written as milliseconds with two
                // decimals, in the header's column order.
                _probeLog.WriteLine(string.Create(CultureInfo.InvariantCulture,
                    $"{DateTime.Now:HH:mm:ss.fff},{kind},{valueUs / 1000d:F2},{_probeFrameEmaUs / 1000d:F2},{(wallUs - _probeLastPublishUs) / 1000d:F2},{clockErrorUs / 1000d:F2},{GC.CollectionCount(0)},{GC.CollectionCount(1)},{GC.CollectionCount(2)}"));
                _probeLinesWritten++;
            }
            catch
            {
                // Any exception, whether opening or writing, disables the probe log for the rest
                // of this window's life.
                _probeLogFailed = true;
            }
        }

        private StreamWriter CreateProbeLog()
        {
            // Opened in append mode with AutoFlush, so each line reaches the file at once and
            // earlier sessions are kept. A header line marks each new session.
            var writer = new StreamWriter(System.IO.Path.Combine(DorrorenStorage.DataDirectory, "render-stutter.log"), true) { AutoFlush = true };
            writer.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"# session {DateTime.Now:yyyy-MM-dd HH:mm:ss} columns: time,kind,ms,frame_ema_ms,since_publish_ms,clock_err_ms,gc0,gc1,gc2"));
            return writer;
        }

        private void CloseProbeLog()
        {
            try
            {
                // Dispose errors are swallowed. With the field nulled, a later ProbeLog call would
                // open a new writer.
                _probeLog?.Dispose();
            }
            catch
            {
            }
            _probeLog = null;
            try
            {
                _gcProbe.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates one hidden 9×9 handle for every Handle value. Each handle gets its resize cursor
        /// and the shared pointer handlers, sits above the overlay content, and is stored by its
        /// Handle value in _handles. The two brushes are shared by all handles.
        /// </summary>
        private void CreateHandles()
        {
            var fill = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 240, 180, 41));
            var stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 21, 17, 11));
            foreach (Handle handle in Enum.GetValues<Handle>().Distinct())
            {
                var control = new Dorroren.WinUI.Controls.CursorHandle
                {
                    Width = 9,
                    Height = 9,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    VerticalContentAlignment = VerticalAlignment.Stretch,
                    Visibility = Visibility.Collapsed,
                    Tag = handle,
                    Content = new Microsoft.UI.Xaml.Shapes.Rectangle
                    {
                        Fill = fill,
                        Stroke = stroke,
                        StrokeThickness = 1,
                    },
                };
                control.SetCursor(CursorForHandle(handle));
                control.PointerPressed += OnHandlePressed;
                control.PointerMoved += OnHandleMoved;
                control.PointerReleased += OnHandleReleased;
                // Capture loss goes to the release handler too, so a resize always ends even
                // without a pointer release.
                control.PointerCaptureLost += OnHandleReleased;
                Canvas.SetZIndex(control, OverlayHandleZIndex);
                EditOverlay.Children.Add(control);
                _handles[handle] = control;
            }
        }

        private static InputSystemCursorShape CursorForHandle(Handle handle)
        {
            // Diagonal corners pair up and N and S share a cursor. E, W and any other value get
            // the west-east cursor.
            switch (handle)
            {
                case Handle.NW:
                case Handle.SE:
                    return InputSystemCursorShape.SizeNorthwestSoutheast;
                case Handle.NE:
                case Handle.SW:
                    return InputSystemCursorShape.SizeNortheastSouthwest;
                case Handle.N:
                case Handle.S:
                    return InputSystemCursorShape.SizeNorthSouth;
                default:
                    return InputSystemCursorShape.SizeWestEast;
            }
        }

        /// <summary>
        /// Handles are shown only when exactly one unlocked element is selected. They are centred
        /// on its corners and edge midpoints and scaled by EditorChromeScale. Example: element
        /// (100,50) sized 200×80 at scale 2 gives size 18, so the SE centre (300,130) is placed at
        /// left 291, top 121.
        /// </summary>
        private void UpdateHandles()
        {
            EditorElement single = _selected.Count == 1 ? _selected[0] : null;
            if (single == null || single.IsLocked)
            {
                foreach (var hidden in _handles.Values)
                {
                    hidden.Visibility = Visibility.Collapsed;
                }
                return;
            }

            double size = 9 * EditorChromeScale;

            void Place(Handle handle, double cx, double cy)
            {
                var control = _handles[handle];
                control.Width = size;
                control.Height = size;
                if (control.Content is Microsoft.UI.Xaml.Shapes.Rectangle rect)
                {
                    rect.StrokeThickness = EditorChromeScale;
                }
                Canvas.SetLeft(control, cx - size / 2);
                Canvas.SetTop(control, cy - size / 2);
                control.Visibility = Visibility.Visible;
            }

            double x = single.X;
            double y = single.Y;
            double w = single.Width;
            double h = single.Height;
            Place(Handle.NW, x, y);
            Place(Handle.N, x + w / 2, y);
            Place(Handle.NE, x + w, y);
            Place(Handle.E, x + w, y + h / 2);
            Place(Handle.SE, x + w, y + h);
            Place(Handle.S, x + w / 2, y + h);
            Place(Handle.SW, x, y + h);
            Place(Handle.W, x, y + h / 2);
        }

        /// <summary>
        /// Starts a resize only in edit mode, from a tagged handle, with exactly one selected
        /// element. It records the pointer in overlay coordinates, the starting rectangle and a
        /// Capture snapshot, then captures the pointer so moves keep arriving after the pointer
        /// leaves the small handle. Marking the event handled stops it from bubbling further.
        /// </summary>
        private void OnHandlePressed(object sender, PointerRoutedEventArgs e)
        {
            if (!_editMode
                || sender is not Dorroren.WinUI.Controls.CursorHandle control
                || control.Tag is not Handle handle)
            {
                return;
            }
            if (_selected.Count != 1)
            {
                return;
            }

            EditorElement element = _selected[0];
            _resizing = true;
            _resizeHandle = handle;
            _resizeStartPointer = e.GetCurrentPoint(EditOverlay).Position;
            _resizeStartRect = new Windows.Foundation.Rect(element.X, element.Y, element.Width, element.Height);
            _resizeBefore = Capture(element);
            control.CapturePointer(e.Pointer);
            e.Handled = true;
        }

        /// <summary>The payout chute drawn for an element, wherever it sits inside the element's control.</summary>
        private PayoutChuteView? PayoutChuteFor(EditorElement vm)
        {
            if (!_controlById.TryGetValue(vm.Id, out FrameworkElement? control)) return null;
            while (control is not PayoutChuteView and not null)
            {
                control = control switch
                {
                    Border border => border.Child as FrameworkElement,
                    ContentControl content => content.Content as FrameworkElement,
                    Viewbox box => box.Child as FrameworkElement,
                    Panel panel => panel.Children.OfType<FrameworkElement>().FirstOrDefault(),
                    _ => null,
                };
            }
            return control as PayoutChuteView;
        }

        /// <summary>Drops coins into the chute without a machine: one preview batch per ten coins.</summary>
        private void PreviewPayout(EditorElement vm, int coins)
        {
            if (PayoutChuteFor(vm) is not { } chute) return;
            for (int batch = 0; batch < Math.Max(1, coins / 10); batch++) chute.Preview();
        }

        private void ClearPayoutPreview(EditorElement vm) => PayoutChuteFor(vm)?.Clear();
    }
}
