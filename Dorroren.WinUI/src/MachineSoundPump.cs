/*
 * Runs a background thread that polls every registered host about every 10ms and feeds each new
 * snapshot to its paired director. One lock guards the registration list, the dispose flag and
 * each entry's last-delivered snapshot. Run holds that lock for a whole pass, so Register,
 * Unregister and Dispose wait for the current pass to end. A snapshot counts as new only when the
 * host returns a different object from the last one delivered.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Dorroren.Core;

namespace Dorroren.WinUI;

/// <summary>
/// Drives registered <see cref="MachineSoundDirector" />s off a dedicated background
/// polling thread: every <see cref="PollIntervalMs"/> it captures each host's
/// snapshot and, when a new one arrived, hands it to the paired director together
/// with the host's effective turbo state.
/// </summary>
internal sealed class MachineSoundPump : IDisposable
{
    private const int PollIntervalMs = 10;
    private static readonly TimeSpan JoinTimeout = TimeSpan.FromMilliseconds(250);

    private readonly Thread _thread;
    /// <summary>
    /// Only read and written under _iterationLock.
    /// </summary>
    private bool _disposed;
    private readonly object _iterationLock = new();
    /// <summary>
    /// LastDelivered is the last snapshot delivered to that director; it starts null so the first
    /// capture is always delivered.
    /// </summary>
    private readonly List<(EmulatorHost Host, MachineSoundDirector Director, CabinetSnapshot? LastDelivered)> _registrations = new();
    // read as a plain volatile bool so the thread exits without taking the iteration
    // lock first; Dispose sets it inside the lock
    private volatile bool _running = true;

    internal MachineSoundPump()
    {
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "MachineSoundPump",
        };
        _thread.Start();
    }

    /// <summary>
    /// Registers a host/director pair for polling. Registering the same pair twice
    /// is a no-op.
    /// </summary>
    internal void Register(EmulatorHost host, MachineSoundDirector director)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(director);
        lock (_iterationLock)
        {
            // Checked inside the lock so no registration can be added after Dispose has set the
            // flag.
            ObjectDisposedException.ThrowIf(_disposed, this);
            for (int i = 0; i < _registrations.Count; i++)
            {
                if (ReferenceEquals(_registrations[i].Host, host) &&
                    ReferenceEquals(_registrations[i].Director, director))
                {
                    return;
                }
            }

            _registrations.Add((host, director, null));
        }
    }

    /// <summary>Drops the pair if registered; idempotent, safe after Dispose.</summary>
    internal void Unregister(EmulatorHost host, MachineSoundDirector director)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(director);
        lock (_iterationLock)
        {
            for (int i = 0; i < _registrations.Count; i++)
            {
                if (ReferenceEquals(_registrations[i].Host, host) &&
                    ReferenceEquals(_registrations[i].Director, director))
                {
                    _registrations.RemoveAt(i);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Stops the thread. Safe to call more than once and from any thread; from the
    /// pump thread itself it skips the join, elsewhere it waits up to
    /// <see cref="JoinTimeout"/> for the thread to exit.
    /// </summary>
    public void Dispose()
    {
        lock (_iterationLock)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _running = false;
        }

        // Joining from the pump thread would wait on its own exit. Elsewhere the wait is bounded,
        // and Dispose returns even if the thread is still running; the background flag keeps that
        // thread from holding up process exit.
        if (_thread.IsAlive && !ReferenceEquals(Thread.CurrentThread, _thread))
        {
            _thread.Join(JoinTimeout);
        }
    }

    private void Run()
    {
        while (_running)
        {
            // Director updates run while the lock is held, so a slow Update delays registration
            // changes and Dispose.
            lock (_iterationLock)
            {
                for (int i = 0; i < _registrations.Count; i++)
                {
                    (EmulatorHost host, MachineSoundDirector director, CabinetSnapshot? lastDelivered) = _registrations[i];
                    // Compared by reference, so a host that returns the same snapshot object again
                    // produces no Update.
                    if (host.TryCaptureSnapshot(out CabinetSnapshot current) && !ReferenceEquals(current, lastDelivered))
                    {
                        _registrations[i] = (host, director, current);
                        director.Update(current, host.EffectiveTurbo);
                    }
                }
            }

            // The sleep is outside the lock, so other threads can take it here; the effective
            // period is 10ms plus the time the pass took.
            Thread.Sleep(PollIntervalMs);
        }
    }
}
