/*
 * One stake/jackpot configuration of a machine, as a DIP byte selects it (e.g. "£4 jackpot, 10p play").
 */
namespace Dorroren.Core;

/// <summary>A stake and jackpot configuration the DIP switches select.</summary>
public sealed record MachineConfig
{
    /// <summary>Jackpot as shown, e.g. "£4".</summary>
    public string? JackpotLabel { get; init; }

    /// <summary>Price of play as shown, e.g. "10p".</summary>
    public string? StakeLabel { get; init; }

    /// <summary>Jackpot in whole pounds, when known.</summary>
    public int? JackpotPounds { get; init; }
}
