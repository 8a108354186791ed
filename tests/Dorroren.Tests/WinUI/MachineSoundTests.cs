/*
 * Machine-sound clips: the shipped WAVs load into the sound bank, WAV files in other encodings
 * become mono 16-bit at the mixing rate, loudness levelling never pushes a peak past the ceiling,
 * and the mixer adds the playing clips onto the machine's audio buffers.
 */
using System.Buffers.Binary;
using Dorroren.Core;
using Dorroren.WinUI;
using Xunit;

namespace Dorroren.Tests.WinUI;

public class MachineSoundTests
{
    [Fact]
    public void StereoEightBitHalfRateBecomesMonoAtMixRate()
    {
        // 4 frames of 8-bit stereo at 22050 Hz, preceded by an odd-sized chunk that must be skipped.
        byte[] frames = [128, 128, 255, 255, 0, 0, 192, 64];
        var wav = Wav(format: 1, channels: 2, rate: WavPcm.SampleRate / 2, bits: 8, frames, junk: 3);

        var samples = WavPcm.Decode(wav);

        Assert.Equal(8, samples.Length);
        Assert.Equal(0, samples[0]);
        Assert.Equal(32512, samples[2]);          // 255 -> +127/128
        Assert.Equal(-32768, samples[4]);         // 0 -> -1
        Assert.Equal(0, samples[6]);              // left and right cancel
        Assert.Throws<InvalidDataException>(() => WavPcm.Decode(Wav(2, 1, 8000, 4, [0], 0))); // ADPCM
    }

    [Fact]
    public void ShippedMachineSoundsAllLoad()
    {
        var bank = new MachineSoundBank();
        short[]?[] clips = [bank.CoinIn, bank.CoinDropping, bank.CoinRejected, bank.HopperCoin, bank.HopperMotor, bank.PoundSlide, bank.ReelSpin, bank.TokenSlide];
        Assert.All(clips, clip => Assert.NotEmpty(clip!));
    }

    [Fact]
    public void MixerPlaysOneShotsOnceLoopsUntilStoppedAndNothingWhenOff()
    {
        var mixer = new MachineSoundMixer { Volume = 0.5f };
        mixer.PlayOneShot([1000, 1000]);
        mixer.StartLoop("reel", [100]);
        var buffer = new short[4];
        mixer.MixInto(buffer);
        Assert.Equal([550, 550, 50, 50], buffer);

        mixer.StopLoop("reel");
        mixer.PlayOneShot([short.MaxValue]);
        buffer = [short.MaxValue, 0];
        mixer.MixInto(buffer);
        Assert.Equal([short.MaxValue, 0], buffer); // saturates, and the spent one-shot is gone

        mixer.Enabled = false;
        mixer.PlayOneShot([1000]);
        buffer = new short[1];
        mixer.MixInto(buffer);
        Assert.Equal([0], buffer);
        Assert.Equal(1, mixer.BuffersSuppressed);
    }

    [Fact]
    public void LoudnessGainIsCappedByThePeak()
    {
        short[] clip = [1000, -1000, 1000, 16000];
        var gain = WavPcm.NormaliseLoudness(clip, targetRms: 0.5, peakCeiling: 0.98, maxGainDb: 24);
        Assert.Equal(0.98 * 32768 / 16000, gain, 6);
        Assert.Equal(32113, clip[3]);
    }

    private static byte[] Wav(ushort format, ushort channels, int rate, ushort bits, byte[] data, int junk)
    {
        using var ms = new MemoryStream();
        void U32(uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); ms.Write(b); }
        void U16(ushort v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, v); ms.Write(b); }
        ms.Write("RIFF"u8); U32(0); ms.Write("WAVE"u8);
        if (junk > 0) { ms.Write("LIST"u8); U32((uint)junk); ms.Write(new byte[junk + (junk & 1)]); }
        ms.Write("fmt "u8); U32(16); U16(format); U16(channels); U32((uint)rate);
        U32((uint)(rate * channels * bits / 8)); U16((ushort)(channels * bits / 8)); U16(bits);
        ms.Write("data"u8); U32((uint)data.Length); ms.Write(data);
        return ms.ToArray();
    }
}
