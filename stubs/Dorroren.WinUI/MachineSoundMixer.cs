/*
 * STAND-IN for the machine engine's audio mixer: this file executes no ROM code and opens no audio
 * device. The real mixer blends machine sounds (coins, hopper, reels) with the game's own sound
 * chip output. The stand-in has no sound chip to mix with; it keeps the voices it is asked to
 * play and the loops that are running, and counts them the way the sound director logs them.
 */
namespace Dorroren.WinUI;

/// <summary>Stand-in for the mixer of machine sounds; counts voices, plays nothing.</summary>
public sealed class MachineSoundMixer
{
    private readonly object _sync = new();
    private readonly Dictionary<object, short[]> _loops = [];
    private long _voicesStarted, _buffersMixed, _buffersSuppressed;

    /// <summary>When false, voices are dropped (counted as suppressed).</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Output volume, 0 to 1.</summary>
    public float Volume { get; set; } = 1f;

    public long VoicesStarted => Interlocked.Read(ref _voicesStarted);
    public long BuffersMixed => Interlocked.Read(ref _buffersMixed);
    public long BuffersSuppressed => Interlocked.Read(ref _buffersSuppressed);

    /// <summary>Loops currently running.</summary>
    public int ActiveLoops { get { lock (_sync) return _loops.Count; } }

    /// <summary>Plays <paramref name="pcm"/> once (mono 16-bit).</summary>
    public void PlayOneShot(short[] pcm)
    {
        ArgumentNullException.ThrowIfNull(pcm);
        if (!Enabled || Volume <= 0f)
        {
            Interlocked.Increment(ref _buffersSuppressed);
            return;
        }
        Interlocked.Increment(ref _voicesStarted);
        Interlocked.Increment(ref _buffersMixed);
    }

    /// <summary>Starts (or keeps) the loop named by <paramref name="key"/>.</summary>
    public void StartLoop(object key, short[] pcm)
    {
        ArgumentNullException.ThrowIfNull(pcm);
        lock (_sync)
        {
            if (_loops.ContainsKey(key)) return;
            _loops[key] = pcm;
        }
        Interlocked.Increment(ref _voicesStarted);
    }

    /// <summary>Stops the loop named by <paramref name="key"/>, if running.</summary>
    public void StopLoop(object key)
    {
        lock (_sync) _loops.Remove(key);
    }
}
