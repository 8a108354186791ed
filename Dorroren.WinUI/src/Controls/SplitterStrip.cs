/*
 * A thin vertical drag strip between a dock and its neighbour. It only looks and feels like a
 * splitter: a left-right resize cursor, a hit-testable transparent body and a faint centre line
 * that brightens under the pointer. The owner wires PointerPressed/Moved/Released to do the
 * resizing (MainWindow's dock splitters, DiagnosticsPanel's width strip).
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace Dorroren.WinUI.Controls;

/// <summary>
/// A vertical resize strip; dragging is left to the handlers its owner attaches.
/// </summary>
public sealed class SplitterStrip : ContentControl
{
    private const double StripWidth = 6;
    private static readonly Windows.UI.Color LineIdle = Windows.UI.Color.FromArgb(0x40, 0x80, 0x80, 0x80);
    private static readonly Windows.UI.Color LineHover = Windows.UI.Color.FromArgb(0xC0, 0xA0, 0xA0, 0xA0);

    private readonly Rectangle _line;

    public SplitterStrip()
    {
        Width = StripWidth;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        _line = new Rectangle
        {
            Width = 1,
            HorizontalAlignment = HorizontalAlignment.Center,
            Fill = new SolidColorBrush(LineIdle),
        };
        // The transparent (not null) background makes the whole strip catch the pointer, not only
        // the one-pixel line.
        var body = new Grid { Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
        body.Children.Add(_line);
        Content = body;
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeWestEast);

        PointerEntered += (_, _) => ((SolidColorBrush)_line.Fill).Color = LineHover;
        PointerExited += (_, _) => ((SolidColorBrush)_line.Fill).Color = LineIdle;
    }
}
