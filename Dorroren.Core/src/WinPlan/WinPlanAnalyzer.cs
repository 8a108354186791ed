/*
 * Reads a game's win plan and percentage table straight out of the ROM image, without running it.
 * The percentage table is found as the profile's compiled percentages, or failing that as the
 * first run of that many plausible percentages (50–99, non-decreasing, at least three different).
 * The prize ladders are found as a block of four back-to-back ladders, each strictly falling
 * (jackpot first, £1–£250), scored by how many awards agree with the profile's plan so that the
 * block belonging to this game wins over chance byte patterns. What is found is reported with how
 * it was found; the caller falls back to watching the game play when nothing decodes.
 */
namespace Dorroren.Core.WinPlan;

/// <summary>What static analysis found of a ROM's win plan, percentages and prices.</summary>
public sealed record WinPlanReport
{
    /// <summary>True when the four prize ladders were found.</summary>
    public bool Decoded { get; init; }
    /// <summary>How the ladders are stored, e.g. "4 × 3 byte table (£)".</summary>
    public string Format { get; init; } = "";
    public string Notes { get; init; } = "";
    /// <summary>Null when the compiled percentage labels match the ROM table; else what differs.</summary>
    public string? PercentageCrossCheckNote { get; init; }
    /// <summary>Paying symbols per ladder.</summary>
    public int WinSymbolCount { get; init; }
    /// <summary>The four prize ladders, £ per award, jackpot first (empty when not decoded).</summary>
    public IReadOnlyList<IReadOnlyList<int>> Ladders { get; init; } = [];
    /// <summary>The ROM's percentage table per DIP 3/4/5 row; null when not found.</summary>
    public IReadOnlyList<int>? RomPercentages { get; init; }
    /// <summary>Measured price in pence per DIP 1/2 cost option; null entries were not measured.</summary>
    public IReadOnlyList<int?>? PricePenceByCost { get; init; }

    /// <summary>A copy carrying measured prices.</summary>
    public WinPlanReport WithPrices(IReadOnlyList<int?>? prices) => this with { PricePenceByCost = prices };
}

/// <summary>Static (no CPU) decode of a ROM's win plan and percentage table.</summary>
public static class WinPlanAnalyzer
{
    private const int Structures = 4;
    private const int MaxPounds = 250;

    /// <summary>Decodes what it can of <paramref name="rom"/>'s win plan, guided by <paramref name="profile"/>.</summary>
    public static WinPlanReport Analyze(byte[] rom, RomProfile profile)
    {
        var (percentages, percentNote) = FindPercentages(rom, profile.Dip.Percentages);
        var ladderLength = profile.Dip.PrizeLadders.Count > 0 ? profile.Dip.PrizeLadders[0].Count : profile.Symbols.WinningSymbols.Count;
        var report = new WinPlanReport { RomPercentages = percentages, PercentageCrossCheckNote = percentNote, WinSymbolCount = ladderLength };
        if (ladderLength < 2)
            return report with { Notes = "The profile names no prize ladder or paying symbols, so there is no table shape to look for." };

        var (at, ladders, agree) = FindLadders(rom, ladderLength, profile.Dip.PrizeLadders);
        if (ladders is null)
            return report with { Notes = $"No block of {Structures} falling {ladderLength}-award ladders agreeing with the profile was found in the ROM." };
        return report with
        {
            Decoded = true,
            Ladders = ladders,
            Format = $"{Structures} × {ladderLength} byte table (£) at 0x{at:X4}",
            Notes = $"{agree} of {Structures * ladderLength} awards agree with the profile's compiled plan.",
        };
    }

    /// <summary>
    /// The input ports the ROM's code may read the DIP bank through: every port named by a Z80
    /// IN A,(n) byte pattern. The DIP port's number is not known statically, so this errs on the
    /// side of "read": only a ROM with no IN A,(n) at all reports none (a fixed plan by design).
    /// </summary>
    public static IReadOnlyCollection<int> DipRegionCellsRead(byte[] rom)
    {
        var ports = new SortedSet<int>();
        for (var i = 0; i + 1 < rom.Length; i++)
            if (rom[i] == 0xDB) ports.Add(rom[i + 1]); // Z80 IN A,(n)
        return ports;
    }

    private static (IReadOnlyList<int>? Table, string? Note) FindPercentages(byte[] rom, IReadOnlyList<int> compiled)
    {
        if (compiled.Count > 0 && compiled.All(p => p is >= 0 and <= 255)
            && IndexOf(rom, compiled.Select(p => (byte)p).ToArray()) >= 0)
            return (compiled.ToArray(), null);

        var length = compiled.Count > 0 ? compiled.Count : 8;
        for (var i = 0; i + length <= rom.Length; i++)
        {
            var run = rom.AsSpan(i, length);
            var plausible = true;
            for (var j = 0; j < length && plausible; j++)
                plausible = run[j] is >= 50 and <= 99 && (j == 0 || run[j] >= run[j - 1]);
            if (!plausible || run.ToArray().Distinct().Count() < 3) continue;
            var table = run.ToArray().Select(b => (int)b).ToArray();
            var differing = Enumerable.Range(0, Math.Min(length, compiled.Count)).Where(k => table[k] != compiled[k])
                .Select(k => $"row {k}: ROM {table[k]}%, label {compiled[k]}%").ToList();
            return (table, compiled.Count == 0
                ? "The profile has no percentage labels to compare with the ROM table."
                : "The ROM percentage table differs from the compiled labels (" + string.Join("; ", differing) + ").");
        }
        return (null, null);
    }

    private static (int At, IReadOnlyList<IReadOnlyList<int>>? Ladders, int Agree) FindLadders(
        byte[] rom, int length, IReadOnlyList<IReadOnlyList<int>> compiled)
    {
        var block = Structures * length;
        int bestAt = -1, bestAgree = 0;
        for (var i = 0; i + block <= rom.Length; i++)
        {
            if (!IsLadderBlock(rom, i, length)) continue;
            var agree = 0;
            for (var s = 0; s < Structures && s < compiled.Count; s++)
                for (var k = 0; k < length && k < compiled[s].Count; k++)
                    if (rom[i + s * length + k] == compiled[s][k]) agree++;
            if (agree > bestAgree)
            {
                bestAt = i;
                bestAgree = agree;
            }
        }
        // A chance pattern must not pass for the plan: at least half the awards have to agree.
        if (bestAt < 0 || bestAgree * 2 < block) return (-1, null, 0);
        var ladders = new IReadOnlyList<int>[Structures];
        for (var s = 0; s < Structures; s++)
            ladders[s] = rom.Skip(bestAt + s * length).Take(length).Select(b => (int)b).ToArray();
        return (bestAt, ladders, bestAgree);
    }

    private static bool IsLadderBlock(byte[] rom, int at, int length)
    {
        for (var s = 0; s < Structures; s++)
        {
            for (var k = 0; k < length; k++)
            {
                var v = rom[at + s * length + k];
                if (v is 0 or > MaxPounds) return false;
                if (k > 0 && v >= rom[at + s * length + k - 1]) return false;
            }
        }
        return true;
    }

    private static int IndexOf(byte[] haystack, byte[] needle) => haystack.AsSpan().IndexOf(needle);
}
