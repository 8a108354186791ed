/*
 * Turns the emulator's reel positions (whole motor steps, stamped with emulated time) into smooth
 * on-screen motion. ReelMotionSmoother maps emulated time onto the wall clock and interpolates
 * between samples a little behind real time; ReelInertia follows those positions with a spring
 * that carries the reel's speed, so stops land firmly or softly; ReelSettleBounce adds a short
 * decaying bounce when a spinning reel stops. Positions wrap round the strip, so any jump larger
 * than a few symbols is taken as-is rather than animated.
 */
using System.Diagnostics;

namespace Dorroren.Core.Render;

/// <summary>Interpolates sampled reel positions onto the wall clock.</summary>
public sealed class ReelMotionSmoother
{
    /// <summary>How far behind real time positions are shown, so there is always a later sample to interpolate towards.</summary>
    private const long DelayUs = 40_000;
    /// <summary>A clock error beyond this (pause, restore, stall) resynchronises instead of drifting.</summary>
    private const long ResyncUs = 250_000;
    /// <summary>Moves larger than this between two samples (a wrap or a jump) are not interpolated.</summary>
    private const int MaxInterpolatedSteps = 24;
    private const int Capacity = 16;

    private readonly List<(long Us, int[] Positions)> _samples = [];
    private double _offsetUs;
    private bool _haveOffset;

    /// <summary>True when the last query was past the newest sample, so positions were held.</summary>
    public bool LastQueryParked { get; private set; }

    /// <summary>The last sample's wall-minus-emulated time against the smoothed clock mapping, in µs.</summary>
    public double LastClockErrorUs { get; private set; }

    /// <summary>Adds the reel positions the machine had at emulated time <paramref name="emulatedUs"/>.</summary>
    public void AddSample(long emulatedUs, int[] reelPositions)
    {
        if (_samples.Count > 0 && emulatedUs < _samples[^1].Us)
        {
            _samples.Clear(); // the emulated clock went back: a reset or a restored state
            _haveOffset = false;
        }
        if (_samples.Count > 0 && emulatedUs == _samples[^1].Us) _samples.RemoveAt(_samples.Count - 1);
        _samples.Add((emulatedUs, (int[])reelPositions.Clone()));
        if (_samples.Count > Capacity) _samples.RemoveAt(0);

        var wallUs = Stopwatch.GetTimestamp() * (1_000_000.0 / Stopwatch.Frequency);
        var measured = wallUs - emulatedUs;
        if (!_haveOffset || Math.Abs(measured - _offsetUs) > ResyncUs)
        {
            _offsetUs = measured;
            _haveOffset = true;
        }
        else
        {
            _offsetUs += (measured - _offsetUs) * 0.05;
        }
        LastClockErrorUs = measured - _offsetUs;
    }

    /// <summary>
    /// Writes the positions for wall time <paramref name="nowWallUs"/> (Stopwatch µs) into
    /// <paramref name="output"/>; false when there are fewer than two samples yet.
    /// </summary>
    public bool TryGetPositions(long nowWallUs, double[] output)
    {
        if (_samples.Count < 2) return false;
        var target = nowWallUs - _offsetUs - DelayUs;
        LastQueryParked = target >= _samples[^1].Us;
        if (LastQueryParked || target <= _samples[0].Us)
        {
            Copy(LastQueryParked ? _samples[^1].Positions : _samples[0].Positions, output);
            return true;
        }
        var i = 1;
        while (_samples[i].Us <= target) i++;
        var (aUs, a) = _samples[i - 1];
        var (bUs, b) = _samples[i];
        var t = (target - aUs) / (bUs - aUs);
        for (var r = 0; r < output.Length && r < a.Length && r < b.Length; r++)
        {
            var delta = b[r] - a[r];
            output[r] = Math.Abs(delta) > MaxInterpolatedSteps ? a[r] : a[r] + delta * t;
        }
        return true;
    }

    private static void Copy(int[] from, double[] to)
    {
        for (var r = 0; r < to.Length && r < from.Length; r++) to[r] = from[r];
    }
}

/// <summary>Gives the reels mass: a spring follower that carries each reel's speed through a stop.</summary>
public sealed class ReelInertia
{
    private const int MaxReels = 8;
    private readonly double _rate;
    private readonly double[] _position = new double[MaxReels];
    private readonly double[] _velocity = new double[MaxReels];
    private readonly double[] _lastTarget = new double[MaxReels];
    private readonly bool[] _tracking = new bool[MaxReels];
    private double _snapSteps = 48;
    private bool _crisp;
    private double _firmness = 0.85;
    private long _lastUs = -1;

    /// <summary><paramref name="rate"/> is the spring's base rate in 1/s (higher = tighter following).</summary>
    public ReelInertia(double rate) => _rate = rate;

    /// <summary>
    /// Sets the symbol pitch (jumps beyond two symbols are snapped, not animated) and whether
    /// stops are crisp: the reel lands exactly on the step the machine stopped on.
    /// </summary>
    public void ConfigureForSymbolPitch(double stepsPerSymbol, bool crisp)
    {
        _snapSteps = stepsPerSymbol > 0 ? 2 * stepsPerSymbol : 48;
        _crisp = crisp;
    }

    /// <summary>How firmly a stopping reel lands, 0 (soft) to 100 (hard).</summary>
    public void SetLandingFirmness(double firmness) => _firmness = Math.Clamp(firmness, 0, 100) / 100.0;

    /// <summary>Replaces the target positions in place with the followed positions at <paramref name="nowUs"/>.</summary>
    public void Apply(long nowUs, double[] positions)
    {
        var dt = _lastUs < 0 ? 0 : Math.Clamp((nowUs - _lastUs) / 1_000_000.0, 0, 0.1);
        _lastUs = nowUs;
        var omega = _rate * (0.5 + 1.5 * _firmness);
        var follow = 1 - Math.Exp(-omega * dt);
        for (var r = 0; r < positions.Length && r < MaxReels; r++)
        {
            var target = positions[r];
            if (!_tracking[r] || Math.Abs(target - _position[r]) > _snapSteps || dt <= 0)
            {
                if (!_tracking[r] || Math.Abs(target - _position[r]) > _snapSteps) _velocity[r] = 0;
                _position[r] = _lastTarget[r] = target;
                _tracking[r] = true;
                continue;
            }
            var targetVelocity = (target - _lastTarget[r]) / dt;
            _lastTarget[r] = target;
            var previous = _position[r];
            if (_crisp && targetVelocity == 0)
            {
                _position[r] = target; // crisp landing: no overshoot
            }
            else
            {
                var predicted = previous + targetVelocity * dt;
                _position[r] = predicted + (target - predicted) * follow;
            }
            _velocity[r] = (_position[r] - previous) / dt;
            positions[r] = _position[r];
        }
    }

    /// <summary>The followed speed of a reel, in steps per second.</summary>
    public double GetVelocity(int reel) => reel >= 0 && reel < MaxReels ? _velocity[reel] : 0;
}

/// <summary>A short decaying bounce when a spinning reel comes to rest.</summary>
public sealed class ReelSettleBounce
{
    /// <summary>Below this speed (steps/s) a reel counts as stopped; above <see cref="SpinningSpeed"/> as spinning.</summary>
    private const double StoppedSpeed = 5;
    private const double SpinningSpeed = 60;
    /// <summary>Largest bounce, in steps, at amount 1 and full speed.</summary>
    private const double MaxAmplitudeSteps = 3;
    private const double FullSpeed = 400;
    private const double FrequencyHz = 6;
    private const double DecayPerSecond = 9;

    private double _lastVelocity;
    private double _amplitude;
    private double _elapsed;

    /// <summary>
    /// Returns <paramref name="position"/> plus the bounce offset. A bounce starts when the speed
    /// falls from spinning to stopped; <paramref name="amount0to1"/> scales it.
    /// </summary>
    public double Apply(double position, double velocity, double amount0to1, double dt)
    {
        if (Math.Abs(_lastVelocity) >= SpinningSpeed && Math.Abs(velocity) < StoppedSpeed)
        {
            _amplitude = Math.Sign(_lastVelocity) * MaxAmplitudeSteps * Math.Clamp(amount0to1, 0, 1)
                * Math.Min(1, Math.Abs(_lastVelocity) / FullSpeed);
            _elapsed = 0;
        }
        else if (Math.Abs(velocity) >= SpinningSpeed)
        {
            _amplitude = 0; // spinning again
        }
        _lastVelocity = velocity;
        if (_amplitude == 0) return position;
        _elapsed += dt;
        var envelope = Math.Exp(-DecayPerSecond * _elapsed);
        if (envelope < 0.01)
        {
            _amplitude = 0;
            return position;
        }
        return position + _amplitude * envelope * Math.Sin(2 * Math.PI * FrequencyHz * _elapsed);
    }

    /// <summary>Stops any bounce in progress.</summary>
    public void Reset()
    {
        _lastVelocity = 0;
        _amplitude = 0;
        _elapsed = 0;
    }
}
