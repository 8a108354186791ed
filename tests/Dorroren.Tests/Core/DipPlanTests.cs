/*
 * DIP switch decoding: the packed byte, the plan's cost / percentage / prize / payout reads, the
 * forced percentage, the stake-and-jackpot configurations, and user overrides laid over the plan.
 */
using Dorroren.Core;
using Xunit;

namespace Dorroren.Tests.Core;

public class DipPlanTests
{
    /// <summary>
    /// DIP 1 weighs 2 and DIP 2 weighs 1 in the cost index. The reads below show it: DIP 1 alone on
    /// gives 20p (index 2), and DIP 2 alone on gives 10p (index 1).
    /// </summary>
    private static readonly DipPlan Plan = new()
    {
        Percentages = [70, 72, 74, 76, 78, 80, 82, 84],
        CostOptions = ["5p", "10p", "20p", "25p"],
        PrizeStructures = ["£2", "£4", "£5", "£8"],
        PrizeLadders = [[2, 1], [4, 2], [5, 2], [8, 4]],
        JackpotInTokensByIndex = [false, false, true, false],
        PayoutOn = "Direct",
        PayoutOff = "Tube",
    };

    /// <summary>
    /// LoadByte sets the switches from the byte's bits with bit 0 as switch 1. So 0b1010_1001 (bits
    /// 0, 3, 5 and 7) reads as switches 1, 4, 6 and 8 on.
    /// </summary>
    private static DipSwitches Dips(byte value)
    {
        var s = new DipSwitches();
        s.LoadByte(value);
        return s;
    }

    [Fact]
    public void SwitchesDecodeThroughThePlan()
    {
        // DIP 1 on (cost ON/OFF = 2), DIP 4 on (percent row 2), DIP 6 on (prize ON/OFF = 2), DIP 8 on.
        var s = Dips(0b1010_1001);
        Assert.True(s.Switch1On && s.IsOn(4) && s.Switch6On && s.Switch8On && !s.Switch2On);
        Assert.Equal("20p", Plan.Cost(s));
        Assert.Equal(74, Plan.Percent(s));
        Assert.Equal([5, 2], Plan.PrizeLadder(s));
        Assert.True(Plan.JackpotInTokens(s));
        Assert.Equal("Direct", Plan.Payout(s));

        s.Set(1, false);
        s.Set(2, true);
        // Turning switch 1 off and switch 2 on moves the low bit up one place, so 0b1010_1001
        // becomes 0b1010_1010.
        Assert.Equal((byte)0b1010_1010, s.PackedValue);
        Assert.Equal("10p", Plan.Cost(s));
        // Switches are numbered 1 to 8, so 9 is out of range and must throw rather than read some
        // other bit.
        Assert.Throws<ArgumentOutOfRangeException>(() => s.IsOn(9));
    }

    [Fact]
    public void ForcedPercentIgnoresTheSwitches()
    {
        // Index 6 of the eight-entry percentage list is 82, counting 70, 72, 74, 76, 78, 80, 82
        // from index 0.
        var forced = Plan.WithForcedPercentIndex(6);
        Assert.True(forced.PercentageIsFixed);
        Assert.False(Plan.PercentageIsFixed);
        Assert.Equal(82, forced.Percent(Dips(0)));
        // 0b0001_1100 turns on switches 3, 4 and 5, which would move the percentage row on a plan
        // without a forced index.
        Assert.Equal(82, forced.Percent(Dips(0b0001_1100)));
    }

    [Fact]
    public void ConfigsCoverEveryStakeAndPrize()
    {
        var configs = Plan.EnumerateConfigs(0);
        // Four cost options times four prize structures give the sixteen configurations.
        Assert.Equal(16, configs.Count);
        // 0b0010_0001 turns on switches 1 and 6, so both the cost and the prize index come out as
        // 2. That gives 20p and the £5 ladder, whose entry in JackpotInTokensByIndex is true.
        var headline = Plan.ConfigForDip(0b0010_0001); // cost index 2, prize index 2
        Assert.Equal(new MachineConfig { StakeLabel = "20p", JackpotPounds = 5, JackpotLabel = "£5 tokens" }, headline);
        // A plan with no options has nothing to pick from, so it yields no configuration.
        Assert.Null(new DipPlan().ConfigForDip(0));
    }

    [Fact]
    public void OverrideReplacesOnlyEditedEntries()
    {
        // A null entry keeps the plan's value at that index, so only index 1 is replaced in each
        // list.
        var edit = new DipPlanOverride { Cost = [null, "15p", null, null], PrizeLadder = [null, [6, 3], null, null] };
        var plan = edit.ApplyTo(Plan);
        Assert.Equal(["5p", "15p", "20p", "25p"], plan.CostOptions);
        Assert.Equal([6, 3], plan.PrizeLadders[1]);
        Assert.Equal([8, 4], plan.PrizeLadders[3]);
        Assert.True(new DipPlanOverride().IsEmpty);
    }

    [Fact]
    public void OverrideStoreKeepsEditsPerRomAcrossReopen()
    {
        // The folder does not exist yet, so the store's first Set must create it. The finally
        // block removes the whole folder.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "dip-overrides.json");
        try
        {
            new DipOverrideStore(path).Set("ABC", new DipPlanOverride { PayoutOn = "Cash" });
            var reopened = new DipOverrideStore(path);
            // The key is matched regardless of case: it was stored as ABC and is read here as abc.
            Assert.Equal("Cash", reopened.Get("abc")!.PayoutOn);
            Assert.Null(reopened.Get("other"));
            // Clear is checked through a third, fresh store, so the removal must reach the file
            // and not only the in-memory state.
            reopened.Clear("ABC");
            Assert.Null(new DipOverrideStore(path).Get("ABC"));
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
        }
    }
}
