/*
 * Lists the native COM interfaces that C#/WinRT exposes for a DiagnosticsPanel object, for use
 * when the runtime wraps the object for WinUI. The runtime reads the list from
 * GetExposedInterfaces, and each IID is matched to the vtable that maps native calls onto the
 * managed object. Beside the UIElement, FrameworkElement and Control override interfaces and the
 * composition visual and animation interfaces, it exposes IComponentConnector. XAML loading uses
 * that markup interface to connect named elements and event handlers to the object, and it appears
 * here in place of the ContentControl override interface.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using ABI.Microsoft.UI.Composition;
using ABI.Microsoft.UI.Xaml;
using ABI.Microsoft.UI.Xaml.Controls;
using ABI.Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.UI;
using WinRT;
using static System.Runtime.InteropServices.ComWrappers;
namespace Dorroren.WinUI.Controls;
internal sealed class DiagnosticsPanelWinRTTypeDetails : IWinRTExposedTypeDetails
{
    /// <summary>
    /// Builds the entry array again on every call rather than handing out one shared instance.
    /// </summary>
    public ComInterfaceEntry[] GetExposedInterfaces()
    {
        return new ComInterfaceEntry[]
        {
            new ComInterfaceEntry
            {
                // Every entry takes its IID and vtable from one ABI type; mixing two types would
                // dispatch native calls to methods of the wrong interface.
                IID = ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.IID,
                Vtable = ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.AbiToProjectionVftablePtr,
            },
            new ComInterfaceEntry
            {
                IID = ABI.Microsoft.UI.Composition.IAnimationObjectMethods.IID,
                Vtable = ABI.Microsoft.UI.Composition.IAnimationObjectMethods.AbiToProjectionVftablePtr,
            },
            new ComInterfaceEntry
            {
                IID = ABI.Microsoft.UI.Composition.IVisualElementMethods.IID,
                Vtable = ABI.Microsoft.UI.Composition.IVisualElementMethods.AbiToProjectionVftablePtr,
            },
            new ComInterfaceEntry
            {
                IID = ABI.Microsoft.UI.Composition.IVisualElement2Methods.IID,
                Vtable = ABI.Microsoft.UI.Composition.IVisualElement2Methods.AbiToProjectionVftablePtr,
            },
            new ComInterfaceEntry
            {
                IID = ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.IID,
                Vtable = ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.AbiToProjectionVftablePtr,
            },
            new ComInterfaceEntry
            {
                IID = ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.IID,
                Vtable = ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.AbiToProjectionVftablePtr,
            },
            new ComInterfaceEntry
            {
                IID = ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                Vtable = ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr,
            },
        };
    }
}
