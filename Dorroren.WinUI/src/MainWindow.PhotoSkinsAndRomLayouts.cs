/*
 * Extends an open layout in three ways and builds new layouts from game ROMs. A photo becomes a
 * new skin: a full-canvas background followed by copies of the active skin's reels, segment
 * displays and buttons. Button and lamp sprites take a lit image and an optional dark image, and
 * can only be added while a photo skin is active. A chosen ROM goes through profile resolution and
 * reel art lookup or generation, then becomes a bundle that is saved, reopened and reported in the
 * status text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Dorroren.Core;
using Dorroren.Core.Jamma;
using Dorroren.Core.Profiler;
using Dorroren.Core.Volatile;
using Dorroren.WinUI.Interop;
using Dorroren.Layout;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Windows.AppLifecycle;
using WinRT.Interop;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using DPoint = global::Windows.Foundation.Point;
using InputPointerPoint = Microsoft.UI.Input.PointerPoint;

namespace Dorroren.WinUI;

public sealed partial class MainWindow : Window
{
    private async void AddBackgroundPhotoAsync()
    {
        // Without an open layout there is no document to hold the imported asset.
        if (!_layoutOpen)
            return;
        StorageFile? file = await PickSkinImageAsync();
        if (file is null)
            return;
        string assetId;
        try
        {
            byte[] bytes = await File.ReadAllBytesAsync(file.Path);
            // The asset is imported before the manifest changes, so a read or import failure
            // leaves the skins untouched.
            assetId = _document.AddAsset(bytes, file.Name);
        }
        catch (Exception e)
        {
            await ShowImageErrorAsync($"Could not import {file.Name}: {e.Message}");
            return;
        }
        // The manifest is rebuilt from the current editor state, so the new skin is appended to
        // current edits.
        _workingManifest = BuildCurrentManifest();
        string skinId = UniquePhotoSkinId(_workingManifest);
        // Ids other than "photo" lose their first six characters, so an id such as "photo-2" is
        // named "Photo-real (2)".
        string name = skinId == "photo" ? "Photo-real" : $"Photo-real ({skinId[6..]})";
        // The background spans the whole canvas and uses cover fit.
        var background = new BackgroundElement
        {
            Id = ElementId.New(),
            Name = "Cabinet photo",
            Width = _workingManifest.CanvasWidth,
            Height = _workingManifest.CanvasHeight,
            Image = assetId,
            Fit = ImageFit.Cover,
        };
        // Only reels, segment displays and buttons are carried over from the active skin; lamps
        // and other element kinds are left out of the new skin.
        IReadOnlyList<LayoutElement> controls = DeepCopyElements(
            ActiveElements(_workingManifest, _activeSkinId)
                .Where(static element => element is ReelElement or SegmentDisplayElement or ButtonElement)
                .ToList());
        // The skin list is copied and the manifest is replaced through a with expression instead
        // of being changed in place.
        List<LayoutSkin> skins = _workingManifest.Skins.ToList();
        skins.Add(new LayoutSkin
        {
            Id = skinId,
            Name = name,
            Elements = new List<LayoutElement> { background }.Concat(controls).ToList(),
        });
        _workingManifest = _workingManifest with { Skins = skins };
        SwitchActiveSkin(skinId);
        StatusText.Text = $"Added {name} from {file.Name}.";
    }

    private async void AddButtonAsync()
    {
        // Sprite buttons are only offered on a photo skin.
        if (!_layoutOpen || !IsPhotoSkinActive())
            return;
        StorageFile? on = await PickSkinImageAsync();
        if (on is null)
            return;
        // A null asset means the import did not succeed, so nothing is added.
        string? onAsset = await ImportKeyedSpriteAsync(on);
        if (onAsset is null)
            return;
        StatusText.Text = "Choose the optional dark sprite, or cancel to leave the button transparent while off.";
        StorageFile? off = await PickSkinImageAsync();
        // Cancelling the dark picker is allowed and leaves the off image null. A dark file that
        // was picked but fails to import aborts the whole add, including the lit sprite.
        string? offAsset = off is null ? null : await ImportKeyedSpriteAsync(off);
        if (off is not null && offAsset is null)
            return;
        // New buttons get a width of 96, a height of 40, the credit button and lamp port 0 bit
        // 0. The user retargets these in the editor afterwards.
        AddNewElement(new ButtonElement
        {
            Width = 96,
            Height = 40,
            Button = CabinetButton.Credit,
            Lamp = new LampBinding(0, 0),
            OnImage = onAsset,
            OffImage = offAsset,
        });
        StatusText.Text = offAsset is null
            ? "Added button sprite at port 0 bit 0; off state is transparent."
            : "Added lit/dark button sprites at port 0 bit 0.";
    }

    private async void AddLampAsync()
    {
        if (!_layoutOpen || !IsPhotoSkinActive())
            return;
        StorageFile? on = await PickSkinImageAsync();
        if (on is null)
            return;
        string? onAsset = await ImportKeyedSpriteAsync(on);
        if (onAsset is null)
            return;
        StatusText.Text = "Choose the optional dark sprite, or cancel to leave the lamp transparent while off.";
        StorageFile? off = await PickSkinImageAsync();
        string? offAsset = off is null ? null : await ImportKeyedSpriteAsync(off);
        // The same cancel-versus-failure rule as for buttons applies to the dark lamp sprite.
        if (off is not null && offAsset is null)
            return;
        // Same defaults as a button, except no cabinet button is bound.
        AddNewElement(new LampElement
        {
            Width = 96,
            Height = 40,
            Lamp = new LampBinding(0, 0),
            OnImage = onAsset,
            OffImage = offAsset,
        });
        StatusText.Text = offAsset is null
            ? "Added lamp sprite at port 0 bit 0; off state is transparent."
            : "Added lit/dark lamp sprites at port 0 bit 0.";
    }

    // Opens a native file picker for a ROM, infers its profile, generates matching reel art
    // and an DORROREN layout, then saves it where the picker is told and opens it.
    private async Task AddNewGameAsync()
    {
        // Unsaved edits must be confirmed away before a new layout replaces them.
        if (_dirty && !await ConfirmDiscardAsync())
            return;

        // The picker starts in the ROMs folder when one is available, otherwise in the layouts
        // folder.
        string? initialDir = RomsFolder() ?? LayoutsFolder();
        string? picked = FileDialog.PickSingleFile(
            _hwnd, initialDir,
            [
                ("Game ROM (*.rom;*.bin)", "*.rom;*.bin"),
                ("All files", "*.*"),
            ],
            "Choose a game ROM");
        if (picked is null)
            return;

        byte[] romBytes;
        try { romBytes = await File.ReadAllBytesAsync(picked); }
        catch (Exception e)
        {
            await ShowErrorDialogAsync("Could not read ROM", e.Message);
            return;
        }

        // References are loaded on the thread pool. A null resolution ends the flow before
        // anything is written.
        IReadOnlyList<ProfilerReference> references = await Task.Run(
            () => ProfilerReferences.Load(LayoutsFolder(), RomsFolder()));
        (RomProfile Profile, string Json, string Source)? resolved =
            await ResolveProfileForRomAsync(System.IO.Path.GetFileName(picked), romBytes, references);
        if (resolved is null)
            return;

        RomProfile profile = resolved.Value.Profile;
        string profileJson = resolved.Value.Json;
        string profileSource = resolved.Value.Source;

        (byte[] sndBytes, string sndName) = TryReadSoundRom(picked);
        // The SHA-256 hex digest is used both to look up donor reel art and as the compatibility
        // key.
        string romSha = AssetHash.Sha256Hex(romBytes);

        (IReadOnlyDictionary<string, byte[]> donorImages, IReadOnlyDictionary<int, string> donorFrames) =
            ReelThemeDonor.FromFolder(LayoutsFolder(), profile, romSha);
        bool usedPlaceholders = false;
        // Placeholder art is generated only when no donor frames were found and the profile has
        // both symbols and reel bands. Otherwise the reels stay blank.
        if (donorFrames.Count == 0 && profile.Symbols is not null && profile.ReelBands is not null)
        {
            (donorImages, donorFrames) = PlaceholderReelArt.Generate(profile.Symbols, profile.ReelBands);
            usedPlaceholders = true;
        }

        // The first 32 of the 64 hex characters are used, which is the leading 128 bits of the
        // digest.
        string compat = romSha[..32];
        string romFileName = System.IO.Path.GetFileName(picked);

        LayoutBundle starter = CabinetLayoutBuilder.BuildStarter(
            profile, romBytes, romFileName, sndBytes, sndName, compat, profile.Name,
            donorImages, donorFrames, null, null);
        // The resolved profile JSON travels inside the bundle.
        starter.ProfileJson = profileJson;

        var saver = new FileSavePicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            SuggestedFileName = $"{profile.Name}.dorroren",
        };
        saver.FileTypeChoices.Add("DORROREN layout", new List<string> { ".dorroren" });
        // A desktop WinUI picker needs an owner window handle before it can be shown.
        WinRT.Interop.InitializeWithWindow.Initialize(saver, _hwnd);
        StorageFile? saveFile = await saver.PickSaveFileAsync();
        if (saveFile is null)
            return;

        try
        {
            LayoutBundleWriter.WriteFile(starter, saveFile.Path);
        }
        catch (Exception e)
        {
            await ShowErrorDialogAsync("Could not save layout", e.Message);
            return;
        }

        // Three cases are covered: generated placeholders, donor frames that were found, or no art
        // at all.
        string framesNote = usedPlaceholders
            ? " (placeholder reel art – replace in the editor)."
            : donorFrames.Count > 0
                ? $" from {romFileName}."
                : " (blank reels - add art in the editor).";
        StatusText.Text = $"Generated {System.IO.Path.GetFileName(saveFile.Path)}{framesNote} {profileSource}";

        // Round-trip: open what we just wrote, proving it loads through the .dorroren path.
        await ValidateAndOpenBundleAsync(saveFile.Path);
    }

    /// <summary>File > New from ROM: builds a starter layout around a picked game ROM.</summary>
    private Task NewFromRomAsync() => AddNewGameAsync();

    /// <summary>The Roms folder beside the Layouts folder, when there is one.</summary>
    private static string? RomsFolder()
    {
        string? layouts = LayoutsFolder();
        string? parent = string.IsNullOrEmpty(layouts) ? null : Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(layouts));
        string? roms = parent is null ? null : Path.Combine(parent, "Roms");
        return roms is not null && Directory.Exists(roms) ? roms : null;
    }

    /// <summary>
    /// The sound ROM lying beside a picked game ROM: a ROM-named file in the same folder that
    /// RomScanner takes for the sound board (its name holds "snd" or "sound") and that is the
    /// 8 KB a sound board holds. (null, null) when there is none or it cannot be read.
    /// </summary>
    private static (byte[]? Bytes, string? Name) TryReadSoundRom(string gameRomPath)
    {
        try
        {
            string? folder = Path.GetDirectoryName(gameRomPath);
            if (folder is null) return (null, null);
            var names = Directory.GetFiles(folder).Select(Path.GetFileName).OfType<string>()
                .Where(BundleEntries.IsRomName).ToList();
            string? sound = RomScanner.Scan(names).SoundFile;
            if (sound is null) return (null, null);
            byte[] bytes = File.ReadAllBytes(Path.Combine(folder, sound));
            return bytes.Length == 8192 ? (bytes, sound) : (null, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// The profile for a new game ROM: a reference profile for the same ROM (by SHA-256) as it is;
    /// otherwise the profiler runs once and the user is offered a draft cloned from the nearest
    /// reference of the same family, or a from-scratch draft when there is none (either way a
    /// profile.json can be picked by hand instead). Null when the user cancels or nothing results.
    /// </summary>
    private async Task<(RomProfile Profile, string Json, string Source)?> ResolveProfileForRomAsync(
        string fileName, byte[] romBytes, IReadOnlyList<ProfilerReference> references)
    {
        string sha = AssetHash.Sha256Hex(romBytes);
        if (references.FirstOrDefault(r => string.Equals(r.RomSha, sha, StringComparison.OrdinalIgnoreCase)) is { } exact)
        {
            return (exact.Profile, exact.ProfileJson, $"Curated profile: {exact.Name}.");
        }
        ProfilerResult? initial = await RunProfilerWithProgressAsync(fileName, romBytes, references, runSoak: false);
        if (initial is null) return null;
        return initial.Prove.NearestSibling is not null
            ? await ResolveGeorgeProfileAsync(fileName, romBytes, references, initial)
            : await OfferFromScratchDraftAsync(initial, fileName, romBytes, references);
    }
}
