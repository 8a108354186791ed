/*
 * STAND-IN for the machine engine's win-plan probes: this file executes no ROM code. The real
 * probes boot the ROM and watch it: George plays until the wins seen fill the prize ladders, and
 * coins are inserted under each cost setting to read the credit the game gives. With no engine
 * nothing is played, so the report says so and every price stays unmeasured.
 */
namespace Dorroren.Core.WinPlan;

/// <summary>Finds the win plan by watching George play (stand-in: nothing is played).</summary>
public static class WinPlanGeorgeProbe
{
    public static WinPlanReport Observe(byte[] rom, RomProfile profile) => new()
    {
        Decoded = false,
        WinSymbolCount = profile.Symbols.WinningSymbols.Count,
        Notes = $"Watching George play needs the machine engine; this build has a stand-in that runs no ROM code, "
            + $"so 0 spins of the {rom.Length:N0}-byte ROM were played and no wins were seen.",
    };
}

/// <summary>Measures the price of play under each DIP 1/2 cost setting (stand-in: nothing is measured).</summary>
public static class PriceOfPlayProbe
{
    /// <summary>Cost settings selected by DIP 1 and 2.</summary>
    private const int CostSettings = 4;

    /// <returns>Pence per play for each cost setting; null where it was not measured (all, in the stand-in).</returns>
    public static IReadOnlyList<int?> Measure(byte[] rom, RomProfile profile) => new int?[CostSettings];
}
