/*
 * Holds one mappable entry: a stable id, two display texts and a chord, which is the only value
 * changed after construction.
 */
using Dorroren.Layout;

namespace Dorroren.WinUI;

/// <summary>A button or coin acceptor shown in the key mapper, with its current chord.</summary>
internal sealed class KeyMapEntry
{
    public KeyMapEntry(string id, string name, string actionLabel, KeyChord? chord)
    {
        Id = id;
        Name = name;
        ActionLabel = actionLabel;
        Chord = chord;
    }

    public string Id { get; }

    public string Name { get; }
    public string ActionLabel { get; }
    public KeyChord? Chord { get; set; }
}
