/*
 * LED digits: which segments a raw segment byte lights (bit 0 = a ... bit 6 = g).
 */
using Dorroren.WinUI.Rendering;
using Xunit;

namespace Dorroren.Tests.Views;

public class SegmentDigitPatternTests
{
    [Fact]
    public void DigitSevenLightsOnlyABC()
    {
        // "7" on a seven-segment LED is a, b, c (0x07); the decimal point bit does not light a segment.
        Assert.Equal(new[] { true, true, true, false, false, false, false },
            SegmentDigitViewModel.SegmentsOf(0x87));
    }
}
