/*
 * Types and namespaces the program names (in a `using` directive or alias) but whose members it
 * never uses. A `using` of a namespace from another assembly only compiles when that namespace
 * holds a type, so each namespace below carries one marker; nothing else refers to these.
 */
namespace Dorroren.Core
{
    /// <summary>Raw keyboard/HID input; named only by a using alias, no member is used.</summary>
    public static class RawInput;

    /// <summary>Bitmap images; named only by a using alias, no member is used.</summary>
    public static class Bitmap;
}

namespace Dorroren.Core.Audit { /// <summary>Marks the namespace (imported, nothing used).</summary>
    public static class AuditNamespace; }
namespace Dorroren.Core.Diagnostics { /// <summary>Marks the namespace (imported, nothing used).</summary>
    public static class DiagnosticsNamespace; }
namespace Dorroren.Core.Emulation { /// <summary>Marks the namespace (imported, nothing used).</summary>
    public static class EmulationNamespace; }
namespace Dorroren.Core.Extensions { /// <summary>Marks the namespace (imported, nothing used).</summary>
    public static class ExtensionsNamespace; }
namespace Dorroren.Core.Hardware { /// <summary>Marks the namespace (imported, nothing used).</summary>
    public static class HardwareNamespace; }
namespace Dorroren.Core.Input { /// <summary>Marks the namespace (imported, nothing used).</summary>
    public static class InputNamespace; }
namespace Dorroren.Core.Interop { /// <summary>Marks the namespace (imported, nothing used).</summary>
    public static class InteropNamespace; }
namespace Dorroren.Core.Jamma { /// <summary>Marks the namespace (imported, nothing used).</summary>
    public static class JammaNamespace; }
namespace Dorroren.Core.Persistence { /// <summary>Marks the namespace (imported, nothing used).</summary>
    public static class PersistenceNamespace; }
namespace Dorroren.Core.Rng { /// <summary>Marks the namespace (imported, nothing used).</summary>
    public static class RngNamespace; }
namespace Dorroren.Core.Slots { /// <summary>Marks the namespace (imported, nothing used).</summary>
    public static class SlotsNamespace; }
namespace Dorroren.Core.Volatile { /// <summary>Marks the namespace (imported, nothing used).</summary>
    public static class VolatileNamespace; }
