/*
 * STAND-IN for the PacDrive USB lamp board (HID, VID D209 PID 1500, 16 outputs): no USB device is
 * opened. It behaves like a board that is plugged in: the first Send "opens" it, every mask written
 * is recorded in order, AllOff writes 0, Dispose closes it. The last instance made is kept so a
 * test can read what its owner sent.
 */
namespace Dorroren.WinUI.PacDrive;

/// <summary>Stand-in PacDrive HID device that records the output masks written to it.</summary>
internal sealed class PacDriveHid : IDisposable
{
    private readonly Action<string> _log;
    private readonly object _sync = new();
    private readonly List<ushort> _sent = new();
    private bool _disposed;

    public PacDriveHid(Action<string> log)
    {
        _log = log;
        LastCreated = this;
    }

    /// <summary>The most recently created device (stand-in only).</summary>
    public static PacDriveHid? LastCreated { get; private set; }

    /// <summary>True once opened by a send and until disposed.</summary>
    public bool IsConnected { get; private set; }

    /// <summary>Every mask written, oldest first (stand-in only).</summary>
    public IReadOnlyList<ushort> SentMasks { get { lock (_sync) return _sent.ToArray(); } }

    /// <summary>Write the 16 output bits; false when the board is closed.</summary>
    public bool Send(ushort mask)
    {
        lock (_sync)
        {
            if (_disposed) return false;
            if (!IsConnected)
            {
                IsConnected = true;
                _log("stand-in PacDrive opened (no USB device is used)");
            }
            _sent.Add(mask);
            return true;
        }
    }

    /// <summary>All outputs off.</summary>
    public void AllOff() => Send(0);

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            IsConnected = false;
        }
    }
}
