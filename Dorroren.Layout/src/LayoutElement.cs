/*
 * The base record of every screen element in layout.json. Each element kind is a sealed record
 * deriving from LayoutElement; System.Text.Json writes a "type" discriminator per kind, so a
 * manifest's Elements list round-trips to the right records. Properties a newer version adds land
 * in ExtensionData and are written back unchanged.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dorroren.Layout;

/// <summary>
/// One element of a cabinet screen: an id, a display name and a box in canvas pixels, plus the
/// editor flags and the optional photo anchor every kind shares.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "type",
    UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FailSerialization)]
[JsonDerivedType(typeof(ButtonElement), "button")]
[JsonDerivedType(typeof(LampElement), "lamp")]
[JsonDerivedType(typeof(ReelElement), "reel")]
[JsonDerivedType(typeof(StatsPanelElement), "statsPanel")]
[JsonDerivedType(typeof(TextLabelElement), "text")]
[JsonDerivedType(typeof(PriceOfPlayElement), "priceOfPlay")]
[JsonDerivedType(typeof(SegmentDisplayElement), "segmentDisplay")]
[JsonDerivedType(typeof(PayoutChuteElement), "payoutChute")]
[JsonDerivedType(typeof(HopperIndicatorElement), "hopper")]
[JsonDerivedType(typeof(StaticImageElement), "image")]
[JsonDerivedType(typeof(BackgroundElement), "background")]
[JsonDerivedType(typeof(GlassOverlayElement), "glassOverlay")]
public abstract record LayoutElement
{
    public string Id { get; init; } = "";

    public string Name { get; init; } = "";

    public double X { get; init; }

    public double Y { get; init; }

    /// <summary>Settable as well as init: the editor sizes new full-canvas layers after creating them.</summary>
    public double Width { get; set; }

    /// <summary>Settable as well as init, like <see cref="Width"/>.</summary>
    public double Height { get; set; }

    /// <summary>Shown while editing, hidden when the cabinet is played.</summary>
    public bool HideInViewMode { get; init; }

    /// <summary>Editor lock. Null means the kind's default: a background starts locked, the rest unlocked.</summary>
    public bool? Locked { get; init; }

    public LayoutAnchor Anchor { get; init; }

    /// <summary>
    /// The element's box in the background photo's pixels. When set, the canvas box is derived from
    /// it (<see cref="PhotoAnchorGeometry"/>), so the element follows the photo.
    /// </summary>
    public PhotoAnchor? PhotoAnchor { get; init; }

    /// <summary>Fields written by a newer version, kept verbatim.</summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }
}
