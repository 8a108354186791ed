/*
 * What the DIP switches mean on a machine whose switches set its economics: DIP 1/2 pick one of
 * four prices of play, DIP 3/4/5 the payout percentage (row index DIP3·4 + DIP4·2 + DIP5), DIP 6/7
 * one of four prize structures (each a ladder of £ awards, jackpot first, paid in cash or tokens)
 * and DIP 8 the direct-payout mode. A two-switch pair reads "OFF/OFF, OFF/ON, ON/OFF, ON/ON" as
 * index 0..3, the first switch being the high bit. Also the switch groups of machines whose
 * switches are decoded by group rather than by this fixed plan.
 */
using System.Text.Json.Serialization;

namespace Dorroren.Core;

/// <summary>The decode of a machine's economic DIP switches.</summary>
public sealed record DipPlan
{
    public string Name { get; init; } = "";

    /// <summary>Payout percentage per DIP 3/4/5 row.</summary>
    public IReadOnlyList<int> Percentages { get; init; } = [];

    /// <summary>When set, the percentage is this row whatever the switches say.</summary>
    public int? ForcedPercentIndex { get; init; }

    /// <summary>The four price-of-play labels for DIP 1/2.</summary>
    public IReadOnlyList<string> CostOptions { get; init; } = [];

    /// <summary>The four prize-structure labels for DIP 6/7.</summary>
    public IReadOnlyList<string> PrizeStructures { get; init; } = [];

    /// <summary>Per prize structure, the awards in whole pounds, jackpot first.</summary>
    public IReadOnlyList<IReadOnlyList<int>> PrizeLadders { get; init; } = [];

    /// <summary>Per prize structure, whether the jackpot is paid in tokens.</summary>
    public IReadOnlyList<bool> JackpotInTokensByIndex { get; init; } = [];

    /// <summary>DIP 8 labels.</summary>
    public string PayoutOn { get; init; } = "";
    public string PayoutOff { get; init; } = "";

    /// <summary>The percentage switches do nothing: it is forced, or there is only one row.</summary>
    [JsonIgnore]
    public bool PercentageIsFixed => ForcedPercentIndex is not null || Percentages.Count == 1;

    /// <summary>DIP 1/2 as 0..3.</summary>
    public static int CostIndex(DipSwitches s) => (s.IsOn(1) ? 2 : 0) | (s.IsOn(2) ? 1 : 0);

    /// <summary>DIP 3/4/5 as 0..7.</summary>
    public static int PercentIndex(DipSwitches s) => (s.IsOn(3) ? 4 : 0) | (s.IsOn(4) ? 2 : 0) | (s.IsOn(5) ? 1 : 0);

    /// <summary>DIP 6/7 as 0..3.</summary>
    public static int PrizeIndex(DipSwitches s) => (s.IsOn(6) ? 2 : 0) | (s.IsOn(7) ? 1 : 0);

    /// <summary>The price of play the switches select, or "" when the plan lists none.</summary>
    public string Cost(DipSwitches s) => At(CostOptions, CostIndex(s)) ?? "";

    /// <summary>The payout percentage the switches (or the forced row) select; 0 when the plan has none.</summary>
    public int Percent(DipSwitches s)
    {
        if (Percentages.Count == 0) return 0;
        var i = ForcedPercentIndex is { } f && f >= 0 && f < Percentages.Count ? f : PercentIndex(s);
        return Percentages[Math.Min(i, Percentages.Count - 1)];
    }

    /// <summary>The DIP 8 label.</summary>
    public string Payout(DipSwitches s) => s.IsOn(8) ? PayoutOn : PayoutOff;

    /// <summary>The prize structure label with how its jackpot is paid, e.g. "£4 / £2 (jackpot in tokens)".</summary>
    public string PrizeWithMedium(DipSwitches s)
    {
        var label = At(PrizeStructures, PrizeIndex(s)) ?? "";
        return $"{label} (jackpot in {(JackpotInTokens(s) ? "tokens" : "cash")})";
    }

    /// <summary>The awards of the selected prize structure, jackpot first; empty when none.</summary>
    public IReadOnlyList<int> PrizeLadder(DipSwitches s) => At(PrizeLadders, PrizeIndex(s)) ?? [];

    /// <summary>True when the selected structure pays its jackpot in tokens.</summary>
    public bool JackpotInTokens(DipSwitches s)
    {
        var i = PrizeIndex(s);
        return i < JackpotInTokensByIndex.Count && JackpotInTokensByIndex[i];
    }

    /// <summary>
    /// Every distinct stake/jackpot configuration reachable by the price (DIP 1/2) and prize
    /// (DIP 6/7) switches, the other switches as in <paramref name="dip"/>.
    /// </summary>
    public IReadOnlyList<MachineConfig> EnumerateConfigs(byte dip)
    {
        var list = new List<MachineConfig>();
        for (var prize = 0; prize < 4; prize++)
        {
            for (var cost = 0; cost < 4; cost++)
            {
                var value = (byte)((dip & 0b1001_1100) | ((cost & 2) >> 1) | ((cost & 1) << 1) | ((prize & 2) << 4) | ((prize & 1) << 6));
                if (ConfigForDip(value) is { } config && !list.Contains(config)) list.Add(config);
            }
        }
        return list;
    }

    /// <summary>The configuration one DIP byte selects, or null when the plan names neither a price nor a prize.</summary>
    public MachineConfig? ConfigForDip(byte dip)
    {
        var s = new DipSwitches();
        s.LoadByte(dip);
        var stake = At(CostOptions, CostIndex(s));
        var ladder = PrizeLadder(s);
        if (stake is null && ladder.Count == 0) return null;
        int? jackpot = ladder.Count > 0 ? ladder[0] : null;
        return new MachineConfig
        {
            StakeLabel = stake,
            JackpotPounds = jackpot,
            JackpotLabel = jackpot is { } j ? $"£{j}{(JackpotInTokens(s) ? " tokens" : "")}" : At(PrizeStructures, PrizeIndex(s)),
        };
    }

    /// <summary>A copy with the percentage forced to a row (null = read the switches).</summary>
    public DipPlan WithForcedPercentIndex(int? index) => this with { ForcedPercentIndex = index };

    private static T? At<T>(IReadOnlyList<T> list, int i) where T : class => i < list.Count ? list[i] : null;
}

/// <summary>
/// A group of DIP switches that together set one thing, for machines decoded by group:
/// the switches (1-based) and, when the group has a readout, the value per switch combination.
/// </summary>
public sealed class DipEconomicGroup
{
    public string Header { get; init; } = "";

    /// <summary>Switch numbers (1–8); the first is the high bit of the combination.</summary>
    public IReadOnlyList<int> Switches { get; init; } = [];

    /// <summary>Caption of the decoded value, or null when the group has no readout.</summary>
    public string? ValueCaption { get; init; }

    /// <summary>The value per combination index; null when the group has no readout.</summary>
    public IReadOnlyList<string>? Values { get; init; }

    /// <summary>The value the switches select, or null when the group has no value for it.</summary>
    public string? DecodeValue(DipSwitches switches)
    {
        if (Values is null) return null;
        var index = 0;
        foreach (var n in Switches)
            index = (index << 1) | (n is >= 1 and <= 8 && switches.IsOn(n) ? 1 : 0);
        return index < Values.Count ? Values[index] : null;
    }
}
