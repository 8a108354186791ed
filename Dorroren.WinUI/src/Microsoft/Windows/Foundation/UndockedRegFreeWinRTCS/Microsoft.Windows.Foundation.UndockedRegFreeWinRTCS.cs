/*
 * Imports the Windows App Runtime's native load check for managed callers.
 */
using System.Runtime.InteropServices;
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal static class NativeMethods
    {
        /// <summary>
        /// ExactSpelling makes the call bind to this exact export name, with no A or W suffixed
        /// variant tried.
        /// </summary>
        [DllImport("Microsoft.WindowsAppRuntime.dll", ExactSpelling = true, EntryPoint = "WindowsAppRuntime_EnsureIsLoaded", CharSet = CharSet.Unicode)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
