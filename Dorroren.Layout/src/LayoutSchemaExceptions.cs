/*
 * The refusals LayoutSchema throws: a manifest from a newer schema version, or one that requires
 * a feature this build does not support. Both messages say what was found so the caller can tell the user.
 */
namespace Dorroren.Layout;

/// <summary>The manifest's schemaVersion is newer than this build reads.</summary>
public sealed class UnsupportedSchemaVersionException : Exception
{
    public UnsupportedSchemaVersionException(int found, int supported)
        : base($"This layout uses schema version {found}; this version of the program reads up to version {supported}. Update the program to open it.")
    {
    }
}

/// <summary>The manifest lists required features this build does not support.</summary>
public sealed class UnsupportedFeatureException : Exception
{
    public UnsupportedFeatureException(IReadOnlyList<string> features)
        : base($"This layout requires features this version of the program does not support: {string.Join(", ", features)}.")
    {
    }
}
