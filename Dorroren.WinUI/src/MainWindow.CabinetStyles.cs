/*
 * Manages cabinet styles (skins) for the open layout: switching, renaming, duplicating and setting
 * the default, plus developer paths that build photo-real styles and sprite-based lamps and
 * buttons. Each edit replaces the immutable _workingManifest with a modified copy, then calls
 * SwitchActiveSkin or RebuildCabinetStyleMenu to refresh the view. Soak testing builds seeded
 * Machine instances and formats two kinds of progress and results: a single run with drift
 * tracking, and an accurate RTP run with a per-seed breakdown. Adding a sound ROM checks its size,
 * stores it in the document's ROM set under a name RomScanner recognises, writes it into an .dorroren
 * bundle on disk when possible, and offers a relaunch. Most handlers end with FocusKeySink so
 * keyboard focus returns there after menus, combo boxes and dialogs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dorroren.Core;
using Dorroren.Core.Cpu;
using Dorroren.Core.Soak;
using Dorroren.Layout;
using Dorroren.WinUI.Interop;
using Dorroren.WinUI.Rendering;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Dorroren.WinUI;

/// <summary>The main window: cabinet emulator with the layout designer attached.</summary>
public sealed partial class MainWindow : Window
{
    /// <summary>The bundle name a sound ROM is stored under when its own name will not do.</summary>
    private const string DefaultSoundRomName = "sound.bin";
    private SpoilersWindow? _spoilersWindow;
    private bool _suppressSkinSelector;
    /// <summary>An embedded browser that can be told to draw through GDI while a long dialog runs; none is attached yet.</summary>
    private IForceGdiTarget? _browser;
    private interface IForceGdiTarget { void SetForceGdi(bool on); }

    // --- cabinet style ---

    private void OnSkinSelectorChanged(object sender, SelectionChangedEventArgs e)
    {
        // While _suppressSkinSelector is set, the event is ignored entirely, including the focus
        // move.
        if (_suppressSkinSelector) return;
        // Items without a string Tag are skipped but focus still returns to the key sink.
        if (SkinSelector.SelectedItem is ComboBoxItem item && item.Tag is string skinId)
            SwitchActiveSkin(skinId);
        FocusKeySink();
    }

    private void AddCabinetStyleMenuItem(string name, string skinId)
    {
        // The Tag carries the skin id that OnMenuViewCabinetStyle reads back; only the currently
        // active skin starts checked.
        var item = new ToggleMenuFlyoutItem { Text = name, Tag = skinId, IsChecked = skinId == _activeSkinId };
        item.Click += OnMenuViewCabinetStyle;
        MenuCabinetStyle.Items.Add(item);
    }

    private void OnMenuViewCabinetStyle(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleMenuFlyoutItem item) SwitchActiveSkin((string)item.Tag);
        FocusKeySink();
    }

    private void OnMenuSetDefaultSkin(object sender, RoutedEventArgs e)
    {
        if (!_layoutOpen) return;
        // Starts from BuildCurrentManifest rather than the stored _workingManifest, then records
        // the default. The drawn style is stored as a null default, so
        // Classic is the fallback whenever DefaultSkinId is null.
        _workingManifest = BuildCurrentManifest() with
        {
            DefaultSkinId = _activeSkinId == DrawnSkinId ? null : _activeSkinId,
        };
        MarkDirty();
        // Rebuilding the menu is what makes the new default show; the status text then names the
        // style by its manifest entry.
        RebuildCabinetStyleMenu();
        StatusText.Text = _activeSkinId == DrawnSkinId
            ? "Classic is now the default cabinet style."
            : $"{_workingManifest.Skins.First(s => s.Id == _activeSkinId).Name} is now the default cabinet style.";
        FocusKeySink();
    }

    private async void OnMenuRenameSkin(object sender, RoutedEventArgs e)
    {
        // The drawn Classic style has no manifest entry, so it cannot be renamed.
        if (!_layoutOpen || _activeSkinId == DrawnSkinId) return;
        var skin = _workingManifest!.Skins.First(s => s.Id == _activeSkinId);
        var name = await TextPromptDialog.PromptAsync(Content.XamlRoot, "Rename cabinet style", skin.Name, "Rename");
        // A cancelled prompt (null) and an empty name both leave the manifest unchanged.
        if (name != null && name.Length > 0)
        {
            // Builds a new Skins list in which only the active skin's record is replaced with a
            // renamed copy; every other skin keeps its existing instance.
            _workingManifest = _workingManifest with
            {
                Skins = _workingManifest.Skins.Select(s =>
                    s.Id == _activeSkinId ? s with { Name = name } : s).ToList(),
            };
            MarkDirty();
            RebuildCabinetStyleMenu();
        }
        FocusKeySink();
    }

    private async void OnMenuDuplicateSkin(object sender, RoutedEventArgs e)
    {
        if (!_layoutOpen) return;
        _workingManifest = BuildCurrentManifest();
        // Classic has no manifest entry, so its display name is fixed here and used as the
        // prompt's suggested name, for example "Classic copy".
        var skinName = _activeSkinId == DrawnSkinId
            ? "Classic" : _workingManifest.Skins.First(s => s.Id == _activeSkinId).Name;
        var name = await TextPromptDialog.PromptAsync(Content.XamlRoot, "Duplicate cabinet style",
            $"{skinName} copy", "Duplicate");
        if (name != null && name.Length > 0)
        {
            // Copies whichever style is active, Classic included, so the duplicate starts out
            // identical but shares no element objects with its source.
            var elements = DeepCopyElements(ActiveElements(_workingManifest, _activeSkinId));
            _workingManifest = _workingManifest with
            {
                Skins = _workingManifest.Skins.Append(
                    new LayoutSkin { Id = Guid.NewGuid().ToString("N"), Name = name, Elements = elements }).ToList(),
            };
            // The new skin was appended, so [^1] is its id.
            SwitchActiveSkin(_workingManifest.Skins[^1].Id);
            MarkDirty();
        }
        FocusKeySink();
    }

    private void OnMenuDevAddPhotoSkin(object sender, RoutedEventArgs e)
    {
        // This path always uses the fixed id "photo", unlike the image import, which picks the
        // next free photo id.
        if (!_layoutOpen) return;
        // Already made? Just show it.
        if (_workingManifest!.Skins.Any(skin => skin.Id == "photo"))
        {
            SwitchActiveSkin("photo");
            StatusText.Text = "Photo-real cabinet style already exists.";
            return;
        }
        _workingManifest = BuildCurrentManifest();
        // The photo skin begins as a deep copy of the active style's elements, so editing it
        // leaves the source style untouched.
        var elements = DeepCopyElements(ActiveElements(_workingManifest, _activeSkinId));
        var skins = _workingManifest.Skins.ToList();
        skins.Add(new LayoutSkin { Id = "photo", Name = "Photo-real", Elements = elements });
        _workingManifest = _workingManifest with { Skins = skins };
        SwitchActiveSkin("photo");
        MarkDirty();
    }

    private async void OnMenuDevAddPhotoSkinFromImage(object sender, RoutedEventArgs e)
    {
        if (!_layoutOpen) return;
        var file = await PickSkinImageAsync();
        if (file == null) return;
        // ImportImageAsync returns null for a file it cannot read as an image; nothing in the
        // manifest changes in that case.
        var image = await _document!.ImportImageAsync(file.Path);
        if (image == null)
        {
            await ShowImageErrorAsync("That file isn't a PNG or JPEG image.");
            return;
        }
        _workingManifest = BuildCurrentManifest();
        // Gets a fresh photo id, so repeated imports add new styles instead of colliding.
        var skinId = UniquePhotoSkinId(_workingManifest);
        // The style takes the file's name without extension, for example "front panel.jpg" becomes
        // "front panel"; a blank name falls back to "Photo-real".
        var name = Path.GetFileNameWithoutExtension(file.Name);
        var skin = new LayoutSkin
        {
            Id = skinId,
            Name = string.IsNullOrWhiteSpace(name) ? "Photo-real" : name,
            Elements = new LayoutElement[]
            {
                new BackgroundElement
                {
                    X = 0,
                    Y = 0,
                    Width = image.Width,
                    Height = image.Height,
                    Image = image.AssetId,
                    Fit = ImageFit.Fit,
                },
            },
        };
        _workingManifest = _workingManifest with
        {
            Skins = _workingManifest.Skins.Append(skin).ToList(),
        };
        SwitchActiveSkin(skinId);
        MarkDirty();
    }

    private async void OnMenuDevAddLampFromSprites(object sender, RoutedEventArgs e)
    {
        if (!_layoutOpen) return;
        // Sprite lamps can only be added to a photo-real style; the user is told so and nothing is
        // picked.
        if (!IsPhotoSkinActive())
        {
            await ShowImageErrorAsync("Switch to a photo-real cabinet style first.");
            return;
        }
        var files = await PickerHelpers.PickImagesAsync(1, 2);
        if (files == null) return;
        // files[0] is always the OFF sprite and files[1] the ON sprite, and they are imported in
        // that order. The first import that fails stops the handler before the lamp is added.
        var offImage = await _document!.ImportImageAsync(files[0].Path);
        if (offImage == null)
        {
            await ShowImageErrorAsync("The OFF sprite isn't a PNG or JPEG image.");
            return;
        }
        var onImage = await _document.ImportImageAsync(files[1].Path);
        if (onImage == null)
        {
            await ShowImageErrorAsync("The ON sprite isn't a PNG or JPEG image.");
            return;
        }
        await AddLampFromSpritesAsync(offImage, onImage);
    }

    private async void OnMenuDevAddButtonFromSprites(object sender, RoutedEventArgs e)
    {
        if (!_layoutOpen) return;
        if (!IsPhotoSkinActive())
        {
            await ShowImageErrorAsync("Switch to a photo-real cabinet style first.");
            return;
        }
        var files = await PickerHelpers.PickImagesAsync(1, 2);
        if (files == null) return;
        // Here files[0] is the pressed sprite and files[1] the released one. They are passed as
        // the first and second arguments to AddButtonFromSpritesAsync.
        var offImage = await _document!.ImportImageAsync(files[0].Path);
        if (offImage == null)
        {
            await ShowImageErrorAsync("The pressed sprite isn't a PNG or JPEG image.");
            return;
        }
        var onImage = await _document.ImportImageAsync(files[1].Path);
        if (onImage == null)
        {
            await ShowImageErrorAsync("The released sprite isn't a PNG or JPEG image.");
            return;
        }
        await AddButtonFromSpritesAsync(offImage, onImage);
    }

    /// <summary>
    /// A style counts as photo-real only when it is not Classic, exists in the manifest, and its id
    /// starts with "photo" in any letter case, which covers both "photo" and "photo-N".
    /// </summary>
    private bool IsPhotoSkinActive() =>
        _activeSkinId != DrawnSkinId
        && _workingManifest!.Skins.Any(skin => skin.Id == _activeSkinId
            && skin.Id.StartsWith("photo", StringComparison.OrdinalIgnoreCase));

    private static string UniquePhotoSkinId(LayoutManifest manifest)
    {
        // Ids run "photo", then "photo-2", "photo-3" and so on. For example, with "photo" and
        // "photo-2" taken, the loop stops at 3 and returns "photo-3"; any gaps later in the
        // sequence are not revisited.
        if (!manifest.Skins.Any(skin => skin.Id == "photo")) return "photo";
        var suffix = 2;
        while (manifest.Skins.Any(skin => skin.Id == $"photo-{suffix}")) suffix++;
        return $"photo-{suffix}";
    }

    /// <summary>Imports a sprite and removes the solid background colour its generator used
    /// for chroma keying. See <see cref="ChromaKey"/> for how the key is applied.</summary>
    private async Task<string?> ImportKeyedSpriteAsync(Windows.Storage.StorageFile file)
    {
        try
        {
            // The whole file is read, keyed and stored as a new asset whose name is the file's
            // stem plus "-keyed.png", for example "lamp.png" gives "lamp-keyed.png".
            var bytes = await File.ReadAllBytesAsync(file.Path);
            // The key colour and the tolerance of 40 are passed to ChromaKey as given.
            var keyed = ChromaKey.MakeTransparentPng(bytes, (uint)((255 << 8) | 0), 40);
            var name = Path.GetFileNameWithoutExtension(file.Name) + "-keyed.png";
            return _document!.AddAsset(keyed, name);
        }
        catch (Exception ex)
        {
            // Any read, keying or asset failure ends in a dialog and a null result instead of an
            // exception reaching the caller.
            await ShowImageErrorAsync($"Could not import {file.Name}: {ex.Message}");
            return null;
        }
    }

    private async Task<Windows.Storage.StorageFile?> PickSkinImageAsync()
    {
        // The handle is copied into a local so the lambda does not read the field from the
        // thread-pool thread.
        var hwnd = _hwnd;
        // The native file dialog runs on a thread-pool thread, so the awaiting UI handler is not
        // blocked while it is open.
        var path = await Task.Run(() => FileDialog.PickSingleFile(
            hwnd,
            null,
            new (string Label, string Pattern)[] { ("PNG or JPEG image", "*.png;*.jpg;*.jpeg"), ("All files", "*.*") },
            "Import photo-real cabinet style"));
        // A null path means the dialog was cancelled.
        if (path == null) return null;
        // Hand the path to StorageFile with its separators as the dialog returned them.
        return await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
    }

    /// <summary>
    /// Round-trips the elements through LayoutJson so that every element in the result is a newly
    /// built object, and later edits never reach the source skin.
    /// </summary>
    private static IReadOnlyList<LayoutElement> DeepCopyElements(IReadOnlyList<LayoutElement> elements)
        => LayoutJson.Deserialize(
            LayoutJson.Serialize(new LayoutManifest { Elements = elements })).Elements;

    private async void OnMenuDevSoak(object sender, RoutedEventArgs e)
    {
        await ShowSoakDialogAsync();
    }

    /// <summary>Runs the RTP / drift soak test.</summary>
    private async Task ShowSoakDialogAsync()
    {
        // GDI rendering is forced for the browser only while the soak dialog is running; the
        // finally block turns it off again even when the dialog throws.
        _browser?.SetForceGdi(true);
        try
        {
            await ShowSoakDialogCoreAsync();
        }
        finally
        {
            _browser?.SetForceGdi(false);
        }
    }

    private static Machine BuildSoakMachine(
        byte[] rom,
        RomProfile profile,
        uint? seed,
        byte dipByte)
    {
        // The current static randomness sources are saved first, so the finally block can restore
        // them even if the Machine constructor throws.
        var savedResetSource = Z80.ResetRSource;
        var savedSeedSource = SecEntropy.SeedSource;
        try
        {
            // With no seed, the Machine is built with whatever sources were already installed.
            // With a seed, both sources return fixed values: for example seed 0x1234 gives 0x34 to
            // Z80.ResetRSource and the full 0x1234 to SecEntropy.SeedSource.
            if (seed is { } seedValue)
            {
                Z80.ResetRSource = () => (byte)seedValue;
                SecEntropy.SeedSource = () => seedValue;
            }
            var cabinet = new Machine(rom, profile, null, null);
            // The DIP switches are loaded from a single byte after construction, so every seeded
            // machine starts with the same settings.
            cabinet.DipSwitches.LoadByte(dipByte);
            return cabinet;
        }
        finally
        {
            Z80.ResetRSource = savedResetSource;
            SecEntropy.SeedSource = savedSeedSource;
        }
    }

    private string DipSettingsLine()
    {
        // With no running host there is nothing to describe, so the line is empty.
        if (_host == null) return string.Empty;
        var plan = _host.DipPlan;
        var dips = _host.SnapshotDipSwitches();
        var cost = plan.Cost(dips);
        var rtp = $"RTP {plan.Percent(dips)}%";
        var ladder = plan.PrizeLadder(dips);
        // With an empty prize ladder the prize is left out, giving "Stake <cost>, RTP <n>%".
        if (ladder.Count == 0) return $"Stake {cost}, {rtp}";
        // Only the first ladder entry is shown. For example, if it is 5 and the jackpot is paid in
        // tokens, the prize reads "£5 tokens".
        var prize = $"£{ladder[0]}";
        if (plan.JackpotInTokens(dips)) prize += " tokens";
        return $"Stake {cost}, Prize {prize}, {rtp}";
    }

    // --- soak progress / results ---

    private static void UpdateSoakProgress(ProgressBar progress, TextBlock status, SoakProgress p)
    {
        // Percentage done, capped at 100 and 0 when the target is 0: for example 1,500 of 1,000
        // spins shows 100, and 250 of 1,000 shows 25.
        progress.Value = p.TargetSpins > 0 ? Math.Min(100, p.Spins * 100.0 / p.TargetSpins) : 0;
        // Money fields ending in TenP are counted in 10p units and StakePence in pence, so each
        // uses its own formatter.
        status.Text =
            $"{p.Spins}/{p.TargetSpins}   price {p.PriceLabel}   staked {PoundsPence(p.StakePence)}\n" +
            $"wagered {Pounds(p.WageredTenP)} (coins in)   won {Pounds(p.WinningsTenP)}\n" +
            $"RTP {p.RtpPercent:0.0}% (target {p.TargetPercent}%)   ETA {Eta(p.EtaSeconds)}\n" +
            $"drift {Pounds(p.DriftTenP)}   (min {Pounds(p.DriftMinTenP)}, max {Pounds(p.DriftMaxTenP)})";
    }

    private static void UpdateAccurateRtpProgress(ProgressBar progress, TextBlock status, Dorroren.Core.Soak.AccurateRtpProgress p)
    {
        // The bar follows the total across all seeds; the text is the core's own Detail string.
        progress.Value = p.AggregateTargetSpins > 0 ? Math.Min(100, p.AggregateSpins * 100.0 / p.AggregateTargetSpins) : 0;
        status.Text = "Accurate RTP: " + p.Detail;
    }

    private static void ShowSoakResult(TextBlock status, TextBlock result, SoakResult r, string? reportPath, bool cancelled)
    {
        // The status block keeps the final counters even when the run was stopped early.
        status.Text =
            $"{r.Spins}/{r.TargetSpins} spins   price {r.PriceLabel}   staked {PoundsPence(r.StakePence)}\n" +
            $"wagered {Pounds(r.WageredTenP)} (coins in)   won {Pounds(r.WinningsTenP)}\n" +
            $"RTP {r.RtpPercent:0.0}% (target {r.TargetPercent}%)\n" +
            $"drift {Pounds(r.DriftTenP)}   (min {Pounds(r.DriftMinTenP)}, max {Pounds(r.DriftMaxTenP)})";

        var sb = new StringBuilder();
        // A stopped run is always shown in goldenrod whatever its outcome, and the outcome label
        // is replaced by "STOPPED by user.".
        if (cancelled)
        {
            sb.AppendLine("STOPPED by user.");
            result.Foreground = new SolidColorBrush(Colors.Goldenrod);
        }
        else
        {
            // Any outcome other than the three named ones prints SKIP. SKIP and FAIL both fall
            // through to orange-red.
            sb.AppendLine(r.Outcome switch { SoakOutcome.Pass => "PASS", SoakOutcome.Fail => "FAIL", SoakOutcome.RtpMissOtherwiseHealthy => "ADVISORY", _ => "SKIP" });
            result.Foreground = new SolidColorBrush(r.Outcome switch
            {
                SoakOutcome.Pass => Colors.LimeGreen,
                SoakOutcome.RtpMissOtherwiseHealthy => Colors.Goldenrod,
                _ => Colors.OrangeRed,
            });
        }
        // Failures and warnings are listed even for a stopped run. TrimEnd drops the last
        // AppendLine's newline.
        foreach (var failure in r.Failures) sb.AppendLine($"  FAIL: {failure}");
        foreach (var warning in r.Warnings) sb.AppendLine($"  note: {warning}");
        if (!string.IsNullOrEmpty(reportPath)) sb.AppendLine($"Report: {reportPath}");
        result.Text = sb.ToString().TrimEnd();
        result.Visibility = Visibility.Visible;
    }

    private static void ShowAccurateRtpResult(TextBlock status, TextBlock result, Dorroren.Core.Soak.AccurateRtpResult r, string? reportPath, bool cancelled)
    {
        // A mean or spread with no value shows "n/a". Invariant culture keeps the decimal point
        // fixed whatever the system locale, for example 95.5 becomes "95.50%".
        var mean = r.MeanRtpPercent is { } m ? m.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "%" : "n/a";
        var spread = r.SpreadRtpPercent is { } w ? w.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " points" : "n/a";
        status.Text =
            $"{r.SeedCount} seeds x {r.TargetSpins} spins   usable {r.UsableCount}/{r.SeedCount}\n" +
            $"mean RTP {mean} (target {r.TargetPercent}%)   spread {spread}\n" +
            $"worst drift min {Pounds(r.WorstDriftMinTenP)}, max {Pounds(r.WorstDriftMaxTenP)}";

        var sb = new StringBuilder();
        if (cancelled)
        {
            sb.AppendLine("STOPPED by user.");
            result.Foreground = new SolidColorBrush(Colors.Goldenrod);
        }
        else
        {
            // Verdict colours: OnTarget green, Inconclusive goldenrod, RtpMiss or any other
            // verdict orange-red.
            sb.AppendLine(FormatAccurateVerdict(r.Verdict));
            result.Foreground = new SolidColorBrush(r.Verdict switch
            {
                Dorroren.Core.Soak.AccurateRtpVerdict.OnTarget => Colors.LimeGreen,
                Dorroren.Core.Soak.AccurateRtpVerdict.Inconclusive => Colors.Goldenrod,
                _ => Colors.OrangeRed,
            });
        }
        // The stall line appears only when at least one seed stopped short, and it uses the run's
        // total target with a thousands separator, for example 100,000.
        if (r.StallCount > 0) sb.AppendLine(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{r.StallCount}/{r.SeedCount} seeds stalled before {r.TargetSpins:N0} spins - partial result; this setting has a stability issue"));
        sb.AppendLine(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Mean RTP {mean} vs target {r.TargetPercent}% (+/- {r.RtpTolerancePercent:0.0} points)"));
        sb.AppendLine($"Spread {spread}");
        sb.AppendLine(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Worst drift min {Pounds(r.WorstDriftMinTenP)}, max {Pounds(r.WorstDriftMaxTenP)}"));
        sb.AppendLine("Per seed:");
        // Seeds are numbered from 1. A seed is marked stalled when its spins fall short of the
        // run's TargetSpins, while the count shown beside it uses that seed's own TargetSpins.
        for (var i = 0; i < r.Seeds.Count; i++)
        {
            var seed = r.Seeds[i];
            var tag = AccurateSeedUsable(seed) ? "usable" : "excluded";
            var stall = seed.Spins < r.TargetSpins ? ", stalled" : string.Empty;
            sb.AppendLine(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"  {i + 1}: RTP {seed.RtpPercent:0.00}% ({seed.Spins:N0}/{seed.TargetSpins:N0} spins, {tag}{stall})"));
        }
        if (!string.IsNullOrEmpty(reportPath)) sb.AppendLine($"Report: {reportPath}");
        result.Text = sb.ToString().TrimEnd();
        result.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Whether a seed's own reading can be trusted: enough spins, winnings not stuck,
    /// and a positive RTP.
    /// </summary>
    private static bool AccurateSeedUsable(Dorroren.Core.Soak.SoakResult seed) =>
        seed.Spins >= 5000 && !seed.WinningsStuck && seed.RtpPercent > 0;

    /// <summary>
    /// Any verdict other than OnTarget or RtpMiss is reported as INCONCLUSIVE.
    /// </summary>
    private static string FormatAccurateVerdict(Dorroren.Core.Soak.AccurateRtpVerdict verdict) => verdict switch
    {
        Dorroren.Core.Soak.AccurateRtpVerdict.OnTarget => "ON TARGET",
        Dorroren.Core.Soak.AccurateRtpVerdict.RtpMiss => "RTP MISS",
        _ => "INCONCLUSIVE",
    };

    /// <summary>
    /// Amounts are in 10p units: 37 gives "£3.70" and -15 gives "£-1.50".
    /// </summary>
    private static string Pounds(long tenP) => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"£{tenP / 10.0:0.00}");

    /// <summary>
    /// Amounts are in pence: 250 gives "£2.50".
    /// </summary>
    private static string PoundsPence(long pence) => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"£{pence / 100.0:0.00}");

    /// <summary>
    /// Zero or negative seconds show "--:--"; otherwise the value is rounded to whole seconds and
    /// shown as minutes and seconds, for example 125.4 gives "2:05". Minutes are not wrapped into
    /// hours.
    /// </summary>
    private static string Eta(double seconds)
    {
        if (seconds <= 0) return "--:--";
        var s = (int)Math.Round(seconds);
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{s / 60}:{s % 60:00}");
    }

    private async void OnMenuCabinetAddSoundRom(object sender, RoutedEventArgs e)
    {
        if (!_layoutOpen) { await ShowMessageDialogAsync("No layout open", "Open or create a layout first, then add a sound ROM to it."); return; }

        // This picker runs on the calling UI thread and returns null on cancel.
        var path = FileDialog.PickSingleFile(_hwnd, null, new[]
        {
            ("Sound ROM (*.bin;*.rom)", "*.bin;*.rom"),
            ("All files", "*.*"),
        }, "Add sound ROM");
        if (path == null) return;

        byte[] bytes;
        try { bytes = File.ReadAllBytes(path); }
        catch (Exception ex) { await ShowMessageDialogAsync("Could not read file", ex.Message); return; }

        // The cabinet sound board ROM is exactly 8 KB; anything else is rejected.
        if (bytes.Length != 8192)
        {
            // The rejected file's actual size is quoted so the user can see how far off it is.
            await ShowMessageDialogAsync("Not a valid sound ROM",
                $"The cabinet sound board ROM must be exactly {8192} bytes " +
                $"({8} KB). The file you chose is {bytes.Length} bytes.");
            return;
        }

        // One sound board per bundle - replacing is allowed, but say so.
        var existingSound = RomScanner.Scan(_document!.Roms.Keys.ToList()).SoundFile;
        // Declining to replace leaves the document untouched.
        if (existingSound != null && !await ConfirmReplaceSoundRomAsync(existingSound)) return;

        // Store under a name RomScanner recognises as a sound ROM. One that would scan
        // as the GAME ROM is renamed rather than rejected.
        var storedName = StoredSoundRomName(Path.GetFileName(path));
        // The game ROM is found by scanning the names before this one is added, so a picked name
        // that matches it falls back to DefaultSoundRomName instead of overwriting the game ROM.
        var gameFile = RomScanner.Scan(_document.Roms.Keys.ToList()).GameFile;
        if (gameFile != null && string.Equals(gameFile, storedName, StringComparison.OrdinalIgnoreCase))
            storedName = DefaultSoundRomName;
        // A replaced ROM's old bytes under its old name must not survive to be saved too.
        if (existingSound != null && !string.Equals(existingSound, storedName, StringComparison.OrdinalIgnoreCase))
            _document.Roms.Remove(existingSound);

        // Storing under the same name as the old sound ROM simply overwrites its bytes through the
        // indexer.
        _document.Roms[storedName] = bytes;
        // The profile JSON is pointed at the stored name; if SetSoundRom returns null, the old
        // profile text is kept unchanged.
        _document.ProfileJson = BundleSoundRomWriter.SetSoundRom(_document.ProfileJson, storedName) ?? _document.ProfileJson;

        // Persist straight into the bundle - the sound ROM is only picked up when the cabinet starts.
        var isBundleFile = _currentFilePath != null && File.Exists(_currentFilePath)
            && _currentFilePath.EndsWith(".dorroren", StringComparison.OrdinalIgnoreCase);
        // Writing into the file is attempted only for an existing .dorroren path. A false result from
        // Write means the ROM lives only in memory for this session.
        var savedInFile = isBundleFile && BundleSoundRomWriter.Write(_currentFilePath!, storedName, bytes);

        // For a new or non-bundle layout the ROM exists only in memory until the user saves.
        if (!isBundleFile)
        {
            StatusText.Text = "Sound ROM added (session only).";
            await ShowMessageDialogAsync("Sound ROM added",
                "Save the layout (Ctrl+S) to keep the sound ROM. It plays the next time the cabinet starts on this layout.");
            return;
        }

        StatusText.Text = savedInFile ? "Sound ROM saved." : "Sound ROM added (session only - bundle is read-only).";
        if (savedInFile && await ConfirmReloadForSoundAsync())
        {
            // Unsaved edits are saved first so the relaunch reopens the layout with both those
            // edits and the new ROM.
            if (_dirty) await SaveAsync();
            RelaunchWith(_currentFilePath!);
        }
    }

    /// <summary>The bundle entry name a picked sound ROM is stored under - RomScanner
    /// recognises files by NAME, so an unusable one is renamed rather than rejected.</summary>
    private static string StoredSoundRomName(string pickedName)
    {
        // A picked name is kept only when BundleEntries accepts it as a ROM name and its lowercase
        // form contains "snd" or "sound". For example "sound.bin" is kept if accepted, while
        // "audio.bin" becomes DefaultSoundRomName.
        var lower = pickedName.ToLowerInvariant();
        return Dorroren.Layout.BundleEntries.IsRomName(pickedName)
               && (lower.Contains("snd") || lower.Contains("sound"))
            ? pickedName
            : DefaultSoundRomName;
    }

    private async Task<bool> ConfirmReplaceSoundRomAsync(string existingSound)
    {
        // Cancel is the default button, so pressing Enter does not replace the ROM.
        var dialog = new ContentDialog
        {
            Title = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Replace {existingSound}?"),
            Content = "This bundle already has a sound ROM. A layout has exactly one sound board, so the existing one will be replaced.",
            PrimaryButtonText = "Replace",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot,
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    private async Task<bool> ConfirmReloadForSoundAsync()
    {
        // Here "Reload now" is the default button, so pressing Enter restarts the cabinet.
        var dialog = new ContentDialog
        {
            Title = "Reload to play",
            Content = "A layout only picks up its sound ROM when it starts, so the cabinet needs restarting for sound to work. The layout is saved and will reopen where you left it.",
            PrimaryButtonText = "Reload now",
            CloseButtonText = "Later",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot,
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    private async Task ShowMessageDialogAsync(string title, string message)
    {
        // The message sits in a wrapping TextBlock so long error text, such as exception messages,
        // stays inside the dialog.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot,
        };
        await dialog.ShowAsync();
    }

    /// <summary>Opens the spoilers window, or brings the open one to the front.</summary>
    private void OnMenuDevSpoilers(object sender, RoutedEventArgs e) =>
        DorrorenWindowChrome.OpenOrFocus(
            () => _spoilersWindow,
            w => _spoilersWindow = w,
            () => new SpoilersWindow(_host),
            null);

    /// <summary>
    /// Takes the key colour out of an imported sprite (as ImportKeyedSpriteAsync does) and returns
    /// the keyed asset's name. The unkeyed import is left for <see cref="DropUnkeyedSprites"/>.
    /// </summary>
    private string KeySprite(string assetId)
    {
        byte[] keyed = ChromaKey.MakeTransparentPng(_document.Assets[assetId], (uint)((255 << 8) | 0), 40);
        return _document.AddAsset(keyed, Path.GetFileNameWithoutExtension(assetId) + "-keyed.png");
    }

    /// <summary>
    /// Drops the unkeyed imports once the sprite element is added, unless something else (an
    /// asset the layout already had, or the same file picked twice) still uses them.
    /// </summary>
    private void DropUnkeyedSprites(string first, string second)
    {
        PruneAssetIfUnreferenced(first);
        PruneAssetIfUnreferenced(second);
    }

    /// <summary>
    /// Adds a photo-style lamp drawn by two sprites, sized to the lit sprite and centred on the
    /// canvas, bound to port 0 bit 0 until the user retargets it.
    /// </summary>
    private Task AddLampFromSpritesAsync(Rendering.ImportedImage? offImage, Rendering.ImportedImage? onImage)
    {
        if (offImage is not { } off || onImage is not { } on) return Task.CompletedTask;
        AddNewElement(new LampElement
        {
            Name = "Sprite lamp",
            Width = on.Width,
            Height = on.Height,
            Lamp = new LampBinding(0, 0),
            OnImage = KeySprite(on.AssetId),
            OffImage = KeySprite(off.AssetId),
        });
        DropUnkeyedSprites(on.AssetId, off.AssetId);
        StatusText.Text = "Added lit/dark lamp sprites at port 0 bit 0.";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Adds a photo-style panel button from its pressed (lit) and released sprites, sized to the
    /// pressed sprite and centred, as the credit button on lamp port 0 bit 0.
    /// </summary>
    private Task AddButtonFromSpritesAsync(Rendering.ImportedImage? pressedImage, Rendering.ImportedImage? releasedImage)
    {
        if (pressedImage is not { } pressed || releasedImage is not { } released) return Task.CompletedTask;
        AddNewElement(new ButtonElement
        {
            Name = "Sprite button",
            Width = pressed.Width,
            Height = pressed.Height,
            Button = CabinetButton.Credit,
            Lamp = new LampBinding(0, 0),
            OnImage = KeySprite(pressed.AssetId),
            OffImage = KeySprite(released.AssetId),
        });
        DropUnkeyedSprites(pressed.AssetId, released.AssetId);
        StatusText.Text = "Added pressed/released button sprites at port 0 bit 0.";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Developer > Soak: plays the open machine's ROM at its current DIP setting on separate
    /// machines (the live cabinet is not touched) through the engine's soak run, either once
    /// (optionally seeded) or over several seeds for an accurate RTP; shows live progress, can be
    /// stopped, and shows the verdict.
    /// </summary>
    private async Task ShowSoakDialogCoreAsync()
    {
        if (!_layoutOpen || _host.RomImage.IsEmpty)
        {
            await ShowMessageDialogAsync("Soak test", "Open a layout with a game ROM first.");
            return;
        }
        byte[] rom = _host.RomImage.ToArray();
        RomProfile profile = _host.Profile;
        string sha = _host.RomSha;
        string romName = _host.RomName;
        byte dip = _host.SnapshotDipSwitches().PackedValue ?? 0;

        var spinsBox = new NumberBox { Header = "Spins", Value = 10_000, Minimum = 100, SmallChange = 1000, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
        var seedBox = new NumberBox { Header = "Seed (blank = unseeded)", SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline, Value = double.NaN };
        var accurate = new CheckBox { Content = "Accurate RTP (several seeded runs)" };
        var seedsBox = new NumberBox { Header = "Seeds", Value = 5, Minimum = 2, Maximum = 32, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline, IsEnabled = false };
        accurate.Checked += (_, _) => { seedsBox.IsEnabled = true; seedBox.IsEnabled = false; };
        accurate.Unchecked += (_, _) => { seedsBox.IsEnabled = false; seedBox.IsEnabled = true; };
        var progress = new ProgressBar { Maximum = 100 };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Consolas") };
        var result = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, IsTextSelectionEnabled = true };
        var panel = new StackPanel { Spacing = 8, MinWidth = 480 };
        panel.Children.Add(new TextBlock { Text = $"{romName}: {DipSettingsLine()}", TextWrapping = TextWrapping.Wrap });
        foreach (UIElement child in new UIElement[] { spinsBox, seedBox, accurate, seedsBox, progress, status, result }) panel.Children.Add(child);

        var dialog = new ContentDialog
        {
            Title = "Soak test",
            Content = new ScrollViewer { Content = panel, MaxHeight = 560 },
            PrimaryButtonText = "Run",
            CloseButtonText = "Close",
            XamlRoot = RootGrid.XamlRoot,
        };
        System.Threading.CancellationTokenSource? cts = null;
        var dq = DispatcherQueue;
        dialog.Closing += (sender, args) =>
        {
            // Run does not close the dialog; it starts a run, or stops the running one.
            if (args.Result != ContentDialogResult.Primary) { cts?.Cancel(); return; }
            args.Cancel = true;
            if (cts is not null) { cts.Cancel(); return; }
            _ = RunAsync();
        };
        await dialog.ShowAsync();

        async Task RunAsync()
        {
            cts = new System.Threading.CancellationTokenSource();
            var token = cts.Token;
            int spins = double.IsNaN(spinsBox.Value) ? 10_000 : (int)spinsBox.Value;
            double tolerance = 2.0;
            bool multi = accurate.IsChecked == true;
            int seedCount = multi ? (int)(double.IsNaN(seedsBox.Value) ? 5 : seedsBox.Value) : 1;
            uint? fixedSeed = double.IsNaN(seedBox.Value) ? null : (uint)Math.Max(0, seedBox.Value);
            dialog.PrimaryButtonText = "Stop";
            result.Visibility = Visibility.Collapsed;
            progress.Value = 0;
            var seeds = new List<SoakResult>();
            try
            {
                for (int i = 0; i < seedCount; i++)
                {
                    uint? seed = multi ? (uint)(i + 1) * 2654435761u : fixedSeed;
                    var config = new DipVerifyConfig
                    {
                        OnlyDipByte = dip,
                        RunStakePhase = false,
                        Soak = new SoakConfig { TargetSpins = spins, RtpTolerancePercent = tolerance, Seed = seed },
                    };
                    int index = i;
                    var run = await Task.Run(() => DipVerifyRunner.VerifyRom(rom, profile, sha, romName, config, 1,
                        p => dq.TryEnqueue(() =>
                        {
                            if (multi) UpdateAccurateRtpProgress(progress, status, new Dorroren.Core.Soak.AccurateRtpProgress
                            {
                                AggregateSpins = (double)index * spins, AggregateTargetSpins = (double)seedCount * spins,
                                Detail = $"seed {index + 1}/{seedCount}: {p.Phase} {p.Detail}",
                            });
                            else status.Text = $"{p.Phase} {p.Detail}";
                        }), token), token);
                    seeds.Add(run.Percents.FirstOrDefault()?.Sweep.Soak
                        ?? SoakResult.From(new SoakProgress { TargetSpins = spins }, tolerance));
                    if (!multi) UpdateSoakProgress(progress, status, seeds[^1]);
                }
                if (multi) ShowAccurateRtpResult(status, result, SummariseAccurateRtp(seeds, spins, tolerance), null, false);
                else ShowSoakResult(status, result, seeds[0], null, false);
            }
            catch (OperationCanceledException)
            {
                if (multi && seeds.Count > 0) ShowAccurateRtpResult(status, result, SummariseAccurateRtp(seeds, spins, tolerance), null, true);
                else if (seeds.Count > 0) ShowSoakResult(status, result, seeds[0], null, true);
                else status.Text = "Stopped.";
            }
            catch (Exception ex)
            {
                status.Text = "Soak failed: " + ex.Message;
            }
            finally
            {
                cts = null;
                dialog.PrimaryButtonText = "Run";
            }
        }
    }

    /// <summary>
    /// The accurate-RTP summary of several seeded soaks: the mean and spread over the usable
    /// seeds, the stalled seeds, the worst drift, and the verdict (ON TARGET within the
    /// tolerance, RTP MISS outside it, INCONCLUSIVE with fewer than two usable seeds).
    /// </summary>
    internal static Dorroren.Core.Soak.AccurateRtpResult SummariseAccurateRtp(IReadOnlyList<SoakResult> seeds, int targetSpins, double tolerance)
    {
        var usable = seeds.Where(AccurateSeedUsable).ToList();
        double? mean = usable.Count > 0 ? usable.Average(s => s.RtpPercent) : null;
        double? spread = usable.Count > 1 ? usable.Max(s => s.RtpPercent) - usable.Min(s => s.RtpPercent) : null;
        int target = seeds.Count > 0 ? seeds[0].TargetPercent : 0;
        var verdict = usable.Count < 2 || mean is null ? Dorroren.Core.Soak.AccurateRtpVerdict.Inconclusive
            : Math.Abs(mean.Value - target) <= tolerance ? Dorroren.Core.Soak.AccurateRtpVerdict.OnTarget
            : Dorroren.Core.Soak.AccurateRtpVerdict.RtpMiss;
        return new Dorroren.Core.Soak.AccurateRtpResult
        {
            SeedCount = seeds.Count,
            UsableCount = usable.Count,
            StallCount = seeds.Count(s => s.Spins < targetSpins),
            TargetSpins = targetSpins,
            MeanRtpPercent = mean,
            SpreadRtpPercent = spread,
            TargetPercent = target,
            RtpTolerancePercent = tolerance,
            WorstDriftMinTenP = seeds.Count > 0 ? seeds.Min(s => s.DriftMinTenP) : 0,
            WorstDriftMaxTenP = seeds.Count > 0 ? seeds.Max(s => s.DriftMaxTenP) : 0,
            Seeds = seeds,
            Verdict = verdict,
        };
    }
}
