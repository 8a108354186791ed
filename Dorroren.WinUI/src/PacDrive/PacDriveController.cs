/*
 * Mirrors the emulator's lamp state onto a 16-output lamp board, using a 20 ms thread-pool timer.
 * Each tick takes a snapshot and builds the output mask and sends it. Lamp addresses are
 * re-resolved only when the host's lamp map object changes or settings were reapplied. One lock
 * guards the settings, the resolved cache and the logging state across Apply, Tick and Dispose,
 * while an interlocked flag drops a tick that overlaps a slower previous one. Connection changes
 * are logged as they are seen; output changes are logged at most once per 500 ms.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Dorroren.Core;

namespace Dorroren.WinUI.PacDrive;

/// <summary>
/// Drives a PacDrive board's outputs from the running game's lamp state:
/// a timer captures an emulator snapshot, resolves each configured slot
/// against the game's lamp map, sends the resulting 16-bit output mask and
/// logs connection and output changes.
/// </summary>
internal sealed class PacDriveController : IDisposable
{
    private const int PollMs = 20;
    private const int LogThrottleMs = 500;

    private readonly EmulatorHost _host;
    private readonly PacDriveHid _device = new(PacDriveProbe.Log);
    private readonly object _sync = new();
    private readonly Timer _timer;
    private PacDriveLampId[] _slots = PacDriveOutput.DefaultSlots();
    /// <summary>
    /// A cached address for each slot; null means the slot has no lamp on the current machine.
    /// </summary>
    private LampAddress?[] _resolved = new LampAddress?[PacDriveOutput.SlotCount];
    /// <summary>
    /// The lamp map that _resolved was built from; it is compared by reference, so a new map object
    /// triggers resolution, and so does null.
    /// </summary>
    private LampMap? _resolvedFor;
    private bool _enabled;
    private bool _lastConnected;
    /// <summary>
    /// Starts at 0, so an all-off mask is not logged until some other mask has been logged first.
    /// </summary>
    private ushort _lastLoggedMask;
    /// <summary>
    /// MinValue lets the first output change log at once.
    /// </summary>
    private DateTime _lastLog = DateTime.MinValue;
    private bool _disposed;
    private int _runningFlag; // skips a tick while the previous one is still running

    /// <summary>Applies the initial settings and starts the poll timer.</summary>
    public PacDriveController(EmulatorHost host, PacDriveSettings settings)
    {
        _host = host;
        // No other thread can see the object yet, and the timer starts only after the settings are
        // in place; its first tick runs 20 ms later.
        ApplySettingsLocked(settings);
        _timer = new Timer(_ => Tick(), null, PollMs, PollMs);
    }

    /// <summary>
    /// Applies new slot assignments and the enabled flag; switching the
    /// feature off drives all outputs off.
    /// </summary>
    public void Apply(PacDriveSettings settings)
    {
        lock (_sync)
        {
            bool was = _enabled;
            ApplySettingsLocked(settings);
            if (was && !_enabled)
            {
                // Tick sends nothing while disabled, so clear the outputs here.
                _device.AllOff();
                PacDriveProbe.Log("disabled; outputs cleared");
            }
            else if (!was && _enabled)
            {
                PacDriveProbe.Log("enabled; scanning for PacDrive " +
                    "(VID D209 PID 1500)");
            }
        }
    }

    private void ApplySettingsLocked(PacDriveSettings settings)
    {
        _slots = settings.NormalisedSlots();
        _resolvedFor = null; // force a re-resolve on the next tick (e.g. toggle was flipped)
        _enabled = settings.Enabled;
    }

    private void Tick()
    {
        // Exchange returns the old flag; 1 means another tick still holds it, so this one returns
        // before the try and leaves the flag alone.
        if (Interlocked.Exchange(ref _runningFlag, 1) == 1)
        {
            return;
        }

        try
        {
            lock (_sync)
            {
                if (_disposed || !_enabled)
                {
                    return; // disabled = silent; Apply(Enabled=false) already drove the device idle
                }

                // Without a snapshot nothing is sent this tick.
                if (!_host.TryCaptureSnapshot(out var snap))
                {
                    return;
                }

                LampMap map = _host.Lamps;
                if (!ReferenceEquals(map, _resolvedFor))
                {
                    for (int i = 0; i < _resolved.Length; i++)
                    {
                        _resolved[i] = PacDriveOutput.Resolve(_slots[i], map);
                    }

                    _resolvedFor = map;
                    LogResolvedMapping();
                }

                ushort mask = PacDriveOutput.ComputeMask(
                    snap.Lamps.AsSpan(),
                    _resolved);
                // The mask is sent every tick, even when it is unchanged; the result only feeds
                // logging.
                bool ok = _device.Send(mask);
                LogState(ok, mask);
            }
        }
        catch
        {
            // Never let a worker-thread exception kill the timer.
        }
        finally
        {
            Interlocked.Exchange(ref _runningFlag, 0);
        }
    }

    private void LogState(bool ok, ushort mask)
    {
        bool connected = _device.IsConnected;
        // Logged once per transition, in either direction.
        if (connected != _lastConnected)
        {
            _lastConnected = connected;
            PacDriveProbe.Log(connected ? "PacDrive board opened" : "PacDrive board not present / lost");
        }

        if (!connected)
        {
            return; // nothing was actually sent
        }

        DateTime now = DateTime.Now;
        // A change inside the 500 ms window is not lost for good: the first tick after the window
        // logs whatever mask then differs from the last one logged.
        if (mask != _lastLoggedMask && (now - _lastLog).TotalMilliseconds >= LogThrottleMs)
        {
            _lastLog = now;
            _lastLoggedMask = mask;
            PacDriveProbe.Log($"outputs=0x{mask:X4} send={(ok ? "ok" : "fail")} lit=[{LitNames(mask)}]");
        }
    }

    private void LogResolvedMapping()
    {
        PacDriveProbe.Log($"mapping resolved for {_host.RomName}:");
        for (int i = 0; i < _resolved.Length; i++)
        {
            string named = PacDriveOutput.DisplayName(_slots[i]);
            // A null address means one of two things: a None slot was never assigned, and any
            // other slot names a lamp the map could not resolve.
            string target = _resolved[i] is { } addr
                ? $"port 0x{addr.Port:X2} bit {addr.Bit}"
                : _slots[i] == PacDriveLampId.None ? "unmapped" : "not wired on this machine";
            PacDriveProbe.Log($"  output {i + 1,2} = {named} ({target})");
        }
    }

    private string LitNames(ushort mask)
    {
        var lit = new List<string>();
        for (int i = 0; i < PacDriveOutput.SlotCount; i++)
        {
            // Bit i is output i + 1, so mask 0x0005 lists outputs 1 and 3.
            if ((mask & (1 << i)) != 0)
            {
                lit.Add($"{i + 1}:{PacDriveOutput.DisplayName(_slots[i])}");
            }
        }

        return string.Join(", ", lit);
    }

    public void Dispose()
    {
        // Only the flag is set under the lock; later ticks see it and return before sending, and a
        // second Dispose returns early.
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        _timer.Dispose();
        _device.Dispose();
    }
}
