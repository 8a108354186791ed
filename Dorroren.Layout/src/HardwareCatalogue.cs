/*
 * What a machine's hardware offers a layout: its lamps, buttons, coins, reels and displays, from
 * the hardware section of its profile. LayoutScaffold builds a starter screen from it and the
 * editor names lamps with it.
 */
namespace Dorroren.Layout;

/// <summary>The catalogue of one machine's addressable hardware; every list is empty by default.</summary>
public sealed class HardwareCatalogue
{
    /// <summary>The ROM the catalogue describes, if known.</summary>
    public string? Rom { get; init; }

    public IReadOnlyList<CatalogLamp> Lamps { get; init; } = Array.Empty<CatalogLamp>();

    public IReadOnlyList<CatalogButton> Buttons { get; init; } = Array.Empty<CatalogButton>();

    public IReadOnlyList<CatalogCoin> Coins { get; init; } = Array.Empty<CatalogCoin>();

    public IReadOnlyList<CatalogReel> Reels { get; init; } = Array.Empty<CatalogReel>();

    public IReadOnlyList<CatalogDisplay> Displays { get; init; } = Array.Empty<CatalogDisplay>();

    /// <summary>The lamp at that channel and bit, or null when the catalogue does not name it.</summary>
    public CatalogLamp? FindLamp(int port, int bit)
    {
        foreach (var lamp in Lamps)
        {
            if (lamp.Port == port && lamp.Bit == bit) return lamp;
        }

        return null;
    }
}
