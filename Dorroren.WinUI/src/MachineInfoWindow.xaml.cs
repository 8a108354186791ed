/*
 * Shows a read-only table of the current machine profile, read from the emulator host. The
 * constructor sets the window's size and position and then fills the table. Each activation that
 * is not a deactivation rebuilds the table, so values such as the DIP percentage follow the host's
 * current switches. BuildProfileRows clears the grid, and AddProfileRow then appends one
 * label/value row per call.
 */
using Dorroren.Core;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Dorroren.WinUI;

/// <summary>
/// Non-modal standalone window showing the running machine's ROM profile.
/// Refreshed whenever the window is activated.
/// </summary>
public sealed partial class MachineInfoWindow : Window
{
    private readonly EmulatorHost _host;

    public MachineInfoWindow(EmulatorHost host)
    {
        _host = host;
        InitializeComponent();
        DorrorenWindowChrome.TryApplyMica(this);
        Title = "Machine / ROM Info";
        // The minimum size is set only when the window uses an overlapped presenter.
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = 380;
            presenter.PreferredMinimumHeight = 520;
        }
        AppWindow.Resize(new Windows.Graphics.SizeInt32(520, 720));
        WindowPlacement.CenterOnOwner(this, MainWindow.Instance);
        Activated += OnWindowActivated;
        Populate();
    }

    private void Populate()
    {
        var profile = _host.Profile;
        var sha = _host.RomSha;
        // The subtitle adds the first eight characters of the SHA only when at least eight exist;
        // a shorter or null hash shows just the name.
        MachineInfoSubtitle.Text = sha is { Length: >= 8 }
            ? $"{profile.Name}  [{sha[..8]}]"
            : profile.Name;
        BuildProfileRows(profile, sha);
    }

    private void OnWindowActivated(object sender, Microsoft.UI.Xaml.WindowActivatedEventArgs args)
    {
        // Refresh on any activation, pointer or code.
        if (args.WindowActivationState != Microsoft.UI.Xaml.WindowActivationState.Deactivated)
            Populate();
    }

    private void BuildProfileRows(RomProfile profile, string? sha)
    {
        // Rows and children are both cleared, so each rebuild starts at row zero instead of
        // stacking below the old rows.
        MachineProfileDetails.Children.Clear();
        MachineProfileDetails.RowDefinitions.Clear();
        // The DIP switch snapshot is read once per rebuild and feeds both percentage forms below.
        var switches = _host.SnapshotDipSwitches();
        AddProfileRow("Name", profile.Name);
        AddProfileRow("Catalogue", profile.CatalogueId);
        AddProfileRow("Cabinet", CabinetLabel(profile.Cabinet));
        AddProfileRow("ROM SHA-256", sha ?? "(unknown)");
        // A non-empty GeneratedBy marks the profile as a draft whatever its pinned SHA; otherwise
        // the presence of a declared SHA decides between verified and unverified.
        AddProfileRow("Profile", string.IsNullOrEmpty(profile.GeneratedBy)
            ? (profile.DeclaredRomSha256 is { Length: > 0 }
                ? "Verified (SHA pinned to this ROM)"
                : "Unverified (no SHA - runs any ROM)")
            : $"Draft - {profile.GeneratedBy}");
        AddProfileRow("Handshake", profile.Sec.ToString());
        AddProfileRow("Data Pak", profile.HasDataPak ? "Fitted" : "None");
        AddProfileRow("Symbols", profile.Symbols.Name);
        // A fixed percentage switch is labelled as such.
        AddProfileRow("DIP plan", profile.Dip.PercentageIsFixed
            ? $"{profile.Dip.Name}  ({profile.Dip.Percent(switches)}% fixed - percentage switch non-functional)"
            : $"{profile.Dip.Name}  ({profile.Dip.Percent(switches)}% at current switches)");
        AddProfileRow("Steps / revolution", profile.StepsPerRevolution.ToString());
        AddProfileRow("Home window", $"{profile.HomeWindowSteps} steps");
        AddProfileRow("Re-home at boot", profile.ReelsRehomeAtBoot ? "Yes" : "No");
        // Each phase byte prints as two hex digits, so phases 9 and 10 show as 09 0A.
        AddProfileRow("Coil phases", string.Join(" ",
            profile.CoilPhaseSequence.Select(b => b.ToString("X2"))));
        AddProfileRow("Cash audit base", $"0x{profile.CashAuditMeterBase:X4}");
        AddProfileRow("Coin lockout", profile.CoinLockout is { } lockout
            ? $"limit {lockout.MaxCredit} (credit cell 0x{lockout.CreditCell:X4})"
            : "None");
        AddProfileRow("Second hopper", profile.SecondHopper is { } hopper
            ? $"{hopper.CoinValuePence}p (motor 0x{hopper.MotorPort:X2}.{BitIndex(hopper.MotorBit)}, "
                + $"opto 0x{hopper.OptoPort:X2}.{BitIndex(hopper.OptoBit)})"
            : "No");
    }

    private void AddProfileRow(string label, string value)
    {
        // The new row index equals the current row count, so rows fill from top to bottom in call
        // order.
        var row = MachineProfileDetails.RowDefinitions.Count;
        MachineProfileDetails.RowDefinitions.Add(new RowDefinition
        {
            Height = Microsoft.UI.Xaml.GridLength.Auto,
        });
        var key = new TextBlock
        {
            Text = label,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Top,
            Foreground = PanelBrush("TextFillColorSecondaryBrush"),
        };
        Grid.SetRow(key, row);
        Grid.SetColumn(key, 0);
        var text = new TextBlock
        {
            Text = value,
            FontSize = 12,
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            Foreground = PanelBrush("TextFillColorPrimaryBrush"),
        };
        Grid.SetRow(text, row);
        Grid.SetColumn(text, 1);
        MachineProfileDetails.Children.Add(key);
        MachineProfileDetails.Children.Add(text);
    }

    private static string CabinetLabel(Cabinet cabinet) => cabinet switch
    {
        Cabinet.Casino => "Casino",
        Cabinet.FlatTop => "Flat Top (Pink)",
        Cabinet.Deluxe => "Deluxe (upright)",
        _ => "Unknown",
    };

    /// <summary>
    /// Brushes are looked up in application resources on each call, so rows take the theme colours
    /// in effect at rebuild time.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.Brush PanelBrush(string key) =>
        (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources[key];

    private static int BitIndex(byte mask)
    {
        // Returns the lowest set bit, so mask 0x30 gives 4; a zero mask also returns 0, the same
        // as mask 0x01.
        for (var bit = 0; bit < 8; bit++)
        {
            if ((mask & (1 << bit)) != 0) return bit;
        }
        return 0;
    }
}
