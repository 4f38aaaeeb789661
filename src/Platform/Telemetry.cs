using System.Collections.Concurrent;
using System.Net.Http;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Net.Http.Json;

namespace LorraVia.Platform;

/// What leaves the app when telemetry is on, defined in one place.
///
/// Usage events from a fixed list go to PostHog Cloud EU in batches, and crash reports go to
/// Sentry. Both are sent only while the user's switch is on, which is checked on every send.
public sealed class Telemetry : IDisposable
{
    public static readonly Uri PostHogHost = new("https://eu.i.posthog.com/");

    /// <summary>
    /// Track drops any event name not in this set.
    /// </summary>
    private static readonly HashSet<string> Events = new() { "app_opened", "dictation_completed", "ask_summer_sent", "action_run", "screen_marks_used", "playtest_note_sent", "setup_step", "out_of_credits" };
    private static readonly HashSet<string> AllowedProperties = new() { "duration_ms", "words", "count", "outcome", "step", "kind", "mode" };

    private readonly HttpClient _http;
    private readonly ConcurrentQueue<JsonObject> _queue = new();
    private readonly string? _postHogKey;
    private readonly string? _sentryDsn;
    private readonly Func<bool> _enabled;
    private readonly Func<string?> _userId;
    private readonly string _installId;
    private readonly Timer _flush;
    private IDisposable? _sentry;
    private int _flushing;

    public Telemetry(HttpClient http, Func<bool> enabled, Func<string?> userId, string installId, string? postHogKey = null, string? sentryDsn = null)
    {
        _http = http;
        // Without explicit tokens, they come from the AssemblyMetadata the build writes in.
        // Empty in a build without them, where nothing is sent.
        _postHogKey = postHogKey ?? BuildSetting("PostHogKey");
        _sentryDsn = sentryDsn ?? BuildSetting("SentryDsn");
        _enabled = enabled;
        _userId = userId;
        _installId = installId;
        // The first flush comes 30 seconds after construction and then every 30 seconds;
        // FlushAsync catches its own errors, so the discarded task cannot fault unobserved.
        _flush = new Timer(_ => _ = FlushAsync(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    public bool HasUsageKey => !string.IsNullOrWhiteSpace(_postHogKey);

    /// Starts crash reporting once, when there is a DSN and telemetry is on.
    public void StartCrashReports(string release)
    {
        // The switch is read once here; if it is turned off later, BeforeSend drops the events.
        if (_sentry is not null || string.IsNullOrWhiteSpace(_sentryDsn) || !_enabled()) return;
        _sentry = Sentry.SentrySdk.Init(o =>
        {
            o.Dsn = _sentryDsn;
            o.Release = "lorravia@" + release;
            o.SendDefaultPii = false;
            o.AttachStacktrace = true;
            o.AutoSessionTracking = true;
            // A desktop app: one scope for the whole process.
            o.IsGlobalModeEnabled = true;
            // Captured events are only sent when telemetry is still on.
            o.SetBeforeSend((e, _) =>
            {
                // Returning null drops the event.
                if (!_enabled()) return null;
                e.ServerName = null;       // never the machine's name
                return e;
            });
        });
        Sentry.SentrySdk.ConfigureScope(s =>
        {
            // Signed-out users are identified by the install id.
            s.User = new Sentry.SentryUser { Id = _userId() ?? _installId };
            s.SetTag("app", "lorravia");
            s.SetTag("platform", "windows");
        });
        Log.Info("telemetry: crash reports on");
    }

    /// Reports an exception, when crash reports are running and telemetry is on.
    public void CaptureCrash(Exception ex)
    {
        if (_sentry is not null && _enabled()) Sentry.SentrySdk.CaptureException(ex);
    }

    public void Track(string name, IReadOnlyDictionary<string, object?>? properties = null)
    {
        if (!_enabled() || !HasUsageKey || !Events.Contains(name)) return;
        var props = new JsonObject
        {
            ["app"] = "lorravia",
            ["platform"] = "windows",
            ["app_version"] = AppVersion,
            ["$lib"] = "lorravia-windows",
        };
        // Only allowlisted names go out; values that are not scalars, or strings longer than
        // 40 characters, go out as null.
        if (properties != null)
        {
            foreach (var (k, v) in properties.Where(p => AllowedProperties.Contains(p.Key)))
            {
                // A float or decimal does not match and goes out as null, as does a 41-character
                // string.
                props[k] = v switch
                {
                    int i => i, long l => l, double d => d, bool b => b,
                    string s when s.Length <= 40 => s,
                    _ => null,
                };
            }
        }
        _queue.Enqueue(new JsonObject
        {
            ["event"] = name,
            ["distinct_id"] = _userId() ?? _installId,
            ["timestamp"] = DateTimeOffset.UtcNow.ToString("o"),
            ["properties"] = props,
        });
        // Twenty queued events start a flush without waiting for the timer.
        if (_queue.Count >= 20) _ = FlushAsync();
    }

    public async Task FlushAsync()
    {
        // The Interlocked gate must stay last, so that the flag is set only when this call
        // continues into the finally that clears it. A concurrent call returns and leaves its
        // events for the next flush.
        if (_queue.IsEmpty || !HasUsageKey || Interlocked.Exchange(ref _flushing, 1) == 1) return;
        try
        {
            var batch = new JsonArray();
            while (batch.Count < 100 && _queue.TryDequeue(out var e)) batch.Add(e);
            // The events are already dequeued, so events queued while telemetry was on are
            // discarded rather than sent later.
            if (!_enabled()) return;
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var resp = await _http.PostAsJsonAsync(new Uri(PostHogHost, "batch/"), new JsonObject
            {
                ["api_key"] = _postHogKey, ["batch"] = batch,
            }, cts.Token);
            // A failed batch is not requeued; its events are lost.
            if (!resp.IsSuccessStatusCode) Log.Info($"telemetry: PostHog answered {(int)resp.StatusCode}");
        }
        catch (Exception ex) { Log.Info("telemetry: not sent (" + ex.GetType().Name + ")"); }
        finally { Interlocked.Exchange(ref _flushing, 0); }
    }

    /// <summary>
    /// A copy, so the caller can read it while sends continue.
    /// </summary>
    internal IReadOnlyList<JsonObject> Pending => _queue.ToList();

    /// <summary>
    /// ToString(3) gives three parts, e.g. 1.4.2; "0" when there is no version.
    /// </summary>
    private static string AppVersion => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0";

    /// A project token from the assembly's metadata. Null in a build without it.
    private static string? BuildSetting(string key)
    {
        var fromBuild = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value;
        return string.IsNullOrWhiteSpace(fromBuild) ? null : fromBuild;
    }

    public void Dispose()
    {
        // The timer stops first so that no tick starts a flush during disposal; the final flush
        // waits at most 2 seconds.
        _flush.Dispose();
        try { FlushAsync().Wait(TimeSpan.FromSeconds(2)); } catch { }
        _sentry?.Dispose();
    }
}
