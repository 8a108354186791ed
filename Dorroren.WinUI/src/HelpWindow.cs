/*
 * Shows help pages from the app's Assets/Help folder in a WebView2, with a left navigation list
 * and a search box that matches page titles. Selecting a menu item is the only route to a page:
 * SelectTag sets the navigation selection, OnNavSelectionChanged reacts to it, and NavigateTo
 * builds the page URL from the tag. NavigateTo does nothing until InitialiseAsync has set
 * _webReady, so the first page is selected at the end of initialisation. Links to other hosts open
 * in the default browser. After each completed load of the shortcuts page, the current shortcut
 * list is written into that page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;

namespace Dorroren.WinUI;

public sealed partial class HelpWindow : Window
{
    /// <summary>
    /// Virtual host name mapped to the help folder; OnNavigationStarting sends any URL on another
    /// host out of the app, so page URLs must use this host.
    /// </summary>
    private const string HelpHost = "dorroren.help";

    /// <summary>
    /// Tag/title pairs used to check the initial tag and to drive search; each tag must equal a
    /// menu item Tag in the XAML and name a tag.html file, or SelectTag finds nothing.
    /// </summary>
    private static readonly (string Tag, string Title)[] Pages =
    [
        ("welcome", "Welcome to DORROREN"),
        ("play", "Load and play a game"),
        ("george", "George autoplay and speed"),
        ("editor-overview", "The layout editor"),
        ("new-layout", "Create a new layout"),
        ("toolbox", "Toolbox and elements"),
        ("properties", "Properties, images and reels"),
        ("arranging", "Align, group and save"),
        ("classic-vs-dx", "Cabinet types and layout styles"),
        ("dx-layout", "Create a DX layout"),
        ("import-skin", "Import a skin from another machine"),
        ("multiplayer", "Multi-player machines (clubs)"),
        ("dip", "DIP switches and win plan"),
        ("soak", "Soak testing"),
        ("rtp", "RTP: how it works"),
        ("machine-info", "Machine info and diagnostics"),
        ("rom-profile-editor", "ROM profile editor"),
        ("developer", "Developer tools"),
        ("settings", "Settings"),
        ("shortcuts", "Keyboard shortcuts"),
        ("about", "About DORROREN"),
    ];

    private readonly string _initialTag;
    private bool _webReady;
    /// <summary>
    /// Replaced by ShowPage and read again each time the shortcuts page finishes loading; never
    /// null, since both writers fall back to an empty array.
    /// </summary>
    private IReadOnlyList<LayoutShortcut> _layoutKeys;

    public HelpWindow(
        string initialTag = "welcome",
        IReadOnlyList<LayoutShortcut>? layoutKeys = null)
    {
        // Unknown tags fall back to the welcome page, e.g. "foo" becomes "welcome".
        _initialTag = Pages.Any(p => p.Tag == initialTag) ? initialTag : "welcome";
        _layoutKeys = layoutKeys ?? Array.Empty<LayoutShortcut>();
        InitializeComponent();
        DorrorenWindowChrome.TryApplyMica(this);

        Title = "DORROREN Help";
        AppWindow.Resize(new Windows.Graphics.SizeInt32(1100, 820));
        WindowPlacement.CenterOnOwner(this, MainWindow.Instance);

        // WebView2 setup waits until the visual tree has loaded; Loaded can fire again, and
        // _webReady makes the later runs return at once.
        RootGrid.Loaded += async (_, _) => await InitialiseAsync();
    }

    private async Task InitialiseAsync()
    {
        if (_webReady)
        {
            return;
        }

        // CoreWebView2 is null until this completes, so the folder mapping and settings must come
        // after it.
        await Web.EnsureCoreWebView2Async();
        var core = Web.CoreWebView2;
        var root = Path.Combine(AppContext.BaseDirectory, "Assets", "Help");
        core.SetVirtualHostNameToFolderMapping(
            HelpHost,
            root,
            CoreWebView2HostResourceAccessKind.Allow);

        var settings = core.Settings;
        // Context menus, dev tools, the status bar and browser accelerator keys are turned off,
        // while zoom stays available.
        settings.AreDefaultContextMenusEnabled = false;
        settings.IsZoomControlEnabled = true;
        settings.AreDevToolsEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        // The page colour scheme follows the window theme once, at initialisation, and does not
        // track later theme changes.
        core.Profile.PreferredColorScheme =
            RootGrid.ActualTheme == ElementTheme.Dark
                ? CoreWebView2PreferredColorScheme.Dark
                : CoreWebView2PreferredColorScheme.Light;

        core.NavigationStarting += OnNavigationStarting;
        core.NewWindowRequested += OnNewWindowRequested;
        core.NavigationCompleted += OnNavigationCompleted;

        // Set before SelectTag so the selection change it raises reaches NavigateTo instead of
        // being dropped.
        _webReady = true;
        SelectTag(_initialTag);
    }

    private void OnNavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Only absolute URIs on another host are diverted; relative or unparseable ones continue
        // inside the view.
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)
            && !uri.Host.Equals(HelpHost, StringComparison.OrdinalIgnoreCase))
        {
            e.Cancel = true;
            OpenExternal(e.Uri);
        }
    }

    private void OnNewWindowRequested(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Marking the request handled stops the view from opening a popup window; the target goes
        // to the default browser instead.
        e.Handled = true;
        OpenExternal(e.Uri);
    }

    /// <summary>
    /// UseShellExecute hands the URL to the system's default handler rather than starting it as a
    /// program.
    /// </summary>
    private static void OpenExternal(string url)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            {
                UseShellExecute = true,
            });
        }
        catch
        {
            // Shell could not resolve the default handler; stay in-app.
        }
    }

    private void OnNavSelectionChanged(
        NavigationView sender,
        NavigationViewSelectionChangedEventArgs args)
    {
        // Deselection, or an item without a string tag, leaves the current page as it is.
        if (args.SelectedItem is not NavigationViewItem item
            || item.Tag is not string tag)
        {
            return;
        }
        NavigateTo(tag);
    }

    private void NavigateTo(string tag)
    {
        if (!_webReady)
        {
            return;
        }
        Web.CoreWebView2.Navigate($"https://{HelpHost}/{tag}.html");
    }

    /// <summary>
    /// Setting SelectedItem raises OnNavSelectionChanged, which performs the navigation; a tag with
    /// no menu item changes nothing.
    /// </summary>
    private void SelectTag(string tag)
    {
        foreach (var entry in Nav.MenuItems)
        {
            if (entry is NavigationViewItem item && item.Tag as string == tag)
            {
                Nav.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>
    /// The shortcut list is kept even when the view is not ready yet, but the tag is then dropped
    /// and initialisation shows the constructor's page.
    /// </summary>
    internal void ShowPage(string tag, IReadOnlyList<LayoutShortcut>? layoutKeys)
    {
        _layoutKeys = layoutKeys ?? Array.Empty<LayoutShortcut>();
        if (!_webReady)
        {
            return;
        }

        // Selecting the item that is already selected raises no selection change, so the page is
        // reloaded directly; on the shortcuts page that reload also writes in the new shortcut
        // list.
        if (Nav.SelectedItem is NavigationViewItem { Tag: string current } && current == tag)
        {
            NavigateTo(tag);
        }
        else
        {
            SelectTag(tag);
        }
    }

    private async void OnNavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        var url = sender.Source;
        // Runs after every completed load of the shortcuts page, including reloads, because each
        // load rebuilds the page without the list.
        if (url.EndsWith("shortcuts.html", StringComparison.OrdinalIgnoreCase))
        {
            await InjectLayoutKeysAsync();
        }
    }

    private async Task InjectLayoutKeysAsync()
    {
        // Camel-case naming turns Keys and Action into keys and action, the names the script
        // reads.
        var json = JsonSerializer.Serialize(
            _layoutKeys,
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        // The script empties the table body, then either hides the table and shows the empty
        // message for an empty list, or adds one row per shortcut through textContent; if
        // layout-keys-body is absent it stops at once.
        var script =
            "(function(){"
            + $"var data={json};"
            + "var body=document.getElementById('layout-keys-body');"
            + "var table=document.getElementById('layout-keys-table');"
            + "var empty=document.getElementById('layout-keys-empty');"
            + "if(!body)return;"
            + "body.innerHTML='';"
            + "if(!data||!data.length){"
            + "if(table)table.hidden=true;"
            + "if(empty)empty.hidden=false;"
            + "return;}"
            + "data.forEach(function(r){"
            + "var tr=document.createElement('tr');"
            + "var k=document.createElement('td');"
            + "var kb=document.createElement('kbd');"
            + "kb.textContent=r.keys;k.appendChild(kb);"
            + "var a=document.createElement('td');"
            + "a.textContent=r.action;"
            + "tr.appendChild(k);tr.appendChild(a);"
            + "body.appendChild(tr);});"
            + "if(table)table.hidden=false;"
            + "if(empty)empty.hidden=true;"
            + "})();";
        try
        {
            await Web.CoreWebView2.ExecuteScriptAsync(script);
        }
        catch
        {
            // Page may have been replaced before the script ran.
        }
    }

    private void OnSearchTextChanged(
        AutoSuggestBox sender,
        AutoSuggestBoxTextChangedEventArgs args)
    {
        // Only typing rebuilds the suggestions; text that the box sets when a suggestion is chosen
        // is skipped.
        if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
        {
            return;
        }
        var query = sender.Text.Trim();
        // Matches titles, not page contents, ignoring case; for example "dx" suggests only "Create
        // a DX layout".
        sender.ItemsSource = query.Length == 0
            ? Array.Empty<string>()
            : Pages.Where(p => p.Title.Contains(query, StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Title)
                .ToList();
    }

    private void OnSearchSuggestionChosen(
        AutoSuggestBox sender,
        AutoSuggestBoxSuggestionChosenEventArgs args)
    {
        if (args.SelectedItem is string title)
        {
            JumpToTitle(title);
        }
    }

    private void OnSearchQuerySubmitted(
        AutoSuggestBox sender,
        AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        // A chosen suggestion wins; otherwise the first title in Pages order that contains the
        // text is used, e.g. "layout" opens "The layout editor". Empty text matches every title
        // and opens the welcome page.
        var match = args.ChosenSuggestion as string
            ?? Pages
                .Where(p => p.Title.Contains(sender.Text.Trim(), StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Title)
                .FirstOrDefault();
        if (match is not null)
        {
            JumpToTitle(match);
        }
    }

    private void JumpToTitle(string title)
    {
        // An unmatched title yields the default tuple, whose Tag is null.
        var page = Pages.FirstOrDefault(p => p.Title == title);
        if (page.Tag is not null)
        {
            SelectTag(page.Tag);
        }
    }
}
