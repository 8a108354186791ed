namespace Dorroren.Layout;

/// <summary>Catalog metadata for a numeric display.</summary>
public sealed record CatalogDisplay(int Channel, int Digits, string Name);
