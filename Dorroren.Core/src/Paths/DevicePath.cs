/*
 * Windows device paths ("\\?\..." interface paths, "\\.\" device names). The program names this
 * type only in a using alias and uses no member of it.
 */
namespace Dorroren.Core.Paths;

/// <summary>Windows device paths; named only by a using alias, no member is used.</summary>
public static class DevicePath;
