/*
 * CabinetView's panel buttons. A button's Tag names its cabinet button, so the view's pointer
 * handlers press and release it on the machine (held at least the minimum time) and a keyboard
 * click gives a short press; a coin button inserts its coin instead. The face is the layout's
 * off/on artwork when it has some, else the caption. The button's lamp (its own binding, else the
 * machine's lamp for that button) lights the face and, with bloom on, its halo.
 */
using Dorroren.Core;
using Dorroren.Layout;
using Dorroren.WinUI.Rendering;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Dorroren.WinUI.Controls;

public sealed partial class CabinetView
{
    private FrameworkElement BuildButton(ButtonElement element)
    {
        var lit = HexColor.Brush(element.LitColour, DefaultLampOn);
        var dim = HexColor.Brush(element.DimColour, DefaultLampOff);
        var onImage = _document.Image(element.OnImage);
        var offImage = _document.Image(element.OffImage);
        bool hasArt = onImage is not null || offImage is not null;
        var art = hasArt ? new Image { Source = offImage, Stretch = Stretch.Fill } : null;

        var button = new Button
        {
            Tag = element.Button.ToString(),
            Content = art ?? BuildButtonContent(element, element.Coin is { } c ? CoinLabel(c) : null),
            Background = hasArt ? new SolidColorBrush(Microsoft.UI.Colors.Transparent) : dim,
            Padding = hasArt ? new Thickness(0) : new Thickness(4),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = hasArt ? HorizontalAlignment.Stretch : HorizontalAlignment.Center,
            VerticalContentAlignment = hasArt ? VerticalAlignment.Stretch : VerticalAlignment.Center,
        };
        if (element.Coin is { } coin)
        {
            button.Click += (_, _) => _host.InsertCoin(coin);
        }
        else
        {
            // The Button marks pointer presses handled, so the handlers ask for handled events too.
            button.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(OnPlayerButtonPressed), true);
            button.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(OnPlayerButtonReleased), true);
            button.PointerCaptureLost += OnPlayerButtonReleased;
            button.Click += OnPlayerButtonClicked;
        }

        (int Port, byte Mask)? lamp = element.Lamp is { } bound
            ? (bound.Port, bound.Mask)
            : MapLampFor(element.Button) is { } mapped ? (mapped.Port, (byte)(1 << mapped.Bit)) : null;
        if (lamp is not { } l) return button;

        FrameworkElement root = button;
        CabinetEffects.GlowHandle? glow = null;
        double bloom = CabinetEffects.EffectiveButtonBloomRadius(element.BloomRadius, onImage is not null);
        if (bloom > 0 && _cabinetEffects.IsLampBloomEnabled)
        {
            root = CabinetEffects.WrapWithGlow(button, out var ring);
            glow = _cabinetEffects.AttachLampGlow(root, ring, button, ButtonGlowColour(element), bloom, element.HaloOpacity ?? 0.85);
        }

        int lastLevel = -1;
        _pendingUpdaters!.Add(snapshot =>
        {
            int level = CabinetRenderHelpers.LampLevel(snapshot, l.Port, l.Mask);
            if (level == lastLevel) return;
            lastLevel = level;
            bool isLit = level >= 1;
            if (art is not null)
            {
                art.Source = isLit && onImage is not null ? onImage : offImage;
                art.Opacity = level == 1 ? DimGlowOpacity : 1.0;
            }
            else
            {
                button.Background = isLit ? lit : dim;
            }
            glow?.SetLit(isLit);
        });
        return root;
    }
}
