/*
 * Captures one refresh of the emulated cabinet as a sealed record. The positional parameters carry
 * the raw machine, coin-plane and meter readings. The init-only properties add further readouts
 * that a caller sets with an object initializer after construction, and any left unset keep their
 * type default. LiveDriftLifePence is the only computed member. It passes the seeds, games played,
 * price, meter readouts and target percent to AuditMeterMath on every read, so it is never stored.
 */
using System;
using Dorroren.Core;

namespace Dorroren.WinUI;

/// <summary>
/// Immutable view of one refreshed machine state, recorded by the window's refresh loop. This is the
/// seam a later UI thread can bind to instead of reading the machine's assigned mutable properties
/// directly.
/// </summary>
public sealed record CabinetSnapshot(
    byte[] Columns,
    byte[] Strobes,
    byte[] Lamps,
    int[] ReelPositions,
    long EmulatedUs,
    bool[] HoldLamps,
    bool[] ReelsLocked,
    bool NudgeOffered,
    bool HoldOffered,
    byte SpinTrigger,
    int? CashMeter,
    int Bank,
    int? CashOut,
    int? TokensIn,
    int? TokensOut,
    int? Refills,
    // DERIVED fields, appended after the raw inputs: the win-line symbols, the chosen win-line
    // index and counter, and the DIP switch reading.
    ReelSymbol[] WinLineSymbols,
    int WinLineIndex,
    int WinLineNoWin,
    byte DipSwitches,
    // Coin plane running totals, hopper states and the machine's counters.
    long CoinsValidated,
    long CoinsToHopper,
    long CoinsToCashbox,
    long CoinsReturned,
    long HopperCoinsPaid,
    bool HopperMotorOn,
    long TokenHopperCoinsPaid,
    bool TokenHopperMotorOn,
    long Refreshes,
    bool IsStable,
    int GamesPlayed,
    long StakePence,
    int TargetPercent,
    // Hopper and cashbox levels plus the coin-in diverter's position. The token hopper level is
    // null for a configuration with no tokens.
    long HopperLevelPence,
    long CashboxPence,
    long? TokenHopperLevelPence,
    bool CoinDivertToCashbox,
    // Win/loss meter readout.
    long WageredTenP,
    long WinningsTenP,
    // Held-state readout for the HOLD button lamp and its flash bit.
    bool ReelsHeld,
    bool HoldLampFlashOn,
    // Compensator readout; null when there is no value yet.
    CompensatorReadout? Compensator,
    int PricePence)
{
    public int CurrentLosingStreak { get; init; }

    /// <summary>
    /// Defaults to an empty array rather than null, so readers can take Length or loop over it
    /// without a null check when no digits were supplied.
    /// </summary>
    public byte[] AlphaDigits { get; init; } = Array.Empty<byte>();

    public long CashTubeCoinsPaid { get; init; }

    public long TokenTubeCoinsPaid { get; init; }

    public long PoundCoinsDispensed { get; init; }

    public long TokenCoinsDispensed { get; init; }

    public bool HopperIsTube { get; init; }

    public int LongestLosingStreak { get; init; }

    /// <summary>
    /// Together with LiveWinningsSeedPence, this is one of the two seeds that LiveDriftLifePence
    /// reads; if left unset, it feeds zero into that calculation.
    /// </summary>
    public long LiveWageredSeedPence { get; init; }

    public long LiveWinningsSeedPence { get; init; }

    /// <summary>
    /// The nullable Oxo and display readouts stay null unless assigned, so a consumer can tell an
    /// absent reading from a real zero.
    /// </summary>
    public int? OxoCreditPence { get; init; }

    public int? PacePercent { get; init; }

    public string? OxoDecodedText { get; init; }

    public byte[]? OxoStarburstSegments { get; init; }

    public int? OxoWinPence { get; init; }

    public int? OxoBankPence { get; init; }

    public int? WinBankDecimalDigit { get; init; }

    public int? FlatTopActiveCostRow { get; init; }

    /// <summary>
    /// Unlike the required positional Lamps argument, LampsFull and LampsPwmPhase are nullable and
    /// may be absent.
    /// </summary>
    public byte[]? LampsFull { get; init; }

    public byte[]? LampsPwmPhase { get; init; }

    public bool? OxoBoxLinkExpected { get; init; }

    public bool? OxoBoxLinkFault { get; init; }

    public bool OxoStationFeatureActive { get; init; }

    public bool OxoFeatureRoundelGlow { get; init; }

    /// <summary>
    /// Position, target and move progress are non-nullable, so an unset snapshot reports 0, 0 and
    /// 0.0 rather than no reading.
    /// </summary>
    public int OxoTurntablePosition { get; init; }

    public int OxoTurntableTarget { get; init; }

    public double OxoTurntableMoveProgress { get; init; }

    public string? OxoEngineerText { get; init; }

    /// <summary>Lifetime audit-meter drift, derived from the seeds and the meter readout.</summary>
    public long LiveDriftLifePence => AuditMeterMath.LiveDriftLifePence(
        LiveWageredSeedPence, GamesPlayed, PricePence, WageredTenP,
        LiveWinningsSeedPence, WinningsTenP, TargetPercent);
}
