/*
 * The editor's properties pane: a scrolling column that MainWindow.BuildProps fills with the
 * selected element's property rows (it clears PropertyPanel and adds a row per field).
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Dorroren.WinUI;

/// <summary>The properties pane; its rows live in <see cref="PropertyPanel"/>.</summary>
public sealed class ElementPropertiesView : UserControl
{
    public ElementPropertiesView()
    {
        PropertyPanel = new StackPanel { Spacing = 6, Padding = new Thickness(8) };
        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = PropertyPanel,
        };
    }

    /// <summary>The rows of the selected element's properties.</summary>
    public StackPanel PropertyPanel { get; }
}
