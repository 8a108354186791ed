/*
 * Tells C#/WinRT which native COM interfaces a SplitterStrip object answers when it is handed to
 * WinUI. The runtime calls GetExposedInterfaces while building the COM wrapper for the object.
 * Each entry pairs an interface ID with the vtable that forwards native calls into the managed
 * projection. The list covers the UIElement, FrameworkElement, Control and ContentControl override
 * interfaces and the composition visual and animation interfaces, so native XAML can reach the
 * control's overrides. An interface left off the list cannot be queried from native code.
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
internal sealed class SplitterStripWinRTTypeDetails : IWinRTExposedTypeDetails
{
    /// <summary>
    /// Returns a new array on each call, so no caller shares or changes another caller's list.
    /// </summary>
    public ComInterfaceEntry[] GetExposedInterfaces()
    {
        return new ComInterfaceEntry[]
        {
            new ComInterfaceEntry
            {
                // Each IID is paired with the vtable from the same ABI type; a pair drawn from two
                // different types would send native calls to the wrong methods.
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
                IID = ABI.Microsoft.UI.Xaml.Controls.IContentControlOverridesMethods.IID,
                Vtable = ABI.Microsoft.UI.Xaml.Controls.IContentControlOverridesMethods.AbiToProjectionVftablePtr,
            },
        };
    }
}
