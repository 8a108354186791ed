/*
 * The program's standard question and message boxes, built on ContentDialog. ShowAsync asks a
 * question with up to three answers and returns the one the user chose (closing the box with Esc
 * counts as Cancel); a destructive answer is drawn in red so it stands out. ShowMessageAsync shows
 * a wrapped message with an OK button.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Dorroren.WinUI;

/// <summary>The answer chosen in a <see cref="DorrorenDialogs.ShowAsync"/> box.</summary>
public enum DorrorenDialogChoice
{
    /// <summary>The cancel button, Esc, or the box closed some other way.</summary>
    Cancel,
    Primary,
    Secondary,
}

/// <summary>Question and message boxes in the program's one style.</summary>
public static class DorrorenDialogs
{
    /// <summary>
    /// Asks a question. A null or empty <paramref name="secondaryText"/> leaves that button out;
    /// <paramref name="defaultChoice"/> is the button Enter presses.
    /// </summary>
    public static async Task<DorrorenDialogChoice> ShowAsync(
        XamlRoot xamlRoot,
        string title,
        string message,
        string primaryText,
        string? secondaryText = null,
        string cancelText = "Cancel",
        DorrorenDialogChoice defaultChoice = DorrorenDialogChoice.Primary,
        bool isPrimaryDestructive = false,
        bool isSecondaryDestructive = false)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = primaryText,
            SecondaryButtonText = secondaryText ?? string.Empty,
            CloseButtonText = cancelText,
            DefaultButton = defaultChoice switch
            {
                DorrorenDialogChoice.Primary => ContentDialogButton.Primary,
                DorrorenDialogChoice.Secondary => ContentDialogButton.Secondary,
                _ => ContentDialogButton.Close,
            },
        };
        if (isPrimaryDestructive) dialog.PrimaryButtonStyle = DestructiveButtonStyle();
        if (isSecondaryDestructive) dialog.SecondaryButtonStyle = DestructiveButtonStyle();

        return await dialog.ShowAsync() switch
        {
            ContentDialogResult.Primary => DorrorenDialogChoice.Primary,
            ContentDialogResult.Secondary => DorrorenDialogChoice.Secondary,
            _ => DorrorenDialogChoice.Cancel,
        };
    }

    /// <summary>Shows a message with a single OK button and waits until it is closed.</summary>
    public static async Task ShowMessageAsync(XamlRoot xamlRoot, string title, string message)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Close,
        };
        await dialog.ShowAsync();
    }

    /// <summary>White text on red, for an answer that throws work away.</summary>
    private static Style DestructiveButtonStyle()
    {
        var style = new Style(typeof(Button));
        style.Setters.Add(new Setter(Control.BackgroundProperty,
            new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xC4, 0x2B, 0x1C))));
        style.Setters.Add(new Setter(Control.ForegroundProperty,
            new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xFF, 0xFF, 0xFF))));
        return style;
    }
}
