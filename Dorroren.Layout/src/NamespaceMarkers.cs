/*
 * The program imports the namespaces Dorroren.Layout.Machines, .Background, .Image2Plane and
 * .Video2Plane (a using directive and aliases) without using a type from them. A namespace only
 * exists in another assembly when it holds a type, so each holds one empty marker.
 */
namespace Dorroren.Layout.Machines
{
    /// <summary>Marks the namespace; it has no members.</summary>
    public static class MachinesNamespace;
}

namespace Dorroren.Layout.Background
{
    /// <summary>Marks the namespace; it has no members.</summary>
    public static class BackgroundNamespace;
}

namespace Dorroren.Layout.Image2Plane
{
    /// <summary>Marks the namespace; it has no members.</summary>
    public static class Image2PlaneNamespace;
}

namespace Dorroren.Layout.Video2Plane
{
    /// <summary>Marks the namespace; it has no members.</summary>
    public static class Video2PlaneNamespace;
}
