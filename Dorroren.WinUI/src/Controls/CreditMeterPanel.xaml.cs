/*
 * Draws the two meter columns of a cabinet snapshot as segment digit views and repaints only when
 * either column byte changes. The first Update builds and attaches both views, and later calls
 * restyle them in place. The last painted columns and _hasCols carry that state between calls.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dorroren.Core.Hardware;
using Dorroren.WinUI.Rendering;

namespace Dorroren.WinUI.Controls;

public sealed partial class CreditMeterPanel : UserControl
{
    /// <summary>
    /// Valid only once _hasCols is true.
    /// </summary>
    private byte _lastCol0, _lastCol1;
    private bool _hasCols;

    public CreditMeterPanel()
    {
        InitializeComponent();
        ShowCaption = true;
    }

    /// <summary>
    /// Read at each repaint, but a change to it alone does not trigger one, since the skip test
    /// compares only columns.
    /// </summary>
    public int GlowIntensity { get; set; }

    public bool ShowCaption
    {
        get => Caption?.Visibility == Visibility.Visible;
        set { if (Caption is { } c) c.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
    }

    public string? CaptionText
    {
        get => Caption?.Text;
        // A blank or whitespace value restores the default caption.
        set { if (Caption is { } c) c.Text = string.IsNullOrWhiteSpace(value) ? "CREDIT" : value; }
    }

    public void Update(CabinetSnapshot snapshot)
    {
        var cols = snapshot.Columns;

        // Skip when the columns have not changed since the last paint.
        if (_hasCols && cols[0] == _lastCol0 && cols[1] == _lastCol1) return;

        var brightness = GlowIntensity;

        // First paint: build the digit views and attach them once.
        if (!_hasCols)
        {
            // Column 1 is added first so it sits leftmost. For example, columns {3, 7} display 7
            // then 3.
            Digits.Children.Add(SegmentDigitView.Build(SegmentDigitViewModel.From(cols[1], brightness)));
            Digits.Children.Add(SegmentDigitView.Build(SegmentDigitViewModel.From(cols[0], brightness)));
        }
        else
        {
            // These indices rely on the build order above.
            SegmentDigitView.Update(Digits.Children[0], SegmentDigitViewModel.From(cols[1], brightness));
            SegmentDigitView.Update(Digits.Children[1], SegmentDigitViewModel.From(cols[0], brightness));
        }

        _lastCol0 = cols[0];
        _lastCol1 = cols[1];
        _hasCols = true;
    }
}
