/*
 * Declares the ways a win plan preview can be laid out; only that enum lives here.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Storage;
using Windows.Storage.Pickers;

using Windows.UI;
using Windows.UI.Text;
namespace Dorroren.WinUI.Controls;
/// <summary>
/// Values are implicit, 0 to 2, so a default or unset value is Stack.
/// </summary>
public enum WinPlanArrangement
{
    Stack,
    Pyramid,
    Grid,
}
