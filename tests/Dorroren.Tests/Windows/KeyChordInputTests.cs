/*
 * Key mapping: how a captured key becomes a chord, which chords are refused, and how chords read.
 */
using Dorroren.Layout;
using Dorroren.WinUI;
using Windows.System;
using Xunit;

namespace Dorroren.Tests.Windows;

public class KeyChordInputTests
{
    [Fact]
    public void ReservedChordsAreRefusedExactlyAndEscapeOrModifiersNeverBind()
    {
        // The refusal text is matched word for word.
        Assert.Equal("Ctrl+S is reserved by DORROREN.", KeyChordInput.Refusal(VirtualKey.S, VirtualKeyModifiers.Control));
        // Ctrl+Shift+O gets no refusal.
        Assert.Null(KeyChordInput.Refusal(VirtualKey.O, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift));
        // Pressing a modifier on its own gets no refusal text.
        Assert.Null(KeyChordInput.Refusal(VirtualKey.Shift, VirtualKeyModifiers.Shift));

        // The last argument supplies the refusal check. A lone modifier key returns Ignored and
        // produces no chord.
        Assert.Equal(KeyChordCaptureOutcome.Ignored, KeyChordInput.Classify(VirtualKey.LeftControl, out _, out var chord, out _, (_, _) => null));
        Assert.Null(chord);
        // This callback would refuse if it were asked, yet the result is still Cancelled, so
        // Escape is handled before any refusal check. It also reports no modifiers.
        Assert.Equal(KeyChordCaptureOutcome.Cancelled, KeyChordInput.Classify(VirtualKey.Escape, out var mods, out _, out _, (_, _) => "never asked"));
        Assert.Equal(VirtualKeyModifiers.None, mods);
    }

    [Fact]
    public void StoredChordDescribesModifiersInFixedOrder()
    {
        // The modifiers are given as Shift then Control, but the description puts Ctrl first.
        var chord = new KeyChord((int)VirtualKey.F5, (int)(VirtualKeyModifiers.Shift | VirtualKeyModifiers.Control));
        Assert.Equal("Ctrl+Shift+F5", KeyChordInput.DescribeChord(chord));
        // VirtualKeyModifiers.Menu is read as "Alt", and NumberPad3 is read as "Num 3".
        Assert.Equal("Alt+Num 3", KeyChordInput.DescribeChord(VirtualKey.NumberPad3, VirtualKeyModifiers.Menu));
        Assert.Equal("(none)", KeyChordInput.DescribeChord(null));
    }
}
