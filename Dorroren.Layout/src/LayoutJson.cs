/*
 * The one set of System.Text.Json options every layout.json read and write goes through:
 * camelCase names, enums by name, nulls left out, element kinds by their "type" discriminator
 * (which may appear anywhere in the object), indented output. Reading always goes through
 * LayoutSchema, so version and feature checks are never skipped.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dorroren.Layout;

/// <summary>Serialises layout manifests.</summary>
public static class LayoutJson
{
    public static JsonSerializerOptions Options { get; } = CreateOptions();

    /// <summary>Parses and validates a manifest; see <see cref="LayoutSchema.Deserialize"/>.</summary>
    public static LayoutManifest Deserialize(string json) => LayoutSchema.Deserialize(json);

    public static string Serialize(LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        return JsonSerializer.Serialize(manifest, Options);
    }

    private static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DictionaryKeyPolicy = null,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNameCaseInsensitive = true,
            AllowOutOfOrderMetadataProperties = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            WriteIndented = true,
        };
        options.Converters.Add(new JsonStringEnumConverter());
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }
}
