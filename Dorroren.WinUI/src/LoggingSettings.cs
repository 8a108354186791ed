/*
 * Holds on/off flags for seven log channels, a retention period in days, an optional folder
 * override and a flag that records whether the user has set the channels.
 * ApplyDefaultsUntilConfigured sets six of the channels from one edition flag, and only while
 * UserConfigured is still false.
 */
namespace Dorroren.WinUI;

/// <summary>
/// User-facing logging preferences - what to record, where, and for how
/// long.
///
/// <para>Defaults ship off (except <see cref="RetentionDays"/>): DORROREN writes
/// no logs until a channel is turned on.</para>
/// </summary>
public sealed class LoggingSettings
{
    /// <summary>
    /// Seven days by default; a zero or negative value makes LogManager.PruneOldLogs delete
    /// nothing.
    /// </summary>
    public int RetentionDays { get; set; } = 7;

    public bool George { get; set; }
    public bool PlaySession { get; set; }
    public bool SoundCommands { get; set; }
    public bool PpAlarms { get; set; }
    public bool PGlyph { get; set; }
    public bool GameEnable { get; set; }
    public bool PlayStats { get; set; }

    /// <summary>False until the user changes any channel toggle.</summary>
    public bool UserConfigured { get; set; }

    /// <summary>Optional override of the log directory.</summary>
    public string? Directory { get; set; }

    /// <summary>
    /// Until the user has configured logging, sets every channel except
    /// <see cref="PlayStats"/> to the given developer-edition default.
    /// </summary>
    public void ApplyDefaultsUntilConfigured(bool developerEdition)
    {
        // Once UserConfigured is true, every channel flag keeps whatever value it already has.
        if (UserConfigured) return;
        {
            George = developerEdition;
            PlaySession = developerEdition;
            SoundCommands = developerEdition;
            PpAlarms = developerEdition;
            PGlyph = developerEdition;
            GameEnable = developerEdition;
            // PlayStats deliberately untouched here.
        }
    }
}
