/*
 * Loads a RIFF WAVE file as mono 16-bit samples (8- and 16-bit PCM, channels averaged) and levels
 * a clip's loudness in place to a target RMS, limited by a peak ceiling and a maximum gain.
 */
namespace Dorroren.Core;

/// <summary>Reading and levelling PCM sound clips.</summary>
public static class WavPcm
{
    /// <summary>Reads a PCM .wav file as mono 16-bit samples; throws <see cref="InvalidDataException"/> on anything else.</summary>
    public static short[] Load(string path)
    {
        using var reader = new BinaryReader(File.OpenRead(path));
        if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("Not a RIFF file.");
        reader.ReadInt32();
        if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("Not a WAVE file.");
        int channels = 0, bits = 0;
        while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
        {
            var id = new string(reader.ReadChars(4));
            var size = reader.ReadInt32();
            var next = reader.BaseStream.Position + size + (size & 1);
            if (id == "fmt ")
            {
                if (reader.ReadInt16() != 1) throw new InvalidDataException("Only PCM WAVE files are supported.");
                channels = reader.ReadInt16();
                reader.ReadBytes(4 + 4 + 2); // sample rate, byte rate, block align
                bits = reader.ReadInt16();
            }
            else if (id == "data")
            {
                if (channels <= 0 || bits is not (8 or 16)) throw new InvalidDataException("Unsupported WAVE format.");
                var data = reader.ReadBytes(size);
                var frameBytes = channels * bits / 8;
                var samples = new short[data.Length / frameBytes];
                for (var f = 0; f < samples.Length; f++)
                {
                    var sum = 0;
                    for (var c = 0; c < channels; c++)
                    {
                        var at = f * frameBytes + c * bits / 8;
                        sum += bits == 16 ? BitConverter.ToInt16(data, at) : (data[at] - 128) << 8;
                    }
                    samples[f] = (short)(sum / channels);
                }
                return samples;
            }
            reader.BaseStream.Position = next;
        }
        throw new InvalidDataException("WAVE file has no data.");
    }

    /// <summary>
    /// Scales <paramref name="samples"/> in place towards <paramref name="targetRms"/> (full scale = 1),
    /// never past <paramref name="peak"/> of full scale nor by more than <paramref name="maxGainDb"/>;
    /// returns the gain applied (1 for silence).
    /// </summary>
    public static double NormaliseLoudness(short[] samples, double targetRms, double peak, double maxGainDb)
    {
        double sumSquares = 0;
        var maxAbs = 0;
        foreach (var s in samples)
        {
            sumSquares += (double)s * s;
            maxAbs = Math.Max(maxAbs, Math.Abs((int)s));
        }
        if (maxAbs == 0) return 1.0;
        var rms = Math.Sqrt(sumSquares / samples.Length) / 32768.0;
        var gain = Math.Min(targetRms / rms, Math.Min(peak * 32767.0 / maxAbs, Math.Pow(10, maxGainDb / 20.0)));
        for (var i = 0; i < samples.Length; i++)
            samples[i] = (short)Math.Clamp(Math.Round(samples[i] * gain), short.MinValue, short.MaxValue);
        return gain;
    }
}
