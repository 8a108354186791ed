/*
 * The program's own version and build kind. The version is the assembly's informational version
 * (without any "+commit" suffix). A build is a public release only when the release build set the
 * "DorrorenPublicRelease" assembly metadata to true (see the csproj); every other build is a
 * development build, which shows developer menus and never updates itself.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace Dorroren.WinUI;

/// <summary>Installed version, release/development build, and the About-box line.</summary>
internal static class AppVersionInfo
{
    private static readonly Assembly Self = typeof(AppVersionInfo).Assembly;

    /// <summary>e.g. "1.4.2" (informational version, build metadata dropped).</summary>
    public static string InstalledVersion { get; } = ReadVersion();

    /// <summary>True only for builds made with DorrorenPublicRelease=true (public releases).</summary>
    public static bool IsPublicRelease { get; } = Self.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Any(a => a.Key == "DorrorenPublicRelease" && string.Equals(a.Value, "true", StringComparison.OrdinalIgnoreCase));

    /// <summary>The About box's first line, e.g. "DORROREN 1.4.2 (x64, release)".</summary>
    public static string DisplayLine =>
        $"DORROREN {InstalledVersion} ({RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant()}, " +
        (IsPublicRelease ? "release)" : "development build)");

    private static string ReadVersion()
    {
        var informational = Self.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var plus = informational.IndexOf('+');
            return plus >= 0 ? informational[..plus] : informational;
        }
        return Self.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
