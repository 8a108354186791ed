/*
 * Turns a key press captured in the key mapper into a capture outcome and renders chords as text
 * such as "Ctrl+Shift+F5". Classify runs its checks in a fixed order: modifier-only keys, Escape,
 * chords the application reserves, then the caller's conflict callback. Only a press that passes
 * all four becomes a KeyChord. Modifier state is read from the live keyboard state of the current
 * thread, not from the key event. DescribeChord and KeyName use the same modifier flags and key
 * codes that Classify stores, so a stored chord describes back to the keys that were pressed.
 */
using System.Collections.Generic;
using Dorroren.Layout;
using Microsoft.UI.Input;
using Windows.System;
using Windows.UI.Core;

namespace Dorroren.WinUI;

internal static class KeyChordInput
{
    /// <summary>
    /// Each entry is an exact key and modifier set, and IsReservedChord tests for equality. So
    /// Ctrl+O is refused while Ctrl+Shift+O is allowed, and plain and Shift arrows need separate
    /// entries.
    /// </summary>
    private static readonly (VirtualKey Key, VirtualKeyModifiers Mods)[] ReservedChords = [
        (VirtualKey.S,          VirtualKeyModifiers.Control),
        (VirtualKey.S,          VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift),
        (VirtualKey.O,          VirtualKeyModifiers.Control),
        (VirtualKey.N,          VirtualKeyModifiers.Control),
        (VirtualKey.Z,          VirtualKeyModifiers.Control),
        (VirtualKey.Y,          VirtualKeyModifiers.Control),
        (VirtualKey.A,          VirtualKeyModifiers.Control),
        (VirtualKey.D,          VirtualKeyModifiers.Control),
        (VirtualKey.G,          VirtualKeyModifiers.Control),
        (VirtualKey.G,          VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift),
        (VirtualKey.F2,         VirtualKeyModifiers.None),
        (VirtualKey.F11,        VirtualKeyModifiers.None),
        (VirtualKey.Escape,     VirtualKeyModifiers.None),
        (VirtualKey.T,          VirtualKeyModifiers.Control),
        (VirtualKey.P,          VirtualKeyModifiers.Control),
        (VirtualKey.M,          VirtualKeyModifiers.Control),
        (VirtualKey.R,          VirtualKeyModifiers.Control),
        (VirtualKey.R,          VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift),
        (VirtualKey.Delete,     VirtualKeyModifiers.None),
        (VirtualKey.Left,       VirtualKeyModifiers.None),
        (VirtualKey.Right,      VirtualKeyModifiers.None),
        (VirtualKey.Up,         VirtualKeyModifiers.None),
        (VirtualKey.Down,       VirtualKeyModifiers.None),
        (VirtualKey.Left,       VirtualKeyModifiers.Shift),
        (VirtualKey.Right,      VirtualKeyModifiers.Shift),
        (VirtualKey.Up,         VirtualKeyModifiers.Shift),
        (VirtualKey.Down,       VirtualKeyModifiers.Shift),
        (VirtualKey.F4,         VirtualKeyModifiers.Menu),
    ];

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern uint MapVirtualKey(uint uCode, uint uMapType);
    /// <summary>
    /// Mapping type 2 asks MapVirtualKey for the unshifted character the key produces in the active
    /// layout, or 0 if it produces none.
    /// </summary>
    private const uint MapVkToChar = 2;

    public static bool IsReservedChord(VirtualKey key, VirtualKeyModifiers modifiers)
    {
        foreach (var (k, m) in ReservedChords)
            if (k == key && m == modifiers) return true;
        return false;
    }

    /// <summary>
    /// Why a chord cannot be bound, or null when it may be: a chord the application reserves is
    /// refused with the key mapper's wording. A lone modifier is never refused.
    /// </summary>
    public static string? Refusal(VirtualKey key, VirtualKeyModifiers modifiers) =>
        IsReservedChord(key, modifiers) ? DescribeChord(key, modifiers) + " is reserved by DORROREN." : null;

    /// <summary>
    /// All out values get defaults before the first return, so callers can read them on every
    /// outcome. Modifiers stay None for Ignored and Cancelled, conflictLabel is set only for
    /// Conflict, and chord is set only for Accepted.
    /// </summary>
    public static KeyChordCaptureOutcome Classify(
        VirtualKey key,
        out VirtualKeyModifiers modifiers,
        out KeyChord? chord,
        out string? conflictLabel,
        Func<VirtualKey, VirtualKeyModifiers, string?> findConflictLabel)
    {
        modifiers = VirtualKeyModifiers.None;
        chord = null;
        conflictLabel = null;

        // A lone modifier leaves capture running until the real key arrives: pressing Ctrl and
        // then K is classified once, as Ctrl+K.
        if (IsModifierKey(key))
            return KeyChordCaptureOutcome.Ignored;

        // This runs before modifiers are read, so Esc cancels with any modifiers held, and the
        // reserved Esc entry is never reached from here.
        if (key == VirtualKey.Escape)
            return KeyChordCaptureOutcome.Cancelled;

        modifiers = CurrentModifiers();

        if (IsReservedChord(key, modifiers))
            return KeyChordCaptureOutcome.Reserved;

        // The callback decides what counts as a clash; any non-null label blocks the chord and is
        // passed back for the message.
        conflictLabel = findConflictLabel(key, modifiers);
        if (conflictLabel != null)
            return KeyChordCaptureOutcome.Conflict;

        // The key and modifiers are stored as their raw enum integers, which the DescribeChord
        // overload casts back.
        chord = new KeyChord((int)key, (int)modifiers);
        return KeyChordCaptureOutcome.Accepted;
    }

    public static bool IsModifierKey(VirtualKey key) =>
        key is VirtualKey.Control or VirtualKey.LeftControl or VirtualKey.RightControl
            or VirtualKey.Menu or VirtualKey.LeftMenu or VirtualKey.RightMenu
            or VirtualKey.Shift or VirtualKey.LeftShift or VirtualKey.RightShift
            or VirtualKey.LeftWindows or VirtualKey.RightWindows;

    public static VirtualKeyModifiers CurrentModifiers()
    {
        var modifiers = VirtualKeyModifiers.None;
        if (IsDown(VirtualKey.Control)) modifiers |= VirtualKeyModifiers.Control;
        if (IsDown(VirtualKey.Menu)) modifiers |= VirtualKeyModifiers.Menu;
        if (IsDown(VirtualKey.Shift)) modifiers |= VirtualKeyModifiers.Shift;
        // Windows is tested per side; each of the other three modifiers is tested through its
        // combined key.
        if (IsDown(VirtualKey.LeftWindows) || IsDown(VirtualKey.RightWindows))
            modifiers |= VirtualKeyModifiers.Windows;
        return modifiers;
    }

    private static bool IsDown(VirtualKey key) =>
        InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);

    public static string DescribeChord(KeyChord? chord)
    {
        if (chord == null)
            return "(none)";

        return DescribeChord((VirtualKey)chord.Key, (VirtualKeyModifiers)chord.Modifiers);
    }

    /// <summary>
    /// Modifiers always come out in the order Ctrl, Alt, Shift, Win, followed by the key. For
    /// example, Shift|Control with F5 gives "Ctrl+Shift+F5" whatever order they were pressed in.
    /// </summary>
    public static string DescribeChord(VirtualKey key, VirtualKeyModifiers modifiers)
    {
        var parts = new List<string>(4);
        if (modifiers.HasFlag(VirtualKeyModifiers.Control)) parts.Add("Ctrl");
        if (modifiers.HasFlag(VirtualKeyModifiers.Menu)) parts.Add("Alt");
        if (modifiers.HasFlag(VirtualKeyModifiers.Shift)) parts.Add("Shift");
        if (modifiers.HasFlag(VirtualKeyModifiers.Windows)) parts.Add("Win");
        parts.Add(KeyName(key));
        return string.Join("+", parts);
    }

    /// <summary>
    /// The ranges rely on contiguous enum values. F5 minus F1 is 4, plus 1 gives "F5", and
    /// NumberPad3 gives "Num 3". Any key not listed falls through to the layout lookup.
    /// </summary>
    public static string KeyName(VirtualKey key) => key switch
    {
        >= VirtualKey.A and <= VirtualKey.Z => ((char)('A' + (key - VirtualKey.A))).ToString(),
        >= VirtualKey.Number0 and <= VirtualKey.Number9 => ((char)('0' + (key - VirtualKey.Number0))).ToString(),
        >= VirtualKey.F1 and <= VirtualKey.F24 => $"F{(key - VirtualKey.F1) + 1}",
        >= VirtualKey.NumberPad0 and <= VirtualKey.NumberPad9 => $"Num {(char)('0' + (key - VirtualKey.NumberPad0))}",
        VirtualKey.Multiply => "Num *",
        VirtualKey.Add => "Num +",
        VirtualKey.Subtract => "Num -",
        VirtualKey.Decimal => "Num .",
        VirtualKey.Divide => "Num /",
        VirtualKey.Space => "Space",
        VirtualKey.Enter => "Enter",
        VirtualKey.Tab => "Tab",
        VirtualKey.Back => "Backspace",
        VirtualKey.Escape => "Esc",
        VirtualKey.Delete => "Delete",
        VirtualKey.Insert => "Insert",
        VirtualKey.Home => "Home",
        VirtualKey.End => "End",
        VirtualKey.PageUp => "Page Up",
        VirtualKey.PageDown => "Page Down",
        VirtualKey.Left => "Left",
        VirtualKey.Right => "Right",
        VirtualKey.Up => "Up",
        VirtualKey.Down => "Down",
        _ => OemKeyName(key),
    };

    private static string OemKeyName(VirtualKey key)
    {
        // Resolve through the active keyboard layout rather than hard-coding punctuation.
        var ch = (char)(MapVirtualKey((uint)key, MapVkToChar) & 0x7FFF);
        // A result of 0, a space or a control character is not printable, so the enum name is used
        // instead.
        return ch > ' ' ? ch.ToString() : key.ToString();
    }
}
