/*
 * Walks the app through its windows twice, once per colour scheme, and saves each to a PNG. Before
 * each capture it forces app state (theme, sign-in phase, status issues, microphone switches,
 * setup flags) to fixed values, then resets that state so the next group starts from defaults.
 * RunAsync owns the sequence. Its local functions ScreenSetup, ScreenPill and ShotPath share the
 * current pass's windows, folder and mode. Render shows each window off-screen and draws it at
 * double resolution into the file. A text file of sampled pill widths is also written for each
 * mode.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Panel = System.Windows.Controls.Panel;
using Size = System.Windows.Size;
using LorraVia.Actions;
using LorraVia.Bridge;
using LorraVia.Output;
using LorraVia.Platform;
using LorraVia.Summer;
using LorraVia.UI;

namespace LorraVia;

/// <summary>
/// Renders every window the app can show, in both colour schemes, to PNG files.
/// </summary>
public static class Screenshots
{
    /// <summary>
    /// Builds and shows WPF windows, so it must be called on the UI thread; its awaits resume there
    /// through the captured context. Files already in the folder with the same names are
    /// overwritten.
    /// </summary>
    public static async Task RunAsync(AppServices app, string folder)
    {
        // Does nothing if the folder already exists.
        Directory.CreateDirectory(folder);
        // Light pass first, then dark. Every output name ends in "-light" or "-dark", so the
        // second pass never overwrites the first.
        foreach (var dark in new[] { false, true })
        {
            // Forced before any window of this pass is built, so each window below is created
            // under the chosen scheme.
            app.Theme.ForceForScreenshots(dark);
            var mode = dark ? "dark" : "light";

            // ----- First run, in the order a new user reads it ---------------
            var setup = new SetupWindow(app, SetupWindow.Screen.SignIn)
            {
                Frozen = true,
                ForceSignedIn = false,
                ForceNoMicrophone = false,
            };
            // The setup window is not shown yet on this first call, so ScreenSetup shows it with
            // an initial render and then renders again to the same path after arriving at the
            // screen.
            await ScreenSetup("01-setup-sign-in", SetupWindow.Screen.SignIn, signedIn: false);
            await ScreenSetup("01b-setup-signing-in", SetupWindow.Screen.SignIn, signedIn: false,
                phase: AppServices.SignInPhase.Waiting, message: "Finish in your browser");
            await ScreenSetup("01c-setup-sign-in-did-not-finish", SetupWindow.Screen.SignIn, signedIn: false,
                phase: AppServices.SignInPhase.Failed,
                message: "Sign-in did not finish in the browser. Try again.");
            await ScreenSetup("01d-setup-no-connection", SetupWindow.Screen.SignIn, signedIn: false,
                phase: AppServices.SignInPhase.Failed,
                message: "Could not reach Summer. Check your connection and try again.");
            await ScreenSetup("01e-setup-microphone-off", SetupWindow.Screen.Microphone,
                off: new[] { MicrophoneAccess.Switch.DesktopApps });
            await ScreenSetup("01f-setup-no-microphone", SetupWindow.Screen.Microphone,
                noMic: true);
            await ScreenSetup("01fa-setup-circle", SetupWindow.Screen.Circle);
            await ScreenSetup("01g-setup-start-with-windows", SetupWindow.Screen.StartWithWindows);
            await ScreenSetup("01h-setup-learn-hold", SetupWindow.Screen.LearnHold);
            await ScreenSetup("01i-setup-learn-actions", SetupWindow.Screen.LearnActions);
            await ScreenSetup("01j-setup-learn-ask", SetupWindow.Screen.LearnAsk);
            await ScreenSetup("01k-setup-personalize", SetupWindow.Screen.Personalize);
            // Clears forced microphone and sign-in state so the guide and settings shots start
            // from defaults.
            setup.Close();
            MicrophoneAccess.ForcedOff = null;
            app.ForceSignInForScreenshots(AppServices.SignInPhase.Idle);

            // ----- The microphone guide --------------------------------------
            MicrophoneAccess.ForcedOff = new[] { MicrophoneAccess.Switch.Apps, MicrophoneAccess.Switch.DesktopApps };
            // Shown while both switches are forced off, then switched to its done state for the
            // second shot.
            var guide = MicrophoneGuide.Show();
            await Render(guide, ShotPath("18-microphone-guide"));
            guide.ShowDone();
            await Render(guide, ShotPath("19-microphone-guide-done"));
            guide.Close();
            MicrophoneAccess.ForcedOff = null;

            // ----- Settings window, every state the status line can be in ----
            var main = new SettingsWindow(app);
            // Each entry pairs a file name with the issues to force; the empty array gives the
            // ready state with no issue.
            foreach (var (name, issues) in new (string Name, VoiceIssue[] Issues)[]
            {
                ("02-dictate-ready", Array.Empty<VoiceIssue>()),
                ("03-dictate-signed-out", new[] { VoiceIssue.SignedOut }),
                ("04-dictate-microphone-blocked", new[] { VoiceIssue.MicrophoneBlocked }),
                ("05-dictate-no-microphone", new[] { VoiceIssue.NoMicrophone }),
                ("06-dictate-offline", new[] { VoiceIssue.Offline }),
                ("07-dictate-out-of-credits", new[] { VoiceIssue.OutOfCredits }),
                ("08-dictate-key-conflict", new[] { VoiceIssue.KeyConflict }),
                ("09-dictate-paused", new[] { VoiceIssue.Paused }),
            })
            {
                app.Status.ForceForScreenshots(issues);
                await Render(main, ShotPath(name));
            }
            // Called with no issues so the forced status from the last entry does not leak into
            // the page shots below.
            app.Status.ForceForScreenshots();

            main.ShowPage("actions");
            await Render(main, ShotPath("10-actions"));

            main.ShowPage("settings");
            await Render(main, ShotPath("11-settings"));

            // The key being listened for: nothing pressed yet, then a held
            // combination.
            main.ShowRecordingForScreenshot();
            // No keys gives the listening-but-empty state; the second call shows Ctrl and Shift as
            // if held.
            await Render(main, ShotPath("12-settings-change-key"));
            main.ShowRecordingForScreenshot(new[] { "Ctrl", "Shift" });
            await Render(main, ShotPath("13-settings-change-key-pressing"));
            main.ShowPage("about");
            await Render(main, ShotPath("14-privacy"));

            // Microphone off for the app. Scrolled to the permissions section
            // so the warning and the button that fixes it are on screen.
            MicrophoneAccess.ForcedOff = new[] { MicrophoneAccess.Switch.DesktopApps };
            // The status and the forced microphone switch are set together so the status line and
            // the permissions warning agree.
            app.Status.ForceForScreenshots(VoiceIssue.MicrophoneBlocked);
            main.ShowPage("settings");
            // Gives the newly shown page time to lay out before it is scrolled; otherwise the
            // permissions section may not yet have a position.
            await Task.Delay(100);
            main.ScrollToPermissionsForScreenshot();
            await Render(main, ShotPath("11b-settings-microphone-off"));

            // Page, forced switches and status are reset before closing, so the window's last
            // state matches the defaults.
            main.ShowPage("home");
            MicrophoneAccess.ForcedOff = null;
            app.Status.ForceForScreenshots();
            main.Close();

            // ----- The tray icon and its menu --------------------------------
            using (var tray = new Tray())
            {
                foreach (var (name, issues) in new (string Name, VoiceIssue[] Issues)[]
                {
                    ("35-tray-ready", Array.Empty<VoiceIssue>()),
                    ("36-tray-signed-out", new[] { VoiceIssue.SignedOut }),
                    ("37-tray-microphone-off", new[] { VoiceIssue.MicrophoneBlocked }),
                })
                {
                    // The tray is fed the same status text, next step and key hint the real app
                    // would use for each forced issue.
                    app.Status.ForceForScreenshots(issues);
                    tray.SetStatusLine(app.Status.Message);
                    // A next-step action exists only when there is a top issue; its callback is
                    // empty because the menu is never clicked.
                    tray.SetNextStep(app.Status.Top is { } top ? app.Status.TrayAction(top) : null, () => { });
                    // Idle when nothing is wrong, Off for any issue.
                    tray.SetState(issues.Length == 0 ? Tray.State.Idle : Tray.State.Off, "");
                    tray.SetTalkKeyHint(app.Status.KeyText);
                    // The menu is a window like the others, so it is rendered and closed each
                    // time; the tray itself is disposed by the using block.
                    var menu = tray.BuildMenuForScreenshot();
                    await Render(menu, ShotPath(name));
                    menu.Close();
                }
                app.Status.ForceForScreenshots();
            }

            // ----- The command bar -------------------------------------------
            var target = new PasteTarget(IntPtr.Zero, 0, "WINWORD", "", "Document1 - Word");
            // Built with null arguments and no-op callbacks because the bar is only drawn, never
            // run. PasteLastKeys is only the text shown to the user.
            var runner = new ActionRunner(app.Settings, app.Api, null, _ => { }, new AskSummer(null, app.Account, _ => { }))
            {
                PasteLastKeys = "Win + Alt + V",
            };
            // The sample text contains spelling and grammar mistakes so the result shot can show
            // them corrected.
            var bar = new CommandBar(new ActionContext(target, "Their going to the park tomorow, weather permitting."),
                runner, _ => Task.CompletedTask, _ => Task.CompletedTask, forScreenshot: true);
            await Render(bar, ShotPath("15-actions-bar"));
            // Puts the corrected sentence in the bar without running the action.
            bar.ShowResultForScreenshot("Fix spelling and grammar", "They're going to the park tomorrow, weather permitting.");
            await Render(bar, ShotPath("16-actions-bar-result"));
            bar.Close();

            // The same bar while signed out.
            var outRunner = new ActionRunner(app.Settings, app.Api, null, _ => { }, new AskSummer(null, app.Account, _ => { }))
            { SignedIn = () => false,
                PasteLastKeys = "Win + Alt + V" };
            // Same context as the first bar; only the runner's SignedIn answer differs.
            var outBar = new CommandBar(new ActionContext(target, "Their going to the park tomorow, weather permitting."),
                outRunner, _ => Task.CompletedTask, _ => Task.CompletedTask, forScreenshot: true);
            await Render(outBar, ShotPath("15b-actions-bar-signed-out"));
            outBar.Close();

            // The chooser: no selected text, so the bar shows its choices.
            var chooser = new CommandBar(new ActionContext(target, null), runner,
                _ => Task.CompletedTask, _ => Task.CompletedTask, forScreenshot: true);
            // With no selected text the context has nothing to act on, so the choices come from
            // ItemsFor with choosingBoard set.
            chooser.ShowChoicesForScreenshot(runner.ItemsFor(new ActionContext(target, null), choosingBoard: true));
            await Render(chooser, ShotPath("15c-actions-bar-open-board"));
            chooser.Close();

            // A browser with nothing selected.
            var ask = new ActionContext(target with { ProcessName = "chrome" }, null);
            // The context is the same target with only the process name changed by a record copy,
            // and it has no selected text.
            var empty = new CommandBar(ask, runner, _ => Task.CompletedTask, _ => Task.CompletedTask, forScreenshot: true);
            await Render(empty, ShotPath("17-actions-bar-no-selection"));
            empty.Close();

            // ----- The recording pill ----------------------------------------
            var pill = new PillWindow { Offscreen = true, Left = -30000, Top = -30000 };
            // A level above zero is pushed to the pill's meter and given time to draw before
            // capture.
            await ScreenPill("20-pill-listening", () => pill.ShowListening(false), level: 0.6f);
            await ScreenPill("21-pill-hands-free", () => pill.ShowListening(true), level: 0.5f);
            await ScreenPill("22-pill-smart", () => pill.ShowListening(false, "Smart"), level: 0.5f);
            await ScreenPill("23-pill-to-board", () => pill.ShowListening(true, "Board"), level: 0.5f);
            await ScreenPill("24-pill-time-limit", () =>
            {
                pill.ShowListening(false);
                pill.SetCountdown(14);
            }, level: 0.4f);

            // The pill widens for what it is last asked to do. Capture the width
            // each word settles at, then the whole collapse back down, and write
            // the samples next to the pictures.
            pill.ShowListening(false);
            // Forces layout so PillWidth reflects the listening state before it is read.
            pill.UpdateLayout();
            var talking = pill.PillWidth;
            // ShowWorking is passed straight in as the action, so the width read next is the width
            // in the transcribing state.
            await ScreenPill("25-pill-transcribing", pill.ShowWorking);
            var writing = pill.PillWidth;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            pill.ShowPasted();
            var samples = new System.Text.StringBuilder();
            // Samples the width about every 30 ms for 600 ms after ShowPasted. Each line reads
            // "<elapsed> ms: <width>", with the width rounded to a whole number.
            while (clock.ElapsedMilliseconds < 600)
            {
                await Task.Delay(30);
                pill.UpdateLayout();
                samples.Append($"{clock.ElapsedMilliseconds} ms: {pill.PillWidth:0}\n");
            }
            // Nothing new to show; this captures the pasted state after the collapse has been
            // sampled.
            await ScreenPill("26-pill-pasted", () => { });
            // Written as pill-widths-light.txt or pill-widths-dark.txt: the three settled widths,
            // then the collapse samples.
            File.WriteAllText(Path.Combine(folder, "pill-widths-" + mode + ".txt"),
                $"talking {talking}\nwriting {writing}\ndone {pill.PillWidth}\ncollapse:\n{samples}");
            await ScreenPill("27-pill-copied", () => pill.ShowMessage("Copied. Press Ctrl+V to paste."));
            await ScreenPill("28-pill-error", () => pill.ShowMessage(
                "Summer can't be reached. Check your connection.", "Retry", () => { }));

            // One for each way a dictation can fail, so each message is checked
            // against the room it has.
            await ScreenPill("29-pill-out-of-credits", () => pill.ShowMessage(
                "You are out of Summer credits. Your recording is kept.", "Add credits", () => { }));
            await ScreenPill("30-pill-nothing-heard", () => pill.ShowMessage(
                "Didn't catch that. Hold the talk key while you talk."));

            // A microphone that is switched off, and an app that runs as
            // administrator.
            await ScreenPill("32-pill-microphone-off", () => pill.ShowMessage(
                "Microphone is off for LorraVia", "Turn on", () => { }));
            await ScreenPill("33-pill-administrator-window", () => pill.ShowMessage(
                "That app runs as administrator. Copied, press Ctrl+V."));
            await ScreenPill("34-pill-signed-out", () => pill.ShowMessage(
                "Sign in to Summer to dictate", "Sign in", () => { }));

            // Closed only here because ScreenPill keeps the same pill window in use across every
            // shot.
            pill.Close();

            // ----- The tip that points at the tray icon ----------------------
            var tip = new TipWindow(Tips.Text(10, "Ctrl + Win", "Ctrl + Win + Space", "E")) { Offscreen = true };
            // Created off-screen so the render does not depend on where the tray icon is.
            await Render(tip, ShotPath("38-tip"));
            tip.Close();

            // ----- The window that clears the history ------------------------
            var clear = new ConfirmWindow("Clear your history?",
                "Every dictation and action result on this computer is deleted. This cannot be undone.",
                "Clear history", "Cancel");
            // A window not shown before, so Render shows it off-screen first.
            await Render(clear, ShotPath("31-clear-history"));
            clear.Close();

            // Applies every forced value on each call, so no shot inherits the previous shot's
            // sign-in, microphone or sign-in phase. A null off becomes an empty array, meaning no
            // switch is forced off.
            async Task ScreenSetup(string name, SetupWindow.Screen screen, bool signedIn = true,
                MicrophoneAccess.Switch[]? off = null, bool noMic = false,
                AppServices.SignInPhase phase = AppServices.SignInPhase.Idle, string? message = null)
            {
                setup.ForceSignedIn = signedIn;
                setup.ForceNoMicrophone = noMic;
                MicrophoneAccess.ForcedOff = off ?? Array.Empty<MicrophoneAccess.Switch>();
                app.ForceSignInForScreenshots(phase, message);
                // Only the first call in a pass reaches this; the render exists to show the window
                // before Arrive is called.
                if (!setup.IsVisible)
                    await Render(setup, ShotPath(name));
                setup.Arrive(screen);
                // Waits 900 ms so the change to the new screen has settled before the picture is
                // taken.
                await Task.Delay(900);
                await Render(setup, ShotPath(name));
            }

            // For example, "02-dictate-ready" in the dark pass becomes 02-dictate-ready-dark.png
            // in the output folder.
            string ShotPath(string name) => Path.Combine(folder, name + "-" + mode + ".png");

            // Runs the show action first, then pushes a level only if one was given, so message
            // shots keep an empty meter.
            async Task ScreenPill(string name, Action show, float level = 0)
            {
                show();
                if (level > 0)
                {
                    pill.PushLevel(level);
                    await Task.Delay(250);
                }
                await Render(pill, ShotPath(name), keepOpen: true);
            }
        }
    }

    /// <summary>
    /// Renders a window to a PNG at twice its size. A window that is not yet
    /// shown is shown off-screen first; the window is left open.
    /// </summary>
    private static async Task Render(Window window, string path, bool keepOpen = false)
    {
        // Shown without taking focus, at a manual position far off-screen, so capturing does not
        // disturb the desktop.
        if (!window.IsVisible)
        {
            window.ShowActivated = false;
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = -30000;
            window.Top = -30000;
            window.Show();
        }
        // New windows are centred when shown, so put them straight back
        // off-screen.
        window.Left = -30000;
        window.Top = -30000;
        // Waits 250 ms so rendering and layout catch up before the sizes are read.
        await Task.Delay(250);
        window.UpdateLayout();

        // Throws if the window's content is not a FrameworkElement.
        var content = (FrameworkElement)window.Content;
        // The content's margins are added to its size. For example, content 300 wide with margins
        // of 10 each side gives 320, and the bitmap is 640 pixels wide.
        var width = content.ActualWidth + content.Margin.Left + content.Margin.Right;
        var height = content.ActualHeight + content.Margin.Top + content.Margin.Bottom;
        // 192 dpi is twice WPF's 96, so each device-independent unit becomes two pixels; Ceiling
        // keeps fractional sizes from being cut off.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(width * 2), (int)Math.Ceiling(height * 2),
            192, 192, PixelFormats.Pbgra32);

        // Some windows are transparent at the root. Where they are, a backdrop
        // in the theme's own shade is laid underneath so the picture does not
        // come out with transparent corners.
        var transparent = window.Background is not SolidColorBrush b || b.Color.A == 0;

        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // The Paper resource being pure white is taken to mean the light scheme. The cast
            // throws if Paper is not a SolidColorBrush.
            var lightBackdrop = ((SolidColorBrush)Application.Current.Resources["Paper"]).Color
                == System.Windows.Media.Colors.White;
            // A transparent window gets a grey backdrop, lighter for the light scheme and darker
            // for the dark one; otherwise the window's own background is used.
            Brush backdrop = transparent
                ? new SolidColorBrush(lightBackdrop
                    ? System.Windows.Media.Color.FromRgb(217, 220, 225)
                    : System.Windows.Media.Color.FromRgb(38, 40, 45))
                : window.Background;
            context.DrawRectangle(backdrop, null, new Rect(0, 0, width, height));

            // The window is drawn from its top-left at its own size, without stretching, over the
            // backdrop; anything outside width by height is cut off.
            context.DrawRectangle(new VisualBrush(window)
            {
                Stretch = Stretch.None,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top,
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, width, height),
            }, null, new Rect(0, 0, width, height));
        }
        // Renders the combined drawing into the double-resolution bitmap.
        bitmap.Render(visual);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create replaces any existing file at the path.
        using (var file = File.Create(path))
            encoder.Save(file);
    }
}
