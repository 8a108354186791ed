/*
 * Small read-outs the diagnostics windows show: the payout compensator's state, and the battery
 * snapshots and save states the snapshot window lists.
 */
namespace Dorroren.Core;

/// <summary>The payout compensator's RAM, as read from a running machine.</summary>
public sealed record CompensatorReadout
{
    /// <summary>The win class the compensator intends next (0 = quiet); null when not read.</summary>
    public byte? WinClass { get; init; }
    /// <summary>1 = small-win countdown ticking, 2 = jackpot countdown ticking, 3/4 = settling/generous.</summary>
    public byte State { get; init; }
    public int? LowWinCountdown { get; init; }
    public int? JackpotCountdown { get; init; }
    /// <summary>Paid out, in units of <see cref="PaidUnitTenP"/> × 10p.</summary>
    public int PaidRaw { get; init; }
    public int PaidUnitTenP { get; init; } = 1;
    public long Spins { get; init; }
}

/// <summary>A saved copy of a machine's battery-backed RAM.</summary>
public sealed record BatterySnapshot(string Id, string Name, DateTime CapturedUtc, string BatteryPath);

/// <summary>A saved full machine state.</summary>
public sealed record SaveState(string Id, string Name, DateTime CapturedUtc, string StatePath);
