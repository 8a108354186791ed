/*
 * Defines the serialisable manifest record and its per-node record, which System.Text.Json reads
 * and writes. Most properties carry defaults, so a sparse file still yields a complete manifest.
 * Nodes and RequiredFeatures each share one private backing field with a JSON-only twin property.
 * Every setter of either pair stores an empty list as null, so the public getter returns an empty
 * array while the JSON property reports null. Unknown properties on either record land in
 * ExtensionData, so they are still present when the record is written back out.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Dorroren.Core;

namespace Dorroren.Layout;

/// <summary>
/// The complete, serialisable description of one cabinet: its physical shape, its ROMs, and the screen
/// built from its screen elements. <see cref="SchemaVersion"/> is checked on every load, so loading
/// refuses an incompatible version.
/// </summary>
/// <remarks>
/// Per-node properties surface as extension data on each <see cref="LayoutNode"/>: a single-node
/// hand-authored file with top-level <c>dipSwitches</c> keeps loading, while a multi-node file puts
/// those on its <c>nodes[]</c> entries.
/// </remarks>
public sealed record LayoutManifest
{
    /// <summary>The schema version this build reads and writes.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// A manifest built in code without setting this gets the current version. A loaded file with
    /// no schemaVersion also keeps this default, since the loader reads a missing version as 1 and
    /// does not write it back.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>
    /// Empty by default; nothing here requires a non-empty id.
    /// </summary>
    public string Id { get; init; } = "";

    public string Name { get; init; } = "Untitled";

    /// <summary>
    /// Who wrote this file: <c>gaffer</c> for files the editor generated or edited, absent when a
    /// human wrote it by hand.
    /// </summary>
    public string? Generator { get; init; }

    /// <summary>The assumed cabinet: screen size, bezel, markings.</summary>
    public Cabinet Cabinet { get; init; } = new();

    /// <summary>
    /// Override for how every <c>ImageButton</c> element scales mismatched button art onto its rect.
    /// <c>null</c> means each element's own setting applies.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ImageButtonFit? ImageButtonFit { get; init; }

    /// <summary>
    /// DIP-switch byte (bits 0–7, lowest switch first).
    /// </summary>
    [JsonConverter(typeof(HexByteJsonConverter))]
    public byte? DipSwitches { get; init; }

    /// <summary>
    /// Defaults apply only when the file omits the canvas size; LayoutScaffold always sets both
    /// from its caller.
    /// </summary>
    public double CanvasWidth { get; init; } = 4096;

    public double CanvasHeight { get; init; } = 4096;

    /// <summary>
    /// Kept as a string; its format is not checked here.
    /// </summary>
    public string BackgroundColour { get; init; } = "#101216";

    /// <summary>
    /// The ROMs this machine is made of.
    /// </summary>
    public IReadOnlyList<RomBinding> Roms { get; init; } = System.Array.Empty<RomBinding>();

    public IReadOnlyDictionary<int, string> ReelTheme { get; init; } = new Dictionary<int, string>();

    /// <summary>
    /// The screen elements.
    /// </summary>
    public IReadOnlyList<LayoutElement> Elements { get; init; } = System.Array.Empty<LayoutElement>();

    /// <summary>
    /// Selectable art variants. Empty for files that do not declare skins.
    /// </summary>
    public IReadOnlyList<LayoutSkin> Skins { get; init; } = System.Array.Empty<LayoutSkin>();

    /// <summary>
    /// The skin to activate by default — a preference only.
    /// </summary>
    public string DefaultSkinId { get; init; } = "";

    /// <summary>
    /// The station list. Empty when the file declares no nodes.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<LayoutNode> Nodes
    {
        // Maps the null stored for "no nodes" to an empty array, so callers never receive null.
        get => _nodes ?? System.Array.Empty<LayoutNode>();
        // The pattern is false for both null and an empty list, so either one is stored as null.
        init => _nodes = value is { Count: > 0 } ? value : null;
    }

    /// <summary>
    /// JSON seam: serialise <see cref="Nodes"/> as <c>nodes</c> only when at least one entry exists,
    /// so a file without nodes round-trips unchanged. Never assign to this —
    /// assign <see cref="Nodes"/> instead.
    /// </summary>
    [JsonPropertyName("nodes")]
    [JsonInclude]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public IReadOnlyList<LayoutNode>? NodesForJson
    {
        // Hands the serializer the raw field, which is null rather than empty when there are no
        // nodes.
        get => _nodes;
        // Both entry points apply the same empty-to-null rule, so reading from JSON and assigning
        // in code leave the field in the same state.
        init => _nodes = value is { Count: > 0 } ? value : null;
    }
    /// <summary>
    /// Shared by Nodes and NodesForJson; there is only one copy of the list.
    /// </summary>
    private readonly IReadOnlyList<LayoutNode>? _nodes;

    /// <summary>
    /// Declared dependencies on schema additions <em>beyond</em> any bare version bump. The loader
    /// refuses a manifest that lists one it does not support.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> RequiredFeatures
    {
        // Same rule as Nodes: null is stored for none, and an empty array is returned.
        get => _requiredFeatures ?? System.Array.Empty<string>();
        init => _requiredFeatures = value is { Count: > 0 } ? value : null;
    }

    /// <summary>
    /// JSON seam: serialise <see cref="RequiredFeatures"/> as <c>requiredFeatures</c> only when
    /// non-empty, so files without features stay bit-identical. Never assign this — assign
    /// <see cref="RequiredFeatures"/>.
    /// </summary>
    [JsonPropertyName("requiredFeatures")]
    [JsonInclude]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public IReadOnlyList<string>? RequiredFeaturesForJson
    {
        // Returns null when no features are declared.
        get => _requiredFeatures;
        init => _requiredFeatures = value is { Count: > 0 } ? value : null;
    }
    /// <summary>
    /// Shared by RequiredFeatures and RequiredFeaturesForJson.
    /// </summary>
    private readonly IReadOnlyList<string>? _requiredFeatures;

    /// <summary>
    /// Whether the battery RAM comes from the bundled default file rather than one the manifest names.
    /// </summary>
    public bool UsesDefaultBatteryFile { get; init; }

    /// <summary>Fields written by a newer version, kept verbatim.</summary>
    [JsonExtensionData]
    public IDictionary<string, System.Text.Json.JsonElement>? ExtensionData { get; init; }
}

/// <summary>One node of a layout: its role, station index, id and entry prefix.</summary>
public sealed record LayoutNode(NodeRole Role, int StationIndex, string Id, string EntryPrefix, byte? DipSwitches = default)
{
    /// <summary>
    /// Redeclaring each positional parameter as an init property, initialised from that parameter,
    /// replaces the property the compiler would generate. This is what lets DipSwitches below carry
    /// its JsonConverter attribute.
    /// </summary>
    public NodeRole Role { get; init; } = Role;

    /// <summary>
    /// Not range-checked against anything in this record.
    /// </summary>
    public int StationIndex { get; init; } = StationIndex;

    public string Id { get; init; } = Id;

    /// <summary>
    /// Stored as given; empty or null is not rejected here.
    /// </summary>
    public string EntryPrefix { get; init; } = EntryPrefix;

    /// <summary>
    /// The DIP byte override for this node.
    /// </summary>
    [JsonConverter(typeof(HexByteJsonConverter))]
    public byte? DipSwitches { get; init; } = DipSwitches;

    /// <summary>Fields written by a newer version, kept verbatim.</summary>
    [JsonExtensionData]
    public IDictionary<string, System.Text.Json.JsonElement>? ExtensionData { get; init; }
}
