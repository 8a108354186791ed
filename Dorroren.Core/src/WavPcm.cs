/*
 * Reads RIFF/WAVE files into mono 16-bit PCM at the machine-sound mixing rate, and levels clips to a
 * common loudness. Handles integer PCM (8, 16, 24, 32 bit) and 32-bit IEEE float, any channel count
 * (averaged to mono) and any sample rate (linearly resampled). WAVE_FORMAT_EXTENSIBLE files are read
 * by their sub-format. Anything else is refused with an InvalidDataException.
 */
using System.Buffers.Binary;

namespace Dorroren.Core;

/// <summary>WAV decoding and loudness normalisation for the machine-sound clips.</summary>
public static class WavPcm
{
    /// <summary>The rate every clip is converted to (and the mixer plays at).</summary>
    public const int SampleRate = 44100;

    private const ushort FormatPcm = 1;
    private const ushort FormatFloat = 3;
    private const ushort FormatExtensible = 0xFFFE;

    /// <summary>Decode the WAV file at <paramref name="path"/>.</summary>
    public static short[] Load(string path) => Decode(File.ReadAllBytes(path));

    /// <summary>Decode WAV bytes to mono 16-bit samples at <see cref="SampleRate"/>.</summary>
    public static short[] Decode(ReadOnlySpan<byte> wav)
    {
        if (wav.Length < 12 || !wav[..4].SequenceEqual("RIFF"u8) || !wav.Slice(8, 4).SequenceEqual("WAVE"u8))
            throw new InvalidDataException("Not a RIFF/WAVE file.");

        ushort format = 0, channels = 0, bits = 0;
        int rate = 0;
        ReadOnlySpan<byte> data = default;
        bool haveFmt = false, haveData = false;
        var pos = 12;
        while (pos + 8 <= wav.Length)
        {
            var id = wav.Slice(pos, 4);
            var size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(wav.Slice(pos + 4, 4)), (uint)(wav.Length - pos - 8));
            var body = wav.Slice(pos + 8, size);
            if (id.SequenceEqual("fmt "u8) && size >= 16)
            {
                format = BinaryPrimitives.ReadUInt16LittleEndian(body);
                channels = BinaryPrimitives.ReadUInt16LittleEndian(body[2..]);
                rate = BinaryPrimitives.ReadInt32LittleEndian(body[4..]);
                bits = BinaryPrimitives.ReadUInt16LittleEndian(body[14..]);
                if (format == FormatExtensible && size >= 26)
                    format = BinaryPrimitives.ReadUInt16LittleEndian(body[24..]); // first two bytes of the sub-format GUID
                haveFmt = true;
            }
            else if (id.SequenceEqual("data"u8))
            {
                data = body;
                haveData = true;
            }
            pos += 8 + size + (size & 1); // chunks are word-aligned
        }

        if (!haveFmt || !haveData) throw new InvalidDataException("WAV file lacks a fmt or data chunk.");
        if (channels == 0 || rate <= 0) throw new InvalidDataException("WAV file has no channels or no sample rate.");
        var ok = (format == FormatPcm && bits is 8 or 16 or 24 or 32) || (format == FormatFloat && bits == 32);
        if (!ok) throw new InvalidDataException($"Unsupported WAV encoding (format {format}, {bits} bits).");

        var bytesPerSample = bits / 8;
        var frames = data.Length / (bytesPerSample * channels);
        var mono = new double[frames];
        for (var f = 0; f < frames; f++)
        {
            double sum = 0;
            for (var c = 0; c < channels; c++)
                sum += ReadSample(data.Slice((f * channels + c) * bytesPerSample, bytesPerSample), format, bits);
            mono[f] = sum / channels;
        }

        return ToShorts(Resample(mono, rate, SampleRate));
    }

    /// <summary>
    /// Scale <paramref name="samples"/> in place so their RMS level is <paramref name="targetRms"/>
    /// (0..1 of full scale), but never so loud that the peak passes <paramref name="peakCeiling"/>
    /// of full scale, and never by more than <paramref name="maxGainDb"/> decibels. Returns the
    /// linear gain applied (1 for silence).
    /// </summary>
    public static double NormaliseLoudness(short[] samples, double targetRms, double peakCeiling, double maxGainDb)
    {
        if (samples.Length == 0) return 1.0;
        double squares = 0;
        var peak = 0;
        foreach (var s in samples)
        {
            squares += (double)s * s;
            peak = Math.Max(peak, Math.Abs((int)s));
        }
        var rms = Math.Sqrt(squares / samples.Length) / 32768.0;
        if (rms <= 0 || peak == 0) return 1.0;

        var gain = targetRms / rms;
        gain = Math.Min(gain, peakCeiling * 32768.0 / peak);
        gain = Math.Min(gain, Math.Pow(10, maxGainDb / 20.0));
        for (var i = 0; i < samples.Length; i++)
            samples[i] = (short)Math.Clamp(Math.Round(samples[i] * gain), short.MinValue, short.MaxValue);
        return gain;
    }

    /// <summary>One sample scaled to -1..1.</summary>
    private static double ReadSample(ReadOnlySpan<byte> b, ushort format, ushort bits)
    {
        if (format == FormatFloat) return Math.Clamp(BinaryPrimitives.ReadSingleLittleEndian(b), -1f, 1f);
        return bits switch
        {
            8 => (b[0] - 128) / 128.0, // 8-bit WAV is unsigned
            16 => BinaryPrimitives.ReadInt16LittleEndian(b) / 32768.0,
            24 => ((b[2] << 24) | (b[1] << 16) | (b[0] << 8)) / 2147483648.0,
            _ => BinaryPrimitives.ReadInt32LittleEndian(b) / 2147483648.0,
        };
    }

    private static double[] Resample(double[] input, int fromRate, int toRate)
    {
        if (fromRate == toRate || input.Length == 0) return input;
        var length = (int)((long)input.Length * toRate / fromRate);
        var output = new double[length];
        var step = (double)fromRate / toRate;
        for (var i = 0; i < length; i++)
        {
            var at = i * step;
            var i0 = (int)at;
            var i1 = Math.Min(i0 + 1, input.Length - 1);
            var t = at - i0;
            output[i] = input[i0] * (1 - t) + input[i1] * t;
        }
        return output;
    }

    private static short[] ToShorts(double[] samples)
    {
        var result = new short[samples.Length];
        for (var i = 0; i < samples.Length; i++)
            result[i] = (short)Math.Clamp(Math.Round(samples[i] * 32768.0), short.MinValue, short.MaxValue);
        return result;
    }
}
