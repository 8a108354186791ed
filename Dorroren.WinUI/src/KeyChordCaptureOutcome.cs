/*
 * Lists the five results a key chord capture can report.
 */
namespace Dorroren.WinUI;
internal enum KeyChordCaptureOutcome
{
    /// <summary>
    /// Ignored is 0, so an unset outcome reads as Ignored.
    /// </summary>
    Ignored,
    Cancelled,
    Reserved,
    Conflict,
    Accepted,
}
