/*
 * Stand-in, only while src/MainWindow.14.xaml.cs is out of the build (the csproj target
 * MainWindowOwnerStandin drops it by itself once that file compiles): the owner window the
 * secondary windows centre on and follow. With no MainWindow built there is no owner.
 */
namespace Dorroren.WinUI;

public sealed partial class MainWindow
{
    /// <summary>The running main window; none while MainWindow itself is not built.</summary>
    internal static MainWindow? Instance => null;
}
