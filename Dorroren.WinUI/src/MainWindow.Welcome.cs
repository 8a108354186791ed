/*
 * Shows and hides the welcome overlay, filling its recent-files list from settings each time it
 * opens, and binds Ctrl+W to closing the layout.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace Dorroren.WinUI;

public sealed partial class MainWindow
{
    internal void RegisterWelcomeAccelerators()
        => AddAppKey(VirtualKey.W, VirtualKeyModifiers.Control, () => CloseLayoutAsync());

    private void ShowWelcome()
    {
        // Both lists are refreshed before the overlay is shown, so it never opens with stale
        // entries.
        RefreshWelcomeRecent();
        RefreshWelcomeArcade();
        WelcomeOverlay.Visibility = Visibility.Visible;
    }

    private void HideWelcome()
    {
        WelcomeOverlay.Visibility = Visibility.Collapsed;
    }

    private void RefreshWelcomeRecent()
    {
        var items = new List<RecentEntry>();
        // The file name is shown while the full path is kept for opening.
        foreach (var p in _settings.RecentFiles)
            items.Add(new RecentEntry(Path.GetFileName(p), p));
        WelcomeRecentList.ItemsSource = items;

        // An empty list shows the placeholder and hides both the list and the clear button.
        bool empty = items.Count == 0;
        WelcomeNoRecent.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        WelcomeRecentList.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        WelcomeClearRecent.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The returned tasks are discarded.
    /// </summary>
    private void OnWelcomeNewClick(object sender, RoutedEventArgs e) => NewAsync();
    private void OnWelcomeOpenClick(object sender, RoutedEventArgs e) => OpenAsync();
}
