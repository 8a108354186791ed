using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;

namespace Dorroren.WinUI;

/// <summary>Shared app-window chrome: Mica backdrop, white caption buttons, raising and
/// always-on-top pinning of secondary windows.</summary>
internal static class DorrorenWindowChrome
{
    /// <summary>Make the window's surface the Mica material when the system supports it.</summary>
    public static void TryApplyMica(Microsoft.UI.Xaml.Window window)
    {
        if (Microsoft.UI.Composition.SystemBackdrops.MicaController.IsSupported())
            window.SystemBackdrop = new Microsoft.UI.Xaml.Media.MicaBackdrop();
    }

    /// <summary>Pin the caption buttons (close, minimize, maximize) to white, with a grey inactive
    /// foreground, transparent backgrounds and translucent white hover/pressed tints.</summary>
    public static void ApplyDarkCaptionButtons(Microsoft.UI.Xaml.Window window)
    {
        if (!AppWindowTitleBar.IsCustomizationSupported())
            return;

        var t = window.AppWindow.TitleBar;
        t.ButtonForegroundColor = Microsoft.UI.Colors.White;
        t.ButtonHoverForegroundColor = Microsoft.UI.Colors.White;
        t.ButtonPressedForegroundColor = Microsoft.UI.Colors.White;
        t.ButtonInactiveForegroundColor = Windows.UI.Color.FromArgb(255, 0x99, 0x99, 0x99);
        t.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
        t.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
        t.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(51, 0xFF, 0xFF, 0xFF);
        t.ButtonPressedBackgroundColor = Windows.UI.Color.FromArgb(34, 0xFF, 0xFF, 0xFF);
    }

    /// <summary>Open secondary windows, kept so their always-on-top pin follows the main window's.</summary>
    private static readonly System.Collections.Generic.HashSet<Microsoft.UI.Xaml.Window>
        _openSecondaryWindows = new();

    /// <summary>Activate a window and put it in front of the other app-owned windows, then raise it
    /// once more at low dispatcher priority.</summary>
    public static void ActivateAndRaise(Microsoft.UI.Xaml.Window window)
    {
        TrackSecondary(window);
        window.Activate();
        RaiseToFront(window);
        window.DispatcherQueue?.TryEnqueue(
            Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => RaiseToFront(window));
    }

    private static void TrackSecondary(Microsoft.UI.Xaml.Window window)
    {
        if (_openSecondaryWindows.Add(window))
            window.Closed += (_, _) => _openSecondaryWindows.Remove(window);
        ApplyPin(window, MainWindow.Instance?.IsAlwaysOnTop == true);
    }

    /// <summary>Pin/unpin every open secondary window — called when the main window's
    /// always-on-top state changes.</summary>
    public static void SetSecondaryWindowsAlwaysOnTop(bool on)
    {
        foreach (var w in _openSecondaryWindows.ToArray())
            ApplyPin(w, on);
    }

    private static void ApplyPin(Microsoft.UI.Xaml.Window window, bool on)
    {
        try
        {
            if (window.AppWindow?.Presenter is OverlappedPresenter pres)
                pres.IsAlwaysOnTop = on;
        }
        catch { }
    }

    /// <summary>Open a single-instance dialog window, or raise the one already open. The slot is
    /// cleared when the window closes so the next open builds a fresh one; the factory keeps the
    /// window's construction (sizing, pin state, content) in one place per caller.</summary>
    public static void OpenOrFocus<TWindow>(
        Func<TWindow?> getWindow, Action<TWindow?> setWindow, Func<TWindow> factory,
        Action<TWindow>? onCreated = null) where TWindow : Microsoft.UI.Xaml.Window
    {
        var w = getWindow();
        if (w is null)
        {
            w = factory();
            setWindow(w);
            onCreated?.Invoke(w);
            w.Closed += (_, _) => setWindow(null);
        }

        ActivateAndRaise(w);
    }

    /// <summary>Remove the window's border and title bar and disable resizing, maximizing and
    /// minimizing.</summary>
    public static void MakeBorderless(Microsoft.UI.Xaml.Window window)
    {
        try
        {
            if (window.AppWindow?.Presenter is OverlappedPresenter pres)
            {
                pres.SetBorderAndTitleBar(false, false);
                pres.IsResizable = false;
                pres.IsMaximizable = false;
                pres.IsMinimizable = false;
            }
        }
        catch { }
    }

    /// <summary>Raise a window above the other app windows by toggling its topmost pin on and
    /// back to its prior state.</summary>
    public static void RaiseToFront(Microsoft.UI.Xaml.Window window)
    {
        try
        {
            if (window.AppWindow?.Presenter is OverlappedPresenter pres)
            {
                bool original = pres.IsAlwaysOnTop;
                pres.IsAlwaysOnTop = true;
                pres.IsAlwaysOnTop = original;
            }
        }
        catch { }
    }
}
