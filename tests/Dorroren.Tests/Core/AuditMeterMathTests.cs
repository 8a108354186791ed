/*
 * Audit-meter sums and the lifetime drift against the target percentage; coin values and labels.
 */
using Dorroren.Core;
using Xunit;

namespace Dorroren.Tests.Core;

public class AuditMeterMathTests
{
    [Fact]
    public void TotalsTreatOneUnknownMeterAsZeroButBothAsUnknown()
    {
        Assert.Equal(150, AuditMeterMath.TotalMoneyTaken(100, 50));
        Assert.Equal(100, AuditMeterMath.TotalMoneyTaken(100, null));
        Assert.Null(AuditMeterMath.TotalMoneyPaidOut(null, null));
        Assert.Equal(-20, AuditMeterMath.ProfitAndLoss(80, 100));
        Assert.Equal(75.0, AuditMeterMath.PercentagePaidOut(75, 100));
        Assert.Null(AuditMeterMath.PercentagePaidOut(10, 0));
    }

    [Fact]
    public void LiveDriftIsTargetShareOfWageredMinusWon()
    {
        // 100 games at 20p = 2000p wagered; 78% of that is 1560p; 150 × 10p = 1500p won.
        Assert.Equal(60, AuditMeterMath.LiveDriftLifePence(0, 100, 20, 999, 0, 150, 78));
        // No price: the wagered 10p meter stands in (200 × 10p = 2000p).
        Assert.Equal(60, AuditMeterMath.LiveDriftLifePence(0, 100, 0, 200, 0, 150, 78));
    }

    [Fact]
    public void CoinsAndNotesHavePenceValuesAndLabels()
    {
        Assert.Equal(100, CoinDenominations.ValuePence(CoinDenomination.GbpPound));
        Assert.Equal("10p", CoinDenominations.Label(CoinDenomination.Coin10p));
        Assert.Equal("£1", CoinDenominations.Label(CoinDenomination.PoundCoin));
        Assert.Equal("£10", NoteDenominations.Label(NoteDenomination.Note10));
    }
}
