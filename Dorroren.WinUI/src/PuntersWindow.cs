/*
 * Builds and runs a floor of emulated machines read from bundle archives on disk, and tracks
 * script commands for one machine from its fetches and writes. `BuildFloor` finds the bundles and
 * builds the floor stopped, and `MainWindow` passes both to the window constructor. Start and Stop
 * push the punter count and speed into the floor and run the blocking work on a background task.
 * The results come back to the UI thread through the dispatcher, and a 500 ms timer reads machine
 * status into rows matched by name. `RevMasterDiagnostics` is a separate counter that gets
 * program-counter fetches and memory writes from its caller and turns script-mask transitions into
 * started and completed counts.
 */
using System.Collections.ObjectModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Dorroren.Core;
using Dorroren.Core.Punters;
using Dorroren.Core.Storage;
using Dorroren.Layout;

namespace Dorroren.WinUI;

/// <summary>
/// The pack-floor window: a packed set of machines playing themselves. It scans the layout directory for
/// bundles and builds a <see cref="PuntersFloor"/> over <i>every</i> one of them — soak-drivable or not.
/// Any machine on the floor can be taken over and opened in its own bundle window.
/// </summary>
internal sealed partial class PuntersWindow : Window
{
    /// <summary>
    /// Pairs a bundle's archive path with the battery file it saves to and the spec the floor runs.
    /// The spec name is the key that rows, buttons and status snapshots use to find each other.
    /// </summary>
    internal sealed record BundleInfo(string BundlePath, string BatteryPath, FloorMachineSpec Spec);

    private readonly List<BundleInfo> _bundles;
    private readonly PuntersFloor _floor;
    private readonly Action<string, string> _onPlayThis; // (bundlePath, batteryPath) — opens a bundle-driver window
    private readonly DispatcherTimer _refreshTimer;
    private readonly ObservableCollection<FloorMachineRow> _rows = [];
    /// <summary>
    /// Set only on the UI thread, after `Start` or `Stop` has finished. While the floor is booting
    /// it stays false, so punter-count edits made then are not pushed to the floor until Start
    /// reads the box.
    /// </summary>
    private bool _started;

    internal PuntersWindow(List<BundleInfo> bundles, PuntersFloor floor, Action<string, string> onPlayThis)
    {
        _bundles = bundles;
        _floor = floor;
        _onPlayThis = onPlayThis;

        InitializeComponent();
        DorrorenWindowChrome.TryApplyMica(this);
        Title = "Punters";

        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = 600;
            presenter.PreferredMinimumHeight = 420;
        }
        AppWindow.Resize(new Windows.Graphics.SizeInt32(800, 600));
        WindowPlacement.CenterOnOwner(this, MainWindow.Instance);

        Closed += OnWindowClosed;

        // Speed default: Normal (1×).
        SpeedBox.SelectedIndex = 0;

        // Default count = min(4, count of soak-drivable bundles). Clamp on the drivable count
        // so the starting value can't exceed what the soak tick could actually run.
        var drivableCount = Math.Max(1, bundles.Count(b => b.Spec.Profile.SoakDrivable));
        PuntersBox.Maximum = drivableCount;
        PuntersBox.Value = Math.Min(4, drivableCount);

        // One row per every bundle, in the stable order PuntersFloor registered them.
        foreach (var bundle in _bundles)
        {
            var isSoakDrivable = bundle.Spec.Profile.SoakDrivable;
            _rows.Add(new FloorMachineRow(bundle.Spec.Name, isSoakDrivable));
        }
        MachineList.ItemsSource = _rows;

        // With no bundles, Start stays disabled, so the floor is never started from this window.
        if (_bundles.Count == 0)
        {
            EmptyText.Visibility = Visibility.Visible;
            StartButton.IsEnabled = false;
            ListHeader.Visibility = Visibility.Collapsed;
        }

        // The timer keeps running while the floor is stopped. `RefreshRows` is then called every
        // half second whatever the floor's state.
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _refreshTimer.Tick += OnRefreshTick;
        _refreshTimer.Start();
    }

    /// <summary>Entry point used by MainWindow: discovers bundles and builds the floor without starting it.</summary>
    internal static (List<BundleInfo> Bundles, PuntersFloor Floor) BuildFloor()
    {
        var bundles = DiscoverBundles();
        var batteryByName = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var b in bundles)
        {
            batteryByName[b.Spec.Name] = b.BatteryPath;
        }

        var persistence = new CabinetFloorPersistence(batteryByName);
        var config = new PuntersConfig { ActivePunters = 0, SpeedMultiplier = 0.0 }; // set by the window
        var floor = new PuntersFloor(bundles.Select(b => b.Spec), config, persistence);
        return (bundles, floor);
    }

    /// <summary>
    /// Scans the layout directory for bundle archives (.dorroren with embedded ROM) and builds the
    /// floor cabinet list from each. Bundles whose ROM bytes can't be resolved are skipped
    /// silently — they'd have no way to boot standalone, so they don't belong on the floor.
    /// </summary>
    private static List<BundleInfo> DiscoverBundles()
    {
        // Files are taken in case-insensitive path order, so the floor and the row list get the
        // same stable order on every scan.
        var result = new List<BundleInfo>();
        var dir = LayoutsLocation.Resolve();
        if (dir == null || !Directory.Exists(dir))
        {
            return result;
        }

        foreach (var path in Directory.EnumerateFiles(dir, "*.dorroren").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            LayoutBundle bundle;
            try
            {
                bundle = LayoutBundleReader.ReadFile(path);
            }
            catch
            {
                continue; // a non-bundle .dorroren or corrupt archive — skip silently
            }

            // Multi-node cluster archives don't fit the floor's one-cabinet model.
            if (bundle.IsMultiNode)
            {
                continue;
            }

            var rom = bundle.GameRom();
            if (rom is null)
            {
                continue; // no machine archive — nothing to run standalone
            }

            RomProfile profile;
            try
            {
                profile = BundleProfileLoader.LoadValidated(rom, bundle.ProfileJson) ?? throw new InvalidDataException();
            }
            catch
            {
                continue; // ROM + embedded encoding don't validate together — skip
            }

            // The battery file name comes from the manifest id, not from the archive's file name,
            // by the rule the main window opens the bundle with, so a take-over hands on this file.
            var batteryPath = DorrorenStorage.BatteryPath(bundle.Manifest.UsesDefaultBatteryFile ? "battery.nvram" : "battery-" + bundle.Manifest.Id + ".nvram");

            result.Add(new BundleInfo(path, batteryPath, new FloorMachineSpec
            {
                Name = Path.GetFileNameWithoutExtension(path),
                Rom = rom,
                Profile = profile,
                DipByte = bundle.Manifest.DipSwitches ?? 0,
            }));
        }

        return result;
    }

    // ---- Controls ----

    private void OnPuntersBoxValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        // The `NumberBox` reports NaN when its text is cleared. The floor keeps its last count in
        // that case.
        if (double.IsNaN(args.NewValue))
        {
            return;
        }

        // Before start, only the control holds the value, and `OnStartClick` reads it again then.
        var value = Math.Max(1, (int)args.NewValue);
        if (_started)
        {
            _floor.ActivePunters = value;
        }
    }

    private void OnSpeedBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SpeedBox.SelectedItem is not ComboBoxItem item)
        {
            return;
        }

        // The speed comes from the item's `Tag` in XAML: 1, 2 or 4. An item whose tag doesn't
        // parse leaves the floor's speed unchanged.
        if (!double.TryParse(item.Tag?.ToString(), out var speed))
        {
            return;
        }

        _floor.Speed = speed;
    }

    private void OnStartClick(object sender, RoutedEventArgs e)
    {
        if (_started)
        {
            return;
        }

        // The count and speed are read again here, not trusted to earlier change events, so the
        // floor gets the values shown even if no event fired before Start.
        var count = double.IsNaN(PuntersBox.Value) ? 4 : (int)PuntersBox.Value;
        _floor.ActivePunters = Math.Max(1, count);

        if (SpeedBox.SelectedItem is ComboBoxItem item && double.TryParse(item.Tag?.ToString(), out var speed))
        {
            _floor.Speed = speed;
        }

        StatusText.Text = "Booting floor (warming up machines)...";
        // Start stays disabled from the click until `Stop` completes, so a second click can't
        // begin a second boot.
        StartButton.IsEnabled = false;

        // Warm-ups are synchronous — run off the UI thread.
        Task.Run(() =>
        {
            _floor.Start();
            // The UI is updated only once `Start` returns, so the Stop button can't be enabled
            // while warm-up is still running.
            DispatcherQueue.TryEnqueue(() =>
            {
                _started = true;
                StartButton.IsEnabled = false;
                StopButton.IsEnabled = true;
                StatusText.Text = "Running.";
            });
        });
    }

    private void OnStopClick(object sender, RoutedEventArgs e)
    {
        if (!_started)
        {
            return;
        }

        StatusText.Text = "Stopping...";
        StopButton.IsEnabled = false;

        Task.Run(() =>
        {
            _floor.Stop();
            DispatcherQueue.TryEnqueue(() =>
            {
                _started = false;
                // Start is enabled again only when there is something to run, the same rule the
                // constructor applies.
                StartButton.IsEnabled = _bundles.Count > 0;
                StopButton.IsEnabled = false;
                StatusText.Text = "Stopped.";
                // One more refresh right away shows the stopped state without waiting for the next
                // tick.
                RefreshRows();
            });
        });
    }

    private void OnPlayThisClick(object sender, RoutedEventArgs e)
    {
        // The button's `Tag` is bound to the row's `Name`, which is also the spec name that
        // `TakeOver` looks up.
        if (sender is not Button { Tag: string name })
        {
            return;
        }

        var bundle = _bundles.FirstOrDefault(b => b.Spec.Name == name);
        if (bundle is null)
        {
            return;
        }

        var row = _rows.FirstOrDefault(r => r.Name == name);
        if (row != null)
        {
            // The row is disabled before the background work starts, so repeated clicks while the
            // takeover runs can't ask for the same machine twice.
            row.CanPlay = false; // immediate UI feedback
            row.PlayLabel = "Finishing off";
        }
        StatusText.Text = $"Taking over {name}...";

        // Take the machine over off the UI thread, then on it, hand the running machine to its
        // own window and close the floor.
        Task.Run(() =>
        {
            var machine = _floor.TakeOver(name);
            // The callback below receives only the two paths, not the machine object. Whatever the
            // new window starts from has to come through these saves, so they must finish before
            // it opens.
            CabinetBattery.Save(machine, bundle.BatteryPath);  // the new owner's start state on disk if we crash during the switch
            ResumeState.TrySave(machine, bundle.BatteryPath);  // hand-off seed resume too
            DispatcherQueue.TryEnqueue(() =>
            {
                // On the UI thread the order is: stop the rest of the floor, then the polling
                // timer, open the new window, and close this one. Stopping the timer first keeps
                // ticks from refreshing a floor whose machine has just left.
                _floor.Stop();
                _refreshTimer.Stop();
                _onPlayThis(bundle.BundlePath, bundle.BatteryPath);
                Close();
            });
        });
    }

    /// <summary>
    /// A user close stops the polling timer and a running floor (off the UI thread). After a
    /// take-over the timer is already stopped and the floor with it, so nothing is stopped twice.
    /// </summary>
    private void OnWindowClosed(object sender, WindowEventArgs args)
    {
        if (!_refreshTimer.IsEnabled) return;
        _refreshTimer.Stop();
        if (_started) Task.Run(_floor.Stop);
    }

    private void OnRefreshTick(object sender, object e)
    {
        RefreshRows();
    }

    private void RefreshRows()
    {
        // Keep the floor's machine ownership in sync before reading each machine's status.
        _floor.RefreshOwnership();
        foreach (var status in _floor.Snapshot())
        {
            var row = _rows.FirstOrDefault(r => r.Name == status.Name);
            row?.UpdateFrom(status);
        }
    }
}

/// <summary>
/// Counts fetches at a few fixed program-counter values and turns writes to fixed addresses into
/// per-class and per-command script start and completion totals. The class stores nothing until its
/// caller reports fetches and writes.
/// </summary>
internal sealed class RevMasterDiagnostics
{
    /// <summary>
    /// The initial mask is the baseline for transition detection. If it is nonzero, the first write
    /// of zero counts as a completion.
    /// </summary>
    internal RevMasterDiagnostics(byte initialScriptMask, Func<ushort, byte> readMemory)
    {
        _lastScriptMask = initialScriptMask;
        _readMemory = readMemory;
    }

    private readonly Func<ushort, byte> _readMemory;
    private byte _lastScriptMask;
    private bool _firstKillLatched;
    private readonly long[] _started = new long[4];
    private readonly long[] _completed = new long[4];
    /// <summary>
    /// Commands come from a written byte, so 256 slots cover every value. A command of -1 is never
    /// used as an index.
    /// </summary>
    private readonly long[] _startedByCommand = new long[256];
    private readonly long[] _completedByCommand = new long[256];
    /// <summary>
    /// -1 means no command has been recorded since the last script start or the last fetch at
    /// 0x0E00.
    /// </summary>
    private int _pendingCommand = -1;
    private int _activeCommand = -1;

    internal ReadOnlySpan<long> Started => _started;
    internal ReadOnlySpan<long> Completed => _completed;
    internal ReadOnlySpan<long> StartedByCommand => _startedByCommand;
    internal ReadOnlySpan<long> CompletedByCommand => _completedByCommand;
    internal long Op39Receipts { get; private set; }
    internal long DeadLoop16C7 { get; private set; }
    internal long PollKillJump0DC6 { get; private set; }
    internal long ExchangeKillJump0DFD { get; private set; }
    internal bool HasFirstKillSnapshot => _firstKillLatched;
    internal byte FirstKillE737 { get; private set; }
    internal byte FirstKillE738 { get; private set; }
    internal byte FirstKillE739 { get; private set; }
    internal byte FirstKillE354 { get; private set; }
    internal byte FirstKillE741 { get; private set; }
    internal byte FirstKillE72F0 { get; private set; }
    internal byte FirstKillE72F1 { get; private set; }
    internal byte FirstKillE72F2 { get; private set; }
    internal byte FirstKillE72F3 { get; private set; }

    internal void ObserveFetch(ushort pc)
    {
        if (pc == 0x0DC6)
        {
            PollKillJump0DC6++;
        }
        else if (pc == 0x0DFD)
        {
            ExchangeKillJump0DFD++;
        }
        else if (pc == 0x16C7)
        {
            DeadLoop16C7++;
            // Memory is read only on the first fetch at 0x16C7. Later fetches there only add to
            // the count, so the snapshot keeps the values from that first moment.
            if (!_firstKillLatched)
            {
                LatchFirstKill();
            }
        }

        // This check is separate from the chain above. A fetch at 0x0E00 drops any command
        // recorded by a handler write that hasn't yet started a script.
        if (pc == 0x0E00)
        {
            _pendingCommand = -1;
        }
    }

    private void LatchFirstKill()
    {
        _firstKillLatched = true;
        FirstKillE737 = _readMemory(59191);  // 0xE737
        FirstKillE738 = _readMemory(59192);  // 0xE738
        FirstKillE739 = _readMemory(59193);  // 0xE739
        FirstKillE354 = _readMemory(58196);  // 0xE354
        FirstKillE741 = _readMemory(59201);  // 0xE741
        FirstKillE72F0 = _readMemory(59183); // 0xE72F
        FirstKillE72F1 = _readMemory(59184); // 0xE730
        FirstKillE72F2 = _readMemory(59185); // 0xE731
        FirstKillE72F3 = _readMemory(59186); // 0xE732
    }

    internal void ObserveWrite(ushort address, byte value, ushort pc)
    {
        if (address == 0xE741)
        {
            // A write of 0x39 from 0x1695 is counted as a receipt and never recorded as a pending
            // command. Any other value written from 0x1695 is ignored, because 0x1695 isn't in the
            // handler list.
            if (pc == 0x1695 && value == 0x39) // op39 receipt
            {
                Op39Receipts++;
            }
            else if (IsSpinHandler(pc))
            {
                _pendingCommand = value;
            }
        }
        else if (address == 0xE4F9) // script mask
        {
            ObserveScriptMask(value);
        }
    }

    private void ObserveScriptMask(byte value)
    {
        // Only edges are counted. Example: mask writes 0, 5, 7, 0 give one start when 0 becomes 5
        // and one completion when 7 becomes 0. The change from 5 to 7 counts nothing.
        if (_lastScriptMask == 0 && value != 0)
        {
            _activeCommand = _pendingCommand;
            var commandClass = CommandClass(_activeCommand);
            _started[commandClass]++;
            if (_activeCommand >= 0)
            {
                _startedByCommand[_activeCommand]++;
            }
            _pendingCommand = -1;
        }
        else if (_lastScriptMask != 0 && value == 0)
        {
            // A completion is classed by the command that started the script, not by any command
            // recorded since. A completion with no known start goes to class 2.
            var commandClass = CommandClass(_activeCommand);
            _completed[commandClass]++;
            if (_activeCommand >= 0)
            {
                _completedByCommand[_activeCommand]++;
            }
            _activeCommand = -1;
        }
        _lastScriptMask = value;
    }

    /// <summary>
    /// Example: command 0x10 gives class 0, 0x35 gives class 1, -1 gives class 2, and 0x20 or 0x39
    /// give class 3. The result is always between 0 and 3, which matches the four-slot arrays.
    /// </summary>
    private static int CommandClass(int command) =>
        command is >= 0x0B and <= 0x18 ? 0 :
        command is >= 0x33 and <= 0x38 ? 1 :
        command < 0 ? 2 :
        3;

    /// <summary>
    /// Only writes to 0xE741 from one of these fifteen program-counter values are recorded as
    /// pending commands.
    /// </summary>
    private static bool IsSpinHandler(ushort pc) => pc is 0x13C3 or 0x13F5 or 0x1427 or 0x145A
        or 0x148C or 0x14AB or 0x14C9 or 0x14E7 or 0x1505 or 0x15D5 or 0x15F5 or 0x1615
        or 0x1635 or 0x1655 or 0x1675;
}
