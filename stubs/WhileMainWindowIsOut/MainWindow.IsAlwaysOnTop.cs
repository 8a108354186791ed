/*
 * Stand-in, only while src/MainWindow.3.xaml.cs is out of the build (the csproj target
 * MainWindowOwnerStandin drops it by itself once that file compiles): the always-on-top state
 * the secondary windows copy from the main window.
 */
namespace Dorroren.WinUI;

public sealed partial class MainWindow
{
    /// <summary>Whether the main window is pinned on top; never while MainWindow is not built.</summary>
    internal bool IsAlwaysOnTop => false;
}
