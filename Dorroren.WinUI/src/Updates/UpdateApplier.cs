/*
 * Applies an accepted update: downloads and verifies the installer, then hands over to the
 * companion updater (which waits for this process to exit, runs the installer and starts the
 * program again) or, without one, starts the installer itself. Only public release builds update.
 * The caller exits the program after a successful result.
 */
using System.Diagnostics;

namespace Dorroren.WinUI.Updates;

/// <summary>The result of an update attempt: staged (the program should exit) or the reason not.</summary>
internal sealed record UpdateOutcome(bool Succeeded, string Message);

/// <summary>Download, verify and stage an update.</summary>
internal static class UpdateApplier
{
    public static async Task<UpdateOutcome> ApplyAsync(UpdateManifest manifest, bool isPublicRelease,
        string processPath, string? launcherPath)
    {
        if (!isPublicRelease)
            return new UpdateOutcome(false, "Only public release builds can install updates.");

        var (installer, error) = await UpdateChecker.DownloadInstallerAsync(manifest, null, CancellationToken.None);
        if (installer is null) return new UpdateOutcome(false, error ?? "The update could not be downloaded.");

        if (launcherPath is not null && File.Exists(launcherPath))
        {
            try
            {
                var start = new ProcessStartInfo(launcherPath) { UseShellExecute = false };
                start.ArgumentList.Add("--installer");
                start.ArgumentList.Add(installer);
                start.ArgumentList.Add("--wait-pid");
                start.ArgumentList.Add(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
                start.ArgumentList.Add("--relaunch");
                start.ArgumentList.Add(processPath);
                Process.Start(start);
                return new UpdateOutcome(true,
                    $"DORROREN {manifest.Version} is downloaded and verified. DORROREN will now close; the updater installs it and starts DORROREN again.");
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                return new UpdateOutcome(false, "Could not start the installer: " + ex.Message);
            }
        }

        return UpdateChecker.StartInstaller(installer) is { } failure
            ? new UpdateOutcome(false, failure)
            : new UpdateOutcome(true,
                $"DORROREN {manifest.Version} is downloaded and verified. DORROREN will now close so the installer can finish.");
    }
}
