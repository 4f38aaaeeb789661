/*
 * Client for the account's gateway: it uploads recorded audio for transcription, runs text
 * instructions against a model, and looks up the default model. Each call hands SendAsync a
 * factory for its request, invoked once per attempt. SendAsync attaches the session cookie and
 * retries once with a forced session refresh after a 401. It turns transport failures and error
 * statuses into SummerApiException kinds. Two values outlive a call: the default model, cached
 * after its first lookup, and the last accepted checkout link from a 402, which CreditsUrl prefers
 * over the gateway's own page.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LorraVia.Audio;

namespace LorraVia.Summer;

/// The TypeScript contracts, verbatim. Multipart upload (not Responses input_audio),
/// Cookie auth, one single-flight 401 refresh, the exact status -> error table.
public sealed class SummerApi
{
    /// <summary>
    /// Used when the models lookup fails or names no default.
    /// </summary>
    public const string FallbackModel = "openai/gpt-6-luna";

    private readonly HttpClient _http;
    private readonly SummerAccount _account;
    /// <summary>
    /// Set by the first DefaultModelAsync call, including to FallbackModel after a failed lookup,
    /// so later calls on this instance do not query the server again.
    /// </summary>
    private string? _defaultModel;
    /// <summary>
    /// Last 402 link that TrustedLink accepted; a later 402 without an acceptable link leaves it
    /// unchanged.
    /// </summary>
    private Uri? _serverCreditsUrl;

    public SummerApi(HttpClient http, SummerAccount account)
    {
        _http = http;
        _account = account;
    }

    /// The server's own checkout link from a 402, validated: the Summer web origin or the
    /// account's gateway host, https, and nothing else. Handed to a browser, so it is never
    /// trusted blind.
    private Uri? TrustedLink(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return null;
        }
        // Accepts https links on the web host itself or on any subdomain of it; a host that merely
        // ends in the same letters without the separating dot does not match.
        var summerOwned = uri.Scheme == Uri.UriSchemeHttps &&
            (uri.Host == "voice-web.example" || uri.Host.EndsWith(".voice-web.example", StringComparison.OrdinalIgnoreCase));
        // Compares scheme, host and port, with default ports omitted, so a link on the gateway
        // passes only with the gateway's own scheme and port.
        var sameAccount = uri.GetLeftPart(UriPartial.Authority).Equals(
            _account.Gateway.GetLeftPart(UriPartial.Authority),
            StringComparison.OrdinalIgnoreCase);
        return summerOwned || sameAccount ? uri : null;
    }

    // The exact multipart body macOS posts: the audio file plus string fields (durationMs,
    // mode). Internal for the same reason as ParseResponsesText.
    internal static MultipartFormDataContent TranscribeForm(EncodedAudio audio, TimeSpan duration)
    {
        // A fresh random boundary per form keeps it from turning up inside the audio bytes.
        var boundary = "----LorraVia" + Guid.NewGuid().ToString("N");
        var content = new MultipartFormDataContent(boundary);
        // The boundary goes out unquoted, where this platform's default would quote it.
        content.Headers.ContentType =
            MediaTypeHeaderValue.Parse("multipart/form-data; boundary=" + boundary);
        var file = new ByteArrayContent(audio.Bytes);
        file.Headers.ContentType = new MediaTypeHeaderValue(audio.MediaType);
        // The quotes are written in by hand because these header values take the token as given.
        file.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
        {
            Name = "\"audio\"",
            FileName = "\"" + audio.FileName + "\"",
        };
        content.Add(file);
        HttpContent Field(string name, string value) => new ByteArrayContent(
            System.Text.Encoding.UTF8.GetBytes(value))
        {
            Headers = { ContentDisposition = new ContentDispositionHeaderValue("form-data")
                { Name = "\"" + name + "\"" } },
        };
        // Whole milliseconds, truncated and culture-independent: 1234.9 ms is sent as "1234".
        content.Add(Field("durationMs", ((long)duration.TotalMilliseconds)
            .ToString(System.Globalization.CultureInfo.InvariantCulture)));
        content.Add(Field("mode", "final"));
        return content;
    }

    public async Task<string> TranscribeAsync(EncodedAudio audio, TimeSpan duration, CancellationToken ct)
    {
        // The factory builds a new request and form on each attempt. Relative paths resolve
        // against Gateway, so its trailing slash matters: a base path ending in /app/ keeps the
        // app segment, while one ending in /app loses it.
        using var response = await SendAsync(() =>
            new HttpRequestMessage(HttpMethod.Post, new Uri(_account.Gateway, "api/transcribe"))
            {
                Content = TranscribeForm(audio, duration),
            }, ct);

        var body = await response.Content.ReadAsStringAsync(ct);
        // A missing or null text field yields an empty string.
        var text = JsonNode.Parse(body)?["text"]?.GetValue<string>() ?? "";
        return text.Trim();
    }

    /// POST /api/responses/v1/responses — non-stream, JSON content type, model named
    /// server-side.
    public async Task<string> RunTextAsync(string instructions, string input, CancellationToken ct,
        string? model = null, int maxOutputTokens = 4000)
    {
        // Resolved once before any attempt, so a retry after a 401 reuses the same model.
        model ??= await DefaultModelAsync(ct);
        using var response = await SendAsync(() =>
        {
            var body = new JsonObject
            {
                ["model"] = model,
                ["instructions"] = instructions,
                ["input"] = input,
                ["stream"] = false,
                ["max_output_tokens"] = maxOutputTokens,
            };
            var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_account.Gateway, "api/responses/v1/responses"));
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            request.Headers.Add("X-Summer-Client", "lorravia-windows");
            return request;
        }, ct);

        return ParseResponsesText(await response.Content.ReadAsStringAsync(ct));
    }

    public async Task<string> DefaultModelAsync(CancellationToken ct)
    {
        if (_defaultModel is not null) return _defaultModel;
        // Only transport and API errors are swallowed here, so cancellation and a malformed models
        // body still propagate to the caller.
        try
        {
            using var response = await SendAsync(() =>
                new HttpRequestMessage(HttpMethod.Get, new Uri(_account.Gateway, "api/responses/v1/models")), ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            var json = JsonNode.Parse(body);
            _defaultModel = json?["defaultModel"]?.GetValue<string>();
        }
        catch (SummerApiException) { } catch (HttpRequestException) { }
        // A response without defaultModel, or a swallowed failure, leaves the fallback cached.
        return _defaultModel ??= FallbackModel;
    }

    /// output_text wins. Else concatenate output_text blocks from message output items.
    // Public in the reference: the parser is shared with the in-process test target.
    internal static string ParseResponsesText(string body)
    {
        var json = JsonNode.Parse(body);
        if (json?["output_text"] is JsonValue direct && direct.TryGetValue<string>(out var text))
        {
            return text.Trim();
        }
        var sb = new StringBuilder();
        // Otherwise text is gathered only from output_text blocks inside message items, in order:
        // blocks "Hello " and "world" give "Hello world", and nothing found gives an empty string.
        if (json?["output"] is JsonArray output)
        {
            foreach (var item in output)
            {
                if (item?["type"]?.GetValue<string>() != "message")
                {
                    continue;
                }
                if (item["content"] is JsonArray content)
                {
                    foreach (var block in content)
                    {
                        if (block?["type"]?.GetValue<string>() == "output_text" &&
                            block["text"] is JsonValue t)
                        {
                            sb.Append(t.GetValue<string>());
                        }
                    }
                }
            }
        }
        return sb.ToString().Trim();
    }

    /// Session cookie attached per request; one refresh-and-retry on 401 after
    /// InvalidateSession. The status table is the TypeScript client's, verbatim.
    private async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> build, CancellationToken ct)
    {
        // At most two attempts; the second forces a session refresh and happens only after a 401
        // on the first.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // With no session, this throws SignedOut before any request is sent.
            var session = await _account.GetSessionAsync(ct, forceRefresh: attempt > 0)
                          ?? throw new SummerApiException(SummerApiError.SignedOut, "Sign in to Summer to dictate.");
            // Built fresh each attempt, because a request message cannot be sent twice.
            using var request = build();
            request.Headers.Add("Cookie", "se_session=" + session);

            HttpResponseMessage response;
            try
            {
                response = await _http.SendAsync(request, ct);
            }
            catch (HttpRequestException e)
            {
                throw new SummerApiException(SummerApiError.Offline, "Summer can't be reached. Check your connection.", e);
            }
            catch (TaskCanceledException e) when (!ct.IsCancellationRequested)
            {
                throw new SummerApiException(SummerApiError.Offline, "Summer took too long. Try again.", e);
            }

            // The successful response goes back undisposed; callers own it and dispose it with
            // using.
            if (response.IsSuccessStatusCode)
            {
                return response;
            }

            // The body is read before disposal; an unreadable or non-JSON body gives null and so
            // an empty message.
            var json = await SafeReadBody(response, ct);
            var message = ErrorText(json);
            var status = response.StatusCode;
            response.Dispose(); // not returned, so nothing reads this body again
            switch (status)
            {
                case HttpStatusCode.Unauthorized:
                    // The first 401 drops the cached session and loops to retry; a second one
                    // means the refreshed session was rejected too.
                    if (attempt == 0)
                    {
                        _account.InvalidateSession();
                        continue;
                    }
                    throw new SummerApiException(SummerApiError.SignedOut, "Your sign-in expired. Sign in again.");
                case HttpStatusCode.PaymentRequired:
                    // Accepted from any Summer origin or the account's own gateway, https only:
                    // the link is handed to the browser, so never trust it blind.
                    if (json?["url"] is JsonValue link && link.TryGetValue<string>(out var url))
                    {
                        var trusted = TrustedLink(url);
                        if (trusted is not null)
                        {
                            _serverCreditsUrl = trusted;
                        }
                    }
                    // OutOfCredits is thrown whether or not a link was accepted.
                    throw new SummerApiException(SummerApiError.OutOfCredits, "You are out of Summer credits. Your recording is kept.");
                case HttpStatusCode.RequestEntityTooLarge:
                    throw new SummerApiException(SummerApiError.TooLong, "That was over five minutes. Keep it shorter.");
                case HttpStatusCode.TooManyRequests:
                    throw new SummerApiException(SummerApiError.Busy, "Summer is busy. Try again in a moment.");
                default:
                    // Falls back to the status number when the body gave no message, e.g. a 503
                    // with no error field.
                    throw new SummerApiException(SummerApiError.Server,
                        string.IsNullOrEmpty(message) ? $"Summer could not do that ({(int)status})." : message);
            }
        }
        throw new SummerApiException(SummerApiError.SignedOut, "Sign in to Summer to dictate.");
    }

    /// <summary>
    /// Prefers the last accepted 402 link, otherwise the gateway's credits page.
    /// </summary>
    public Uri CreditsUrl { get => _serverCreditsUrl ?? new Uri(_account.Gateway, "studio/credits"); }

    /// <summary>
    /// Any read or parse failure yields null, so the status mapping in SendAsync still runs.
    /// </summary>
    private static async Task<JsonNode?> SafeReadBody(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            return JsonNode.Parse(body);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts either a string error code, passed through HumanError, or an object with a message
    /// string; anything else gives an empty string.
    /// </summary>
    private static string ErrorText(JsonNode? json)
    {
        try
        {
            var error = json?["error"];
            if (error is JsonValue value && value.TryGetValue<string>(out var s))
            {
                return HumanError(s);
            }
            // Reached when error is not a string; a number or array error makes this indexer
            // throw, which the catch below turns into an empty message.
            if (json?["error"]?["message"] is JsonValue m && m.TryGetValue<string>(out var msg))
            {
                return msg;
            }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Maps two known server strings to friendlier text; any other code is shown as sent.
    /// </summary>
    private static string HumanError(string code) => code switch
    {
        "upgrade_required" => "You are out of Summer credits. Your recording is kept.",
        "Transcription failed." => "Summer couldn't hear that. Try again.",
        _ => code,
    };
}

public sealed class SummerApiException : Exception
{
    public SummerApiException(SummerApiError kind, string message, Exception? inner = null)
        : base(message, inner)
    {
        Kind = kind;
    }

    /// <summary>
    /// Lets callers branch on the failure category instead of the message text.
    /// </summary>
    public SummerApiError Kind { get; }
}
