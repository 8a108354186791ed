/*
 * STAND-IN for the machine engine: this file executes no ROM code, and its status text says so.
 * EmulatorHost is the program's handle on one running machine. The real host runs the ROM on an
 * emulated CPU; this one loads the ROM files it is given (name, size, bytes and SHA-256 computed
 * from them), holds everything the program reads and writes (buttons, coins and credit, meters,
 * operator and DIP switches and the DIP plan derived from the ROM profile, pause/turbo/sound and
 * the George settings) and answers from that state. Lamps stay off and reels at rest because
 * nothing drives them. The emulated clock runs while the machine is started and not paused;
 * snapshots carry its time and a fresh one is published each 20 ms frame of it. Battery RAM is
 * loaded from and saved to the battery path it is given; battery snapshots and save states are
 * bytes of the held state and restore it. Button presses and coins go to the play-session log
 * channel, George engaging and letting go to the George channel (through LogManager, so only a
 * channel that is on takes them); no ROM runs, so the sound, alarm, glyph and game-enable channels
 * take nothing.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Dorroren.Core;
using Dorroren.Core.Roms;
using Dorroren.Core.Soak;
using Dorroren.Core.Storage;

namespace Dorroren.WinUI;

/// <summary>Stand-in for the host of one emulated machine; holds its state and runs no ROM code.</summary>
public sealed partial class EmulatorHost : IDisposable
{
    private const string StandInNote = "Stand-in engine: no ROM code runs";

    /// <summary>One 50 Hz frame of emulated time: while the machine runs, a snapshot is published at least this often.</summary>
    private const long FrameUs = 20_000;

    private readonly object _sync = new();
    private readonly Machine _machine;
    private readonly byte[]? _gameRom;
    private readonly Dictionary<OperatorSwitch, bool> _operatorSwitches = [];
    private readonly List<(EmulatorHost Host, int Number)> _clubStations = [];
    /// <summary>The emulated clock: runs while the machine is started and not paused.</summary>
    private readonly Stopwatch _runClock = new();
    private CabinetSnapshot? _snapshot;
    private long _snapshotVersion = -1;
    private long _refreshes;
    private long _hostVersion;
    private bool _started, _paused, _disposed, _ownsBattery = true, _simulateLowCash;
    private int _currentLosingStreak, _longestLosingStreak;
    private bool _clubGrouped, _osrRing;

    /// <param name="gameRom">The game ROM image; null starts an empty machine with no ROM.</param>
    /// <param name="soundRom">The sound ROM image, when the machine has one.</param>
    /// <param name="batteryPath">The battery file this machine loads and saves.</param>
    /// <param name="profile">What the program knows about the ROM; null for an unknown ROM.</param>
    /// <param name="dipSwitches">The DIP switches to start with; null keeps the battery's.</param>
    /// <param name="gamePageBRom">The second page of a paged game ROM, when there is one.</param>
    public EmulatorHost(byte[]? gameRom, byte[]? soundRom, string batteryPath, RomProfile? profile, byte? dipSwitches, byte[]? gamePageBRom)
    {
        _gameRom = gameRom;
        Profile = profile ?? new RomProfile { Name = "Unknown ROM", ModelName = "Unknown ROM" };
        _machine = new Machine(gameRom ?? [], Profile, soundRom, gamePageBRom);
        BatteryPath = batteryPath;
        RomName = Profile.Hardware?.Rom is { Length: > 0 } file ? file : Profile.Name;
        RomSha = gameRom is null ? "" : _machine.RomSha;
        BaseDipPlan = Profile.Dip;
        DipPlan = BaseDipPlan;
        OperatorSwitches = StandInSwitchMap();
        BatteryNotice = CabinetBattery.Load(_machine, batteryPath);
        if (dipSwitches is { } dip) _machine.DipSwitches.LoadByte(dip);
    }

    // ---- identity ----

    /// <summary>The game ROM's file name (from the profile's hardware block, else the profile name).</summary>
    public string RomName { get; }

    /// <summary>SHA-256 of the game ROM bytes, lower-case hex; empty when no ROM was given.</summary>
    public string RomSha { get; }

    /// <summary>The game ROM bytes as loaded.</summary>
    public ReadOnlyMemory<byte> RomImage => _machine.GameRom;

    public RomProfile Profile { get; }
    public Cabinet Cabinet => Profile.Cabinet;

    /// <summary>Payout slides follow the bank display: Metric cabinets whose profile names a bank display cell.</summary>
    public bool SlideFromBankDisplay => Profile.Cabinet == Cabinet.Metric && Profile.GeorgeCells.BankDisplayCell is not null;

    /// <summary>Payout slides are counted from collection tubes; the stand-in models no tubes.</summary>
    public bool PayoutFromTubes => false;

    public LampMap Lamps => Profile.Lamps;
    public SymbolPlan Symbols => Profile.Symbols;

    /// <summary>The profile's reel bands, or blank strips of 16 symbols over the profile's steps per revolution.</summary>
    public ReelBands ReelBands => Profile.ReelBands ?? new ReelBands
    {
        SymbolsPerReel = 16,
        StepsPerSymbol = Profile.StepsPerRevolution / 16.0,
    };

    public bool ReelMultiStepDecode => Profile.MultiStepCoilDecode;

    /// <summary>Crisp reel landing; nothing in the profile asks for it.</summary>
    public bool ReelCrispLanding => false;

    /// <summary>The folder the battery lives in; DIP verification reports go under it.</summary>
    public string Root => Path.GetDirectoryName(Path.GetFullPath(BatteryPath)) ?? ".";

    /// <summary>True when the battery lives in the temporary folder, so nothing of the session is kept.</summary>
    public bool IsScratchSession => Path.GetFullPath(BatteryPath).StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase);

    // ---- run state ----

    public void Start()
    {
        lock (_sync) { _started = true; if (!_paused) _runClock.Start(); Changed(); }
    }

    public bool Paused
    {
        get => _paused;
        set
        {
            lock (_sync)
            {
                _paused = value;
                if (value) _runClock.Stop();
                else if (_started) _runClock.Start();
                Changed();
            }
        }
    }

    public bool Turbo { get; set; }

    /// <summary>Turbo in force: asked for, running and not paused.</summary>
    public bool EffectiveTurbo => Turbo && _started && !_paused;

    /// <summary>The machine's own sound output (Machine > Sound); the machine-sound mixer has its own switch.</summary>
    public bool SoundEnabled { get; set; } = true;

    /// <summary>Status-bar text: what is loaded and that nothing runs it.</summary>
    public string Status
    {
        get
        {
            var rom = _gameRom is null
                ? "no ROM loaded"
                : string.Create(CultureInfo.InvariantCulture, $"{RomName} ({_gameRom.Length:N0} bytes)");
            var state = !_started ? "not started" : _paused ? "paused" : "idle";
            return string.Create(CultureInfo.InvariantCulture,
                $"{StandInNote}. {rom}, {state}, credit {_machine.CreditPence}p, {_machine.GamesPlayed} games played.");
        }
    }

    /// <summary>The sound chip's state for the sound log; the stand-in has no sound chip.</summary>
    public string? OkiStateLine => "sound chip: none (stand-in engine)";

    /// <summary>Machine sounds (coins, hopper, reels) mixed for output.</summary>
    public MachineSoundMixer MachineSounds { get; } = new();

    /// <summary>Called when a coin is refused.</summary>
    public Action? CoinRefused { get; set; }

    /// <summary>Soft reboot: buttons released, lamps off, reels at rest; RAM and meters kept.</summary>
    public void Reset()
    {
        lock (_sync)
        {
            foreach (var b in _machine.HeldButtons.ToArray()) _machine.ReleaseButton(b);
            Array.Clear(_machine.Lamps);
            Array.Clear(_machine.ReelPositions);
            Changed();
        }
    }

    /// <summary>Cold boot with RAM cleared: meters, cash position and losing streaks start from zero.</summary>
    public void ClearRamAndReset()
    {
        lock (_sync) { _machine.ClearRam(); _currentLosingStreak = _longestLosingStreak = 0; Changed(); }
    }

    // ---- input ----

    public void PressButton(CabinetButton button)
    {
        lock (_sync) _machine.PressButton(button);
        Log(LogChannel.PlaySession, $"press,{button}");
    }

    public void ReleaseButton(CabinetButton button)
    {
        lock (_sync) _machine.ReleaseButton(button);
    }

    /// <summary>Inserts a coin; a coin the machine's loom does not take is refused and <see cref="CoinRefused"/> is called.</summary>
    public void InsertCoin(CoinDenomination coin)
    {
        bool accepted;
        lock (_sync) accepted = _machine.InsertCoin(coin);
        Log(LogChannel.PlaySession, $"{(accepted ? "coin" : "coin-refused")},{coin}");
        if (!accepted) CoinRefused?.Invoke();
    }

    public OperatorSwitchMap OperatorSwitches { get; }

    /// <summary>
    /// The stand-in's own switch input: one bit per switch in the enum's order, the door switch on
    /// port 1 (so its defeat key is offered) and the rest on port 0. Door defeat is a key on the
    /// door switch, not a line of its own; no top-up switch is fitted, so the hopper is refilled
    /// through the model (RefloatHopperModelOnly).
    /// </summary>
    private static OperatorSwitchMap StandInSwitchMap()
    {
        var lines = new Dictionary<OperatorSwitch, OperatorSwitchLine>();
        foreach (var s in Enum.GetValues<OperatorSwitch>().Distinct())
            if (s is not (OperatorSwitch.DoorDefeat or OperatorSwitch.HopperTopUp))
                lines[s] = new OperatorSwitchLine(s == OperatorSwitch.DoorOpen ? 1 : 0, (byte)(1 << (int)s));
        return new OperatorSwitchMap(lines);
    }

    public bool GetOperatorSwitch(OperatorSwitch which)
    {
        lock (_sync) return _operatorSwitches.TryGetValue(which, out var on) && on;
    }

    public void SetOperatorSwitch(OperatorSwitch which, bool value)
    {
        lock (_sync) { _operatorSwitches[which] = value; Changed(); }
    }

    /// <summary>Refills the hopper model to its float (the profile's float coins at £1 each).</summary>
    public void RefloatHopperModelOnly()
    {
        lock (_sync) { _machine.HopperLevelPence = Profile.HopperFloatCoins * 100L; Changed(); }
    }

    public bool EmulateHopperLevels { get; set; }

    /// <summary>When set, the hopper reads as empty (from the next snapshot on).</summary>
    public bool SimulateLowCash
    {
        get => _simulateLowCash;
        set { lock (_sync) { _simulateLowCash = value; Changed(); } }
    }

    public void EmptyCashbox()
    {
        lock (_sync) { _machine.CashboxPence = 0; Changed(); }
    }

    // ---- meters ----

    public (int gamesPlayed, long winningsTenP) CaptureMeterState()
    {
        lock (_sync) return (_machine.GamesPlayed, _machine.WinningsTenP);
    }

    public void ResetLosingStreak()
    {
        lock (_sync) { _currentLosingStreak = _longestLosingStreak = 0; Changed(); }
    }

    public void RestoreLosingStreak(int current, int longest)
    {
        lock (_sync) { _currentLosingStreak = current; _longestLosingStreak = longest; Changed(); }
    }

    // ---- snapshot ----

    /// <summary>
    /// The state as the views draw it, stamped with the emulated time. The same instance comes back
    /// until something changes or, while the machine runs, the next frame of emulated time begins.
    /// </summary>
    public bool TryCaptureSnapshot(out CabinetSnapshot snapshot)
    {
        lock (_sync)
        {
            var version = _machine.Version + _hostVersion;
            var emulatedUs = (long)_runClock.Elapsed.TotalMicroseconds;
            if (_snapshot is null || version != _snapshotVersion || emulatedUs / FrameUs != _snapshot.EmulatedUs / FrameUs)
            {
                _snapshot = BuildSnapshot(emulatedUs);
                _snapshotVersion = version;
            }
            snapshot = _snapshot;
            return true;
        }
    }

    private CabinetSnapshot BuildSnapshot(long emulatedUs)
    {
        var m = _machine;
        var dips = SnapshotDipSwitches();
        var bands = ReelBands;
        var symbols = new ReelSymbol[m.ReelPositions.Length];
        for (var r = 0; r < symbols.Length; r++)
            symbols[r] = bands.SymbolAt(r, bands.StepsPerSymbol > 0 ? (int)(m.ReelPositions[r] / bands.StepsPerSymbol) : 0);
        var price = PricePence(DipPlan.Cost(dips));
        return new CabinetSnapshot(
            Columns: new byte[16], Strobes: new byte[16], Lamps: (byte[])m.Lamps.Clone(), ReelPositions: (int[])m.ReelPositions.Clone(),
            EmulatedUs: emulatedUs, HoldLamps: new bool[3], ReelsLocked: new bool[m.ReelPositions.Length], NudgeOffered: false, HoldOffered: false,
            SpinTrigger: 0, CashMeter: m.CashInTenP, Bank: m.CreditPence, CashOut: m.CashOutTenP, TokensIn: m.TokensInTenP,
            TokensOut: m.TokensOutTenP, Refills: m.RefillsTenP, WinLineSymbols: symbols, WinLineIndex: -1, WinLineNoWin: 0,
            DipSwitches: (byte)(dips.PackedValue ?? 0), CoinsValidated: m.CoinsValidated, CoinsToHopper: 0, CoinsToCashbox: m.CoinsToCashbox,
            CoinsReturned: m.CoinsReturned, HopperCoinsPaid: 0, HopperMotorOn: false, TokenHopperCoinsPaid: 0, TokenHopperMotorOn: false,
            Refreshes: ++_refreshes, IsStable: true, GamesPlayed: m.GamesPlayed, StakePence: price, TargetPercent: DipPlan.Percent(dips),
            HopperLevelPence: _simulateLowCash ? 0 : m.HopperLevelPence, CashboxPence: m.CashboxPence, TokenHopperLevelPence: null,
            CoinDivertToCashbox: true, WageredTenP: m.WageredTenP, WinningsTenP: m.WinningsTenP, ReelsHeld: false, HoldLampFlashOn: false,
            Compensator: null, PricePence: price)
        {
            CurrentLosingStreak = _currentLosingStreak,
            LongestLosingStreak = _longestLosingStreak,
        };
    }

    /// <summary>Pence in a cost label such as "20p" or "£1"; 0 when the label names no price.</summary>
    internal static int PricePence(string label)
    {
        var t = label.Trim();
        if (t.StartsWith('£') && decimal.TryParse(t[1..].Split(' ')[0], NumberStyles.Number, CultureInfo.InvariantCulture, out var pounds))
            return (int)(pounds * 100);
        var digits = new string(t.TakeWhile(char.IsDigit).ToArray());
        return digits.Length > 0 && t[digits.Length..].StartsWith('p') ? int.Parse(digits, CultureInfo.InvariantCulture) : 0;
    }

    private void Changed() => _hostVersion++;

    // ---- battery, save states, resume ----

    public string BatteryPath { get; }

    /// <summary>What went wrong loading the battery; null when it loaded or there was none yet.</summary>
    public string? BatteryNotice { get; }

    public bool BatterySaveOnDisposeSuppressed { get; private set; }

    public void SuppressBatterySaveOnDispose() => BatterySaveOnDisposeSuppressed = true;

    public void SaveBatteryNow()
    {
        lock (_sync) if (_ownsBattery) CabinetBattery.Save(_machine, BatteryPath);
    }

    /// <summary>Writes the battery as it is now to a snapshot's own battery file.</summary>
    public void SaveBatterySnapshot(string snapshotBatteryPath)
    {
        lock (_sync) CabinetBattery.Save(_machine, snapshotBatteryPath);
    }

    /// <summary>
    /// Loads a snapshot's battery file and puts the meters back to what the snapshot recorded. The
    /// DIP switches are hardware, not battery, so they stay as they are set now.
    /// </summary>
    public void RestoreBatterySnapshot(string path, int gamesPlayed, long winningsTenP)
    {
        lock (_sync)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("The snapshot's battery file is missing.", path);
            var dip = (byte)(_machine.DipSwitches.PackedValue ?? 0);
            if (CabinetBattery.Load(_machine, path) is { } notice) throw new InvalidDataException(notice);
            _machine.DipSwitches.LoadByte(dip);
            _machine.GamesPlayed = gamesPlayed;
            _machine.WinningsTenP = winningsTenP;
            Changed();
        }
    }

    /// <summary>Saves the battery now and stops this host from writing it again (another process takes it over).</summary>
    public void ReleaseBatteryOwnership()
    {
        lock (_sync)
        {
            if (_ownsBattery) CabinetBattery.Save(_machine, BatteryPath);
            _ownsBattery = false;
        }
    }

    public byte[] CaptureSaveState()
    {
        lock (_sync) return _machine.WriteState();
    }

    /// <returns>Null when the state was mounted, otherwise why it does not fit this machine.</returns>
    public string? RestoreSaveState(byte[] state, int gamesPlayed, long winningsTenP)
    {
        lock (_sync)
        {
            var reason = _machine.ReadState(state);
            if (reason is not null) return reason;
            _machine.GamesPlayed = gamesPlayed;
            _machine.WinningsTenP = winningsTenP;
            Changed();
            return null;
        }
    }

    /// <summary>When set, the exact state is kept beside the battery on dispose and resumed next time.</summary>
    public bool SaveResumeStateOnFinish { get; set; }

    public string? ResumeNotice { get; private set; }

    public bool TryRestoreResumeState()
    {
        lock (_sync)
        {
            var reason = ResumeState.TryLoad(_machine, BatteryPath);
            if (reason is null) { Changed(); return true; }
            ResumeNotice = reason.Length == 0 ? null : "The saved session could not be resumed: " + reason;
            return false;
        }
    }

    /// <summary>Rewind needs a recorded history of frames; the stand-in records none, so it is refused.</summary>
    public bool RequestMachineRewind() => false;

    public void ReleaseMachineRewind() { }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            DisengageGeorge();
            if (_ownsBattery && !BatterySaveOnDisposeSuppressed)
            {
                CabinetBattery.Save(_machine, BatteryPath);
                if (SaveResumeStateOnFinish) ResumeState.TrySave(_machine, BatteryPath);
            }
        }
    }

    // ---- log channels ----

    /// <summary>One line at a time across hosts, so stations of a club share a channel's file.</summary>
    private static readonly object LogSync = new();

    /// <summary>
    /// Appends one time-stamped line to a log channel through <see cref="LogManager"/> (play-session
    /// lines as CSV); a channel that is off takes nothing.
    /// </summary>
    private void Log(LogChannel channel, string text)
    {
        var stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        lock (LogSync)
        {
            using var writer = LogManager.OpenWriter(channel, RomName);
            writer?.WriteLine(channel == LogChannel.PlaySession ? $"{stamp},{text}" : $"{stamp} {text}");
        }
    }

    // ---- diagnostics ----

    public CpuIntrospection GetCpu()
    {
        lock (_sync) return new CpuIntrospection(RomSha, (byte)(_machine.DipSwitches.PackedValue ?? 0), (byte[])_machine.Ram.Clone());
    }

    /// <summary>Writes the ROM identity, switches, meters and a hex dump of the battery RAM.</summary>
    public void DumpDiagnostics(string path)
    {
        var sb = new StringBuilder();
        lock (_sync)
        {
            var m = _machine;
            sb.AppendLine(Status);
            sb.AppendLine(CultureInfo.InvariantCulture, $"ROM {RomName}  SHA-256 {RomSha}  {m.GameRom.Length} bytes");
            sb.AppendLine(CultureInfo.InvariantCulture, $"DIP 0x{m.DipSwitches.PackedValue ?? 0:X2}  held [{string.Join(",", m.HeldButtons)}]");
            sb.AppendLine(CultureInfo.InvariantCulture,
                $"credit {m.CreditPence}p  games {m.GamesPlayed}  wagered {m.WageredTenP}  won {m.WinningsTenP}  coins {m.CoinsValidated} in, {m.CoinsReturned} returned");
            for (var a = 0; a < m.Ram.Length; a += 16)
                sb.AppendLine(CultureInfo.InvariantCulture, $"{a:X4}: {Convert.ToHexString(m.Ram, a, 16)}");
        }
        File.WriteAllText(path, sb.ToString());
    }
}
