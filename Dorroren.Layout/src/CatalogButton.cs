using Dorroren.Core;

namespace Dorroren.Layout;

/// <summary>Catalog metadata for a physical cabinet button.</summary>
public sealed record CatalogButton(CabinetButton Id, string DisplayName);
