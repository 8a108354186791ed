/*
 * The DIP window's win-plan analyser reading a ROM image: the four prize ladders are taken from the
 * ROM (not copied from the profile) once most awards agree with the profile's plan, the
 * percentage table is found as compiled, and a ROM holding no such block is reported undecoded.
 */
using Dorroren.Core;
using Dorroren.Core.WinPlan;
using Xunit;

namespace Dorroren.Tests.Core;

public class WinPlanAnalyzerTests
{
    [Fact]
    public void LaddersAreReadFromTheRomWhenMostAwardsAgreeWithThePlan()
    {
        var profile = new RomProfile
        {
            Name = "t",
            Dip = new DipPlan { Percentages = [70, 74, 78, 82], PrizeLadders = [[10, 5, 2], [20, 10, 5], [15, 5, 2], [25, 10, 4]] },
        };
        var rom = Enumerable.Repeat((byte)0xFF, 0x200).ToArray();
        byte[] percentages = [70, 74, 78, 82];
        byte[] ladders = [10, 5, 2, 20, 10, 5, 15, 5, 2, 30, 10, 4]; // the ROM's top jackpot is £30
        percentages.CopyTo(rom, 0x10);
        ladders.CopyTo(rom, 0x100);

        var report = WinPlanAnalyzer.Analyze(rom, profile);

        Assert.True(report.Decoded);
        Assert.Equal([30, 10, 4], report.Ladders[3]);
        Assert.Equal([70, 74, 78, 82], report.RomPercentages);
        Assert.Null(report.PercentageCrossCheckNote);
        Assert.Contains("11 of 12", report.Notes);

        Array.Fill(rom, (byte)0xFF, 0x100, 6); // two structures gone: fewer than half the awards agree
        Assert.False(WinPlanAnalyzer.Analyze(rom, profile).Decoded);
    }
}
