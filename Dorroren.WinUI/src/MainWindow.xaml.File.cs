/*
 * Wires the window-wide keyboard shortcuts and saves the layout. A save writes a single layout
 * bundle to its known path, goes through Save As when there is no path yet, and for a club writes
 * the master node with every station node nested in one file. A successful write resets the
 * baseline and working manifests and the dirty flag, deletes the autosave sidecar and records the
 * file as recent. Any exception only puts an error in the status line and leaves the dirty state
 * as it was.
 */
using Dorroren.Layout;
using Dorroren.WinUI.Rendering;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using WinRT.Interop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Dorroren.WinUI;

public sealed partial class MainWindow
{
    /// <summary>Registers the window-wide shortcuts (Ctrl+S, Ctrl+Shift+S, F1, Ctrl+,) on the root
    /// grid, together with the open/new and welcome shortcuts.</summary>
    private void RegisterFileAccelerators()
    {
        // The task is discarded, so the accelerator returns at once while the save carries on.
        AddAppKey(VirtualKey.S, VirtualKeyModifiers.Control, () => _ = SaveAsync());
        AddAppKey(VirtualKey.S, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, () => _ = SaveAsAsync());
        RegisterOpenNewAccelerators();
        RegisterWelcomeAccelerators();
        AddAppKey(VirtualKey.F1, VirtualKeyModifiers.None, () => OpenHelp("welcome"));
        AddAppKey((VirtualKey)188, VirtualKeyModifiers.Control, () => OnMenuSettings(this, new()));
    }

    /// <summary>Binds <paramref name="key"/> + <paramref name="modifiers"/> to <paramref name="action"/>
    /// on the root grid, marking each invocation handled so no other control acts on it.</summary>
    private void AddAppKey(VirtualKey key, VirtualKeyModifiers modifiers, Action action)
    {
        var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
        // Handled is set before the action runs, so the key press counts as handled even if the
        // action throws.
        accelerator.Invoked += (_, args) => { args.Handled = true; action(); };
        RootGrid.KeyboardAccelerators.Add(accelerator);
    }

    // --- Save / Save As / dirty tracking --------------------------------------------------

    /// <summary>The layout being edited, with the active skin's elements committed into it.</summary>
    private LayoutManifest BuildCurrentManifest() => CommitActiveSkinElements(_workingManifest);

    private async Task SaveAsync()
    {
        if (IsClub)
        {
            SaveClub();
            return;
        }
        if (_currentFilePath is null)
        {
            await SaveAsAsync();          // first save of a new layout asks where to put it
            return;
        }
        WriteBundle(BuildCurrentManifest(), _currentFilePath);
    }

    private async Task SaveAsAsync()
    {
        if (IsClub)
        {
            await SaveAsClubAsync();      // a club's copy keeps its stations, under fresh ids
            return;
        }
        var picker = new FileSavePicker();
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        // .dorroren is the only file type the picker offers.
        picker.FileTypeChoices.Add("Dorroren layout", [".dorroren"]);
        picker.SuggestedFileName = _currentFilePath is not null
            ? Path.GetFileNameWithoutExtension(_currentFilePath)
            : "layout";
        StorageFile? file = await picker.PickSaveFileAsync();
        // Cancelling the picker returns null, and nothing is written.
        if (file is not null)
        {
            WriteBundle(BuildCurrentManifest(), file.Path);
        }
    }

    private void WriteBundle(LayoutManifest manifest, string path)
    {
        try
        {
            // The fitted manifest is the one written to disk and also kept as the new baseline and
            // working copy, so the layout in memory matches the file.
            manifest = MaybeFitCanvasToContent(manifest);
            var bundle = new LayoutBundle(manifest, _document.Assets, _document.Roms)
            {
                ProfileJson = _document.ProfileJson,
            };
            LayoutBundleWriter.WriteFile(bundle, path);
            _currentFilePath = path;
            _baselineManifest = manifest;
            _workingManifest = manifest;
            _dirty = false;
            _autosaveDirty = false;
            UpdateTitle();
            DeleteAutosaveSidecar();
            AddRecentFile(path);
            StatusText.Text = $"Saved {Path.GetFileName(path)}";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Save failed: {ex.Message}";
        }
    }

    /// <summary>Before writing, optionally fit the declared canvas to the layout's content so
    /// no right/bottom gap is left. Skipped when the layout has a panel node.</summary>
    private LayoutManifest MaybeFitCanvasToContent(LayoutManifest manifest)
    {
        // When the setting is off or there are no elements, the manifest goes out unchanged.
        if (!_settings.AutoFitCanvasOnSave || manifest.Elements.Count == 0)
        {
            return manifest;
        }
        if (manifest.Nodes.Any(n => n.Role == NodeRole.Panel))
        {
            return manifest;
        }
        // Skins with their own canvas size are left out, so only elements on the shared canvas set
        // its extent.
        var elements = manifest.Elements
            .Concat(manifest.Skins.Where(s => s.CanvasWidth is null && s.CanvasHeight is null).SelectMany(s => s.Elements));
        // Starting at 0 measures the extent from the origin: the canvas follows the content's
        // right and bottom edges, and negative positions add nothing.
        double right = 0;
        double bottom = 0;
        foreach (LayoutElement e in elements)
        {
            right = Math.Max(right, e.X + e.Width);
            bottom = Math.Max(bottom, e.Y + e.Height);
        }
        // Example: a right edge of 1023.2 and a bottom of 767.9 give a 1024x768 canvas.
        int width = (int)Math.Ceiling(right);
        int height = (int)Math.Ceiling(bottom);
        // A new record is made only when both sizes are positive and at least one of them differs
        // from the current canvas.
        return width > 0 && height > 0 && (width != manifest.CanvasWidth || height != manifest.CanvasHeight)
            ? manifest with { CanvasWidth = width, CanvasHeight = height }
            : manifest;
    }

    /// <summary>Writes the master node and every station node of a club layout back into the
    /// club's file.</summary>
    private void SaveClub()
    {
        string? path = _masterContext.CurrentFilePath;
        if (path is null)
        {
            StatusText.Text = "This club has no saved file to update.";
            return;
        }
        try
        {
            // Each node's manifest is built by making its context active for the duration of the
            // call.
            LayoutManifest masterManifest = CommitManifestFor(_masterContext);
            List<LayoutManifest> stationManifests = _stationContexts
                .Select(CommitManifestFor)
                .ToList();
            // Station bundles are built in _stationContexts order, which matches stationManifests
            // by index.
            IReadOnlyList<LayoutBundle> stationBundles = [.. _stationContexts.Select((c, i) =>
            {
                LayoutDocument document = c.Document;
                return new LayoutBundle(stationManifests[i], document.Assets, document.Roms)
                {
                    ProfileJson = document.ProfileJson,
                };
            })];
            LayoutDocument masterDocument = _masterContext.Document;
            var masterBundle = new LayoutBundle(masterManifest, masterDocument.Assets, masterDocument.Roms, stationBundles)
            {
                ProfileJson = masterDocument.ProfileJson,
            };
            LayoutBundleWriter.WriteFile(masterBundle, path);
            // Baselines are re-seeded only after the write succeeded; if it throws, this is
            // skipped and every node keeps its dirty flag.
            UpdateNodeBaseline(_masterContext, masterManifest);
            for (int i = 0; i < _stationContexts.Count; i++)
            {
                UpdateNodeBaseline(_stationContexts[i], stationManifests[i]);
            }
            _autosaveDirty = false;
            UpdateTitle();
            DeleteAutosaveSidecar();
            AddRecentFile(path);
            StatusText.Text = $"Saved {Path.GetFileName(path)}";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Save failed: {ex.Message}";
        }
    }

    /// <summary>The manifest a context would commit, with the active context restored afterwards.</summary>
    private LayoutManifest CommitManifestFor(NodeContext context)
    {
        // The try/finally restores _active even when building the manifest throws, so the same
        // node is active after a club save as before it.
        NodeContext previous = _active;
        _active = context;
        try
        {
            return BuildCurrentManifest();
        }
        finally
        {
            _active = previous;
        }
    }

    /// <summary>Re-seeds a context after a save, so its dirty flag compares against what is
    /// actually on disk.</summary>
    private static void UpdateNodeBaseline(NodeContext context, LayoutManifest saved)
    {
        context.BaselineManifest = saved;
        context.WorkingManifest = saved;
        context.Dirty = false;
    }

    /// <summary>The Save answer of the leave-edit-mode prompt: saves like File > Save.</summary>
    private async void OnSaveClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => await SaveAsync();
}
