/*
 * Loads a fixed set of event clips from the MachineSounds folder beside the app when the bank is
 * constructed. Each clip goes through TryLoad. TryLoad decodes the file, adjusts its level with
 * WavPcm.NormaliseLoudness and logs the outcome. If loading throws, that clip stays null while the
 * rest still load, so every caller must allow a null clip.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Dorroren.WinUI;

/// <summary>
/// The machine's event sound bank: the WAVs under <c>MachineSounds/</c> are
/// decoded once into 16-bit PCM and loudness-normalised, so an event can be
/// played without decode cost. Clips that fail to load are simply null.
/// </summary>
internal sealed class MachineSoundBank
{
    internal MachineSoundBank()
    {
        var root = Path.Combine(AppContext.BaseDirectory, "MachineSounds");
        CoinIn = TryLoad(root, "Coin In.wav", targetRms: 0.25);
        CoinDropping = TryLoad(root, "Coin Dropping.wav", targetRms: 0.25);
        CoinRejected = TryLoad(root, "Coin Rejected.wav", targetRms: 0.25);
        // The hopper coin clip is the only one given a higher target level, 0.5 instead of the
        // shared 0.25.
        HopperCoin = TryLoad(root, "Hopper Coin.wav", targetRms: 0.5);
        HopperMotor = TryLoad(root, "Hopper Motor.wav", targetRms: 0.25);
        PoundSlide = TryLoad(root, "PoundSlide.wav", targetRms: 0.25);
        ReelSpin = TryLoad(root, "Reel Spin.wav", targetRms: 0.25);
        TokenSlide = TryLoad(root, "TokenSlide.wav", targetRms: 0.25);
    }

    internal short[]? CoinIn { get; }
    internal short[]? CoinDropping { get; }
    internal short[]? CoinRejected { get; }
    internal short[]? HopperCoin { get; }
    internal short[]? HopperMotor { get; }
    internal short[]? PoundSlide { get; }
    internal short[]? ReelSpin { get; }
    internal short[]? TokenSlide { get; }

    // Loads a clip and normalises it in place to the target RMS level.
    private static short[]? TryLoad(string root, string filename, double targetRms = 0.25)
    {
        try
        {
            var samples = Dorroren.Core.WavPcm.Load(Path.Combine(root, filename));
            // The gain that NormaliseLoudness returns is only logged; the same samples array is
            // what the bank keeps as the clip.
            var gain = Dorroren.Core.WavPcm.NormaliseLoudness(samples, targetRms, 0.98, 24);
            MachineSoundProbe.Log($"bank: loaded '{filename}' ({samples.Length} samples, gain x{gain:F2})");
            return samples;
        }
        catch (Exception ex)
        {
            MachineSoundProbe.Log($"bank: FAILED '{filename}': {ex.Message}");
            return null;
        }
    }
}
