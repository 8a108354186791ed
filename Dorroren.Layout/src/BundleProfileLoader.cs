/*
 * Loads the ROM profile a bundle carries and makes sure it belongs to the bundle's game ROM: a
 * profile pinned to one ROM (DeclaredRomSha256) is refused for any other image, so a wrong
 * profile never drives a machine.
 */
using Dorroren.Core;

namespace Dorroren.Layout;

/// <summary>Reads and checks a bundle's profile.json.</summary>
public static class BundleProfileLoader
{
    /// <summary>
    /// The profile in <paramref name="profileJson"/>, or null when there is none. Throws when the
    /// JSON is not a profile or the profile is pinned to a different ROM than
    /// <paramref name="gameRom"/>.
    /// </summary>
    public static RomProfile? LoadValidated(byte[] gameRom, string? profileJson)
    {
        ArgumentNullException.ThrowIfNull(gameRom);
        if (string.IsNullOrWhiteSpace(profileJson)) return null;
        var profile = RomProfileJson.Deserialize(profileJson);
        if (!string.IsNullOrWhiteSpace(profile.DeclaredRomSha256))
        {
            var actual = AssetHash.Sha256Hex(gameRom);
            if (!string.Equals(actual, profile.DeclaredRomSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    $"The profile \"{profile.Name}\" is for a different ROM (SHA-256 {profile.DeclaredRomSha256}); this bundle's game ROM is {actual}.");
            }
        }

        return profile;
    }
}
