using LorraVia.Output;
using Xunit;
using Part = LorraVia.Output.VisualDictation.Part;

namespace LorraVia.Tests;

public class VisualDictationTests
{
    [Fact]
    public void TwoCapturesLandBetweenTheWordsSpokenAroundThem()
    {
        // As VoiceController.DeliverVisualAsync joins it: no alignment, so the words' times are estimated.
        const string text = "Make this look like that";
        // Five words over 5.0 s: word i runs from i to i + 0.8 s, leaving a 0.2 s gap after each.
        var words = VisualDictation.EstimatedWords(text, 5.0); // word i spoken from i to i + 0.8 s
        // 1.9 s falls in the gap after "this" and 3.9 s in the gap after "like".
        var segments = VisualDictation.SegmentTexts(text, words, [1.9, 3.9], 0.7);
        var parts = VisualDictation.Parts(segments, 2);

        // Each later segment keeps its leading space, so joining them gives back the text.
        Assert.Equal(["Make this", " look like", " that"], segments);
        Assert.Equal("Make this [Image 1] look like [Image 2] that",
            VisualDictation.PlainText(parts, i => $"[Image {i + 1}]"));
    }

    [Fact]
    public void ACaptureInAPauseCutsThereElseTheNearestClauseEndWithinReach()
    {
        const string text = "Look here. This one is wrong, fix it";
        TimedWord[] words =
        [
            new("Look", 0.0, 0.3), new("here.", 0.4, 0.7), new("This", 0.8, 1.1),
            new("one", 1.8, 2.1), new("is", 2.2, 2.3), new("wrong,", 2.4, 2.8),
            new("fix", 2.9, 3.1), new("it", 3.2, 3.4),
        ];

        // 1.4 s falls in the pause after "This", though "here." is within reach;
        // 2.15 s falls in the short gap after "one", and "wrong," ends 0.65 s later.
        Assert.Equal(["Look here. This", " one is wrong,", " fix it"],
            VisualDictation.SegmentTexts(text, words, [1.4, 2.15]));
    }

    [Fact]
    public void EveryImageKeepsItsPlaceWhenTheTextAroundItIsEmpty()
    {
        // A capture before the first word leaves an empty first segment.
        var before = VisualDictation.SegmentTexts("hello there", [new("hello", 0.5, 0.8), new("there", 0.9, 1.2)], [0.0]);
        // The image stays first even though its empty text gives no Text part.
        Assert.Equal([new Part.Image(0), new Part.Text("hello there")], VisualDictation.Parts(before, 1));

        // With no word times, the captures cannot be placed, so the text comes first and the
        // images follow in order.
        var unplaced = VisualDictation.SegmentTexts("hello there", [], [1.0, 2.0]);
        Assert.Equal([new Part.Text("hello there"), new Part.Image(0), new Part.Image(1)], VisualDictation.Parts(unplaced, 2));
    }
}
