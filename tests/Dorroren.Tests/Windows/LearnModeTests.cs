/*
 * Learn mode: lamp-latch bits that flip between frames are ranked newest first.
 */
using Dorroren.WinUI;
using Xunit;

namespace Dorroren.Tests.Windows;

public class LearnModeTests
{
    [Fact]
    public void RanksFlippedBitsNewestFirstWithTheirHitCounts()
    {
        var learn = new LearnMode();
        var frame = new byte[24];
        long counter = 0;
        learn.Feed(frame, counter++);                 // all dark: nothing flips
        frame[3] = 0x04; learn.Feed(frame, counter++); // port 3 bit 2 on
        frame[3] = 0x00; learn.Feed(frame, counter++); // and off again
        frame[17] = 0x81; learn.Feed(frame, counter++); // port 17 bits 0 and 7

        var recent = learn.Recent;
        Assert.Equal(3, recent.Count);
        Assert.All(recent.Take(2), t => Assert.Equal((17, 1, 3L), (t.Port, t.Hits, t.LastSeen)));
        Assert.Equal(new LearnToggle(3, 2, 2, 2), recent[2]);
    }
}
