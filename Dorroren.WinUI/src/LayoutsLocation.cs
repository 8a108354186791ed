/*
 * Resolves the layouts folder and the user-data root by trying portable mode, then a per-user
 * registry value, then a search up from the app's base directory. Resolve and UserDataRoot both go
 * through ReadConfiguredPath. That method returns null in portable mode, so a portable run never
 * reads the registry. WriteConfiguredPath stores the value that later calls to Resolve and
 * UserDataRoot read back.
 */
using Microsoft.Win32;

namespace Dorroren.WinUI;

/// <summary>
/// Where the layouts directory lives. Resolution order:
///   1. The portable-mode layouts directory, when running portable
///   2. <c>HKEY_CURRENT_USER\Software\DORROREN\LayoutsPath</c> - user-configured path
///   3. Walk up from <see cref="AppContext.BaseDirectory"/> looking for a <c>Layouts/</c> directory - dev checkout fallback
///
/// Also hosts the user-data root (see <see cref="UserDataRoot"/>).
/// </summary>
internal static class LayoutsLocation
{
    private const string RegistrySubKey = @"Software\DORROREN";
    private const string RegistryValueName = "LayoutsPath";

    public static string? Resolve()
    {
        // Portable mode pins layouts to the drive; the configured path below
        // is a real-install concept and does not apply.
        if (PortableMode.LayoutsDir is { } portable && Directory.Exists(portable)) return portable;

        // A configured path that no longer exists on disk is ignored, so resolution falls through
        // to the checkout search.
        if (ReadConfiguredPath() is { } configured && Directory.Exists(configured))
            return configured;

        return WalkUpToCheckoutLayouts();
    }

    /// <summary>
    /// Root of the mutable user-data tree. Follows the configured layouts
    /// path's parent directory when one is set; otherwise the DORROREN folder
    /// under the user's Documents.
    /// </summary>
    public static string UserDataRoot()
    {
        // Portable mode: everything under the portable data directory.
        if (PortableMode.DataDir is { } portable) return portable;

        // Unlike Resolve, this does not check that the configured folder exists; only its text is
        // used to derive the parent.
        if (ReadConfiguredPath() is { } configured)
        {
            // Trimming the trailing separator first makes GetDirectoryName return the real parent:
            // C:\DORROREN\Layouts\ gives C:\DORROREN rather than C:\DORROREN\Layouts.
            var parent = Path.GetDirectoryName(
                Path.TrimEndingDirectorySeparator(configured));
            // A configured root such as C:\ has no parent, so GetDirectoryName yields null and the
            // Documents fallback is used.
            if (!string.IsNullOrWhiteSpace(parent))
                return parent;
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DORROREN");
    }

    public static string? ReadConfiguredPath()
    {
        if (PortableMode.IsPortable) return null; // portable reads no registry
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistrySubKey);
            if (key?.GetValue(RegistryValueName) is string s)
            {
                var trimmed = s.Trim();
                // A value that is empty or only whitespace counts as not configured.
                return trimmed.Length > 0 ? trimmed : null;
            }
        }
        catch
        {
            // Registry unavailable - fall through to the discovery path.
        }
        return null;
    }

    public static bool WriteConfiguredPath(string path)
    {
        if (PortableMode.IsPortable) return false; // portable writes no registry
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistrySubKey);
            key.SetValue(RegistryValueName, path, RegistryValueKind.String);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string? WalkUpToCheckoutLayouts()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Checks the base directory itself first, then each ancestor up to the drive root; the
        // nearest Layouts folder found wins.
        for (var d = dir; d != null; d = d.Parent)
        {
            var candidate = Path.Combine(d.FullName, "Layouts");
            if (Directory.Exists(candidate)) return candidate;
        }
        return null;
    }
}
