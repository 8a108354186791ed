/*
 * Small shared pieces of cabinet drawing: how brightly a lamp shows in a snapshot, and how a
 * layout's image fit maps onto a XAML stretch.
 */
using Dorroren.Layout;
using Microsoft.UI.Xaml.Media;

namespace Dorroren.WinUI.Rendering;

/// <summary>Lamp brightness and image stretch for the cabinet views.</summary>
public static class CabinetRenderHelpers
{
    /// <summary>
    /// A lamp's level in a snapshot: 0 off, 1 dim (lit for only part of the frame, as a
    /// pulse-width-driven lamp is), 2 fully lit. Without the full-frame lamp bytes a lit lamp
    /// counts as full. A port the machine does not have reads as off.
    /// </summary>
    public static int LampLevel(CabinetSnapshot snapshot, int port, byte mask)
    {
        if (!IsSet(snapshot.Lamps, port, mask)) return 0;
        return snapshot.LampsFull is { } full && !IsSet(full, port, mask) ? 1 : 2;
    }

    /// <summary>The XAML stretch that draws an image the way the layout's fit asks.</summary>
    public static Stretch ToStretch(ImageFit fit) => fit switch
    {
        ImageFit.None => Stretch.None,
        ImageFit.Fit => Stretch.Uniform,
        ImageFit.Cover => Stretch.UniformToFill,
        _ => Stretch.Fill,
    };

    private static bool IsSet(byte[] lamps, int port, byte mask) =>
        port >= 0 && port < lamps.Length && (lamps[port] & mask) != 0;
}
