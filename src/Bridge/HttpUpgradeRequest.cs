using System.IO;
using System.Text;

namespace LorraVia.Bridge;

/// <summary>The HTTP request that opens a bridge WebSocket, read off the raw TCP stream by hand:
/// the bridge is a bare TcpListener, and must see Path, Host, Origin and the offered token
/// protocol before it agrees to the upgrade.</summary>
public sealed class HttpUpgradeRequest
{
    /// <summary>Far more than a real handshake needs; a client that sends more is not one.</summary>
    const int MaxBytes = 8 * 1024;

    readonly string _method;
    readonly Dictionary<string, string> _headers;

    HttpUpgradeRequest(string method, string path, Dictionary<string, string> headers)
    {
        _method = method;
        Path = path;
        _headers = headers;
    }

    /// <summary>The request target without its query.</summary>
    public string Path { get; }
    /// <summary>
    /// Header lookups ignore case. A repeated Host arrives joined as "a, b" and fails the loopback
    /// check.
    /// </summary>
    public string? Host => _headers.GetValueOrDefault("Host");
    public string? Origin => _headers.GetValueOrDefault("Origin");
    public string? Key => _headers.GetValueOrDefault("Sec-WebSocket-Key");
    /// <summary>
    /// "Connection: keep-alive, Upgrade" qualifies, because each listed value is checked
    /// separately.
    /// </summary>
    public bool IsUpgrade => _method == "GET" && Values("Upgrade").Contains("websocket", StringComparer.OrdinalIgnoreCase)
        && Values("Connection").Contains("upgrade", StringComparer.OrdinalIgnoreCase);
    public IEnumerable<string> Protocols => Values("Sec-WebSocket-Protocol");

    /// <summary>Reads the request line and headers, up to the blank line. Null when the stream ends
    /// first, runs past <see cref="MaxBytes"/>, or does not hold an HTTP/1.x request. The token is
    /// the bridge's deadline for a slow client: reading stops with it.</summary>
    public static async Task<HttpUpgradeRequest?> ReadAsync(Stream stream, CancellationToken ct)
    {
        var head = await ReadHeadAsync(stream, ct);
        if (head == null) return null;
        // The head stops before the blank line, so every line after the first must be a header.
        var lines = head.Split("\r\n");
        var requestLine = lines[0].Split(' ');
        // The request line must be exactly three space-separated parts.
        if (requestLine.Length != 3 || !requestLine[2].StartsWith("HTTP/1.", StringComparison.Ordinal)) return null;

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            int colon = line.IndexOf(':');
            // A line with no colon, or one that starts with a colon, rejects the whole request.
            if (colon <= 0) return null;
            var name = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            // A repeated header is one list, as HTTP defines it.
            headers[name] = headers.TryGetValue(name, out var earlier) ? earlier + ", " + value : value;
        }
        // The query is stripped, so "/voice?x=1" becomes "/voice".
        return new HttpUpgradeRequest(requestLine[0], requestLine[1].Split('?')[0], headers);
    }

    /// <summary>Reads one byte at a time, so nothing after the blank line is taken from the stream
    /// the WebSocket is built on next.</summary>
    static async Task<string?> ReadHeadAsync(Stream stream, CancellationToken ct)
    {
        var head = new byte[MaxBytes];
        for (int n = 0; n < MaxBytes; n++)
        {
            if (await stream.ReadAsync(head.AsMemory(n, 1), ct) == 0) return null;
            // Stops at the first CRLFCRLF. If 8 KiB pass without one, the result is null.
            if (n >= 3 && head[n - 3] == '\r' && head[n - 2] == '\n' && head[n - 1] == '\r' && head[n] == '\n')
                return Encoding.Latin1.GetString(head, 0, n - 3);
        }
        return null;
    }

    /// <summary>A header's comma-separated values, trimmed.</summary>
    IEnumerable<string> Values(string header) =>
        _headers.GetValueOrDefault(header)?.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries) ?? [];
}
