/*
 * Lays children left to right and starts a new row whenever the next child would pass the
 * available width, with configurable gaps between items and between rows. Measure and arrange
 * repeat the same wrapping walk. Arrange uses each child's DesiredSize from the measure pass and
 * wraps against the final width instead of the available one.
 */
using System;
using Windows.Foundation;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Dorroren.WinUI;

public sealed class WrapPanel : Panel
{
    public double HorizontalSpacing { get; set; }
    public double VerticalSpacing { get; set; }

    protected override Size MeasureOverride(Size availableSize)
    {
        double availableWidth = availableSize.Width;
        double x = 0;
        double y = 0;
        double lineHeight = 0;
        double maxWidth = 0;

        foreach (UIElement child in Children)
        {
            // Each child gets the full available size, so a single child may be measured wider
            // than the panel.
            child.Measure(availableSize);
            Size desired = child.DesiredSize;

            // The x > 0 test keeps a child on an empty row even when it is wider than the row, so
            // no row is ever left empty.
            if (x > 0 && x + desired.Width > availableWidth)
            {
                // Subtracts the spacing added after the row's last item.
                maxWidth = Math.Max(maxWidth, x - HorizontalSpacing);
                y += lineHeight + VerticalSpacing;
                x = 0;
                lineHeight = 0;
            }

            x += desired.Width + HorizontalSpacing;
            lineHeight = Math.Max(lineHeight, desired.Height);
        }

        maxWidth = Math.Max(maxWidth, x - HorizontalSpacing);
        // With unbounded width the panel reports its widest row; otherwise it never reports more
        // than it was offered.
        double measuredWidth = double.IsInfinity(availableWidth) ? maxWidth : Math.Min(maxWidth, availableWidth);
        return new Size(Math.Max(0, measuredWidth), y + lineHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double x = 0;
        double y = 0;
        double lineHeight = 0;

        foreach (UIElement child in Children)
        {
            Size desired = child.DesiredSize;

            // Matches the measure test, so rows break in the same places when the final width
            // equals the measured one.
            if (x > 0 && x + desired.Width > finalSize.Width)
            {
                x = 0;
                y += lineHeight + VerticalSpacing;
                lineHeight = 0;
            }

            child.Arrange(new Rect(x, y, desired.Width, desired.Height));
            x += desired.Width + HorizontalSpacing;
            lineHeight = Math.Max(lineHeight, desired.Height);
        }

        return finalSize;
    }
}
