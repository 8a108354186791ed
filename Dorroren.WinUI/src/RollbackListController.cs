/*
 * Drives one rollback list (battery snapshots or save states) in the snapshots window: fills the
 * list from its store, shows the empty-state text, keeps Restore/Rename/Delete enabled only while
 * a row is selected, and runs the save, restore, rename and delete commands with their name prompt
 * and confirmations. After a change the list is reloaded and the affected row (matched by id) is
 * selected again. A store failure is reported in a message box and leaves the list as it is.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Dorroren.WinUI;

/// <summary>List, buttons and commands of one rollback list.</summary>
internal sealed class RollbackListController<TItem, TRow> where TRow : class, IRollbackRow<TItem>
{
    private readonly ListView _list;
    private readonly TextBlock _emptyText;
    private readonly Button _restoreButton, _renameButton, _deleteButton;
    private readonly Func<XamlRoot> _xamlRoot;
    private readonly Func<IReadOnlyList<TItem>> _load;
    private readonly Func<TItem, TRow> _makeRow;
    private readonly Func<TItem, string> _id;
    private readonly Func<string, TItem> _save;
    private readonly Action<TItem> _restore;
    private readonly Action<TItem, string> _rename;
    private readonly Action<TItem> _delete;
    private readonly Func<TRow, string> _restoreConfirmText;
    private readonly string _deleteConfirmText;

    public RollbackListController(ListView list, TextBlock emptyText, Button restore, Button rename, Button delete,
        Func<XamlRoot> xamlRoot, Func<IReadOnlyList<TItem>> load, Func<TItem, TRow> makeRow, Func<TItem, string> id,
        Func<string, TItem> save, Action<TItem> restoreItem, Action<TItem, string> renameItem, Action<TItem> deleteItem,
        Func<TRow, string> restoreConfirmText, string deleteConfirmText)
    {
        _list = list;
        _emptyText = emptyText;
        _restoreButton = restore;
        _renameButton = rename;
        _deleteButton = delete;
        _xamlRoot = xamlRoot;
        _load = load;
        _makeRow = makeRow;
        _id = id;
        _save = save;
        _restore = restoreItem;
        _rename = renameItem;
        _delete = deleteItem;
        _restoreConfirmText = restoreConfirmText;
        _deleteConfirmText = deleteConfirmText;
    }

    private TRow? Selected => _list.SelectedItem as TRow;

    /// <summary>Reload the list, keeping the selected row (by id) when it still exists.</summary>
    public void Refresh() => Refresh(Selected?.Id);

    private void Refresh(string? selectId)
    {
        var rows = _load().Select(_makeRow).ToList();
        _list.ItemsSource = rows;
        _list.SelectedItem = rows.FirstOrDefault(r => r.Id == selectId);
        _emptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        OnSelectionChanged();
    }

    /// <summary>Enable the row commands only while a row is selected.</summary>
    public void OnSelectionChanged()
    {
        var any = Selected is not null;
        _restoreButton.IsEnabled = any;
        _renameButton.IsEnabled = any;
        _deleteButton.IsEnabled = any;
    }

    /// <summary>Ask for a name and save the current machine under it.</summary>
    public async Task SaveCurrentAsync(string title, string prompt, string suggestedName)
    {
        var name = await TextPromptDialog.PromptAsync(_xamlRoot(), title, suggestedName, "Save", prompt);
        if (name is null) return;
        TItem saved;
        try { saved = _save(name); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await DorrorenDialogs.ShowMessageAsync(_xamlRoot(), title, "Could not save: " + ex.Message);
            return;
        }
        Refresh(_id(saved));
    }

    /// <summary>After confirmation, put the machine back to the selected row.</summary>
    public async Task RestoreSelectedAsync()
    {
        if (Selected is not { } row) return;
        var choice = await DorrorenDialogs.ShowAsync(_xamlRoot(), $"Restore \"{row.Name}\"?", _restoreConfirmText(row),
            "Restore", defaultChoice: DorrorenDialogChoice.Cancel, isPrimaryDestructive: true);
        if (choice != DorrorenDialogChoice.Primary) return;
        try { _restore(row.Item); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            await DorrorenDialogs.ShowMessageAsync(_xamlRoot(), $"Restore \"{row.Name}\"", "Could not restore: " + ex.Message);
        }
    }

    /// <summary>Ask for a new name for the selected row.</summary>
    public async Task RenameSelectedAsync(string title, string prompt)
    {
        if (Selected is not { } row) return;
        var name = await TextPromptDialog.PromptAsync(_xamlRoot(), title, row.Name, "Rename", prompt);
        if (name is null || name == row.Name) return;
        try { _rename(row.Item, name); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await DorrorenDialogs.ShowMessageAsync(_xamlRoot(), title, "Could not rename: " + ex.Message);
            return;
        }
        Refresh(row.Id);
    }

    /// <summary>After confirmation, delete the selected row.</summary>
    public async Task DeleteSelectedAsync()
    {
        if (Selected is not { } row) return;
        var choice = await DorrorenDialogs.ShowAsync(_xamlRoot(), $"Delete \"{row.Name}\"?", _deleteConfirmText,
            "Delete", defaultChoice: DorrorenDialogChoice.Cancel, isPrimaryDestructive: true);
        if (choice != DorrorenDialogChoice.Primary) return;
        _delete(row.Item);
        Refresh(null);
    }
}
