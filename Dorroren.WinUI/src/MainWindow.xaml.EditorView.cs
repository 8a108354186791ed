/*
 * Keeps selection adorners, the marquee and guide lines at a fixed on-screen thickness by
 * multiplying their strokes by EditorChromeScale whenever that scale changes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI;
using Windows.Foundation;
using Windows.Storage.Pickers;
using Microsoft.UI.Input;
using Windows.System;
using WinRT.Interop;

namespace Dorroren.WinUI;

public sealed partial class MainWindow
{
    private const double AdornerStrokeThickness = 1.5;

    /// <summary>
    /// The last scale applied to the strokes. Because it starts at 1, nothing is rewritten until
    /// EditorChromeScale first differs from 1.
    /// </summary>
    private double _appliedChromeScale = 1;

    /// <summary>
    /// On-screen chrome must not scale with Canvas.Zoom, or adorners vanish at low zoom and
    /// grow at high zoom. Keep stroke/handle sizes constant in presenter space.
    /// </summary>
    private void UpdateEditorChromeScale()
    {
        double chrome = EditorChromeScale;
        // An exact comparison is enough here: the work is skipped only when the value is
        // unchanged, and any change rescales every stroke once.
        if (chrome == _appliedChromeScale)
        {
            return;
        }
        _appliedChromeScale = chrome;
        foreach (Rectangle adorner in _adornerById.Values)
        {
            adorner.StrokeThickness = AdornerStrokeThickness * chrome;
        }
        if (_marquee is not null)
        {
            _marquee.StrokeThickness = chrome;
        }
        foreach (Line line in _guideLines)
        {
            line.StrokeThickness = chrome;
        }
        UpdateHandles();
    }
}
