/*
 * Runs a WebSocket server that listens only on the loopback address and serves the /voice path.
 * Start takes the first free port in a small range, creates a random token, and writes the port,
 * token and process id to a discovery file. Each accepted TCP client passes a hand-written HTTP
 * upgrade check. A client without an Origin header must present the token, and a browser page must
 * come from an allowlisted origin. After a "hello" message marks a connection ready, incoming JSON
 * messages are turned into events, and the public send methods push messages back to a chosen
 * connection. Connections, known surfaces and page windows share one per-connection id and are
 * removed together when the socket ends.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LorraVia.Native;
using LorraVia.Platform;

namespace LorraVia.Bridge;

/// <summary>The tiny loopback bridge a voice runtime talks to: a WebSocket server on the first
/// free port in 47615-47619, JSON protocol v1, and a discovery file (port, token, pid) written
/// into the app-data folder.</summary>
public sealed class BridgeServer : IDisposable
{
    public const int ProtocolVersion = 1;
    public const int DefaultPort = 47615;
    /// <summary>
    /// Upper bound on one reassembled message. ReceiveLoopAsync closes the socket with
    /// MessageTooBig as soon as the buffered bytes go past it.
    /// </summary>
    const int MaxMessageBytes = 256 * 1024;

    /// <summary>
    /// Live connections keyed by their generated id. An entry is added right after the 101 response
    /// and removed when the receive loop exits.
    /// </summary>
    readonly ConcurrentDictionary<string, Connection> _connections = new();
    readonly CancellationTokenSource _stop = new();
    TcpListener? _listener;
    /// <summary>
    /// Set by Start. For connections without an Origin it is checked twice: as a subprotocol during
    /// the upgrade and again as the "token" field of hello.
    /// </summary>
    string _token = "";
    /// <summary>
    /// The last surface each connection reported as focused. It is kept after focus moves
    /// elsewhere, so FindSurfaceAction and the board lookups can still find it.
    /// </summary>
    readonly ConcurrentDictionary<string, SurfaceInfo> _known = new();
    /// <summary>
    /// The one surface most recently reported as focused by any connection. It is cleared when that
    /// connection reports unfocus or disconnects.
    /// </summary>
    SurfaceInfo? _focused;
    /// <summary>
    /// The foreground window recorded when a page connection reported focus. BringBoardForwardAsync
    /// uses it.
    /// </summary>
    readonly ConcurrentDictionary<string, IntPtr> _pageWindow = new();
    readonly Func<bool> _signedIn;
    readonly string _talkKey;
    readonly string _appVersion;
    readonly bool _devOrigins;

    public int Port { get; private set; }
    /// <summary>
    /// Doubles as the proof of the token during the upgrade and as the subprotocol echoed back in
    /// the 101 response.
    /// </summary>
    string TokenProtocol => "token." + _token;

    public event Action<SurfaceInfo?>? CaptureRequested;
    public event Action<string, bool>? CaptureStopRequested;   // id, cancel
    public event Action<string, bool, JsonNode?>? ToolResult;
    public event Action? SurfacesChanged;
    /// <summary>A loopback client asked the assistant to open, optionally at a section.</summary>
    public event Action<string?>? VoiceOpenRequested;

    /// <summary>The compact status message sent after the handshake. The app computes it;
    /// the bridge stays thin.</summary>
    public Func<JsonObject?>? StatusProvider { set; get; }
    /// <summary>The assistant's appearance value — only the engine may send it.</summary>
    public event Action<string>? AppearanceReceived;
    /// <summary>The engine asked to change the talk key. The app saves it, applies it, and
    /// returns the reply frame the engine awaits.</summary>
    public Func<string?, JsonObject?>? SetKeysHandler { set; get; }
    /// <summary>A playtest outcome reported by a page: id, saved, reason.</summary>
    public event Action<string, bool, string?>? PlaytestAnswered;
    public event Action? EngineReady;
    /// <summary>A page with an allowed origin completed its hello.</summary>
    public event Action<string>? PageConnected;

    public BridgeServer(Func<bool> signedIn, string talkKey, string appVersion, bool devOrigins)
    { _signedIn = signedIn; _talkKey = talkKey; _appVersion = appVersion; _devOrigins = devOrigins; }

    /// <summary>
    /// Hands out the focused surface only while its connection is still registered, so a surface
    /// from a closed socket is reported as null.
    /// </summary>
    public SurfaceInfo? FocusedSurface =>
        _focused != null && _connections.ContainsKey(_focused.ConnectionId) ? _focused : null;

    public bool EngineConnected => _connections.Values.Any(c => c.Client == "engine");

    /// <summary>
    /// A board is a ready connection with an Origin that either named itself "board" in hello or
    /// last reported a "board" surface. SendToBoardAsync and BringBoardForwardAsync repeat this
    /// same test.
    /// </summary>
    public bool BoardConnected => _connections.Values.Any(c =>
        c.Ready && c.Origin != null && (c.Client == "board" || (_known.TryGetValue(c.Id, out var s) && s.Surface == "board")));

    public void Start()
    {
        // 32 random bytes become a 64-character lowercase hex token, new on every Start.
        _token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        // Ports are tried in order. For example, if 47615 is in use, its SocketException is
        // swallowed and 47616 is tried next.
        for (int port = DefaultPort; port <= 47619; port++)
        {
            try
            {
                var l = new TcpListener(IPAddress.Loopback, port);
                l.Start();
                _listener = l;
                Port = port;
                break;
            }
            catch (SocketException) { /* port taken — next one */ }
        }
        // When all five ports fail, no discovery file is written and nothing accepts connections.
        if (_listener == null) { Log.Error("Bridge: no free port in 47615-47619"); return; }
        // Written only after Port is known, so the file always names the port that is actually
        // bound.
        WriteBridgeFile();
        // The accept loop is not awaited. It runs until Dispose cancels _stop.
        _ = AcceptLoopAsync(_listener, _stop.Token);
        Log.Info($"Bridge listening on 127.0.0.1:{Port}");
    }

    void WriteBridgeFile()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.BridgeDir);
            var json = new JsonObject
            {
                ["version"] = ProtocolVersion,
                ["port"] = Port,
                ["token"] = _token,
                ["pid"] = Environment.ProcessId,
            };
            // The content goes to a temporary file that is then moved over the real one, so the
            // discovery file is replaced in one step rather than rewritten in place.
            var tmp = AppPaths.BridgeFile + ".tmp";
            File.WriteAllText(tmp, json.ToJsonString());
            File.Move(tmp, AppPaths.BridgeFile, overwrite: true);
        }
        catch (Exception e) { Log.Error("Bridge file", e); }
    }

    // --- Incoming connections -----------------------------------------------

    async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        // Any failure from AcceptTcpClientAsync, including cancellation or a stopped listener,
        // ends this loop.
        while (!ct.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await listener.AcceptTcpClientAsync(ct); }
            catch { break; }
            // Each client runs on its own unawaited task, so a slow handshake does not hold up
            // later accepts.
            _ = HandleAsync(tcp, ct);
        }
    }

    async Task HandleAsync(TcpClient tcp, CancellationToken ct)
    {
        using var ownedTcp = tcp;
        var stream = tcp.GetStream();
        WebSocket? socket = null;
        try
        {
            // The handshake must complete promptly (slowloris defense).
            using var handshakeTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 5-second limit covers only reading the upgrade request. Later writes and the
            // receive loop use the outer token.
            handshakeTimeout.CancelAfter(TimeSpan.FromSeconds(5));
            var request = await HttpUpgradeRequest.ReadAsync(stream, handshakeTimeout.Token);
            // A null request gets no response at all and the TCP client is disposed.
            if (request == null) return;

            string? refusal = CheckRequest(request);
            if (refusal != null)
            {
                // The refusal is a status line such as "403 Forbidden", sent with an empty body
                // before the connection closes.
                await WriteAsync(stream, "HTTP/1.1 " + refusal + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n", ct);
                return;
            }
            // The standard WebSocket accept value: SHA-1 of the client key joined with the fixed
            // protocol GUID, then base64-encoded.
            string accept = Convert.ToBase64String(SHA1.HashData(
                Encoding.ASCII.GetBytes(request.Key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            // Only clients without an Origin, which have already proved the token, get the
            // subprotocol echoed back. Pages get none.
            string? subProtocol = request.Origin == null ? TokenProtocol : null;
            await WriteAsync(stream,
                "HTTP/1.1 101 Switching Protocols\r\n" +
                "Upgrade: websocket\r\nConnection: Upgrade\r\n" +
                "Sec-WebSocket-Accept: " + accept + "\r\n" +
                (subProtocol != null ? "Sec-WebSocket-Protocol: " + subProtocol + "\r\n" : "") +
                "\r\n", ct);

            // The 20-second keep-alive interval applies to every connection.
            socket = WebSocket.CreateFromStream(stream, isServer: true, subProtocol, TimeSpan.FromSeconds(20));
            var connection = new Connection(Guid.NewGuid().ToString("N"), socket, request.Origin);
            _connections[connection.Id] = connection;
            // The cleanup below runs however the receive loop ends, so no map keeps an entry for a
            // dead socket.
            try { await ReceiveLoopAsync(connection, ct); }
            finally
            {
                _connections.TryRemove(connection.Id, out _);
                _known.TryRemove(connection.Id, out _);
                _pageWindow.TryRemove(connection.Id, out _);
                // SurfacesChanged fires on disconnect only when this connection held the focus.
                if (_focused?.ConnectionId == connection.Id)
                {
                    _focused = null;
                    SurfacesChanged?.Invoke();
                }
            }
        }
        catch (Exception e) when (e is IOException or WebSocketException or OperationCanceledException or ObjectDisposedException)
        { }
        catch (Exception e) { Log.Error("Bridge connection", e); }
        finally { socket?.Dispose(); }
    }

    /// <summary>
    /// Checks run in this order: path, key and upgrade header, Host, and then either the token (no
    /// Origin) or the allowlist (Origin). The result is the status line to send back, or null to
    /// accept.
    /// </summary>
    string? CheckRequest(HttpUpgradeRequest request)
    {
        if (request.Path != "/voice") return "404 Not Found";
        if (string.IsNullOrEmpty(request.Key) || !request.IsUpgrade) return "400 Bad Request";
        // Only requests addressed to a loopback host are served.
        if (!IsLoopbackHost(request.Host, Port)) return "421 Misdirected Request";
        if (request.Origin == null)
        {
            // The client may offer several subprotocols, and one of them must equal "token." plus
            // the token.
            if (!request.Protocols.Any(p => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(p), Encoding.UTF8.GetBytes(TokenProtocol))))
                return "401 Unauthorized";
            return null;
        }
        // The comparison ignores case. The dev entries, including DevGatewayOrigin, only count
        // when _devOrigins is true.
        if (!AllowedOrigins(_devOrigins, DevGatewayOrigin).Contains(request.Origin, StringComparer.OrdinalIgnoreCase))
            return "403 Forbidden";
        return null;
    }

    /// <summary>
    /// The Host must match exactly, bound port included. For example, "localhost:47616" passes only
    /// when Port is 47616, and a Host without a port fails.
    /// </summary>
    internal static bool IsLoopbackHost(string? host, int port) =>
        !string.IsNullOrEmpty(host) && (host == $"127.0.0.1:{port}" || host == $"localhost:{port}" || host == $"[::1]:{port}");

    /// <summary>
    /// Frames are read 16 KiB at a time and appended to one buffer until EndOfMessage.
    /// </summary>
    async Task ReceiveLoopAsync(Connection c, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (c.Socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            var result = await c.Socket.ReceiveAsync(buffer, ct);
            if (result.MessageType == WebSocketMessageType.Close) break;
            message.Write(buffer, 0, result.Count);
            // The limit is checked after each frame is appended. A 300 KiB message arriving in 16
            // KiB frames is rejected once the buffer passes 256 KiB, before the whole message has
            // arrived.
            if (message.Length > MaxMessageBytes) { await c.CloseAsync(WebSocketCloseStatus.MessageTooBig, "too big"); return; }
            if (!result.EndOfMessage) continue;
            // Binary messages are read to their end and then thrown away.
            if (result.MessageType != WebSocketMessageType.Text) { message.SetLength(0); continue; }
            JsonNode? node = null;
            try { node = JsonNode.Parse(message.ToArray()); } catch { /* malformed — ignore */ }
            // The buffer is reset whether or not parsing succeeded. Malformed JSON and non-object
            // values are dropped silently.
            message.SetLength(0);
            if (node is JsonObject msg)
            {
                // GetValue on a field of the wrong type throws. The catch drops only that message
                // and keeps the connection open.
                try { await OnMessageAsync(c, msg); }
                catch (Exception e) when (e is InvalidOperationException or FormatException) { /* ignore  */ }
            }
        }
    }

    /// <summary>
    /// hello is the only message accepted before the connection is ready. Every other type is
    /// ignored until hello succeeds.
    /// </summary>
    async Task OnMessageAsync(Connection c, JsonObject msg)
    {
        string? type = msg["type"]?.GetValue<string>();
        if (type == null) return;

        if (type == "hello")
        {
            // A missing version counts as 0, so a hello without one is rejected with a "version"
            // error and closed.
            if ((msg["version"]?.GetValue<int>() ?? 0) != ProtocolVersion)
            {
                await c.SendAsync(new JsonObject { ["type"] = "error", ["code"] = "version" });
                await c.CloseAsync(WebSocketCloseStatus.PolicyViolation, "version");
                return;
            }
            // Clients without an Origin must repeat the token in hello. A missing token is
            // compared as an empty string and fails.
            if (c.Origin == null)
            {
                if (!CryptographicOperations.FixedTimeEquals(
                    Encoding.UTF8.GetBytes(msg["token"]?.GetValue<string>() ?? ""), Encoding.UTF8.GetBytes(_token)))
                {
                    await c.SendAsync(new JsonObject { ["type"] = "error", ["code"] = "token" });
                    await c.CloseAsync(WebSocketCloseStatus.PolicyViolation, "token");
                    return;
                }
            }
            // A page asserts its own origin in hello; it must match the handshake Origin.
            if (c.Origin != null && msg["origin"] is JsonValue ov && ov.TryGetValue<string>(out var helloOrigin)
                && !string.Equals(helloOrigin.TrimEnd('/'), c.Origin, StringComparison.OrdinalIgnoreCase))
            {
                await c.SendAsync(new JsonObject { ["type"] = "error", ["code"] = "origin" });
                await c.CloseAsync(WebSocketCloseStatus.PolicyViolation, "origin");
                return;
            }
            // A page cannot claim "engine": any connection with an Origin that does so becomes
            // "page". Other names are cut to 24 characters, and a missing name means "page".
            var claimed = msg["client"]?.GetValue<string>() ?? "page";
            c.Client = claimed == "engine" && c.Origin != null ? "page" : Trim(claimed, 24);
            c.Ready = true;
            // The status values override the constructor's talk key. The fallback free key is the
            // talk key followed by " + Space".
            var status = StatusProvider?.Invoke();
            await c.SendAsync(new JsonObject
            {
                ["type"] = "ready",
                ["version"] = ProtocolVersion,
                ["app"] = "lorravia",
                ["appVersion"] = _appVersion,
                ["platform"] = "windows",
                ["talkKey"] = status?["talkKey"]?.GetValue<string>() ?? _talkKey,
                ["freeKey"] = status?["freeKey"]?.GetValue<string>() ?? (_talkKey + " + Space"),
                ["signedIn"] = _signedIn(),
            });
            // The full status object follows the ready message as a separate frame.
            if (status != null) await c.SendAsync(status);
            // EngineReady also completes any pending WaitForEngineAsync.
            if (c.Client == "engine") EngineReady?.Invoke();
            else if (c.Origin != null) PageConnected?.Invoke(c.Origin);
            return;
        }
        if (!c.Ready) return;

        switch (type)
        {
            case "surface":
            {
                var surface = msg["surface"]?.GetValue<string>();
                bool focused = msg["focused"]?.GetValue<bool>() ?? false;
                if (surface != null && focused)
                {
                    var actions = new List<SurfaceAction>();
                    // At most 50 action objects are read. Entries without an id or name are
                    // skipped, names are cut to 80 characters and details to 120.
                    if (msg["actions"] is JsonArray arr)
                        foreach (var a in arr.OfType<JsonObject>().Take(50))
                        {
                            var id = a["id"]?.GetValue<string>();
                            var name = a["name"]?.GetValue<string>();
                            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(name)) continue;
                            actions.Add(new SurfaceAction(id, Trim(name, 80), a["detail"]?.GetValue<string>() is string d ? Trim(d, 120) : null));
                        }
                    // Whichever connection reports focus last replaces _focused, even if another
                    // connection held it.
                    _focused = new SurfaceInfo(c.Id, Trim(surface, 24), msg["title"]?.GetValue<string>() is string t ? Trim(t, 80) : null, actions);
                    _known[c.Id] = _focused;
                    // Whatever window is in the foreground when the message arrives is taken as
                    // the page's window.
                    if (c.Origin != null) _pageWindow[c.Id] = Win32.GetForegroundWindow();
                }
                else if (_focused?.ConnectionId == c.Id) _focused = null;
                SurfacesChanged?.Invoke();
                break;
            }
            case "capture.request":
            {
                // A capture request gets its own surface only if this connection holds the focus.
                // Otherwise the handler receives null.
                var surface = _focused?.ConnectionId == c.Id ? _focused : null;
                CaptureRequested?.Invoke(surface);
                break;
            }
            case "voice.open":
            {
                if (c.Origin != null) break;   // only a loopback client may open voice
                VoiceOpenRequested?.Invoke(msg["section"]?.GetValue<string>());
                break;
            }
            case "voice.set_keys":
            {
                // Only the engine, and only over a loopback connection without an Origin.
                if (c.Client != "engine" || c.Origin != null) break;
                var keyNode = msg["talkKey"] as JsonValue;
                string? talkKey = keyNode != null && keyNode.TryGetValue<string>(out var tk) ? Trim(tk, 32) : null;
                // With no handler set, the engine still receives a reply, an ok=false "not_ready"
                // frame.
                var reply = SetKeysHandler?.Invoke(talkKey) ?? new JsonObject
                {
                    ["ok"] = false,
                    ["error"] = "not_ready",
                    ["message"] = "LorraVia is still starting. Try again in a moment.",
                };
                reply["type"] = "voice.keys";
                // The request id, cut to 64 characters, is echoed back so the engine can match the
                // reply to its request.
                if (msg["id"] is JsonValue idNode && idNode.TryGetValue<string>(out var rid)) reply["id"] = Trim(rid, 64);
                await c.SendAsync(reply);
                break;
            }
            case "appearance":
            {
                // Only the engine may speak of the assistant's own appearance.
                if (c.Client != "engine") break;
                var value = msg["value"]?.GetValue<string>();
                if (value == null) break;
                AppearanceReceived?.Invoke(value);
                break;
            }
            case "capture.cancel":
            case "capture.stop":
            {
                var id = msg["id"]?.GetValue<string>();
                // Only the connection that holds the focus can stop or cancel a capture. The flag
                // is true for "capture.cancel".
                if (id != null && _focused?.ConnectionId == c.Id)
                    CaptureStopRequested?.Invoke(id, type == "capture.cancel");
                break;
            }
            case "playtest.saved":
            case "playtest.failed":
            {
                // Only a page connection reports a playtest outcome. id and reason are display
                // text: trimmed, never parsed.
                if (c.Origin == null) break;
                var noteId = msg["id"]?.GetValue<string>();
                if (noteId == null) break;
                PlaytestAnswered?.Invoke(noteId, type == "playtest.saved",
                    msg["reason"] is JsonValue r && r.TryGetValue<string>(out var reason) ? Trim(reason, 120) : null);
                break;
            }
            case "tool.result":
            {
                var id = msg["id"]?.GetValue<string>();
                // A missing ok counts as false. The result node is passed on as is and may be
                // null.
                if (id != null) ToolResult?.Invoke(id, msg["ok"]?.GetValue<bool>() ?? false, msg["result"]);
                break;
            }
        }
    }

    /// <summary>
    /// Truncates to the first max characters, for example Trim("abcdef", 4) gives "abcd". Shorter
    /// strings come back unchanged.
    /// </summary>
    static string Trim(string s, int max) => s.Length <= max ? s : s[..max];

    /// <summary>Pushes the compact status message to every ready connection.</summary>
    public async Task BroadcastStatusAsync(JsonObject status)
    {
        // Sends go out one connection at a time, and each one gets its own deep copy of the
        // status.
        foreach (var c in _connections.Values.Where(c => c.Ready))
            await c.SendAsync((JsonObject)status.DeepClone());
    }

    // --- Outgoing -------------------------------------------------------------

    public Task CaptureStartAsync(SurfaceInfo surface, string id, string mode) =>
        SendToAsync(surface.ConnectionId, new JsonObject
        {
            ["type"] = "capture.start", ["id"] = id, ["mode"] = mode, ["at"] = Now(),
        });

    /// <summary>
    /// Like the other outgoing capture messages, this goes only to the surface's connection and is
    /// silently dropped if that connection is gone.
    /// </summary>
    public Task CaptureModeAsync(SurfaceInfo surface, string id, string mode) =>
        SendToAsync(surface.ConnectionId, new JsonObject { ["type"] = "capture.mode", ["id"] = id, ["mode"] = mode, ["at"] = Now() });

    public Task CaptureEndAsync(SurfaceInfo surface, string id, string text, long audioMs) =>
        SendToAsync(surface.ConnectionId, new JsonObject
        {
            ["type"] = "capture.end", ["id"] = id, ["text"] = text, ["audioMs"] = audioMs, ["at"] = Now(),
        });

    public Task CaptureCancelAsync(SurfaceInfo surface, string id) =>
        SendToAsync(surface.ConnectionId, new JsonObject { ["type"] = "capture.cancel", ["id"] = id });

    /// <summary>
    /// Each run gets a fresh id of "a_" plus 12 hex characters.
    /// </summary>
    public Task RunSurfaceActionAsync(SurfaceInfo surface, SurfaceAction action, string selection) =>
        SendToAsync(surface.ConnectionId, new JsonObject
        {
            ["type"] = "action.run", ["id"] = "a_" + Guid.NewGuid().ToString("N")[..12],
            ["action"] = action.Id, ["selection"] = selection,
        });

    public async Task<bool> SendToEngineAsync(JsonObject message)
    {
        // Picks the first ready engine connection. False means none was found or the send did not
        // go.
        var c = _connections.Values.FirstOrDefault(c => c.Client == "engine" && c.Ready);
        if (c == null) return false;
        try { return await c.SendAsync(message); } catch { return false; }
    }

    public async Task<bool> SendToBoardAsync(JsonObject message)
    {
        var c = _connections.Values.FirstOrDefault(x =>
            x.Ready && x.Origin != null && (x.Client == "board" || (_known.TryGetValue(x.Id, out var s) && s.Surface == "board")));
        if (c == null) return false;
        try { return await c.SendAsync(message); } catch { return false; }
    }

    public async Task<bool> WaitForEngineAsync(TimeSpan timeout)
    {
        // The fast path covers an engine that is already ready. Otherwise the method waits for the
        // next EngineReady or the timeout, whichever comes first.
        if (_connections.Values.Any(c => c.Client == "engine" && c.Ready)) return true;
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void Handler() => ready.TrySetResult();
        EngineReady += Handler;
        // The handler is removed in finally, so repeated waits do not pile up subscriptions.
        try { return await Task.WhenAny(ready.Task, Task.Delay(timeout)) == ready.Task; }
        finally { EngineReady -= Handler; }
    }

    /// <summary>Brings the remembered board page's window to the foreground and asks the page to
    /// take focus. Returns false when no board page is connected.</summary>
    public async Task<bool> BringBoardForwardAsync()
    {
        var board = _connections.Values.FirstOrDefault(c =>
            c.Ready && c.Origin != null && (c.Client == "board" ||
            (_known.TryGetValue(c.Id, out var s) && s.Surface == "board")));
        if (board == null) return false;
        // A missing or zero window handle skips the foreground step, but the page is still asked
        // to take focus.
        if (_pageWindow.TryGetValue(board.Id, out var window) && window != IntPtr.Zero)
            Foreground.Bring(window);
        // The method returns true once a board connection exists, even if this send fails.
        try { await board.SendAsync(new JsonObject { ["type"] = "focus" }); }
        catch { /* best effort */ }
        return true;
    }

    public (SurfaceInfo surface, SurfaceAction action)? FindSurfaceAction(string actionId)
    {
        // The focused surface is searched first, then every known surface. Entries whose
        // connection has closed are skipped.
        foreach (var s in new[] { FocusedSurface }.Concat(_known.Values))
        {
            if (s == null || !_connections.ContainsKey(s.ConnectionId)) continue;
            var a = s.Actions.FirstOrDefault(a => a.Id == actionId);
            if (a != null) return (s, a);
        }
        return null;
    }

    /// <summary>Makes the engine execute one of its own tools and returns a correlation
    /// id; the ToolResult event delivers the outcome. Null when no engine is ready or the call did not go.</summary>
    public async Task<string?> CallEngineToolAsync(string name, JsonObject args)
    {
        var engine = _connections.Values.FirstOrDefault(c => c.Client == "engine" && c.Ready);
        if (engine == null) return null;
        // The correlation id is "t_" plus 12 hex characters. A tool.result message carrying it
        // raises ToolResult.
        var id = "t_" + Guid.NewGuid().ToString("N")[..12];
        if (!await engine.SendAsync(new JsonObject { ["type"] = "tool.call", ["id"] = id, ["name"] = name, ["args"] = args })) return null;
        return id;
    }

    async Task SendToAsync(string connectionId, JsonObject message)
    {
        // A connection that has already closed makes this a silent no-op.
        if (_connections.TryGetValue(connectionId, out var c)) await c.SendAsync(message);
    }

    /// <summary>
    /// Milliseconds since the Unix epoch, in UTC.
    /// </summary>
    static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    static Task WriteAsync(Stream stream, string text, CancellationToken ct) =>
        stream.WriteAsync(Encoding.ASCII.GetBytes(text), ct).AsTask();

    public void Dispose()
    {
        // The order matters: cancel the loops, stop the listener, and abort every open socket
        // before touching the discovery file.
        _stop.Cancel();
        try { _listener?.Stop(); } catch { }
        foreach (var c in _connections.Values) c.Socket.Abort();
        try
        {
            // The file is deleted only if it still contains this instance's token. A file
            // rewritten with another token is left in place.
            if (File.Exists(AppPaths.BridgeFile) && File.ReadAllText(AppPaths.BridgeFile).Contains(_token))
                File.Delete(AppPaths.BridgeFile);
        }
        catch { }
    }

    /// <summary>Origins of the page host, for the Origin allowlist. A dev build adds
    /// https://localhost:3000 and http://127.0.0.1:3000, plus the given gateway origin.</summary>
    public static IReadOnlyList<string> AllowedOrigins(bool dev, string? devGatewayOrigin = null)
    {
        // The base list is always included. Dev mode adds two local origins and the optional
        // gateway origin, stripped of a trailing slash.
        var origins = new List<string> { "https://dorletec.com", "https://www.dorletec.com", "http://localhost:3000" };
        if (dev)
        {
            origins.AddRange(["https://localhost:3000", "http://127.0.0.1:3000"]);
            if (!string.IsNullOrEmpty(devGatewayOrigin)) origins.Add(devGatewayOrigin.TrimEnd('/'));
        }
        return origins;
    }
    /// <summary>An extra gateway page-host origin allowed in dev builds. Null means only the
    /// default origins apply.</summary>
    public string? DevGatewayOrigin { get; init; }

    /// <summary>
    /// Per-socket state: the fixed id and Origin, the client name and readiness set by hello, and a
    /// send lock.
    /// </summary>
    sealed class Connection(string id, WebSocket socket, string? origin)
    {
        /// <summary>
        /// Lets only one send run at a time on the socket, because concurrent callers such as a
        /// broadcast and a reply could otherwise overlap.
        /// </summary>
        readonly SemaphoreSlim _send = new(1, 1);
        public string Id { get; } = id;
        public WebSocket Socket { get; } = socket;
        public string? Origin { get; } = origin;
        public string Client { get; set; } = "page";
        public bool Ready { get; set; }

        /// <summary>False when the socket is closing or closed, so the message never went.</summary>
        public async Task<bool> SendAsync(JsonObject message)
        {
            // A closed or closing socket returns false without taking the lock.
            if (Socket.State != WebSocketState.Open) return false;
            await _send.WaitAsync();
            try { await Socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None); return true; }
            catch { return false; /* closed mid-send */ }
            finally { _send.Release(); }
        }

        public async Task CloseAsync(WebSocketCloseStatus status, string reason)
        {
            // Errors while closing are swallowed. The receive loop or the caller's finally handles
            // the teardown.
            try { await Socket.CloseAsync(status, reason, CancellationToken.None); } catch { }
        }
    }
}
