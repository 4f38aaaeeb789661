using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorraVia;

/// <summary>
/// Why dictation is not working right now, as one thing to fix. `Top` is
/// what is shown, the most urgent first.
/// </summary>
public sealed class VoiceStatus
{
    /// <summary>
    /// These are read on every recompute, so a sign-in or a new talk key shows up on the next Raise
    /// without a new instance.
    /// </summary>
    private readonly Func<bool> _signedIn;
    private readonly Func<string> _talkKey;
    private readonly Func<bool> _wisprFlowRunning;

    private bool _outOfCredits;
    private bool _offline;
    private bool _paused;
    private bool _keysOff;
    private bool _adminWindow;
    private VoiceIssue[]? _forced;

    /// <summary>Everything needed to dictate is in place.</summary>
    public bool IsReady => Issues.Count == 0;

    public event Action? Changed;

    /// <summary>Every thing that is wrong, most urgent first. `Top` is the
    /// one that is shown.</summary>
    public IReadOnlyList<VoiceIssue> Issues { get; private set; } = Array.Empty<VoiceIssue>();

    /// <summary>
    /// Whether the app should start with Windows but Windows turned its
    /// startup entry off. Only adds "startup-off" to the issues in the JSON.
    /// </summary>
    public Func<bool> StartupOff { get; set; } =
        () => Platform.StartWithWindows.IsEnabled && Platform.StartWithWindows.TurnedOffInWindows;

    public VoiceStatus(Func<bool> signedIn, Func<string> talkKey, Func<bool> wisprFlowRunning)
    {
        _signedIn = signedIn;
        _talkKey = talkKey;
        _wisprFlowRunning = wisprFlowRunning;

        // The network comes back on its own, so do not make someone restart.
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged +=
            (_, e) =>
            {
                // This handler runs on a background thread, so Changed can fire off the UI thread.
                // Coming back online clears Offline at once, and a later failed request can set it
                // again through ReportOffline.
                if (e.IsAvailable) _offline = false; else _offline = true;
                Raise();
            };
    }

    /// <summary>The most urgent thing that is wrong, or null when there is nothing.</summary>
    public VoiceIssue? Top => Issues.Count > 0 ? Issues[0] : null;

    /// <summary>The talk key, read from the settings.</summary>
    public string KeyText =>
        string.Join(" + ",
            Input.Shortcut.Parse(_talkKey()).Keys.Select(UI.SettingsWindow.KeyLabel));

    /// <summary>"Hold Ctrl + Win to talk".</summary>
    public string TalkHint => $"Hold {KeyText} to talk";

    /// <summary>"Ctrl + Win + Space", for telling someone how to lock dictation on.</summary>
    public string FreeKeyText => KeyText + " + Space";

    public void ReportOutOfCredits()
    {
        _outOfCredits = true;
        Raise();
    }

    public void ReportOffline()
    {
        _offline = true;
        Raise();
    }

    /// <summary>A request got through, so the problem is over.</summary>
    public void ReportSuccess()
    {
        // With nothing to clear there is no Raise, so a successful request does not recompute the
        // issues or fire Changed each time.
        if (!_outOfCredits && !_offline) return;
        _outOfCredits = _offline = false;
        Raise();
    }

    public void SetPaused(bool paused)
    {
        _paused = paused;
        Raise();
    }

    public void SetKeysOff(bool off)
    {
        _keysOff = off;
        Raise();
    }

    public void SetAdminWindow(bool front)
    {
        // Raises only on a real change, so repeated reports of the same window do not recompute or
        // fire Changed.
        if (_adminWindow == front) return;
        _adminWindow = front;
        Raise();
    }

    /// <summary>For taking screenshots: show exactly these things.</summary>
    public void ForceForScreenshots(params VoiceIssue[] issues)
    {
        _forced = issues;
        Raise();
    }

    /// <summary>
    /// Refresh without being told something changed, for when the world
    /// changed outside this app.
    /// </summary>
    public void Refresh() => Raise();

    private void Raise()
    {
        // Forced issues replace the computed ones outright, in the order given. ToList copies
        // them, so changing the caller's array later does not change Issues.
        Issues = _forced?.ToList() ?? Compute();
        Changed?.Invoke();
    }

    private List<VoiceIssue> Compute()
    {
        // The order of the checks below is the order of urgency. Top is whatever is added first,
        // so moving a check changes what the user is shown.
        var issues = new List<VoiceIssue>();

        if (!_signedIn()) issues.Add(VoiceIssue.SignedOut);
        if (_keysOff) issues.Add(VoiceIssue.KeysOff);
        if (_paused) issues.Add(VoiceIssue.Paused);

        // At most one microphone issue is listed, and a blocked microphone is reported instead of
        // a missing one. A fake input WAV stands in for a device, so having no devices is not an
        // issue when it is set.
        if (Platform.MicrophoneAccess.IsBlocked())
            issues.Add(VoiceIssue.MicrophoneBlocked);
        else if (Audio.Recorder.ListDevices().Count == 0 && Audio.Recorder.FakeInputWav == null)
            issues.Add(VoiceIssue.NoMicrophone);

        // Matches only the exact setting text "Ctrl+Win". Because && short-circuits, the Wispr
        // Flow probe runs only when the key matches.
        if (_talkKey() == "Ctrl+Win" && _wisprFlowRunning())
            issues.Add(VoiceIssue.KeyConflict);

        if (_offline) issues.Add(VoiceIssue.Offline);
        if (_outOfCredits) issues.Add(VoiceIssue.OutOfCredits);

        return issues;
    }

    /// <summary>What `bridge/status.json` calls a problem.</summary>
    public static string Id(VoiceIssue issue) => issue switch
    {
        VoiceIssue.SignedOut => "signed-out",
        VoiceIssue.MicrophoneBlocked => "microphone",
        VoiceIssue.NoMicrophone => "no-microphone",
        VoiceIssue.KeyConflict => "key-conflict",
        VoiceIssue.OutOfCredits => "credits",
        VoiceIssue.Offline => "offline",
        VoiceIssue.KeysOff => "keys-off",
        VoiceIssue.Paused => "paused",
        _ => "paused",
    };

    public string Title(VoiceIssue issue) => issue switch
    {
        VoiceIssue.SignedOut => "Sign in to Summer",
        VoiceIssue.MicrophoneBlocked => "Microphone is off for LorraVia",
        VoiceIssue.NoMicrophone => "No microphone found",
        VoiceIssue.KeyConflict => "Wispr Flow also uses Ctrl + Win",
        VoiceIssue.KeysOff => "The talk key stopped",
        VoiceIssue.OutOfCredits => "You are out of Summer credits",
        VoiceIssue.Offline => "You are offline",
        _ => "The talk key is paused",
    };

    public string Detail(VoiceIssue issue) => issue switch
    {
        VoiceIssue.SignedOut => "Dictation runs on your Summer account. No API key.",
        VoiceIssue.MicrophoneBlocked => "Turn it on in Windows Settings; a card shows where.",
        VoiceIssue.NoMicrophone => "Plug one in. Over Parsec or Remote Desktop, turn on microphone sharing.",
        VoiceIssue.KeyConflict => "Use Alt + Win instead, so both keep working.",
        VoiceIssue.KeysOff => "Windows stopped passing keys to LorraVia. It is putting the key back on its own.",
        VoiceIssue.OutOfCredits => "Top up or upgrade to keep dictating. Your recording is kept for a retry.",
        VoiceIssue.Offline => "Dictation needs a connection. It works again as soon as you are back online.",
        _ => "Resume it from the tray to dictate again.",
    };

    /// <summary>The one button this problem needs, or null for "nothing to do".</summary>
    public string? Action(VoiceIssue issue) => issue switch
    {
        VoiceIssue.SignedOut => "Sign in",
        VoiceIssue.MicrophoneBlocked => "Turn on",
        VoiceIssue.NoMicrophone => "Check again",
        VoiceIssue.KeyConflict => "Use Alt + Win",
        VoiceIssue.OutOfCredits => "Add credits",
        VoiceIssue.KeysOff => "Try again",
        VoiceIssue.Paused => "Resume",
        _ => null,
    };

    /// <summary>The same fix, worded for a menu item.</summary>
    public string? TrayAction(VoiceIssue issue) => issue switch
    {
        VoiceIssue.SignedOut => "Sign in…",
        VoiceIssue.MicrophoneBlocked => "Turn on microphone…",
        VoiceIssue.OutOfCredits => "Add credits…",
        _ => Action(issue),
    };

    /// <summary>
    /// The one-line summary: "Ready: hold Ctrl + Win to talk", or the thing
    /// to fix.
    /// </summary>
    public string Message => Top switch
    {
        VoiceIssue.SignedOut => "Sign in to Summer to dictate",
        VoiceIssue.MicrophoneBlocked => "Turn on the microphone so LorraVia can hear you",
        VoiceIssue.NoMicrophone => "No microphone found",
        VoiceIssue.KeyConflict => "Wispr Flow also uses Ctrl + Win",
        VoiceIssue.KeysOff => "The talk key stopped. LorraVia is putting it back",
        VoiceIssue.OutOfCredits => "Out of Summer credits: top up to keep dictating",
        VoiceIssue.Offline => "Offline: dictation is paused",
        null => _adminWindow ? "Administrator window: words are copied, then press Ctrl+V" : $"Ready: hold {KeyText} to talk",
        _ => "Paused",
    };

    /// <summary>
    /// The state written to the status file: ready | setup | offline |
    /// paused | outOfCredits.
    /// </summary>
    public string State => Top switch
    {
        VoiceIssue.OutOfCredits => "outOfCredits",
        VoiceIssue.Offline => "offline",
        VoiceIssue.Paused => "paused",
        null => "ready",
        _ => "setup",
    };

    public JsonObject ToJson()
    {
        // "startup-off" is added here only and never enters Issues, so it does not affect Top,
        // State or IsReady. talkHint lowercases just the first letter: "Hold Ctrl + Win to talk"
        // becomes "hold Ctrl + Win to talk".
        return new JsonObject
        {
            ["type"] = "status",
            ["state"] = State,
            ["signedIn"] = _signedIn(),
            ["talkKey"] = KeyText,
            ["talkKeyChoices"] = new JsonArray(Input.TalkKeyPresets.Ids.Select(id => (JsonNode)id).ToArray()),
            ["talkKeyPreset"] = Input.TalkKeyPresets.Current(_talkKey()),
            ["freeKey"] = FreeKeyText,
            ["talkHint"] = char.ToLowerInvariant(TalkHint[0]) + TalkHint[1..],
            ["missingPermissions"] = new JsonArray(
                Issues.Contains(VoiceIssue.MicrophoneBlocked)
                    ? new JsonNode[] { "microphone" }
                    : Array.Empty<JsonNode>()),
            ["issues"] = new JsonArray(
                Issues.Select(i => (JsonNode)Id(i))
                    .Concat(StartupOff()
                        ? new JsonNode[] { "startup-off" }
                        : Array.Empty<JsonNode>())
                    .ToArray()),
            ["message"] = Message,
        };
    }

    /// <summary>
    /// Writes `status.json` in the bridge folder: write to a temp file, then
    /// swap it in. `pid` and `at` let a reader tell a stale file.
    /// </summary>
    public void WriteFile()
    {
        try
        {
            Directory.CreateDirectory(Platform.AppPaths.BridgeDir);
            string path = Path.Combine(Platform.AppPaths.BridgeDir, "status.json");

            var json = ToJson();
            json["pid"] = Environment.ProcessId;
            json["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // Writing a temp file and moving it over the old one means a reader gets the whole old
            // file or the whole new one, not a partly written one.
            string temp = path + ".tmp";
            File.WriteAllText(temp, json.ToJsonString());
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception e)
        {
            // Any failure is only logged, so writing the status never throws into the caller.
            Platform.Log.Error("Status file", e);
        }
    }

    /// <summary>
    /// Removes the status file when the app quits.
    /// </summary>
    public static void DeleteFile()
    {
        // Errors are ignored so that quitting is not held up by a file that cannot be removed.
        try { File.Delete(Path.Combine(Platform.AppPaths.BridgeDir, "status.json")); }
        catch { }
    }
}
