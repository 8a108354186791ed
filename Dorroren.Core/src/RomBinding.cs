/*
 * Which ROM images a layout is made of. Each binding pins one image role to the SHA-256 of the exact
 * bytes embedded in the bundle; layout.json lists them under "roms".
 */
namespace Dorroren.Core;

/// <summary>The job a ROM image does in the machine.</summary>
public enum RomRole
{
    Game,
    Sound,
    /// <summary>Second 16K page of a large game program.</summary>
    GamePageB,
}

/// <summary>One ROM of a layout: its role and the SHA-256 hex of its bytes (null when absent, e.g. no sound ROM).</summary>
public sealed record RomBinding(RomRole Role, string? Sha256);
