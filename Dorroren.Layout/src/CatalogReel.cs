namespace Dorroren.Layout;

/// <summary>Catalog metadata for a reel and its display name.</summary>
public sealed record CatalogReel(int Index, string DisplayName);
