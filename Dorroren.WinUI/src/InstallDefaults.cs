/*
 * Runs the first-run reset at startup by passing FirstRunFactoryReset the sentinel path, the stamp
 * path, settings.json and two battery file patterns.
 */
using Dorroren.Core.Storage;

namespace Dorroren.WinUI;

/// <summary>
/// One-shot first-run setup for a fresh install, driven by a sentinel the
/// installer writes next to the app. Resets settings.json and wipes machine
/// diagnostics once per install.
/// Arcade children never run this.
/// </summary>
internal static class InstallDefaults
{
    private const string SentinelName = "install.marker";
    private const string StampName = ".factory-reset-done";

    /// <summary>
    /// Arcade children return at once, so only the main process takes part in the reset.
    /// </summary>
    public static void ApplyIfFirstInstall(bool isArcadeChild)
    {
        if (isArcadeChild)
        {
            return;
        }

        try
        {
            var appDir = AppContext.BaseDirectory;
            var dataDir = DorrorenStorage.DataDirectory;
            // The sentinel is looked up in the app folder and the stamp in the data folder; both
            // diagnostic patterns are matched in the data folder.
            FirstRunFactoryReset.ApplyIfNeeded(
                Path.Combine(appDir, SentinelName),
                Path.Combine(dataDir, StampName),
                settingsPaths: [Path.Combine(dataDir, "settings.json")],
                diagnosticGlobs:
                [
                    (dataDir, "battery*.nvram"),
                    (dataDir, "battery*.nvram.lifestats.json"),
                ]);
        }
        catch
        {
            // Recovery must never block startup.
        }
    }
}
