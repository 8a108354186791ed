/*
 * Writes the Windows Error Reporting LocalDumps settings under a key named after the running
 * executable's file name, so crashes of this program leave full dumps in a per-user folder.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace Dorroren.WinUI;

// Registers Windows Error Reporting local dumps (full user-mode dumps) for this executable under HKCU,
// written to %LOCALAPPDATA%\DORROREN\CrashDumps. Idempotent, never throws, no-op in portable mode.
internal static class WerCrashDumps
{
    private const string DumpFolderExpand = @"%LOCALAPPDATA%\DORROREN\CrashDumps";
    private const int DumpCount = 10;
    private const int DumpTypeFull = 2; // full user-mode memory dump, not the minidump default

    public static void Register()
    {
        if (PortableMode.IsPortable)
        {
            return;
        }
        try
        {
            string? exeName = Path.GetFileName(Environment.ProcessPath);
            if (string.IsNullOrEmpty(exeName))
            {
                return;
            }
            // CreateSubKey opens the key when it already exists, so repeated calls just rewrite
            // the same three values.
            using var dumps = Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Windows\Windows Error Reporting\LocalDumps\" + exeName);
            if (dumps is null)
            {
                return;
            }
            try
            {
                // Creating the folder is best effort; a failure here still lets the registry
                // values be written.
                Directory.CreateDirectory(Environment.ExpandEnvironmentVariables(DumpFolderExpand));
            }
            catch
            {
            }
            // Stored as an expandable string so the registry keeps the environment variable
            // unexpanded.
            dumps.SetValue("DumpFolder", DumpFolderExpand, RegistryValueKind.ExpandString);
            dumps.SetValue("DumpCount", DumpCount, RegistryValueKind.DWord);
            dumps.SetValue("DumpType", DumpTypeFull, RegistryValueKind.DWord);
        }
        catch
        {
        }
    }
}
