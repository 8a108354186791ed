/*
 * Declares the log channel names and three visual effects quality levels.
 */
namespace Dorroren.WinUI;
public enum LogChannel
{
    George,
    PlaySession,
    SoundCommands,
    PpAlarms,
    PGlyph,
    GameEnable,
    PlayStats,
}
public enum VisualEffectsQuality
{
    /// <summary>
    /// Off is 0, so an unset quality means effects are off.
    /// </summary>
    Off,
    Standard,
    High,
}
