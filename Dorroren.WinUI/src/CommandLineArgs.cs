/*
 * Answers launch-option queries by rescanning the process arguments on each call, matching whole
 * arguments case-insensitively.
 */
namespace Dorroren.WinUI;

internal static class CommandLineArgs
{
    /// <summary>True when the process was launched with <paramref name="flag"/>.</summary>
    public static bool HasFlag(string flag)
    {
        var args = Environment.GetCommandLineArgs();
        foreach (var arg in args)
            if (string.Equals(arg, flag, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>The value following <paramref name="flag"/>, or null when the flag is absent or unvalued.</summary>
    public static string? ValueAfter(string flag)
    {
        var args = Environment.GetCommandLineArgs();
        // Starts at 1 to skip the executable path and stops one early so args[i + 1] exists; with
        // "app.exe --rom x", ValueAfter("--rom") returns "x", and a trailing flag yields null.
        for (int i = 1; i < args.Length - 1; i++)
            if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        return null;
    }
}
