/*
 * Device paths as Windows names them ("\\?\..." interface paths, "\\.\" device names). The first
 * commit names this type only in a using alias; it offers the one check such paths need.
 */
namespace Dorroren.Core.Paths;

/// <summary>Windows device path helpers.</summary>
public static class DevicePath
{
    /// <summary>True for a Win32 device or device-interface path (\\?\ or \\.\).</summary>
    public static bool IsDevicePath(string? path) =>
        path is not null && (path.StartsWith(@"\\?\", StringComparison.Ordinal) || path.StartsWith(@"\\.\", StringComparison.Ordinal));
}
