namespace Dorroren.Layout;

/// <summary>Catalog metadata for a single addressable lamp.</summary>
public sealed record CatalogLamp(int Port, int Bit, string Name, string DefaultColour);
