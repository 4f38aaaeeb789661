using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace LorraVia.Audio;

/// <summary>
/// Turns whatever the microphone or a file gives (any PCM or float format) into the one format
/// transcription wants, and measures it. Windows-free, so the tests compile it as it is.
/// </summary>
public static class AudioConvert
{
    /// <summary>16 kHz mono is all speech recognition uses; more only makes the upload bigger.</summary>
    private const int Rate = 16000;

    /// <summary>The peak below which a take holds no speech: the same level VoiceController
    /// uses for its "no audio detected" notice.</summary>
    private const float SilenceLevel = 0.01f;

    /// <summary>Resamples to 16 kHz and averages the channels into one, as 16-bit samples.</summary>
    public static (byte[], WaveFormat) ToMono16(byte[] pcm, WaveFormat source)
    {
        ISampleProvider samples = Samples(pcm, pcm.Length, source);
        if (source.SampleRate != Rate)
        {
            samples = new WdlResamplingSampleProvider(samples, Rate);
        }
        int channels = source.Channels;
        var output = new MemoryStream();
        var writer = new BinaryWriter(output);
        var block = new float[Rate * channels];
        int read;
        while ((read = samples.Read(block)) > 0)
        {
            for (int frame = 0; frame + channels <= read; frame += channels)
            {
                float sum = 0;
                for (int c = 0; c < channels; c++)
                {
                    sum += block[frame + c];
                }
                writer.Write((short)Math.Clamp(MathF.Round(sum / channels * short.MaxValue), short.MinValue, short.MaxValue));
            }
        }
        return (output.ToArray(), new WaveFormat(Rate, 16, 1));
    }

    /// <summary>The loudest sample in the first <paramref name="length"/> bytes, from 0 to 1.</summary>
    public static float PeakLevel(byte[] pcm, int length, WaveFormat format)
    {
        ISampleProvider samples = Samples(pcm, length, format);
        var block = new float[4096];
        float peak = 0;
        int read;
        while ((read = samples.Read(block)) > 0)
        {
            for (int i = 0; i < read; i++)
            {
                peak = MathF.Max(peak, MathF.Abs(block[i]));
            }
        }
        return peak;
    }

    /// <summary>Nothing was said: sending it would only come back empty or invented.</summary>
    public static bool IsSilent(Recording recording) => recording.PeakLevel < SilenceLevel;

    /// <summary>A WAV file of the recording: what /api/transcribe accepts without re-encoding.</summary>
    public static EncodedAudio Encode(Recording recording)
    {
        var wav = new MemoryStream();
        using (var writer = new WaveFileWriter(wav, recording.Format))
        {
            writer.Write(recording.Pcm, 0, recording.Pcm.Length);
        }
        return new EncodedAudio(wav.ToArray(), "audio/wav", "audio.wav");
    }

    /// <summary>The bytes as float samples. Devices and files often describe plain PCM or float
    /// as "extensible", which NAudio's converters do not take, so that is unwrapped first.</summary>
    private static ISampleProvider Samples(byte[] pcm, int length, WaveFormat format) =>
        new RawSourceWaveStream(pcm, 0, length, format.AsStandardWaveFormat()).ToSampleProvider();
}
