/*
 * The payout chute's coin count: instrument counters and ten-pence payout meters folded into coins.
 */
using Dorroren.WinUI;
using Xunit;

namespace Dorroren.Tests.WinUI;

/// <summary>
/// The four readings passed to Observe are nullable, and a null means that source gave no value on
/// that frame.
/// </summary>
public class PayoutCoinTallyTests
{
    [Fact]
    public void PayoutSlideTicksWholeCoinsAndCarriesTheRemainder()
    {
        // The first reading of 0 on the second source sets the start. The rise to 25 yields 2
        // pound coins, so 10 units make one coin and 5 are left over. The further rise of only 5
        // (25 to 30) completes the third coin, which shows the remainder is carried, not dropped.
        var tally = new PayoutCoinTally();
        tally.Observe(null, 0, null, 0);
        tally.Observe(null, 25, null, 3);
        Assert.Equal(2, tally.PoundCoins);
        Assert.Equal(1, tally.TokenCoins);
        tally.Observe(null, 30, null, 4);
        Assert.Equal(3, tally.PoundCoins);
        Assert.Equal(2, tally.TokenCoins);
    }

    [Fact]
    public void FallingMeterOrInstrumentIsANewBaselineNotCoins()
    {
        var tally = new PayoutCoinTally();
        // Both the first and fourth readings fall on the next frame. The test expects each fall to
        // become a fresh starting point rather than take coins away.
        tally.Observe(5, null, null, 40);
        tally.Observe(2, null, null, 2);
        tally.Observe(4, null, null, 4);
        Assert.Equal(7, tally.PoundCoins);
        Assert.Equal(1, tally.TokenCoins);
    }

    [Fact]
    public void MeterTakingOverFromTheInstrumentCountsOnlyNewCoins()
    {
        var tally = new PayoutCoinTally();
        // The first and second sources rise together (0 to 3 and 0 to 30) and are counted once, as
        // 3 coins. When only the second source is left, its rise from 30 to 40 adds just 1 coin.
        tally.Observe(0, 0, null, null);
        tally.Observe(3, 30, null, null);
        tally.Observe(null, 40, null, null);
        Assert.Equal(4, tally.PoundCoins);
    }
}
