/*
 * Tells a bundle's game ROM from its sound ROM by file name: a name containing "snd" or "sound"
 * is the sound board's, any other is the game's. Names are taken in ordinal order so the choice
 * does not depend on the order the caller lists them in.
 */
namespace Dorroren.Core;

/// <summary>Picks the game and sound ROM out of a list of ROM file names.</summary>
public static class RomScanner
{
    /// <summary>The game and sound ROM names found; either is null when there is none.</summary>
    public sealed record Result(string? GameFile, string? SoundFile);

    public static Result Scan(IReadOnlyList<string> names)
    {
        string? game = null, sound = null;
        foreach (var name in names.Order(StringComparer.OrdinalIgnoreCase))
        {
            if (IsSoundName(name)) sound ??= name;
            else game ??= name;
        }
        return new Result(game, sound);
    }

    /// <summary>True for a sound-board ROM name ("snd" or "sound", any case).</summary>
    public static bool IsSoundName(string name) =>
        name.Contains("snd", StringComparison.OrdinalIgnoreCase) || name.Contains("sound", StringComparison.OrdinalIgnoreCase);
}
