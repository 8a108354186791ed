/*
 * The Dorroren.WinUI.Rendering.Drawing namespace, which MainWindow's editor code imports. None of
 * its types is named by the program's remaining code, so only the namespace is declared here.
 */
namespace Dorroren.WinUI.Rendering.Drawing
{
}
