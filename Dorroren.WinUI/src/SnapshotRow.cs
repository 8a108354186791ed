/*
 * Wraps snapshots as rows for a rollback list and holds a bag of play statistics. The capture time
 * is formatted to local time once, when the row is built. The statistics are plain settable
 * properties with no logic of their own.
 */
using Dorroren.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

#nullable enable
namespace Dorroren.WinUI
{
  internal sealed class SnapshotRow : IRollbackRow<BatterySnapshot>
  {
    public BatterySnapshot Snapshot { get; }
    /// <summary>
    /// Returns the same instance as Snapshot, so the row meets the
    /// IRollbackRow&lt;BatterySnapshot&gt; contract.
    /// </summary>
    public BatterySnapshot Item => Snapshot;

    public SnapshotRow(BatterySnapshot snapshot)
    {
      Snapshot = snapshot;
      // Formatted once using the machine's time zone and current culture, so the text does not
      // follow later changes to either.
      Captured = snapshot.CapturedUtc.ToLocalTime().ToString("ddd d MMM yyyy, HH:mm");
    }

    public string Id => Snapshot.Id;
    public string Name => Snapshot.Name;
    public string Captured { get; }
  }
  internal sealed class SnapshotStats
  {
    public int GamesPlayed { get; set; }
    public long WinningsTenP { get; set; }

    public bool LiveSeeded { get; set; }
    public long WageredSeedPence { get; set; }
    public long WinningsSeedPence { get; set; }
    public long WageredSessBasePence { get; set; }
    public long WinningsSessBasePence { get; set; }
    /// <summary>
    /// Nullable, so an extreme that was never set stays distinct from zero.
    /// </summary>
    public long? LiveMaxDriftLife { get; set; }
    public long? LiveMinDriftLife { get; set; }
    public long? LiveMaxDriftSess { get; set; }
    public long? LiveMinDriftSess { get; set; }

    public bool MeterBaselinesSet { get; set; }
    public int? CashInBaseline { get; set; }
    public int? CashOutBaseline { get; set; }
    public int? TokensInBaseline { get; set; }
    public int? TokensOutBaseline { get; set; }
    public int? RefillsBaseline { get; set; }
    public int? MaxDriftLife { get; set; }
    public int? MinDriftLife { get; set; }
    public int? MaxDriftSess { get; set; }
    public int? MinDriftSess { get; set; }

    public int LongestLosingStreak { get; set; }
    public int CurrentLosingStreak { get; set; }
    /// <summary>
    /// Nullable, unlike the two streak counts above, which start at zero.
    /// </summary>
    public int? LongestLosingStreakEver { get; set; }
  }
}
