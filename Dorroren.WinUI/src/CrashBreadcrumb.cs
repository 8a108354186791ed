/*
 * Keeps a JSON session-state file next to the user data, rewritten every second by a timer, so the
 * next launch can tell whether this process ended cleanly. Start must run first: it reports an
 * unclean prior run to CrashLog before overwriting the file with "running", then records
 * first-chance exceptions in a bounded ring and starts the heartbeat. The UI thread calls UiBeat,
 * and each Tick writes the time since the last beat into the file, logging one watchdog entry per
 * stall. MarkCleanExit stops the timer and writes "clean-exit", the only status the next launch
 * treats as normal.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text.Json;

namespace Dorroren.WinUI;

internal static class CrashBreadcrumb
{
    // How often the session-state file is rewritten.
    private const int HeartbeatMs = 1000;

    // A UI-thread beat may legitimately pause this long before the watchdog logs a hang.
    private const int UiHangThresholdMs = 4000;

    // Most-recent first-chance exceptions kept in the breadcrumb - enough to show what the process
    // was doing right before it vanished, without making the file heavy.
    private const int RingCapacity = 16;

    /// <summary>
    /// Guards Recent, which is filled on whatever thread throws and copied on the timer thread.
    /// </summary>
    private static readonly object RingLock = new();
    /// <summary>
    /// Serializes file writes between the timer thread and MarkCleanExit.
    /// </summary>
    private static readonly object WriteLock = new();
    private static readonly Queue<string> Recent = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Set by Start; the other members assume Start has already run.
    /// </summary>
    private static string _path = "";
    private static string _rom = "";
    private static string _startedUtc = "";

    private static int _pid;
    private static System.Threading.Timer? _timer;

    // Ticks written and read through System.Threading.Volatile - a plain 64-bit store needs this to be a
    // torn-read-free handoff; subtracting two torn halves would read as a bogus multi-day hang.
    private static long _lastUiBeatTicks;
    /// <summary>
    /// Touched only inside Tick, so a stall is logged once and re-armed when beats resume.
    /// </summary>
    private static bool _uiHangLogged;
    private static volatile bool _cleanExit;

    /// <summary>
    /// Begin recording. Call once, early in startup, before DORROREN reconfigures the process-wide working
    /// directory to the ROM's folder (the breadcrumb lives with the UserData files, never with a game).
    /// </summary>
    public static void Start()
    {
        try
        {
            _path = Path.Combine(DorrorenStorage.DataDirectory, "session-state.json");
            _startedUtc = DateTime.UtcNow.ToString("o");
            _pid = Environment.ProcessId;
            // Seeding with the current time keeps the first ticks from reporting a hang before the
            // UI has beaten at all.
            _lastUiBeatTicks = Environment.TickCount64;

            // Must come before the WriteState below, which overwrites the previous session's file.
            PreservePriorSession();

            AppDomain.CurrentDomain.FirstChanceException += OnFirstChance;
            WriteState("running");

            // First tick after one second, then once a second.
            _timer = new System.Threading.Timer(_ => Tick(), null, HeartbeatMs, HeartbeatMs);
        }
        catch
        {
            // A breadcrumb that can't start is not worth crashing for - the log still has its own paths.
        }
    }

    /// <summary>Record which ROM is loading, so a vanish can be tied to it.</summary>
    public static void SetRom(string? romName)
    {
        _rom = romName ?? "";
    }

    /// <summary>Called from the UI thread (DispatcherQueue timer / render loop) to show it is alive.</summary>
    public static void UiBeat()
    {
        System.Threading.Volatile.Write(ref _lastUiBeatTicks, Environment.TickCount64);
    }

    /// <summary>
    /// Mark this session as a deliberate shutdown. Called once the save/shutdown sequence has
    /// succeeded and before <c>Environment.Exit</c>, so the next launch does not report a crash.
    /// </summary>
    public static void MarkCleanExit()
    {
        // Set before the timer is stopped so any tick starting from now on returns immediately.
        _cleanExit = true;
        try
        {
            if (_timer != null)
            {
                // Wait for any in-flight tick to finish so it cannot rewrite "running" after this.
                using var done = new System.Threading.ManualResetEvent(false);
                // Dispose with a wait handle returns true when it will signal after pending
                // callbacks finish; the two-second cap keeps shutdown from stalling.
                if (_timer.Dispose(done))
                    done.WaitOne(TimeSpan.FromSeconds(2));
                _timer = null;
            }
            WriteState("clean-exit");
        }
        catch
        {
        }
    }

    private static void Tick()
    {
        if (_cleanExit) return;

        try
        {
            // Worked case: last beat at 10000 ms and tick at 15500 ms gives 5500, above 4000, so
            // one hang entry is logged.
            var sinceUiBeatMs = Environment.TickCount64 - System.Threading.Volatile.Read(ref _lastUiBeatTicks);
            WriteState("running", sinceUiBeatMs);

            if (sinceUiBeatMs > UiHangThresholdMs)
            {
                if (!_uiHangLogged)
                {
                    _uiHangLogged = true;
                    CrashLog.AppendUnhandled("Watchdog", null,
                        $"UI thread has not beaten for {sinceUiBeatMs} ms - possible UI-thread hang.",
                        terminating: false);
                }
            }
            else
            {
                // Beats within the threshold re-arm logging, so a later separate stall is reported
                // again.
                _uiHangLogged = false;
            }
        }
        catch
        {
        }
    }

    private static void OnFirstChance(object? sender, FirstChanceExceptionEventArgs e)
    {
        try
        {
            // The message is cut to 200 characters so one long exception cannot bloat the file.
            var entry = $"{DateTime.UtcNow:HH:mm:ss.fff} {e.Exception.GetType().FullName}: {Truncate(e.Exception.Message, 200)}";
            lock (RingLock)
            {
                Recent.Enqueue(entry);
                // Dropping from the front keeps at most 16 entries, oldest first.
                while (Recent.Count > RingCapacity)
                    Recent.Dequeue();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The start and clean-exit writes leave sinceUiBeatMs at 0.
    /// </summary>
    private static void WriteState(string status, long sinceUiBeatMs = 0)
    {
        string[] ring;
        // Copy under the lock so serialization and disk I/O do not hold it while other threads
        // throw.
        lock (RingLock)
            ring = Recent.ToArray();

        var state = new SessionState(
            Status: status,
            Pid: _pid,
            Rom: _rom,
            StartedUtc: _startedUtc,
            LastAliveUtc: DateTime.UtcNow.ToString("o"),
            MsSinceUiBeat: sinceUiBeatMs,
            RecentExceptions: ring);

        var json = JsonSerializer.Serialize(state, JsonOptions);
        // The whole file is replaced each time; a process killed here can leave partial JSON,
        // which the next launch treats as a hard crash.
        lock (WriteLock)
            File.WriteAllText(_path, json);
    }

    /// <summary>
    /// Detect the previous run and, if it did not exit cleanly, write a crash.log entry describing it.
    /// Runs before this session overwrites the file.
    /// </summary>
    private static void PreservePriorSession()
    {
        try
        {
            // No file means a first run, with nothing to report.
            if (!File.Exists(_path)) return;

            SessionState? prior;
            try
            {
                prior = JsonSerializer.Deserialize<SessionState>(File.ReadAllText(_path));
            }
            catch
            {
                // A torn file from a process killed mid-write is itself a strong signal of a hard crash.
                CrashLog.AppendUnhandled("PreviousSession", null,
                    "Prior session-state.json was unreadable - the previous process may have died mid-write (a hard crash).",
                    terminating: true);
                return;
            }

            // A JSON null gives a null record; any status other than "clean-exit", including
            // "running", is reported below.
            if (prior == null || prior.Status == "clean-exit")
                return;

            var detail = $"rom={prior.Rom} pid={prior.Pid} started={prior.StartedUtc} " +
                         $"lastAlive={prior.LastAliveUtc} msSinceUiBeat={prior.MsSinceUiBeat}";
            if (prior.RecentExceptions.Count > 0)
                detail += "\nLast first-chance exceptions before the vanish:\n  " + string.Join("\n  ", prior.RecentExceptions);

            // The cause wording follows the last recorded gap: 6000 ms since a beat reads as a UI
            // hang, while 900 ms reads as a native failure.
            CrashLog.AppendUnhandled("PreviousSession", null,
                "Previous DORROREN session did not exit cleanly - the window vanished without a clean-exit marker. " +
                "The process was last alive at the timestamp below (death within ~1 s of it); " +
                (prior.MsSinceUiBeat > UiHangThresholdMs
                    ? "the UI thread had stopped beating, so this looks like a UI-thread hang. "
                    : "the UI thread was still beating, so this looks like a native fail-fast / access violation. ") +
                detail,
                terminating: true);
        }
        catch
        {
        }
    }

    private static string Truncate(string? value, int max)
    {
        if (string.IsNullOrEmpty(value)) return "";
        // A 250-character message becomes its first 200 characters followed by "...".
        return value.Length <= max ? value : value[..max] + "...";
    }

    /// <summary>
    /// Property names become the JSON keys for both writing and reading; reading goes through this
    /// positional constructor.
    /// </summary>
    private sealed record SessionState(
        string Status,
        int Pid,
        string Rom,
        string StartedUtc,
        string LastAliveUtc,
        long MsSinceUiBeat,
        IReadOnlyList<string> RecentExceptions);
}
