/*
 * Immutable layout choices for a classic cabinet: a flat-top flag, win-row lamp lists, and
 * optional collect, bank and nudge lamps.
 */
namespace Dorroren.Layout;

public sealed record ClassicLayoutOptions
{
    public bool FlatTop { get; init; }
    public IReadOnlyList<LampBinding> WinRowLamps { get; init; }
    public IReadOnlyList<LampBinding> WinRowValueLamps { get; init; }
    public LampBinding? CollectLamp { get; init; }
    public LampBinding? BankLamp { get; init; }
    public FlatTopNudgeLamps? NudgeLamps { get; init; }
}
