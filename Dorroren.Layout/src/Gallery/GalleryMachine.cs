/*
 * Holds one bundle's start-screen summary as an immutable record built by TryRead. The count and
 * labels below are derived on each access from Configs and HeadlineConfig rather than stored, so
 * they always match the configuration chosen for the layout's DIP byte.
 */
namespace Dorroren.Layout.Gallery;

/// <summary>
/// One openable game: a .dorroren bundle summarised for the state-select screen — title, family,
/// cabinet, skin and machine configurations.
/// </summary>
public sealed record GalleryMachine(
    string BundlePath,
    string DisplayName,
    string RomName,
    string Family,
    string FamilyAccent,
    int FamilyRank,
    Core.Cabinet Cabinet,
    bool DefaultSkinIsPhoto,
    string? DefaultSkinId,
    byte LayoutDipByte,
    IReadOnlyList<Core.MachineConfig> Configs,
    Core.MachineConfig? HeadlineConfig)
{
    /// <summary>The number of configurations and the headline jackpot / stake labels, the labels
    /// falling back to empty when the machine has no headline configuration.</summary>
    public int ConfigCount => Configs.Count;
    public string JackpotLabel => HeadlineConfig?.JackpotLabel ?? string.Empty;
    public string StakeLabel => HeadlineConfig?.StakeLabel ?? string.Empty;
}
