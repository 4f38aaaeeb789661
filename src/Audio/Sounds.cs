using System.IO;
using NAudio.Wave;
using LorraVia.Platform;

namespace LorraVia.Audio;

/// <summary>
/// Short cues so the user hears that listening started, stopped or failed without looking at the
/// pill. Made here as tones (no sound files to ship), played without waiting for them to end.
/// </summary>
public static class Sounds
{
    private static readonly WaveFormat Format = new(44100, 16, 1);
    private static readonly byte[] StartCue = Tones(660, 880);
    private static readonly byte[] StopCue = Tones(880, 660);
    private static readonly byte[] ErrorCue = Tones(330, 0, 330);

    /// <summary>The user's "sounds" setting.</summary>
    public static bool Enabled { get; set; } = true;

    public static void Start() => Play(StartCue);

    public static void Stop() => Play(StopCue);

    public static void Error() => Play(ErrorCue);

    private static void Play(byte[] cue)
    {
        if (!Enabled)
        {
            return;
        }
        var output = new WaveOutEvent();
        try
        {
            output.Init(new RawSourceWaveStream(cue, 0, cue.Length, Format));
            output.PlaybackStopped += (_, _) => output.Dispose();
            output.Play();
        }
        catch (Exception ex)
        {
            // No speakers or headphones: a cue is not worth failing a dictation over.
            output.Dispose();
            Log.Error("Sound", ex);
        }
    }

    /// <summary>70 ms per tone (0 Hz is a pause), faded in and out so it does not click.</summary>
    private static byte[] Tones(params int[] hertz)
    {
        int length = Format.SampleRate * 70 / 1000;
        var pcm = new MemoryStream();
        var writer = new BinaryWriter(pcm);
        foreach (int f in hertz)
        {
            for (int i = 0; i < length; i++)
            {
                double fade = Math.Min(1, Math.Min(i, length - i) / (length * 0.2));
                writer.Write((short)(Math.Sin(2 * Math.PI * f * i / Format.SampleRate) * fade * 0.25 * short.MaxValue));
            }
        }
        return pcm.ToArray();
    }
}
