/*
 * The plain rules inside the secondary windows (private static helpers, reached by reflection so the
 * windows themselves are never created): DIP label overrides, the analyser's labels, ROM profile
 * field validation and the spoilers' countdown readout.
 */
using System.Globalization;
using System.Reflection;
using Dorroren.WinUI;
using Xunit;

namespace Dorroren.Tests.Windows;

public class WindowRulesTests
{
    /// <summary>
    /// GetMethod returns null for a wrong name, so a typo fails as a NullReferenceException. Invoke
    /// is given a null target because the helpers are static.
    /// </summary>
    private static object? Call<TWindow>(string name, params object?[] args) =>
        typeof(TWindow).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    [Fact]
    public void DipLabelEditsAreStoredOnlyWhenTheyDifferFromTheBasePlan()
    {
        string[] baseCost = ["10p", "20p", "25p", "30p"];
        // A copy with equal content returns null, which means there is no override to store.
        Assert.Null(Call<DipSwitchesWindow>("DiffArray", baseCost.ToArray(), baseCost));
        string[] edited = ["10p", "20p", "25p", "50p"];
        // Assert.Same checks that the edited array itself is returned, not a copy.
        Assert.Same(edited, Call<DipSwitchesWindow>("DiffArray", edited, baseCost));

        IReadOnlyList<IReadOnlyList<int>> baseLadder = [[5, 10], [5, 15]];
        // The inner lists are compared by value, so equal rows in new arrays still give null.
        Assert.Null(Call<DipSwitchesWindow>("DiffLadder", new[] { new[] { 5, 10 }, new[] { 5, 15 } }, baseLadder));
        var longer = new[] { new[] { 5, 10 }, new[] { 5, 15, 25 } };
        // A row that has gained an entry counts as a difference.
        Assert.Same(longer, Call<DipSwitchesWindow>("DiffLadder", longer, baseLadder));
    }

    [Fact]
    public void AnalyserPricesAndLaddersReadLikeTheCostAndPrizeLabels()
    {
        // Values under 100 print as pence. Whole pounds drop the decimals, and 250 keeps ".50".
        Assert.Equal("50p", Call<DipSwitchesWindow>("FormatPrice", 50));
        Assert.Equal("£2", Call<DipSwitchesWindow>("FormatPrice", 200));
        Assert.Equal("£2.50", Call<DipSwitchesWindow>("FormatPrice", 250));
        // The input is given largest first, but the label lists the values smallest first.
        Assert.Equal("£5 / £20 / £100", Call<DipSwitchesWindow>("FormatLadderLabel", new[] { 100, 20, 5 }));
    }

    [Fact]
    public void RomProfileHexFieldsAreRequiredAndRangeChecked()
    {
        var errors = new List<string>();
        // The args array is passed on as it is, so the method's out value is written back into
        // args[1].
        object?[] args = ["0xFF", null, "Lamp port", errors];
        Assert.Equal(true, Call<RomProfileEditorWindow>("TryParseHexByte", args));
        Assert.Equal((byte)255, args[1]);

        // 0x1FF does not fit in a byte.
        Assert.Equal(false, Call<RomProfileEditorWindow>("TryParseHexByte", "0x1FF", null, "Lamp port", errors));
        // A field holding only whitespace counts as missing.
        Assert.Equal(false, Call<RomProfileEditorWindow>("TryParseHexUShort", " ", null, "Bank cell", errors));
        Assert.Equal(false, Call<RomProfileEditorWindow>("TryParseInt", "-1", null, "Steps", errors));
        // Messages pile up in the shared list in call order. The first, successful call added
        // none.
        Assert.Equal(
            ["Lamp port must be a hex byte (0x00-0xFF).", "Bank cell is required.", "Steps must be a non-negative integer."],
            errors);
    }

    [Fact]
    public void SpoilerCountdownsSayDueHeldOrCounting()
    {
        var culture = CultureInfo.CurrentCulture;
        // The invariant culture fixes the thousands separator as a comma for the "1,234" case.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            // A null count reads as not pinned whatever the second argument is.
            Assert.Equal("(not pinned)", Call<SpoilersWindow>("CountdownLabel", null, true));
            Assert.Equal("DUE - designated on the next eligible spin", Call<SpoilersWindow>("CountdownLabel", 0, false));
            // For a non-zero count, the second argument picks between "counting now" and "held".
            Assert.Equal("1,234 spins away, counting now", Call<SpoilersWindow>("CountdownLabel", 1234, true));
            Assert.Equal("12 spins away, held", Call<SpoilersWindow>("CountdownLabel", 12, false));
        }
        finally
        {
            // The culture is restored in finally so a failed assertion cannot leave it changed for
            // other tests.
            CultureInfo.CurrentCulture = culture;
        }
    }
}
