using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using LorraVia.Bridge;
using LorraVia.Platform;

namespace LorraVia.Summer;

/// <summary>
/// What a playtester's note becomes, everywhere it goes. Built once, sent once, and the same
/// bytes that attach to the Summer chat become a card's images on the board, so the two can
/// never picture different things. Images are downscaled to JPEG here so the payload stays small.
///
/// <para>
/// Every path this class writes lives under <see cref="Folder"/>.
/// </para>
/// </summary>
public sealed class PlaytestNotes
{
    /// <summary>The same ceiling the screenshot attachment uses: six pictures is enough to show a
    /// bug from two angles and not a megabyte of them.</summary>
    public const int MaxImages = 6;

    /// <summary>Long edge, in pixels.</summary>
    public const int MaxSide = 1600;

    /// <summary>Where a note goes when nothing else can take it. Tests point this somewhere that
    /// can be thrown away.</summary>
    public string Folder { get; init; } = Path.Combine(AppPaths.DataDir, "Playtest Notes");

    /// <summary>How long the board gets to say whether <i>it</i> took the note.</summary>
    public TimeSpan BoardAnswerWait { get; init; } = TimeSpan.FromSeconds(20);

    private readonly BridgeServer? _bridge;

    public PlaytestNotes(BridgeServer? bridge) => _bridge = bridge;

    /// <summary>Why the board did not take the last note, when there was a reason.</summary>
    public string? LastReason { get; private set; }

    /// <summary>Assembles a note: its text, the app it was taken in, when, and up to
    /// <see cref="MaxImages"/> pictures as JPEG.</summary>
    public static JsonObject Build(string text, string? app, IReadOnlyList<byte[]> pngs, DateTimeOffset at)
    {
        var images = new JsonArray();
        int n = 0;
        foreach (var png in pngs.Take(MaxImages))
        {
            var jpeg = ToJpeg(png, MaxSide);
            if (jpeg is null) continue;
            images.Add(new JsonObject
            {
                ["name"] = $"playtest-{++n}.jpg",
                ["mime"] = "image/jpeg",
                ["data"] = Convert.ToBase64String(jpeg),
            });
        }

        return new JsonObject
        {
            ["type"] = "playtest.note",
            ["id"] = "n_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant(),
            ["text"] = text,
            ["at"] = at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
            ["app"] = app,
            ["images"] = images,
        };
    }

    public enum Outcome { SentToSummer, AddedToBoard, Saved }

    /// <summary>
    /// Sends the note to Summer, else to the board, which has <see cref="BoardAnswerWait"/> to say
    /// it took it; a note neither takes is saved on this machine with <see cref="Save"/>. It never
    /// vanishes.
    /// </summary>
    public async Task<Outcome> DeliverAsync(JsonObject note)
    {
        // Cleared first so a reason from an earlier note never carries over.
        LastReason = null;

        if (_bridge is not null && await _bridge.SendToEngineAsync(note))
        {
            return Outcome.SentToSummer;
        }

        if (_bridge is not null)
        {
            // Requires a string id, as Build gives.
            var id = note["id"]!.GetValue<string>();
            // RunContinuationsAsynchronously keeps the awaiting code from running inline on
            // whatever thread raises PlaytestAnswered.
            var answer = new TaskCompletionSource<(bool Saved, string? Reason)>(TaskCreationOptions.RunContinuationsAsynchronously);
            void Handler(string answered, bool saved, string? reason)
            {
                // Answers for other notes are ignored; TrySetResult makes a repeated answer for
                // this note harmless.
                if (answered == id) answer.TrySetResult((saved, reason));
            }

            // Subscribed before the send, so an answer that arrives before the await is still
            // caught.
            _bridge.PlaytestAnswered += Handler;
            try
            {
                if (await _bridge.SendToBoardAsync(note))
                {
                    var done = await Task.WhenAny(answer.Task, Task.Delay(BoardAnswerWait));
                    if (ReferenceEquals(done, answer.Task) && answer.Task.Result.Saved)
                    {
                        return Outcome.AddedToBoard;
                    }

                    // A refusal keeps the board's own reason, which may be null; a timeout gets
                    // fixed text. When the board send itself fails, LastReason stays null.
                    LastReason = ReferenceEquals(done, answer.Task) ? answer.Task.Result.Reason : "The board did not answer.";
                }
            }
            finally
            {
                // Runs on every path, so an answer after the wait reaches no handler.
                _bridge.PlaytestAnswered -= Handler;
            }
        }

        // Neither took it: keep it on this machine.
        Save(note);
        return Outcome.Saved;
    }

    /// <summary>
    /// Writes the note into a folder of its own under <see cref="Folder"/>, its images as files
    /// beside a note.json, and returns that folder.
    /// </summary>
    public string Save(JsonObject note)
    {
        var id = note["id"]?.GetValue<string>() ?? "n_note";
        // Local time to the second plus the id, so two saves share a folder only when both match.
        var dir = Path.Combine(Folder, DateTime.Now.ToString("yyyy-MM-dd HHmmss") + " " + id);
        Directory.CreateDirectory(dir);

        // Images leave the payload's body and become files: what someone opens should be a
        // folder a person can read, not a blob inside a JSON.
        var file = (JsonObject)note.DeepClone();
        if (file["images"] is JsonArray images)
        {
            foreach (var image in images.OfType<JsonObject>())
            {
                // GetFileName drops any directory part, so every image lands in dir; two images
                // with the same name overwrite one another.
                var name = Path.GetFileName(image["name"]?.GetValue<string>() ?? "image.jpg");
                File.WriteAllBytes(Path.Combine(dir, name), Convert.FromBase64String(image["data"]!.GetValue<string>()));
                image.Remove("data");
                image["file"] = name;
            }
        }

        File.WriteAllText(Path.Combine(dir, "note.json"), file.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        Log.Info($"playtest: note saved in {dir}");
        return dir;
    }

    /// <summary>Scales the picture so its long edge is at most <paramref name="maxSide"/> and draws it
    /// onto opaque white, since JPEG has no alpha. Null when the bytes are not an image.</summary>
    public static byte[]? ToJpeg(byte[] png, int maxSide)
    {
        try
        {
            using var source = Image.FromStream(new MemoryStream(png));
            // Never enlarges: 3200×1200 with maxSide 1600 gives scale 0.5 and 1600×600, while
            // 800×600 stays as it is.
            var scale = Math.Min(1.0, (double)maxSide / Math.Max(source.Width, source.Height));
            // Rounding a very thin image can reach zero, as 4000×1 scaled by 0.4 does; the floor
            // of 1 keeps the Bitmap valid.
            var width = Math.Max(1, (int)Math.Round(source.Width * scale));
            var height = Math.Max(1, (int)Math.Round(source.Height * scale));

            using var flat = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(flat))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                // Cleared to white before drawing, so transparent pixels come out white rather
                // than black in the 24-bit bitmap.
                g.Clear(Color.White);
                g.DrawImage(source, 0, 0, width, height);
            }

            var encoder = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
                .First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
            using var parameters = new System.Drawing.Imaging.EncoderParameters(1);
            parameters.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 85L);

            using var ms = new MemoryStream();
            flat.Save(ms, encoder, parameters);
            return ms.ToArray();
        }
        catch (Exception ex)
        {
            // Any failure, undecodable bytes or a missing JPEG encoder included, is logged and
            // becomes null; callers skip that picture.
            Log.Error("Playtest image", ex);
            return null;
        }
    }
}
