/*
 * Addresses of lamps and keys on a layout element: a lamp is one bit of a lamp-strobe channel, a
 * key chord is a virtual key plus modifier flags. The flat-top nudge lamps are a set of optional
 * lamp bindings with the classic wiring as default.
 */
using System.Text.Json.Serialization;

namespace Dorroren.Layout;

/// <summary>One lamp: bit <paramref name="Bit"/> (0–7) of lamp-strobe channel <paramref name="Port"/> (17–23).</summary>
public sealed record LampBinding(int Port, int Bit)
{
    /// <summary>The bit as a mask, for testing the channel byte.</summary>
    [JsonIgnore]
    public byte Mask => (byte)(1 << Bit);
}

/// <summary>A keyboard shortcut: a VirtualKey and VirtualKeyModifiers flags, held as ints.</summary>
public sealed record KeyChord(int Key, int Modifiers);

/// <summary>The lamps of a flat-top nudge row; a null binding leaves that lamp out.</summary>
public sealed record FlatTopNudgeLamps
{
    public LampBinding? NudgeNow { get; init; }

    public LampBinding? One { get; init; }

    public LampBinding? Two { get; init; }

    public LampBinding? Three { get; init; }

    public LampBinding? TakeNudges { get; init; }

    /// <summary>The classic wiring: nudge now 20.4, nudges 21.5, 22.6, 17.1, take nudges 19.3.</summary>
    public static FlatTopNudgeLamps Default { get; } = new()
    {
        NudgeNow = new LampBinding(20, 4),
        One = new LampBinding(21, 5),
        Two = new LampBinding(22, 6),
        Three = new LampBinding(17, 1),
        TakeNudges = new LampBinding(19, 3),
    };
}
