/*
 * The community feature strip of an OSR community master: a bar laid above the cabinet's top
 * element that shows the community game's bank and win (as the snapshot reads them) and the pay
 * percentage the master is set to. It registers its own updater, and reports its top so the
 * cabinet's fit keeps it in view. Other machines get nothing.
 */
using Dorroren.Layout;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Dorroren.WinUI.Rendering;

/// <summary>Adds the community feature strip to an OSR master's cabinet.</summary>
public static class OsrFeatureOverlay
{
    /// <summary>The key its updater is kept under.</summary>
    internal const string UpdaterId = "osr-feature-overlay";
    private const double StripHeight = 40;

    /// <summary>
    /// Adds the strip for a community master and returns its top in canvas units; null (and nothing
    /// added) for any other machine.
    /// </summary>
    public static double? Add(Canvas canvas, Dictionary<string, List<Action<CabinetSnapshot>>> updatersById,
        EmulatorHost host, LayoutManifest manifest)
    {
        if (!host.IsOsrCommunityMaster) return null;

        double top = (manifest.Elements.Count > 0 ? manifest.Elements.Min(e => e.Y) : 0) - StripHeight;
        var text = new TextBlock
        {
            FontFamily = new FontFamily("Consolas"),
            FontWeight = FontWeights.Bold,
            FontSize = 18,
            Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0xF0, 0xB4, 0x29)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var strip = new Border
        {
            Width = manifest.CanvasWidth,
            Height = StripHeight,
            Background = new SolidColorBrush(Color.FromArgb(0xE0, 0x10, 0x0C, 0x08)),
            Child = text,
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(strip, 0);
        Canvas.SetTop(strip, top);
        canvas.Children.Add(strip);

        string? last = null;
        updatersById[UpdaterId] = new List<Action<CabinetSnapshot>>
        {
            snapshot =>
            {
                string line = $"COMMUNITY  BANK {Pounds(snapshot.OxoBankPence)}  WIN {Pounds(snapshot.OxoWinPence)}  {host.OsrPercent}%";
                if (line == last) return;
                last = line;
                text.Text = line;
            },
        };
        return top;
    }

    private static string Pounds(int? pence) =>
        pence is int p ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"£{p / 100}.{p % 100:00}") : "--";
}
