/*
 * Tests for SummerAccount against FakeGateway, a message handler that answers the session endpoint
 * itself and passes every other request to a route set by each test. One test walks the browser
 * sign-in: a challenge is posted, the sign-in URL is visited, the code verifier is checked against
 * the challenge, and the desktop code is bridged to a session. It then signs out while a session
 * refresh is held. The other test checks that Summer Desktop's token file signs the account in
 * only while its token is unexpired.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LorraVia.Summer;
using Xunit;

namespace LorraVia.Tests;

/// <summary>
/// The test's own gateway, on no network: it mints a session for the one account token it knows
/// (401 for any other), the way desktop-session does, and hands every other request to the test.
/// </summary>
internal sealed class FakeGateway(Func<HttpRequestMessage, HttpResponseMessage>? route = null) : HttpMessageHandler
{
    /// <summary>
    /// A test host name; it is never resolved, because the handler answers every request.
    /// </summary>
    public static readonly Uri Url = new("https://gateway.test/");
    /// <summary>
    /// Default account token, valid for a day; a test can replace it through init.
    /// </summary>
    public string Token { get; init; } = Jwt(DateTimeOffset.UtcNow.AddDays(1));
    /// <summary>
    /// Every session minted, newest last, so tests can count the mints and compare the exact
    /// session that was sent.
    /// </summary>
    public List<string> Sessions { get; } = [];
    /// Awaited before a session is minted, so a test can act while one is under way.
    public Task Minting { get; set; } = Task.CompletedTask;

    /// <summary>
    /// Builds an unsigned token of three dot-separated parts: a fixed first part, the claims as
    /// base64url (padding trimmed, + and / replaced), and a placeholder signature. The random n
    /// makes every token distinct, so two minted sessions never compare equal.
    /// </summary>
    public static string Jwt(DateTimeOffset expires) =>
        "eyJhbGciOiJub25lIn0." + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(
            new { exp = expires.ToUnixTimeSeconds(), n = Guid.NewGuid() })).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";

    public static HttpResponseMessage Json(object body, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = JsonContent.Create(body) };

    /// An account signed in through Summer Desktop's token file, in a summer dir of its own.
    public SummerAccount Account()
    {
        var summerDir = Directory.CreateTempSubdirectory("summer").FullName;
        // The account reads Summer Desktop's token from auth-token in the summer dir passed to it.
        File.WriteAllText(Path.Combine(summerDir, "auth-token"), Token);
        return new SummerAccount(new HttpClient(this), Url, Directory.CreateTempSubdirectory("lorravia").FullName, summerDir);
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // A gateway built without a route must receive only session requests.
        if (request.RequestUri!.AbsolutePath != "/api/auth/desktop-session")
            return route!(request);
        // Awaiting before the token check lets a test hold a refresh in the middle of its request.
        await Minting;
        // Any other token gets 401, and no session is recorded.
        if (request.Headers.Authorization?.Parameter != Token)
            return new HttpResponseMessage(HttpStatusCode.Unauthorized);
        Sessions.Add(Jwt(DateTimeOffset.UtcNow.AddHours(1)));
        return Json(new { session = Sessions[^1], userId = "u1", email = "ada@example.com" });
    }
}

public class SummerAccountTests
{
    [Fact]
    public async Task SignInCompletesWhenTheLoginPageIsVisited()
    {
        string? challenge = null;
        var visited = false;
        const string bridged = "eyJhbGciOiJub25lIn0.eyJleHAiOjQxMDI0NDQ4MDB9.sig"; // exp in 2100
        var gateway = new FakeGateway(request =>
        {
            switch (request.RequestUri!.AbsolutePath)
            {
                case "/api/auth/cli-login/challenge":
                    // Keeps the challenge the account posts, so the later verifier can be checked
                    // against it.
                    challenge = JsonNode.Parse(request.Content!.ReadAsStringAsync().Result)!["challenge"]!.GetValue<string>();
                    return new HttpResponseMessage(HttpStatusCode.OK);
                case "/login":
                    visited = true;
                    return new HttpResponseMessage(HttpStatusCode.OK);
                // Until the login page is visited, each poll gets 202 and the account keeps
                // polling.
                case "/api/auth/cli-login" when !visited:
                    return new HttpResponseMessage(HttpStatusCode.Accepted);
                case "/api/auth/cli-login":
                    var verifier = request.Headers.GetValues("X-Summer-Code-Verifier").Single();
                    // The challenge must equal the lowercase hex SHA-256 of the verifier sent on
                    // the poll; a mismatch gets 403.
                    return Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).ToLowerInvariant() == challenge
                        ? FakeGateway.Json(new { status = "complete", token = "t1", desktopCode = "d1", user = new { id = "u1", email = "ada@example.com" } })
                        : new HttpResponseMessage(HttpStatusCode.Forbidden);
                default:
                    // The only other request expected bridges desktop code d1 into a session.
                    Assert.Equal("/api/auth/desktop-bridge?code=d1&format=json", request.RequestUri.PathAndQuery);
                    return FakeGateway.Json(new { session = bridged });
            }
        }) { Token = "t1" };
        var http = new HttpClient(gateway);
        var account = new SummerAccount(http, FakeGateway.Url, Directory.CreateTempSubdirectory("lorravia").FullName,
            Directory.CreateTempSubdirectory("summer").FullName);
        var changed = 0;
        account.Changed += () => changed++;

        var signIn = account.SignInAsync("1.0", CancellationToken.None);
        while (account.PendingSignInUrl is null && !signIn.IsCompleted) await Task.Delay(10);
        Assert.False(account.IsSignedIn);
        // Requesting the URL through the same client plays the browser's visit, which sets visited
        // in the route.
        await http.GetAsync(account.PendingSignInUrl);
        await signIn;

        Assert.True(account.IsSignedIn);
        // Changed fires exactly once for the sign-in.
        Assert.Equal(("ada@example.com", "LorraVia", 1), (account.Email, account.Source, changed));
        Assert.Equal(bridged, await account.GetSessionAsync(CancellationToken.None)); // the bridged one, not a new one
        Assert.Empty(gateway.Sessions);

        // Signing out while a session is being minted leaves nothing of the account behind.
        var minting = new TaskCompletionSource();
        gateway.Minting = minting.Task;
        // The forced refresh stops at Minting; sign-out starts meanwhile, then the mint is
        // released and both are awaited.
        var refresh = account.GetSessionAsync(CancellationToken.None, forceRefresh: true);
        var signOut = account.SignOutAsync();
        minting.SetResult();
        await Task.WhenAll(refresh, signOut);
        Assert.Equal((false, null), (account.IsSignedIn, account.Email));
    }

    [Theory]
    [InlineData(60, true)]
    [InlineData(-1, false)]
    public async Task SummerDesktopsTokenIsUsedUntilItExpires(int minutesLeft, bool used)
    {
        var gateway = new FakeGateway { Token = FakeGateway.Jwt(DateTimeOffset.UtcNow.AddMinutes(minutesLeft)) };
        var account = gateway.Account();

        // With -1 minute left, the account is signed out and GetSessionAsync returns null without
        // minting; with 60 minutes left, the token is exchanged for exactly one session.
        Assert.Equal(used, account.IsSignedIn);
        var session = await account.GetSessionAsync(CancellationToken.None);
        Assert.Equal(used ? gateway.Sessions.Single() : null, session);
    }
}
