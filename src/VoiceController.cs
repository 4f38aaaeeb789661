/*
 * Runs the push-to-talk voice workflow on the UI dispatcher: keyboard-hook commands, tray and pill
 * clicks, and page requests from the bridge start and stop a single recording session, and a
 * one-second timer watches it for silence and the length limit. When a session ends, FinishAsync
 * stops the recorder, collects any screenshots taken while talking and hands them to DeliverAsync.
 * Delivery transcribes the audio, optionally polishes the text, and then routes the result by
 * mode: to a bridge surface, a playtest note, the ask channel, or a paste into the window that was
 * in front when talking stopped. Failed transcriptions are kept in _lastFailed so RetryAsync can
 * send the same audio again, and at most one delivery is cancellable at a time through _delivery.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using LorraVia.Actions;
using LorraVia.Audio;
using LorraVia.Bridge;
using LorraVia.Input;
using LorraVia.Native;
using LorraVia.Output;
using LorraVia.Platform;
using LorraVia.Storage;
using LorraVia.Summer;
using LorraVia.UI;

namespace LorraVia;

public sealed class VoiceController : IDisposable
{
    /// <summary>
    /// Hard cap on one session; the limit timer finishes the session once the recorder reports this
    /// much elapsed time.
    /// </summary>
    public static readonly TimeSpan MaxRecording = TimeSpan.FromSeconds(290);
    /// <summary>
    /// Recordings shorter than this are dropped in FinishAsync as if nothing was said.
    /// </summary>
    private static readonly TimeSpan MinRecording = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// After release, FinishAsync keeps the recorder running this long before stopping it, so the
    /// last syllable is not cut off.
    /// </summary>
    private static readonly TimeSpan TailAfterRelease = TimeSpan.FromMilliseconds(180);

    /// <summary>
    /// Peak level below which the opening seconds count as silent, for the no-audio notice.
    /// </summary>
    private const float SilenceLevel = 0.01f;

    private readonly Dispatcher _ui;
    private readonly Settings _settings;
    private readonly SummerAccount _account;
    private readonly SummerApi _api;
    private readonly HistoryStore _history;
    private readonly KeyboardHook _hook;
    private readonly PillWindow _pill;
    private readonly BridgeServer _bridge;
    private readonly DispatcherTimer _limitTimer;
    /// <summary>
    /// The active session, or null when idle. Code that ends a session reads it into a local and
    /// nulls this field first, so repeated finish or cancel calls return early.
    /// </summary>
    private Session _session;
    /// <summary>
    /// Audio, target, surface and mode of the last failed transcription; RetryAsync replays them,
    /// and a successful transcription resets this to null.
    /// </summary>
    private (Recording Recording, PasteTarget Target, SurfaceInfo Surface, Mode Mode)? _lastFailed;
    private readonly AskSummer _ask;
    private DateTime _recordingStart;
    /// <summary>
    /// Highest level seen since the session started. The recorder's Level handler writes it without
    /// going through the dispatcher, and the limit timer reads it on the UI thread.
    /// </summary>
    private volatile float _loudest;
    private CommandBar _commandBar;
    private readonly VoiceStatus _status;
    /// <summary>
    /// Token source of the delivery in progress; the CancelWork command cancels it, and each new
    /// delivery cancels and replaces it.
    /// </summary>
    private CancellationTokenSource _delivery;
    /// <summary>
    /// Screenshot of the monitor in front, started when a playtest note begins and awaited in
    /// FinishAsync.
    /// </summary>
    private Task<ScreenCapture> _playtestScreen;
    private readonly PlaytestNotes _playtest;
    /// <summary>
    /// Text waiting for the copy-or-keep choice after a failed paste; null when no choice is open.
    /// </summary>
    private string _choiceText;

    private readonly Recorder _recorder = new Recorder();
    private readonly ScreenMarks _marks = new ScreenMarks();
    /// <summary>
    /// Screenshots for the delivery in progress. FinishAsync fills it, and each delivery branch
    /// swaps in a new empty list before using the old one.
    /// </summary>
    private List<ScreenCapture> _pendingCaptures = new List<ScreenCapture>();

    public AskSummer Ask => _ask;

    public event Action<bool> ListeningChanged;
    public event Action SignInRequested;
    public event Action<PlaytestNotes.Outcome> PlaytestNoteSent;
    public event Action HistoryRequested;
    public event Action HoldTooShort;
    public event Action ActionsOpened;
    public event Action<string> ActionRun;
    public event Action LongHold;
    public event Action OutOfCredits;
    public event Action<string, int> DictationCompleted;
    public event Action<Action<bool>> ScreenMarksConsent;
    public event Action<int> ScreenMarksUsed;
    public event Action MicrophoneRequested;

    public Func<string, bool> AskSink { get; set; }

    /// <summary>
    /// When true, the app's own windows count as a window that can receive dictation for the
    /// focused surface in SurfaceInFront.
    /// </summary>
    internal static bool TreatOwnWindowsAsSummer { get; set; }

    /// <summary>
    /// Wires every event source to the session logic. Hook and bridge events arrive off the UI
    /// thread and are marshalled with BeginInvoke, so all session state changes happen on the
    /// dispatcher. The bridge is optional; with a null bridge, surface features stay off.
    /// </summary>
    public VoiceController(Dispatcher ui, Settings settings, SummerAccount account, SummerApi api, HistoryStore history, KeyboardHook hook, PillWindow pill, BridgeServer bridge, VoiceStatus status)
    {
        _ui = ui;
        _settings = settings;
        _account = account;
        _api = api;
        _history = history;
        _hook = hook;
        _pill = pill;
        _bridge = bridge;
        _status = status;
        _playtest = new PlaytestNotes(bridge);
        _ask = new AskSummer(bridge, account, message =>
            _ui.BeginInvoke(new Action(() => _pill.ShowMessage(message, null, null, TimeSpan.FromSeconds(1.6)))));

        // Each hook command is queued onto the dispatcher and handled in order by OnCommand.
        _hook.Command += command => _ui.BeginInvoke(new Action(() => OnCommand(command)));
        _hook.KeySeen += (vk, down) => _ui.BeginInvoke(new Action(() => _marks.OnKey(vk, down)));

        // Read on every check, so a change to the setting applies to the very next mark.
        _marks.Allowed = () => _settings.ScreenMarks;
        // The marks component asks for consent; the stored answer decides later marks, and a yes
        // also takes the screenshot that triggered the request.
        _marks.ConsentNeeded += (area, offset) =>
        {
            ScreenMarksConsent?.Invoke(answer =>
            {
                _settings.ScreenMarks = answer;
                _settings.Save();
                if (answer)
                {
                    _marks.CaptureNow(area, offset);
                }
            });
        };

        // The peak feeds the no-audio check in the limit timer; Start resets it to 0 for each
        // session.
        _recorder.Level += level =>
        {
            _pill.PushLevel(level);
            if (level > _loudest)
            {
                _loudest = level;
            }
        };
        // A device failure during recording ends the session through OnDeviceLost, which skips the
        // release tail.
        _recorder.Stopped += ex => _ui.BeginInvoke(new Action(() => OnDeviceLost(ex)));

        // Pill buttons reset the hook's listening state before ending the session, so the hook
        // does not stay in a held or hands-free state once the session is gone.
        _pill.FinishClicked += () =>
        {
            _hook.Configure(m => m.ResetListening());
            FinishAsync();
        };
        _pill.CancelClicked += () =>
        {
            _hook.Configure(m => m.ResetListening());
            Cancel(false);
        };

        if (_bridge != null)
        {
            _bridge.CaptureRequested += surface => _ui.BeginInvoke(new Action(() => StartFromPage(surface)));
            // A stop request for a capture id that is not the current session is ignored, so a
            // stale page cannot end a newer recording.
            _bridge.CaptureStopRequested += (id, cancel) => _ui.BeginInvoke(new Action(() =>
            {
                if (_session?.Id != id)
                {
                    return;
                }
                _hook.Configure(m => m.ResetListening());
                if (cancel)
                {
                    Cancel(false);
                    return;
                }
                FinishAsync();
            }));
        }

        // Ticks once a second while a session runs; a tick with no session stops the timer.
        _limitTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _limitTimer.Tick += (_, _) =>
        {
            if (_session == null)
            {
                _limitTimer.Stop();
                return;
            }
            // The window from 3 s to 4 s catches exactly one tick, so the notice is set once;
            // audio heard later clears it.
            if (_recorder.Elapsed >= TimeSpan.FromSeconds(3) && _recorder.Elapsed < TimeSpan.FromSeconds(4) && _loudest < SilenceLevel)
            {
                _pill.SetNotice("No audio detected. Check that your microphone is on.");
                Log.Info("microphone: no audio in the first 3 s");
            }
            else if (_loudest >= SilenceLevel)
            {
                _pill.SetNotice(null);
            }

            // With 271.3 s elapsed, remaining is 18.7 s and the countdown shows 19; at 290 s or
            // more the session is finished.
            TimeSpan remaining = MaxRecording - _recorder.Elapsed;
            if (remaining <= TimeSpan.Zero)
            {
                _hook.Configure(m => m.ResetListening());
                FinishAsync();
                return;
            }
            if (remaining <= TimeSpan.FromSeconds(20))
            {
                _pill.SetCountdown((int)Math.Ceiling(remaining.TotalSeconds));
            }
        };
    }

    public bool IsListening => _session != null;

    public int MarkCount => _marks.Count;

    public bool CanRetry => _lastFailed.HasValue;

    /// <summary>
    /// Maps a hook command to a session action. Several commands first cancel any recording
    /// silently so that an action or paste does not overlap it.
    /// </summary>
    private void OnCommand(TalkCommand command)
    {
        switch (command)
        {
            case TalkCommand.Start:
                Start(false, null, Mode.Dictate);
                return;
            case TalkCommand.HandsFree:
                EnterHandsFree();
                return;
            case TalkCommand.Finish:
                FinishAsync();
                return;
            case TalkCommand.Cancel:
                Cancel(false);
                return;
            case TalkCommand.Abandon:
                // A release within 300 ms of starting raises HoldTooShort before the silent
                // cancel.
                if (_session != null && _recorder.Elapsed < TimeSpan.FromMilliseconds(300))
                {
                    HoldTooShort?.Invoke();
                }
                Cancel(true);
                return;
            case TalkCommand.OpenActions:
                Cancel(true);
                OpenActionsAsync();
                return;
            case TalkCommand.PasteLast:
                Cancel(true);
                PasteLastAsync();
                return;
            case TalkCommand.Smart:
            case TalkCommand.Ask:
                // Without a session this starts one in the chosen mode; during a session it
                // switches modes, except that a session bound to a surface stays in Dictate.
                Mode mode = command == TalkCommand.Ask ? Mode.Ask : Mode.Smart;
                if (_session == null)
                {
                    Start(false, null, mode);
                    return;
                }
                if (_session.Surface == null)
                {
                    _session.Mode = mode;
                    _pill.SetMode(ModeLabel(mode));
                    _pill.SetFinishLabel(FinishLabel(_session));
                }
                return;
            case TalkCommand.Playtest:
                StartPlaytest();
                return;
            case TalkCommand.ChoiceCopy:
                // The pending text is cleared before copying, so a second press does nothing.
                string text = _choiceText;
                if (text != null)
                {
                    _choiceText = null;
                    Paster.CopyAsync(text);
                    _pill.ShowMessage("Copied. Press Ctrl+V to paste.", null, null, TimeSpan.FromSeconds(3));
                }
                return;
            case TalkCommand.ChoiceKeep:
                _choiceText = null;
                _pill.ShowMessage("Kept your clipboard. The words are in History.", null, null, TimeSpan.FromSeconds(3));
                return;
            case TalkCommand.CancelWork:
                // Only stops the delivery in progress; DeliverAsync shows the cancelled message.
                if (_delivery != null)
                {
                    _delivery.Cancel();
                    Sounds.Stop();
                }
                return;
            default:
                return;
        }
    }

    /// <summary>
    /// Surface sessions and the Ask and Playtest modes send their text somewhere, so they are
    /// labelled Send; Dictate and Smart paste into the window in front.
    /// </summary>
    private static string FinishLabel(Session session)
    {
        bool sends = session.Surface != null || session.Mode is Mode.Ask or Mode.Playtest;
        return sends ? "Send" : "Stop and paste";
    }

    /// <summary>
    /// Dictate has no label and returns null.
    /// </summary>
    private static string ModeLabel(Mode mode)
    {
        return mode switch
        {
            Mode.Smart => "Smart",
            Mode.Ask => "Ask Summer",
            Mode.Playtest => "Playtest note",
            _ => null,
        };
    }

    /// <summary>
    /// Starts a session if none is running and the recorder is idle. The recorder can still be
    /// running with no session during FinishAsync's tail delay, and a start in that gap is refused.
    /// On each refusal, the hook is reset.
    /// </summary>
    private void Start(bool handsFree = false, SurfaceInfo forcedSurface = null, Mode mode = Mode.Dictate)
    {
        if (_session != null)
        {
            return;
        }
        if (_recorder.IsRecording)
        {
            _hook.Configure(m => m.ResetListening());
            return;
        }
        if (!_account.IsSignedIn)
        {
            _hook.Configure(m => m.ResetListening());
            Sounds.Error();
            _pill.ShowMessage("Sign in to Summer to dictate", "Sign in", () => SignInRequested?.Invoke(), null);
            return;
        }

        // The surface is fixed before recording begins; a forced surface from the page wins over
        // the one found in front.
        SurfaceInfo surface = forcedSurface ?? SurfaceInFront();
        try
        {
            // A blocked microphone goes through the same catch as a failed device start, with
            // Blocked set so the message offers to turn it on.
            if (MicrophoneAccess.IsBlocked())
            {
                throw new MicrophoneException("Microphone is off for LorraVia", null, true);
            }
            _recorder.Start(_settings.MicrophoneId);
        }
        catch (MicrophoneException ex)
        {
            _hook.Configure(m => m.ResetListening());
            Sounds.Error();
            if (ex.Blocked)
            {
                _pill.ShowMessage(ex.Message, "Turn on", () => MicrophoneRequested?.Invoke(), TimeSpan.FromSeconds(8));
            }
            else
            {
                _pill.ShowMessage(ex.Message, null, null, TimeSpan.FromSeconds(6));
            }
            Log.Error("Microphone", ex.InnerException ?? ex);
            return;
        }

        // The id is "c_" plus the first 12 hex digits of a new GUID. A session bound to a surface
        // always records in Dictate, whatever mode was asked for.
        _session = new Session
        {
            Id = "c_" + Guid.NewGuid().ToString("N").Substring(0, 12),
            Surface = surface,
            HandsFree = handsFree,
            Mode = surface == null ? mode : Mode.Dictate,
        };
        Sounds.Start();
        _recordingStart = DateTime.UtcNow;
        Log.Info($"listening: started ({_session.Mode}{(handsFree ? ", hands-free" : "")}{(surface != null ? ", to " + surface.Label : "")})");

        // Screen marks run only for dictation and ask without a surface. A setting that is null
        // still begins them, so the consent request can come up.
        if (surface == null && _session.Mode is Mode.Dictate or Mode.Ask)
        {
            if (_settings.ScreenMarks != false)
            {
                _marks.Begin(_recordingStart);
            }
        }

        _pill.ShowListening(handsFree, surface?.Label ?? ModeLabel(_session.Mode));
        _pill.SetFinishLabel(FinishLabel(_session));
        _loudest = 0f;
        _limitTimer.Start();
        ListeningChanged?.Invoke(true);
        // The bridge is told whether this is a tap (hands-free) or a hold capture.
        if (surface != null && _bridge != null)
        {
            _bridge.CaptureStartAsync(surface, _session.Id, handsFree ? "tap" : "hold");
        }
    }

    /// <summary>
    /// Turns the current session into a playtest note and starts a background screenshot of the
    /// monitor showing the foreground window, tagged with its offset into the recording. It is
    /// ignored with no session, with a surface session, or when the session is already a playtest.
    /// </summary>
    private void StartPlaytest()
    {
        if (_session == null || _session.Surface != null || _session.Mode == Mode.Playtest)
        {
            return;
        }
        _session.Mode = Mode.Playtest;
        _pill.SetMode(ModeLabel(Mode.Playtest));
        _pill.SetFinishLabel(FinishLabel(_session));
        // Marks may be off when the session began in Smart mode or with marks disabled, so they
        // are armed here.
        if (!_marks.IsArmed)
        {
            _marks.Begin(_recordingStart);
        }
        nint window = Win32.GetForegroundWindow();
        double offset = (DateTime.UtcNow - _recordingStart).TotalSeconds;
        _playtestScreen = Task.Run(() => ScreenMarks.CaptureMonitorOf(window, offset));
        Log.Info("playtest: note started");
    }

    /// <summary>
    /// Marks the running session hands-free so releasing the key no longer finishes it, and tells
    /// the bridge the capture is now a tap.
    /// </summary>
    private void EnterHandsFree()
    {
        if (_session == null)
        {
            return;
        }
        _session.HandsFree = true;
        _pill.SetHandsFree(true);
        if (_session.Surface != null && _bridge != null)
        {
            _bridge.CaptureModeAsync(_session.Surface, _session.Id, "tap");
        }
    }

    /// <summary>
    /// A page asks to record: the hook goes hands-free first, and if Start refused, the hook is
    /// reset so it does not wait for a stop that never comes.
    /// </summary>
    private void StartFromPage(SurfaceInfo surface)
    {
        if (_session != null)
        {
            return;
        }
        _hook.Configure(m => m.EnterHandsFree());
        Start(true, surface, Mode.Dictate);
        if (_session == null)
        {
            _hook.Configure(m => m.ResetListening());
        }
    }

    /// <summary>
    /// The tray toggles: it finishes a running session, otherwise it starts a hands-free dictation
    /// with the same hook handling as StartFromPage.
    /// </summary>
    public void ToggleFromTray()
    {
        if (_session != null)
        {
            _hook.Configure(m => m.ResetListening());
            FinishAsync();
            return;
        }
        _hook.Configure(m => m.EnterHandsFree());
        Start(true, null, Mode.Dictate);
        if (_session == null)
        {
            _hook.Configure(m => m.ResetListening());
        }
    }

    /// <summary>
    /// Ends the session and discards its audio: the recorder stops without keeping a recording,
    /// marks end, and a surface capture is cancelled on the bridge. Silent cancels skip the stop
    /// sound.
    /// </summary>
    private void Cancel(bool silent)
    {
        Session session = _session;
        if (session == null)
        {
            return;
        }
        _session = null;
        _limitTimer.Stop();
        _recorder.Stop(false);
        _marks.End();
        ListeningChanged?.Invoke(false);
        _pill.HidePill();
        if (!silent)
        {
            Sounds.Stop();
        }
        if (session.Surface != null && _bridge != null)
        {
            _bridge.CaptureCancelAsync(session.Surface, session.Id);
        }
    }

    /// <summary>
    /// Ignored when no session is running; otherwise the session is finished with the audio
    /// recorded so far.
    /// </summary>
    private void OnDeviceLost(Exception ex)
    {
        if (_session == null)
        {
            return;
        }
        Log.Error("Microphone stopped", ex);
        _hook.Configure(m => m.ResetListening());
        FinishAsync(true);
    }

    /// <summary>
    /// Ends the session and delivers it. The paste target and pending marks are taken right away,
    /// before the tail delay, so the window in front at release is the one that receives the text.
    /// Recordings that are missing, under 250 ms or silent stop here with a message.
    /// </summary>
    private async Task FinishAsync(bool deviceLost = false)
    {
        Session session = _session;
        if (session == null)
        {
            return;
        }
        _session = null;
        _limitTimer.Stop();
        PasteTarget target = PasteTarget.Capture();
        List<Task<ScreenCapture>> pendingMarks = _marks.Finish();
        _pill.ShowWorking();
        ListeningChanged?.Invoke(false);

        if (!deviceLost)
        {
            await Task.Delay(TailAfterRelease);
        }

        Recording recording = _recorder.Stop(true);
        Sounds.Stop();
        Log.Info($"listening: finished, {(int)(recording == null ? 0d : recording.Duration.TotalMilliseconds)} ms");

        // Holding the key for more than 20 s raises LongHold; hands-free sessions never do.
        if (!session.HandsFree && recording != null && recording.Duration > TimeSpan.FromSeconds(20))
        {
            LongHold?.Invoke();
        }

        if (recording == null || recording.Duration < MinRecording || AudioConvert.IsSilent(recording))
        {
            _pill.ShowMessage(deviceLost ? "The microphone was unplugged." : "Didn't catch that. Hold the talk key while you talk.", null, null, null);
            if (session.Surface != null && _bridge != null)
            {
                _bridge.CaptureCancelAsync(session.Surface, session.Id);
            }
            return;
        }

        // The playtest screenshot comes first, then the marks in the order they were taken;
        // captures that returned null are skipped.
        var captures = new List<ScreenCapture>();
        if (session.Mode == Mode.Playtest && _playtestScreen != null)
        {
            ScreenCapture screen = await _playtestScreen;
            if (screen != null)
            {
                captures.Add(screen);
            }
        }
        _playtestScreen = null;

        foreach (Task<ScreenCapture> pending in pendingMarks)
        {
            ScreenCapture capture = await pending;
            if (capture != null)
            {
                captures.Add(capture);
            }
        }

        _pendingCaptures = captures;
        await DeliverAsync(recording, target, session.Surface, session.Id, session.Mode);
    }

    /// <summary>
    /// Wraps one delivery in its own cancellation source and arms the hook so CancelWork can reach
    /// it. The filter treats only this delivery's cancellation as a cancel. In the finally block,
    /// the shared fields are cleared only if no newer delivery has replaced this one.
    /// </summary>
    private async Task DeliverAsync(Recording recording, PasteTarget target, SurfaceInfo surface, string captureId, Mode mode)
    {
        _pill.ShowWorking();
        _delivery?.Cancel();
        var delivery = new CancellationTokenSource();
        _delivery = delivery;
        _hook.Configure(m => m.CancelArmed = true);
        try
        {
            await DeliverCoreAsync(recording, target, surface, captureId, mode, delivery.Token);
        }
        catch (OperationCanceledException) when (delivery.IsCancellationRequested)
        {
            _pill.ShowMessage("Cancelled.", null, null, TimeSpan.FromSeconds(1.5));
            if (surface != null && _bridge != null)
            {
                _bridge.CaptureCancelAsync(surface, captureId);
            }
        }
        finally
        {
            if (_delivery == delivery)
            {
                _delivery = null;
                _hook.Configure(m => m.CancelArmed = false);
            }
            delivery.Dispose();
        }
    }

    /// <summary>
    /// Transcribes and routes the text. Errors from the transcription and polish steps are caught
    /// here: service errors and all other errors keep the recording for retry and cancel any
    /// surface capture. Cancellation is rethrown to DeliverAsync. Steps after transcription do not
    /// take the token, except the visual paste.
    /// </summary>
    private async Task DeliverCoreAsync(Recording recording, PasteTarget target, SurfaceInfo surface, string captureId, Mode mode, CancellationToken ct)
    {
        string text;
        try
        {
            EncodedAudio audio = await Task.Run(() => AudioConvert.Encode(recording), ct);
            text = await _api.TranscribeAsync(audio, recording.Duration, ct);
            // Polish runs for Smart, or for Dictate when the setting is on, and only for non-empty
            // text that is not going to a surface.
            if (mode == Mode.Smart || (_settings.PolishDictation && mode == Mode.Dictate))
            {
                if (surface == null && text.Length > 0)
                {
                    try
                    {
                        text = await _api.RunTextAsync(_settings.EffectivePolishPrompt, text, ct, null, 4000);
                    }
                    catch (SummerApiException ex) when (ex.Kind != SummerApiError.SignedOut)
                    {
                        Log.Error("Smart Dictation failed, using the raw transcript", ex);
                    }
                }
            }
            ct.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (SummerApiException ex)
        {
            if (ex.Kind == SummerApiError.OutOfCredits)
            {
                _status.ReportOutOfCredits();
                OutOfCredits?.Invoke();
            }
            if (ex.Kind == SummerApiError.Offline)
            {
                _status.ReportOffline();
            }
            _lastFailed = (recording, target, surface, mode);
            Sounds.Error();
            // The failure is recorded in history with empty text, the app name and the error
            // message.
            _history.Add(HistoryKind.Dictation, "", null, target.ProcessName, "failed", (int)recording.Duration.TotalMilliseconds, ex.Message, _settings.HistoryLimit);
            ShowApiError(ex);
            if (surface != null && _bridge != null)
            {
                _bridge.CaptureCancelAsync(surface, captureId);
            }
            return;
        }
        catch (Exception ex)
        {
            _lastFailed = (recording, target, surface, mode);
            Log.Error("Transcription", ex);
            Sounds.Error();
            _pill.ShowMessage("That didn't work. Your recording is kept for a retry.", "Retry", () => RetryAsync(), null);
            if (surface != null && _bridge != null)
            {
                _bridge.CaptureCancelAsync(surface, captureId);
            }
            return;
        }

        // A successful transcription clears the retry slot, even when the text is empty.
        _lastFailed = null;
        _status.ReportSuccess();
        if (text.Length == 0)
        {
            _pill.ShowMessage("Didn't hear any words.", null, null, null);
            if (surface != null && _bridge != null)
            {
                _bridge.CaptureCancelAsync(surface, captureId);
            }
            return;
        }

        int ms = (int)recording.Duration.TotalMilliseconds;
        if (surface != null && _bridge != null)
        {
            await _bridge.CaptureEndAsync(surface, captureId, text, ms);
            _history.Add(HistoryKind.Surface, text, surface.Label, target.ProcessName, "sent", ms, null, _settings.HistoryLimit);
            _pill.ShowMessage("Sent to " + surface.Label, null, null, TimeSpan.FromSeconds(1.2));
            return;
        }

        // A playtest note uses every pending capture as PNG images and reports where the note
        // ended up; the Saved outcome keeps its message up for 5 s instead of 2.
        if (mode == Mode.Playtest)
        {
            List<ScreenCapture> shots = _pendingCaptures;
            _pendingCaptures = new List<ScreenCapture>();
            JsonObject note = PlaytestNotes.Build(text, AppNames.Friendly(target.ProcessName), shots.Select(c => c.Png).ToList(), DateTimeOffset.UtcNow);
            PlaytestNotes.Outcome outcome = await _playtest.DeliverAsync(note);
            _history.Add(HistoryKind.Surface, text, "Playtest note", target.ProcessName, outcome == PlaytestNotes.Outcome.Saved ? "saved" : "sent", ms, null, _settings.HistoryLimit);
            Log.Info($"playtest: {shots.Count} images, {outcome}");
            PlaytestNoteSent?.Invoke(outcome);
            string message;
            switch (outcome)
            {
                case PlaytestNotes.Outcome.SentToSummer:
                    message = "Playtest note is in your Summer chat";
                    break;
                case PlaytestNotes.Outcome.AddedToBoard:
                    message = "Playtest note added to the board";
                    break;
                default:
                    message = _playtest.LastReason != null
                        ? "Playtest note kept on this computer. " + _playtest.LastReason
                        : "Playtest note saved. Open Summer to post it.";
                    break;
            }
            _pill.ShowMessage(message, null, null, TimeSpan.FromSeconds(outcome == PlaytestNotes.Outcome.Saved ? 5 : 2));
            return;
        }

        if (mode == Mode.Ask)
        {
            // When a sink is set and accepts the text, that ends the ask; pending captures are
            // left in place for the next FinishAsync to replace.
            if (AskSink?.Invoke(text) ?? false)
            {
                _pill.ShowMessage("That would go to Summer", null, null, TimeSpan.FromSeconds(1.5));
                return;
            }
        }

        if (mode == Mode.Ask)
        {
            List<byte[]> images = _pendingCaptures.Select(c => c.Png).ToList();
            _pendingCaptures = new List<ScreenCapture>();
            // Ask text with screenshots goes out as a playtest note when the board side of the
            // bridge is connected and the engine side is not; otherwise it goes through the ask
            // channel with the images.
            if (images.Count > 0 && _bridge != null && !_bridge.EngineConnected && _bridge.BoardConnected)
            {
                JsonObject note = PlaytestNotes.Build(text, AppNames.Friendly(target.ProcessName), images, DateTimeOffset.UtcNow);
                PlaytestNotes.Outcome outcome = await _playtest.DeliverAsync(note);
                _history.Add(HistoryKind.Surface, text, "Playtest note", target.ProcessName, outcome == PlaytestNotes.Outcome.Saved ? "saved" : "sent", ms, null, _settings.HistoryLimit);
                PlaytestNoteSent?.Invoke(outcome);
                _pill.ShowMessage(outcome == PlaytestNotes.Outcome.AddedToBoard
                    ? "Playtest note added to the board"
                    : ("Playtest note kept on this computer. " + _playtest.LastReason).Trim(), null, null, TimeSpan.FromSeconds(3));
                return;
            }
            _history.Add(HistoryKind.Surface, text, "Summer chat", target.ProcessName, "sent", ms, null, _settings.HistoryLimit);
            await _ask.SendAsync(text, images);
            return;
        }

        List<ScreenCapture> captures = _pendingCaptures;
        _pendingCaptures = new List<ScreenCapture>();
        // Dictation with screen marks is pasted as mixed text and images instead of plain text.
        if (captures.Count > 0)
        {
            await DeliverVisualAsync(text, captures, recording, target, ct);
            return;
        }

        // The history entry is written as pending before pasting and then gets the outcome name in
        // lowercase, such as "pasted" or "copied".
        long id = _history.Add(HistoryKind.Dictation, text, null, target.ProcessName, "pending", ms, null, _settings.HistoryLimit);
        PasteOutcome pasted = await Paster.PasteAsync(AddSpacing(text), target);
        _history.SetOutcome(id, pasted.ToString().ToLowerInvariant());
        Log.Info($"dictation: {text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length} words, {ms} ms, into {target.ProcessName}: {pasted}");
        switch (pasted)
        {
            case PasteOutcome.Pasted:
                _pill.ShowPasted();
                DictationCompleted?.Invoke(text, ms);
                break;
            case PasteOutcome.Copied:
                // A null elevation result counts as elevated, so that message is shown when
                // elevation is unknown too.
                _pill.ShowMessage(Win32.IsProcessElevated(target.ProcessId) != false
                    ? "That app runs as administrator. Copied, press Ctrl+V."
                    : "Copied. Press Ctrl+V to paste.", null, null, TimeSpan.FromSeconds(5));
                break;
            case PasteOutcome.NotPasted:
                OfferCopy(AddSpacing(text));
                break;
            default:
                _pill.ShowMessage("Couldn't paste. It's in History.", "History", () => HistoryRequested?.Invoke(), null);
                break;
        }
    }

    /// <summary>
    /// Splits the transcript at the moments screenshots were taken and pastes text and images in
    /// turn. Word times are estimated across the recording's duration, and each capture offset cuts
    /// the text into a segment (with 0.7 passed as given). PNGs are saved to disk so the plain-text
    /// fallback can name them, as in "[Image 1: path]". When fewer paths come back than captures,
    /// the remaining images appear as "[Image 2]" and so on. Pasting stops once the delivery is
    /// cancelled.
    /// </summary>
    private async Task DeliverVisualAsync(string text, List<ScreenCapture> captures, Recording recording, PasteTarget target, CancellationToken ct)
    {
        List<TimedWord> words = VisualDictation.EstimatedWords(text, recording.Duration.TotalSeconds);
        List<string> segments = VisualDictation.SegmentTexts(text, words, captures.Select(c => c.Offset).ToList(), 0.7);
        List<VisualDictation.Part> parts = VisualDictation.Parts(segments, captures.Count);
        List<byte[]> images = captures.Select(c => c.Png).ToList();
        List<string> paths = VisualDictation.SaveCaptures(images, DateTimeOffset.Now);
        string plain = VisualDictation.PlainText(parts, i => i < paths.Count ? $"[Image {i + 1}: {paths[i]}]" : $"[Image {i + 1}]");
        int ms = (int)recording.Duration.TotalMilliseconds;
        long id = _history.Add(HistoryKind.Dictation, plain, null, target.ProcessName, "pending", ms, null, _settings.HistoryLimit);
        PasteOutcome pasted = await Paster.PasteVisualAsync(parts, images, paths, plain, target, () => !ct.IsCancellationRequested);
        _history.SetOutcome(id, pasted.ToString().ToLowerInvariant());
        Log.Info($"dictation: {captures.Count} screen marks, {parts.Count} parts, into {target.ProcessName}: {pasted}");
        ScreenMarksUsed?.Invoke(captures.Count);
        switch (pasted)
        {
            case PasteOutcome.Pasted:
                _pill.ShowPasted();
                break;
            case PasteOutcome.Copied:
                _pill.ShowMessage("Copied with the screenshot paths. Press Ctrl+V to paste.", null, null, TimeSpan.FromSeconds(5));
                break;
            default:
                _pill.ShowMessage("Couldn't paste all of it. It's in History.", "History", () => HistoryRequested?.Invoke(), null);
                break;
        }
    }

    /// <summary>
    /// Holds text for an 8-second copy-or-keep choice and arms the hook for it. When it expires,
    /// the timer disarms the choice only if that same text is still pending, so it leaves a newer
    /// offer alone.
    /// </summary>
    private void OfferCopy(string text)
    {
        _choiceText = text;
        _hook.Configure(m => m.ChoiceArmed = true);
        _pill.ShowMessage("Couldn't paste. Enter copies · Esc keeps your clipboard", "Copy", () =>
        {
            _hook.Configure(m => m.ChoiceArmed = false);
            OnCommand(TalkCommand.ChoiceCopy);
        }, TimeSpan.FromSeconds(8));

        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (_choiceText != text)
            {
                return;
            }
            _choiceText = null;
            _hook.Configure(m => m.ChoiceArmed = false);
        };
        timer.Start();
    }

    /// <summary>
    /// Adds a trailing space after ending punctuation, so the next dictation does not run into it:
    /// "Done." becomes "Done. ", while "Done" and "" are returned unchanged.
    /// </summary>
    internal static string AddSpacing(string text)
    {
        if (text.Length <= 0 || !".!?:;".Contains(text[text.Length - 1]))
        {
            return text;
        }
        return text + " ";
    }

    /// <summary>
    /// Replays the last failed recording into the same target window. A new capture id is used
    /// because the failed one was already cancelled on the bridge.
    /// </summary>
    public async Task RetryAsync()
    {
        if (_lastFailed is not { } failed)
        {
            return;
        }
        await DeliverAsync(failed.Recording, failed.Target, failed.Surface, "c_" + Guid.NewGuid().ToString("N").Substring(0, 12), failed.Mode);
    }

    /// <summary>
    /// Picks a follow-up button by error kind: sign in, add credits, or retry for offline, busy and
    /// server errors. Other kinds show only the message.
    /// </summary>
    private void ShowApiError(SummerApiException ex)
    {
        switch (ex.Kind)
        {
            case SummerApiError.SignedOut:
                _pill.ShowMessage(ex.Message, "Sign in", () => SignInRequested?.Invoke(), TimeSpan.FromSeconds(8));
                return;
            case SummerApiError.OutOfCredits:
                _pill.ShowMessage(ex.Message, "Add credits", () => SummerAccount.OpenBrowser(_api.CreditsUrl), TimeSpan.FromSeconds(8));
                return;
            case SummerApiError.Offline:
            case SummerApiError.Busy:
            case SummerApiError.Server:
                _pill.ShowMessage(ex.Message, "Retry", () => RetryAsync(), TimeSpan.FromSeconds(10));
                return;
            default:
                _pill.ShowMessage(ex.Message, null, null, null);
                return;
        }
    }

    /// <summary>
    /// Returns the bridge's focused surface only while a matching process is in front: the app
    /// itself when TreatOwnWindowsAsSummer is set, processes with the listed name prefixes, or a
    /// fixed list of browser process names. Otherwise it returns null and speech is pasted as
    /// usual.
    /// </summary>
    private SurfaceInfo SurfaceInFront()
    {
        SurfaceInfo surface = _bridge?.FocusedSurface;
        if (surface == null)
        {
            return null;
        }
        string process = PasteTarget.Capture().ProcessName;
        bool summerWindow = (process.Equals("LorraVia", StringComparison.OrdinalIgnoreCase)
                ? TreatOwnWindowsAsSummer
                : process.StartsWith("Summer", StringComparison.OrdinalIgnoreCase))
            || process.StartsWith("godot", StringComparison.OrdinalIgnoreCase);
        if (!summerWindow)
        {
            summerWindow = process switch
            {
                "chrome" or "msedge" or "firefox" or "vivaldi" or "brave" or "opera" or "arc" or "msedgewebview2" => true,
                _ => false,
            };
        }
        return summerWindow ? surface : null;
    }

    /// <summary>
    /// Pastes the newest dictation from history into the window in front. A paste that falls back
    /// to the clipboard shows a hint, and a failed paste opens the copy-or-keep choice.
    /// </summary>
    public async Task PasteLastAsync()
    {
        HistoryEntry last = _history.Latest(HistoryKind.Dictation);
        if (last == null)
        {
            _pill.ShowMessage("Nothing to paste yet.", null, null, null);
            return;
        }
        PasteTarget target = PasteTarget.Capture();
        PasteOutcome pasted = await Paster.PasteAsync(last.Text, target);
        if (pasted == PasteOutcome.Copied)
        {
            _pill.ShowMessage("Copied. Press Ctrl+V to paste.", null, null, null);
        }
        else if (pasted == PasteOutcome.NotPasted)
        {
            OfferCopy(last.Text);
        }
    }

    /// <summary>
    /// Opens the command bar for the current window, or brings back the one already open. The
    /// target, selection and surface are read before the bar appears and takes focus.
    /// </summary>
    private async Task OpenActionsAsync()
    {
        if (_commandBar != null)
        {
            _commandBar.Activate();
            return;
        }
        if (!_account.IsSignedIn)
        {
            _pill.ShowMessage("Sign in to Summer to use actions.", "Sign in", () => SignInRequested?.Invoke(), null);
            return;
        }

        PasteTarget target = PasteTarget.Capture();
        SurfaceInfo surface = SurfaceInFront();
        string selection = await SelectionReader.ReadAsync(target);
        var context = new ActionContext(target, selection, surface);
        var runner = new ActionRunner(_settings, _api, _bridge, message => _pill.ShowMessage(message, null, null, TimeSpan.FromSeconds(1.5)), _ask);
        runner.Ran += kind => ActionRun?.Invoke(kind);
        runner.SignedIn = () => _account.IsSignedIn;
        runner.RequestSignIn = () => SignInRequested?.Invoke();
        runner.OpenLorraVia = () => HistoryRequested?.Invoke();
        runner.PasteLast = PasteLastAsync;
        // The hint is the talk shortcut's key labels joined by " + " with V added; keys labelled A
        // and B give "A + B + V".
        runner.PasteLastKeys = string.Join(" + ", _hook.Machine.TalkShortcut.Keys.Select(key => SettingsWindow.KeyLabel(key))) + " + V";
        ActionsOpened?.Invoke();
        _hook.Configure(m => m.Enabled = true);

        // The first callback pastes a result: short delays around bringing the target window
        // forward give focus time to move back from the bar before keys are sent. The second
        // callback copies the text instead, without pasting it.
        _commandBar = new CommandBar(context, runner, async text =>
        {
            await Task.Delay(60);
            ForceForeground(target.Window);
            await Task.Delay(120);
            long id = _history.Add(HistoryKind.Action, text, "Command bar", target.ProcessName, "pending", 0, null, _settings.HistoryLimit);
            PasteOutcome pasted = await Paster.PasteAsync(text, target);
            _history.SetOutcome(id, pasted.ToString().ToLowerInvariant());
            if (pasted == PasteOutcome.Copied)
            {
                _pill.ShowMessage("Copied. Press Ctrl+V to paste.", null, null, null);
            }
            else if (pasted == PasteOutcome.NotPasted)
            {
                OfferCopy(text);
            }
        }, async text =>
        {
            _history.Add(HistoryKind.Action, text, "Command bar", target.ProcessName, "copied", 0, null, _settings.HistoryLimit);
            await Paster.CopyAsync(text);
            ForceForeground(target.Window);
            _pill.ShowMessage("Copied.", null, null, TimeSpan.FromSeconds(1.2));
        }, false);
        // Clearing the field on close lets the next open build a new bar.
        _commandBar.Closed += (_, _) => _commandBar = null;
        _commandBar.Show();
    }

    /// <summary>
    /// A zero handle means no window was captured; a failure to bring the window forward is only
    /// logged.
    /// </summary>
    private static void ForceForeground(nint hwnd)
    {
        if (hwnd == IntPtr.Zero)
        {
            return;
        }
        if (!Foreground.Bring(hwnd))
        {
            Log.Info("Could not bring the target window back to the front");
        }
    }

    /// <summary>
    /// Stops the limit timer and releases the recorder.
    /// </summary>
    public void Dispose()
    {
        _limitTimer.Stop();
        _recorder.Dispose();
    }

    /// <summary>
    /// State of one recording. The surface is fixed at start, while hands-free and the mode can
    /// change during the session through EnterHandsFree, OnCommand and StartPlaytest.
    /// </summary>
    private sealed class Session
    {
        public required string Id { get; init; }

        public SurfaceInfo Surface { get; init; }

        public bool HandsFree { get; set; }

        public Mode Mode { get; set; }
    }

    /// <summary>
    /// How finished speech is used: Dictate pastes, Smart polishes then pastes, Ask sends to the
    /// ask channel, Playtest builds a note with a screenshot.
    /// </summary>
    public enum Mode
    {
        Dictate = 0,
        Smart = 1,
        Ask = 2,
        Playtest = 3,
    }
}
