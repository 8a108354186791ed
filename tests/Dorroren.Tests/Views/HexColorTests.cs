/*
 * Layout colour strings: what the cabinet and the editor's colour boxes read and write.
 */
using Dorroren.WinUI.Rendering;
using Windows.UI;
using Xunit;

namespace Dorroren.Tests.Views;

/// <summary>
/// Fallback matches none of the colours parsed here, so any wrong fall back to it fails the test.
/// </summary>
public class HexColorTests
{
    private static readonly Color Fallback = Color.FromArgb(255, 1, 2, 3);

    [Fact]
    public void ColourBoxTextRoundTripsThroughParseAndFormat()
    {
        // Eight digits read as AARRGGBB, and FormatArgb writes the same form back with a leading
        // '#'.
        Color c = HexColor.Parse("#80FF8800", Fallback);
        Assert.Equal(Color.FromArgb(0x80, 0xFF, 0x88, 0x00), c);
        Assert.Equal("#80FF8800", HexColor.FormatArgb(c));
    }

    [Fact]
    public void SixDigitsAreOpaqueAndShorthandDoubles()
    {
        // Six digits read as RRGGBB with alpha 255, and the '#' is optional. Three digits double
        // each digit, so F80 becomes FF8800.
        Assert.Equal(Color.FromArgb(255, 0x12, 0x34, 0x56), HexColor.Parse("123456", Fallback));
        Assert.Equal(Color.FromArgb(255, 0xFF, 0x88, 0x00), HexColor.Parse("#F80", Fallback));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("  ")]
    [InlineData("#12345")]
    [InlineData("#GG0000")]
    public void MissingOrMalformedGivesTheFallback(string? hex)
    {
        // Null, blank, five digits and non-hex digits all return Fallback instead of throwing.
        Assert.Equal(Fallback, HexColor.Parse(hex, Fallback));
    }
}
