/*
 * Asks the user for one line of text (a name) in a ContentDialog. The box opens with the suggested
 * text selected; the primary button stays disabled while the text is blank, and Enter accepts.
 * The answer comes back trimmed, or null when the user cancels.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Dorroren.WinUI;

/// <summary>A one-line text prompt.</summary>
public static class TextPromptDialog
{
    /// <summary>
    /// Shows the prompt and returns the trimmed text on <paramref name="primaryText"/>, or null on
    /// Cancel. <paramref name="header"/>, when given, heads the text box.
    /// </summary>
    public static async Task<string?> PromptAsync(XamlRoot xamlRoot, string title, string initial, string primaryText, string? header = null)
    {
        var box = new TextBox { Header = header, Text = initial, MinWidth = 320 };
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = title,
            Content = box,
            PrimaryButtonText = primaryText,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = Accept(initial) is not null,
        };
        box.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = Accept(box.Text) is not null;
        box.Loaded += (_, _) => { box.Focus(FocusState.Programmatic); box.SelectAll(); };

        // Enter in the box answers like the primary button when the text is acceptable.
        bool acceptedByEnter = false;
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Enter && Accept(box.Text) is not null)
            {
                acceptedByEnter = true;
                e.Handled = true;
                dialog.Hide();
            }
        };

        var result = await dialog.ShowAsync();
        return result == ContentDialogResult.Primary || acceptedByEnter ? Accept(box.Text) : null;
    }

    /// <summary>The text as it is kept: trimmed, or null when nothing is left.</summary>
    internal static string? Accept(string? text)
    {
        var trimmed = text?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }
}
