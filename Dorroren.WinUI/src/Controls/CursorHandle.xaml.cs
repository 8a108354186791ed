/*
 * Gives C#/WinRT the set of native COM interfaces to expose for a CursorHandle object when WinUI
 * needs a COM wrapper for it. GetExposedInterfaces is called by the runtime, and every returned
 * entry binds an interface ID to the vtable that turns native calls into calls on the managed
 * object. The set matches SplitterStrip's: the UIElement, FrameworkElement, Control and
 * ContentControl override interfaces plus the composition visual and animation interfaces. Native
 * XAML can query only the interfaces named here.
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
internal sealed class CursorHandleWinRTTypeDetails : IWinRTExposedTypeDetails
{
    /// <summary>
    /// Allocates a fresh array per call, so the returned list is the caller's own.
    /// </summary>
    public ComInterfaceEntry[] GetExposedInterfaces()
    {
        return new ComInterfaceEntry[]
        {
            new ComInterfaceEntry
            {
                // The IID and the vtable must both come from the same ABI type, or native calls
                // land on the wrong methods.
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
