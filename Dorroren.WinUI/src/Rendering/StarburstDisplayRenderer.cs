/*
 * The decoded WIN bank readout of the community (OXO) machines: the text the machine shows on its
 * starburst (16-segment) display, as the snapshot decodes it, in LED-coloured monospace
 * characters on a dark casing. Blank places are kept so the text sits where the machine puts it.
 */
using Dorroren.Layout;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Dorroren.WinUI.Rendering;

/// <summary>Builds the decoded starburst text display and registers its updater.</summary>
public static class StarburstDisplayRenderer
{
    /// <summary>
    /// The display for <paramref name="element"/>; its updater, added to <paramref name="updaters"/>,
    /// redraws the text when the snapshot's decoded text changes.
    /// </summary>
    public static Border Build(SegmentDisplayElement element, List<Action<CabinetSnapshot>> updaters)
    {
        int width = Math.Max(1, element.Digits);
        var lit = HexColor.Parse(element.LitColour, SegmentDigitViewModel.StyleColour(element.Style));
        var text = new TextBlock
        {
            FontFamily = new FontFamily("Consolas"),
            FontWeight = FontWeights.Bold,
            FontSize = 28,
            Foreground = new SolidColorBrush(lit),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Text = new string(' ', width),
        };
        var border = new Border
        {
            Background = HexColor.Brush(element.BackgroundColour, Windows.UI.Color.FromArgb(0xFF, 0, 0, 0)),
            Child = new Viewbox { Stretch = Stretch.Uniform, Child = text },
        };

        string? last = null;
        updaters.Add(snapshot =>
        {
            string shown = Fit(snapshot.OxoDecodedText, width);
            if (shown == last) return;
            last = shown;
            text.Text = shown;
        });
        return border;
    }

    /// <summary>The text cut or padded to the display's width.</summary>
    private static string Fit(string? decoded, int width)
    {
        var s = decoded ?? string.Empty;
        return s.Length >= width ? s[..width] : s.PadRight(width);
    }
}
