/*
 * The sums behind the audit-meter panel: money taken (cash plus tokens in), money paid out, profit
 * and loss, the percentage paid out, and the lifetime drift of actual winnings against the
 * target-percent payout of what was wagered.
 */
namespace Dorroren.Core;

/// <summary>Audit-meter arithmetic; null means the meter is not known.</summary>
public static class AuditMeterMath
{
    /// <summary>Cash in plus tokens in; null only when both are unknown.</summary>
    public static int? TotalMoneyTaken(int? cashIn, int? tokensIn) => SumKnown(cashIn, tokensIn);

    /// <summary>Cash out plus tokens out; null only when both are unknown.</summary>
    public static int? TotalMoneyPaidOut(int? cashOut, int? tokensOut) => SumKnown(cashOut, tokensOut);

    /// <summary>Taken minus paid, an unknown side counting as 0.</summary>
    public static int ProfitAndLoss(int? taken, int? paid) => (taken ?? 0) - (paid ?? 0);

    /// <summary>Paid out as a percentage of taken; null when either is unknown or nothing was taken.</summary>
    public static double? PercentagePaidOut(int? paidOut, int? taken) =>
        paidOut is { } o && taken is { } t && t > 0 ? o * 100.0 / t : null;

    /// <summary>
    /// Lifetime drift in pence: the target-percent share of everything wagered minus everything won.
    /// Positive means the machine owes wins. Wagered is the seed plus games × price, or the wagered
    /// 10p meter when no price is known; won is the seed plus the winnings 10p meter.
    /// </summary>
    public static long LiveDriftLifePence(long wageredSeedPence, int gamesPlayed, int pricePence, long wageredTenP,
        long winningsSeedPence, long winningsTenP, int targetPercent)
    {
        var wagered = wageredSeedPence + (pricePence > 0 ? (long)gamesPlayed * pricePence : wageredTenP * 10);
        var won = winningsSeedPence + winningsTenP * 10;
        return (long)Math.Round(wagered * targetPercent / 100.0) - won;
    }

    private static int? SumKnown(int? a, int? b) => a is null && b is null ? null : (a ?? 0) + (b ?? 0);
}
