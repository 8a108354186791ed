namespace Dorroren.Layout.Gallery;

/// <summary>One collapsible section of the state-select screen.</summary>
public sealed record GalleryFamily(string Name, string Accent, IReadOnlyList<GalleryMachine> Machines);
