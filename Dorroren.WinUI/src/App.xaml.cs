/*
 * The program's start: records the session for crash diagnostics, registers crash dumps, runs the
 * one-shot first-run reset and legacy file renames, then creates the main window and activates it.
 * Arcade children (launched with --window) skip the session record, the reset and the renames: they
 * share the launcher's data folder, so their session file would report the launcher as crashed.
 */
using Microsoft.UI.Xaml;

namespace Dorroren.WinUI;

/// <summary>The application object; owns the one main window.</summary>
public partial class App : Application
{
    private static readonly bool IsArcadeChild = CommandLineArgs.ValueAfter("--window") is not null;

    private Window? _window;

    public App()
    {
        if (!IsArcadeChild) CrashBreadcrumb.Start();
        WerCrashDumps.Register();
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            CrashLog.AppendUnhandled("AppDomain", e.ExceptionObject as Exception,
                terminating: e.IsTerminating, exceptionObject: e.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, e) =>
            CrashLog.AppendUnhandled("TaskScheduler", e.Exception);
        UnhandledException += (_, e) =>
            CrashLog.AppendUnhandled("XAML", e.Exception, e.Message);
        InitializeComponent();
    }

    /// <summary>Creates and activates the main window.</summary>
    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        InstallDefaults.ApplyIfFirstInstall(IsArcadeChild);
        LegacyExtensionMigration.Run(IsArcadeChild);
        _window = new MainWindow();
        _window.Activate();
    }
}
