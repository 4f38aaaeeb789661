using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorraVia.Summer;

/// <summary>
/// Signs Voice into the SAME Summer account as Summer Desktop, which keeps its
/// token at `~/.summer/auth-token`.
///
/// CLI sign-in flow:
///   1. we pick a random session id and a PKCE-style verifier, and register the verifier's challenge
///   2. we open the browser at /login?cli_session=<id>
///   3. we poll with the verifier until the session is complete, then read the token
///
/// The stable sign-in is that token; a short-lived session is minted from it on demand.
/// </summary>
public sealed class SummerAccount
{
    private const string VoiceLoginSource = "voice";
    private const string SummerAppLoginSource = "summer-app";
    private const string DefaultGateway = "https://www.voice-gateway.example/";

    private readonly HttpClient _http;
    private readonly string _storePath; // our own, data/account.bin
    private readonly string _summerDir; // Summer Desktop's, ~/.summer
    private StoredAccount? _account;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public Uri Gateway { get; }
    public event Action? Changed;

    public SummerAccount(HttpClient http, Uri gateway, string dataDir, string? summerDir = null)
    {
        _http = http;
        Gateway = gateway;
        _storePath = Path.Combine(dataDir, "account.bin");
        _summerDir = summerDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".summer");
        _account = Load();
    }

    /// <summary>
    /// Our own record first, then Desktop's user.json, which is re-read on every access.
    /// </summary>
    public string? Email => _account?.Email ?? ReadSharedUser()?.Email;
    public string? UserId => _account?.UserId ?? ReadSharedUser()?.Id;

    public bool IsSignedIn => _account?.CliToken is not null || ReadSharedToken() is not null;

    public string? Source => _account?.CliToken is not null && _account.Source == VoiceLoginSource ? "LorraVia" : "Summer app";

    /// <summary>
    /// Voice points at the production account by default. A developer can point it at
    /// a local gateway with SUMMER_GATEWAY_URL. Plain HTTP off loopback is refused
    /// outright: the token and the session both ride that connection.
    /// </summary>
    public static Uri ResolveGateway(string? configured)
    {
        foreach (var candidate in new[] { Environment.GetEnvironmentVariable("SUMMER_GATEWAY_URL"), configured })
        {
            if (string.IsNullOrWhiteSpace(candidate)) continue;
            if (Uri.TryCreate(candidate.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.IsLoopback))
                return uri;
        }
        return new Uri(DefaultGateway);
    }

    // ---------------------------------------------------------------- session

    /// <summary>
    /// A short-lived session JWT, reused until it is close to expiry. A 401 from the
    /// desktop-session endpoint means a revoked or replaced account token, so we drop the
    /// account; the forgotten account shows up in <see cref="IsSignedIn"/> immediately.
    /// </summary>
    public async Task<string?> GetSessionAsync(CancellationToken ct, bool forceRefresh = false)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var cli = CurrentCliToken();
            if (cli is null) return null;

            // A cached session is reused only if it was minted from the token in use now.
            // CurrentCliToken can switch between our own token and Desktop's file between calls.
            if (!forceRefresh && _account?.Session is { } cached && _account.SessionFrom == Fingerprint(cli))
            {
                var expiry = JwtExpiry(cached);
                // Re-mint within five minutes of expiry, or when the session has no readable exp.
                if (expiry is not null && expiry.Value > DateTimeOffset.UtcNow.AddMinutes(5)) return cached;
            }

            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(Gateway, "api/auth/desktop-session"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", cli);
            using var response = await _http.SendAsync(request, ct);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Only forget the account when the rejected token is the one we stored. A rejected
                // shared token is never persisted, so there is nothing of ours to drop.
                if (_account?.CliToken == cli) { _account = null; Save(); Changed?.Invoke(); }
                return null;
            }
            response.EnsureSuccessStatusCode();

            var body = await response.Content.ReadFromJsonAsync<SessionResponse>(ct)
                ?? throw new InvalidOperationException("Empty session response.");

            // A session minted from Desktop's token creates a summer-app record. Source then
            // reports "Summer app" and CurrentCliToken keeps preferring the shared file.
            _account ??= new StoredAccount { Source = SummerAppLoginSource };
            _account.Session = body.Session;
            _account.SessionFrom = Fingerprint(cli);
            _account.Email = body.Email ?? _account.Email;
            _account.UserId = body.UserId ?? _account.UserId;
            Save();
            return body.Session;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Prefer the account Voice signed into itself; fall back to what Summer Desktop
    /// persisted, so a tester never has to log in twice.
    /// </summary>
    private string? CurrentCliToken() =>
        (_account?.Source == VoiceLoginSource && _account.CliToken is { } own && (JwtExpiry(own) is not { } ownExp || ownExp > DateTimeOffset.UtcNow)
            ? own
            : ReadSharedToken()) ?? _account?.CliToken;

    // ---------------------------------------------------------------- sign in

    public async Task SignInAsync(string appVersion, CancellationToken ct)
    {
        // 16 random bytes give 32 lowercase hex chars after the "app-" prefix.
        var sessionId = "app-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        // 48 bytes is a multiple of three, so this is exactly 64 chars with no padding to trim.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(48));
        // The challenge is the lowercase hex SHA-256 of the verifier. The verifier is base64url,
        // so ASCII encoding is lossless.
        var challenge = Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).ToLowerInvariant();

        var start = await _http.PostAsJsonAsync(new Uri(Gateway, "api/auth/cli-login/challenge"), new
        {
            sessionId,
            challenge,
            client = new { name = "LorraVia", version = appVersion, platform = "Windows", host = Environment.MachineName }
        }, ct);
        if (!start.IsSuccessStatusCode)
            throw new SignInException($"Summer did not start the sign-in ({(int)start.StatusCode}).");

        // Set before opening the browser, so the link is still available if the launch fails.
        PendingSignInUrl = new Uri(Gateway, $"login?cli_session={sessionId}");
        OpenBrowser(PendingSignInUrl);

        var deadline = DateTimeOffset.UtcNow.AddMinutes(10);
        while (DateTimeOffset.UtcNow < deadline)
        {
            // The delay comes first, so there are at most about 300 polls in the ten minutes.
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
            using var poll = new HttpRequestMessage(HttpMethod.Get, new Uri(Gateway, $"api/auth/cli-login?session={sessionId}"));
            poll.Headers.Add("X-Summer-Code-Verifier", verifier);
            using var response = await _http.SendAsync(poll, ct);
            // 202 and 404 are both treated as not finished yet.
            if (response.StatusCode is HttpStatusCode.Accepted or HttpStatusCode.NotFound) continue;
            if (!response.IsSuccessStatusCode)
                throw new SignInException($"Summer refused the sign-in ({(int)response.StatusCode}).");

            var result = await response.Content.ReadFromJsonAsync<PollResponse>(ct);
            // A success without status "complete" and a token also keeps polling.
            if (result?.Status != "complete" || string.IsNullOrEmpty(result.Token)) continue;

            var account = new StoredAccount
            {
                Source = VoiceLoginSource,
                CliToken = result.Token,
                Email = result.User?.Email,
                UserId = result.User?.Id
            };
            // A browser session right away, so the first request doesn't have to round-trip.
            if (!string.IsNullOrEmpty(result.DesktopCode))
            {
                try
                {
                    var bridged = await _http.GetFromJsonAsync<SessionResponse>(
                        new Uri(Gateway, "api/auth/desktop-bridge?code=" + Uri.EscapeDataString(result.DesktopCode) + "&format=json"), ct);
                    // Fingerprinted against the new token so GetSessionAsync reuses this session.
                    if (bridged?.Session is not null) { account.Session = bridged.Session; account.SessionFrom = Fingerprint(result.Token); }
                }
                catch (HttpRequestException) { /* minted on demand later */ }
            }

            // The gate is held only for the swap, not the poll loop, so GetSessionAsync is not
            // blocked for up to ten minutes.
            await _gate.WaitAsync(ct);
            try { _account = account; Save(); } finally { _gate.Release(); }
            // Raised after the gate is released, because SemaphoreSlim is not reentrant and a
            // handler may call GetSessionAsync.
            Changed?.Invoke();
            return;
        }

        throw new SignInException("The sign-in timed out. Try again.");
    }

    public Uri? PendingSignInUrl { get; private set; }

    /// <summary>Under the gate, so a session refresh under way cannot bring the account back.</summary>
    public async Task SignOutAsync()
    {
        await _gate.WaitAsync();
        try { _account = null; Save(); } finally { _gate.Release(); }
        Changed?.Invoke();
    }

    /// <summary>
    /// Drop the cached session so the next request mints a fresh one; the account
    /// token itself is kept.
    /// </summary>
    public void InvalidateSession()
    {
        if (_account is null) return;
        _account.Session = null;
        Save();
    }

    /// <summary>
    /// Summer Desktop's token, read without persisting it. Null when it is missing,
    /// not a JWT, or already expired.
    /// </summary>
    internal string? ReadSharedToken()
    {
        try
        {
            var path = Path.Combine(_summerDir, "auth-token");
            if (!File.Exists(path)) return null;
            var token = File.ReadAllText(path).Trim();
            // A JWT has exactly two dots. Anything else is treated as no token.
            if (token.Count(c => c == '.') != 2) return null;
            var expiry = JwtExpiry(token);
            // A token without an exp claim is kept.
            return expiry is not null && expiry.Value <= DateTimeOffset.UtcNow ? null : token;
        }
        catch { return null; }
    }

    private SharedUser? ReadSharedUser()
    {
        try
        {
            var path = Path.Combine(_summerDir, "user.json");
            return File.Exists(path) ? JsonSerializer.Deserialize<SharedUser>(File.ReadAllText(path)) : null;
        }
        catch { return null; }
    }

    // ---------------------------------------------------------------- helpers

    /// <summary>
    /// The `exp` claim of a JWT, without verifying it — we only use it to decide whether
    /// to re-mint, and the gateway does the real check on every request.
    /// </summary>
    public static DateTimeOffset? JwtExpiry(string jwt)
    {
        try
        {
            var parts = jwt.Split('.');
            if (parts.Length != 3) return null;
            // JWT segments are base64url, so map '-' and '_' back before Convert.FromBase64String.
            var padded = parts[1].Replace('-', '+').Replace('_', '/');
            // Base64url drops padding, so this restores it to a multiple of four. A 10-char
            // segment gets (4 - 10 % 4) % 4 = 2 '=' to make 12, and an 8-char one gets (4 - 0) % 4
            // = 0.
            padded = padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(padded));
            return doc.RootElement.TryGetProperty("exp", out var exp) && exp.TryGetInt64(out var seconds)
                ? DateTimeOffset.FromUnixTimeSeconds(seconds)
                : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// The first 16 hex chars (64 bits) of the hash tie a session to its token without writing the
    /// token itself. This matters for Desktop's token, which is never saved.
    /// </summary>
    private static string Fingerprint(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)))[..16];

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static void OpenBrowser(Uri uri)
    {
        try { Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true }); }
        catch { /* the tray can still offer the link */ }
    }

    // ---------------------------------------------------------------- storage

    private sealed class StoredAccount
    {
        public string? Source { get; set; }
        public string? CliToken { get; set; }
        public string? Session { get; set; }
        public string? SessionFrom { get; set; }
        public string? Email { get; set; }
        public string? UserId { get; set; }
    }

    /// <summary>
    /// Protect and Unprotect must use the same entropy. Changing it makes every existing
    /// account.bin unreadable, which loads as signed out.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("lorravia-account-v1");

    private StoredAccount? Load()
    {
        try
        {
            if (!File.Exists(_storePath)) return null;
            // CurrentUser scope means another Windows user cannot unprotect the file. Any failure
            // here is treated as no account.
            return JsonSerializer.Deserialize<StoredAccount>(ProtectedData.Unprotect(File.ReadAllBytes(_storePath), Entropy, DataProtectionScope.CurrentUser));
        }
        catch { return null; }
    }

    private void Save()
    {
        try
        {
            // A null account deletes the file, so signing out leaves nothing on disk.
            if (_account is null) { if (File.Exists(_storePath)) File.Delete(_storePath); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(_storePath)!);
            var protectedBytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(_account), Entropy, DataProtectionScope.CurrentUser);
            // Write to a temp file and then move it over, so an interrupted write never leaves a
            // truncated file. Load would read that as signed out.
            var tmp = _storePath + ".tmp";
            File.WriteAllBytes(tmp, protectedBytes);
            File.Move(tmp, _storePath, overwrite: true);
        }
        catch { /* account is recoverable; never crash over auth persistence */ }
    }

    // ---------------------------------------------------------------- wire

    private sealed record SessionResponse([property: JsonPropertyName("session")] string? Session, [property: JsonPropertyName("userId")] string? UserId, [property: JsonPropertyName("email")] string? Email);
    private sealed record PollResponse([property: JsonPropertyName("status")] string? Status, [property: JsonPropertyName("token")] string? Token, [property: JsonPropertyName("desktopCode")] string? DesktopCode, [property: JsonPropertyName("user")] PollUser? User);
    private sealed record PollUser([property: JsonPropertyName("id")] string? Id, [property: JsonPropertyName("email")] string? Email);
    private sealed record SharedUser([property: JsonPropertyName("email")] string? Email, [property: JsonPropertyName("id")] string? Id);
}

public sealed class SignInException(string message) : Exception(message);
