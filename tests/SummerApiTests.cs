/*
 * Tests for SummerApi calls through FakeGateway, with an account signed in from a token file, so
 * each call first mints a session and sends it as the se_session cookie. They cover the
 * transcription form and its trimmed result, and a single retry with a fresh session after a 401.
 * They also cover how HTTP failures map to SummerApiError kinds, which credits link is kept from a
 * 402 answer, and text runs whose answer is assembled from the response while the default model is
 * looked up once.
 */
using System.Net;
using System.Text.Json.Nodes;
using LorraVia.Audio;
using LorraVia.Summer;
using Xunit;

namespace LorraVia.Tests;

public class SummerApiTests
{
    /// <summary>
    /// Three bytes, so the file part can be checked as hex 010203.
    /// </summary>
    private static readonly EncodedAudio Audio = new([1, 2, 3], "audio/wav", "dictation.wav");

    [Fact]
    public async Task TranscribeSendsTheFormWithTheSessionAndReturnsTheText()
    {
        var fields = new Dictionary<string, string>();
        string? cookie = null;
        var gateway = new FakeGateway(request =>
        {
            Assert.Equal("/api/transcribe", request.RequestUri!.AbsolutePath);
            cookie = request.Headers.GetValues("Cookie").Single();
            // Each part is keyed by its form name; file parts record file name, content type and
            // hex bytes, so the whole form compares as a single dictionary.
            foreach (var part in (MultipartFormDataContent)request.Content!)
            {
                var disposition = part.Headers.ContentDisposition!;
                fields[disposition.Name!.Trim('"')] = disposition.FileName is { } file
                    ? $"{file.Trim('"')} {part.Headers.ContentType} {Convert.ToHexString(part.ReadAsByteArrayAsync().Result)}"
                    : part.ReadAsStringAsync().Result;
            }
            return FakeGateway.Json(new { text = " Hello there. " });
        });
        var api = new SummerApi(new HttpClient(gateway), gateway.Account());

        // 2.5 seconds goes out as durationMs 2500.
        var text = await api.TranscribeAsync(Audio, TimeSpan.FromSeconds(2.5), CancellationToken.None);

        // The spaces around the returned text are trimmed.
        Assert.Equal("Hello there.", text);
        Assert.Equal("se_session=" + gateway.Sessions.Single(), cookie);
        Assert.Equal(new Dictionary<string, string>
        {
            ["audio"] = "dictation.wav audio/wav 010203",
            ["durationMs"] = "2500",
            ["mode"] = "final",
        }, fields);
    }

    [Fact]
    public async Task A401RefreshesTheSessionOnceAndRetries()
    {
        var cookies = new List<string>();
        var gateway = new FakeGateway(request =>
        {
            cookies.Add(request.Headers.GetValues("Cookie").Single());
            // The first transcribe request is refused with 401, and the retry gets text.
            return cookies.Count == 1 ? new HttpResponseMessage(HttpStatusCode.Unauthorized) : FakeGateway.Json(new { text = "ok" });
        });
        var api = new SummerApi(new HttpClient(gateway), gateway.Account());

        Assert.Equal("ok", await api.TranscribeAsync(Audio, TimeSpan.FromSeconds(1), CancellationToken.None));
        // Two sessions were minted, and each request carried a different one, in order.
        Assert.Equal(gateway.Sessions.Select(s => "se_session=" + s), cookies); // a new session for the retry
        Assert.Equal(2, cookies.Count);
    }

    [Theory]
    [InlineData(401, SummerApiError.SignedOut)] // still refused after the one refresh
    [InlineData(413, SummerApiError.TooLong)]
    [InlineData(429, SummerApiError.Busy)]
    [InlineData(503, SummerApiError.Server)]
    [InlineData(0, SummerApiError.Offline)] // 0: the connection fails
    public async Task FailuresMapToWhatTheUserIsTold(int status, SummerApiError kind)
    {
        // Status 0 makes the handler throw, as a failed connection would.
        var gateway = new FakeGateway(_ => status == 0
            ? throw new HttpRequestException("Connection refused")
            : new HttpResponseMessage((HttpStatusCode)status));
        var api = new SummerApi(new HttpClient(gateway), gateway.Account());

        var e = await Assert.ThrowsAsync<SummerApiException>(() => api.TranscribeAsync(Audio, TimeSpan.FromSeconds(1), CancellationToken.None));
        Assert.Equal(kind, e.Kind);
    }

    [Theory]
    [InlineData("https://pay.voice-web.example/buy", "https://pay.voice-web.example/buy")]
    [InlineData("https://gateway.test/checkout", "https://gateway.test/checkout")]
    [InlineData("http://pay.voice-web.example/buy", "https://gateway.test/studio/credits")]
    [InlineData("https://pay.elsewhere.example/buy", "https://gateway.test/studio/credits")]
    public async Task OutOfCreditsKeepsOnlyATrustedHttpsLink(string link, string credits)
    {
        // A 402 with error upgrade_required means no credits are left; the url it carries decides
        // CreditsUrl.
        var gateway = new FakeGateway(_ => FakeGateway.Json(new { error = "upgrade_required", url = link }, HttpStatusCode.PaymentRequired));
        var api = new SummerApi(new HttpClient(gateway), gateway.Account());

        var e = await Assert.ThrowsAsync<SummerApiException>(() => api.TranscribeAsync(Audio, TimeSpan.FromSeconds(1), CancellationToken.None));
        Assert.Equal(SummerApiError.OutOfCredits, e.Kind);
        // A link is kept only when it uses https on one of the accepted hosts shown here, the
        // payment host or the gateway's own; plain http or any other host falls back to the
        // gateway's studio/credits page.
        Assert.Equal(new Uri(credits), api.CreditsUrl);
    }

    /// <summary>
    /// Both answer shapes give the same text: a top-level output_text, or the output_text pieces of
    /// message items joined in order, skipping reasoning items and refusal parts, then trimmed.
    /// </summary>
    [Theory]
    [InlineData("""{"output_text":" Fixed. ","output":[]}""")]
    [InlineData("""{"output":[{"type":"reasoning"},{"type":"message","content":[{"type":"output_text","text":"Fix"},{"type":"refusal"},{"type":"output_text","text":"ed. "}]}]}""")]
    public async Task RunTextReturnsTheAnswerAskingForTheDefaultModelOnce(string answer)
    {
        var modelLookups = 0;
        var asked = new List<string>();
        var gateway = new FakeGateway(request =>
        {
            if (request.RequestUri!.AbsolutePath == "/api/responses/v1/models")
            {
                modelLookups++;
                return FakeGateway.Json(new { defaultModel = "m1" });
            }
            Assert.Equal("/api/responses/v1/responses", request.RequestUri.AbsolutePath);
            var body = JsonNode.Parse(request.Content!.ReadAsStringAsync().Result)!;
            // Records the model, instructions and input of each request, so the two calls can be
            // compared.
            asked.Add($"{body["model"]} | {body["instructions"]} | {body["input"]}");
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(answer) };
        });
        var api = new SummerApi(new HttpClient(gateway), gateway.Account());

        Assert.Equal("Fixed.", await api.RunTextAsync("Fix grammar.", "fixd", CancellationToken.None));
        Assert.Equal("Fixed.", await api.RunTextAsync("Fix grammar.", "fixd", CancellationToken.None));
        // The default model from the models endpoint is reused after the first call.
        Assert.Equal(1, modelLookups);
        Assert.Equal(["m1 | Fix grammar. | fixd", "m1 | Fix grammar. | fixd"], asked);
    }
}
