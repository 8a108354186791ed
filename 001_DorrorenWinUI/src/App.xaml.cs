/*
 * The program's start: records the session for crash diagnostics, registers crash dumps, runs the
 * one-shot first-run reset and legacy file renames, then creates the main window and activates it.
 * Arcade children (launched with --window) skip the reset and the renames.
 */
using Microsoft.UI.Xaml;

namespace Dorroren.WinUI;

/// <summary>The application object; owns the one main window.</summary>
public partial class App : Application
{
    private Window? _window;

    public App()
    {
        CrashBreadcrumb.Start();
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
        bool isArcadeChild = CommandLineArgs.ValueAfter("--window") is not null;
        InstallDefaults.ApplyIfFirstInstall(isArcadeChild);
        LegacyExtensionMigration.Run(isArcadeChild);
        _window = new MainWindow();
        _window.Activate();
    }
}
