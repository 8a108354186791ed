/*
 * Coin and banknote denominations a cabinet accepts, with their values in pence and the short
 * labels the panel shows ("10p", "£1", "£5"). Profiles name coins by enum name, parsed ignoring case.
 */
namespace Dorroren.Core;

/// <summary>A coin the acceptor can take.</summary>
public enum CoinDenomination
{
    Coin1p,
    Coin2p,
    Coin5p,
    Coin10p,
    Coin20p,
    Coin50p,
    /// <summary>The £1 coin. <see cref="PoundCoin"/> and <see cref="GbpPound"/> are the same value.</summary>
    OnePound,
    PoundCoin = OnePound,
    GbpPound = OnePound,
}

/// <summary>A banknote the note validator can take.</summary>
public enum NoteDenomination
{
    Note5,
    Note10,
    Note20,
}

/// <summary>Values and labels of <see cref="CoinDenomination"/>.</summary>
public static class CoinDenominations
{
    /// <summary>The coin's value in pence.</summary>
    public static int ValuePence(CoinDenomination coin) => coin switch
    {
        CoinDenomination.Coin1p => 1,
        CoinDenomination.Coin2p => 2,
        CoinDenomination.Coin5p => 5,
        CoinDenomination.Coin10p => 10,
        CoinDenomination.Coin20p => 20,
        CoinDenomination.Coin50p => 50,
        CoinDenomination.OnePound => 100,
        _ => throw new ArgumentOutOfRangeException(nameof(coin), coin, null),
    };

    /// <summary>Short panel label: "10p" below a pound, "£1" and up in pounds.</summary>
    public static string Label(CoinDenomination coin)
    {
        var pence = ValuePence(coin);
        return pence < 100 ? $"{pence}p" : $"£{pence / 100}";
    }
}

/// <summary>Values and labels of <see cref="NoteDenomination"/>.</summary>
public static class NoteDenominations
{
    /// <summary>The note's value in whole pounds.</summary>
    public static int ValuePounds(NoteDenomination note) => note switch
    {
        NoteDenomination.Note5 => 5,
        NoteDenomination.Note10 => 10,
        NoteDenomination.Note20 => 20,
        _ => throw new ArgumentOutOfRangeException(nameof(note), note, null),
    };

    /// <summary>Panel label, e.g. "£5".</summary>
    public static string Label(NoteDenomination note) => $"£{ValuePounds(note)}";
}
