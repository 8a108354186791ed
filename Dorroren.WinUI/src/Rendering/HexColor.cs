/*
 * Reads and writes the layout's colour strings. Layout files hold colours as "#RRGGBB" or
 * "#AARRGGBB" (the leading '#' may be left off, and "#RGB"/"#ARGB" shorthands are accepted); a
 * missing or malformed string gives the caller's fallback colour instead of an error.
 */
using System.Globalization;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Dorroren.WinUI.Rendering;

/// <summary>Hex colour strings to colours and brushes, and back.</summary>
public static class HexColor
{
    /// <summary>
    /// The colour a hex string names, or <paramref name="fallback"/> when the string is null, blank
    /// or not a hex colour. Six digits are opaque; eight digits carry alpha first.
    /// </summary>
    public static Color Parse(string? hex, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(hex)) return fallback;
        var s = hex.Trim();
        if (s.StartsWith('#')) s = s[1..];
        // Shorthand: each digit doubles, so "#F80" is "#FF8800".
        if (s.Length is 3 or 4)
        {
            s = string.Concat(s.Select(c => new string(c, 2)));
        }
        if (s.Length is not (6 or 8)
            || !uint.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint v))
        {
            return fallback;
        }
        if (s.Length == 6) v |= 0xFF000000;
        return Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }

    /// <summary>A solid brush of <see cref="Parse"/>'s colour.</summary>
    public static SolidColorBrush Brush(string? hex, Color fallback) => new(Parse(hex, fallback));

    /// <summary>The colour as "#AARRGGBB", upper-case, the form the layout stores.</summary>
    public static string FormatArgb(Color color) =>
        string.Create(CultureInfo.InvariantCulture, $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}");
}
