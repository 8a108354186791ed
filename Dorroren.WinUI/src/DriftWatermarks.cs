/*
 * The statistics panel's drift watermarks: the highest and lowest drift seen over the machine's
 * life and in the current session. Drift is whatever unit the owner tracks (ten-pence meter units
 * or pence); null means nothing observed yet. The persisted form of the lifetime pair is
 * DriftWatermarkValues (DriftWatermarkStore).
 */
namespace Dorroren.WinUI;

/// <summary>Lifetime and session high/low drift marks.</summary>
internal sealed class DriftWatermarks
{
    public long? MaxLife { get; set; }
    public long? MinLife { get; set; }
    public long? MaxSess { get; set; }
    public long? MinSess { get; set; }

    /// <summary>Widen the marks to take in the current lifetime and session drift.</summary>
    public void Observe(long lifeDrift, long sessionDrift)
    {
        MaxLife = MaxLife is { } maxLife ? Math.Max(maxLife, lifeDrift) : lifeDrift;
        MinLife = MinLife is { } minLife ? Math.Min(minLife, lifeDrift) : lifeDrift;
        MaxSess = MaxSess is { } maxSess ? Math.Max(maxSess, sessionDrift) : sessionDrift;
        MinSess = MinSess is { } minSess ? Math.Min(minSess, sessionDrift) : sessionDrift;
    }

    /// <summary>Start a new session: the session marks are forgotten, the lifetime ones stay.</summary>
    public void ClearSession()
    {
        MaxSess = null;
        MinSess = null;
    }

    /// <summary>Forget every mark (a new machine or a full reset).</summary>
    public void ClearAll()
    {
        MaxLife = MinLife = null;
        ClearSession();
    }
}
