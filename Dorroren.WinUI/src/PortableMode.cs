/*
 * Portable mode: the program runs from a removable drive and keeps everything beside itself. It is
 * on when a "portable.marker" file sits beside the executable (data then lives in "Data" and
 * layouts in "Layouts" next to it), or when the DORROREN_PORTABLE_DIR environment variable names a
 * folder (data in "<folder>/Data", layouts in "<folder>/Layouts"); the variable wins. In portable
 * mode nothing is written to the registry or the user's profile.
 */
namespace Dorroren.WinUI;

/// <summary>Whether the program runs portable, and where its data and layouts then live.</summary>
internal static class PortableMode
{
    /// <summary>Environment variable naming a portable root folder.</summary>
    public const string RootVariable = "DORROREN_PORTABLE_DIR";

    private const string MarkerName = "portable.marker";

    // The marker beside the exe does not change while the program runs: look once.
    private static readonly Lazy<bool> MarkerBesideExe =
        new(() => File.Exists(Path.Combine(AppContext.BaseDirectory, MarkerName)));

    /// <summary>The portable root, or null when not portable.</summary>
    private static string? Root
    {
        get
        {
            var fromEnvironment = Environment.GetEnvironmentVariable(RootVariable);
            if (!string.IsNullOrWhiteSpace(fromEnvironment)) return Path.GetFullPath(fromEnvironment.Trim());
            return MarkerBesideExe.Value ? AppContext.BaseDirectory : null;
        }
    }

    public static bool IsPortable => Root is not null;

    /// <summary>The portable data folder ("Data" under the root), or null when not portable.</summary>
    public static string? DataDir => Root is { } root ? Path.Combine(root, "Data") : null;

    /// <summary>The portable layouts folder ("Layouts" under the root), or null when not portable.</summary>
    public static string? LayoutsDir => Root is { } root ? Path.Combine(root, "Layouts") : null;
}
