/*
 * Runs one end-to-end check of the account backend and writes the result as an indented JSON
 * report. Settings give the gateway and the "fix" action prompt; a WAV file is converted to 16 kHz
 * mono, encoded, transcribed and then rewritten by the prompt, and each stage stores its own
 * elapsed milliseconds. All stages share one HttpClient and one account, so the optional IP pin
 * covers every request. Any exception ends the run with ok false and exit code 1. The report is
 * still written in that case.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using LorraVia.Storage;
using LorraVia.Summer;

namespace LorraVia;

/// <summary>
/// Exercises the account backend from the command line: gateway and signed-in state, then
/// WAV → STT → action text, each step timed and error-classified. When LORRAVIA_DIAG_IP is set,
/// the outbound request is pinned to that IP while the Host header stays the gateway hostname.
/// </summary>
public static class Diagnostics
{
    public static async Task<int> RunAsync(string wavPath, string reportPath)
    {
        var report = new JsonObject { ["version"] = AppServices.Version };
        int exitCode = 0;
        try
        {
            var settings = Settings.Load(Platform.AppPaths.SettingsFile);
            // Pin the TCP connect to a specific IP while keeping the Host header from the URL.
            var diagIp = Environment.GetEnvironmentVariable("LORRAVIA_DIAG_IP");
            var handler = new SocketsHttpHandler();
            // An unset or unparseable LORRAVIA_DIAG_IP makes TryParse return false, so the handler
            // keeps its normal DNS-based connect.
            if (IPAddress.TryParse(diagIp, out var pinnedIp))
            {
                report["connectIp"] = pinnedIp.ToString();
                // Only the TCP target changes here. The port still comes from the request's
                // DnsEndPoint, so the URL's port is kept, and the request itself is still built
                // from the gateway URL.
                handler.ConnectCallback = async (context, ct) =>
                {
                    var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                    try { await socket.ConnectAsync(pinnedIp, context.DnsEndPoint.Port, ct); }
                    catch { socket.Dispose(); throw; }
                    // ownsSocket: true means disposing the returned stream also closes the socket.
                    return new NetworkStream(socket, ownsSocket: true);
                };
            }
            // The 40-second timeout applies to each request on this client, including the
            // transcription and action calls.
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(40) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("LorraVia/" + AppServices.Version + " (Windows; diagnose)");
            var account = new SummerAccount(http, SummerAccount.ResolveGateway(settings.Gateway), Platform.AppPaths.DataDir, null);
            var api = new SummerApi(http, account);
            report["gateway"] = account.Gateway.ToString();
            report["signedIn"] = account.IsSignedIn;

            var timer = System.Diagnostics.Stopwatch.StartNew();
            // Length is the size of the WAV data in bytes, so one buffer holds the whole clip.
            using var reader = new NAudio.Wave.WaveFileReader(wavPath);
            var raw = new byte[reader.Length];
            // Read may return fewer bytes than requested, so only the first `read` bytes are
            // passed on for conversion.
            int read = reader.Read(raw, 0, raw.Length);
            var (mono16k, fmt) = Audio.AudioConvert.ToMono16(raw[..read], reader.WaveFormat);
            float peak = Audio.AudioConvert.PeakLevel(mono16k, mono16k.Length, fmt);
            // Duration comes from the file's TotalTime rather than being recomputed from the
            // converted PCM.
            var recording = new Audio.Recording(mono16k, fmt, reader.TotalTime, peak);
            report["seconds"] = Math.Round(recording.Duration.TotalSeconds, 2);
            report["peak"] = Math.Round(peak, 3);

            // Restarting the shared stopwatch before each stage keeps every *Ms field limited to
            // that stage alone.
            timer.Restart();
            var encoded = Audio.AudioConvert.Encode(recording);
            report["encodeMs"] = timer.ElapsedMilliseconds;
            report["mediaType"] = encoded.MediaType;
            report["bytes"] = encoded.Bytes.Length;

            timer.Restart();
            var transcript = await api.TranscribeAsync(encoded, recording.Duration, CancellationToken.None);
            report["transcribeMs"] = timer.ElapsedMilliseconds;
            report["text"] = transcript;

            timer.Restart();
            // If no action has Id "fix", or its Prompt is null, the built-in "Fix grammar." prompt
            // is used instead.
            var fixPrompt = settings.Actions.Find(a => a.Id == "fix")?.Prompt ?? "Fix grammar.";
            var actionText = await api.RunTextAsync(fixPrompt, transcript, CancellationToken.None, null, 4000);
            report["actionMs"] = timer.ElapsedMilliseconds;
            // The model lookup runs after actionMs is recorded, so its time is not counted in
            // actionMs.
            report["actionModel"] = await api.DefaultModelAsync(CancellationToken.None);
            report["actionText"] = actionText;
            report["ok"] = true;
        }
        catch (Exception ex)
        {
            report["ok"] = false;
            report["error"] = ex.Message;
            // Backend errors report their own Kind; any other exception reports its type name, for
            // example HttpRequestException or TaskCanceledException.
            report["errorKind"] = ex is SummerApiException se ? se.Kind.ToString() : ex.GetType().Name;
            exitCode = 1;
        }
        // This line is outside the try, so a report is written whether the run succeeded or
        // failed.
        File.WriteAllText(reportPath, report.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return exitCode;
    }
}
