/*
 * A save state as a row of the snapshots window's save-state list: the same shape as SnapshotRow,
 * with the capture time formatted to local time once, and a detail column from what the save state
 * recorded beside the machine bytes (the ROM it was taken on and the games played by then).
 */
using Dorroren.Core;

namespace Dorroren.WinUI;

internal sealed class SaveStateRow : IRollbackRow<SaveState>
{
    public SaveStateRow(SaveState state)
    {
        Item = state;
        Captured = state.CapturedUtc.ToLocalTime().ToString("ddd d MMM yyyy, HH:mm");
        Detail = SaveStateStore.ReadInfo(state) is { } info ? $"{info.RomName} · {info.GamesPlayed:N0} games" : "";
    }

    public SaveState Item { get; }
    public string Id => Item.Id;
    public string Name => Item.Name;
    public string Captured { get; }

    /// <summary>The ROM name and games played recorded with the state; empty when its .json is unreadable.</summary>
    public string Detail { get; }
}
