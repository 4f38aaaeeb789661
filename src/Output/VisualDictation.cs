using System.Globalization;
using System.IO;

namespace LorraVia.Output;

/// <summary>
/// One word of the dictation, with when it was spoken, in seconds.
/// </summary>
public readonly record struct TimedWord(string Text, double Start, double End);

/// <summary>
/// The message-and-image sequence a prompt is built from: the words spoken between the pictures,
/// with a marker where each image goes, made from the words that were spoken, the pictures that
/// were taken, and when each of them happened.
/// </summary>
public static class VisualDictation
{
    /// <summary>
    /// Splits the transcript into one more segment than there are images, slicing it at the gap
    /// between words nearest to each image, so the text shown before a picture is what was said
    /// before it. Where no word could be placed, the whole transcript comes first and the images
    /// follow in the order taken.
    /// </summary>
    public static List<string> SegmentTexts(
        string transcript,
        IReadOnlyList<TimedWord> words,
        IReadOnlyList<double> anchors,
        double punctuationReach = 0.7)
    {
        var gaps = WordGaps(transcript, words);
        if (gaps.Count == 0) return new[] { transcript }.Concat(Enumerable.Repeat("", anchors.Count)).ToList();

        var cuts = new List<int>();
        var minimumGap = 0;
        foreach (var anchor in anchors)
        {
            var open = Enumerable.Range(0, gaps.Count).Where(i => i >= minimumGap).ToList();

            double Distance(int index)
            {
                var gap = gaps[index];
                // Gap 0 starts at negative infinity and the last gap ends at positive infinity, so
                // an image before the first word or after the last one is measured only against
                // the word beside it.
                if (anchor < gap.PreviousWordEnd) return gap.PreviousWordEnd - anchor;
                if (anchor > gap.NextWordStart) return anchor - gap.NextWordStart;
                return 0;
            }

            // open is never empty, since minimumGap is always a valid gap index, so the last-gap
            // fallback is never taken.
            var nearest = open.Count > 0 ? open.MinBy(Distance) : gaps.Count - 1;
            var nearestGap = gaps[nearest];

            // An image taken inside a real pause belongs in that pause; otherwise the nearest
            // sentence or clause end within reach wins, and failing that the nearest gap.
            var inPause = Distance(nearest) == 0 && nearestGap.NextWordStart - nearestGap.PreviousWordEnd >= 0.35;
            int? punctuated = open.Where(i => gaps[i].IsPunctuated && Distance(i) <= punctuationReach)
                .Select(i => (int?)i)
                .MinBy(i => Distance(i!.Value));
            // A pause of at least 0.35 s around the image wins outright. Otherwise the closest
            // punctuated gap within punctuationReach seconds wins, and failing that the nearest
            // gap.
            var chosen = inPause ? nearest : punctuated.GetValueOrDefault(nearest);

            cuts.Add(gaps[chosen].Position);
            // The next image may reuse this gap but never an earlier one, so cuts stay in order.
            // Two images on one gap leave an empty segment between them, which Parts drops.
            minimumGap = chosen;
        }

        var segments = new List<string>();
        var previous = 0;
        // Gap positions strictly increase, so no Substring length is negative. The closing cut at
        // the transcript's end gives one more segment than there are anchors.
        foreach (var cut in cuts.Append(transcript.Length))
        {
            segments.Add(transcript.Substring(previous, cut - previous));
            previous = cut;
        }
        return segments;
    }

    /// <summary>
    /// Where each spoken word ends in the transcript and the seconds around it, found by searching
    /// for the words in order. A word that cannot be found nearby stays out rather than being placed
    /// where it does not belong. A gap counts as punctuated when the word before it ends a sentence
    /// or clause.
    /// </summary>
    private static List<Gap> WordGaps(string text, IReadOnlyList<TimedWord> words)
    {
        var spoken = new List<(int Position, double Start, double End)>();
        var from = 0;
        var compare = CultureInfo.InvariantCulture.CompareInfo;
        foreach (var word in words)
        {
            // The engine puts the punctuation it heard on the word ("today."), which the
            // transcript may not have in the same place.
            var cleaned = word.Text.Trim().Trim(PunctuationChars());
            // A word made only of punctuation trims to nothing and gets no gap.
            if (cleaned.Length == 0 || from >= text.Length) continue;
            var match = compare.IndexOf(text, cleaned, from, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);
            // A match 80 or more characters ahead counts as misaligned. The word is dropped and
            // from stays put, so later words can still be found.
            if (match < 0 || match - from >= 80) continue;
            var end = match + cleaned.Length;
            while (end < text.Length && !char.IsWhiteSpace(text[end])) end++;
            spoken.Add((end, word.Start, word.End));
            from = end;
        }
        if (spoken.Count == 0) return new List<Gap>();

        // A leading gap at position 0 lets an image taken before the first word go ahead of all
        // text.
        var gaps = new List<Gap> { new Gap(0, double.NegativeInfinity, spoken[0].Start, false) };
        for (var index = 0; index < spoken.Count; index++)
        {
            var last = index == spoken.Count - 1;
            var position = spoken[index].Position;
            var preceding = position > 0 ? text.Substring(position - 1, 1) : "";
            gaps.Add(new Gap(
                position,
                spoken[index].End,
                last ? double.PositiveInfinity : spoken[index + 1].Start,
                last || Stops.Contains(preceding)));
        }
        return gaps;
    }

    private static char[] PunctuationChars() =>
        ['.', ',', '?', '!', ';', ':', '…', '"', '\'', '(', ')', '[', ']', '-', '–', '—', '“', '”', '‘', '’', '。', '，', '？', '！'];

    /// <summary>
    /// The words with the seconds each was spoken at, estimated from the words' lengths alone, for
    /// when no alignment exists.
    /// </summary>
    public static List<TimedWord> EstimatedWords(string transcript, double duration)
    {
        var texts = transcript.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // Each word gets its length plus one for the space after it. "hi there" over 9 s gives a
        // total of 9, so "hi" runs 0–2 s and "there" 3–8 s. Max keeps the divisor at least 1.
        var total = Math.Max(1, texts.Sum(t => t.Length + 1));
        var offset = 0;
        var result = new List<TimedWord>();
        foreach (var word in texts)
        {
            var start = duration * offset / total;
            offset += word.Length + 1;
            var end = duration * (offset - 1) / total;
            result.Add(new TimedWord(word, start, end));
        }
        return result;
    }

    /// <summary>
    /// The message and image parts interleaved. Empty text segments are left out; every image keeps
    /// its place.
    /// </summary>
    public static List<Part> Parts(IReadOnlyList<string> segmentTexts, int imageCount)
    {
        var parts = new List<Part>();
        // The loop runs to imageCount + 1 so every image is emitted even when there are fewer
        // segments. Image i follows segment i.
        for (var index = 0; index < Math.Max(segmentTexts.Count, imageCount + 1); index++)
        {
            if (index < segmentTexts.Count)
            {
                var text = segmentTexts[index].Trim();
                if (text.Length > 0) parts.Add(new Part.Text(text));
            }
            if (index < imageCount) parts.Add(new Part.Image(index));
        }
        return parts;
    }

    /// <summary>
    /// Turns the parts into plain text: each text as it is, and each image as the label given for it.
    /// </summary>
    public static string PlainText(IEnumerable<Part> parts, Func<int, string> imageLabel) =>
        string.Join(" ", parts.Select(p => p switch
        {
            Part.Text text => text.Value,
            Part.Image image => imageLabel(image.Index),
            _ => "",
        }));

    /// <summary>
    /// Writes each captured image to the capture folder and returns its path, in order and skipping
    /// any that could not be written. Captures older than a day are cleared out first.
    /// </summary>
    public static List<string> SaveCaptures(IReadOnlyList<byte[]> pngs, DateTimeOffset now)
    {
        Directory.CreateDirectory(CaptureFolder);
        foreach (var file in Directory.EnumerateFiles(CaptureFolder))
        {
            try
            {
                if (File.GetLastWriteTimeUtc(file) < now.UtcDateTime.AddDays(-1)) File.Delete(file);
            }
            catch { /* in use or already gone; the next sweep tries again */ }
        }

        var seconds = now.ToUnixTimeSeconds();
        var paths = new List<string>();
        for (var offset = 0; offset < pngs.Count; offset++)
        {
            var path = Path.Combine(CaptureFolder, $"vibe_{seconds}_{offset + 1}.png");
            try
            {
                File.WriteAllBytes(path, pngs[offset]);
                // A failed write adds no entry, so a path's place in the list need not match its
                // image's index.
                paths.Add(path);
            }
            catch { /* skipped, the rest still go */ }
        }
        return paths;
    }

    private static readonly string[] Stops = [".", ",", "?", "!", ";", ":", "…", "。", "，", "？", "！"];

    /// <summary>
    /// Where the captured images are written. Assignable so the checks run against a folder they may delete.
    /// </summary>
    public static string CaptureFolder { get; set; } = Path.Combine(Path.GetTempPath(), "LorraVia", "VisualCaptures");

    public abstract record Part
    {
        public sealed record Text(string Value) : Part;

        public sealed record Image(int Index) : Part;
    }

    private readonly record struct Gap(int Position, double PreviousWordEnd, double NextWordStart, bool IsPunctuated);
}
