/*
 * Runs update checks on a schedule and on demand, and hands an accepted update to the installer.
 * RegisterUpdateChecks starts one check at once and then every hour. Each check asks UpdatePolicy
 * whether a check is due, records the time and, when the manifest is newer, shows the update bar
 * through OfferUpdate. The menu item and the bar's button both go through
 * PromptAndApplyUpdateAsync: confirm, lock the bar, call UpdateApplier, then exit on success.
 * _updateApplyInProgress stops timed checks once an install has begun.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Dorroren.WinUI.Updates;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Dorroren.WinUI;

public sealed partial class MainWindow
{
    private UpdateManifest? _offeredUpdate;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _updateTimer;

    /// <summary>
    /// Subscribe the main window to the periodic / startup update check. Safe to call
    /// once on app start; timers run on the main window's dispatcher queue.
    /// </summary>
    internal void RegisterUpdateChecks()
    {
        // When _arcadeChild is set, no check runs and no timer is created.
        if (_arcadeChild) return;

        // The returned task is not awaited; the first check runs alongside the rest of startup.
        MaybeAutoCheckForUpdatesAsync();

        _updateTimer = DispatcherQueue.CreateTimer();
        _updateTimer.Interval = TimeSpan.FromHours(1);
        _updateTimer.Tick += (_, _) => MaybeAutoCheckForUpdatesAsync();
        _updateTimer.Start();
    }

    private async Task MaybeAutoCheckForUpdatesAsync()
    {
        if (_updateApplyInProgress) return;
        if (!UpdatePolicy.ShouldAutoCheck(_settings.CheckForUpdatesAutomatically, _kioskMode,
            AppVersionInfo.IsPublicRelease, AppVersionInfo.InstalledVersion,
            DateTimeOffset.UtcNow, _settings.LastUpdateCheckUtc))
            return;

        // The check time is saved before fetching, so a failed or empty fetch still counts toward
        // the interval.
        _settings.LastUpdateCheckUtc = DateTimeOffset.UtcNow;
        SaveSettings();

        var manifest = await UpdateChecker.FetchManifestAsync(CancellationToken.None);
        if (manifest is null) return;
        if (!UpdatePolicy.IsUpgrade(AppVersionInfo.InstalledVersion, manifest.Version)) return;
        OfferUpdate(manifest);
    }

    // The one-click check: says when the server cannot be reached or the program is up to date,
    // and offers the update when there is one.
    private void OnMenuHelpCheckUpdates(object sender, RoutedEventArgs e)
        => CheckForUpdates(sender, e);

    private void OfferUpdate(UpdateManifest manifest)
    {
        if (_kioskMode) return;
        // The manifest is kept so Update Now can reuse it without fetching again.
        _offeredUpdate = manifest;
        UpdateBar.Title = $"Update available";
        UpdateBar.Message = $"DORROREN {manifest.Version} is available (you have {AppVersionInfo.InstalledVersion}).";
        UpdateBar.Severity = InfoBarSeverity.Informational;
        UpdateNowButton.IsEnabled = true;
        UpdateBar.IsClosable = true;
        UpdateBar.IsOpen = true;
    }

    private async void OnUpdateNowClick(object sender, RoutedEventArgs e)
        => await PromptAndApplyUpdateAsync();

    /// <summary>
    /// Confirmation dialog, then download + verify + stage + restart.
    /// </summary>
    private async Task PromptAndApplyUpdateAsync()
    {
        if (_updateApplyInProgress) return;
        if (!AppVersionInfo.IsPublicRelease)
        {
            // Only release builds can apply updates.
            await ShowInfoAsync("Developer build",
                "In-app updates are available from signed, release builds only. " +
                "This build cannot apply updates.");
            return;
        }

        // A manifest already offered is reused; otherwise one is fetched now.
        var manifest = _offeredUpdate ?? await UpdateChecker.FetchManifestAsync();
        if (manifest is null)
        {
            await ShowInfoAsync("No update available", $"DORROREN {AppVersionInfo.InstalledVersion} is up to date.");
            return;
        }
        if (!UpdatePolicy.IsUpgrade(AppVersionInfo.InstalledVersion, manifest.Version))
        {
            await ShowInfoAsync("No update available", $"DORROREN {AppVersionInfo.InstalledVersion} is up to date.");
            return;
        }

        var confirm = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Install DORROREN update",
            Content = $"Install version {manifest.Version} now?\n\n{manifest.Notes}\n\nDORROREN will restart after install.",
            PrimaryButtonText = "Install and restart",
            CloseButtonText = "Later"
        };
        // Any result other than the primary button, including dismissing the dialog, cancels.
        if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;

        // From here timed checks return at once, and the button and close box are disabled so the
        // install can't be started twice.
        _updateApplyInProgress = true;
        UpdateNowButton.IsEnabled = false;
        UpdateProgress.IsIndeterminate = true;
        UpdateProgress.Visibility = Visibility.Visible;
        UpdateBar.Title = "Updating…";
        UpdateBar.Message = "Downloading DORROREN installer…";
        UpdateBar.Severity = InfoBarSeverity.Informational;
        UpdateBar.IsClosable = false;

        try
        {
            var launcherPath = FindCompanionUpdaterPath();
            var outcome = await UpdateApplier.ApplyAsync(
                manifest, AppVersionInfo.IsPublicRelease, Environment.ProcessPath!, launcherPath);

            // On failure the message is shown and the bar restored, and the app keeps running.
            if (!outcome.Succeeded)
            {
                await ShowInfoAsync("Update failed", outcome.Message);
                RestoreUpdateBar();
                return;
            }
            await ShowInfoAsync("Update staged", outcome.Message);
            // The app exits only after the user dismisses the staged message.
            Application.Current.Exit();
        }
        catch (Exception ex)
        {
            await ShowInfoAsync("Update failed", ex.Message);
            Debug.WriteLine(ex);
            RestoreUpdateBar();
        }
    }

    /// <summary>The companion updater shipped beside the program, if present; without it the installer runs directly.</summary>
    private static string? FindCompanionUpdaterPath()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "Dorroren.Updater.exe");
        return File.Exists(path) ? path : null;
    }

    /// <summary>After a failed install: the bar offers the update again (or closes) and can be dismissed.</summary>
    private void RestoreUpdateBar()
    {
        _updateApplyInProgress = false;
        UpdateProgress.IsIndeterminate = false;
        UpdateProgress.Visibility = Visibility.Collapsed;
        UpdateBar.IsClosable = true;
        if (_offeredUpdate is { } manifest)
        {
            OfferUpdate(manifest);
        }
        else
        {
            UpdateBar.IsOpen = false;
        }
    }
}
