/*
 * The wiring a ROM profile declares: which lamp-strobe port and bit lights each panel lamp, which
 * input line each coin mech posts on, where the coin lockout and audit meters live, and the RAM
 * cells the autoplayer ("George") watches. All are plain records edited by the ROM profile editor
 * and stored in profile.json.
 */
namespace Dorroren.Core;

/// <summary>One lamp: strobe port and bit (0–7).</summary>
public readonly record struct LampAddress(int Port, int Bit)
{
    /// <summary>The bit as a mask on its port byte.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public byte Mask => (byte)(1 << (Bit & 7));
}

/// <summary>The lamps of the panel buttons and nudge indicators.</summary>
public sealed record LampMap
{
    public LampAddress Hold1 { get; init; }
    public LampAddress Hold2 { get; init; }
    public LampAddress Hold3 { get; init; }
    public LampAddress Collect { get; init; }
    /// <summary>Null on panels without a separate CANCEL lamp.</summary>
    public LampAddress? Cancel { get; init; }
    public LampAddress Start { get; init; }
    public LampAddress Auto { get; init; }
    public LampAddress NudgesRemaining1 { get; init; }
    public LampAddress NudgesRemaining2 { get; init; }
    public LampAddress NudgesRemaining3 { get; init; }
    public LampAddress? BankCollect { get; init; }
    public LampAddress? InsertCoin { get; init; }
}

/// <summary>One coin-mech input line: input port and the bit mask the coin pulses.</summary>
public sealed record CoinLine(int Port, byte BitMask);

/// <summary>The coin mech loom: which line each accepted coin posts on (null = not accepted).</summary>
public sealed record CoinLoom
{
    public CoinLine? TenPence { get; init; }
    public CoinLine? TwentyPence { get; init; }
    public CoinLine? FiftyPence { get; init; }
    public CoinLine? OnePound { get; init; }
    public CoinLine? TwentyPenceToken { get; init; }
}

/// <summary>Coin lockout: the RAM cell holding credit and the credit at which coins are refused.</summary>
public sealed record CoinLockoutPlan(ushort CreditCell, int MaxCredit);

/// <summary>Which electromechanical meter counts each audit total (null = not metered).</summary>
public sealed record AuditMeterMap
{
    public int? CashInIndex { get; init; }
    public int? CashOutIndex { get; init; }
    public int? TokensInIndex { get; init; }
    public int? TokensOutIndex { get; init; }
    public int? RefillsIndex { get; init; }
}

/// <summary>A second payout hopper: the coin it pays and its motor and opto lines (bits are masks).</summary>
public sealed record SecondHopper
{
    public int CoinValuePence { get; init; }
    public byte MotorPort { get; init; }
    public byte MotorBit { get; init; }
    public byte OptoPort { get; init; }
    public byte OptoBit { get; init; }
}

/// <summary>
/// RAM cells and flags the autoplayer reads to see what the game offers (holds, nudges, wins,
/// bank, credit) and how to answer it.
/// </summary>
public sealed record GeorgeRamMap
{
    public ushort SpinTrigger { get; init; }
    public ushort HoldsOffered { get; init; }
    /// <summary>Value of <see cref="HoldsOffered"/> meaning "holds on offer".</summary>
    public byte HoldsOfferedValue { get; init; }
    /// <summary>Any non-zero value of <see cref="HoldsOffered"/> means an offer (a count), not just <see cref="HoldsOfferedValue"/>.</summary>
    public bool HoldsOfferedIsNonZeroCount { get; init; }
    public ushort Bank { get; init; }
    public bool BankIs16Bit { get; init; }
    public ushort? BankDisplayCell { get; init; }
    public ushort CreditLo { get; init; }
    public ushort CreditHi { get; init; }
    public ushort WinLine { get; init; }
    /// <summary>Value of <see cref="WinLine"/> when the line holds no win.</summary>
    public byte WinLineNoWin { get; init; }
    public bool WinFromSymbols { get; init; }
    public ushort NudgeState { get; init; }
    public ushort NudgesRemaining { get; init; }
    public ushort HoldNudgeReelMask { get; init; }
    public bool ConfirmHoldsViaReelMask { get; init; }
    public ushort LastDisplayed { get; init; }
    public ushort AutoplayFlag { get; init; }
    public bool NudgeOfferFromLamp { get; init; }
    public bool HoldOfferFromLamp { get; init; }
    public bool NudgesViaLampOnly { get; init; }
    public ushort? NudgeTakeCell { get; init; }
    public byte NudgeTakeValue { get; init; }
    public bool MachineAutoHoldsNoHoldOffer { get; init; }
    public bool DeclineHoldsWithCancel { get; init; }
    public ushort? HoldPromptCell { get; init; }
}
