using LorraVia.Audio;
using NAudio.Wave;
using Xunit;

namespace LorraVia.Tests;

public class AudioTests
{
    /// <summary>A 440 Hz tone the way a typical microphone delivers it: 48 kHz stereo float.</summary>
    private static byte[] Clip(float amplitude, double seconds)
    {
        var samples = new float[(int)(48000 * seconds) * 2];
        for (int i = 0; i < samples.Length; i++)
        {
            samples[i] = amplitude * MathF.Sin(2 * MathF.PI * 440 * (i / 2) / 48000f);
        }
        var bytes = new byte[samples.Length * 4];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    private static Recording Record(float amplitude, double seconds)
    {
        var (pcm, format) = AudioConvert.ToMono16(Clip(amplitude, seconds), WaveFormat.CreateIeeeFloatWaveFormat(48000, 2));
        return new Recording(pcm, format, TimeSpan.FromSeconds(seconds), AudioConvert.PeakLevel(pcm, pcm.Length, format));
    }

    [Fact]
    public void AMicrophoneClipIsUploadedAs16kHzMonoWavOfTheSameLengthAndPeak()
    {
        var recording = Record(0.5f, 1.5);

        var upload = AudioConvert.Encode(recording);

        using var wav = new WaveFileReader(new MemoryStream(upload.Bytes));
        Assert.Equal((16000, 1, 16), (wav.WaveFormat.SampleRate, wav.WaveFormat.Channels, wav.WaveFormat.BitsPerSample));
        Assert.Equal(1.5, wav.TotalTime.TotalSeconds, 0.01);
        Assert.Equal(0.5f, recording.PeakLevel, 0.01f);
        var pcm = new byte[wav.Length];
        wav.ReadExactly(pcm);
        Assert.Equal(recording.Pcm, pcm);
        Assert.Equal(("audio/wav", "audio.wav"), (upload.MediaType, upload.FileName));
    }

    [Theory]
    [InlineData(0f, true)]
    [InlineData(0.004f, true)] // the hiss of a quiet room
    [InlineData(0.2f, false)] // speech
    public void OnlyAudioAboveTheSilenceLevelCountsAsSpeech(float amplitude, bool silent)
    {
        Assert.Equal(silent, AudioConvert.IsSilent(Record(amplitude, 0.5)));
    }
}
