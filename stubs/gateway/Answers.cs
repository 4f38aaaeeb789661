// A stand-in for the Summer gateway, which can't be had here: its answers are worked out from what
// LorraVia sends, since no speech recognition or language model is to be had on this machine.
using System.Buffers.Binary;
using System.Text;

namespace SummerGateway;

static class Answers
{
    /// The one model the stand-in offers, named for what it does.
    public const string Model = "stand-in/tidy-input";

    private static readonly HashSet<string> Fillers = ["um", "uh", "erm", "hmm"];

    /// What the upload was, in words: its length, and how loud it is when it is 16-bit PCM WAV,
    /// so a dictation through the stand-in still shows that the recording arrived whole.
    public static string Transcript(byte[] audio, string mediaType, TimeSpan duration)
    {
        var text = $"{duration.TotalSeconds:0.0} seconds of audio ({mediaType}, {audio.Length / 1024.0:0.#} KB)";
        return Peak(audio) switch
        {
            null => text + ".",
            < 0.01f => text + ", silent.",
            < 0.1f => text + ", quiet.",
            < 0.5f => text + ", at a speaking level.",
            _ => text + ", loud.",
        };
    }

    /// The input back, tidied: spaces collapsed, fillers dropped, a capital and a full stop.
    public static string Tidy(string input)
    {
        var words = input.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => !Fillers.Contains(w.TrimEnd(',', '.').ToLowerInvariant()));
        var text = string.Join(' ', words);
        if (text.Length == 0) return "";
        text = char.ToUpperInvariant(text[0]) + text[1..];
        return ".!?".Contains(text[^1]) ? text : text + ".";
    }

    /// The peak of a 16-bit PCM WAV's samples (0..1), plain or "extensible"; null for anything else.
    private static float? Peak(byte[] wav)
    {
        if (wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
            return null;
        var pcm16 = false;
        for (var at = 12; at + 8 <= wav.Length;)
        {
            var id = Encoding.ASCII.GetString(wav, at, 4);
            var size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(wav.AsSpan(at + 4)), (uint)(wav.Length - at - 8));
            var body = wav.AsSpan(at + 8, size);
            if (id == "fmt " && size >= 16)
                pcm16 = BinaryPrimitives.ReadUInt16LittleEndian(body) is 1 or 0xFFFE && BinaryPrimitives.ReadUInt16LittleEndian(body[14..]) == 16;
            if (id == "data" && pcm16)
            {
                var peak = 0;
                for (var i = 0; i + 1 < body.Length; i += 2)
                    peak = Math.Max(peak, Math.Abs((int)BinaryPrimitives.ReadInt16LittleEndian(body[i..])));
                return peak / 32768f;
            }
            at += 8 + size + size % 2;
        }
        return null;
    }
}
