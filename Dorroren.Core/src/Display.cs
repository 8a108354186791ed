/*
 * Reading the cabinet's outputs: whether a lamp is lit in the lamp-strobe bytes, and which
 * character a seven-segment digit shows (segments a–g are bits 0–6, the decimal point bit 7).
 */
namespace Dorroren.Core;

/// <summary>Lamp and seven-segment decoding.</summary>
public static class Display
{
    /// <summary>True when any bit of <paramref name="mask"/> is set in the lamp byte of <paramref name="port"/> (the port indexes the array); false for a port outside it.</summary>
    public static bool IsLampLit(byte[] lamps, int port, byte mask) =>
        port >= 0 && port < lamps.Length && (lamps[port] & mask) != 0;

    /// <summary>
    /// The character a seven-segment pattern shows, ignoring the decimal point: digits, a few
    /// letters, '-' and ' ' for blank; '?' for a pattern that is none of these.
    /// </summary>
    public static char DecodeDigit(byte segments) => (segments & 0x7F) switch
    {
        0x00 => ' ',
        0x3F => '0',
        0x06 => '1',
        0x5B => '2',
        0x4F => '3',
        0x66 => '4',
        0x6D => '5',
        0x7D or 0x7C => '6',
        0x07 or 0x27 => '7',
        0x7F => '8',
        0x6F or 0x67 => '9',
        0x77 => 'A',
        0x39 => 'C',
        0x5E => 'd',
        0x79 => 'E',
        0x71 => 'F',
        0x76 => 'H',
        0x38 => 'L',
        0x73 => 'P',
        0x3E => 'U',
        0x40 => '-',
        _ => '?',
    };
}
