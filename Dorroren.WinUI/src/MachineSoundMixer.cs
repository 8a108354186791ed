/*
 * Mixes the cabinet's mechanical sounds (coin drops, hopper motor, reel spin...) into the machine's
 * audio output. Clips are mono 16-bit at WavPcm.SampleRate. One-shots play once; loops, each under
 * a caller-chosen key, repeat until stopped (starting a running key again keeps it playing). The
 * audio output calls MixInto once per buffer from its own thread; the director calls the rest from
 * another, so all voice changes go through one lock.
 */
namespace Dorroren.WinUI;

/// <summary>Software mixer for the machine-sound clips, added onto the game's audio buffers.</summary>
public sealed class MachineSoundMixer
{
    private sealed class Voice(short[] samples, bool loop)
    {
        public readonly short[] Samples = samples;
        public readonly bool Loop = loop;
        public int Position;
    }

    private readonly object _sync = new();
    private readonly List<Voice> _oneShots = new();
    private readonly Dictionary<object, Voice> _loops = new();
    private volatile bool _enabled = true;
    private float _volume = 1f;
    private long _voicesStarted, _buffersMixed, _buffersSuppressed;

    /// <summary>When off, buffers pass through untouched and playing voices are dropped.</summary>
    public bool Enabled
    {
        get => _enabled;
        set
        {
            _enabled = value;
            if (!value)
                lock (_sync) { _oneShots.Clear(); _loops.Clear(); }
        }
    }

    /// <summary>Machine-sound level, 0 (silent) to 1 (clips at their normalised level).</summary>
    public float Volume
    {
        get => Volatile.Read(ref _volume);
        set => Volatile.Write(ref _volume, Math.Clamp(value, 0f, 1f));
    }

    /// <summary>How many voices (one-shots and loop starts) have been started.</summary>
    public long VoicesStarted => Interlocked.Read(ref _voicesStarted);
    /// <summary>Buffers into which at least one voice was mixed.</summary>
    public long BuffersMixed => Interlocked.Read(ref _buffersMixed);
    /// <summary>Buffers left untouched because machine sounds were off.</summary>
    public long BuffersSuppressed => Interlocked.Read(ref _buffersSuppressed);

    /// <summary>Play <paramref name="sample"/> once (ignored while disabled).</summary>
    public void PlayOneShot(short[] sample)
    {
        if (!_enabled || sample.Length == 0) return;
        lock (_sync) _oneShots.Add(new Voice(sample, loop: false));
        Interlocked.Increment(ref _voicesStarted);
    }

    /// <summary>Start looping <paramref name="sample"/> under <paramref name="key"/>; a loop
    /// already running under that key with the same clip keeps its place.</summary>
    public void StartLoop(object key, short[] sample)
    {
        if (!_enabled || sample.Length == 0) return;
        lock (_sync)
        {
            if (_loops.TryGetValue(key, out var running) && ReferenceEquals(running.Samples, sample)) return;
            _loops[key] = new Voice(sample, loop: true);
        }
        Interlocked.Increment(ref _voicesStarted);
    }

    /// <summary>Stop the loop under <paramref name="key"/>, if any.</summary>
    public void StopLoop(object key)
    {
        lock (_sync) _loops.Remove(key);
    }

    /// <summary>Add the playing voices onto <paramref name="buffer"/> (mono 16-bit), saturating.</summary>
    public void MixInto(Span<short> buffer)
    {
        if (!_enabled)
        {
            Interlocked.Increment(ref _buffersSuppressed);
            return;
        }
        var volume = Volume;
        lock (_sync)
        {
            if (_oneShots.Count == 0 && _loops.Count == 0) return;
            for (var i = 0; i < buffer.Length; i++)
            {
                int sum = buffer[i];
                foreach (var voice in _oneShots) sum += Next(voice, volume);
                foreach (var voice in _loops.Values) sum += Next(voice, volume);
                buffer[i] = (short)Math.Clamp(sum, short.MinValue, short.MaxValue);
            }
            _oneShots.RemoveAll(v => v.Position >= v.Samples.Length);
        }
        Interlocked.Increment(ref _buffersMixed);
    }

    private static int Next(Voice voice, float volume)
    {
        if (voice.Position >= voice.Samples.Length)
        {
            if (!voice.Loop) return 0;
            voice.Position = 0;
        }
        return (int)(voice.Samples[voice.Position++] * volume);
    }
}
