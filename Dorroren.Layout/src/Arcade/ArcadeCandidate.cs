namespace Dorroren.Layout.Arcade;

/// <summary>
/// A layout bundle offered for the full-screen arcade view, with its canvas aspect ratio.
/// </summary>
public sealed record ArcadeCandidate(string BundlePath, string DisplayName, string? Family, double CanvasAspect);
