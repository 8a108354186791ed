/*
 * Reel symbols, the symbol plan of a game (which symbols exist, which pay and in what order, and
 * the glyph each is shown with) and the reel bands (the symbol strip of each reel plus the stepper
 * geometry that maps motor steps to strip positions). A symbol's enum value is its pay code, the
 * key of a layout's reel theme.
 */
namespace Dorroren.Core;

/// <summary>A reel-strip symbol; the value is the pay code used to key reel artwork.</summary>
public enum ReelSymbol
{
    Blank,
    Cherry,
    Lemon,
    Orange,
    Plum,
    Grape,
    Melon,
    Bell,
    Bar,
    Seven,
    Star,
    Feature,
}

/// <summary>A game's symbols: which are defined, which pay (cheapest first) and their glyphs.</summary>
public sealed record SymbolPlan
{
    public string Name { get; init; } = "";

    /// <summary>Every symbol on the reels, in the plan's order.</summary>
    public IReadOnlyList<ReelSymbol> DefinedSymbols { get; init; } = [];

    /// <summary>The paying symbols, cheapest first.</summary>
    public IReadOnlyList<ReelSymbol> WinningSymbols { get; init; } = [];

    /// <summary>Display text per symbol; symbols not listed show their name.</summary>
    public IReadOnlyDictionary<ReelSymbol, string>? Glyphs { get; init; }

    /// <summary>True when the symbol pays.</summary>
    public bool IsWinning(ReelSymbol symbol) => WinningSymbols.Contains(symbol);

    /// <summary>Pay rank, 0 = cheapest paying symbol; non-paying symbols rank -1.</summary>
    public int Rank(ReelSymbol symbol)
    {
        for (var i = 0; i < WinningSymbols.Count; i++)
            if (WinningSymbols[i] == symbol) return i;
        return -1;
    }

    /// <summary>The text a symbol is shown with; never empty.</summary>
    public string Glyph(ReelSymbol symbol) =>
        Glyphs is not null && Glyphs.TryGetValue(symbol, out var g) && !string.IsNullOrEmpty(g) ? g : symbol.ToString();
}

/// <summary>Reel strips and the stepper geometry of the reels.</summary>
public sealed record ReelBands
{
    /// <summary>Symbols round one reel.</summary>
    public int SymbolsPerReel { get; init; }

    /// <summary>Motor steps from one symbol to the next.</summary>
    public double StepsPerSymbol { get; init; }

    /// <summary>Steps from the opto (home) flag to the centre of symbol 0 on the win line.</summary>
    public double OptoToSymbolCentreSteps { get; init; }

    /// <summary>The symbol strip of each reel, position 0 first.</summary>
    public IReadOnlyList<IReadOnlyList<ReelSymbol>> Strips { get; init; } = [];

    /// <summary>The symbol at a strip position; the position wraps round the strip (negative too).</summary>
    public ReelSymbol SymbolAt(int reel, int position)
    {
        if (reel < 0 || reel >= Strips.Count) return ReelSymbol.Blank;
        var strip = Strips[reel];
        if (strip.Count == 0) return ReelSymbol.Blank;
        var i = position % strip.Count;
        return strip[i < 0 ? i + strip.Count : i];
    }
}
