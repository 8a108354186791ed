/*
 * Immutable description of one panel button whose init-only properties are set in a single object
 * initializer. CabinetLayoutBuilder fills coin orifices with only Coin, position and Key. It fills
 * lamped buttons with Button, captions, Lamp, lit and dim colours and Key. The bitmap pair and the
 * glow properties give other panels an image or glow look instead.
 */
using Dorroren.Core;

namespace Dorroren.Layout;

/// <summary>A panel button — vector square with a lamp, or a switch/coin-slot bitmap pair.</summary>
public sealed record ButtonElement : LayoutElement
{
    /// <summary>The bit this button drives on its adjacent input port.</summary>
    public CabinetButton Button { get; init; }

    /// <summary>
    /// Set on a coin orifice so a multi-coin game (Corella: 5p/10p/20p/50p)
    /// posts the right denomination. Null on every other button.
    /// </summary>
    public CoinDenomination? Coin { get; init; }

    /// <summary>Set on a note bezel. Null on every other button.</summary>
    public NoteDenomination? Note { get; init; }

    /// <summary>
    /// CabinetLayoutBuilder pairs this with SubCaption, for example HOLD with NUDGE or AUTO with
    /// START; START and the flat-top CANCEL and COLLECT buttons leave SubCaption null.
    /// </summary>
    public string Caption { get; init; }

    public string? SubCaption { get; init; }

    /// <summary>Where the caption sits on the button; null means <see cref="Alignment.ButtonSnap"/>.</summary>
    public Alignment? CaptionAlign { get; init; }

    /// <summary>Where the sub-caption sits; null means <see cref="Alignment.ButtonSnap"/>.</summary>
    public Alignment? SubCaptionAlign { get; init; }

    /// <summary>Null means the button is not lamped (e.g. a switch bitmap).</summary>
    public LampBinding? Lamp { get; init; }

    public string? OnImage { get; init; }

    public string? OffImage { get; init; }

    public string LitColour { get; init; }

    public string DimColour { get; init; }

    /// <summary>
    /// Lamp-bloom radius in CANVAS pixels. Runtime maps it to screen pixels at
    /// the current scale — the same unit a <see cref="LampElement.Radius"/> uses.
    /// </summary>
    public double? BloomRadius { get; init; }

    /// <summary>Colour of the soft glow behind a lit button.</summary>
    public string GlowColour { get; init; }

    /// <summary>0–1 opacity of the glow while the lamp drives it.</summary>
    public double? HaloOpacity { get; init; }

    /// <summary>
    /// CabinetLayoutBuilder always builds this as KeyChord(vk, 0) from one of its virtual-key
    /// constants.
    /// </summary>
    public KeyChord Key { get; init; }
}
