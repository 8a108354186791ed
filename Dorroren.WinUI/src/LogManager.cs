/*
 * Turns the shared LoggingSettings into log file paths and open writers. Initialise stores the
 * settings, creates the log folder and prunes old files. Until Initialise runs, every channel
 * reports off, so PathFor and OpenWriter return null. PathFor builds a dated file name per
 * channel, OpenWriter opens that file for appending, and PruneOldLogs deletes any channel log
 * file in the folder older than the retention age.
 */
using System.Text;

namespace Dorroren.WinUI;

/// <summary>
/// Central access to the DORROREN diagnostic log channels and their files.
///
/// <para>Every channel is off until its toggle in <see cref="LoggingSettings"/>
/// is turned on. Files are named per channel and per day (the play-session
/// channel also per ROM) and are pruned once older than
/// <see cref="LoggingSettings.RetentionDays"/>.</para>
/// </summary>
internal static class LogManager
{
    private static LoggingSettings? _settings;

    /// <summary>Must be called once during app startup before any
    /// channel writer is opened.</summary>
    public static void Initialise(LoggingSettings settings)
    {
        _settings = settings;

        // Create the log directory up-front.
        _ = LogDirectory;

        PruneOldLogs();
    }

    /// <summary>Directory all logs land in. Created on demand. Defaults to
    /// {DorrorenStorage.DataDirectory}/logs but respects a Settings.Directory
    /// override.</summary>
    public static string LogDirectory
    {
        get
        {
            // An override that is blank or only whitespace is ignored in favour of the logs folder
            // under the data directory.
            var dir = !string.IsNullOrWhiteSpace(_settings?.Directory)
                ? _settings!.Directory
                : Path.Combine(DorrorenStorage.DataDirectory, "logs");
            // A failure to create the folder is swallowed and the path is still returned; a later
            // open then fails and OpenWriter returns null.
            try { Directory.CreateDirectory(dir); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return dir;
        }
    }

    /// <summary>Is the named channel currently writing to disk? Off for
    /// every channel until its setting is turned on.</summary>
    public static bool IsEnabled(LogChannel ch) => ch switch
    {
        LogChannel.George        => _settings?.George        ?? false,
        LogChannel.PlaySession   => _settings?.PlaySession   ?? false,
        LogChannel.SoundCommands => _settings?.SoundCommands ?? false,
        LogChannel.PpAlarms      => _settings?.PpAlarms      ?? false,
        LogChannel.PGlyph        => _settings?.PGlyph        ?? false,
        LogChannel.GameEnable    => _settings?.GameEnable    ?? false,
        LogChannel.PlayStats     => _settings?.PlayStats     ?? false,
        _ => false,
    };

    /// <summary>The absolute path a channel's writer should open, or null
    /// when the channel is off or has no file.
    /// <para>Files: <c>george_YYYYMMDD.log</c> · <c>play_log_{rom}_YYYYMMDD.csv</c> · <c>sound_commands_YYYYMMDD.csv</c> · <c>pp_alarms_YYYYMMDD.jsonl</c> · <c>pp_pwrite_YYYYMMDD.jsonl</c> · <c>game_enable_YYYYMMDD.jsonl</c>
    /// </para></summary>
    public static string? PathFor(LogChannel ch, string? romName = null)
    {
        if (!IsEnabled(ch)) return null;

        // The date comes from local time, so a session that runs past midnight gets a new file on
        // the next PathFor call.
        var day = DateTime.Now.ToString("yyyyMMdd");
        var (basename, ext, perRom) = FileNameParts(ch);
        if (basename.Length == 0) return null;

        // Only the play-session channel puts the ROM in the name: a ROM named a/b gives
        // play_log_a_b_YYYYMMDD.csv, and a blank name becomes rom.
        var filename = !perRom
            ? $"{basename}_{day}{ext}"
            : $"{basename}_{SanitiseFileName(string.IsNullOrWhiteSpace(romName) ? "rom" : romName!)}_{day}{ext}";
        return Path.Combine(LogDirectory, filename);
    }

    /// <summary>A channel's file name stem and extension, and whether the ROM goes in the name.
    /// PlayStats has its own setting but no case here, so it maps to an empty name and PathFor
    /// returns null for it.</summary>
    private static (string Basename, string Ext, bool PerRom) FileNameParts(LogChannel ch) => ch switch
        {
            LogChannel.George        => ("george",       ".log", false),
            LogChannel.PlaySession   => ("play_log",     ".csv", true ),
            LogChannel.SoundCommands => ("sound_commands", ".csv", false),
            LogChannel.PpAlarms      => ("pp_alarms",    ".jsonl", false),
            LogChannel.PGlyph        => ("pp_pwrite",    ".jsonl", false),
            LogChannel.GameEnable    => ("game_enable",  ".jsonl", false),
            _ => (string.Empty, string.Empty, false),
        };

    /// <summary>Opens an appending, auto-flushing UTF-8 writer for the
    /// channel. Returns null if the channel is off OR the file can't be
    /// opened.</summary>
    public static StreamWriter? OpenWriter(LogChannel ch, string? romName = null)
    {
        var path = PathFor(ch, romName);
        if (path is null) return null;
        // Each call opens a new writer that the caller must dispose; AutoFlush pushes every write
        // to disk straight away.
        try { return new StreamWriter(path, append: true, Encoding.UTF8) { AutoFlush = true }; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>Drop logs older than the user's RetentionDays. Returns the
    /// number of files deleted.</summary>
    public static int PruneOldLogs()
    {
        // Pruning does nothing before Initialise has run or when retention is zero or less.
        if (_settings is null || _settings.RetentionDays <= 0) return 0;
        // File ages are compared in UTC against last-write times: with 7 days, a file last written
        // eight days ago is deleted.
        var cutoff = DateTime.UtcNow.AddDays(-_settings.RetentionDays);
        int deleted = 0;
        try
        {
            var dir = LogDirectory;
            if (!Directory.Exists(dir)) return 0;
            // Only the channel files are pruned by age; anything else placed in the log folder
            // is left alone.
            foreach (var f in Directory.EnumerateFiles(dir))
            {
                try
                {
                    if (IsChannelFile(Path.GetFileName(f)) && File.GetLastWriteTimeUtc(f) < cutoff)
                    {
                        File.Delete(f);
                        deleted++;
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return deleted;
    }

    /// <summary>Whether a file name is one that PathFor gives some channel: its stem, then an
    /// underscore, ending in that channel's extension.</summary>
    private static bool IsChannelFile(string name) =>
        Enum.GetValues<LogChannel>().Select(FileNameParts).Any(f => f.Basename.Length > 0
            && name.StartsWith(f.Basename + "_", StringComparison.Ordinal)
            && name.EndsWith(f.Ext, StringComparison.Ordinal));

    private static string SanitiseFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(name.Length);
        // Each character that is invalid in a file name becomes one underscore, so the length
        // never changes.
        foreach (var c in name) sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
        return sb.ToString();
    }
}
