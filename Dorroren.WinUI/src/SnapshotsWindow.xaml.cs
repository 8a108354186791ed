/*
 * Shows two parallel lists for one machine, battery snapshots and full-machine save states, each
 * driven by its own RollbackListController built in the constructor. Each controller is given its
 * list, empty-state text and buttons, a store listed by the host's battery path, and the save and
 * restore callbacks the caller supplies. Both lists are then refreshed once. Every event handler
 * below only forwards to the controller for its own list, so the two lists share no selection or
 * state.
 */
using System;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Graphics;
using BatterySnapshot = Dorroren.Core.BatterySnapshot;
using SaveState = Dorroren.Core.SaveState;

namespace Dorroren.WinUI;

public sealed partial class SnapshotsWindow : Window {
    private readonly EmulatorHost _host;
    private readonly Action<BatterySnapshot> _onRestore;
    private readonly Action<SaveState> _onRestoreState;
    private readonly RollbackListController<BatterySnapshot, SnapshotRow> _snapshots;
    private readonly RollbackListController<SaveState, SaveStateRow> _saveStates;

    internal SnapshotsWindow(EmulatorHost host, string machineName, Func<string, BatterySnapshot> onSave,
        Action<BatterySnapshot> onRestore, Func<string, SaveState> onSaveState, Action<SaveState> onRestoreState) {
        _host = host;
        _onRestore = onRestore;
        _onRestoreState = onRestoreState;
        InitializeComponent();
        DorrorenWindowChrome.TryApplyMica(this);
        Title = "Snapshots";
        // A null or blank name gives plain "SNAPSHOTS"; otherwise "Game" becomes "SNAPSHOTS -
        // GAME".
        HeaderText.Text = string.IsNullOrWhiteSpace(machineName) ? "SNAPSHOTS" : "SNAPSHOTS - " + machineName.ToUpperInvariant();

        // The minimum size is set only when the window uses an overlapped presenter; any other
        // presenter skips it.
        if (AppWindow.Presenter is OverlappedPresenter presenter) {
            presenter.PreferredMinimumWidth = 520;
            presenter.PreferredMinimumHeight = 440;
        }

        // The starting size of 620 by 620 is above the 520 by 440 minimum, so it is not clamped.
        AppWindow.Resize(new SizeInt32(620, 620));
        WindowPlacement.CenterOnOwner(this, MainWindow.Instance);

        // The XamlRoot and the battery path are read inside lambdas, so their values are taken
        // each time the controller calls them rather than fixed here.
        _snapshots = new(
            SnapshotList,
            EmptyText,
            RestoreButton,
            RenameButton,
            DeleteButton,
            () => RootGrid.XamlRoot!,
            () => BatterySnapshotStore.List(_host.BatteryPath),
            snapshot => new SnapshotRow(snapshot),
            snapshot => snapshot.Id,
            onSave,
            onRestore,
            (snapshot, name) => BatterySnapshotStore.Rename(snapshot, name),
            snapshot => BatterySnapshotStore.Delete(snapshot),
            row => $"The machine will revert to the \"{row.Name}\" state " + $"({row.Captured}). The current state will be lost.",
            "This removes the saved battery snapshot. The live machine is not affected.");

        // Lists from the same battery path as the snapshots, but through SaveStateStore, so the
        // two stores are kept apart.
        _saveStates = new(
            SaveStateList,
            SaveStateEmptyText,
            SaveStateRestoreButton,
            SaveStateRenameButton,
            SaveStateDeleteButton,
            () => RootGrid.XamlRoot!,
            () => SaveStateStore.List(_host.BatteryPath),
            state => new SaveStateRow(state),
            state => state.Id,
            onSaveState,
            onRestoreState,
            (state, name) => SaveStateStore.Rename(state, name),
            state => SaveStateStore.Delete(state),
            row => $"The machine will revert to the exact moment captured as \"{row.Name}\" " + $"({row.Captured}). The current state will be lost.",
            "This removes the saved full-machine state. The live machine is not affected.");

        // Both controllers must exist before this first fill, which is why it comes last.
        _snapshots.Refresh();
        _saveStates.Refresh();
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e) => _snapshots.OnSelectionChanged();

    /// <summary>
    /// A double-tap runs the same restore path as the Restore button.
    /// </summary>
    private async void OnListDoubleTapped(object sender, DoubleTappedRoutedEventArgs e) =>
        await _snapshots.RestoreSelectedAsync();

    /// <summary>
    /// The suggested name uses local 24-hour time, so a save at 14:05 offers "Snapshot 14:05".
    /// </summary>
    private async void OnSaveCurrent(object sender, RoutedEventArgs e) => await _snapshots.SaveCurrentAsync(
        "Save snapshot",
        "Name this snapshot",
        $"Snapshot {DateTime.Now:HH:mm}");

    private async void OnRestore(object sender, RoutedEventArgs e) => await _snapshots.RestoreSelectedAsync();
    private async void OnRename(object sender, RoutedEventArgs e) => await _snapshots.RenameSelectedAsync("Rename snapshot", "New name");
    private async void OnDelete(object sender, RoutedEventArgs e) => await _snapshots.DeleteSelectedAsync();

    private void OnSaveStateSelectionChanged(object sender, SelectionChangedEventArgs e) => _saveStates.OnSelectionChanged();

    private async void OnSaveStateListDoubleTapped(object sender, DoubleTappedRoutedEventArgs e) =>
        await _saveStates.RestoreSelectedAsync();

    /// <summary>
    /// Same pattern as the snapshot save; at 09:30 the offered name is "Save state 09:30".
    /// </summary>
    private async void OnSaveStateSaveCurrent(object sender, RoutedEventArgs e) => await _saveStates.SaveCurrentAsync(
        "Save state",
        "Name this save state",
        $"Save state {DateTime.Now:HH:mm}");

    private async void OnSaveStateRestore(object sender, RoutedEventArgs e) => await _saveStates.RestoreSelectedAsync();
    private async void OnSaveStateRename(object sender, RoutedEventArgs e) => await _saveStates.RenameSelectedAsync("Rename save state", "New name");
    private async void OnSaveStateDelete(object sender, RoutedEventArgs e) => await _saveStates.DeleteSelectedAsync();
}
