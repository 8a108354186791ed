/*
 * Builds property-panel controls for an editor element and keeps them in step with it. Each
 * control writes back to the element only while _suppressPropertyPanel is false.
 * RefreshPropertyValues raises that flag while it pushes the primary element's X, Y, Width and
 * Height into the stored boxes, so updates made from code don't come back as user edits.
 */
using Dorroren.Core;
using Dorroren.Layout;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI;
using System;

namespace Dorroren.WinUI;

public sealed partial class MainWindow
{
    private NumberBox? _xBox, _yBox, _wBox, _hBox;

    private void AddHideInViewModeRow(EditorElement vm)
    {
        CheckBox hide = new()
        {
            Content = "Hidden in play mode (shown in designer)",
            IsChecked = vm.HideInViewMode,
        };
        ToolTipService.SetToolTip(
            hide,
            "Show this element only while editing the layout. In normal play it is collapsed, but any " +
            "keyboard shortcut it carries (e.g. a coin-slot key) still works.");
        // Checked and Unchecked are separate events, so each needs its own guarded handler to keep
        // a refresh from writing back to the element.
        hide.Checked += (_, _) =>
        {
            if (!_suppressPropertyPanel)
            {
                vm.HideInViewMode = true;
            }
        };
        hide.Unchecked += (_, _) =>
        {
            if (!_suppressPropertyPanel)
            {
                vm.HideInViewMode = false;
            }
        };
        PropertyHost.Children.Add(hide);
    }

    private NumberBox AddNumberBox(EditorElement vm, string header, double value, Action<double> set)
    {
        NumberBox box = new()
        {
            Header = header, Value = value,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            SmallChange = 1, LargeChange = 10,
        };
        box.ValueChanged += (_, args) =>
        {
            // A NumberBox reports NaN when the user clears it, so a cleared box is ignored rather
            // than written as a coordinate or size.
            if (_suppressPropertyPanel || double.IsNaN(args.NewValue))
            {
                return;
            }
            // Capture runs before set, so the pair handed to PushGeometryChange holds the
            // element's geometry from before this edit.
            Geom before = Capture(vm);
            set(args.NewValue);
            PushGeometryChange([(vm, before)]);
        };
        PropertyHost.Children.Add(box);
        return box;
    }

    private void RefreshPropertyValues()
    {
        EditorElement? vm = Primary;
        if (vm is null)
        {
            return;
        }
        // Setting Value raises ValueChanged, and with the flag up those handlers return early. The
        // finally block clears the flag even if a setter throws.
        _suppressPropertyPanel = true;
        try
        {
            if (_xBox is not null)
            {
                _xBox.Value = vm.X;
            }
            if (_yBox is not null)
            {
                _yBox.Value = vm.Y;
            }
            if (_wBox is not null)
            {
                _wBox.Value = vm.Width;
            }
            if (_hBox is not null)
            {
                _hBox.Value = vm.Height;
            }
        }
        finally
        {
            _suppressPropertyPanel = false;
        }
    }
}
