/*
 * Nested helper classes for MainWindow that hold the controls and values shared by event handlers
 * and the callbacks they register. They cover a "Copy all" button, the DIP switch verification
 * dialog and its background job, name and size edits with undo, skin cloning with asset copying,
 * keyboard shortcut capture, lamp pickers, the log folder box, the ROM profiler dialog, size
 * presets and button properties. The verify path goes from OnRunClick, which pauses the host and
 * fills a DipVerifyJob, to Task.Run on a pool thread, with progress posted back through a
 * DispatcherQueue, then to report writing, and finally back to the UI, which is restored in a
 * finally block. Cancellation goes through the owner's _dipVerifyCts, which is shared by the
 * Run/Cancel button and the dialog's Closing handler. Property edits hand CommitIf a function that
 * returns a changed copy of the element's record, made with a `with` expression.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Dorroren.Core;
using Dorroren.Core.Profiler;
using Dorroren.Core.Soak;
using Dorroren.Layout;
using Dorroren.WinUI.Embedder;
using Dorroren.WinUI.Interop;
using LayoutDocument = Dorroren.WinUI.Rendering.LayoutDocument;
using Dorroren.WinUI.Validation;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using WinRT;

namespace Dorroren.WinUI
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the text to copy and the button that copies it, so the click handler can change
        /// that same button's label.
        /// </summary>
        private sealed class CopyAllState
        {
            public string text;

            public Button copyButton;

            /// <summary>
            /// Puts the text on the clipboard as plain text, then shows "Copied" for 1200 ms before
            /// restoring the label. The await resumes on the UI thread's context, so the later
            /// button updates run on the thread that owns the button.
            /// </summary>
            internal async void OnCopyClick(object a, RoutedEventArgs b)
            {
                var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
                package.SetText(text);
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
                copyButton.Content = "Copied";
                // Disabling the button during the pause stops repeated clicks from stacking
                // overlapping delays and label resets.
                copyButton.IsEnabled = false;
                await System.Threading.Tasks.Task.Delay(1200);
                copyButton.Content = "Copy all";
                copyButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Controls and run state for the DIP verify dialog; owner gives access to the host and to
        /// the shared cancellation source.
        /// </summary>
        private sealed class DipVerifyDialogState
        {
            public RadioButton scopeCurrent;

            public RadioButton scopeStake;

            public RadioButton scopePercent;

            public RadioButton scopeEverything;

            public NumberBox spinsBox;

            public NumberBox tolBox;

            /// <summary>
            /// True from the start of a run until its finally block; while set, the Run button acts
            /// as Cancel and closing the dialog cancels the job.
            /// </summary>
            public bool running;

            public MainWindow owner;

            public Button runButton;

            public TextBlock statusText;

            public Button openButton;

            public TextBlock resultText;

            public ProgressBar progress;

            public DispatcherQueue dq;

            /// <summary>
            /// Path returned by the report writer; Open is enabled only when it is non-empty.
            /// </summary>
            public string reportPath;

            /// <summary>
            /// Built by the first DipVerifyJob.Run and reused by later runs from the same dialog.
            /// </summary>
            public Action<DipVerifyProgress> progressHandler;

            /// <summary>
            /// Locks the scope choices and numeric boxes for the whole run, so settings can't
            /// change while a job uses them; the Run and Open buttons are handled separately.
            /// </summary>
            internal void SetInputsEnabled(bool enabled)
            {
                scopeCurrent.IsEnabled = enabled;
                scopeStake.IsEnabled = enabled;
                scopePercent.IsEnabled = enabled;
                scopeEverything.IsEnabled = enabled;
                spinsBox.IsEnabled = enabled;
                tolBox.IsEnabled = enabled;
            }

            /// <summary>
            /// The spins box is shown for the Current, Percent and Everything scopes and hidden
            /// only for Stake. OnRunClick still reads and clamps its value whatever the scope.
            /// </summary>
            internal void UpdateSpinsVisibility()
            {
                bool showSpins = (scopeCurrent.IsChecked ?? false) || (scopePercent.IsChecked ?? false) || (scopeEverything.IsChecked ?? false);
                spinsBox.Visibility = (showSpins ? Visibility.Visible : Visibility.Collapsed);
            }

            /// <summary>
            /// Each scope button has its own Checked handler; all four only refresh the spins box
            /// visibility.
            /// </summary>
            internal void OnScopeCurrentChecked(object a, RoutedEventArgs b)
            {
                UpdateSpinsVisibility();
            }

            internal void OnScopeStakeChecked(object a, RoutedEventArgs b)
            {
                UpdateSpinsVisibility();
            }

            internal void OnScopePercentChecked(object a, RoutedEventArgs b)
            {
                UpdateSpinsVisibility();
            }

            internal void OnScopeEverythingChecked(object a, RoutedEventArgs b)
            {
                UpdateSpinsVisibility();
            }

            /// <summary>
            /// One handler serves both Run and Cancel, depending on running. A new job object is
            /// made on every click, but it is used only when a run starts.
            /// </summary>
            internal async void OnRunClick(object a, RoutedEventArgs b)
            {
                DipVerifyJob job = new DipVerifyJob();
                job.dialog = this;
                // A second click while running only requests cancellation; the first invocation's
                // finally block restores the UI once the runner stops.
                if (running)
                {
                    owner._dipVerifyCts?.Cancel();
                    // The button stays disabled until that finally block enables it again, so
                    // "Stopping..." can't be clicked.
                    runButton.IsEnabled = false;
                    statusText.Text = "Stopping...";
                    return;
                }

                running = true;
                runButton.Content = "Cancel";
                openButton.IsEnabled = false;
                reportPath = null;
                SetInputsEnabled(enabled: false);
                resultText.Visibility = Visibility.Collapsed;
                progress.IsIndeterminate = true;
                // Spins are clamped to 100 to 10,000,000, e.g. 50 gives 100 and 25,000,000 gives
                // 10,000,000.
                int spins = (int)(double.IsNaN(spinsBox.Value) ? 100.0 : Math.Clamp(spinsBox.Value, 100.0, 1E+07));
                // An empty NumberBox reports NaN, which gives the default 2.0; any other tolerance
                // is at least 0.5, e.g. 0.2 gives 0.5 and 3 stays 3.
                double tolerance = (double.IsNaN(tolBox.Value) ? 2.0 : Math.Max(0.5, tolBox.Value));
                SoakConfig soak = new SoakConfig
                {
                    TargetSpins = spins,
                    RtpTolerancePercent = tolerance,
                    Seed = null
                };
                // Current limits the run to the packed byte of the host's present DIP switches;
                // Stake turns off the percent phase; Percent turns off the stake phase. The last
                // branch, also taken when no scope is checked, keeps the config defaults.
                if (scopeCurrent.IsChecked ?? false)
                {
                    job.config = new DipVerifyConfig
                    {
                        Soak = soak,
                        OnlyDipByte = owner._host.SnapshotDipSwitches().PackedValue
                    };
                }
                else if (scopeStake.IsChecked ?? false)
                {
                    job.config = new DipVerifyConfig
                    {
                        Soak = soak,
                        RunPercentPhase = false
                    };
                }
                else if (scopePercent.IsChecked ?? false)
                {
                    job.config = new DipVerifyConfig
                    {
                        Soak = soak,
                        RunStakePhase = false
                    };
                }
                else
                {
                    job.config = new DipVerifyConfig
                    {
                        Soak = soak
                    };
                }

                // All job inputs are read from the host here on the UI thread, so the background
                // Run reads only the job's fields.
                job.rom = owner._host.RomImage.ToArray();
                job.sha = owner._host.RomSha;
                job.profile = owner._host.Profile;
                job.romFile = owner._host.RomName;
                // Leaves two processors free, with at least one thread, e.g. 8 processors give 6
                // and 2 give max(1, 0) = 1.
                job.threads = Math.Max(1, Environment.ProcessorCount - 2);
                // Emulation is paused for the run and resumed in the finally block, whether the
                // run completes, is cancelled or throws.
                owner._host.Paused = true;
                // The previous source is disposed before being replaced; the new token is the one
                // the Cancel click and dialog closing will trigger.
                owner._dipVerifyCts?.Dispose();
                owner._dipVerifyCts = new CancellationTokenSource();
                job.ct = owner._dipVerifyCts.Token;
                DipVerifyRomResult result = null;
                try
                {
                    try
                    {
                        // Task.Run gets CancellationToken.None, so the task always starts;
                        // cancellation reaches the runner only through job.ct and comes back as
                        // OperationCanceledException.
                        result = await Task.Run<DipVerifyRomResult>(job.Run, CancellationToken.None);
                        // Reports go in a dipverify-results folder under the data directory. The
                        // stamp uses local time in yyyyMMdd-HHmmss form with the invariant
                        // culture, so its digits don't depend on the user's locale.
                        string path = System.IO.Path.Combine(DorrorenStorage.DataDirectory, "dipverify-results");
                        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", global::System.Globalization.CultureInfo.InvariantCulture);
                        // An IOException while writing is swallowed, so the summary below is still
                        // shown for a completed run.
                        try
                        {
                            // Only the first item of the returned tuple is kept, as the report
                            // path.
                            var (text, _, _) = DipVerifyReport.Write(new DipVerifyReportData
                            {
                                Roms = new DipVerifyRomResult[1] { result },
                                TargetSpins = spins,
                                RtpTolerancePercent = tolerance,
                                Seed = null,
                                Threads = job.threads,
                                SkippedRoms = Array.Empty<string>()
                            }, path, stamp);
                            reportPath = text;
                        }
                        catch (IOException)
                        {
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // After cancellation result stays null, so no summary is shown.
                        statusText.Text = "Cancelled.";
                    }
                }
                finally
                {
                    owner._host.Paused = false;
                    running = false;
                    runButton.Content = "Run";
                    runButton.IsEnabled = true;
                    SetInputsEnabled(enabled: true);
                    progress.IsIndeterminate = false;
                }

                // A summary is shown only when the runner returned a result.
                if (result != null)
                {
                    resultText.Text = BuildDipVerifySummary(result, reportPath);
                    resultText.Visibility = Visibility.Visible;
                    openButton.IsEnabled = !string.IsNullOrEmpty(reportPath);
                }
            }

            internal void OnOpenReportClick(object a, RoutedEventArgs b)
            {
                if (!string.IsNullOrEmpty(reportPath))
                {
                    owner.RevealInExplorer(reportPath);
                }
            }

            /// <summary>
            /// Closing is not blocked; a running job is only told to cancel, and its finally block
            /// then restores the host and state.
            /// </summary>
            internal void OnDialogClosing(ContentDialog a, ContentDialogClosingEventArgs b)
            {
                if (running)
                {
                    owner._dipVerifyCts?.Cancel();
                }
            }
        }

        /// <summary>
        /// The inputs of one verify run, filled on the UI thread; Run executes on a pool thread.
        /// </summary>
        private sealed class DipVerifyJob
        {
            public byte[] rom;

            public RomProfile profile;

            public string sha;

            public string romFile;

            public DipVerifyConfig config;

            public int threads;

            public CancellationToken ct;

            public DipVerifyDialogState dialog;

            /// <summary>
            /// Passes the job's fields to VerifyRom along with a progress callback. The callback is
            /// created once and cached on the dialog. Because the runner reports from worker
            /// threads, each report is posted to the dialog's DispatcherQueue before it touches
            /// statusText. The bool from TryEnqueue is ignored, so a report that can't be queued is
            /// dropped.
            /// </summary>
            internal DipVerifyRomResult Run()
            {
                Action<DipVerifyProgress> onProgress = dialog.progressHandler ?? (dialog.progressHandler = delegate (DipVerifyProgress p)
                {
                    dialog.dq.TryEnqueue(delegate
                    {
                        // Shows, for example, "<phase> 3/12: <detail>", built from the runner's
                        // progress fields.
                        dialog.statusText.Text = $"{p.Phase} {p.Completed}/{p.Total}: {p.Detail}";
                    });
                });
                return DipVerifyRunner.VerifyRom(rom, profile, sha, romFile, config, threads, onProgress, ct);
            }
        }

        /// <summary>
        /// Links the Name box to one element and records a single undo entry for each focus
        /// session, however many keystrokes it had.
        /// </summary>
        private sealed class NameEditState
        {
            public MainWindow owner;

            public string nameOnFocus;

            public EditorElement vm;

            /// <summary>
            /// The text at focus time is the "before" value for undo.
            /// </summary>
            internal void OnNameGotFocus(object a, RoutedEventArgs b)
            {
                nameOnFocus = owner._nameBox.Text;
            }

            /// <summary>
            /// Each keystroke writes the name at once for live feedback, unless the owner is
            /// filling the panel in code (_suppressPropertyPanel). Without that check, loading a
            /// different element would write its name into this one.
            /// </summary>
            internal void OnNameTextChanged(object a, TextChangedEventArgs b)
            {
                if (!owner._suppressPropertyPanel)
                {
                    vm.Name = owner._nameBox.Text;
                }
            }

            /// <summary>
            /// If the text changed since focus, the element's current geometry is captured and its
            /// Name is set back to the focus-time text to form the "before" state, which is pushed
            /// as one change. For example, typing "Reel" into "Reel 1" pushes one entry that
            /// restores "Reel". Resetting the baseline means a second LostFocus with no new edit
            /// pushes nothing.
            /// </summary>
            internal void OnNameLostFocus(object a, RoutedEventArgs b)
            {
                if (owner._suppressPropertyPanel)
                {
                    return;
                }

                string name = owner._nameBox.Text;
                if (!(name == nameOnFocus))
                {
                    MainWindow.Geom before = MainWindow.Capture(vm);
                    before = before with { Name = nameOnFocus };
                    owner.PushGeometryChange(new (EditorElement, MainWindow.Geom)[1] { (vm, before) });
                    nameOnFocus = name;
                }
            }

            internal void SetX(double v)
            {
                vm.X = v;
            }

            internal void SetY(double v)
            {
                vm.Y = v;
            }

            /// <summary>
            /// Width and height are kept at least 1, e.g. 0 or -5 become 1.
            /// </summary>
            internal void SetWidth(double v)
            {
                vm.Width = Math.Max(1.0, v);
            }

            internal void SetHeight(double v)
            {
                vm.Height = Math.Max(1.0, v);
            }
        }

        /// <summary>
        /// Finds a skin by id and reads asset bytes from a bundle.
        /// </summary>
        private sealed class SkinBundleLookup
        {
            public string id;

            public LayoutBundle bundle;

            /// <summary>
            /// String == compares ordinally, so ids must match exactly, including case.
            /// </summary>
            internal bool MatchesId(LayoutSkin s)
            {
                return s.Id == id;
            }

            /// <summary>
            /// Returns null for a null or empty path without a dictionary lookup, and null for a
            /// path the bundle doesn't hold.
            /// </summary>
            internal byte[] GetAsset(string path)
            {
                if (path != null && path.Length > 0 && bundle.Assets.TryGetValue(path, out var value))
                {
                    return value;
                }
                return null;
            }

            /// <summary>
            /// Only the entry's value is used, as the asset path; the int key is ignored.
            /// </summary>
            internal BitmapImage LoadBitmap(KeyValuePair<int, string> kv)
            {
                return MainWindow.BitmapFromBytes(GetAsset(kv.Value));
            }
        }

        /// <summary>
        /// Edits the images of one background element through the owner's CommitIf.
        /// </summary>
        private sealed class BackgroundImageEditor
        {
            public MainWindow owner;

            public EditorElement vm;

            internal void SetImage(string path)
            {
                owner.CommitIf(vm, (BackgroundElement s) => s with { Image = path });
            }

            /// <summary>
            /// The old lit image path is read before the commit, so it is still known afterwards.
            /// It is pruned only when there was one and it differs from the new path; re-picking
            /// the same file must not remove an asset that is still in use.
            /// </summary>
            internal void SetLitImage(string path)
            {
                string oldLit = (vm.Source as BackgroundElement)?.LitImage;
                owner.CommitIf(vm, (BackgroundElement s) => s with { LitImage = path });
                if (oldLit != null && oldLit != path)
                {
                    owner.PruneAssetIfUnreferenced(oldLit);
                }
            }
        }

        /// <summary>
        /// Returns a copy of the background record with Image replaced; the `with` expression
        /// leaves the original record unchanged.
        /// </summary>
        private sealed class BackgroundImageUpdate
        {
            public string path;

            internal BackgroundElement Apply(BackgroundElement s)
            {
                return s with { Image = path };
            }
        }

        /// <summary>
        /// Same as above, but replaces LitImage.
        /// </summary>
        private sealed class BackgroundLitImageUpdate
        {
            public string path;

            internal BackgroundElement Apply(BackgroundElement s)
            {
                return s with { LitImage = path };
            }
        }

        /// <summary>
        /// State for the clone-skin dialog: the faces to choose from, the name and error controls,
        /// and the asset map used while copying.
        /// </summary>
        private sealed class CloneSkinDialogState
        {
            public MainWindow owner;

            public List<MainWindow.SourceFace> faces;

            public ComboBox faceCombo;

            public TextBox nameBox;

            public string previousLabel;

            public TextBlock errorBlock;

            public Dictionary<string, string> oldToNew;

            public LayoutBundle source;

            /// <summary>
            /// Fills the name box with the chosen face's label only when the box is empty or still
            /// holds the previous auto-filled label (trimmed, case-insensitive). For example, with
            /// "Classic" auto-filled, choosing "Deluxe" replaces it and selects it all, but a typed
            /// "My skin" is kept.
            /// </summary>
            internal void OnFaceChanged(object s, SelectionChangedEventArgs args)
            {
                MainWindow.SourceFace sourceFace = faces[faceCombo.SelectedIndex];
                string typedName = nameBox.Text.Trim();
                if (string.IsNullOrEmpty(typedName) || string.Equals(typedName, previousLabel, StringComparison.OrdinalIgnoreCase))
                {
                    nameBox.Text = sourceFace.Label;
                    nameBox.SelectionStart = 0;
                    nameBox.SelectionLength = nameBox.Text.Length;
                }

                previousLabel = sourceFace.Label;
            }

            /// <summary>
            /// Validation runs only for the primary button. On an error the message is shown and
            /// args.Cancel keeps the dialog open, so the user can fix the name.
            /// </summary>
            internal void OnDialogClosing(ContentDialog s, ContentDialogClosingEventArgs args)
            {
                if (args.Result != ContentDialogResult.Primary)
                {
                    return;
                }

                string name = nameBox.Text.Trim();
                string error = owner.ValidateSkinName(name);
                if (error != null)
                {
                    errorBlock.Text = error;
                    errorBlock.Visibility = Visibility.Visible;
                    args.Cancel = true;
                }
            }

            /// <summary>
            /// Copies a source asset into the current document once and remembers the new id in
            /// oldToNew, so several elements that share one old path end up sharing one new asset.
            /// Null or empty paths, and paths the source bundle lacks, are returned unchanged. The
            /// new asset is named after the old path's file name.
            /// </summary>
            internal string RemapAsset(string oldPath)
            {
                if (string.IsNullOrEmpty(oldPath))
                {
                    return oldPath;
                }

                if (oldToNew.TryGetValue(oldPath, out var copiedId))
                {
                    return copiedId;
                }
                if (!source.Assets.TryGetValue(oldPath, out var bytes))
                {
                    return oldPath;
                }

                string newAssetId = owner._document.AddAsset(bytes, System.IO.Path.GetFileName(oldPath));
                oldToNew[oldPath] = newAssetId;
                return newAssetId;
            }
        }

        /// <summary>
        /// Captures a key chord for one element's shortcut and reports the outcome in the status
        /// bar.
        /// </summary>
        private sealed class KeyCaptureState
        {
            public bool capturing;

            public Button captureButton;

            public MainWindow owner;

            public EditorElement vm;

            public Action<KeyChord> commit;

            public TextBlock display;

            public Func<Windows.System.VirtualKey, Windows.System.VirtualKeyModifiers, string> conflictLookup;

            /// <summary>
            /// Every way out of capture, including Clear, goes through here, so the flag and the
            /// button label stay in step.
            /// </summary>
            internal void EndCapture(string idleLabel)
            {
                capturing = false;
                captureButton.Content = idleLabel;
            }

            /// <summary>
            /// Focusing the button makes the following key presses reach its KeyDown handler; a
            /// click while already capturing does nothing.
            /// </summary>
            internal void OnCaptureClick(object a, RoutedEventArgs b)
            {
                if (!capturing)
                {
                    capturing = true;
                    captureButton.Content = "Press a key (Esc to cancel)...";
                    captureButton.Focus(FocusState.Programmatic);
                }
            }

            /// <summary>
            /// Keys are ignored unless capture is on. The conflict lookup delegate is created once
            /// and cached in conflictLookup.
            /// </summary>
            internal void OnCaptureKeyDown(object a, KeyRoutedEventArgs args)
            {
                if (!capturing)
                {
                    return;
                }

                KeyChordCaptureOutcome keyChordCaptureOutcome = KeyChordInput.Classify(args.Key, out Windows.System.VirtualKeyModifiers modifiers, out KeyChord chord, out string conflictOwner, conflictLookup ?? (conflictLookup = FindConflictOwner));
                // The zero outcome leaves the event unhandled and capture running; any other
                // outcome marks the key handled and ends capture.
                if (keyChordCaptureOutcome != default(KeyChordCaptureOutcome))
                {
                    args.Handled = true;
                    switch (keyChordCaptureOutcome)
                    {
                        case KeyChordCaptureOutcome.Cancelled:
                            EndCapture("Capture...");
                            break;
                        // Reserved and conflicting chords are reported but not committed, so the
                        // element keeps its old shortcut.
                        case KeyChordCaptureOutcome.Reserved:
                            owner.StatusText.Text = KeyChordInput.DescribeChord(args.Key, modifiers) + " is reserved";
                            EndCapture("Capture...");
                            break;
                        case KeyChordCaptureOutcome.Conflict:
                            owner.StatusText.Text = "Already bound to '" + conflictOwner + "'";
                            EndCapture("Capture...");
                            break;
                        // Any remaining outcome commits the chord and shows its description both
                        // on the element panel and in the status bar.
                        default:
                            commit(chord);
                            display.Text = KeyChordInput.DescribeChord(chord);
                            owner.StatusText.Text = "Shortcut set to " + display.Text;
                            EndCapture("Capture...");
                            break;
                    }
                }
            }

            /// <summary>
            /// Returns the display label of the element that already owns the chord, or null when
            /// FindChordConflict finds none.
            /// </summary>
            internal string FindConflictOwner(Windows.System.VirtualKey key, Windows.System.VirtualKeyModifiers mods)
            {
                return owner.FindChordConflict(vm, key, mods)?.DisplayLabel;
            }

            /// <summary>
            /// Clearing commits null, shows the description of a null chord and ends any capture in
            /// progress.
            /// </summary>
            internal void OnClearClick(object a, RoutedEventArgs b)
            {
                commit(null);
                display.Text = KeyChordInput.DescribeChord((KeyChord)null);
                owner.StatusText.Text = "Shortcut cleared";
                EndCapture("Capture...");
            }
        }

        /// <summary>
        /// Opens the lamp picker for a lamp element with exclusive set to false.
        /// </summary>
        private sealed class LampPickerState
        {
            public EditorElement vm;

            public MainWindow owner;

            public Button button;

            public Action<LampBinding> onPicked;

            internal void OnPickClick(object a, RoutedEventArgs b)
            {
                LampBinding lamp = (vm.Source as LampElement)?.Lamp;
                owner.OpenLampPicker(button, lamp, false, OnLampPicked);
            }

            /// <summary>
            /// A null pick is ignored, so a lamp element keeps its current binding.
            /// </summary>
            internal void OnLampPicked(LampBinding binding)
            {
                if (binding != null)
                {
                    owner.CommitIf(vm, (LampElement s) => s with { Lamp = binding });
                    button.Content = owner.LampLabel(binding);
                }
            }
        }

        /// <summary>
        /// Returns a copy of the lamp record with Lamp replaced.
        /// </summary>
        private sealed class LampElementUpdate
        {
            public LampBinding binding;

            internal LampElement Apply(LampElement s)
            {
                return s with { Lamp = binding };
            }
        }

        /// <summary>
        /// Opens the lamp picker for a button with exclusive set to true.
        /// </summary>
        private sealed class ButtonLampPickerState
        {
            public EditorElement vm;

            public MainWindow owner;

            public Button button;

            public Action<LampBinding> onPicked;

            internal void OnPickClick(object a, RoutedEventArgs b)
            {
                LampBinding lamp = (vm.Source as ButtonElement)?.Lamp;
                owner.OpenLampPicker(button, lamp, true, OnLampPicked);
            }

            /// <summary>
            /// Unlike lamp elements, a null pick is committed here, clearing the button's lamp, and
            /// the button then shows "(none)".
            /// </summary>
            internal void OnLampPicked(LampBinding binding)
            {
                owner.CommitIf(vm, (ButtonElement s) => s with { Lamp = binding });
                button.Content = ((binding == null) ? "(none)" : owner.LampLabel(binding));
            }
        }

        /// <summary>
        /// Returns a copy of the button record with Lamp replaced.
        /// </summary>
        private sealed class ButtonLampUpdate
        {
            public LampBinding binding;

            internal ButtonElement Apply(ButtonElement s)
            {
                return s with { Lamp = binding };
            }
        }

        private sealed class LogFolderState
        {
            public TextBox dirBox;

            public MainWindow owner;

            /// <summary>
            /// Browsing starts from the typed folder, or from LogManager's folder when the box is
            /// blank; a cancelled picker (null) leaves the box as it was.
            /// </summary>
            internal void OnBrowseClick(object a, RoutedEventArgs b)
            {
                string initial = (string.IsNullOrWhiteSpace(dirBox.Text) ? LogManager.LogDirectory : dirBox.Text);
                string folder = Dorroren.WinUI.Interop.FileDialog.PickFolder(owner._hwnd, initial, "Choose the DORROREN log folder");
                if (folder != null)
                {
                    dirBox.Text = folder;
                }
            }

            /// <summary>
            /// Creates the folder if it is missing and opens it through the shell. Any failure is
            /// shown in the status bar instead of being thrown out of the handler.
            /// </summary>
            internal void OnOpenClick(object a, RoutedEventArgs b)
            {
                string folder = (string.IsNullOrWhiteSpace(dirBox.Text) ? LogManager.LogDirectory : dirBox.Text);
                try
                {
                    Directory.CreateDirectory(folder);
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = folder,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    owner.StatusText.Text = "Could not open log folder: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// State for the profiler dialog: the ROM to profile, the reference data and the progress
        /// text.
        /// </summary>
        private sealed class ProfilerDialogState
        {
            public string fileName;

            public byte[] romBytes;

            public IReadOnlyList<ProfilerReference> references;

            public MainWindow owner;

            public bool allowClose;

            public TextBlock progressText;

            public Action<string> progressHandler;

            /// <summary>
            /// The dialog refuses every close until the owner sets allowClose.
            /// </summary>
            internal void OnDialogClosing(ContentDialog a, ContentDialogClosingEventArgs args)
            {
                args.Cancel = !allowClose;
            }

            /// <summary>
            /// Posts each line to the UI thread before touching the TextBlock, so the engine may
            /// report from any thread; each line goes after a newline.
            /// </summary>
            internal void AppendProgress(string line)
            {
                owner.DispatcherQueue.TryEnqueue(delegate
                {
                    progressText.Text += "\n" + line;
                });
            }
        }

        private sealed class ProfilerRun
        {
            public ProfilerOptions options;

            public ProfilerDialogState dialog;

            /// <summary>
            /// Runs the profiler with AppendProgress as the progress callback, created once and
            /// cached on the dialog.
            /// </summary>
            internal ProfilerResult Run()
            {
                return ProfilerEngine.Profile(dialog.fileName, dialog.romBytes, dialog.references, options, dialog.progressHandler ?? (dialog.progressHandler = dialog.AppendProgress));
            }
        }

        private sealed class ProgressLineAppend
        {
            public string line;

            public ProfilerDialogState dialog;

            /// <summary>
            /// Appends directly with no dispatch, so it must run on the UI thread, which owns the
            /// TextBlock.
            /// </summary>
            internal void Append()
            {
                dialog.progressText.Text += "\n" + line;
            }
        }

        private sealed class SizePresetState
        {
            public NumberBox widthBox;

            public NumberBox heightBox;

            /// <summary>
            /// Sets both boxes; every preset is 4:3: 960x720, 1280x960 and 1920x1440.
            /// </summary>
            internal void SetSize(double w, double h)
            {
                widthBox.Value = w;
                heightBox.Value = h;
            }

            internal void OnSmallClick(object a, RoutedEventArgs b)
            {
                SetSize(960.0, 720.0);
            }

            internal void OnMediumClick(object a, RoutedEventArgs b)
            {
                SetSize(1280.0, 960.0);
            }

            internal void OnLargeClick(object a, RoutedEventArgs b)
            {
                SetSize(1920.0, 1440.0);
            }
        }

        /// <summary>
        /// Each setter commits a changed copy of the button record through CommitIf; text values go
        /// through NullIfEmpty first.
        /// </summary>
        private sealed class ButtonPropertyEditor
        {
            public MainWindow owner;

            public EditorElement vm;

            internal void SetCaption(string t)
            {
                owner.CommitIf(vm, (ButtonElement s) => s with { Caption = MainWindow.NullIfEmpty(t) });
            }

            internal void SetSubCaption(string t)
            {
                owner.CommitIf(vm, (ButtonElement s) => s with { SubCaption = MainWindow.NullIfEmpty(t) });
            }

            internal void SetKey(KeyChord k)
            {
                owner.CommitIf(vm, (ButtonElement s) => s with { Key = k });
            }

            internal void SetLitColour(string t)
            {
                owner.CommitIf(vm, (ButtonElement s) => s with { LitColour = MainWindow.NullIfEmpty(t) });
            }

            internal void SetDimColour(string t)
            {
                owner.CommitIf(vm, (ButtonElement s) => s with { DimColour = MainWindow.NullIfEmpty(t) });
            }

            /// <summary>
            /// Bloom radius is passed through without limits.
            /// </summary>
            internal void SetBloomRadius(double v)
            {
                owner.CommitIf(vm, (ButtonElement s) => s with { BloomRadius = v });
            }

            internal void SetGlowColour(string t)
            {
                owner.CommitIf(vm, (ButtonElement s) => s with { GlowColour = MainWindow.NullIfEmpty(t) });
            }

            /// <summary>
            /// Halo opacity is clamped to 0 to 1, e.g. 1.4 gives 1 and -0.2 gives 0.
            /// </summary>
            internal void SetHaloOpacity(double v)
            {
                owner.CommitIf(vm, (ButtonElement s) => s with { HaloOpacity = Math.Clamp(v, 0.0, 1.0) });
            }
        }
    }
}
