/*
 * Shows a draggable engineer text display over the editor, fed one text per frame.
 * ApplyEngineerFrame marks the display available on the first frame that carries text, and
 * unavailable after EngineerMissingFramesToHide frames in a row without any. The menu item is
 * enabled only while the display is available, and the layer is visible only when both the user
 * setting and availability hold. The panel position is stored as fractions from 0 to 1 of the free
 * space in the layer, so it keeps its relative place when the layer or the panel is resized.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Dorroren.WinUI;

public sealed partial class MainWindow
{
    private const int EngineerDisplayWidth = 16;
    private const int EngineerMissingFramesToHide = 120;
    private bool _engineerDisplayAvailable;
    private int _engineerMissingFrames;
    private int _engineerBlankFrames;
    private string? _lastEngineerText;
    private string? _engineerTextThisFrame;

    private void InitEngineerDisplay()
    {
        MenuEngineerDisplay.IsChecked = _settings.ShowEngineerDisplay;
        // The menu item stays disabled until a frame actually carries engineer text;
        // SetEngineerDisplayAvailable enables it.
        MenuEngineerDisplay.IsEnabled = false;
        EngineerDisplayPanel.SizeChanged += OnEngineerDisplayPanelSizeChanged;
        ResetEngineerDisplayText();
    }

    private void ApplyEngineerFrame()
    {
        if (_engineerTextThisFrame is not null)
        {
            // Any frame with text resets the miss counter, so only consecutive frames without text
            // can hide the display.
            _engineerMissingFrames = 0;
            if (!_engineerDisplayAvailable)
            {
                SetEngineerDisplayAvailable(true);
            }
            // Text is not pushed while the layer is hidden; once the layer is shown again, the
            // next frame's text appears.
            if (EngineerDisplayLayer.Visibility == Visibility.Visible)
            {
                UpdateEngineerDisplayText(_engineerTextThisFrame);
            }
        }
        else if (_engineerDisplayAvailable)
        {
            _engineerMissingFrames++;
            if (_engineerMissingFrames >= EngineerMissingFramesToHide)
            {
                SetEngineerDisplayAvailable(false);
            }
        }
    }

    private void OnMenuDevEngineerDisplay(object sender, RoutedEventArgs e)
    {
        _settings.ShowEngineerDisplay = MenuEngineerDisplay.IsChecked;
        SaveSettings();
        ApplyEngineerDisplayVisibility();
    }

    private void SetEngineerDisplayAvailable(bool available)
    {
        _engineerDisplayAvailable = available;
        MenuEngineerDisplay.IsEnabled = available;
        if (!available)
        {
            // Blanking the text when the display is lost means a stale reading is not shown when
            // it comes back.
            ResetEngineerDisplayText();
        }
        ApplyEngineerDisplayVisibility();
    }

    private void ApplyEngineerDisplayVisibility()
    {
        bool visible = _settings.ShowEngineerDisplay && _engineerDisplayAvailable;
        EngineerDisplayLayer.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (visible)
        {
            PositionEngineerDisplayFromSettings();
        }
    }

    private void PositionEngineerDisplayFromSettings()
    {
        // This is the free travel on each axis. Math.Max keeps it at 0 when the panel is larger
        // than the layer, so the panel then sits at the left or top edge.
        double maxL = Math.Max(0, EngineerDisplayLayer.ActualWidth - EngineerDisplayPanel.ActualWidth);
        double maxT = Math.Max(0, EngineerDisplayLayer.ActualHeight - EngineerDisplayPanel.ActualHeight);
        // Example: EngineerDisplayX of 0.5 with a 1000-wide layer and a 200-wide panel gives left
        // = 0.5 * 800 = 400, which centres the panel.
        double left = Math.Clamp(_settings.EngineerDisplayX, 0, 1) * maxL;
        double top = Math.Clamp(_settings.EngineerDisplayY, 0, 1) * maxT;
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(EngineerDisplayPanel, left);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(EngineerDisplayPanel, top);
    }

    private void OnEngineerDisplayLayerSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (EngineerDisplayLayer.Visibility == Visibility.Visible)
        {
            PositionEngineerDisplayFromSettings();
        }
    }

    private void OnEngineerDisplayPanelSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (EngineerDisplayLayer.Visibility == Visibility.Visible)
        {
            PositionEngineerDisplayFromSettings();
        }
    }

    private void OnEngineerDisplayManipulationDelta(object sender, Microsoft.UI.Xaml.Input.ManipulationDeltaRoutedEventArgs e)
    {
        double maxL = Math.Max(0, EngineerDisplayLayer.ActualWidth - EngineerDisplayPanel.ActualWidth);
        double maxT = Math.Max(0, EngineerDisplayLayer.ActualHeight - EngineerDisplayPanel.ActualHeight);
        // An unset Canvas.Left or Canvas.Top reads as NaN, and the helpers turn it into 0, so the
        // first drag starts from the corner.
        double left = EngineerDisplayLeft() + e.Delta.Translation.X;
        double top = EngineerDisplayTop() + e.Delta.Translation.Y;
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(EngineerDisplayPanel, Math.Clamp(left, 0, maxL));
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(EngineerDisplayPanel, Math.Clamp(top, 0, maxT));
    }

    private void OnEngineerDisplayManipulationCompleted(object sender, Microsoft.UI.Xaml.Input.ManipulationCompletedRoutedEventArgs e)
    {
        // There is no Math.Max here. When the panel fills or exceeds the layer, the fallback
        // fractions 0.5 and 0.06 are stored instead of dividing by zero or by a negative value.
        double maxL = EngineerDisplayLayer.ActualWidth - EngineerDisplayPanel.ActualWidth;
        double maxT = EngineerDisplayLayer.ActualHeight - EngineerDisplayPanel.ActualHeight;
        // Example: a left of 300 with a maxL of 600 stores 0.5.
        _settings.EngineerDisplayX = maxL > 0 ? Math.Clamp(EngineerDisplayLeft() / maxL, 0, 1) : 0.5;
        _settings.EngineerDisplayY = maxT > 0 ? Math.Clamp(EngineerDisplayTop() / maxT, 0, 1) : 0.06;
        SaveSettings();
    }

    private double EngineerDisplayLeft()
    {
        double left = Microsoft.UI.Xaml.Controls.Canvas.GetLeft(EngineerDisplayPanel);
        return double.IsNaN(left) ? 0 : left;
    }

    private double EngineerDisplayTop()
    {
        double top = Microsoft.UI.Xaml.Controls.Canvas.GetTop(EngineerDisplayPanel);
        return double.IsNaN(top) ? 0 : top;
    }

    private void UpdateEngineerDisplayText(string text)
    {
        // Blank text only counts toward _engineerBlankFrames. The blank text replaces what is
        // shown only after 24 blank frames in a row.
        if (string.IsNullOrWhiteSpace(text))
        {
            // Keep the last text for a few blank frames so short gaps between pages don't flash.
            if (_engineerBlankFrames < 24)
            {
                _engineerBlankFrames++;
                return;
            }
        }
        else
        {
            _engineerBlankFrames = 0;
        }

        // Skips the TextBlock write when the text has not changed.
        if (text == _lastEngineerText)
        {
            return;
        }

        _lastEngineerText = text;
        EngineerDisplayText.Text = text;
    }

    private void ResetEngineerDisplayText()
    {
        // The blank is a run of spaces EngineerDisplayWidth long, not an empty string, and it also
        // becomes _lastEngineerText.
        string blank = new(' ', EngineerDisplayWidth);
        _lastEngineerText = blank;
        // Setting the counter to 24 means the next blank frame is not held back by the 24-frame
        // grace.
        _engineerBlankFrames = 24;
        EngineerDisplayText.Text = blank;
    }
}
