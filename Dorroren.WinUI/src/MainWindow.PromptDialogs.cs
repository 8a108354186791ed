/*
 * Runs the modal dialogs behind four window actions: confirming and applying an offered update,
 * asking for a club's seat count, offering to save layout changes on close, and offering a
 * from-scratch draft profile when no donor is installed. Every dialog is anchored to
 * RootGrid.XamlRoot. Each method awaits one dialog at a time and acts on the button pressed. Any
 * non-primary answer either returns null or stops. The fields _offeredUpdate and
 * _updateApplyInProgress guard the update flow, and _saveOnExitPromptOpen keeps a second save
 * prompt from opening on top of the first.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dorroren.Core;
using Dorroren.Core.Profiler;
using Dorroren.Layout;
using WinRT.Interop;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Graphics;
using Windows.System;

namespace Dorroren.WinUI;

public sealed partial class MainWindow : Window
{
    private bool _saveOnExitPromptOpen;
    private bool _updateApplyInProgress;

    /// <summary>
    /// Does nothing when no update is offered or an apply is already running; the in-progress flag
    /// is set only after the user confirms.
    /// </summary>
    private async System.Threading.Tasks.Task CheckForUpdateAsync()
    {
        // Reads the field once, so the rest of the method keeps using one manifest across its
        // awaits.
        var manifest = _offeredUpdate;
        if (manifest == null || _updateApplyInProgress)
        {
            return;
        }

        var notes = string.IsNullOrWhiteSpace(manifest.Notes) ? "No release notes were provided for this version." : manifest.Notes;
        var confirm = new ContentDialog
        {
            Title = $"Update to DORROREN {manifest.Version}",
            PrimaryButtonText = "Update and restart",
            CloseButtonText = "Later",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot,
            Content = new ScrollViewer
            {
                MaxHeight = 420,
                Content = new TextBlock { Text = notes, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true },
            },
        };
        if (await confirm.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // Locks the UI before downloading: the flag blocks re-entry, the button is disabled, and
        // the bar cannot be dismissed while it shows progress.
        _updateApplyInProgress = true;
        UpdateNowButton.IsEnabled = false;
        UpdateBar.IsClosable = false;
        UpdateBar.IsOpen = true;
        UpdateBar.Message = "Downloading update...";

        // Progress<T> posts its callbacks to the context it was created on, so the UI thread
        // updates the bar; a fraction of 0.42 shows as about 42 % under P0 formatting.
        var progress = new Progress<double>(fraction => UpdateBar.Message = $"Downloading update... {fraction:P0}");
        // A non-null result is an error message; null means the download finished and the
        // installer was launched.
        var error = await Dorroren.WinUI.Updates.UpdateChecker.DownloadAndLaunchAsync(manifest, progress, CancellationToken.None);
        // On failure the controls are restored so the user can try again, and the message is shown
        // with Error severity.
        if (error != null)
        {
            _updateApplyInProgress = false;
            UpdateBar.Severity = InfoBarSeverity.Error;
            UpdateBar.Message = error;
            UpdateBar.IsClosable = true;
            UpdateNowButton.IsEnabled = true;
            return;
        }

        // Close the window so the update can replace the files and relaunch.
        UpdateBar.Message = "Installing... DORROREN will restart when the update finishes.";
        Close();
    }

    /// <summary>
    /// Returns null on Cancel; otherwise returns a seat count between 1 and 6.
    /// </summary>
    private async System.Threading.Tasks.Task<int?> PromptSeatCountAsync()
    {
        const int minSeats = 1;
        const int maxSeats = 6;
        const int defaultSeats = 3;
        var seatBox = new NumberBox
        {
            Minimum = minSeats,
            Maximum = maxSeats,
            Value = defaultSeats,
            SmallChange = 1,
            LargeChange = 1,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            Header = "Number of player stations",
            Width = 220,
        };
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = $"How many player stations should the club have? ({minSeats} to {maxSeats})",
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(seatBox);
        var dialog = new ContentDialog
        {
            Title = "New club",
            Content = panel,
            PrimaryButtonText = "Next",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return null;
        }

        // A cleared NumberBox reports NaN, which falls back to 3. The cast truncates and the clamp
        // bounds the result, so 4.7 gives 4 and 9 gives 6.
        var raw = double.IsNaN(seatBox.Value) ? defaultSeats : seatBox.Value;
        return System.Math.Clamp((int)raw, minSeats, maxSeats);
    }

    // Asks before discarding unsaved layout changes when closing the window. Declined:
    // revert to the baseline.
    public async System.Threading.Tasks.Task PromptSaveOnExitAsync()
    {
        // Skips the prompt when one is already open, or when the window has no XamlRoot to host a
        // ContentDialog.
        if (_saveOnExitPromptOpen || RootGrid.XamlRoot == null)
        {
            return;
        }

        _saveOnExitPromptOpen = true;
        try
        {
            var save = new ContentDialog
            {
                Title = "Save layout changes?",
                Content = "You have unsaved changes to the cabinet layout (element positions, lamps, displays, colours, shortcuts). Save them to the layout file now?\n\nThis is the layout design, not the game's credit, reels or RAM.",
                PrimaryButtonText = "Save",
                CloseButtonText = "Don't save",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = RootGrid.XamlRoot,
            };
            if (await save.ShowAsync() == ContentDialogResult.Primary)
            {
                await SaveAsync();
            }
            else
            {
                // Any result other than Save reaches this branch, including a dismissed dialog,
                // and discards the changes.
                RevertToBaseline();
            }
        }
        finally
        {
            // Runs even if SaveAsync throws, so the flag always clears and keyboard focus returns
            // to the key sink.
            _saveOnExitPromptOpen = false;
            FocusKeySink();
        }
    }

    /// <summary>
    /// Closing the window with unsaved layout changes holds the close and asks first; the window
    /// then closes once the changes are saved or discarded (a cancelled Save As keeps it open).
    /// </summary>
    private async void OnAppWindowClosing(Microsoft.UI.Windowing.AppWindow sender, Microsoft.UI.Windowing.AppWindowClosingEventArgs args)
    {
        if (!_dirty) return;
        args.Cancel = true;
        await PromptSaveOnExitAsync();
        if (!_dirty) Close();
    }

    // No curated donor of the same game is installed: offer to derive a from-scratch draft
    // profile, or to pick a profile manually, instead of ending the job.
    private async System.Threading.Tasks.Task<(RomProfile Profile, string Json, string Note)?> OfferFromScratchDraftAsync(
        ProfilerResult initialResult, string fileName, byte[] romBytes, IReadOnlyList<ProfilerReference>? references)
    {
        // ElcId may be null; the placeholder is used only in the message text.
        var family = initialResult.Prove.ElcId ?? "(unknown)";
        var answer = await new ContentDialog
        {
            Title = "No curated donor - from-scratch draft available",
            Content = $"The ROM was identified as game family {family}, but no curated donor from the same game is installed. A draft hardware profile will be derived from scratch by probing the ROM (board handshake, coin loom, coin inhibit), with the remaining hardware carried as unverified lineage defaults. Behaviour may differ from the real machine.",
            PrimaryButtonText = "Generate from-scratch draft",
            SecondaryButtonText = "Pick profile.json manually",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot,
        }.ShowAsync();

        // The manual pick's result is returned unchanged, while Cancel or Escape returns null.
        if (answer == ContentDialogResult.Secondary)
        {
            return await PickManualProfileAsync(romBytes);
        }
        if (answer != ContentDialogResult.Primary)
        {
            return null;
        }

        // Profiles the same ROM again with certify set to false; a missing result, draft or draft
        // JSON ends the flow with null.
        var draft = await RunProfilerWithProgressAsync(fileName, romBytes, references, runSoak: false);
        if (draft?.Draft == null || draft.DraftJson == null)
        {
            return null;
        }

        // Only Deduced and Unknown findings are counted, so other confidence levels appear in
        // neither total; for example, 5 Deduced and 2 Unknown give "Derived findings: 5; not
        // determined: 2."
        var derived = draft.Findings.Count(finding => finding.Confidence == FindingConfidence.Deduced);
        var unknown = draft.Findings.Count(finding => finding.Confidence == FindingConfidence.Unknown);
        var certification = draft.Certification?.Summary ?? "Certification was not completed.";
        var confirm = await new ContentDialog
        {
            Title = "From-scratch draft result",
            Content = $"{certification} Derived findings: {derived}; not determined: {unknown}.",
            PrimaryButtonText = "Continue",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot,
        }.ShowAsync();
        if (confirm != ContentDialogResult.Primary)
        {
            return null;
        }

        // A null result from writing the outputs aborts the flow; otherwise the two returned
        // values fill the profile and findings entries of the note.
        var outputs = await WriteDraftOutputsAsync(draft);
        if (outputs == null)
        {
            return null;
        }
        return (draft.Draft, draft.DraftJson, $"From-scratch draft profile: {outputs.Value.Item1}; findings: {outputs.Value.Item2}.");
    }
}
