/*
 * Drives the app's main window: four pages picked by radio buttons, with each control bound to the
 * shared AppServices state and saved back to it. The constructor fills every section once and then
 * subscribes to account, sign-in, history, status, listening and bridge events. Those events post
 * their refresh through the Dispatcher, and the Closed handler removes the same subscriptions.
 * Talk-key recording turns on raw key capture in the hook and collects the pressed keys in two
 * sets guarded by a lock. Once every key is released, the set becomes the new shortcut, unless
 * TalkKeyRules refuses it. Actions are edited through one inline editor. History is regrouped by
 * day each time it changes.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using LorraVia.Actions;
using LorraVia.Audio;
using LorraVia.Bridge;
using LorraVia.Input;
using LorraVia.Output;
using LorraVia.Platform;
using LorraVia.Storage;
using LorraVia.Summer;

namespace LorraVia.UI;

/// <summary>
/// The main window: Home, Actions, Settings, About. A calm dark card with a
/// side rail, using the same design language as Summer's settings.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Shared services for the whole app. The window reads its settings, history, status and voice
    /// state from here and writes every change back through it.
    /// </summary>
    private readonly AppServices _app;
    /// <summary>
    /// Stays true while the constructor sets the initial checkbox and combo values. Those
    /// assignments raise the Checked, Unchecked and SelectionChanged handlers, and each handler
    /// returns early on this flag so it does not save values it is only displaying.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// The action open in the editor, or null when the editor is creating a new one.
    /// OnSaveActionClick and OnDeleteActionClick both act on it.
    /// </summary>
    private TextAction? _editing;

    public SettingsWindow(AppServices app)
    {
        InitializeComponent();
        _app = app;

        VersionText.Text = "Version " + AppServices.Version;
        AboutVersion.Text = "Version " + AppServices.Version + " for Windows · " + AppPaths.DataDir;

        StartWithWindowsBox.IsChecked = StartWithWindows.WillStart;
        SoundsBox.IsChecked = app.Settings.Sounds;
        TipsBox.IsChecked = app.Settings.TipsEnabled;
        ShareUsageBox.IsChecked = app.Settings.ShareUsage;
        // ScreenMarks is nullable, so an unset value shows as unchecked.
        CircleBox.IsChecked = app.Settings.ScreenMarks ?? false;
        PolishBox.IsChecked = app.Settings.PolishDictation;
        // Every section is drawn once from the current state before any event is subscribed, so
        // the first paint does not depend on an event arriving.
        LoadMicrophones();
        ShowTalkKey();
        LoadActions();
        LoadHistory();
        RefreshAccount();
        RefreshSignIn();
        RefreshPermissions();
        RefreshBridge();
        RefreshStatus();
        RefreshDictateButton(app.Voice.IsListening);
        // These sources live longer than the window, so each handler added here must be removed in
        // the Closed handler below.
        app.Account.Changed += OnAccountChanged;
        app.SignInChanged += RefreshSignIn;
        MicrophoneGuide.Granted += RefreshPermissions;
        app.History.Changed += OnHistoryChanged;
        app.Status.Changed += OnStatusChanged;
        app.Voice.ListeningChanged += OnListeningChanged;
        if (app.Bridge != null) app.Bridge.SurfacesChanged += OnSurfacesChanged;
        // Without these removals, the long-lived services would keep calling into a closed window
        // and keep it in memory. StopRecordingKey also turns off raw key capture if the window
        // closes mid-recording.
        Closed += (_, _) =>
        {
            app.Account.Changed -= OnAccountChanged;
            app.SignInChanged -= RefreshSignIn;
            MicrophoneGuide.Granted -= RefreshPermissions;
            app.History.Changed -= OnHistoryChanged;
            app.Status.Changed -= OnStatusChanged;
            app.Voice.ListeningChanged -= OnListeningChanged;
            if (app.Bridge != null) app.Bridge.SurfacesChanged -= OnSurfacesChanged;
            StopRecordingKey();
        };
        // From here on, control changes are treated as user edits and saved.
        _loading = false;
    }

    /// <summary>
    /// Each event handler posts its work with BeginInvoke, because the UI may only be touched on
    /// the Dispatcher thread whichever thread raised the event. An account change refreshes both
    /// the account card and the sign-in state.
    /// </summary>
    private void OnAccountChanged() =>
        Dispatcher.BeginInvoke(new Action(() => { RefreshAccount(); RefreshSignIn(); }));
    private void OnHistoryChanged() => Dispatcher.BeginInvoke(new Action(LoadHistory));
    private void OnStatusChanged() => Dispatcher.BeginInvoke(new Action(() => { RefreshStatus(); ShowTalkKey(); RefreshPermissions(); }));
    private void OnListeningChanged(bool listening) => Dispatcher.BeginInvoke(new Action(() => RefreshDictateButton(listening)));
    private void OnSurfacesChanged() => Dispatcher.BeginInvoke(new Action(RefreshBridge));

    /// <summary>
    /// Opens the window on the named page. Used by the tray and by Summer's
    /// settings drawer ("lorravia://open/&lt;page&gt;").
    /// </summary>
    public void ShowPage(string page)
    {
        // Unknown or empty page names fall back to Home. For example, "keys" and "account" both
        // open Settings, and "privacy" opens About.
        RadioButton nav = page switch
        {
            "actions" => NavActions,
            "settings" or "keys" or "account" => NavSettings,
            "about" or "privacy" => NavAbout,
            _ => NavHome
        };
        // Setting IsChecked raises the radio button's Checked event, which runs OnNav to swap the
        // visible page.
        nav.IsChecked = true;
        // The scroll is posted at Loaded priority so it runs after the page switch has been laid
        // out. Until then the group has no position to bring into view.
        if (page == "keys")
            Dispatcher.BeginInvoke(new Action(() => KeysGroup.BringIntoView()),
                System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void OnNav(object sender, RoutedEventArgs e)
    {
        // Checked events can fire while InitializeComponent is still building the tree, before the
        // page elements are assigned.
        if (PageHome is null) return;
        PageHome.Visibility = NavHome.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageActions.Visibility = NavActions.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageSettings.Visibility = NavSettings.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageAbout.Visibility = NavAbout.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // Each page change starts at the top instead of keeping the last page's scroll offset.
        Scroller?.ScrollToTop();
    }

    // -- Status -------------------------------------------------------------

    private void RefreshStatus()
    {
        var status = _app.Status;
        NavStatus.Text = status.Message;
        // A resource reference, not a fixed brush, so the dot follows the resource if it is
        // replaced later.
        NavDot.SetResourceReference(Shape.FillProperty, status.IsReady ? "Success" : "Warning");

        // Only the single top issue is shown. With no issue, the card is hidden.
        if (status.Top is { } issue)
        {
            StatusTitle.Text = status.Title(issue);
            StatusDetail.Text = status.Detail(issue);
            var action = status.Action(issue);
            StatusAction.Content = action;
            // The issue is kept on the button so the click handler can resolve exactly the issue
            // that was displayed.
            StatusAction.Tag = issue;
            // Issues without an action get a card with no button.
            StatusAction.Visibility = action is null ? Visibility.Collapsed : Visibility.Visible;
            StatusCard.Visibility = Visibility.Visible;
        }
        else
        {
            StatusCard.Visibility = Visibility.Collapsed;
        }
    }

    private void OnStatusActionClick(object sender, RoutedEventArgs e)
    {
        // A Tag that is not a VoiceIssue, such as before any issue has been shown, makes the click
        // do nothing.
        if (StatusAction.Tag is VoiceIssue issue) _app.ResolveIssue(issue);
    }

    // -- Dictate ------------------------------------------------------------

    /// <summary>The hero button shows what clicking it will do.</summary>
    private void RefreshDictateButton(bool listening)
    {
        // The caption names the next effect of a click: while listening, a click finishes;
        // otherwise it starts.
        DictateLabel.Text = listening ? "Finish" : "Start dictating";
        DictateIcon.Glyph = listening
            ? "M20 6 9 17l-5-5"
            : "M12 19v3 M19 10v2a7 7 0 0 1 -14 0 v-2 M12,2 H12 A3,3 0 0 1 15,5 V12 A3,3 0 0 1 12,15 H12 A3,3 0 0 1 9,12 V5 A3,3 0 0 1 12,2 Z";
    }

    /// <summary>
    /// The same toggle as the tray, so both places change listening state the same way. The button
    /// caption is refreshed later through ListeningChanged.
    /// </summary>
    private void OnDictateClick(object sender, RoutedEventArgs e) => _app.Voice.ToggleFromTray();

    // -- Summer surfaces (per-app commands) -----------------------------------

    private void RefreshBridge()
    {
        var bridge = _app.Bridge;
        // The focused surface is the one automation reaches: the app
        // you are using, or failing that the surface you marked with the hand.
        var focused = bridge?.Port > 0 ? bridge.FocusedSurface : null;
        var connected = bridge?.Port > 0 && bridge.EngineConnected;
        // A focused surface wins over a bare connection. For example, a surface labelled "Notes"
        // shows "Connected · Notes"; with only the engine connected it shows "Connected".
        BridgeStatus.Text = focused is not null
            ? "Connected · " + focused.Label
            : connected ? "Connected" : "Not connected";
        BridgeStatus.SetResourceReference(TextBlock.ForegroundProperty,
            focused is not null || connected ? "Ink" : "Muted");
    }

    private void OnStartWithWindowsChanged(object sender, RoutedEventArgs e)
    {
        // Ignores the initial IsChecked assignment in the constructor.
        if (_loading) return;
        if (StartWithWindowsBox.IsChecked == true) StartWithWindows.KeepOrEnable();
        else StartWithWindows.Disable();
        // Start-up state can be a status issue, so the status is recomputed and, through its
        // Changed event, redrawn.
        _app.Status.Refresh();
    }

    // -- Settings -----------------------------------------------------------

    private void ShowTalkKey()
    {
        // Captions with the same words the rest of the app uses (Win, Ctrl, Alt),
        // so no page says different things.
        var keys = Shortcut.Parse(_app.EffectiveTalkKey)
            .Keys.Select(KeyLabel)
            .ToList();
        // One caption list feeds every shortcut row below. Each row appends its own extra key, so
        // changing the talk key updates all of them together.
        TalkKeys.ItemsSource = keys;
        HandsFreeKeys.ItemsSource = keys.Append("Space").ToList();
        AskKeys.ItemsSource = keys.Append("Shift").ToList();
        // The extra key is the ActionsKey setting itself. For example, with talk keys Ctrl + Win
        // and ActionsKey "K", the row reads Ctrl, Win, K.
        ActionKeys.ItemsSource = keys.Append(_app.Settings.ActionsKey).ToList();
        PasteKeys.ItemsSource = keys.Append("V").ToList();
        var joined = string.Join(" + ", keys);
        TalkHint.Text = $"Hold {joined} and speak. Let go, and your words land where your cursor is.";
        HistoryEmptyHint.Text = $"Hold {joined} anywhere and speak.";
        ActionsLead.Text = $"Select text anywhere, hold {joined} and press " +
                           $"{_app.Settings.ActionsKey}. On a Summer page you also get that page's own commands.";
        // Cleared on every call, including from StopRecordingKey, so a warning shown earlier
        // disappears unless the check below sets it again.
        KeyWarning.Visibility = Visibility.Collapsed;
        // Wispr Flow's own default is exactly ours: two apps on one key start
        // together and drown each other's words. Warn rather than let the
        // dictation quietly go wrong. Hand-picked keys are no one's business.
        if (_app.Settings.TalkKey == "Ctrl+Win" &&
            OtherVoiceTools.WisprFlowPresent())
        {
            KeyWarning.Text = "Wispr Flow is installed and uses Ctrl + Win too. Pick another key so they do not both start.";
            KeyWarning.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Key captions in the app's own words, so the keys list, the warning and
    /// the help screen all read the same. Static so the screenshots harness
    /// can call it.
    /// </summary>
    internal static string KeyLabel(ShortcutKey key) => key.Part switch
    {
        KeyPart.Win => "Win",
        KeyPart.LeftCtrl => "Left Ctrl",
        KeyPart.RightCtrl => "Right Ctrl",
        KeyPart.LeftAlt => "Left Alt",
        KeyPart.RightAlt => "Right Alt",
        _ => key.ToString()
    };

    /// <summary>
    /// Recording state is read from the hook's capture flag, not from a field here. After
    /// StopRecordingKey clears the flag, queued key events see Recording as false and are dropped.
    /// </summary>
    private bool Recording => _app.Hook.CaptureRawKeys;
    /// <summary>
    /// _recordPressed holds the keys currently down. _recordSeen holds every key pressed since the
    /// last full release. Both sets are touched only under _recordGate, because OnRawKey does its
    /// set work under the lock before posting UI updates.
    /// </summary>
    private readonly HashSet<int> _recordPressed = new();
    private readonly HashSet<int> _recordSeen = new();
    private readonly object _recordGate = new();

    private void OnRecordKeyClick(object sender, RoutedEventArgs e)
    {
        // The same button both starts and cancels recording.
        if (Recording) { StopRecordingKey(); return; }
        lock (_recordGate) { _recordPressed.Clear(); _recordSeen.Clear(); }
        KeyWarning.Visibility = Visibility.Collapsed;
        RecordKeyButton.Tag = "recording";
        TalkKeys.Visibility = Visibility.Collapsed;
        RecordingText.Visibility = Visibility.Visible;
        // The handler is attached before capture is switched on, so no captured key is raised
        // before OnRawKey is listening.
        _app.Hook.RawKey += OnRawKey;
        _app.Hook.CaptureRawKeys = true;
        // Recording must never get stuck on, and losing the window must cancel it.
        _recordTimeout ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        // Removing before adding keeps exactly one handler on the reused timer and on Deactivated,
        // however many times recording starts.
        _recordTimeout.Tick -= OnRecordTimeout;
        _recordTimeout.Tick += OnRecordTimeout;
        _recordTimeout.Start();
        Deactivated -= OnDeactivatedWhileRecording;
        Deactivated += OnDeactivatedWhileRecording;
    }

    private DispatcherTimer? _recordTimeout;

    /// <summary>
    /// The recording captions for the README artwork, without going through
    /// keyboard capture. The capture loses a held modifier the moment another
    /// window (the README, the console) gets focus, so the screenshot harness
    /// asks for it directly rather than promising keys it cannot press.
    /// </summary>
    internal void ShowRecordingForScreenshot(params string[] keys)
    {
        // Shows the same captions that OnRawKey would show for these keys, without turning on
        // capture. An empty array shows the recording prompt instead of keys.
        RecordKeyButton.Tag = "recording";
        TalkKeys.ItemsSource = keys;
        TalkKeys.Visibility = keys.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        RecordingText.Visibility = keys.Length > 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnRecordTimeout(object? sender, EventArgs e) => StopRecordingKey();

    private void OnDeactivatedWhileRecording(object? sender, EventArgs e) => StopRecordingKey();

    /// <summary>
    /// Runs for each captured key change. The set updates happen under the lock. The UI work is
    /// posted as a snapshot: either the finished chord or the keys seen so far.
    /// </summary>
    private void OnRawKey(int vk, bool down)
    {
        List<int>? finished = null;
        List<int> live;
        lock (_recordGate)
        {
            if (down)
            {
                // Escape cancels without being added to either set, so it can never become part of
                // the shortcut.
                if (vk == Vk.Escape)
                {
                    Dispatcher.BeginInvoke(new Action(StopRecordingKey));
                    return;
                }
                _recordPressed.Add(vk);
                _recordSeen.Add(vk);
            }
            else
            {
                _recordPressed.Remove(vk);
                // Everything has been let go: this set of keys is the shortcut.
                if (_recordPressed.Count == 0 && _recordSeen.Count > 0)
                {
                    // A key released without any recorded press leaves _recordSeen empty, so it
                    // finishes nothing.
                    finished = _recordSeen.ToList();
                    _recordSeen.Clear();
                }
            }
            // The lists are copied inside the lock, so the posted action never reads the sets
            // while another key event changes them.
            live = finished ?? _recordSeen.ToList();
        }
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Events queued before recording stopped arrive here after Recording has turned false,
            // and are ignored.
            if (!Recording) return;
            if (finished is not null) ApplyRecordedKeys(finished);
            else
            {
                // Caption live, in our words, so it matches the rest of the page
                // and the screenshot (which routes through the same method).
                var keys = ToKeys(live).Select(KeyLabel).ToList();
                TalkKeys.ItemsSource = keys;
                TalkKeys.Visibility = keys.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                RecordingText.Visibility = keys.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
            }
        }));
    }

    /// <summary>Left/right of an ambiguous modifier family fold into the plain key.</summary>
    private static List<ShortcutKey> ToKeys(List<int> vks)
    {
        var keys = new List<ShortcutKey>();
        foreach (var vk in vks)
        {
            ShortcutKey key = vk switch
            {
                Vk.Shift or Vk.LShift or Vk.RShift => new ShortcutKey(KeyPart.Shift),
                Vk.Control or Vk.LControl => vks.Count == 1 ? new ShortcutKey(KeyPart.LeftCtrl) : new ShortcutKey(KeyPart.Ctrl),
                Vk.RControl => vks.Count == 1 ? new ShortcutKey(KeyPart.RightCtrl) : new ShortcutKey(KeyPart.Ctrl),
                Vk.Menu or Vk.LMenu => vks.Count == 1 ? new ShortcutKey(KeyPart.LeftAlt) : new ShortcutKey(KeyPart.Alt),
                Vk.RMenu => vks.Count == 1 ? new ShortcutKey(KeyPart.RightAlt) : new ShortcutKey(KeyPart.Alt),
                Vk.LWin or Vk.RWin => new ShortcutKey(KeyPart.Win),
                _ => new ShortcutKey(KeyPart.Other, vk)
            };
            // Folding can map two keys to one, such as left and right Shift together, so
            // duplicates are dropped and that key is kept once.
            if (!keys.Contains(key)) keys.Add(key);
        }
        return keys;
    }

    private void ApplyRecordedKeys(List<int> vks)
    {
        // Stopping first matters: StopRecordingKey calls ShowTalkKey, which collapses KeyWarning.
        // The refusal shown below must therefore come after it, or it would be hidden at once.
        StopRecordingKey();
        var keys = ToKeys(vks);
        // One warning, in one place: the hook refuses these too, so rejecting
        // the recording early explains itself instead of failing silently.
        var refusal = TalkKeyRules.Check(keys);
        if (refusal is not null) { KeyWarning.Text = refusal; KeyWarning.Visibility = Visibility.Visible; return; }
        // The new key is stored as the Shortcut's string form. ShowTalkKey then redraws every
        // caption from the effective key.
        _app.SetTalkKey(new Shortcut(keys).ToString());
        ShowTalkKey();
    }

    private void StopRecordingKey()
    {
        // Capture is turned off before the handler is removed. Events already posted then see
        // Recording as false and are ignored.
        _app.Hook.CaptureRawKeys = false;
        _app.Hook.RawKey -= OnRawKey;
        _recordTimeout?.Stop();
        Deactivated -= OnDeactivatedWhileRecording;
        RecordKeyButton.Tag = null;
        RecordingText.Visibility = Visibility.Collapsed;
        TalkKeys.Visibility = Visibility.Visible;
        // Puts the captions back to the saved key, dropping any partial live caption.
        ShowTalkKey();
    }

    private void OnResetKeyClick(object sender, RoutedEventArgs e)
    {
        // The reset never lands on the key that the ShowTalkKey warning checks for while that
        // other tool is present.
        _app.SetTalkKey(OtherVoiceTools.WisprFlowPresent() ? "Alt+Win" : "Ctrl+Win");
        ShowTalkKey();
    }

    private void LoadMicrophones()
    {
        // The first entry has a null Id and stands for the system default device. Saving it stores
        // a null MicrophoneId.
        var list = new List<Mic> { new(null, "Windows default microphone") };
        list.AddRange(Recorder.ListDevices().Select(d => new Mic(d.id, d.name)));
        MicBox.ItemsSource = list;
        // A saved Id that no listed device has, such as an unplugged device, falls back to the
        // default entry.
        MicBox.SelectedItem = list.FirstOrDefault(m => m.Id == _app.Settings.MicrophoneId) ?? list[0];
    }

    private sealed record Mic(string? Id, string Name)
    {
        /// <summary>
        /// The combo box shows each item through ToString, so this supplies the display text.
        /// </summary>
        public override string ToString() => Name;
    }

    private void OnMicChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores the initial selection made by LoadMicrophones during construction.
        if (_loading || MicBox.SelectedItem is not Mic mic) return;
        _app.Settings.MicrophoneId = mic.Id;
        _app.Settings.Save();
    }

    private void OnSoundsChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _app.Settings.Sounds = SoundsBox.IsChecked == true;
        // Sounds.Enabled is switched at once, before the save, so the change takes effect without
        // a restart.
        Sounds.Enabled = _app.Settings.Sounds;
        _app.Settings.Save();
        if (_app.Settings.Sounds) Sounds.Start();
    }

    private void OnPolishChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _app.Settings.PolishDictation = PolishBox.IsChecked == true;
        _app.Settings.Save();
    }

    // -- Actions ------------------------------------------------------------

    private void LoadActions()
    {
        // The rows are rebuilt from the settings list each time, so edits made elsewhere in this
        // window appear after this call.
        ActionList.ItemsSource = _app.Settings.Actions.Select(a => new ActionRow(a)).ToList();
    }

    /// <summary>A row in the list: a light switch, the name, and the one-liner under it.</summary>
    private sealed class ActionRow
    {
        public ActionRow(TextAction action) { Action = action; }
        public TextAction Action { get; }
        public string Name => Action.Name;
        /// <summary>
        /// For example, Apps ["mail", "notes"] with Prompt "Fix grammar" gives "In mail, notes ·
        /// Fix grammar". With no apps, only the prompt is shown.
        /// </summary>
        public string Summary =>
            (Action.Apps.Count > 0 ? "In " + string.Join(", ", Action.Apps) + " · " : "") + Action.Prompt;
        /// <summary>
        /// The setter writes straight into the TextAction held in settings. The toggle handler
        /// therefore only has to save.
        /// </summary>
        public bool Enabled { get => Action.Enabled; set => Action.Enabled = value; }
    }

    /// <summary>
    /// The Enabled binding has already changed the action, so saving is all that remains.
    /// </summary>
    private void OnActionToggled(object sender, RoutedEventArgs e) => _app.Settings.Save();

    private void OnNewActionClick(object sender, RoutedEventArgs e) => OpenEditor(null);

    private void OnEditActionClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: TextAction action }) OpenEditor(action);
    }

    private void OpenEditor(TextAction? action)
    {
        // Remembered for Save and Delete. Null means Save will add a new action.
        _editing = action;
        EditorTitle.Text = action is null ? "New action" : "Edit action";
        EditName.Text = action?.Name ?? "";
        EditPrompt.Text = action?.Prompt ?? "";
        EditApps.Text = action is null ? "" : string.Join(", ", action.Apps);
        EditError.Visibility = Visibility.Collapsed;
        DeleteActionButton.Visibility = action is null ? Visibility.Collapsed : Visibility.Visible;
        ActionEditor.Visibility = Visibility.Visible;
        // Focus and scroll go to the editor so the user can type right away.
        EditName.Focus();
        ActionEditor.BringIntoView();
    }

    private void OnSaveActionClick(object sender, RoutedEventArgs e)
    {
        var name = EditName.Text.Trim();
        var prompt = EditPrompt.Text.Trim();
        // The checks run in order and the first failure wins. The duplicate check skips the action
        // being edited by reference, so renaming "fix" to "Fix" is accepted, while a second action
        // named "fix" is not.
        var problem = name.Length == 0 ? "Enter a name."
            : prompt.Length == 0 ? "Enter what the action should do."
            : _app.Settings.Actions.Any(a => !ReferenceEquals(a, _editing) && a.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                ? "An action with this name already exists." : null;
        if (problem is not null) { EditError.Text = problem; EditError.Visibility = Visibility.Visible; return; }

        // Accept ".exe" so pasting the executable name works too.
        var apps = EditApps.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(a => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? a[..^4] : a)
            .Distinct().ToList();
        // Apps text such as "notepad.exe, notepad, ," becomes the list ["notepad"]: empty parts
        // are dropped, entries are trimmed, ".exe" is cut and exact duplicates are removed.
        // Distinct compares case-sensitively, so "Notepad" and "notepad" both stay.
        if (_editing is null)
            _app.Settings.Actions.Add(new TextAction { Name = name, Prompt = prompt, Apps = apps });
        else
        {
            // An existing action is changed in place, so it keeps its Id and Enabled state.
            _editing.Name = name; _editing.Prompt = prompt; _editing.Apps = apps;
        }
        // Saved before the editor closes and the list reloads, so the rows show what is stored.
        _app.Settings.Save();
        ActionEditor.Visibility = Visibility.Collapsed;
        LoadActions();
    }

    private void OnCancelActionClick(object sender, RoutedEventArgs e) => ActionEditor.Visibility = Visibility.Collapsed;

    private void OnDeleteActionClick(object sender, RoutedEventArgs e)
    {
        if (_editing is null) return;
        _app.Settings.Actions.Remove(_editing);
        _app.Settings.Save();
        ActionEditor.Visibility = Visibility.Collapsed;
        LoadActions();
    }

    private void OnRestoreActionsClick(object sender, RoutedEventArgs e)
    {
        foreach (var builtIn in Settings.DefaultActions())
        {
            // Built-ins are matched by Id. A missing one is added back, and an existing one is
            // overwritten and switched on. Actions whose Id matches no built-in are left
            // untouched.
            var existing = _app.Settings.Actions.FirstOrDefault(a => a.Id == builtIn.Id);
            if (existing is null) _app.Settings.Actions.Add(builtIn);
            else { existing.Name = builtIn.Name; existing.Prompt = builtIn.Prompt; existing.Apps = builtIn.Apps; existing.Enabled = true; }
        }
        _app.Settings.Save();
        LoadActions();
    }

    // -- History ------------------------------------------------------------

    /// <summary>"Today", "Yesterday", else the date, the same way Summer groups its files.</summary>
    internal static string DayLabel(DateTime day)
    {
        // Compares dates, so callers must pass a date with no time part, as both callers here do.
        var today = DateTime.Today;
        if (day == today) return "Today";
        if (day == today.AddDays(-1)) return "Yesterday";
        // The year is noise until it is not the current one.
        return day.ToString(day.Year == today.Year ? "dddd, MMM d" : "MMM d, yyyy");
    }

    /// <summary>
    /// Uses the offset's own date and its short time pattern for the current culture, for example
    /// "Today, 3:42 PM".
    /// </summary>
    internal static string When(DateTimeOffset at) => DayLabel(at.Date) + ", " + at.ToString("t");

    /// <summary>Seconds under a minute, minutes and seconds under an hour, else hours and minutes.</summary>
    internal static string Duration(double seconds)
    {
        // Rounds to whole seconds first. For example, 75.4 gives 75 total, 0 hours, 1 minute and
        // 15 rest, shown as "1m 15s". 3725 gives "1h 2m", dropping the seconds. 4 gives "4s".
        var total = (int)Math.Round(seconds);
        var hours = total / 3600;
        var minutes = total % 3600 / 60;
        var rest = total % 60;
        // Whole hours only: "1:10:14" reads as a countdown that is about to start.
        if (hours > 0) return $"{hours}h {minutes}m";
        // Sub minute stays in seconds: "4s" reads better than "0:04".
        if (minutes <= 0) return $"{rest}s";
        return $"{minutes}m {rest}s";
    }

    private void LoadHistory()
    {
        // The list shows at most 300 entries matching the search text. The retry flag is read once
        // here, so the rows only update it when the list reloads.
        var entries = _app.History.Recent(300, HistorySearch.Text);
        var canRetry = _app.Voice.CanRetry;
        // Grouped by day, newest day first, the way Summer's library lists its files.
        HistoryList.ItemsSource = entries
            .GroupBy(e => e.At.ToLocalTime().Date)
            .Select(g => new HistoryDay(DayLabel(g.Key), g.Select(e => new HistoryRow(e, canRetry)).ToList()))
            .ToList();
        // GroupBy keeps groups in the order their first entry appears, so the day order follows
        // the order Recent returns entries in.
        var empty = entries.Count == 0;
        // The "hold the key and speak" hint shows only when history is truly empty, not when a
        // search just matched nothing. The clear button hides in both cases.
        HistoryEmpty.Visibility = empty && string.IsNullOrEmpty(HistorySearch.Text) ? Visibility.Visible : Visibility.Collapsed;
        ClearHistoryButton.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;

        // The usage strip quietly tells you dictation is saving you keystrokes.
        var used = _app.History.Recent(_app.Settings.HistoryLimit).Where(e => e.Kind != HistoryKind.Action && e.Text.Length > 0).ToList();
        // The stats ignore the search box and cover up to HistoryLimit entries, skipping action
        // results and failed, empty transcripts. Splitting with a null separator splits on any
        // whitespace.
        var words = used.Sum(e => e.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length);
        var seconds = used.Sum(e => e.DurationMs) / 1000.0;
        StatWords.Text = words.ToString("N0");
        StatTime.Text = Duration(seconds);
        // Words per minute is truncated. For example, 300 words over 120 s gives 300 / 2 = 150.
        // With no recorded time it shows 0 instead of dividing by zero.
        StatWpm.Text = seconds > 0 ? ((int)(words / (seconds / 60.0))).ToString() : "0";
    }

    private void OnHistorySearch(object sender, TextChangedEventArgs e)
    {
        // The placeholder is a separate element, shown only while the box is empty.
        HistoryPlaceholder.Visibility = HistorySearch.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        LoadHistory();
    }

    private async void OnCopyHistoryClick(object sender, RoutedEventArgs e)
    {
        // Failed entries have no text, and their copy button is hidden; this guard covers the case
        // anyway.
        if (sender is not Button { Tag: HistoryEntry entry } button || string.IsNullOrEmpty(entry.Text)) return;
        await Paster.CopyAsync(entry.Text);
        var icon = button.Content as Icon;
        if (icon is not null) icon.Glyph = "M20 6 9 17l-5-5";
        // The button shows the check glyph for 1.2 s as feedback, then goes back to the copy
        // glyph. The icon is looked up once, so both changes apply to the same element.
        await Task.Delay(1200);
        if (icon is not null)
            icon.Glyph = "M10,8 H20 A2,2 0 0 1 22,10 V20 A2,2 0 0 1 20,22 H10 A2,2 0 0 1 8,20 V10 A2,2 0 0 1 10,8 Z M4 16c-1.1 0-2-.9-2-2V4c0-1.1.9-2 2-2h10c1.1 0 2 .9 2 2";
    }

    /// <summary>
    /// Retries whatever the voice service can retry; the clicked row is not passed on.
    /// </summary>
    private async void OnRetryHistoryClick(object sender, RoutedEventArgs e) => await _app.Voice.RetryAsync();

    /// <summary>Removes one entry the user decides they should not have kept.</summary>
    private void OnDeleteHistoryClick(object sender, RoutedEventArgs e)
    {
        // The list is not reloaded here; it is rebuilt when History raises Changed, which this
        // window handles through OnHistoryChanged.
        if (sender is FrameworkElement { Tag: HistoryEntry entry }) _app.History.Delete(entry.Id);
    }

    /// <summary>
    /// One entry in the history. The text and the outcome are worked out here so
    /// the XAML stays free of converters: a failure says why, a copy says so.
    /// </summary>
    private sealed class HistoryRow
    {
        /// <summary>
        /// Captured when the row is built, so retry buttons reflect CanRetry as of the last
        /// LoadHistory.
        /// </summary>
        private readonly bool _canRetry;
        public HistoryRow(HistoryEntry entry, bool canRetry) { Entry = entry; _canRetry = canRetry; }
        public HistoryEntry Entry { get; }

        /// <summary>
        /// Empty or null text counts as a failed transcription. That choice drives the text, the
        /// brush and which buttons show.
        /// </summary>
        public bool Failed => string.IsNullOrEmpty(Entry.Text);
        /// <summary>Image references are for pasting; people reading history should see [Image 1].</summary>
        public string Text => Failed ? "Not transcribed"
            : Regex.Replace(Entry.Text, @"\[Image (\d+): [^\]]+\]", "[Image $1]");
        /// <summary>
        /// Looked up in application resources each time it is read, by the same keys the rest of
        /// the window uses.
        /// </summary>
        public Brush TextBrush => (Brush)Application.Current.Resources[Failed ? "Muted" : "Ink"];

        public string Glyph => Entry.Kind switch
        {
            HistoryKind.Action => "M15 6v12a3 3 0 1 0 3 -3 H6a3 3 0 1 0 3 3 V6a3 3 0 1 0 -3 3 h12a3 3 0 1 0 -3 -3",
            HistoryKind.Surface => "M12 8V4H8 M6,8 H18 A2,2 0 0 1 20,10 V18 A2,2 0 0 1 18,20 H6 A2,2 0 0 1 4,18 V10 A2,2 0 0 1 6,8 Z M2 14h2 M20 14h2 M15 13v2 M9 13v2",
            _ => "M12 19v3 M19 10v2a7 7 0 0 1 -14 0 v-2 M12,2 H12 A3,3 0 0 1 15,5 V12 A3,3 0 0 1 12,15 H12 A3,3 0 0 1 9,12 V5 A3,3 0 0 1 12,2 Z"
        };
        /// <summary>
        /// Retry appears only on failed rows, and only if the voice service could retry when the
        /// list was loaded.
        /// </summary>
        public Visibility RetryVisibility => Failed && _canRetry ? Visibility.Visible : Visibility.Collapsed;
        public Visibility CopyVisibility => Failed ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>"3:42 PM · To Spark · 18s": when, where, how long.</summary>
        public string Meta
        {
            get
            {
                var parts = new List<string> { Entry.At.ToLocalTime().ToString("t") };
                // Surface entries read "To" plus the source, except a "Playtest note" source,
                // which is shown by itself. Other entries show the friendly app name when one is
                // recorded.
                if (Entry.Kind == HistoryKind.Surface) parts.Add(Entry.Source == "Playtest note" ? "Playtest note" : "To " + Entry.Source);
                else if (!string.IsNullOrEmpty(Entry.App)) parts.Add(AppNames.Friendly(Entry.App));
                if (Entry.DurationMs > 0) parts.Add(Duration(Entry.DurationMs / 1000.0));
                // Parts join with " · " in a fixed order: time, destination, duration, copy note,
                // error. Parts that are missing are simply left out.
                if (Entry.Outcome == "copied") parts.Add("Copied, not pasted");
                if (Failed && !string.IsNullOrEmpty(Entry.Error)) parts.Add(Entry.Error);
                return string.Join(" · ", parts);
            }
        }
    }

    /// <summary>
    /// One day group: the label from DayLabel and that day's rows, in the order their entries were
    /// returned.
    /// </summary>
    private sealed record HistoryDay(string Day, List<HistoryRow> Rows);

    private void OnClearHistoryClick(object sender, RoutedEventArgs e)
    {
        // Owned by this window so the dialog stays over it. Topmost is turned off so it does not
        // float above other apps.
        var ask = new ConfirmWindow("Clear your history?",
            "Every dictation and action result on this computer is deleted. This cannot be undone.",
            "Clear history", "Cancel") { Owner = this, Topmost = false };
        // ShowDialog returns true only when the user confirms; Cancel or closing the dialog keeps
        // the history.
        if (ask.ShowDialog() == true) _app.History.Clear();
    }

    // -- Account ------------------------------------------------------------

    private void RefreshAccount()
    {
        var signedIn = _app.Account.IsSignedIn;
        // A signed-in account without an email still reads "Signed in".
        AccountTitle.Text = !signedIn ? "Not signed in" : _app.Account.Email ?? "Signed in";
        AccountDetail.Text = signedIn
            ? _app.Account.Source == "LorraVia"
                ? "Signed in here. Dictation and actions use this account."
                : "Signed in through the Summer app. Dictation and actions use this account."
            : "Uses the Summer app's sign-in when there is one.";
        SignInButton.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        // Sign-out is offered only for a sign-in made here (Source "LorraVia"). An account
        // borrowed from the other app cannot be signed out from this window.
        SignOutButton.Visibility = signedIn && _app.Account.Source == "LorraVia"
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSignInClick(object sender, RoutedEventArgs e)
    {
        // Switches to the Settings page first, so the sign-in progress shown there is visible.
        NavSettings.IsChecked = true;
        _app.SignInAsync();
    }

    private void OnOpenAgainClick(object sender, RoutedEventArgs e) => _app.ReopenSignIn();

    private void OnCancelSignInClick(object sender, RoutedEventArgs e) => _app.CancelSignIn();

    /// <summary>Shows whether sign-in is waiting and what to do about it.</summary>
    private void RefreshSignIn()
    {
        var signedIn = _app.Account.IsSignedIn;
        // Waiting and failed states count only while signed out. A stale phase after a successful
        // sign-in changes nothing.
        var waiting = !signedIn && _app.SignInState == AppServices.SignInPhase.Waiting;
        var failed = !signedIn && _app.SignInState == AppServices.SignInPhase.Failed;

        SignInStatus.Text = _app.SignInMessage ?? "";
        SignInStatus.Visibility = waiting || failed ? Visibility.Visible : Visibility.Collapsed;
        OpenAgainButton.Visibility = CancelSignInButton.Visibility = waiting ? Visibility.Visible : Visibility.Collapsed;
        // This only changes the button while signed out. Once signed in, RefreshAccount has
        // already hidden it, and this line must not show it again.
        if (!signedIn) SignInButton.Visibility = waiting ? Visibility.Collapsed : Visibility.Visible;
        SignInButton.Content = failed ? "Try again" : "Sign in";
    }

    private void RefreshPermissions()
    {
        // One check decides both the allowed mark and the turn-on button, so exactly one of them
        // is visible.
        var blocked = MicrophoneAccess.IsBlocked();
        MicAllowed.Visibility = blocked ? Visibility.Collapsed : Visibility.Visible;
        MicTurnOn.Visibility = blocked ? Visibility.Visible : Visibility.Collapsed;
        MicPermissionText.Text = blocked
            ? "Microphone is off for LorraVia. Turn it on in Windows Settings; a card shows where."
            : "So LorraVia can hear you, only while you hold the key.";
    }

    private void OnMicTurnOnClick(object sender, RoutedEventArgs e) => MicrophoneGuide.Show(openSettings: true);

    private void OnCircleChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _app.Settings.ScreenMarks = CircleBox.IsChecked == true;
        _app.Settings.Save();
    }

    private void OnShareUsageChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _app.Settings.ShareUsage = ShareUsageBox.IsChecked == true;
        _app.Settings.Save();
        // Crash reports start as soon as sharing is turned on.
        if (_app.Settings.ShareUsage) _app.Telemetry.StartCrashReports(AppServices.Version);
    }

    private void OnTipsChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _app.Settings.TipsEnabled = TipsBox.IsChecked == true;
        _app.Settings.Save();
    }

    /// <summary>Scrolls the settings view to the permissions group so a screenshot can show it.</summary>
    internal void ScrollToPermissionsForScreenshot()
    {
        RefreshPermissions();
        // Forces layout first, so BringIntoView has real positions after the refresh. The 600-unit
        // rectangle asks for the label plus the area below it.
        UpdateLayout();
        PermissionsLabel.BringIntoView(new Rect(0, 0, 1, 600));
    }

    private void OnWhySafeClick(object sender, RoutedEventArgs e) =>
        SummerAccount.OpenBrowser(Links.Trust);

    private async void OnSignOutClick(object sender, RoutedEventArgs e)
    {
        await _app.Account.SignOutAsync();
    }

    private void OnCreditsClick(object sender, RoutedEventArgs e) => SummerAccount.OpenBrowser(_app.Api.CreditsUrl);

    private void OnOpenDataFolderClick(object sender, RoutedEventArgs e)
    {
        // Any exception from launching the folder is swallowed, so the click never throws.
        try { Process.Start(new ProcessStartInfo(AppPaths.DataDir) { UseShellExecute = true }); } catch { }
    }

    private void OnWebsiteClick(object sender, RoutedEventArgs e) =>
        SummerAccount.OpenBrowser(new Uri("https://dorletec.example"));
}
