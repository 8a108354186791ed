/*
 * Start-up and shutdown as App and the main window run them: the crash breadcrumb reporting an
 * unclean previous session to crash.log and recording a clean exit, and where the layouts folder
 * is found.
 */
using Dorroren.Tests.WinUI;
using Dorroren.WinUI;
using Xunit;

namespace Dorroren.Tests.Startup;

/// <summary>
/// The "DataFolder" collection keeps these tests from running alongside other tests that redirect
/// the data folder with PortableDataFolder.
/// </summary>
[Collection("DataFolder")]
public class StartupTests
{
    [Fact]
    public void UncleanPreviousSessionGoesToCrashLogAndACleanExitIsRecorded()
    {
        using var folder = new PortableDataFolder();
        var state = Path.Combine(folder.Data, "session-state.json");
        // The state a session leaves when it never marked a clean exit: status "running", a UI
        // heartbeat 6000 ms old and one recorded exception.
        File.WriteAllText(state, """
            {"Status":"running","Pid":42,"Rom":"game.rom","StartedUtc":"s","LastAliveUtc":"a","MsSinceUiBeat":6000,"RecentExceptions":["boom"]}
            """);
        var log = Path.Combine(AppContext.BaseDirectory, "crash.log");
        // crash.log beside the program may already hold entries, so only the text appended after
        // `before` is checked.
        var before = File.Exists(log) ? File.ReadAllText(log).Length : 0;

        // Start reports the unclean previous session into crash.log; MarkCleanExit then writes
        // "clean-exit" into the same state file.
        CrashBreadcrumb.Start();
        CrashBreadcrumb.MarkCleanExit();

        var entry = File.ReadAllText(log)[before..];
        Assert.Contains("PreviousSession unhandled exception (terminating=True)", entry);
        Assert.Contains("UI-thread hang", entry);
        Assert.Contains("rom=game.rom pid=42", entry);
        Assert.Contains("boom", entry);
        Assert.Contains("\"Status\": \"clean-exit\"", File.ReadAllText(state));
    }

    [Fact]
    public void LayoutsFolderIsThePortableOneOnlyWhenItExists()
    {
        using var folder = new PortableDataFolder();
        var besideProgram = Path.Combine(AppContext.BaseDirectory, "Layouts");
        // made records whether this test created Layouts, so the finally block removes only a
        // folder it created.
        var made = !Directory.Exists(besideProgram);
        Directory.CreateDirectory(besideProgram);
        try
        {
            // Without a portable Layouts folder, Resolve returns the one beside the program; once
            // PortableMode.LayoutsDir exists, that one wins.
            Assert.Equal(besideProgram, LayoutsLocation.Resolve());
            var portable = Directory.CreateDirectory(PortableMode.LayoutsDir!).FullName;
            Assert.Equal(portable, LayoutsLocation.Resolve());
        }
        finally
        {
            if (made) Directory.Delete(besideProgram);
        }
    }
}
