using Dorroren.Core;

namespace Dorroren.Layout;

/// <summary>Catalog metadata for a coin chute denomination.</summary>
public sealed record CatalogCoin(CoinDenomination Denomination, string DisplayName);
