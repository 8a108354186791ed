/*
 * Image picking for the editor's sprite imports: a multi-select open dialog owned by the active
 * window, returning StorageFiles. The caller indexes up to max-1, so when fewer than max images
 * are chosen the last one is repeated (one image serves both sprite states).
 */
using System.Runtime.InteropServices;
using Windows.Storage;

namespace Dorroren.WinUI.Interop;

/// <summary>File-picking helpers that return WinRT storage files.</summary>
internal static class PickerHelpers
{
    /// <summary>Ask for between <paramref name="min"/> and <paramref name="max"/> PNG/JPEG images.
    /// Null on cancel or when more than <paramref name="max"/> are chosen; otherwise exactly
    /// <paramref name="max"/> entries, the last choice repeated to fill.</summary>
    public static async Task<IReadOnlyList<StorageFile>?> PickImagesAsync(int min, int max)
    {
        var owner = GetActiveWindow();
        var title = max == 1 ? "Choose an image" : $"Choose {min} to {max} images (Ctrl+click for more than one)";
        var paths = await Task.Run(() => FileDialog.PickMultipleFiles(owner, null,
            [("PNG or JPEG image", "*.png;*.jpg;*.jpeg"), ("All files", "*.*")], title));
        if (paths is null || paths.Count < min || paths.Count > max) return null;

        var files = new List<StorageFile>(max);
        foreach (var path in paths)
            files.Add(await StorageFile.GetFileFromPathAsync(path));
        while (files.Count < max)
            files.Add(files[^1]);
        return files;
    }

    [DllImport("user32.dll")]
    private static extern nint GetActiveWindow();
}
