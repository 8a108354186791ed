/*
 * Finds which lamp-latch bits change between successive frames and ranks them by how recently they
 * changed. Feed compares each 24-byte frame with a private copy of the previous one. For every
 * flipped bit it adds one to a per-bit count and records the frame stamp, then keeps the new frame
 * as the baseline. Recent ranks that table, and Clear resets the baseline, the counts and the
 * counter floor together.
 */
namespace Dorroren.WinUI;

/// <summary>A distinct lamp-latch bit that changed state, with its tally.</summary>
public record LearnToggle(int Port, int Bit, int Hits, long LastSeen);

/// <summary>
/// Per-(port,bit) toggle recorder for learn mode. Feed it each frame's
/// 24-port lamp-latch image; it counts state changes per bit and remembers
/// the most recently active ones. Toggling a control then shows which
/// bits respond, so you can map controls over time: same control = same bit.
/// </summary>
public sealed class LearnMode
{
    private const int PortCount = 24;
    private const int BitsPerPort = 8;
    private const int MaxRecent = 8;

    private readonly byte[] _previous = new byte[PortCount];
    private readonly Dictionary<(int port, int bit), (int hits, long lastSeen)> _toggles = new();
    private long _lastFrameCounter;

    /// <summary>
    /// Compares this frame's lamp image against the previous one and records
    /// any bit that flipped. <paramref name="frameCounter"/> must be monotonic
    /// so "most recent" is meaningful.
    /// </summary>
    public void Feed(byte[] lamps, long frameCounter)
    {
        ArgumentNullException.ThrowIfNull(lamps);
        if (lamps.Length != PortCount) throw new ArgumentException(
            $"Expected {PortCount} lamp ports.", nameof(lamps));
        // Equal counters pass this check, so only a counter that goes backwards is rejected.
        if (frameCounter < _lastFrameCounter) throw new ArgumentException(
            "Frame counter must be monotonic.", nameof(frameCounter));
        _lastFrameCounter = frameCounter;
        for (var p = 0; p < PortCount; p++)
        {
            // XOR leaves a set bit wherever the two frames disagree: 0x05 against 0x04 gives 0x01,
            // so only bit 0 of that port is counted.
            var diff = (byte)(_previous[p] ^ lamps[p]);
            if (diff == 0) continue;
            for (var b = 0; b < BitsPerPort; b++)
            {
                var mask = (byte)(1 << b);
                if ((diff & mask) == 0) continue;
                var key = (p, b);
                // A missing key leaves the default tuple (0, 0), so the first toggle of a bit
                // records one hit.
                _toggles.TryGetValue(key, out var e);
                _toggles[key] = (e.hits + 1, frameCounter);
            }
        }
        // The baseline starts as all zeros, so the first frame after construction or Clear counts
        // every set bit as a toggle.
        lamps.CopyTo(_previous, 0);
    }

    /// <summary>Most recently active toggled bits, newest first, capped.</summary>
    public IReadOnlyList<LearnToggle> Recent => _toggles
        .Select(t => new LearnToggle(t.Key.port, t.Key.bit, t.Value.hits, t.Value.lastSeen))
        .OrderByDescending(t => t.LastSeen)
        .ThenByDescending(t => t.Hits)
        .Take(MaxRecent)
        .ToList();

    /// <summary>Reset tallies and the comparison baseline.</summary>
    public void Clear()
    {
        Array.Clear(_previous);
        _toggles.Clear();
        _lastFrameCounter = 0;
    }
}
