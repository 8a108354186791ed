namespace Dorroren.WinUI;

/// <summary>One keyboard binding for help pages (layout + editor).</summary>
public sealed record LayoutShortcut(string Keys, string Action);
