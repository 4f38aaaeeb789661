using System.Text.Json.Nodes;
using System.Windows;
using LorraVia.Bridge;
using LorraVia.Platform;

namespace LorraVia.Summer;

/// <summary>
/// Everything a spoken passage does with itself once it is text. Held here, off the window,
/// so that the test suite can put a passage through every way without starting one, and
/// so that there is a single place that decides what got to the app, and says so.
/// </summary>
public sealed class AskSummer
{
    /// <summary>How long to wait for the app to connect after starting it.</summary>
    private static readonly TimeSpan EngineWait = TimeSpan.FromSeconds(30);

    /// <summary>What <see cref="OpenBoardAsync"/> starts when nothing is connected: Summer starts
    /// the app, anything else opens the Studio in the browser.</summary>
    public enum Place { Summer, Browser }

    /// <summary>Raised only when the text genuinely went into the app over the bridge.</summary>
    public event Action? Sent;

    private readonly BridgeServer? _bridge;
    private readonly SummerAccount _account;
    private readonly Action<string> _notify;

    public AskSummer(BridgeServer? bridge, SummerAccount account, Action<string> notify)
    {
        _bridge = bridge;
        _account = account;
        _notify = notify;
    }

    /// <summary>
    /// How a Studio URL is handed to the browser. A seam, because opening it on failure is reached
    /// from every test that makes one, and is otherwise a second browser window.
    /// </summary>
    internal Action<Uri> OpenLink { get; set; } = SummerAccount.OpenBrowser;

    /// <summary>
    /// Starts the app and reports whether there was one to start. A seam, so that tests need not
    /// start a real one.
    /// </summary>
    internal Func<bool> LaunchEngine { get; set; } = () =>
    {
        if (SummerEngineLauncher.FindEngine() == null) return false;
        SummerEngineLauncher.Open();
        return true;
    };

    /// <summary>
    /// Sends the passage into Summer as a chat message, starting the app when it is not connected,
    /// and opens the Studio in the browser with the passage when the app cannot be reached.
    /// </summary>
    public async Task SendAsync(string text, IReadOnlyList<byte[]>? screenshots = null)
    {
        // A passage that is empty or only whitespace does nothing: no notice, no launch, no
        // Studio.
        var words = text.Trim();
        if (words.Length == 0) return;

        var message = new JsonObject
        {
            ["type"] = "chat.send",
            ["text"] = words,
            ["source"] = "voice",
        };

        if (screenshots is { Count: > 0 })
        {
            // Screenshots travel as downscaled JPEGs, the same way playtest notes carry theirs.
            var images = new JsonArray();
            int n = 0;
            // At most MaxImages shots are read. A shot that fails to convert is skipped, not
            // replaced, and n counts only converted ones, so names stay consecutive: if the second
            // of three fails, the first and third become screenshot-1 and screenshot-2.
            foreach (var shot in screenshots.Take(PlaytestNotes.MaxImages))
            {
                var jpeg = PlaytestNotes.ToJpeg(shot, PlaytestNotes.MaxSide);
                if (jpeg == null) continue;
                images.Add(new JsonObject
                {
                    ["name"] = $"screenshot-{++n}.jpg",
                    ["mime"] = "image/jpeg",
                    ["data"] = Convert.ToBase64String(jpeg),
                });
            }
            // Set even when every shot failed, leaving an empty array.
            message["images"] = images;
        }

        // Sent is raised only after a bridge send succeeds; the Studio fallbacks never raise it.
        if (_bridge is not null && await _bridge.SendToEngineAsync(message))
        {
            _notify("Sent to Summer");
            Sent?.Invoke();
            Log.Info($"ask summer: {WordCount(words)} words sent to the Summer app");
            return;
        }

        // The app is not connected: start it and send again once it is.
        _notify("Opening Summer…");
        // False means no app was found, so the Studio opens at once rather than after the full
        // wait.
        if (!LaunchEngine())
        {
            // Only the text reaches the Studio; screenshots are not carried.
            OpenStudio(("prompt", words));
            return;
        }

        // Waits at most EngineWait, 30 seconds, then sends the same message object again, so
        // screenshots are not encoded a second time.
        if (_bridge is not null && await _bridge.WaitForEngineAsync(EngineWait) && await _bridge.SendToEngineAsync(message))
        {
            Log.Info("ask summer: sent after opening Summer");
            _notify("Sent to Summer");
            Sent?.Invoke();
            return;
        }

        Log.Info("ask summer: Summer did not connect, opening the Studio");
        OpenStudio(("prompt", words));
    }

    public async Task OpenGameAsync()
    {
        var command = new JsonObject { ["type"] = "open", ["target"] = "game" };
        if (_bridge is not null && await _bridge.SendToEngineAsync(command)) return;

        // Not connected: start the app, or open the Studio when there is none to start.
        if (!LaunchEngine()) OpenStudio(("tab", "projects"));
    }

    /// <summary>
    /// Opens the board in the app. Without <paramref name="place"/> it asks a connected app, then
    /// brings an open board forward; with <see cref="Place.Summer"/> it starts the app instead.
    /// Whatever is left opens the board in the Studio.
    /// </summary>
    public async Task OpenBoardAsync(Place? place = null)
    {
        var open = new JsonObject { ["type"] = "open", ["target"] = "board" };

        if (place == null)
        {
            if (_bridge is not null && await _bridge.SendToEngineAsync(open)) return;

            // Nothing connected to take it. An open board can still be brought forward.
            if (_bridge is not null && await _bridge.BringBoardForwardAsync()) return;
        }

        // LaunchEngine is tried only once place is known to be Summer; with the operands swapped,
        // a Browser request would start the app too. Browser skips both branches and lands on the
        // Studio.
        if (place == Place.Summer && LaunchEngine())
        {
            _notify("Opening Summer…");
            if (_bridge is not null && await _bridge.WaitForEngineAsync(EngineWait)
                && await _bridge.SendToEngineAsync(open)) return;
        }

        OpenStudio(("tab", "board"), ("voice", "1"));
    }

    /// <summary>
    /// A voice note goes to the board through its "new-note" action, with the text as the action's
    /// data. When no board offers that action, the board is opened instead.
    /// </summary>
    public async Task AddNoteAsync(string text)
    {
        // The product first: when the app and its board are already there, putting a note on it is the
        // whole of what was asked, and the browser is never touched to say so.
        if (_bridge?.FindSurfaceAction("new-note") is (var board, var action))
        {
            // Reached only when the bridge exists and a board offers "new-note"; a null bridge
            // fails the pattern, and the call falls through to OpenBoardAsync without the text.
            await _bridge.RunSurfaceActionAsync(board, action, text);
            _notify("Added to the board");
            return;
        }

        // Nothing open to accept it. Bring the board up.
        await OpenBoardAsync();
    }

    /// <summary>Hands a query to the browser. Used when there is no app to put the passage into.</summary>
    private void OpenStudio(params (string name, string value)[] query)
    {
        // Pairs are sorted by name, so the query never depends on argument order: ("voice","1"),
        // ("tab","board") still gives "tab=board&voice=1". Values are escaped, names are not.
        var flags = string.Join("&", query.OrderBy(p => p.name).Select(p => $"{p.name}={Uri.EscapeDataString(p.value)}"));
        // Resolved relative to Gateway: without a trailing slash, its last path segment is
        // replaced by "studio".
        OpenLink(new Uri(_account.Gateway, "studio?" + flags));
    }

    /// <summary>
    /// Splits on spaces only, so "one\ntwo" counts as one word; the count is used only for the log.
    /// </summary>
    private static int WordCount(string text) =>
        text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
}
