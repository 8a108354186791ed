/*
 * The WIN bank meter drawn from a cabinet snapshot, the twin of CreditMeterPanel: the machine's
 * four bank digits (strobe bytes 0 to 3, shown last byte first) as segment digit views with the
 * decimal point on the digit the snapshot names (the second by default). The first Update builds
 * the digit views; later calls restyle them in place, and only when the bytes changed.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dorroren.WinUI.Rendering;

namespace Dorroren.WinUI.Controls;

public sealed partial class WinBankPanel : UserControl
{
    private const int DigitCount = 4;
    /// <summary>1-based digit, counted from the left, that shows the decimal point when the snapshot names none.</summary>
    private const int DefaultDecimalDigit = 2;

    private readonly byte[] _last = new byte[DigitCount];
    private int _lastDecimal = -1;
    private bool _built;

    public WinBankPanel()
    {
        InitializeComponent();
    }

    /// <summary>Glow strength for the digits (percent); read when the digits are next drawn.</summary>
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
        set { if (Caption is { } c) c.Text = string.IsNullOrWhiteSpace(value) ? "BANK" : value; }
    }

    public void Update(CabinetSnapshot snapshot)
    {
        var strobes = snapshot.Strobes;
        int decimalDigit = snapshot.WinBankDecimalDigit ?? DefaultDecimalDigit;
        bool changed = !_built || decimalDigit != _lastDecimal;
        for (int i = 0; i < DigitCount; i++)
        {
            byte b = i < strobes.Length ? strobes[i] : (byte)0;
            changed |= b != _last[i];
            _last[i] = b;
        }
        if (!changed) return;
        _lastDecimal = decimalDigit;

        for (int i = 0; i < DigitCount; i++)
        {
            // Child 0 (leftmost) shows the last byte; the decimal point adds bit 7.
            byte segments = _last[DigitCount - 1 - i];
            if (i + 1 == decimalDigit) segments |= 0x80;
            var model = SegmentDigitViewModel.From(segments, GlowIntensity);
            if (_built) SegmentDigitView.Update(Digits.Children[i], model);
            else Digits.Children.Add(SegmentDigitView.Build(model));
        }
        _built = true;
    }
}
