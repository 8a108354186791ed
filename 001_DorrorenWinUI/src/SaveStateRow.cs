/*
 * A save state as a row of the snapshots window's save-state list: the same shape as SnapshotRow,
 * with the capture time formatted to local time once.
 */
using Dorroren.Core;

namespace Dorroren.WinUI;

internal sealed class SaveStateRow : IRollbackRow<SaveState>
{
    public SaveStateRow(SaveState state)
    {
        Item = state;
        Captured = state.CapturedUtc.ToLocalTime().ToString("ddd d MMM yyyy, HH:mm");
    }

    public SaveState Item { get; }
    public string Id => Item.Id;
    public string Name => Item.Name;
    public string Captured { get; }
}
