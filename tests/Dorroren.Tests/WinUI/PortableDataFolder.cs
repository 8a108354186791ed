/*
 * Points the program's data and layouts folders at a fresh temporary folder (through portable
 * mode's environment variable) for one test, and removes it afterwards. Tests using it share the
 * "DataFolder" collection, which runs them one at a time because the variable is process-wide.
 */
using Dorroren.WinUI;
using Xunit;

namespace Dorroren.Tests.WinUI;

[CollectionDefinition("DataFolder", DisableParallelization = true)]
public sealed class DataFolderCollection;

internal sealed class PortableDataFolder : IDisposable
{
    private readonly string? _previous = Environment.GetEnvironmentVariable(PortableMode.RootVariable);

    public PortableDataFolder()
    {
        Root = Path.Combine(Path.GetTempPath(), "dorroren-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable(PortableMode.RootVariable, Root);
    }

    public string Root { get; }
    public string Data => DorrorenStorage.DataDirectory;

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(PortableMode.RootVariable, _previous);
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
