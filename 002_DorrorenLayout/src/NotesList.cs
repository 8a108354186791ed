/*
 * The session's running notes from layout editing (skin imports, shortcut changes): short lines
 * such as "- Shortcut cleared: ...", kept in order for the session. Thread-safe, because notes are
 * added from the UI thread and from thread-pool continuations.
 */
namespace Dorroren.Layout;

/// <summary>The editing notes of this session, oldest first.</summary>
public static class NotesList
{
    /// <summary>The most notes kept; the oldest are dropped beyond it.</summary>
    private const int Capacity = 500;

    private static readonly Lock Gate = new();
    private static readonly List<string> Notes = [];

    public static void Add(string note)
    {
        ArgumentNullException.ThrowIfNull(note);
        lock (Gate)
        {
            Notes.Add(note);
            if (Notes.Count > Capacity) Notes.RemoveAt(0);
        }
    }

    /// <summary>A copy of the notes so far.</summary>
    public static IReadOnlyList<string> Items
    {
        get
        {
            lock (Gate) return Notes.ToArray();
        }
    }
}
