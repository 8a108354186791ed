/*
 * Crops regions of cabinet photos into new PNG assets and points layout elements at them. A drag
 * in extract mode ends in ExtractOnMarqueeReleaseAsync. That method runs either a per-element
 * completion stored by BeginMarqueeExtract or the default lamp crop on the primary element. Every
 * crop path leads to RunExtractAsync, which crops each job's source under one shared rectangle,
 * stops if any crop is empty, and then rewrites each affected element through the jobs' apply
 * functions and ApplyEdit. The mode state lives in _extractModeActive and _pendingExtract,
 * together with the marquee fields that the editor's drag handling also uses.
 */
using Dorroren.Layout;
using Dorroren.WinUI.Rendering;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Pickers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using WinRT.Interop;

namespace Dorroren.WinUI;

public sealed partial class MainWindow
{
    private bool _extractModeActive;
    private PendingExtract? _pendingExtract;

    // --- Cabinet-photo extraction tool ---------------------------------------------------

    /// <summary>
    /// Pick "Extract lamp" mode; the next drag on the editor's cabinet photo is cropped (via
    /// <see cref="BitmapCrop"/>) into a new asset.
    /// </summary>
    private void ToggleExtractMode()
    {
        if (_extractModeActive)
        {
            CancelExtractMode();
            return;
        }
        ClearSelection();
        _extractModeActive = true;
        UpdateExtractToolVisual();
        StatusText.Text = "Extract lamp: drag a box over the lamp on the cabinet photo.";
    }

    /// <summary>Leaves extract mode and cancels a drag already in progress.</summary>
    private void CancelExtractMode()
    {
        // Returns early when neither the mode nor a marquee drag is active, which leaves the
        // status line untouched.
        if (!_extractModeActive && !_marqueeActive)
        {
            return;
        }
        _extractModeActive = false;
        _pendingExtract = null;
        if (_marqueeActive)
        {
            _marqueeActive = false;
            if (_marquee is not null)
            {
                EditOverlay.Children.Remove(_marquee);
                _marquee = null;
            }
            // Releasing pointer capture ends the abandoned drag, so the overlay no longer holds
            // the pointer for the removed marquee.
            EditOverlay.ReleasePointerCaptures();
        }
        UpdateExtractToolVisual();
        // The status is replaced only while it still shows an extract prompt, so any other message
        // already there is kept.
        if (StatusText.Text.StartsWith("Extract", StringComparison.Ordinal))
        {
            StatusText.Text = "Extract cancelled.";
        }
    }

    private void UpdateExtractToolVisual()
    {
        if (_extractToolVisual is not null)
        {
            _extractToolVisual.Background = _extractModeActive ? _adornerSelected : new SolidColorBrush(Colors.Transparent);
        }
    }

    /// <summary>
    /// Crops the drawn box out of the cabinet photo, saves the result as an asset and points
    /// the selected element's image at it.
    /// </summary>
    private async Task ExtractLampFromAsync(Rect canvasRect)
    {
        // Only the unlit photo is used here; the lit twin returned by TryGetBackgroundPair is
        // discarded.
        if (Primary is null || !TryGetBackgroundPair(out ExtractSource? off, out _) || off is null)
        {
            StatusText.Text = "Extract needs the cabinet photo in the editor.";
            return;
        }
        // Only static image and background elements get a new image; any other element passes
        // through unchanged. The final true still resizes every affected element to the dragged
        // box.
        await RunSlotExtractAsync(
            Primary,
            off,
            canvasRect,
            (source, newImageId) => source switch
            {
                StaticImageElement image => image with { Image = newImageId },
                BackgroundElement background => background with { Image = newImageId },
                _ => source,
            },
            true);
    }

    /// <summary>
    /// Every photo asset available in the current document: each background (plus its lit
    /// twin), static image and glass overlay element that points at an image asset.
    /// </summary>
    private List<ExtractSource> EnumerateExtractSources()
    {
        var sources = new List<ExtractSource>();
        foreach (EditorElement vm in _editorElements)
        {
            // Backgrounds, static images and glass overlays are the only element kinds that count
            // as photo sources, and only when their asset bytes exist in the document.
            string? image = vm.Source is BackgroundElement b ? b.Image
                : vm.Source is StaticImageElement s ? s.Image
                : vm.Source is GlassOverlayElement g ? g.Image
                : null;
            if (image is not null && _document.Assets.TryGetValue(image, out byte[]? bytes) && bytes is not null)
            {
                // Glass overlays carry no fit, so they are mapped with ImageFit.None.
                ImageFit fit = vm.Source is BackgroundElement bs ? bs.Fit
                    : vm.Source is StaticImageElement ss ? ss.Fit
                    : ImageFit.None;
                string label = !string.IsNullOrWhiteSpace(vm.Name) ? vm.Name : vm.TypeName;
                sources.Add(new ExtractSource(label, bytes, vm.X, vm.Y, vm.Width, vm.Height, fit,
                    vm.Source is BackgroundElement));
            }
            // The lit twin is added as a separate source with the background's own rectangle and
            // fit, so a box maps through the same placement for both photos.
            if (vm.Source is BackgroundElement bg && bg.LitImage is not null
                && _document.Assets.TryGetValue(bg.LitImage, out byte[]? lit) && lit is not null)
            {
                sources.Add(new ExtractSource("Lit twin", lit, vm.X, vm.Y, vm.Width, vm.Height, bg.Fit, true));
            }
        }
        return sources;
    }

    /// <summary>The cabinet photo and its lit twin, for marquee extract (single-node only).</summary>
    private bool TryGetBackgroundPair(out ExtractSource? off, out ExtractSource? on)
    {
        off = null;
        on = null;
        // Returns on the first background whose image bytes exist; later backgrounds are never
        // considered.
        foreach (EditorElement vm in _editorElements)
        {
            if (vm.Source is not BackgroundElement bg || bg.Image is null
                || !_document.Assets.TryGetValue(bg.Image, out byte[]? bytes) || bytes is null)
            {
                continue;
            }
            off = new ExtractSource("background", bytes, vm.X, vm.Y, vm.Width, vm.Height, bg.Fit, true);
            if (bg.LitImage is not null && _document.Assets.TryGetValue(bg.LitImage, out byte[]? lit) && lit is not null)
            {
                on = new ExtractSource("lit twin", lit, vm.X, vm.Y, vm.Width, vm.Height, bg.Fit, true);
            }
            return true;
        }
        return false;
    }

    /// <summary>Crops the area under <paramref name="target"/> out of <paramref name="source"/>, saves it as an asset,
    /// and hands the new asset id to <paramref name="applyImage"/>, which points the right property at it. The target
    /// keeps its own size.</summary>
    private Task ExtractIntoSlotUnderElementAsync(EditorElement target, ExtractSource source,
        Func<LayoutElement, string, LayoutElement> applyImage)
    {
        // The box is the target's own rectangle, so no drag is needed, and passing false keeps the
        // target's size.
        var box = new Rect(target.X, target.Y, target.Width, target.Height);
        return RunSlotExtractAsync(
            target,
            source,
            box,
            applyImage,
            false);
    }

    /// <summary>Enters extract mode for a specific element: the next drag draws the slot box on
    /// the cabinet photo, then <paramref name="complete"/> crops that box and applies it to the target.</summary>
    private void BeginMarqueeExtract(EditorElement target, string what, Func<Rect, Task> complete)
    {
        // The stored completion takes the place of the default lamp crop on the next marquee
        // release.
        _pendingExtract = new PendingExtract(target, complete);
        _extractModeActive = true;
        UpdateExtractToolVisual();
        StatusText.Text = $"Extract {what}: drag a box over the lamp on the cabinet photo.";
    }

    /// <summary>Marquee released in extract mode: run the pending per-element crop, else the default lamp crop.</summary>
    private Task ExtractOnMarqueeReleaseAsync(Rect box)
    {
        // The pending value is captured before CancelExtractMode clears _pendingExtract, so its
        // completion still runs.
        if (_pendingExtract is { } pending)
        {
            CancelExtractMode();                       // deactivate the mode now that the box is drawn
            return pending.Complete(box);
        }
        // The toolbox tool clears the selection, so with nothing picked (in the layers list) the
        // box becomes a new photo-anchored lamp.
        return Primary is not null ? ExtractLampFromAsync(box) : ExtractLampFromCanvasAsync(box);
    }

    /// <summary>The shared pipeline for the drag extract modes: crop the source out under
    /// <paramref name="canvasRect"/>, save it as an asset, and apply the shared edit through
    /// every selected element (<paramref name="applyImage"/> repoints the right property).
    /// With <paramref name="resizeToBox"/> each element resizes to the dragged box instead of
    /// keeping its old size.</summary>
    private Task RunSlotExtractAsync(EditorElement target, ExtractSource source, Rect canvasRect,
        Func<LayoutElement, string, LayoutElement> applyImage, bool resizeToBox)
    {
        // A single job means one crop and one apply function, and the status names the source's
        // label.
        var jobs = new[] { (source, applyImage) };
        return RunExtractAsync(target, canvasRect, resizeToBox, jobs, source.Label);
    }

    /// <summary>Both selection states from one drag: the cabinet photo and its lit twin are two
    /// differently-lit photographs of the same lamp, so they share the marquee. The lit twin is
    /// optional -- a background that has none contributes only its photo.</summary>
    private Task RunBothStatesExtractAsync(EditorElement target, ExtractSource off, ExtractSource? on,
        Rect canvasRect,
        Func<LayoutElement, string, LayoutElement> applyOff, Func<LayoutElement, string, LayoutElement> applyOn,
        bool resizeToBox)
    {
        var jobs = new List<(ExtractSource, Func<LayoutElement, string, LayoutElement>)> { (off, applyOff) };
        if (on is not null)
        {
            jobs.Add((on, applyOn));
        }
        // The status wording shows whether the lit twin took part.
        return RunExtractAsync(target, canvasRect, resizeToBox, jobs,
            on is not null ? "both states" : "off (no lit twin set)");
    }

    /// <summary>One or more crop jobs under a shared box: crop each source out, store the result
    /// as an asset, and apply the matching edit through every selected element.</summary>
    private async Task RunExtractAsync(EditorElement target, Rect canvasRect, bool resizeToBox,
        IReadOnlyList<(ExtractSource Source, Func<LayoutElement, string, LayoutElement> ApplyImage)> jobs,
        string what)
    {
        if (_editorPresenter is null)
        {
            return;
        }
        // CommitPropertyPanel runs before any element's Source is read below.
        CommitPropertyPanel();
        // When the target is part of the selection, every selected element gets the same crop;
        // otherwise only the target is edited.
        List<EditorElement> targets = _selected.Contains(target)
            ? _selected.Cast<EditorElement>().ToList()
            : [target];
        (string AssetId, (int CropX, int CropY, uint CropWidth, uint CropHeight) Crop)[]? crops = await CropAllAsync();
        // No element is edited when any crop came back empty.
        if (crops is null)
        {
            return;
        }
        foreach (EditorElement vm in targets)
        {
            // Resizing replaces the rectangle with the dragged box and sets Anchor to None before
            // any image is applied.
            LayoutElement edited = resizeToBox
                ? vm.Source with
                {
                    X = canvasRect.X, Y = canvasRect.Y, Width = canvasRect.Width, Height = canvasRect.Height,
                    Anchor = LayoutAnchor.None,
                }
                : vm.Source;
            // Jobs apply in order, each to the previous result, so a both-states extract sets two
            // properties on one record. crops[i] pairs with jobs[i].
            for (int i = 0; i < jobs.Count; i++)
            {
                edited = jobs[i].ApplyImage(edited, crops[i].AssetId);
            }
            // GeometryRefresh is used when the rectangle changed, and Refresh when only the image
            // did.
            ApplyEdit(resizeToBox ? GeometryRefresh(edited) : Refresh(edited));
        }
        // The status reports only the first job's crop and asset id.
        StatusText.Text = $"Extracted {crops[0].Crop.CropWidth}x{crops[0].Crop.CropHeight} px "
            + $"(from photo {crops[0].Crop.CropX},{crops[0].Crop.CropY}) as the {what} [{crops[0].AssetId}]."
            + (targets.Count > 1 ? $" Applied to {targets.Count} elements." : "");
        return;

        // Crops every job's source in job order under the same canvasRect, so all of them share
        // one marquee.
        async Task<(string AssetId, (int CropX, int CropY, uint CropWidth, uint CropHeight) Crop)[]?> CropAllAsync()
        {
            var result = new (string AssetId, (int CropX, int CropY, uint CropWidth, uint CropHeight) Crop)[jobs.Count];
            for (int i = 0; i < jobs.Count; i++)
            {
                result[i] = await CropFromSourceAsync(jobs[i].Source, canvasRect);
                // Stops at the first empty crop. CropFromSourceAsync has already written its own
                // message to the status line.
                if (result[i].Crop.CropWidth == 0 || result[i].Crop.CropHeight == 0)
                {
                    return null;
                }
            }
            return result;
        }
    }

    /// <summary>Crops <paramref name="canvasRect"/> (presenter space over this
    /// <paramref name="source"/>) out and saves it as a new PNG asset, clamped to the
    /// drawable area. Returns a zero-size crop when the drag fell outside it.</summary>
    private async Task<(string AssetId, (int CropX, int CropY, uint CropWidth, uint CropHeight))>
        CropFromSourceAsync(ExtractSource source, Rect canvasRect)
    {
        (uint imageWidth, uint imageHeight, _, _) = await BitmapCrop.GetImageSizeAsync(source.Bytes);
        (int cropX, int cropY, uint cropWidth, uint cropHeight) = BitmapCropMapping.ToPixelRect(
            canvasRect.X, canvasRect.Y, canvasRect.Width, canvasRect.Height,
            source.X, source.Y, source.Width, source.Height, source.Fit,
            imageWidth, imageHeight);
        // A box that maps to zero width or height in the photo, for example one lying wholly
        // outside its drawn area, adds no asset.
        if (cropWidth == 0 || cropHeight == 0)
        {
            StatusText.Text = $"That area is outside {source.Label}.";
            // The null asset id is never read, because every caller stops on the zero size.
            return (null!, (0, 0, 0, 0));
        }

        // Only the cropped pixels are encoded as PNG; the source photo asset is not modified.
        byte[] pngBytes = await BitmapCrop.CropToPngAsync(
            source.Bytes,
            new BitmapBounds { X = (uint)cropX, Y = (uint)cropY, Width = cropWidth, Height = cropHeight });
        // The id returned by AddAsset is what the apply functions write into the element.
        return (_document.AddAsset(pngBytes, "extracted.png"), (cropX, cropY, cropWidth, cropHeight));
    }

    /// <summary>The view presenting the layout being edited, over which extract boxes are drawn.</summary>
    private Controls.CabinetView? _editorPresenter => ActiveView;

    /// <summary>An element's new record, and whether its box changed too (a resize to the drawn box).</summary>
    private readonly record struct ElementRefresh(LayoutElement Source, bool Geometry);

    private static ElementRefresh Refresh(LayoutElement edited) => new(edited, false);

    private static ElementRefresh GeometryRefresh(LayoutElement edited) => new(edited, true);

    /// <summary>
    /// Puts a refreshed record on its element (found by id) as one undoable step; with
    /// Geometry the element also takes the record's position and size.
    /// </summary>
    private void ApplyEdit(ElementRefresh refresh)
    {
        if (!TryGetVm(refresh.Source.Id, out EditorElement? vm) || vm is null)
        {
            return;
        }
        Geom before = Capture(vm);
        LayoutElement beforeSource = vm.Source;
        if (refresh.Geometry)
        {
            vm.X = refresh.Source.X;
            vm.Y = refresh.Source.Y;
            vm.Width = refresh.Source.Width;
            vm.Height = refresh.Source.Height;
        }
        vm.Source = refresh.Source;
        RebuildElementControl(vm);
        UpdateHandles();
        PushAction(new SlotExtractAction(this, vm, before, Capture(vm), beforeSource, refresh.Source));
        if (vm == Primary)
        {
            UpdatePropertyPanel();
        }
    }

    /// <summary>
    /// Finishes any edit still open in the properties pane: moving focus off a text box runs its
    /// lost-focus commit (the name box pushes its undo step the same way).
    /// </summary>
    private void CommitPropertyPanel()
    {
        if (RootGrid.XamlRoot is { } root
            && Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(root) is TextBox)
        {
            KeyFocusSink.Focus(FocusState.Programmatic);
        }
    }
}
