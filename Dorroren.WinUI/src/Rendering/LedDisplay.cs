/*
 * A row of seven-segment LED digits fed from a cabinet snapshot. The channel picks the snapshot's
 * source bytes (81: the alpha digits, 15: the strobes, any other: the meter columns), read from
 * digitOffset on; reversed displays show the last byte leftmost. Digits are built on the first
 * snapshot and restyled in place afterwards, and only when a byte changed.
 */
using Dorroren.Layout;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Dorroren.WinUI.Rendering;

/// <summary>A segmented LED readout; place <see cref="Canvas"/> and call <see cref="Update"/> each snapshot.</summary>
public sealed class LedDisplay
{
    private readonly int _channel;
    private readonly bool _reverse;
    private readonly int _decimalDigit;
    private readonly SegmentLedStyle _style;
    private readonly string? _lit;
    private readonly string? _unlit;
    private readonly int _digitOffset;
    private readonly int _glow;
    private readonly StackPanel _panel = new() { Orientation = Orientation.Horizontal };
    private readonly byte[] _current;
    private byte[]? _last;

    /// <param name="decimalDigit">1-based digit, from the left, that shows the decimal point; 0 for none.</param>
    public LedDisplay(int channel, int digits, bool reverse, int decimalDigit, SegmentLedStyle style,
        string? lit, string? unlit, int digitOffset, int glow)
    {
        _channel = channel;
        _reverse = reverse;
        _decimalDigit = decimalDigit;
        _style = style;
        _lit = lit;
        _unlit = unlit;
        _digitOffset = digitOffset;
        _glow = glow;
        _current = new byte[Math.Max(1, digits)];
    }

    /// <summary>The digits, left to right.</summary>
    public UIElement Canvas => _panel;

    public void Update(CabinetSnapshot snapshot)
    {
        var data = _channel switch
        {
            81 => snapshot.AlphaDigits,
            15 => snapshot.Strobes,
            _ => snapshot.Columns,
        };
        for (int i = 0; i < _current.Length; i++)
        {
            int source = _digitOffset + i;
            _current[i] = source >= 0 && source < data.Length ? data[source] : (byte)0;
        }
        if (_last is not null && _current.AsSpan().SequenceEqual(_last)) return;
        bool built = _last is not null;
        _last = (byte[])_current.Clone();

        int n = _current.Length;
        for (int i = 0; i < n; i++)
        {
            byte value = _current[_reverse ? n - 1 - i : i];
            var model = SegmentDigitViewModel.From(value, i + 1 == _decimalDigit, _style, _lit, _unlit, _glow);
            if (built) SegmentDigitView.Update(_panel.Children[i], model);
            else _panel.Children.Add(SegmentDigitView.Build(model));
        }
    }
}
