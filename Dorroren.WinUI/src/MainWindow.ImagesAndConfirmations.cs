/*
 * Lets the user import element images and extract lamp images from the layout background, and
 * hosts the confirmation dialogs the window uses before destructive or disruptive steps. An image
 * import goes from a file picker to an in-memory read and an optional size warning, then through
 * _document.AddAsset. The name AddAsset returns goes to the caller's label and commit callback.
 * Each confirmation helper returns true only for the primary button. Lamp extraction maps a canvas
 * selection onto the background image's pixels, crops that area to a PNG asset and adds a new
 * LampElement. Every extraction exit, whether success or failure, ends extract mode and reports
 * through StatusText.
 */
using System.IO;
using System.Linq;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;
using Dorroren.Layout;
using Dorroren.WinUI.Rendering;
using Dorroren.WinUI.Settings;
using Dorroren.WinUI.ViewModels;

namespace Dorroren.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Neither nameLabel nor commit is touched unless a file is picked, read, accepted past the
    /// size check and added to the document. Cancelling or any error leaves the element's current
    /// image in place.
    /// </summary>
    private async Task PickElementImageAsync(
        TextBlock nameLabel,
        Action<string> commit)
    {
        if (_suppressPropertyPanel) return;
        FileOpenPicker picker = new()
        {
            SuggestedStartLocation = PickerLocationId.PicturesLibrary,
            ViewMode = PickerViewMode.Thumbnail
        };
        picker.FileTypeFilter.Add(".png");
        picker.FileTypeFilter.Add(".jpg");
        picker.FileTypeFilter.Add(".jpeg");
        picker.FileTypeFilter.Add(".bmp");
        // A WinUI 3 desktop app has to associate the picker with the window handle before showing
        // it, or the picker call fails.
        InitializeWithWindow.Initialize(picker, _hwnd);
        var file = await picker.PickSingleFileAsync();
        // A null file means the user closed the picker without choosing; nothing is changed.
        if (file is null) return;

        byte[] bytes;
        try
        {
            // The whole file is loaded into memory, because both the size check and AddAsset need
            // the full byte array. A read failure is shown in a dialog and ends the import.
            bytes = await File.ReadAllBytesAsync(file.Path);
        }
        catch (Exception ex)
        {
            await ShowImageErrorAsync(
                $"Could not read {file.Name}: {ex.Message}");
            return;
        }

        // Images over 2 MB are a warning, not a hard limit: the import
        // proceeds once the user confirms.
        if (bytes.Length > 2 * 1024 * 1024)
        {
            const double mb = 1024.0 * 1024.0;
            // Example: a 3,145,728-byte file gives 3,145,728 / 1,048,576 = 3.0, shown as "3.0 MB".
            double sizeMb = bytes.Length / mb;
            ContentDialog warning = new()
            {
                Title = "Large image",
                Content = $"{file.Name} is {sizeMb:F1} MB. Large images " +
                          "increase the bundle size and may slow rendering.",
                PrimaryButtonText = "Use anyway",
                CloseButtonText = "Cancel",
                XamlRoot = RootGrid.XamlRoot,
                DefaultButton = ContentDialogButton.Close
            };
            // Close is the default button, so pressing Enter or dismissing the dialog any other
            // way cancels the import. Only "Use anyway" continues.
            if (await warning.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }
        }

        string name;
        try
        {
            // The label and the callback use the name AddAsset returns, not file.Name. Errors
            // raised while adding the asset are reported in a dialog, like read errors.
            name = _document.AddAsset(bytes, file.Name);
        }
        catch (Exception ex)
        {
            await ShowImageErrorAsync(
                $"Could not import {file.Name}: {ex.Message}");
            return;
        }
        // The label shows only the file-name part of the stored asset name.
        nameLabel.Text = Path.GetFileName(name);
        commit(name);
    }

    /// <summary>
    /// Asks for confirmation, then resets the active machine to a
    /// factory-clean state: cuts any running turbo dispense, drops
    /// "Low cash" back off, clears the RAM and resets the machine,
    /// restarts the diagnostics tracking and forgets the drift
    /// watermark. When <paramref name="returnFocusToSink"/> is set,
    /// focus goes back to the key sink whether or not the reset ran.
    /// </summary>
    private async Task ClearMachineRamAndResetAsync(
        bool returnFocusToSink = false)
    {
        ContentDialog dialog = new()
        {
            Title = "Clear RAM?",
            Content =
                "This factory-wipes the selected machine. The credit, the " +
                "ROM audit meters, the cash position (hopper float and " +
                "cashbox) and the live play statistics are all reset to " +
                "zero, and the ROM cold-boots. This cannot be undone.",
            PrimaryButtonText = "Clear RAM",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = RootGrid.XamlRoot
        };
        // None of the reset steps run unless "Clear RAM" is chosen; Cancel leaves the machine, its
        // battery data and the diagnostics tracking unchanged.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            DropTurbo();
            SetSimulateLowCash(false);
            ActiveHost.ClearRamAndReset();
            // The diagnostics panel may be absent, in which case there is no tracking to restart.
            _diagnosticsPanel?.ResetTracking();
            DriftWatermarkStore.Delete(ActiveHost.BatteryPath);
        }
        if (returnFocusToSink)
        {
            FocusKeySink();
        }
    }

    /// <summary>
    /// Shows a two-button dialog built from the given strings and returns true only for the primary
    /// button. The default is the close button, so Enter declines.
    /// </summary>
    private async Task<bool> ConfirmAsync(
        string title,
        string message,
        string primary,
        string close)
    {
        ContentDialog dialog = new()
        {
            Title = title,
            Content = message,
            PrimaryButtonText = primary,
            CloseButtonText = close,
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = RootGrid.XamlRoot
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    private async Task<bool> ConfirmDiscardUnsavedChangesAsync()
    {
        ContentDialog dialog = new()
        {
            Title = "Discard unsaved changes?",
            Content = "The current layout has unsaved edits. They will be " +
                      "lost.",
            PrimaryButtonText = "Discard",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = RootGrid.XamlRoot
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Unlike the other confirmations, this one defaults to the primary button, so Enter reloads;
    /// false means the user chose "Later".
    /// </summary>
    private async Task<bool> ConfirmReloadForSoundRomAsync()
    {
        ContentDialog confirm = new()
        {
            Title = "Sound ROM added",
            Content = "The cabinet must reload this layout to play the " +
                      "new sound. Reload now?",
            PrimaryButtonText = "Reload now",
            CloseButtonText = "Later",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot
        };
        return await confirm.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// canvasRect is the selection in canvas coordinates. The whole body is inside one try block,
    /// so any exception, including one from cropping or AddAsset, becomes a status message and
    /// extract mode is cancelled.
    /// </summary>
    private async Task ExtractLampFromCanvasAsync(Windows.Foundation.Rect canvasRect)
    {
        try
        {
            // Only the first editor element backed by a BackgroundElement with an image is used;
            // further backgrounds are ignored.
            EditorElement? backgroundVm = _editorElements.FirstOrDefault(
                (EditorElement vm) =>
                    vm.Source is BackgroundElement { Image: not null });
            if (backgroundVm?.Source is not BackgroundElement background ||
                background.Image is null)
            {
                StatusText.Text = "No background image to extract a lamp from.";
                CancelExtractMode();
                return;
            }
            // The background's image name has to resolve to bytes in the document's asset table
            // before any pixels can be read.
            if (!_document.Assets.TryGetValue(background.Image, out byte[]? bytes) ||
                bytes is null)
            {
                StatusText.Text = "Background image is not loaded.";
                CancelExtractMode();
                return;
            }

            (uint intrinsicWidth, uint intrinsicHeight, double displayedWidth, double displayedHeight) =
                await BitmapCrop.GetImageSizeAsync(bytes);
            (int pixelX, int pixelY, uint pixelWidth, uint pixelHeight) =
                BitmapCropMapping.ToPixelRect(
                    canvasRect.X,
                    canvasRect.Y,
                    canvasRect.Width,
                    canvasRect.Height,
                    backgroundVm.X,
                    backgroundVm.Y,
                    backgroundVm.Width,
                    backgroundVm.Height,
                    background.Fit,
                    intrinsicWidth,
                    intrinsicHeight);
            // A zero width or height means the selection did not overlap the image's pixel area,
            // so there is nothing to crop.
            if (pixelWidth == 0 || pixelHeight == 0)
            {
                StatusText.Text = "Selected area is outside the background image.";
                CancelExtractMode();
                return;
            }

            byte[] croppedPng = await BitmapCrop.CropToPngAsync(
                bytes,
                new Windows.Graphics.Imaging.BitmapBounds
                {
                    X = (uint)pixelX,
                    Y = (uint)pixelY,
                    Width = pixelWidth,
                    Height = pixelHeight
                });
            // The cropped PNG is stored under a fixed suggested name. The name returned becomes
            // the lamp's OffImage.
            string normalizedName = _document.AddAsset(
                croppedPng,
                "extracted-lamp.png");
            // The glow radius is half the selection's shorter side, clamped to 6–32. For example,
            // 40×20 gives 10, 100×80 gives 40 and is clamped to 32, and 8×8 gives 4 and is raised
            // to 6.
            double glowDefault = Math.Clamp(
                Math.Min(canvasRect.Width, canvasRect.Height) / 2.0,
                6.0,
                32.0);
            // The crop's pixel rectangle becomes the new lamp's photo anchor.
            PhotoAnchor lampPhotoAnchor = new()
            {
                X = pixelX,
                Y = pixelY,
                Width = pixelWidth,
                Height = pixelHeight
            };
            double storedX;
            double storedY;
            double storedWidth;
            double storedHeight;
            // With no live photo frame, the lamp keeps the selection's canvas rectangle as drawn.
            if (!TryGetLivePhotoFrame(out PhotoFrame photoFrame))
            {
                storedX = canvasRect.X;
                storedY = canvasRect.Y;
                storedWidth = canvasRect.Width;
                storedHeight = canvasRect.Height;
            }
            else
            {
                // With a live photo frame, the stored box is derived from
                // the lamp's own anchor.
                (storedX, storedY, storedWidth, storedHeight) =
                    PhotoAnchorGeometry.DeriveBox(lampPhotoAnchor, ref photoFrame);
            }
            // Only the off image is set from the crop; OnImage stays null and BloomRadius takes
            // the clamped default.
            LampElement addedLamp = new()
            {
                Id = ElementId.New(),
                Name = "Extracted lamp",
                X = storedX,
                Y = storedY,
                Width = storedWidth,
                Height = storedHeight,
                OffImage = normalizedName,
                OnImage = null,
                BloomRadius = glowDefault,
                PhotoAnchor = lampPhotoAnchor,
            };
            // The lamp is added before extract mode ends, so the status message describes the
            // element that now exists.
            AddElements([addedLamp]);
            CancelExtractMode();
            StatusText.Text = "Extracted lamp - assign its lamp bit and tune the glow.";
        }
        catch (Exception ex)
        {
            // On failure, no element is added by this method and the exception message is shown in
            // the status bar.
            StatusText.Text = $"Extract lamp failed: {ex.Message}";
            CancelExtractMode();
        }
    }

    /// <summary>Machine > Clear RAM, the toolbar button and Ctrl+Shift+R: the confirmed wipe above.</summary>
    private Task ConfirmAndClearRamAsync(bool explicitRequest) => ClearMachineRamAndResetAsync(explicitRequest);

    private Task<bool> ConfirmDiscardAsync() => ConfirmDiscardUnsavedChangesAsync();

    private Task<bool> ConfirmDialogAsync(string title, string message, string primary, string close) =>
        ConfirmAsync(title, message, primary, close);
}
