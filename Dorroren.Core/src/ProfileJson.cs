/*
 * The hardware catalogue block of profile.json: the lamps, buttons, coins, reels and displays a
 * machine has, with their display names. The editor turns it into the layout's HardwareCatalogue.
 */
namespace Dorroren.Core;

/// <summary>Data-transfer shapes of the profile.json file.</summary>
public static class ProfileJson
{
    /// <summary>The "hardware" block: every part the layout editor can place. Arrays are never null.</summary>
    public sealed class HardwareDto
    {
        /// <summary>The ROM file name the catalogue was written for.</summary>
        public string? Rom { get; init; }
        public LampDto[] Lamps { get; init; } = [];
        public ButtonDto[] Buttons { get; init; } = [];
        public CoinDto[] Coins { get; init; } = [];
        public ReelDto[] Reels { get; init; } = [];
        public DisplayDto[] Displays { get; init; } = [];
    }

    /// <summary>A lamp: strobe port, bit, name and default colour ("#AARRGGBB").</summary>
    public sealed class LampDto
    {
        public int Port { get; init; }
        public int Bit { get; init; }
        public string Name { get; init; } = "";
        public string DefaultColour { get; init; } = "";
    }

    public sealed class ButtonDto
    {
        public CabinetButton Id { get; init; }
        public string DisplayName { get; init; } = "";
    }

    /// <summary>A coin; <see cref="Denomination"/> is a <see cref="CoinDenomination"/> name, unknown names are skipped by readers.</summary>
    public sealed class CoinDto
    {
        public string Denomination { get; init; } = "";
        public string DisplayName { get; init; } = "";
    }

    public sealed class ReelDto
    {
        public int Index { get; init; }
        public string DisplayName { get; init; } = "";
    }

    public sealed class DisplayDto
    {
        public int Channel { get; init; }
        public int Digits { get; init; }
        public string Name { get; init; } = "";
    }
}
