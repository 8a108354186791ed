/*
 * Small read-outs the diagnostics windows show: the payout compensator's state, the highest and
 * lowest drift seen (lifetime and this session), and the battery snapshots and save states the
 * snapshot window lists.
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

/// <summary>Highest and lowest drift seen, over the lifetime and this session.</summary>
public sealed class DriftWatermarks
{
    public long? MaxLife { get; set; }
    public long? MinLife { get; set; }
    public long? MaxSess { get; set; }
    public long? MinSess { get; set; }

    /// <summary>Widens the watermarks to take in a lifetime and a session drift reading.</summary>
    public void Observe(long lifeDrift, long sessionDrift)
    {
        MaxLife = Math.Max(MaxLife ?? lifeDrift, lifeDrift);
        MinLife = Math.Min(MinLife ?? lifeDrift, lifeDrift);
        MaxSess = Math.Max(MaxSess ?? sessionDrift, sessionDrift);
        MinSess = Math.Min(MinSess ?? sessionDrift, sessionDrift);
    }

    /// <summary>Forgets the session watermarks; the lifetime ones stay.</summary>
    public void ClearSession() => MaxSess = MinSess = null;

    /// <summary>Forgets every watermark.</summary>
    public void ClearAll()
    {
        ClearSession();
        MaxLife = MinLife = null;
    }
}

/// <summary>A saved copy of a machine's battery-backed RAM.</summary>
public sealed record BatterySnapshot(string Id, string Name, DateTime CapturedUtc, string BatteryPath);

/// <summary>A saved full machine state.</summary>
public sealed record SaveState(string Id, string Name, DateTime CapturedUtc, string StatePath);
