/*
 * Turns the difference between two successive cabinet snapshots into machine sounds and logs each
 * decision to a capped file. Update is the single entry point. It re-baselines on the first
 * snapshot, on any counter that fell, and under turbo. Otherwise it fires capped one-shots for the
 * coin counters, queues hopper coins and payout slides and releases at most one of each per
 * spacing interval, and keeps the hopper-motor and reel-spin loops in step with the snapshot.
 * Queued sounds only drain when Update is called, so their pacing follows snapshot arrival.
 * MachineSoundProbe is static, so every director and NotifyCoinRefused write through its single
 * lock.
 */
using System;
using System.Diagnostics;
using System.IO;
using Dorroren.Core;

namespace Dorroren.WinUI;

/// <summary>
/// Watches successive <see cref="CabinetSnapshot"/>s, compares their cumulative
/// counters to the previous snapshot, and triggers sounds off the differences.
/// One-shot samples go through <see cref="MachineSoundMixer.PlayOneShot"/> and the
/// hopper-motor / reel-spin loops through <see cref="MachineSoundMixer.StartLoop"/>,
/// so they mix freely with the game's own audio and with each other.
/// </summary>
internal sealed class MachineSoundDirector
{
    // Upper bound on queued hopper coins, so a large payout captured in one step
    // does not turn into a long noise burst.
    private const int MaxPendingHopperCoins = 6;

    private readonly MachineSoundMixer _mixer;
    private readonly MachineSoundBank _bank;
    // The loaded machine, for the sound triggers whose source differs per cabinet
    // family. Coin, hopper and reel triggers fire for every family.
    private readonly Cabinet _cabinet;

    // Payout slides are counted from the collection tubes' paid counters when set;
    // otherwise the cabinet family decides (bank display or dispense counters).
    private readonly bool _payoutFromTubes;
    /// <summary>
    /// Last tube paid counters seen on the tube path; compared against the snapshot rather than
    /// _previous, and only meaningful once _tubeBaselineSet is true.
    /// </summary>
    private long _prevCashTubeCoins;
    private long _prevTokenTubeCoins;
    /// <summary>
    /// Cleared by Rebaseline, so the next tube-path update takes the current counters as its
    /// baseline and queues nothing for them.
    /// </summary>
    private bool _tubeBaselineSet;
    /// <summary>
    /// Null until the first Update; that call only records a baseline.
    /// </summary>
    private CabinetSnapshot? _previous;
    /// <summary>
    /// Last logged state of each loop; used only to log transitions, since the mixer is told the
    /// loop state on every update.
    /// </summary>
    private bool _hopperLoopOn;
    private bool _reelLoopOn;

    // Loop identities handed to the mixer's StartLoop / StopLoop.
    private readonly object _hopperLoopKey = new();
    private readonly object _reelLoopKey = new();

    // Set from the latest Update; read by NotifyCoinRefused from another thread.
    private volatile bool _turbo;

    // Queued slide sounds, drained at most one per SlideIntervalTicks, so many coins
    // in one step play as a paced run rather than stacked overlaps.
    private int _pendingPoundSlides;
    private int _pendingTokenSlides;
    /// <summary>
    /// long.MinValue marks "no slide yet", so the first queued slide plays without waiting.
    /// </summary>
    private long _lastSlideTick = long.MinValue;

    // Reel-loop release hold: the loop keeps running this long past the last observed
    // reel-position change. Any arriving position change resets the clock.
    private long _lastReelMovementTick = long.MinValue;

    // State log: one line every few seconds separates "the machine is idle" from
    // "the mixer went quiet".
    private long _lastStateLogTick = long.MinValue;

    // Reel-loop gate: the spin loop only runs once a reel-position change has been
    // seen since the last baseline.
    private bool _reelsHaveMoved;

    // Hopper coins paid queue here and drain one HopperCoin per
    // HopperCoinIntervalTicks, capped at MaxPendingHopperCoins.
    private int _pendingHopperCoins;
    private long _lastHopperCoinTick = long.MinValue;

    // Bank-display pound slide: while the bank display's value steps down, each
    // decrease plays a pound slide. Displays that don't decode are skipped.
    private readonly bool _slideFromBankDisplay;
    /// <summary>
    /// -1 means no decoded display value yet, so the first readable value only sets the reference
    /// and plays nothing.
    /// </summary>
    private int _prevBankDisplay = -1;

    // Minimum spacing between slide sounds (0.18s).
    private static readonly long SlideIntervalTicks = Stopwatch.Frequency * 180 / 1000;

    // How long after the last observed movement the reel loop keeps playing before
    // it releases the motor sound (0.3s).
    private static readonly long ReelHoldTicks = Stopwatch.Frequency * 300 / 1000;

    // Minimum spacing between hopper-coin sounds (0.14s).
    private static readonly long HopperCoinIntervalTicks = Stopwatch.Frequency * 140 / 1000;

    internal MachineSoundDirector(MachineSoundMixer mixer, MachineSoundBank bank, Cabinet cabinet, bool slideFromBankDisplay = false, bool payoutFromTubes = false)
    {
        _mixer = mixer;
        _bank = bank;
        _cabinet = cabinet;
        _slideFromBankDisplay = slideFromBankDisplay;
        _payoutFromTubes = payoutFromTubes;
    }

    /// <summary>
    /// Optional one-line tail appended to the 5s state probe — the hosting shell's
    /// current inputs, for diagnosing "silence == machine idle" vs "silence == a
    /// source is off".
    /// </summary>
    public Func<string>? ExtraStateProvider { get; set; }

    /// <summary>
    /// The host reported its own coin refusal: play the refused-coin clank, unless
    /// the last update ran under turbo.
    /// </summary>
    public void NotifyCoinRefused()
    {
        // The log line is written even when turbo suppresses the sound, so a refusal still shows
        // up in the probe log.
        MachineSoundProbe.Log("trigger: coin-refused (slot)" + (_turbo ? " suppressed by turbo" : ""));
        if (!_turbo)
        {
            Play(_bank.CoinRejected);
        }
    }

    /// <summary>
    /// Diffs this snapshot against the previous one and plays whatever happened in
    /// between: coin-in, coin-drop and coin-reject one-shots, queued hopper coins,
    /// the hopper-motor and reel-spin loops, and payout slides. The first snapshot,
    /// or one whose counters fell, only sets a new baseline; under turbo all loops
    /// stop and the queues are cleared.
    /// </summary>
    public void Update(CabinetSnapshot snap, bool turbo)
    {
        // One timestamp is shared by every pacing check in this update, so the queues and the reel
        // hold measure against the same instant.
        long now = Stopwatch.GetTimestamp();
        // Stored before any early return so NotifyCoinRefused, on another thread, sees this
        // update's turbo state.
        _turbo = turbo;
        // A fallen counter would give negative deltas; re-baselining instead drops all queued
        // sounds and stops the loops rather than playing anything for the jump.
        if (_previous is null || HasNegativeDelta(_previous, snap))
        {
            MachineSoundProbe.Log(_previous is null ? "director: first snapshot, baseline set" : "director: counter fell, re-baselined");
            Rebaseline(snap);
            StopLoops();
            return;
        }

        // Throttled to one line per five seconds of Stopwatch time; the first update after
        // construction always logs.
        if (_lastStateLogTick == long.MinValue || now - _lastStateLogTick >= Stopwatch.Frequency * 5)
        {
            _lastStateLogTick = now;
            string extra = "";
            // Exceptions are swallowed so a throwing provider cannot stop the sound diffing below.
            try
            {
                string? tail = ExtraStateProvider?.Invoke();
                if (!string.IsNullOrEmpty(tail))
                {
                    extra = " " + tail;
                }
            }
            catch
            {
                // A failing provider only costs the diagnostic tail.
            }

            MachineSoundProbe.Log($"state: enabled={_mixer.Enabled} voicesStarted={_mixer.VoicesStarted} " +
                $"buffersMixed={_mixer.BuffersMixed} buffersSuppressed={_mixer.BuffersSuppressed} " +
                $"turbo={turbo} cabinet={_cabinet}{extra}");
        }

        // The local keeps the prior snapshot for the deltas while _previous already advances, so
        // every path below, turbo included, leaves the current snapshot as the next baseline.
        CabinetSnapshot previous = _previous;
        _previous = snap;
        // Under turbo every snapshot becomes a fresh baseline, so coins counted during turbo are
        // never played when turbo ends.
        if (turbo)
        {
            StopLoops();
            Rebaseline(snap);
            return;
        }

        // Caps per update are 3 plays for coin-in and coin-drop and 8 for reject, however large
        // the jump; for example, 5 coins to the hopper in one step play 3 times but log x5.
        PlayIncrement("coin-in", _bank.CoinIn, snap.CoinsToHopper - previous.CoinsToHopper, 3);
        PlayIncrement("coin-drop", _bank.CoinDropping, snap.CoinsToCashbox - previous.CoinsToCashbox, 3);
        PlayIncrement("coin-reject", _bank.CoinRejected, snap.CoinsReturned - previous.CoinsReturned, 8);

        // Cash and token hopper payouts share one queue and one HopperCoin sample.
        long hopperCoins = (snap.HopperCoinsPaid - previous.HopperCoinsPaid) +
            (snap.TokenHopperCoinsPaid - previous.TokenHopperCoinsPaid);
        if (hopperCoins > 0)
        {
            MachineSoundProbe.Log($"trigger: hopper-coin x{hopperCoins}");
            // For example, 4 pending plus 10 new gives min(14, 6) = 6; the excess is dropped, not
            // deferred.
            _pendingHopperCoins = (int)Math.Min(_pendingHopperCoins + hopperCoins, MaxPendingHopperCoins);
        }

        // Releases at most one hopper coin per update, and only 0.14s after the last; six queued
        // coins take at least five intervals (about 0.7s) and only advance while updates keep
        // arriving.
        if (_pendingHopperCoins > 0 &&
            (_lastHopperCoinTick == long.MinValue || now - _lastHopperCoinTick >= HopperCoinIntervalTicks))
        {
            Play(_bank.HopperCoin);
            _pendingHopperCoins--;
            _lastHopperCoinTick = now;
        }

        // Either hopper's motor keeps the single hopper loop running.
        bool hopperMotorOn = snap.HopperMotorOn || snap.TokenHopperMotorOn;
        if (hopperMotorOn != _hopperLoopOn)
        {
            _hopperLoopOn = hopperMotorOn;
            MachineSoundProbe.Log("trigger: hopper-motor loop " + (hopperMotorOn ? "ON" : "OFF"));
        }

        // Called on every update, not just on transitions, so the mixer gets the current state
        // each step; a missing sample stops the loop instead of starting it.
        SetLoop(_hopperLoopKey, _bank.HopperMotor, hopperMotorOn);

        // Exactly one payout-slide source applies: the tubes when enabled, otherwise, for Metric
        // cabinets, either the bank display or the dispense counters; other families play no
        // slides unless tubes are enabled.
        if (_payoutFromTubes)
        {
            // After construction or a re-baseline the tube counters are taken as they are, so both
            // deltas below are zero on this update.
            if (!_tubeBaselineSet)
            {
                _prevCashTubeCoins = snap.CashTubeCoinsPaid;
                _prevTokenTubeCoins = snap.TokenTubeCoinsPaid;
                _tubeBaselineSet = true;
            }

            long cashTubeDelta = snap.CashTubeCoinsPaid - _prevCashTubeCoins;
            long tokenTubeDelta = snap.TokenTubeCoinsPaid - _prevTokenTubeCoins;
            if (cashTubeDelta > 0)
            {
                MachineSoundProbe.Log($"trigger: pound-slide x{cashTubeDelta} (cash tube)");
                // Slides are queued without a cap and released by DrainSlideQueue.
                _pendingPoundSlides += (int)cashTubeDelta;
            }

            if (tokenTubeDelta > 0)
            {
                MachineSoundProbe.Log($"trigger: token-slide x{tokenTubeDelta} (token tube)");
                _pendingTokenSlides += (int)tokenTubeDelta;
            }

            _prevCashTubeCoins = snap.CashTubeCoinsPaid;
            _prevTokenTubeCoins = snap.TokenTubeCoinsPaid;
            // Draining runs on every tube-path update even with no new slides, so an existing
            // queue keeps playing out.
            DrainSlideQueue(now);
        }
        else if (_cabinet == Cabinet.Metric && _slideFromBankDisplay)
        {
            // Only stable snapshots are decoded; unstable or undecodable displays leave the
            // previous reading in place.
            if (snap.IsStable)
            {
                int bankDisplay = DecodeBankDisplay(snap.Strobes);
                if (bankDisplay >= 0)
                {
                    // Plays one immediate, unqueued slide per observed decrease, whatever its
                    // size; 12 then 9 plays once, and a rise only moves the reference.
                    if (_prevBankDisplay >= 0 && bankDisplay < _prevBankDisplay)
                    {
                        MachineSoundProbe.Log($"trigger: pound-slide (bank display {_prevBankDisplay}->{bankDisplay})");
                        Play(_bank.PoundSlide);
                    }

                    _prevBankDisplay = bankDisplay;
                }
            }
        }
        else if (_cabinet == Cabinet.Metric)
        {
            // Deltas are against the previous snapshot; HasNegativeDelta has already ruled out
            // negative values.
            long poundsDispensed = snap.PoundCoinsDispensed - previous.PoundCoinsDispensed;
            long tokensDispensed = snap.TokenCoinsDispensed - previous.TokenCoinsDispensed;
            if (poundsDispensed > 0)
            {
                MachineSoundProbe.Log($"trigger: pound-slide x{poundsDispensed} (payout slide)");
                _pendingPoundSlides += (int)poundsDispensed;
            }

            if (tokensDispensed > 0)
            {
                MachineSoundProbe.Log($"trigger: token-slide x{tokensDispensed} (payout slide)");
                _pendingTokenSlides += (int)tokensDispensed;
            }

            DrainSlideQueue(now);
        }

        // Compared element by element; a change in any reel position counts as movement.
        if (!snap.ReelPositions.AsSpan().SequenceEqual(previous.ReelPositions))
        {
            _lastReelMovementTick = now;
            _reelsHaveMoved = true;
        }

        // With the 0.3s hold, movement seen at time t keeps the loop on for updates up to t+0.3s
        // and turns it off after that unless another change arrives; it stays off until movement
        // is seen after a baseline.
        bool reelLoopOn = _reelsHaveMoved && !(now - _lastReelMovementTick > ReelHoldTicks);
        if (reelLoopOn != _reelLoopOn)
        {
            _reelLoopOn = reelLoopOn;
            MachineSoundProbe.Log("trigger: reel-spin loop " + (reelLoopOn ? "ON" : "OFF"));
        }

        SetLoop(_reelLoopKey, _bank.ReelSpin, reelLoopOn);
    }

    /// <summary>
    /// Resets every queue and gate so nothing from before the baseline plays, and makes the tube
    /// and bank-display references re-read from the next snapshot; it leaves the loops to its
    /// callers, which stop them.
    /// </summary>
    private void Rebaseline(CabinetSnapshot snap)
    {
        _previous = snap;
        _pendingPoundSlides = 0;
        _pendingTokenSlides = 0;
        _pendingHopperCoins = 0;
        _reelsHaveMoved = false;
        _lastReelMovementTick = long.MinValue;
        _prevBankDisplay = -1;
        _tubeBaselineSet = false;
    }

    /// <summary>
    /// Covers every cumulative counter the diffing uses, plus CoinsValidated and the nullable cash
    /// and token outs, which are only checked here.
    /// </summary>
    private static bool HasNegativeDelta(CabinetSnapshot previous, CabinetSnapshot current)
    {
        return current.CoinsValidated < previous.CoinsValidated
            || current.CoinsToHopper < previous.CoinsToHopper
            || current.CoinsToCashbox < previous.CoinsToCashbox
            || current.CoinsReturned < previous.CoinsReturned
            || current.HopperCoinsPaid < previous.HopperCoinsPaid
            || current.TokenHopperCoinsPaid < previous.TokenHopperCoinsPaid
            || NullableFell(previous.CashOut, current.CashOut)
            || NullableFell(previous.TokensOut, current.TokensOut)
            || current.CashTubeCoinsPaid < previous.CashTubeCoinsPaid
            || current.TokenTubeCoinsPaid < previous.TokenTubeCoinsPaid
            || current.PoundCoinsDispensed < previous.PoundCoinsDispensed
            || current.TokenCoinsDispensed < previous.TokenCoinsDispensed;
    }

    private static bool NullableFell(int? previous, int? current)
    {
        // A counter missing on either side never counts as a fall.
        return previous.HasValue && current.HasValue && current.Value < previous.Value;
    }

    /// <summary>
    /// Logs the full increment once, then plays the sample up to cap times within this update; a
    /// null sample is still logged, marked missing, and plays nothing.
    /// </summary>
    private void PlayIncrement(string name, short[]? sample, long increment, int cap)
    {
        if (increment > 0)
        {
            MachineSoundProbe.Log($"trigger: {name} x{increment}{(sample == null ? " (sample MISSING)" : "")}");
        }

        for (int i = 0; i < Math.Min(increment, cap); i++)
        {
            Play(sample);
        }
    }

    // Reads the display's digits, last strobe first; -1 when no digit is lit or a
    // lit position is not a decimal digit.
    private static int DecodeBankDisplay(byte[] strobes)
    {
        int value = 0;
        bool anyDigit = false;
        // Walks from the last strobe to the first, so the last strobe gives the most significant
        // digit; strobes decoding as '0','2','1' at indexes 0 to 2 give 120.
        for (int i = strobes.Length - 1; i >= 0; i--)
        {
            char digit = Display.DecodeDigit(strobes[i]);
            // Blank positions are skipped, so leading blanks and gaps do not change the value.
            if (digit == ' ')
            {
                continue;
            }

            if (digit < '0' || digit > '9')
            {
                return -1;
            }

            value = value * 10 + (digit - '0');
            anyDigit = true;
        }

        // An all-blank display returns -1 rather than 0.
        return anyDigit ? value : -1;
    }

    private void DrainSlideQueue(long now)
    {
        // The gate is shared by pound and token slides, so the two kinds together never play
        // closer than 0.18s apart.
        if (_lastSlideTick != long.MinValue && now - _lastSlideTick < SlideIntervalTicks)
        {
            return;
        }

        // Pound slides drain before any token slide, and at most one sound leaves the queue per
        // call.
        if (_pendingPoundSlides > 0)
        {
            MachineSoundProbe.Log($"trigger: pound-slide ({_pendingPoundSlides} pending)");
            Play(_bank.PoundSlide);
            _pendingPoundSlides--;
            _lastSlideTick = now;
            return;
        }

        if (_pendingTokenSlides > 0)
        {
            MachineSoundProbe.Log($"trigger: token-slide ({_pendingTokenSlides} pending)");
            Play(_bank.TokenSlide);
            _pendingTokenSlides--;
            _lastSlideTick = now;
        }
    }

    private void SetLoop(object key, short[]? sample, bool running)
    {
        if (running && sample != null)
        {
            _mixer.StartLoop(key, sample);
            return;
        }

        _mixer.StopLoop(key);
    }

    private void StopLoops()
    {
        _mixer.StopLoop(_hopperLoopKey);
        _mixer.StopLoop(_reelLoopKey);
    }

    private void Play(short[]? sample)
    {
        if (sample != null)
        {
            _mixer.PlayOneShot(sample);
        }
    }
}

/// <summary>
/// Capped diagnostic log for the machine sounds: writes machine-sounds.log next to
/// the executable, at most <see cref="MaxLines"/> lines per run.
/// </summary>
internal static class MachineSoundProbe
{
    /// <summary>
    /// Counts message lines only; the trailing cap notice is written once and not counted.
    /// </summary>
    private const int MaxLines = 400;
    private static readonly object SyncRoot = new();
    private static StreamWriter? _writer;
    private static int _lines;

    /// <summary>
    /// Opens once per process and truncates any earlier log; if the file cannot be opened, logging
    /// stays off for the whole run.
    /// </summary>
    static MachineSoundProbe()
    {
        try
        {
            _writer = new StreamWriter(
                Path.Combine(AppContext.BaseDirectory, "machine-sounds.log"),
                append: false) { AutoFlush = true };
        }
        catch
        {
            _writer = null;
        }
    }

    /// <summary>Appends a timestamped line to machine-sounds.log next to the exe.</summary>
    public static void Log(string message)
    {
        // The lock serialises callers from the update thread and from NotifyCoinRefused's thread.
        lock (SyncRoot)
        {
            if (_writer == null || _lines >= MaxLines)
            {
                return;
            }

            try
            {
                _writer.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {message}");
                _lines++;
                if (_lines == MaxLines)
                {
                    _writer.WriteLine("(probe line cap reached; further events not logged)");
                }
            }
            catch
            {
                // A write failure turns logging off for the rest of the run; it is not retried.
                _writer = null;
            }
        }
    }
}
