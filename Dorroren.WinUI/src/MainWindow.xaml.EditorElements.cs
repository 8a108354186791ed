/*
 * Finds the first editor element with the given Id, and returns false when no element has that Id.
 */
using Microsoft.UI.Xaml;
using System.Linq;

namespace Dorroren.WinUI;

public sealed partial class MainWindow
{
    private bool TryGetVm(string id, out EditorElement? vm)
    {
        vm = _editorElements.FirstOrDefault(e => e.Id == id);
        return vm is not null;
    }
}
