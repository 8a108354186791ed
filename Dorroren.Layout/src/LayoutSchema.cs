/*
 * Turns manifest JSON into a LayoutManifest in fixed stages. It parses to a mutable JsonObject,
 * reads the version and refuses anything newer, migrates the tree up to the current version,
 * checks requiredFeatures, and only then binds the record with LayoutJson.Options. Working on the
 * JSON tree lets a migration reshape data before binding. The migration table starts empty, so
 * only current-version files load; any lower version throws for lack of a step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dorroren.Core;

namespace Dorroren.Layout;

/// <summary>
/// Reads and validates a layout manifest. Loading is strict: a manifest that silently parsed with
/// missing data because someone renamed a property would load "fine" and stay blank, so anything
/// unexpected is refused instead.
/// </summary>
public static class LayoutSchema
{
    /// <summary>
    /// Declared dependencies that this build understands. The loader refuses a manifest that lists
    /// one it does not support — <see cref="UnsupportedFeatureException"/> — so an unsupported
    /// feature cannot look blank at runtime.
    /// </summary>
    public static readonly IReadOnlySet<string> SupportedFeatures = new HashSet<string>(StringComparer.Ordinal)
    {
        "multiNode", "skins", "payoutChute", "oxoStandaloneLiveBoard",
    };

    /// <summary>The migration chain, keyed by the version each step upgrades <em>from</em>.</summary>
    private static readonly Dictionary<int, Func<JsonObject, JsonObject>> Migrations = new();

    /// <summary>
    /// Parses and validates a manifest. Throws rather than guessing. The version is read first and
    /// nothing else is acted on until it passes, so an unknown future file is refused entirely rather
    /// than half-loaded on today's shape. An older version runs through the registered migrations.
    /// </summary>
    public static LayoutManifest Deserialize(string json)
    {
        // A literal JSON null parses to null, hence the throw. An array or scalar root becomes
        // null through the cast and is refused just below.
        var root = (JsonNode.Parse(json) ?? throw new InvalidOperationException("Layout manifest parsed to null."))
                   as JsonObject;
        if (root is null)
        {
            throw new JsonException("Layout manifest root is not a JSON object.");
        }

        int version = ReadVersion(root);
        if (version > LayoutManifest.CurrentSchemaVersion)
        {
            throw new UnsupportedSchemaVersionException(version, LayoutManifest.CurrentSchemaVersion);
        }

        // When the version already equals the current one, the loop does not run and the tree is
        // returned unchanged.
        var migrated = MigrateUp(root, version, LayoutManifest.CurrentSchemaVersion, Migrations);
        // Runs after migration, so features are checked on the upgraded shape and before any
        // binding happens.
        RequireDeclaredFeatures(migrated);
        return JsonSerializer.Deserialize<LayoutManifest>(migrated, LayoutJson.Options)
               ?? throw new InvalidOperationException("Layout manifest deserialised to null.");
    }

    /// <summary>Runs the registered steps from <paramref name="fromVersion"/> up to <paramref name="toVersion"/>.</summary>
    internal static JsonObject MigrateUp(
        JsonObject root, int fromVersion, int toVersion, IReadOnlyDictionary<int, Func<JsonObject, JsonObject>> migrations)
    {
        // Runs one step per version, keyed by the version being left. Going from 1 to 3 runs the
        // step for 1, stamps 2, runs the step for 2, then stamps 3. A missing step anywhere in the
        // chain throws.
        while (fromVersion < toVersion)
        {
            if (!migrations.TryGetValue(fromVersion, out var step))
            {
                throw new InvalidOperationException(
                    $"No migration registered from layout schema version {fromVersion}.");
            }

            // The step may return the same object or a new one; later steps and the stamp act on
            // whatever it returned.
            root = step(root);
            fromVersion++;
            // Stamped after each step, so the tree always records the version it has reached.
            root["schemaVersion"] = fromVersion;
        }

        return root;
    }

    /// <summary>
    /// Refuses a manifest that lists a feature this build cannot honour: an unsupported required
    /// feature must be refused rather than ignored.
    /// </summary>
    private static void RequireDeclaredFeatures(JsonObject root)
    {
        // An absent, null, non-array or empty value means there is nothing to check here.
        if (!root.TryGetPropertyValue("requiredFeatures", out var node) || node is not JsonArray { Count: > 0 } features)
        {
            return;
        }

        // Collects every unsupported name before throwing, so the exception lists all of them
        // rather than only the first.
        List<string>? unsupported = null;
        foreach (var entry in features)
        {
            // A null entry reaches the throw below, while a non-string value fails inside
            // GetValue.
            string? feature = entry?.GetValue<string>();
            if (feature is null)
            {
                throw new JsonException("requiredFeatures entries must be strings.");
            }

            // The set uses ordinal comparison, so matching is case-sensitive: "MultiNode" is
            // refused.
            if (!SupportedFeatures.Contains(feature))
            {
                (unsupported ??= new List<string>()).Add(feature);
            }
        }

        if (unsupported is not null)
        {
            throw new UnsupportedFeatureException(unsupported);
        }
    }

    /// <summary>
    /// An explicit JSON null also reads as 1. A non-integer value such as "1" or 1.5 makes GetValue
    /// throw.
    /// </summary>
    private static int ReadVersion(JsonObject root) =>
        // A missing version reads as version 1 rather than failing.
        root.TryGetPropertyValue("schemaVersion", out var node) && node is not null ? node.GetValue<int>() : 1;
}
