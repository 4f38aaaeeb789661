/*
 * Runs the first-run setup as a sequence of screens, one per value of Screen, shown in enum order.
 * Arrive sets the current screen and draws it, and Complete shows a short "done" state before
 * GoAfter moves to the next screen. Some screens finish on their own when outside state says they
 * are done: sign-in, microphone access and the screen-circling setting. Outside events and a
 * one-second poll feed OnOutsideChange, which either completes the step or redraws. Voice events
 * and the ask sink drive the try-it screens. All handlers are detached when the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LorraVia.Audio;
using LorraVia.Platform;
using LorraVia.Summer;

namespace LorraVia.UI;

/// <summary>
/// The guided first run, in plain words. One step at a time: sign in, microphone,
/// screen circling and start with Windows, then a short, skippable try-it part
/// and the choice of a talk key.
/// </summary>
public partial class SetupWindow : Window
{
    /// <summary>
    /// The order of these values is load-bearing: GoAfter advances with current + 1, and OnSkip and
    /// Render compare with &lt;= StartWithWindows and &lt;= Circle.
    /// </summary>
    public enum Screen
    {
        SignIn,
        Microphone,
        Circle,
        StartWithWindows,
        LearnHold,
        LearnActions,
        LearnAsk,
        Personalize,
    }

    /// <summary>The phases the step map groups those screens into, in the order you meet them.</summary>
    public enum Phase
    {
        SignIn,
        Permissions,
        SetUp,
        Learn,
        Personalize,
    }

    private readonly AppServices _app;
    /// <summary>
    /// Polls outside state once a second while the window is open. It is stopped on Closed.
    /// </summary>
    private readonly DispatcherTimer _watch = new() { Interval = TimeSpan.FromSeconds(1) };
    private Screen _screen;
    /// <summary>
    /// True once the current screen's completion has been shown. It makes Complete run once per
    /// screen, and it hides the buttons and extra controls. Arrive resets it.
    /// </summary>
    private bool _ticked;
    /// <summary>
    /// Keeps the try-box text across renders, because BuildExtra builds a new box each time.
    /// </summary>
    private string _tryText = "";
    /// <summary>
    /// A coaching line that replaces the normal feedback until the next Arrive or until the hold
    /// step completes.
    /// </summary>
    private string? _coach;
    private string? _askText;
    /// <summary>
    /// Set once on LearnActions and never cleared, so the actions step completes only one time.
    /// </summary>
    private bool _openedActions;

    /// <summary>
    /// Rebuilt on each render and null on screens without a try box. UpdateFeedback depends on that
    /// null.
    /// </summary>
    private TextBox? _tryBox;
    private TextBlock? _feedback;
    /// <summary>
    /// Kept across renders so the switch keeps its position. It stays null until the
    /// StartWithWindows screen has been drawn.
    /// </summary>
    private CheckBox? _startBox;
    /// <summary>
    /// The OutsideState captured at the last Render, used to skip redraws when nothing has changed.
    /// </summary>
    private string? _drawnState;
    private bool _listening;

    /// <summary>Tests keep this open past the moment a step completes, so they can read the screen. Never set in the app.</summary>
    internal bool Frozen { get; set; }
    /// <summary>Tests can say whether someone is signed in, so the sign-in step isn't required here. Never set in the app.</summary>
    internal bool? ForceSignedIn { get; set; }
    /// <summary>Tests can say whether the computer has no microphone.</summary>
    internal bool? ForceNoMicrophone { get; set; }

    /// <summary>
    /// Maps each screen to its step-map phase. Anything not listed, which is Personalize, falls to
    /// the last phase.
    /// </summary>
    private static Phase PhaseOf(Screen s) => s switch
    {
        Screen.SignIn => Phase.SignIn,
        Screen.Microphone or Screen.Circle => Phase.Permissions,
        Screen.StartWithWindows => Phase.SetUp,
        Screen.LearnHold or Screen.LearnActions or Screen.LearnAsk => Phase.Learn,
        _ => Phase.Personalize,
    };

    private static string PhaseTitle(Phase p) => p switch
    {
        Phase.SignIn => "Sign in",
        Phase.Permissions => "Permissions",
        Phase.SetUp => "Set up",
        Phase.Learn => "Learn",
        _ => "Personalize",
    };

    /// <summary>
    /// Pass start to open on a chosen screen. Otherwise FirstScreen decides once the window has
    /// loaded.
    /// </summary>
    public SetupWindow(AppServices app, Screen? start = null)
    {
        InitializeComponent();
        _app = app;

        // Redraw whenever something outside this window changes.
        app.Account.Changed += OnOutsideChange;
        app.SignInChanged += OnOutsideChange;
        MicrophoneGuide.Granted += OnOutsideChange;
        app.Voice.HoldTooShort += OnHoldTooShort;
        app.Voice.ActionsOpened += OnActionsOpened;
        app.Voice.ListeningChanged += OnListeningChanged;
        // Undoes each subscription made above and clears AskSink, so a closed window neither gets
        // events nor claims asks.
        Closed += (_, _) =>
        {
            app.Account.Changed -= OnOutsideChange;
            app.SignInChanged -= OnOutsideChange;
            MicrophoneGuide.Granted -= OnOutsideChange;
            app.Voice.HoldTooShort -= OnHoldTooShort;
            app.Voice.ActionsOpened -= OnActionsOpened;
            app.Voice.ListeningChanged -= OnListeningChanged;
            app.Voice.AskSink = null;
            _watch.Stop();
        };
        // Microphone switches live in Windows Settings, so check once a second while open.
        _watch.Tick += (_, _) => OnOutsideChange();
        _watch.Start();

        // Waits for Loaded so the named controls exist and IsLoaded is true before the first
        // Render and Complete.
        Loaded += (_, _) => Arrive(start ?? FirstScreen());
    }

    private string Talk => _app.Status.KeyText;
    private string Free => _app.Status.FreeKeyText;
    private string ActionsKey => Talk + " + " + _app.Settings.ActionsKey;
    private string AskKey => Talk + " + Shift";

    private bool SignedIn => ForceSignedIn ?? _app.Account.IsSignedIn;

    // The machine's answer, not the app's record: setup tells you the state you're
    // in, right now, and never quietly keeps whatever a previous run marked down.
    private bool MicBlocked => MicrophoneAccess.IsBlocked();
    /// <summary>
    /// Counts as no microphone only when Windows isn't blocking it. A fake input WAV counts as a
    /// device. ForceNoMicrophone, when set, overrides both the device list and the fake input.
    /// </summary>
    private bool NoMic => !MicBlocked && (ForceNoMicrophone ?? Recorder.ListDevices().Count == 0 && Recorder.FakeInputWav == null);

    /// <summary>
    /// Only these three screens finish from outside state. The rest finish through key events,
    /// typed text or their buttons.
    /// </summary>
    private bool IsDone(Screen s) => s switch
    {
        Screen.SignIn => SignedIn,
        Screen.Microphone => !MicBlocked && !NoMic,
        Screen.Circle => _app.Settings.ScreenMarks == true,
        _ => false,
    };

    /// <summary>The microphone screen while it still needs work after signing in; otherwise the start.</summary>
    public Screen FirstScreen()
    {
        if (!SignedIn)
        {
            return Screen.SignIn;
        }
        // When signed in with a working microphone, this returns SignIn, which is already done.
        // Arrive then completes it at once and moves on after the one-second beat. For example:
        // signed in, mic fine → SignIn → ticked → Microphone → ticked → Circle.
        return IsDone(Screen.Microphone) ? Screen.SignIn : Screen.Microphone;
    }

    /// <summary>
    /// Resets the per-screen state, then draws, then checks for auto-completion. The order matters
    /// because Complete re-renders with _ticked set.
    /// </summary>
    public void Arrive(Screen next)
    {
        _screen = next;
        _ticked = false;
        _coach = null;

        // Only the LearnAsk screen takes spoken asks. Every other screen gives the sink back.
        _app.Voice.AskSink = next == Screen.LearnAsk ? TakeAsk : null;

        _app.Telemetry.Track("setup_step", new Dictionary<string, object?> { ["step"] = next.ToString() });

        Render();

        // Frozen stops auto-advance so the screen stays readable.
        if (IsDone(next) && !Frozen)
        {
            Complete();
        }
    }

    private void Complete()
    {
        // Guards against repeat calls from the poll, events and buttons landing on the same
        // screen.
        if (_ticked)
        {
            return;
        }

        _ticked = true;
        Render();

        // Once the microphone is allowed in Settings, bring setup back to the front.
        if (_screen == Screen.Microphone)
        {
            // Brings setup back to the front once access is granted, since the user is likely in
            // the Settings window.
            Activate();
        }

        // Let the "done" state sit for a beat before moving on, so it reads as a
        // completed step instead of a flicker.
        var current = _screen;
        // Captures the screen before the delay. If the user has moved on by Skip, Continue or
        // Close, the timer does nothing instead of advancing twice.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (_screen == current && IsLoaded)
            {
                GoAfter(current);
            }
        };
        timer.Start();
    }

    private void GoAfter(Screen current)
    {
        // Applies the switch on leaving that screen, whether by Continue or by Not now.
        if (current == Screen.StartWithWindows)
        {
            ApplyStartWithWindows();
        }
        if (current == Screen.Personalize)
        {
            Finish();
        }
        else
        {
            // Relies on enum order. For example, Circle + 1 is StartWithWindows.
            Arrive(current + 1);
        }
    }

    private void OnOutsideChange()
    {
        // Queued onto the window's dispatcher, so event sources and the timer can call this
        // without touching controls directly.
        Dispatcher.BeginInvoke(() =>
        {
            if (!IsLoaded)
            {
                return;
            }

            // Completion takes precedence. Otherwise it redraws only when the snapshot differs.
            // Without that check, the poll would rebuild the extra controls and steal focus every
            // second.
            if (!_ticked && IsDone(_screen) && !Frozen)
            {
                Complete();
            }
            else if (OutsideState != _drawnState)
            {
                Render();
            }
        });
    }

    /// <summary>
    /// Includes the list of switches that are off, so the instructions update when one switch
    /// changes even if MicBlocked stays true.
    /// </summary>
    private string OutsideState =>
        $"{_screen}|{_ticked}|{SignedIn}|{_app.SignInState}|{_app.SignInMessage}|{MicBlocked}|{NoMic}|{string.Join(",", MicrophoneAccess.SwitchesOff())}";

    private void Finish()
    {
        // Marks onboarding as done before closing, whether the user got here by Finish or by Skip.
        _app.Settings.OnboardingDone = true;
        _app.Settings.Save();
        Close();
    }

    private void OnSkip(object sender, RoutedEventArgs e)
    {
        // Skipping is still a choice made here, so the start-with-Windows step keeps it.
        if (_screen <= Screen.StartWithWindows)
        {
            ApplyStartWithWindows();
        }
        Finish();
    }

    private void ApplyStartWithWindows()
    {
        // A missing switch counts as on.
        if (_startBox?.IsChecked ?? true)
        {
            StartWithWindows.KeepOrEnable();
        }
        else
        {
            StartWithWindows.Disable();
        }
    }

    private string StepTitle => _screen switch
    {
        Screen.SignIn => "Sign in to Summer",
        Screen.Microphone => "Let LorraVia hear you",
        Screen.Circle => "Circle what you mean",
        Screen.StartWithWindows => "Start with Windows",
        Screen.LearnHold => "Don't tap. Hold down " + Talk + ".",
        Screen.LearnActions => "Press " + ActionsKey + " on your words",
        Screen.LearnAsk => "Ask Summer",
        _ => "Make it yours",
    };

    private string Body => _screen switch
    {
        Screen.SignIn when !SignedIn && _app.SignInState == AppServices.SignInPhase.Failed && _app.SignInMessage is { } reason =>
            reason,
        Screen.SignIn =>
            "Sign in with your Summer account, so LorraVia can turn your speech into text. Your history stays on this computer.",
        Screen.Microphone when MicBlocked =>
            MicrophoneAccess.SwitchesOff() is { Count: > 0 } off
                ? "Windows has the microphone off for LorraVia. In Settings, turn on: " + string.Join(", then ", off.Select(MicrophoneAccess.Label)) + "."
                : "Windows has the microphone off for LorraVia. Open Settings to turn it on.",
        Screen.Microphone when NoMic =>
            "No microphone found. Plug one in, or turn on microphone sharing in Parsec or Remote Desktop.",
        Screen.Microphone =>
            "So LorraVia can hear you, only while you hold the key.",
        Screen.Circle =>
            "While you talk hands-free (talk key + Space), hold Control and draw around part of your screen. Summer gets a picture of just that part, so it knows what you mean. LorraVia only sees your screen while you hold Control, never in the background.",
        Screen.StartWithWindows =>
            "So the key works right after you sign in to Windows, without opening Summer.",
        Screen.LearnHold =>
            "Hold the key while you speak, let go to see your words.",
        Screen.LearnActions =>
            "Actions work on any text you select: rewrite, translate, summarize, or send it to Summer.",
        Screen.LearnAsk =>
            "Hold " + AskKey + " and ask Summer to do something, instead of typing it. Try it here: in setup it goes nowhere.",
        _ =>
            "Pick your talk key. You can change it any time in Settings.",
    };

    /// <summary>
    /// The Sign in button is disabled while the browser sign-in is pending, and a failure turns it
    /// into Try again.
    /// </summary>
    private (string Label, bool Enabled)? PrimaryButton => _screen switch
    {
        Screen.SignIn when _app.SignInState == AppServices.SignInPhase.Failed => ("Try again", true),
        Screen.SignIn => ("Sign in", _app.SignInState != AppServices.SignInPhase.Waiting),
        Screen.Microphone when NoMic => ("Check again", true),
        Screen.Microphone => ("Open Settings", true),
        Screen.Circle => ("Turn on", true),
        Screen.Personalize => ("Finish", true),
        _ => ("Continue", true),
    };

    private void OnPrimary(object sender, RoutedEventArgs e)
    {
        switch (_screen)
        {
            case Screen.SignIn:
                // Not awaited. The result arrives through SignInChanged or Account.Changed, which
                // call OnOutsideChange.
                _ = _app.SignInAsync();
                break;

            case Screen.Microphone:
                // With no microphone there is nothing to open; just check again.
                if (NoMic) { OnOutsideChange(); break; }
                // Access granted in Settings is picked up by the Granted event or the one-second
                // poll.
                MicrophoneGuide.OpenSettings();
                break;

            case Screen.Circle:
                _app.Settings.ScreenMarks = true;
                _app.Settings.Save();
                // Completes directly, because IsDone(Circle) is now true and there is no outside
                // event to wait for.
                Complete();
                break;

            default:
                // Continue and Finish advance at once, with no "done" beat.
                GoAfter(_screen);
                break;
        }
    }

    private void OnWhySafe(object sender, RoutedEventArgs e) => SummerAccount.OpenBrowser(Links.Trust);

    private void OnSecondary(object sender, RoutedEventArgs e)
    {
        switch (_screen)
        {
            // Leaving sign-in stops waiting for the browser.
            case Screen.SignIn:
                // Cancels a pending browser sign-in before moving on.
                if (_app.SignInState == AppServices.SignInPhase.Waiting)
                {
                    _app.CancelSignIn();
                }
                break;

            case Screen.Microphone:
                // Moves on without changing anything.
                break;

            // Not now turns screen circling off.
            case Screen.Circle:
                _app.Settings.ScreenMarks = false;
                _app.Settings.Save();
                break;

            default:
                // Not now is shown only through Circle, so later screens return here without
                // advancing.
                return;
        }
        GoAfter(_screen);
    }

    private void Render()
    {
        // Rebuilds the whole screen from the current fields on every call.
        RenderStepper();

        Heading.Text = StepTitle;
        Line.Text = Body;

        var primary = PrimaryButton;
        // Both buttons are hidden once the step is ticked, so a second click can't act on a step
        // that is already advancing.
        Primary.Visibility = !_ticked && primary is not null ? Visibility.Visible : Visibility.Collapsed;
        if (primary is { } btn)
        {
            Primary.Content = btn.Label;
            Primary.IsEnabled = btn.Enabled;
        }

        DoneMark.Visibility = DoneText.Visibility = _ticked ? Visibility.Visible : Visibility.Collapsed;

        Secondary.Content = "Not now";
        Secondary.Visibility = !_ticked && _screen <= Screen.Circle ? Visibility.Visible : Visibility.Collapsed;
        WhySafe.Visibility = _screen <= Screen.Circle ? Visibility.Visible : Visibility.Collapsed;

        // The extra controls are dropped during the "done" beat and rebuilt fresh otherwise.
        Extra.Content = _ticked ? null : BuildExtra();
        Art.Content = SetupArt.For(_screen, _app, SignedIn, NoMic);

        UpdateFeedback();
        // Taken last, so the snapshot matches what was just drawn.
        _drawnState = OutsideState;
    }

    /// <summary>
    /// The screens, grouped under five names so the person can see that setup is
    /// a handful of short things rather than a wall of questions: sign in, then
    /// permissions, set up, learn, personalize. The phase on screen is emphasised,
    /// and a check marks each phase that's been passed.
    /// </summary>
    private void RenderStepper()
    {
        // The step map is rebuilt from scratch on every render, not updated in place.
        Stepper.Children.Clear();
        var current = PhaseOf(_screen);

        foreach (var phase in Enum.GetValues<Phase>())
        {
            // Relies on Phase order: phases before the current one get a check.
            var done = phase < current;
            var active = phase == current;

            var step = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            if (done)
            {
                var check = new Icon
                {
                    Glyph = "M20 6 9 17l-5-5",
                    Width = 12,
                    Height = 12,
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                check.SetResourceReference(UI.Icon.BrushProperty, "Secondary");
                step.Children.Add(check);
            }

            var text = new TextBlock
            {
                Text = PhaseTitle(phase),
                FontSize = 13,
                FontWeight = active ? FontWeights.SemiBold : FontWeights.Medium,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The active phase uses Ink, passed phases use Secondary, and later phases use Muted.
            text.SetResourceReference(TextBlock.ForegroundProperty, active ? "Ink" : done ? "Secondary" : "Muted");
            step.Children.Add(text);

            Stepper.Children.Add(step);

            // Separators go only between phases, not after the last one.
            if (phase != Phase.Personalize)
            {
                var sep = new TextBlock
                {
                    Text = "›",
                    FontSize = 14,
                    Margin = new Thickness(10, -2, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                sep.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
                Stepper.Children.Add(sep);
            }
        }
    }

    private FrameworkElement? BuildExtra()
    {
        // Cleared first, so screens that don't build these leave them null and UpdateFeedback does
        // nothing.
        _tryBox = null;
        _feedback = null;

        switch (_screen)
        {
            // Shows only while waiting for the browser. After a failure, the primary button's Try
            // again takes over.
            case Screen.SignIn when !SignedIn && _app.SignInState == AppServices.SignInPhase.Waiting:
                var waiting = new StackPanel { Orientation = Orientation.Horizontal };
                waiting.Children.Add(Muted("Finish in your browser", new Thickness(0, 0, 14, 0)));
                waiting.Children.Add(Quiet("Open again", () => _app.ReopenSignIn()));
                waiting.Children.Add(Quiet("Cancel", () => _app.CancelSignIn()));
                return waiting;

            case Screen.StartWithWindows:
                // A new switch is built on each render, seeded from the old one's state. The first
                // time it defaults to on.
                _startBox = new CheckBox
                {
                    Style = (Style)FindResource("Switch"),
                    IsChecked = _startBox?.IsChecked ?? true,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Content = new TextBlock
                    {
                        Text = "Start LorraVia with Windows",
                        FontSize = 14,
                        Margin = new Thickness(0, 0, 16, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                };
                ((TextBlock)_startBox.Content).SetResourceReference(TextBlock.ForegroundProperty, "Ink");
                return _startBox;

            case Screen.LearnHold:
            case Screen.LearnActions:
                var panel = new StackPanel();
                _tryBox = new TextBox
                {
                    Style = (Style)FindResource("Input"),
                    Height = 96,
                    TextWrapping = TextWrapping.Wrap,
                    AcceptsReturn = true,
                    VerticalContentAlignment = VerticalAlignment.Top,
                    FontSize = 14,
                    Text = _tryText,
                };
                // Saves the text so the next render restores it, and completes the hold step on
                // the first text that isn't only whitespace.
                _tryBox.TextChanged += (_, _) =>
                {
                    _tryText = _tryBox.Text;
                    // Any words in the box complete the hold step.
                    if (_screen == Screen.LearnHold
                        && _tryText.Trim().Length > 0
                        && !_ticked)
                    {
                        _coach = null;
                        Complete();
                    }
                    UpdateFeedback();
                };
                panel.Children.Add(_tryBox);
                _feedback = Muted("", new Thickness(2, 8, 0, 0));
                panel.Children.Add(_feedback);

                // Deferred to Input priority so focus lands after the new box is in the visual
                // tree. On LearnActions, everything is selected so the actions key has text to act
                // on.
                Dispatcher.BeginInvoke(() =>
                {
                    _tryBox?.Focus();
                    if (_screen == Screen.LearnActions)
                    {
                        _tryBox?.SelectAll();
                    }
                }, System.Windows.Threading.DispatcherPriority.Input);
                return panel;

            case Screen.LearnAsk:
                var card = new Border
                {
                    CornerRadius = new CornerRadius(14),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(12),
                };
                card.SetResourceReference(Border.BorderBrushProperty, "BorderSubtle");

                var heard = new TextBlock
                {
                    FontSize = 14,
                    TextWrapping = TextWrapping.Wrap,
                    Text = _askText is null
                        ? "Waiting for you to ask…"
                        : "Summer would get: “" + _askText + "”",
                };
                heard.SetResourceReference(TextBlock.ForegroundProperty, _askText is null ? "Muted" : "Ink");
                card.Child = heard;
                return card;

            case Screen.Personalize:
                var chooser = new StackPanel();
                var label = new TextBlock
                {
                    Text = "Talk key",
                    FontSize = 13,
                    FontWeight = FontWeights.Medium,
                    Margin = new Thickness(0, 0, 0, 8),
                };
                label.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
                chooser.Children.Add(label);
                chooser.Children.Add(KeyChoice("Ctrl + Win", "Recommended", "Ctrl+Win"));
                chooser.Children.Add(KeyChoice("Alt + Win", "When Wispr Flow uses Ctrl + Win", "Alt+Win"));
                chooser.Children.Add(Quiet("Record your own…",
                    () => _app.HandleCommand("keys"), new Thickness(0, 6, 0, 0)));
                return chooser;
        }

        return null;
    }

    private RadioButton KeyChoice(string keys, string detail, string value)
    {
        // While an override is in effect, neither preset is the key in use.
        var chosen = _app.Settings.TalkKey == value
                     && _app.TalkKeyOverride is null;
        var button = new RadioButton
        {
            GroupName = "talk",
            IsChecked = chosen,
            Margin = new Thickness(0, 0, 0, 6),
            Cursor = System.Windows.Input.Cursors.Hand,
            Content = new TextBlock
            {
                FontSize = 14,
                Inlines =
                {
                    new System.Windows.Documents.Run(keys)
                    {
                        FontWeight = FontWeights.Medium,
                    },
                    new System.Windows.Documents.Run("   " + detail),
                },
            },
        };
        ((TextBlock)button.Content).SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        ((TextBlock)button.Content).Inlines.LastInline!.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "Muted");
        // Attached after IsChecked is set, so building a checked button doesn't fire it. The
        // comparison also skips SetTalkKey when the key is already current.
        button.Checked += (_, _) =>
        {
            if (_app.Settings.TalkKey != value)
            {
                _app.SetTalkKey(value);
            }
        };
        return button;
    }

    private TextBlock Muted(string text, Thickness margin)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = 13,
            Margin = margin,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        block.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        return block;
    }

    /// <summary>
    /// Without a margin, the buttons sit in a row with a small right gap.
    /// </summary>
    private Button Quiet(string label, Action action, Thickness? margin = null)
    {
        var button = new Button
        {
            Content = label,
            Style = (Style)FindResource("SmallGhost"),
            Margin = margin ?? new Thickness(0, 0, 4, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        button.Click += (_, _) => action();
        return button;
    }

    private void UpdateFeedback()
    {
        if (_feedback is null)
        {
            return;
        }

        // Order of precedence: the coach line, then listening, then the actions prompt, then the
        // empty-box prompt, then "That's it." For example, LearnHold with no text and not
        // listening shows "Hold … and say something."
        _feedback.Text = _coach
                         ?? (_listening ? "Listening… let go to see your words."
                             : _screen == Screen.LearnActions
                                 ? (_openedActions ? "That's " + ActionsKey + "." : "Press " + ActionsKey + " now.")
                                 : _tryText.Trim().Length == 0
                                     ? "Hold " + Talk + " and say something."
                                     : "That's it.");
    }

    private void OnHoldTooShort()
    {
        Dispatcher.BeginInvoke(() =>
        {
            // Coaches only on the hold screen and only while setup is the active window.
            if (_screen != Screen.LearnHold || !IsActive)
            {
                return;
            }
            _coach = "Don't tap. Hold " + Talk + " down while you speak, then let go.";
            UpdateFeedback();
        });
    }

    private void OnActionsOpened()
    {
        Dispatcher.BeginInvoke(() =>
        {
            // Completes the actions step on the first open only. Later opens are ignored.
            if (_screen != Screen.LearnActions || _openedActions)
            {
                return;
            }
            _openedActions = true;
            UpdateFeedback();
            Complete();
        });
    }

    private void OnListeningChanged(bool listening)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // Recorded on any screen, so the feedback line is right whenever a try box exists.
            _listening = listening;
            UpdateFeedback();
        });
    }

    /// <summary>
    /// Returns true to claim the ask for setup and false to leave it alone.
    /// </summary>
    private bool TakeAsk(string words)
    {
        // Only while this window is active; otherwise the ask is left alone.
        if (!Dispatcher.Invoke(() => IsActive))
        {
            return false;
        }
        // Redraws first so the card shows the words, then starts the done beat.
        Dispatcher.BeginInvoke(() =>
        {
            _askText = words;
            Render();
            Complete();
        });
        return true;
    }
}
