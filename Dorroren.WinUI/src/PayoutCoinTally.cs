/*
 * Turns the pound and token readings from each snapshot into running coin totals. A direct
 * instrument count is used when it is present, and the ten-pence payout meter is used otherwise.
 * Meter drops reset the baseline without adding any coins.
 */
namespace Dorroren.WinUI;

/// <summary>
/// Folds the cabinet surfaces (<see cref="CabinetSnapshot"/>) into two separate coin registers: a
/// pound register and a token register. The instrument counter is the counted figure when it is
/// offered; otherwise the meter's payout slide, in ten-pence units, is ticked into coins by the
/// value of one coin. A meter that falls back becomes a new baseline, never coins.
/// </summary>
internal sealed class PayoutCoinTally
{
    /// <summary>The ten-pence units one dispensed pound coin pushes the payout slide.</summary>
    public const int PoundCoinTenP = 10;

    /// <summary>The ten-pence units one dispensed token pushes the slide.</summary>
    public const int TokenCoinTenP = 2;

    /// <summary>
    /// A value of -1 means no meter reading has been seen yet.
    /// </summary>
    private int _cashOutSeenTenP = -1, _tokensOutSeenTenP = -1;
    /// <summary>
    /// These start at zero, so the first instrument reading counts in full.
    /// </summary>
    private long _poundInstrumentSeen, _tokenInstrumentSeen;
    /// <summary>
    /// Ten-pence units not yet making up a whole coin are carried over to later readings.
    /// </summary>
    private int _cashOutRemainderTenP, _tokensOutRemainderTenP;
    private long _poundCoins, _tokenCoins;

    public long PoundCoins => _poundCoins;
    public long TokenCoins => _tokenCoins;

    public void Observe(long? poundInstrumentCoins, int? cashOutTenP, long? tokenInstrumentCoins, int? tokensOutTenP)
    {
        if (poundInstrumentCoins is { } instrument)
        {
            FoldInstrument(instrument, ref _poundInstrumentSeen, ref _poundCoins);
            _cashOutSeenTenP = cashOutTenP ?? -1;
            _cashOutRemainderTenP = 0;
        }
        else
        {
            FoldPayoutSlide(cashOutTenP, PoundCoinTenP, ref _cashOutSeenTenP, ref _cashOutRemainderTenP, ref _poundCoins);
        }
        if (tokenInstrumentCoins is { } tokenInstrument)
        {
            FoldInstrument(tokenInstrument, ref _tokenInstrumentSeen, ref _tokenCoins);
            _tokensOutSeenTenP = tokensOutTenP ?? -1;
            _tokensOutRemainderTenP = 0;
        }
        else
        {
            FoldPayoutSlide(tokensOutTenP, TokenCoinTenP, ref _tokensOutSeenTenP, ref _tokensOutRemainderTenP,
                ref _tokenCoins);
        }
    }

    /// <summary>
    /// A counter that goes down only moves the baseline; totals never decrease.
    /// </summary>
    private static void FoldInstrument(long counter, ref long seen, ref long total)
    {
        if (counter > seen)
        {
            total += counter - seen;
        }
        seen = counter;
    }

    private static void FoldPayoutSlide(int? meterTenP, int coinTenP, ref int seen, ref int remainder, ref long total)
    {
        // A missing reading leaves the baseline and the remainder as they were.
        if (meterTenP is not { } reading)
        {
            return;
        }
        if (seen < 0 || reading < seen)
        {
            seen = reading;
            remainder = 0;
            return;
        }
        // For example, a token meter going from 30 to 45 adds 7 tokens and carries 1, while a
        // pound meter making the same move adds 1 coin and carries 5.
        remainder += reading - seen;
        seen = reading;
        total += remainder / coinTenP;
        remainder %= coinTenP;
    }
}
