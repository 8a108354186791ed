/*
 * Backs one lamp indicator in the UI by holding a lamp bit index and a lit flag, and exposes a
 * brush picked from two shared static brushes. Setting IsLit raises a change notification for
 * Fill, not for IsLit, so a binding must target Fill to repaint when the lamp changes.
 */
using System.ComponentModel;

using Dorroren.WinUI;

namespace Dorroren.WinUI;

public sealed class LampViewModel : INotifyPropertyChanged
{
    // Lit: gold amber; unlit: dark graphite.
    private static readonly Microsoft.UI.Xaml.Media.Brush On = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 194, 59));
    private static readonly Microsoft.UI.Xaml.Media.Brush Off = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 42, 38, 32));
    private bool _isLit;

    public LampViewModel(int bit, bool isLit)
    {
        Bit = bit;
        _isLit = isLit;
    }

    public int Bit { get; }

    public bool IsLit
    {
        get => _isLit;
        set
        {
            // An equal value returns early, so setting the same state twice fires no notification.
            if (_isLit == value) return;
            _isLit = value;
            PropertyChanged?.Invoke(this, FillChanged);
        }
    }

    public Microsoft.UI.Xaml.Media.Brush Fill => _isLit ? On : Off;

    public event PropertyChangedEventHandler? PropertyChanged;

    // Cached event args for the Fill change notification.
    private static readonly PropertyChangedEventArgs FillChanged =
        new(nameof(Fill));
}
