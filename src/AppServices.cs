using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Threading;
using LorraVia.UI;

namespace LorraVia;

/// <summary>The pieces shared by every screen: keyboard, voice, tray, settings.</summary>
public sealed class AppServices : IDisposable
{
    readonly Dispatcher _ui;
    readonly HttpClient _http;
    Tray? _tray;
    SettingsWindow? _settingsWindow;
    SetupWindow? _onboarding;
    /// <summary>The sign-in attempt in flight, so a second attempt cancels the first
    /// instead of racing pollers out of one pending id.</summary>
    CancellationTokenSource? _signIn;
    DispatcherTimer? _statusTimer;
    // Last state written and pushed, so the timer and the state changes share one
    // writer and the pages are not told the same thing twice.
    JsonObject? _lastStatus;
    DispatcherTimer? _adminLineTimer;

    public Storage.Settings Settings { get; }
    public Summer.SummerAccount Account { get; }
    public Summer.SummerApi Api { get; }
    public Storage.HistoryStore History { get; }
    public Input.KeyboardHook Hook { get; }
    public UI.PillWindow Pill { get; }
    public Bridge.BridgeServer? Bridge { get; }
    public VoiceController Voice { get; }
    /// <summary>Whether Wispr Flow is installed. Checked once at start; a change needs an
    /// app restart anyway.</summary>
    public bool WisprFlowFound { get; }

    /// <summary>Where LorraVia stands day to day, and the top issue if there is one.</summary>
    public VoiceStatus Status { get; }
    /// <summary>Optional usage reporting and crash reports.</summary>
    public Platform.Telemetry Telemetry { get; }
    /// <summary>A talk key other than the saved one, for this run only. For testing a key
    /// (and for screenshots) without changing what the person has set up for real.</summary>
    public string? TalkKeyOverride { get; private set; }
    public string EffectiveTalkKey => TalkKeyOverride ?? Settings.TalkKey;
    public UI.ThemeManager Theme { get; } = new UI.ThemeManager(null);

    public AppServices(Dispatcher ui, string? talkKeyOverride = null)
    {
        TalkKeyOverride = talkKeyOverride;
        _ui = ui;
        Settings = Storage.Settings.Load(Platform.AppPaths.SettingsFile);
        WisprFlowFound = Platform.OtherVoiceTools.WisprFlowPresent();
        // Only the exact saved default "Ctrl+Win" is moved. Any other key the person typed stays.
        if (!Settings.OnboardingDone && WisprFlowFound && Settings.TalkKey == "Ctrl+Win")
        {
            // Both voice tools would otherwise take the same key. Offered once, while the
            // person is still setting up; after that they choose.
            Settings.TalkKey = "Alt+Win";
            Settings.Save();
        }
        Audio.Sounds.Enabled = Settings.Sounds;
        Theme.Start();

        // This one client is shared by the account, the API and telemetry, so this timeout and
        // user agent apply to all of them.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(40) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("LorraVia/" + Version + " (Windows)");

        var gateway = Summer.SummerAccount.ResolveGateway(Settings.Gateway);
        Account = new Summer.SummerAccount(_http, gateway, Platform.AppPaths.DataDir);
        Api = new Summer.SummerApi(_http, Account);
        History = new Storage.HistoryStore(Platform.AppPaths.HistoryFile);
        Telemetry = new Platform.Telemetry(_http, () => Settings.ShareUsage, () => Account.UserId,
            Settings.InstallId);
        Telemetry.StartCrashReports(Version);

        var machine = new Input.TalkKeyStateMachine(Input.Shortcut.Parse(EffectiveTalkKey),
            Input.Vk.Parse(Settings.ActionsKey));
        Hook = new Input.KeyboardHook(machine);
        // Key events are logged only on runs with a one-run key override.
        if (TalkKeyOverride != null) Hook.LogKeyEvents = 60;
        Pill = new UI.PillWindow();
        // A gateway other than the default one (or LORRAVIA_DEV) lets that
        // gateway's pages reach the bridge too.
        bool devOrigins = gateway.ToString() != "https://www.voice-gateway.example/"
                          || Environment.GetEnvironmentVariable("LORRAVIA_DEV") == "1";
        Bridge = new Bridge.BridgeServer(() => Account.IsSignedIn, EffectiveTalkKey, Version, devOrigins)
        {
            DevGatewayOrigin = devOrigins ? gateway.GetLeftPart(UriPartial.Authority) : null
        };

        // Passed as lambdas, so status reads the current sign-in and key after SetTalkKey, not the
        // values at construction.
        Status = new VoiceStatus(() => Account.IsSignedIn, () => EffectiveTalkKey, Platform.OtherVoiceTools.WisprFlowRunning);
        Voice = new VoiceController(ui, Settings, Account, Api, History, Hook, Pill, Bridge, Status);
    }

    /// <summary>Where a sign-in attempt stands.</summary>
    public enum SignInPhase { Idle, Waiting, Failed }

    /// <summary>
    /// Drops build metadata after '+', e.g. "2.3.1+9f2c" becomes "2.3.1". Falls back to "1.0.0"
    /// when the attribute is missing.
    /// </summary>
    public static string Version { get; } = System.Reflection.Assembly.GetExecutingAssembly()
        .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
        .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion?.Split('+')[0] ?? "1.0.0";

    /// <summary>Where a sign-in attempt stands. Settings raises changed when it moves.</summary>
    public SignInPhase SignInState { get; private set; } = SignInPhase.Idle;
    public string? SignInMessage { get; private set; }
    public event Action? SignInChanged;

    public void Start()
    {
        Hook.Start();
        Bridge?.Start();
        if (Bridge != null)
        {
            Bridge.AppearanceReceived += value => Theme.SetFromEngine(value);
            Bridge.StatusProvider = Status.ToJson;
            Bridge.SetKeysHandler = preset =>
                _ui.Invoke(() => SetKeysFromSummer(preset));
            Bridge.VoiceOpenRequested += section => _ui.BeginInvoke(() =>
            {
                if (section == "setup") ShowOnboarding();
                else ShowSettings(section == "keys" ? "keys" : "home");
            });
            Bridge.PageConnected += _ => _ui.BeginInvoke(() =>
            {
                // Every browser tab reports in. Say it once per install, not once per tab.
                if (Settings.PagesAnnounced) return;
                Settings.PagesAnnounced = true;
                Settings.Save();
                Pill.ShowMessage("Summer pages in your browser can hear LorraVia now", null, null,
                    TimeSpan.FromSeconds(4));
            });
        }
        // Status can change off the UI thread. OnStatusChanged touches the tray, so it is
        // marshalled first.
        Status.Changed += () => _ui.BeginInvoke(OnStatusChanged);
        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _statusTimer.Tick += (_, _) => Status.Refresh();
        _statusTimer.Start();
        // A class handler covers every Window loaded from now on for the life of the process,
        // including windows not yet created.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) => { Theme.ApplyTitleBar((Window)s); }));
        _tray = new Tray();
        _tray.OpenSettings += () => HandleCommand("settings");
        _tray.ToggleListening += () => Voice.ToggleFromTray();
        _tray.PasteLast += () => Voice.PasteLastAsync();
        _tray.PauseChanged += paused =>
        {
            // Pausing disables the state machine but leaves the hook installed, so resuming needs
            // no reinstall.
            Hook.Configure(m => m.Enabled = !paused);
            Status.SetPaused(paused);
            LogKeyState(paused ? "paused" : "resumed");
        };
        _tray.Quit += () => System.Windows.Application.Current.Shutdown();
        _tray.OpenSummer += Platform.SummerEngineLauncher.Open;

        Voice.ListeningChanged += _ => RefreshTray();
        Voice.SignInRequested += () => HandleCommand("signin");
        Voice.HistoryRequested += () => HandleCommand("history");
        Voice.DictationCompleted += (_, _) =>
            _ui.BeginInvoke(MaybeShowTip, System.Windows.Threading.DispatcherPriority.Background);
        // Empty entries are dropped, so "hi  there" counts as 2 words and an empty text as 0.
        Voice.DictationCompleted += (text, ms) => Telemetry.Track("dictation_completed", new Dictionary<string, object?> { ["duration_ms"] = ms, ["words"] = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length });
        Voice.ScreenMarksUsed += n => Telemetry.Track("screen_marks_used", new Dictionary<string, object?> { ["count"] = n });
        Voice.PlaytestNoteSent += o => Telemetry.Track("playtest_note_sent", new Dictionary<string, object?> { ["outcome"] = o.ToString() });
        Voice.OutOfCredits += () => Telemetry.Track("out_of_credits");
        Voice.Ask.Sent += () => Telemetry.Track("ask_summer_sent");
        Voice.ActionRun += kind => Telemetry.Track("action_run", new Dictionary<string, object?> { ["kind"] = kind });
        Telemetry.Track("app_opened");

        Hook.InstalledChanged += ok => _ui.BeginInvoke(() =>
        {
            Status.SetKeysOff(!ok);
            LogKeyState(ok ? "hook back" : "hook missing");
        });
        Hook.AdminWindowChanged += on => _ui.BeginInvoke(() => OnAdminWindow(on));
        // InstalledChanged only reports later changes, so a hook that failed at start has to be
        // reflected here.
        if (!Hook.Installed) Status.SetKeysOff(true);
        LogKeyState("start");

        Voice.ScreenMarksConsent += answer => _ui.BeginInvoke(() =>
        {
            var tip = new TipWindow("While you talk hands-free (talk key + Space), hold Control and draw around part of your screen. Summer gets a picture of just that part, so it knows what you mean. LorraVia only sees your screen while you hold Control, never in the background.",
                "Turn on", () => answer(true), "Circle what you mean", "Not now");
            tip.Never += () => answer(false);
            tip.Show();
        });
        Voice.LongHold += () => _ui.BeginInvoke(() => ShowContextTip("long-hold", "Show keys", () => ShowSettings("keys")));
        Voice.OutOfCredits += () => _ui.BeginInvoke(() => ShowContextTip("credits", "Add credits", () => Summer.SummerAccount.OpenBrowser(Api.CreditsUrl)));
        Account.Changed += () => Status.Refresh();
        UI.MicrophoneGuide.Granted += () => Status.Refresh();
        Voice.MicrophoneRequested += () => UI.MicrophoneGuide.Show(true);
        Status.Refresh();
        Platform.Log.Info($"Started {Version}, talk key {EffectiveTalkKey}{(TalkKeyOverride != null ? " (this run only)" : "")}, gateway {Account.Gateway}");
    }

    /// <summary>One writer for the status file and both pushes. The file is rewritten only
    /// when something it carries changed.</summary>
    void OnStatusChanged()
    {
        RefreshTray();
        var s = Status.ToJson();
        // Status is pushed from both the timer and change events. An identical snapshot is
        // skipped, so the file and the pages are only touched on a real change.
        if (_lastStatus != null && JsonNode.DeepEquals(_lastStatus, s)) return;
        _lastStatus = s;
        Status.WriteFile();
        if (Bridge != null) Bridge.BroadcastStatusAsync(s);
    }

    void RefreshTray()
    {
        if (_tray == null) return;
        _tray.SetAccount(Account.IsSignedIn ? Account.Email ?? "your Summer account" : null);
        _tray.SetTalkKeyHint(Status.KeyText);
        _tray.SetStatusLine(Status.Message);
        var issue = Status.Top;
        _tray.SetNextStep(issue == null ? null : Status.TrayAction(issue.Value),
            issue == null ? null : () => ResolveIssue(issue.Value));
        // Listening wins over readiness. The idle tooltip drops the "Ready: " prefix, e.g. "Ready:
        // X" becomes "X".
        if (Voice.IsListening) _tray.SetState(Tray.State.Listening, "LorraVia: listening");
        else if (!Status.IsReady) _tray.SetState(Tray.State.Off, "LorraVia: " + Status.Message);
        else _tray.SetState(Tray.State.Idle, "LorraVia: " + Status.Message.Replace("Ready: ", ""));
    }

    /// <summary>An administrator window in front is reported at once; its line goes only
    /// after an ordinary window has stayed in front for a few seconds.</summary>
    void OnAdminWindow(bool admin)
    {
        // Stop any pending clear first. Otherwise an earlier ordinary-window timer could clear the
        // line just after a new administrator window came in front.
        _adminLineTimer?.Stop();
        if (admin) { Status.SetAdminWindow(true); LogKeyState("administrator window"); return; }
        _adminLineTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        // Stopped inside its own tick so it fires once. The line goes only if no new report
        // restarted the wait within six seconds.
        _adminLineTimer.Tick += (_, _) => { _adminLineTimer.Stop(); Status.SetAdminWindow(false); };
        _adminLineTimer.Start();
    }

    /// <summary>One line in the log about the keys, so the next bug report is already
    /// the whole story instead of a guess.</summary>
    public void LogKeyState(string why) => Platform.Log.Info(
        $"key state ({why}): hook {(Hook.Installed ? "installed" : "missing")}, talk {EffectiveTalkKey}, " +
        $"paused {_tray?.Paused ?? false}, administrator window {Hook.AdminWindowInFront}, listening {Voice.IsListening}");

    /// <summary>A tip for something just happening. <paramref name="id"/> is "long-hold"
    /// or "credits".</summary>
    async void ShowContextTip(string id, string? actionLabel, Action? action)
    {
        // Only one tip at a time. A tip already open means this one is dropped, not queued.
        if (_tip != null) return;
        var text = Tips.Contextual(Settings, id, Status.FreeKeyText, DateTimeOffset.UtcNow);
        if (text == null) return;
        // Saved before the wait, so whatever Tips.Contextual recorded is kept even if ShowTip then
        // declines.
        Settings.Save();
        await Task.Delay(1500);
        // ShowTip checks again after the wait: another one could have opened in the gap.
        ShowTip(text, actionLabel, action);
    }

    async void MaybeShowTip()
    {
        var text = Tips.Next(Settings, Status.KeyText, Status.FreeKeyText,
            Settings.ActionsKey, DateTimeOffset.UtcNow);
        // The count moved even if nothing is shown this time.
        Settings.Save();
        if (text == null || _tip != null) return;
        await Task.Delay(1200);
        ShowTip(text);
    }

    void ShowTip(string text, string? actionLabel = null, Action? action = null)
    {
        if (_tip != null) return;
        _tip = new TipWindow(text, actionLabel, action);
        _tip.Never += () => { Settings.TipsEnabled = false; Settings.Save(); };
        // Clearing on close is what lets the next tip open.
        _tip.Closed += (_, _) => _tip = null;
        _tip.Show();
    }

    TipWindow? _tip;

    /// <summary>The same fix from anywhere, so the tray's next-step line and the status
    /// can never disagree about what helps.</summary>
    public void ResolveIssue(VoiceIssue issue)
    {
        switch (issue)
        {
            case VoiceIssue.SignedOut: HandleCommand("signin"); break;
            case VoiceIssue.MicrophoneBlocked: UI.MicrophoneGuide.Show(true); break;
            // Nothing to open for a missing microphone, so this only re-checks.
            case VoiceIssue.NoMicrophone: Status.Refresh(); break;
            case VoiceIssue.KeyConflict: SetTalkKey("Alt+Win"); break;
            case VoiceIssue.OutOfCredits: Summer.SummerAccount.OpenBrowser(Api.CreditsUrl); break;
            case VoiceIssue.KeysOff: Hook.Reinstall(); break;
            // The tray, the hook and the status are all switched back, so none of them is left
            // paused.
            case VoiceIssue.Paused: _tray?.SetPaused(false); Hook.Configure(m => m.Enabled = true); Status.SetPaused(false); break;
        }
    }

    public void HandleCommand(string command)
    {
        switch (command)
        {
            case "settings": ShowSettings("home"); break;
            // History is a tab on the settings home page now; the old "History..." tray
            // item still works.
            case "history": ShowSettings("home"); break;
            case "account": ShowSettings("settings"); break;
            case "keys": ShowSettings("keys"); break;
            case "setup": ShowOnboarding(); break;
            case "toggle": Voice.ToggleFromTray(); break;
            case "quit": System.Windows.Application.Current.Shutdown(); break;
            // Not awaited. SignInAsync catches its own failures and reports them through
            // SignInChanged.
            case "signin": SignInFromAnywhereAsync(); break;
            case "enable":
                Platform.StartMenuEntry.EnsureExists(Platform.AppPaths.ExePath);
                if (!Settings.OnboardingDone) ShowOnboarding();
                else ShowSettings("home");
                break;
        }
    }

    bool _signInCancelled;

    void ShowSettings(string page)
    {
        if (_settingsWindow == null)
        {
            _settingsWindow = new SettingsWindow(this);
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        }
        _settingsWindow.ShowPage(page);
        _settingsWindow.Show();
        // A minimized window stays minimized after Show and Activate, so it is restored first.
        if (_settingsWindow.WindowState == WindowState.Minimized) _settingsWindow.WindowState = WindowState.Normal;
        _settingsWindow.Activate();
        // The window persists between visits and activation alone won't bring it forward.
        Native.Foreground.Bring(new System.Windows.Interop.WindowInteropHelper(_settingsWindow).Handle);
    }

    void ShowOnboarding()
    {
        if (_onboarding == null)
        {
            _onboarding = new SetupWindow(this);
            // The balloon shows whenever setup closes, however it was closed.
            _onboarding.Closed += (_, _) =>
            {
                _onboarding = null;
                _tray?.Balloon("LorraVia is on", "Hold " +
                    string.Join(" + ", Input.Shortcut.Parse(EffectiveTalkKey).Keys.Select(SettingsWindow.KeyLabel))
                    + " anywhere to talk. The sun in the tray has settings and history.");
            };
        }
        _onboarding.Show();
        _onboarding.Activate();
    }

    async Task SignInFromAnywhereAsync()
    {
        // Both paths show the account page. A new sign-in starts only when signed out.
        if (Account.IsSignedIn) { ShowSettings("account"); return; }
        ShowSettings("account");
        await SignInAsync();
    }

    /// <summary>One sign-in attempt. Cancels any attempt already in flight (not just a
    /// pending one): a second attempt would otherwise create a second gateway id while the
    /// first attempt's pollers are still on the old one. Returns false quietly when a newer
    /// attempt takes over or this one is cancelled.</summary>
    public async Task<bool> SignInAsync()
    {
        _signIn?.Cancel();
        // Each attempt gives up on its own after ten minutes, even if nobody cancels it.
        var cts = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        _signIn = cts;
        // Reset for each attempt, so a cancel aimed at an earlier attempt is not read as
        // cancelling this one.
        _signInCancelled = false;
        SetSignIn(SignInPhase.Waiting, "Finish in your browser");
        try
        {
            await Account.SignInAsync(Version, cts.Token);
            SetSignIn(SignInPhase.Idle, null);
            return true;
        }
        catch (Exception ex) when (_signIn != cts && ex is OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            Platform.Log.Error("Sign-in", ex);
            if (_signInCancelled) SetSignIn(SignInPhase.Idle, null);
            else if (IsConnectionProblem(ex))
                SetSignIn(SignInPhase.Failed, "Could not reach Summer. Check your connection and try again.");
            else SetSignIn(SignInPhase.Failed, "Sign-in did not finish in the browser. Try again.");
            return false;
        }
        finally
        {
            // Clear only if no newer attempt has taken over. Otherwise this would drop the newer
            // attempt's source, and it could no longer be cancelled.
            if (_signIn == cts) _signIn = null;
        }
    }

    public void ReopenSignIn()
    {
        if (SignInState == SignInPhase.Waiting && Account.PendingSignInUrl is { } url) Summer.SummerAccount.OpenBrowser(url);
    }

    public void CancelSignIn()
    {
        _signInCancelled = true;
        _signIn?.Cancel();
    }

    void SetSignIn(SignInPhase phase, string? message)
    {
        SignInState = phase;
        SignInMessage = message;
        // Posted to the UI dispatcher, so listeners always run on the UI thread, after the phase
        // and message are both set.
        _ui.BeginInvoke(() => SignInChanged?.Invoke());
    }

    /// <summary>A request that never reached the engine (no connection, DNS, timeout) as
    /// opposed to one the server answered (4xx/5xx). Looks at the inner exception too,
    /// because HttpClient wraps the socket error.</summary>
    internal static bool IsConnectionProblem(Exception ex)
    {
        // StatusCode means a response came back; anything else is us failing to ask: no
        // connection, DNS, or the timeout (its cancellation wraps a TimeoutException).
        return ex is HttpRequestException { StatusCode: null }
            || ex.InnerException is System.Net.Sockets.SocketException
            || ex is TaskCanceledException { InnerException: TimeoutException };
    }

    /// <summary>The sign-in card's three states, for taking screenshots without a browser
    /// round trip.</summary>
    internal void ForceSignInForScreenshots(SignInPhase phase, string? message = null)
    {
        SignInState = phase;
        SignInMessage = message;
        SignInChanged?.Invoke();
    }

    /// <summary>Change the talk key live, no restart: the hook, the saved setting, and
    /// anything that reads it all move to the new combination.</summary>
    public void SetTalkKey(string talkKey)
    {
        // An explicit choice is the saved key, not the one-run override set up at startup.
        TalkKeyOverride = null;
        Settings.TalkKey = talkKey;
        Settings.Save();
        var shortcut = Input.Shortcut.Parse(talkKey);
        // Reset so listening state built under the old combination does not carry over to the new
        // one.
        Hook.Configure(m => { m.TalkShortcut = shortcut; m.ResetListening(); });
        Status.Refresh();
        LogKeyState("talk key changed");
    }

    /// <summary>Sets the talk key from one of the presets Summer offers. Unknown presets
    /// are refused, and so is any change while listening.</summary>
    internal JsonObject SetKeysFromSummer(string? preset)
    {
        var result = new JsonObject
        {
            ["talkKeyChoices"] = new JsonArray(Input.TalkKeyPresets.Ids.Select(id => (JsonNode)id).ToArray())
        };
        var keys = Input.TalkKeyPresets.Keys(preset);
        if (keys == null)
        {
            result["ok"] = false;
            result["error"] = "unknown_key";
            result["message"] = "LorraVia talks on ctrl+win or alt+win.";
            return result;
        }
        if (Voice.IsListening)
        {
            result["ok"] = false;
            result["error"] = "not_ready";
            result["message"] = "LorraVia is listening right now. Try again when it stops.";
            return result;
        }
        // Skipped when the key already matches, which avoids a save and a listening reset for
        // nothing.
        if (EffectiveTalkKey != keys) SetTalkKey(keys);
        result["ok"] = true;
        // Echoes the preset id Summer sent, not the key combination it maps to.
        result["talkKey"] = preset;
        return result;
    }

    public void Dispose()
    {
        // Sign-in is cancelled first. The HttpClient goes last because the account, API and
        // telemetry above use it.
        _signIn?.Cancel();
        Voice.Dispose();
        Hook.Dispose();
        Bridge?.Dispose();
        _tray?.Dispose();
        History.Dispose();
        Theme.Dispose();
        Telemetry.Dispose();
        _statusTimer?.Stop();
        // The status file is removed so it does not describe an app that is no longer running.
        VoiceStatus.DeleteFile();
        _http.Dispose();
    }
}
