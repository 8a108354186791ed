/*
 * Two dialog-driven ways of replacing the open layout. Each asks before throwing away unsaved
 * edits. CreateLayoutAsync asks for a canvas size and builds an empty scaffold that keeps the
 * current document's ROMs and profile, then loads it straight into the editor. BuildClubAsync
 * picks a master and a station, a player count and, for an unknown pairing, a confirmation. It
 * assembles a bundle, writes it to a chosen file and reopens that file. Both assume _document and
 * _baselineManifest are already loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using WinRT.Interop;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Windowing;
using Dorroren.Core;
using Dorroren.Layout;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT;

namespace Dorroren.WinUI;

public sealed partial class MainWindow : Window
{
    private async Task CreateLayoutAsync()
    {
        // The && short-circuits, so the discard prompt appears only when there are unsaved edits;
        // declining leaves the current layout untouched.
        if (_dirty && !await ConfirmDiscardAsync())
        {
            return;
        }
        // The NumberBox limits clamp typed sizes to 320–7680 by 240–4320; the starting 960 × 720
        // matches the Small preset.
        NumberBox widthBox = new() { Minimum = 320, Maximum = 7680, Value = 960, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline, Header = "Width", Width = 200 };
        NumberBox heightBox = new() { Minimum = 240, Maximum = 4320, Value = 720, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline, Header = "Height", Width = 200 };

        Button smallBtn = new() { Content = "Small (960 x 720)" };
        Button mediumBtn = new() { Content = "Medium (1280 x 960)" };
        Button largeBtn = new() { Content = "Large (1920 x 1440)" };
        // Presets only overwrite both boxes, so the user can still adjust either value before
        // pressing Create.
        smallBtn.Click += (_, _) => { widthBox.Value = 960; heightBox.Value = 720; };
        mediumBtn.Click += (_, _) => { widthBox.Value = 1280; heightBox.Value = 960; };
        largeBtn.Click += (_, _) => { widthBox.Value = 1920; heightBox.Value = 1440; };

        StackPanel presets = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        presets.Children.Add(smallBtn);
        presets.Children.Add(mediumBtn);
        presets.Children.Add(largeBtn);

        StackPanel sizeRow = new() { Orientation = Orientation.Horizontal, Spacing = 16, Margin = new Thickness(0, 12, 0, 0) };
        sizeRow.Children.Add(widthBox);
        sizeRow.Children.Add(heightBox);

        StackPanel panel = new() { Spacing = 4 };
        panel.Children.Add(new TextBlock { Text = "Choose a preset or enter a custom size:" });
        panel.Children.Add(presets);
        panel.Children.Add(sizeRow);

        ContentDialog dialog = new()
        {
            Title = "New layout",
            Content = panel,
            PrimaryButtonText = "Create",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot
        };
        // Cancel, Escape and closing the dialog all give a non-Primary result, so nothing is
        // built.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // A cleared NumberBox reports NaN, so an emptied width box falls back to 960 and an
        // emptied height box to 720.
        double width = double.IsNaN(widthBox.Value) || widthBox.Value <= 0 ? 960 : widthBox.Value;
        double height = double.IsNaN(heightBox.Value) || heightBox.Value <= 0 ? 720 : heightBox.Value;
        // The scaffold gets a 32-digit hex GUID with no hyphens and the title "Untitled"; the
        // third argument is a new dictionary filled from the current document's ROMs, so the new
        // layout keeps them without sharing the map.
        LayoutBundle bundle = new(
            LayoutScaffold.Build(LoadCatalogue(), width, height, Guid.NewGuid().ToString("N"), "Untitled", _baselineManifest!.Roms),
            new Dictionary<string, byte[]>(),
            new Dictionary<string, byte[]>(_document!.Roms));
        bundle.ProfileJson = _document.ProfileJson;
        LoadLayoutFromBundle(bundle, null);
    }

    private async Task BuildClubAsync()
    {
        if (_dirty && !await ConfirmDiscardAsync())
        {
            return;
        }

        // Each pick returns null on cancel, which ends the whole flow; Item1 goes to the assembler
        // and Item2 supplies CatalogueId and Name.
        var top = await PickClubNodeAsync("Choose the master (top box) ROM or bundle");
        if (top == null)
        {
            return;
        }
        var players = await PickClubNodeAsync("Choose the player station ROM or bundle");
        if (players == null)
        {
            return;
        }
        int? playerCount = await PromptPlayerCountAsync();
        if (playerCount == null)
        {
            return;
        }
        // Only an Unknown result prompts; any other compatibility proceeds without asking.
        if (ClubAssembler.Compatibility(top.Value.Item2.CatalogueId, players.Value.Item2.CatalogueId) == ClubAssembler.ClubCompatibility.Unknown
            && !await ConfirmDialogAsync("Unrecognised club pairing", "DORROREN only models the box-to-station link for recognised master and station ROM pairs. These two ROMs are not a recognised pair, so the club will be built and will open, but the stations may not link to the top box. Continue?", "Build anyway", "Cancel"))
        {
            return;
        }

        // The DIP choice depends on the station's catalogue id alone.
        bool stationUsesDip = ClubAssembler.UsesPlayerDip(players.Value.Item2.CatalogueId);
        LayoutBundle club = ClubAssembler.Build(top.Value.Item1, players.Value.Item1, playerCount.Value, stationUsesDip);

        FileSavePicker picker = new() { SuggestedStartLocation = PickerLocationId.DocumentsLibrary, SuggestedFileName = $"{top.Value.Item2.Name} Club.dorroren" };
        picker.FileTypeChoices.Add("DORROREN layout", new List<string> { ".dorroren" });
        // Desktop WinUI pickers need an owner window handle, or PickSaveFileAsync fails.
        InitializeWithWindow.Initialize(picker, _hwnd);
        StorageFile? saveFile = await picker.PickSaveFileAsync();
        if (saveFile == null)
        {
            return;
        }
        // A write failure is reported and returns before the status text changes or anything is
        // reopened.
        try
        {
            LayoutBundleWriter.WriteFile(club, saveFile.Path);
        }
        catch (Exception ex)
        {
            await ShowErrorDialogAsync("Could not save club", ex.Message);
            return;
        }

        StatusText.Text = $"Created {Path.GetFileName(saveFile.Path)} ({club.Nodes.Count}-player club).";
        // The file is reopened from disk rather than from the in-memory bundle, so the editor
        // shows what was actually written.
        await ValidateAndOpenBundleAsync(saveFile.Path);
    }

    /// <summary>File > New, Welcome > New and Ctrl+N: the blank-layout dialog.</summary>
    private Task NewAsync() => CreateLayoutAsync();

    private async void OnMenuFileNewClub(object sender, RoutedEventArgs e) => await BuildClubAsync();

    private Task<int?> PromptPlayerCountAsync() => PromptSeatCountAsync();

    /// <summary>
    /// One node of a new club: a layout bundle picked as it is, or a game ROM made into a starter
    /// layout (its profile resolved as for New from ROM). Returns the bundle and its profile, or
    /// null when cancelled or unusable.
    /// </summary>
    private async Task<(LayoutBundle, RomProfile)?> PickClubNodeAsync(string title)
    {
        string? path = Dorroren.WinUI.Interop.FileDialog.PickSingleFile(_hwnd, LayoutsFolder(),
            [("Layout or game ROM (*.dorroren;*.rom;*.bin)", "*.dorroren;*.rom;*.bin"), ("All files", "*.*")], title);
        if (path is null) return null;
        try
        {
            if (path.EndsWith(".dorroren", StringComparison.OrdinalIgnoreCase))
            {
                LayoutBundle bundle = LayoutBundleReader.ReadFile(path);
                byte[]? game = bundle.GameRom();
                RomProfile? bundleProfile = game is null ? null : BundleProfileLoader.LoadValidated(game, bundle.ProfileJson);
                if (bundleProfile is null)
                {
                    await ShowErrorDialogAsync("No game ROM in layout", "This layout bundle has no game ROM and profile to run a club node.");
                    return null;
                }
                return (bundle, bundleProfile);
            }
            byte[] rom = await File.ReadAllBytesAsync(path);
            var references = await Task.Run(() => Dorroren.Core.Profiler.ProfilerReferences.Load(LayoutsFolder(), RomsFolder()));
            var resolved = await ResolveProfileForRomAsync(Path.GetFileName(path), rom, references);
            if (resolved is not { } found) return null;
            (byte[]? sound, string? soundName) = TryReadSoundRom(path);
            LayoutBundle starter = CabinetLayoutBuilder.BuildStarter(found.Profile, rom, Path.GetFileName(path), sound, soundName,
                AssetHash.Sha256Hex(rom)[..32], found.Profile.Name, new Dictionary<string, byte[]>(), new Dictionary<int, string>());
            starter.ProfileJson = found.Json;
            return (starter, found.Profile);
        }
        catch (Exception ex)
        {
            await ShowErrorDialogAsync("Could not use that file", ex.Message);
            return null;
        }
    }
}
