/*
 * A selectable art variant of a layout: its own element list and, optionally, its own canvas size
 * and background colour. The drawn cabinet is the manifest itself; "photo" is the conventional id
 * of a photo-real skin.
 */
namespace Dorroren.Layout;

/// <summary>One cabinet style. A null canvas size or background colour means the manifest's.</summary>
public sealed record LayoutSkin
{
    public string Id { get; init; } = "";

    public string Name { get; init; } = "";

    public IReadOnlyList<LayoutElement> Elements { get; init; } = Array.Empty<LayoutElement>();

    public double? CanvasWidth { get; init; }

    public double? CanvasHeight { get; init; }

    public string? BackgroundColour { get; init; }
}
