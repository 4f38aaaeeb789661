using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using LorraVia.Bridge;
using LorraVia.Platform;
using LorraVia.Summer;
using Xunit;

namespace LorraVia.Tests;

/// <summary>The bridge on loopback with real WebSocket clients (job 12), and what rides on it: a
/// focused page (job 9), Ask Summer (job 6), playtest notes (job 8). One collection, so one test
/// at a time: every server takes the same ports and writes the same discovery file.</summary>
[Collection("bridge")]
public sealed class BridgeTests : IDisposable
{
    const string Page = "https://dorletec.com";
    readonly string _dir = Directory.CreateTempSubdirectory("lorravia-bridge-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Theory]
    [InlineData(null, false, "/voice", HttpStatusCode.Unauthorized)]
    [InlineData(null, true, "/other", HttpStatusCode.NotFound)]
    [InlineData("https://evil.example", false, "/voice", HttpStatusCode.Forbidden)]
    public async Task AClientWithoutTokenOrAllowedOriginOrPathIsRefused(string? origin, bool token, string path, HttpStatusCode status)
    {
        using var server = StartServer();
        Assert.Equal(server.Port, Discover().Port);
        using var ws = await ConnectAsync(origin, token, path);
        Assert.Equal((WebSocketState.Closed, status), (ws.State, ws.HttpStatusCode));
    }

    [Fact]
    public async Task HelloWithTheTokenGetsReadyThenTheStatus()
    {
        using var server = StartServer();
        server.StatusProvider = () => new JsonObject { ["type"] = "status", ["talkKey"] = "Alt+Win" };
        using var ws = await ConnectAsync();
        await SendAsync(ws, Hello("engine"));
        var ready = await ReceiveAsync(ws);
        Assert.Equal(("ready", "Alt+Win"), (Type(ready), ready!["talkKey"]!.GetValue<string>()));
        Assert.Equal("status", Type(await ReceiveAsync(ws)));
    }

    [Theory]
    [InlineData("wrong", 1, "token")]
    [InlineData(null, 2, "version")]
    public async Task HelloWithAWrongTokenOrVersionIsClosed(string? token, int version, string code)
    {
        using var server = StartServer();
        using var ws = await ConnectAsync();
        await SendAsync(ws, Hello("engine", token, version));
        var error = await ReceiveAsync(ws);
        Assert.Equal(("error", code), (Type(error), error!["code"]!.GetValue<string>()));
        Assert.Null(await ReceiveAsync(ws));
        Assert.Equal(WebSocketCloseStatus.PolicyViolation, ws.CloseStatus);
    }

    [Fact]
    public async Task SetKeysFromTheEngineReachesTheHandlerAndFromAPageIsIgnored()
    {
        using var server = StartServer();
        var asked = new List<string?>();
        server.SetKeysHandler = key => { asked.Add(key); return new JsonObject { ["ok"] = true }; };
        using var engine = await ReadyAsync("engine");
        await SendAsync(engine, new JsonObject { ["type"] = "voice.set_keys", ["id"] = "k1", ["talkKey"] = "Alt+Win" });
        var reply = await ReceiveAsync(engine);
        Assert.Equal(("voice.keys", "k1"), (Type(reply), reply!["id"]!.GetValue<string>()));

        // A page that calls itself the engine is still a page. Its next hello is answered in order.
        using var page = await ReadyAsync("engine", Page);
        await SendAsync(page, new JsonObject { ["type"] = "voice.set_keys", ["id"] = "k2", ["talkKey"] = "Ctrl" });
        await SendAsync(page, Hello("page"));
        Assert.Equal("ready", Type(await ReceiveAsync(page)));
        Assert.Equal(["Alt+Win"], asked);
    }

    [Fact]
    public async Task AFocusedPageBecomesTheSurfaceAsksForACaptureAndReceivesIt()
    {
        using var server = StartServer();
        var changed = Signal<bool>();
        var requested = Signal<SurfaceInfo?>();
        server.SurfacesChanged += () => changed.TrySetResult(true);
        server.CaptureRequested += s => requested.TrySetResult(s);
        // Without an Origin: for a browser page the bridge also notes its window, which is Win32.
        using var page = await ReadyAsync("page");
        await SendAsync(page, new JsonObject
        {
            ["type"] = "surface", ["surface"] = "board", ["focused"] = true,
            ["actions"] = new JsonArray(new JsonObject { ["id"] = "new-note", ["name"] = "New note" }, new JsonObject { ["id"] = "no-name" }),
        });
        await changed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        var surface = server.FocusedSurface!;
        Assert.Equal(["new-note"], surface.Actions.Select(a => a.Id));

        await SendAsync(page, new JsonObject { ["type"] = "capture.request" });
        Assert.Same(surface, await requested.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        await server.CaptureStartAsync(surface, "c1", "hold");
        await server.CaptureEndAsync(surface, "c1", "hello board", 1200);
        Assert.Equal("capture.start", Type(await ReceiveAsync(page)));
        var end = await ReceiveAsync(page);
        Assert.Equal(("capture.end", "hello board"), (Type(end), end!["text"]!.GetValue<string>()));
    }

    [Fact]
    public async Task AskSummerGoesIntoTheEngineElseOpensTheStudio()
    {
        using var server = StartServer();
        Uri? opened = null;
        var ask = new AskSummer(server, new SummerAccount(new HttpClient(), new Uri("http://127.0.0.1:9/"), _dir, _dir), _ => { })
        {
            LaunchEngine = () => false,
            OpenLink = uri => opened = uri,
        };
        await ask.SendAsync(" move the door ");
        Assert.Equal("http://127.0.0.1:9/studio?prompt=move%20the%20door", opened?.AbsoluteUri);

        using var engine = await ReadyAsync("engine");
        await ask.SendAsync("move the door");
        var sent = await ReceiveAsync(engine);
        Assert.Equal(("chat.send", "move the door"), (Type(sent), sent!["text"]!.GetValue<string>()));

        // An engine the bridge is closing (its message was too big) takes nothing: the Studio opens.
        await engine.SendAsync(new byte[300 * 1024], WebSocketMessageType.Text, true, Timeout());
        Assert.Null(await ReceiveAsync(engine));
        await ask.SendAsync("open the gate");
        Assert.Equal("http://127.0.0.1:9/studio?prompt=open%20the%20gate", opened?.AbsoluteUri);
    }

    [Fact]
    public async Task APlaytestNoteGoesToTheEngineElseABoardThatTakesItElseTheFolder()
    {
        using var server = StartServer();
        var notes = new PlaytestNotes(server) { Folder = _dir };
        using var board = await ReadyAsync("board", Page);
        async Task<PlaytestNotes.Outcome> DeliverAsync(string answer)
        {
            var delivery = notes.DeliverAsync(PlaytestNotes.Build("the door sticks", "Game", [], DateTimeOffset.Now));
            var note = await ReceiveAsync(board);
            await SendAsync(board, new JsonObject { ["type"] = answer, ["id"] = note!["id"]!.GetValue<string>(), ["reason"] = "Board is full" });
            return await delivery;
        }

        Assert.Equal(PlaytestNotes.Outcome.Saved, await DeliverAsync("playtest.failed"));
        Assert.Equal("Board is full", notes.LastReason);
        Assert.Single(Directory.GetFiles(_dir, "note.json", SearchOption.AllDirectories));
        Assert.Equal(PlaytestNotes.Outcome.AddedToBoard, await DeliverAsync("playtest.saved"));

        using var engine = await ReadyAsync("engine");
        Assert.Equal(PlaytestNotes.Outcome.SentToSummer, await notes.DeliverAsync(PlaytestNotes.Build("again", null, [], DateTimeOffset.Now)));
        Assert.Equal("playtest.note", Type(await ReceiveAsync(engine)));
    }

    static BridgeServer StartServer()
    {
        var server = new BridgeServer(() => true, "Ctrl+Win", "9.9.9", devOrigins: false);
        server.Start();
        return server;
    }

    /// <summary>The discovery file, read the way a loopback client finds the bridge.</summary>
    static (int Port, string Token) Discover()
    {
        var file = JsonNode.Parse(File.ReadAllText(AppPaths.BridgeFile))!;
        return (file["port"]!.GetValue<int>(), file["token"]!.GetValue<string>());
    }

    /// <summary>A refused handshake leaves the socket closed, with the status in HttpStatusCode.</summary>
    static async Task<ClientWebSocket> ConnectAsync(string? origin = null, bool token = true, string path = "/voice")
    {
        var (port, secret) = Discover();
        var ws = new ClientWebSocket();
        ws.Options.CollectHttpResponseDetails = true;
        if (origin != null) ws.Options.SetRequestHeader("Origin", origin);
        if (token) ws.Options.AddSubProtocol("token." + secret);
        try { await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{port}{path}"), Timeout()); }
        catch (WebSocketException) { }
        return ws;
    }

    static async Task<ClientWebSocket> ReadyAsync(string client, string? origin = null)
    {
        var ws = await ConnectAsync(origin, token: origin == null);
        await SendAsync(ws, Hello(client));
        Assert.Equal("ready", Type(await ReceiveAsync(ws)));
        return ws;
    }

    static JsonObject Hello(string client, string? token = null, int version = 1) => new()
    {
        ["type"] = "hello", ["version"] = version, ["client"] = client, ["token"] = token ?? Discover().Token,
    };

    static Task SendAsync(WebSocket ws, JsonObject message) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, Timeout());

    /// <summary>The next message, or null when the bridge closed the socket.</summary>
    static async Task<JsonObject?> ReceiveAsync(WebSocket ws)
    {
        var buffer = new byte[64 * 1024];
        int count = 0;
        ValueWebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(buffer.AsMemory(count), Timeout());
            count += result.Count;
        } while (!result.EndOfMessage);
        return result.MessageType == WebSocketMessageType.Close ? null : (JsonObject)JsonNode.Parse(buffer.AsSpan(0, count))!;
    }

    static string? Type(JsonObject? message) => message?["type"]?.GetValue<string>();

    static TaskCompletionSource<T> Signal<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    static CancellationToken Timeout() => new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token;
}
