/*
 * Records from the configured microphone for a few seconds on the calling thread, then stops and
 * encodes the result. It writes device, format, level and size details to a JSON report. A Level
 * handler counts events and tracks the highest level while recording runs. The run passes only if
 * the PCM is non-empty and at least one level event arrived. Exceptions produce ok false and exit
 * code 1.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using NAudio.CoreAudioApi;
using LorraVia.Audio;
using LorraVia.Platform;
using LorraVia.Storage;

namespace LorraVia;

/// <summary>
/// Headless microphone capture self-test. Exercises the real WASAPI device → 16 kHz mono export path
/// without any UI. Exit code 0 means a non-empty clip was captured and level events were raised.
/// </summary>
public static class MicDiagnostics
{
    public static int Run(string? secondsText, string reportPath)
    {
        var report = new JsonObject { ["version"] = AppServices.Version };
        int exitCode = 0;
        try
        {
            var settings = Settings.Load(Platform.AppPaths.SettingsFile);
            // A missing or unparseable argument gives 2 seconds, and any value is clamped to
            // 0.5–10. For example, "30" becomes 10 and "abc" becomes 2.
            double seconds = Math.Clamp(
                double.TryParse(secondsText, System.Globalization.CultureInfo.InvariantCulture, out var s) ? s : 2.0,
                0.5,
                10.0);

            using var device = Recorder.ResolveDevice(settings.MicrophoneId);
            // The device may resolve to null, in which case both device fields are written as
            // null.
            report["device"] = device?.FriendlyName;
            report["deviceFormat"] = device?.AudioClient.MixFormat.ToString();
            report["blockedByPrivacySettings"] = MicrophoneAccess.IsBlocked();

            using var recorder = new Recorder();
            float maxLevel = 0f;
            int levelEvents = 0;
            // The handler must be attached before Start so that no level events are missed.
            recorder.Level += level =>
            {
                levelEvents++;
                if (level > maxLevel) maxLevel = level;
            };
            recorder.Start(settings.MicrophoneId);
            // Blocks the calling thread for the whole capture window.
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
            // The stopwatch starts only here, so stopMs measures Stop alone and not the capture.
            var stopTimer = System.Diagnostics.Stopwatch.StartNew();
            var recording = recorder.Stop(emitFinalLevel: true);
            report["stopMs"] = stopTimer.ElapsedMilliseconds;
            report["seconds"] = Math.Round(recording.Duration.TotalSeconds, 2);
            report["pcmFormat"] = recording.Format.ToString();
            report["pcmBytes"] = recording.Pcm.Length;
            report["peak"] = Math.Round(recording.PeakLevel, 4);
            report["levelEvents"] = levelEvents;
            report["silent"] = AudioConvert.IsSilent(recording);

            var encoded = AudioConvert.Encode(recording);
            report["mediaType"] = encoded.MediaType;
            report["encodedBytes"] = encoded.Bytes.Length;
            // Peak and silent are reported but do not affect the result: a silent clip still
            // passes if it has bytes and at least one level event.
            report["ok"] = recording.Pcm.Length > 0 && levelEvents > 0;
            if (!report["ok"]!.GetValue<bool>()) exitCode = 1;
        }
        catch (Exception ex)
        {
            report["ok"] = false;
            report["error"] = ex.Message;
            exitCode = 1;
        }
        File.WriteAllText(reportPath, report.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return exitCode;
    }
}
