/*
 * When to check for updates and whether an offered version is newer. Versions are dotted numbers
 * ("1.4", "1.4.2", "v1.4.2.7") with an optional pre-release tag ("1.5.0-beta2") and optional build
 * metadata ("+abc123", ignored). A pre-release is older than the same numbers without a tag.
 */
namespace Dorroren.WinUI.Updates;

/// <summary>Update-check schedule and version comparison.</summary>
internal static class UpdatePolicy
{
    /// <summary>Automatic checks run at most once per this interval.</summary>
    public static readonly TimeSpan AutoCheckInterval = TimeSpan.FromDays(1);

    /// <summary>True when <paramref name="offered"/> is a newer version than
    /// <paramref name="installed"/>. An unreadable version on either side is never an upgrade.</summary>
    public static bool IsUpgrade(string installed, string offered) =>
        TryParse(installed, out var have) && TryParse(offered, out var want) && Compare(want, have) > 0;

    /// <summary>Whether the hourly timer should check now: automatic checks must be on, the
    /// program not in kiosk mode, a public release with a readable version, and the last check at
    /// least <see cref="AutoCheckInterval"/> ago (a last check in the future, after a clock change,
    /// counts as due).</summary>
    public static bool ShouldAutoCheck(bool autoEnabled, bool kiosk, bool isPublicRelease, string installed,
        DateTimeOffset nowUtc, DateTimeOffset? lastCheckUtc)
    {
        if (!autoEnabled || kiosk || !isPublicRelease || !TryParse(installed, out _)) return false;
        if (lastCheckUtc is not { } last) return true;
        return last > nowUtc || nowUtc - last >= AutoCheckInterval;
    }

    private readonly record struct ParsedVersion(int[] Numbers, string? PreRelease);

    private static bool TryParse(string? text, out ParsedVersion version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var s = text.Trim();
        if (s.StartsWith('v') || s.StartsWith('V')) s = s[1..];
        var plus = s.IndexOf('+');
        if (plus >= 0) s = s[..plus];
        string? pre = null;
        var dash = s.IndexOf('-');
        if (dash >= 0)
        {
            pre = s[(dash + 1)..];
            s = s[..dash];
            if (pre.Length == 0) return false;
        }
        var parts = s.Split('.');
        if (parts.Length is < 1 or > 4) return false;
        var numbers = new int[4];
        for (var i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out numbers[i]))
                return false;
        version = new ParsedVersion(numbers, pre);
        return true;
    }

    private static int Compare(ParsedVersion a, ParsedVersion b)
    {
        for (var i = 0; i < 4; i++)
            if (a.Numbers[i] != b.Numbers[i]) return a.Numbers[i].CompareTo(b.Numbers[i]);
        if (a.PreRelease is null) return b.PreRelease is null ? 0 : 1;
        if (b.PreRelease is null) return -1;
        return string.CompareOrdinal(a.PreRelease, b.PreRelease);
    }
}
