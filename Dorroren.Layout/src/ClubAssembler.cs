/*
 * Builds a club: a multi-node bundle of one master (the top box) and 1–6 player stations. The
 * master's manifest lists a Master node for itself and a Panel node per station; each station is
 * a copy of the player bundle stored under its node's entry prefix, with the node's id as its
 * manifest id (and never the shared default battery) so every station keeps its own battery
 * file. CloneWithFreshIds gives a copy new ids throughout, for "save a copy" of a club.
 */
namespace Dorroren.Layout;

/// <summary>Assembles club (multi-node) bundles.</summary>
public static class ClubAssembler
{
    /// <summary>Whether the program models the link between a master and a station ROM.</summary>
    public enum ClubCompatibility
    {
        /// <summary>Not a recognised pair: the club builds and opens, but the stations may not link.</summary>
        Unknown,

        /// <summary>A recognised master/station pair.</summary>
        Recognised,
    }

    /// <summary>The most player stations a club holds.</summary>
    public const int MaxStations = 6;

    /// <summary>
    /// Recognised master catalogue id → station catalogue ids. No recognised pair is listed,
    /// so every pairing reads Unknown until one is added here.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlySet<string>> RecognisedPairs =
        new Dictionary<string, IReadOnlySet<string>>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Station catalogue ids whose ROM reads no DIP switches. None is known.</summary>
    private static readonly IReadOnlySet<string> StationsWithoutDip = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public static ClubCompatibility Compatibility(string topCatalogueId, string playerCatalogueId) =>
        !string.IsNullOrWhiteSpace(topCatalogueId) && !string.IsNullOrWhiteSpace(playerCatalogueId)
        && RecognisedPairs.TryGetValue(topCatalogueId.Trim(), out var stations) && stations.Contains(playerCatalogueId.Trim())
            ? ClubCompatibility.Recognised
            : ClubCompatibility.Unknown;

    /// <summary>True when a station running that ROM takes its own DIP byte (the usual case).</summary>
    public static bool UsesPlayerDip(string catalogueId) =>
        string.IsNullOrWhiteSpace(catalogueId) || !StationsWithoutDip.Contains(catalogueId.Trim());

    /// <summary>
    /// The club bundle: <paramref name="topBox"/> as master with <paramref name="playerCount"/>
    /// copies of <paramref name="player"/> as stations. With <paramref name="stationUsesDip"/> each
    /// station node carries the player layout's DIP byte (0 when it has none).
    /// </summary>
    public static LayoutBundle Build(LayoutBundle topBox, LayoutBundle player, int playerCount, bool stationUsesDip)
    {
        ArgumentNullException.ThrowIfNull(topBox);
        ArgumentNullException.ThrowIfNull(player);
        ArgumentOutOfRangeException.ThrowIfLessThan(playerCount, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(playerCount, MaxStations);

        var masterId = ElementId.New();
        var nodes = new List<LayoutNode> { new(NodeRole.Master, 0, masterId, "", topBox.Manifest.DipSwitches) };
        var stations = new List<LayoutBundle>();
        for (int i = 1; i <= playerCount; i++)
        {
            var node = new LayoutNode(NodeRole.Panel, i, ElementId.New(), $"station{i}/",
                stationUsesDip ? player.Manifest.DipSwitches ?? 0 : null);
            nodes.Add(node);
            stations.Add(Copy(player, player.Manifest with
            {
                Id = node.Id,
                Name = $"{player.Manifest.Name} (station {i})",
                DipSwitches = node.DipSwitches,
                Nodes = Array.Empty<LayoutNode>(),
                UsesDefaultBatteryFile = false,
            }, null));
        }

        var features = topBox.Manifest.RequiredFeatures.Contains("multiNode")
            ? topBox.Manifest.RequiredFeatures
            : topBox.Manifest.RequiredFeatures.Append("multiNode").ToList();
        var master = topBox.Manifest with { Id = masterId, Nodes = nodes, RequiredFeatures = features, UsesDefaultBatteryFile = false };
        return Copy(topBox, master, stations);
    }

    /// <summary>
    /// A copy with a new manifest id and new node ids; each station's manifest id follows its
    /// node's new id, and no node keeps the shared default battery, so no battery file is shared
    /// with the original.
    /// </summary>
    public static LayoutBundle CloneWithFreshIds(LayoutBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        var masterId = ElementId.New();
        var nodes = bundle.Manifest.Nodes
            .Select(n => n with { Id = n.Role == NodeRole.Master ? masterId : ElementId.New() })
            .ToList();
        var prefixed = nodes.Where(n => !string.IsNullOrEmpty(n.EntryPrefix)).ToList();
        var stations = bundle.Nodes.Select((station, i) =>
        {
            var clone = CloneWithFreshIds(station);
            var id = i < prefixed.Count ? prefixed[i].Id : clone.Manifest.Id;
            return Copy(clone, clone.Manifest with { Id = id }, clone.Nodes);
        }).ToList();
        return Copy(bundle, bundle.Manifest with { Id = masterId, Nodes = nodes, UsesDefaultBatteryFile = false }, stations);
    }

    private static LayoutBundle Copy(LayoutBundle source, LayoutManifest manifest, IReadOnlyList<LayoutBundle>? nodes) =>
        new(manifest, source.Assets, source.Roms, nodes) { ProfileJson = source.ProfileJson };
}
