/*
 * Chooses what runs in the arcade's slots, and names a machine's family for the picker.
 */
namespace Dorroren.Layout.Arcade;

/// <summary>Spreads the chosen machines over the arcade's slots.</summary>
public static class ArcadeSelector
{
    /// <summary>The most machine instances one arcade launches.</summary>
    public const int MaxInstances = 16;

    /// <summary>
    /// <paramref name="count"/> slots (at most <see cref="MaxInstances"/>) filled from
    /// <paramref name="candidates"/>: each machine as evenly often as the slots allow (every one
    /// at least once when there are enough slots, a random choice when there are not), in random
    /// order. Empty when there are no candidates.
    /// </summary>
    public static IReadOnlyList<ArcadeCandidate> Expand(IReadOnlyList<ArcadeCandidate> candidates, int count, Random random)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(random);
        count = Math.Clamp(count, 0, MaxInstances);
        if (candidates.Count == 0 || count == 0) return Array.Empty<ArcadeCandidate>();

        var slots = new List<ArcadeCandidate>(count);
        while (slots.Count < count)
        {
            var round = candidates.ToArray();
            random.Shuffle(round);
            slots.AddRange(round.Take(count - slots.Count));
        }

        var result = slots.ToArray();
        random.Shuffle(result);
        return result;
    }
}

/// <summary>Groups arcade machines into families by name.</summary>
public static class ArcadeFamilies
{
    /// <summary>
    /// The family of a machine from its display name: the words before the first one that starts
    /// with a digit, a currency sign or a bracket, or before a " - " subtitle (so "Club Gold £250"
    /// and "Club Gold (2)" are both "Club Gold"). Null for a blank name.
    /// </summary>
    public static string? Classify(string displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName)) return null;
        var name = displayName;
        var dash = name.IndexOf(" - ", StringComparison.Ordinal);
        if (dash > 0) name = name[..dash];
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .TakeWhile(w => !char.IsDigit(w[0]) && w[0] is not ('£' or '$' or '€' or '(' or '['))
            .ToList();
        return words.Count > 0 ? string.Join(' ', words) : displayName.Trim();
    }
}
