/*
 * Drives the running app end to end as a user would: it opens a topmost test window, sends the
 * talk key and other keys through SendInput, and checks each outcome by reading the box, the
 * clipboard, the history, UI Automation text, saved files or messages on the bridge socket.
 * RunAsync runs the steps in a fixed order, and some rely on earlier ones: the clipboard check
 * follows the first paste, and the V step pastes the last dictation. Each step goes through the
 * local Step function, which times it, turns exceptions into failures and appends a JSON entry.
 * The report is written in a finally block, and the exit code is 0 only when no step failed.
 */
using System.Diagnostics;
using System.IO;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using Microsoft.Win32;
using LorraVia.Input;
using LorraVia.Native;
using LorraVia.Output;
using LorraVia.Platform;
using LorraVia.UI;

namespace LorraVia;

/// <summary>
/// Exercises the paste path against the real app that runs it: a visible window,
/// the real keys, the real paste, read back through the accessibility tree.
/// Returns 0 when every step passed.
/// </summary>
public static class SelfTest
{
    /// <summary>
    /// Copied to the clipboard before a paste so the later check can tell whether the paste put the
    /// old contents back; the administrator step copies it too, so that only a fresh copy can
    /// contain the expected word.
    /// </summary>
    const string ClipboardSentinel = "lorravia-selftest: the clipboard was here before";
    /// <summary>
    /// The word every read-back looks for: a paste counts as done once the target's text contains
    /// it.
    /// </summary>
    const string Expected = "dragon";

    /// <summary>
    /// Win32 calls used only in this class: the marks step moves the cursor inside a window's
    /// screen rectangle, and CloseWindow posts a close message.
    /// </summary>
    [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd, out Win32.RECT rect);
    [DllImport("user32.dll")] static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr w, IntPtr l);

    /// <summary>
    /// Creates WPF windows and reads TextBox and Clipboard state between awaits, so it needs the
    /// app's STA UI thread. Returns 1 when any step fails or when something outside a step throws.
    /// </summary>
    public static async Task<int> RunAsync(AppServices app, string reportPath)
    {
        // The report starts with the app version and the gateway; steps, any cleared note or
        // error, and the final ok flag are added as the run goes.
        var report = new JsonObject { ["version"] = AppServices.Version, ["gateway"] = app.Account.Gateway.ToString() };
        var steps = new JsonArray();
        report["steps"] = steps;
        var allOk = true;

        // Switched on for the whole run and switched off again in the finally block, so it never
        // outlives the test.
        VoiceController.TreatOwnWindowsAsSummer = true;
        // The box the in-app steps paste into and read back; most steps clear it first so a
        // leftover word cannot count as a new paste.
        var box = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, FontSize = 16, Margin = new Thickness(16) };
        var window = new Window { Title = "LorraVia self-test", Width = 640, Height = 360, WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = box, Topmost = true };
        window.Show();
        // When LORRAVIA_SELFTEST_ONLY is set, Step runs only steps whose names contain it,
        // ignoring case; entries added directly as skipped still appear in the report.
        var only = Environment.GetEnvironmentVariable("LORRAVIA_SELFTEST_ONLY");

        // Everything that can throw runs inside this try, so a failure anywhere still
        // leaves a report with "ok": false instead of a process that just disappears.
        try
        {
            // An elevated window in front would hide the keys from the hook, so every window is
            // minimized first and given 600 ms to settle, and the report notes it.
            if (ForegroundIsElevated())
            {
                report["cleared"] = "an administrator window was in front; the shell minimized the windows";
                ShellMinimizeAll();
                await Task.Delay(600);
            }

            // A known value on the clipboard, for the step that checks the paste put it back.
            await Paster.CopyAsync(ClipboardSentinel);
            await Focus(window, box);

            // Holds the talk key for 700 ms in the test box and waits up to 30 s for the word to
            // appear.
            await Step("hold to talk: the words are pasted", async () =>
            {
                await Hold(700);
                var text = await WaitFor(() => box.Text.Contains(Expected) ? box.Text : null, 30);
                return (ok: text != null, text ?? "nothing was pasted");
            });

            // Gives the paste 800 ms to restore the clipboard, then requires the exact sentinel;
            // an empty or non-text clipboard reads as an empty string.
            await Step("the clipboard is back after the paste", async () =>
            {
                await Task.Delay(800);
                var now = Clipboard.ContainsText() ? Clipboard.GetText() : "";
                return (ok: now == ClipboardSentinel, now == ClipboardSentinel ? "restored" : "clipboard now: " + Trim(now));
            });

            // Talk key down, Space tapped while it is held, talk key up: 1.2 s later, with no key
            // down, the voice must still be listening. A second tap of the talk key finishes, and
            // the pasted text must not begin with a space.
            await Step("talk key + Space: hands-free; talk key again: finish", async () =>
            {
                await Focus(window, box);
                box.Text = "";
                Key(Vk.Oem102, down: true);
                await Task.Delay(80);
                Key(Vk.Space, down: true);
                Key(Vk.Space, down: false);
                await Task.Delay(40);
                Key(Vk.Oem102, down: false);
                await Task.Delay(1200);
                var listening = app.Voice.IsListening;
                Key(Vk.Oem102, down: true);
                await Task.Delay(80);
                Key(Vk.Oem102, down: false);
                var text = await WaitFor(() => box.Text.Contains(Expected) ? box.Text : null, 30);
                var clean = !box.Text.StartsWith(" ");
                return (ok: listening && text != null && clean, $"listening with the keys up: {listening}; pasted: {text != null}; no stray space: {clean}");
            });

            await Step("Esc while holding: nothing is pasted or kept", async () =>
            {
                await Focus(window, box);
                box.Text = "";
                // The newest history id before the step, 0 when history is empty; the same id
                // afterwards means the cancelled dictation was not kept.
                var before = app.History.Recent(1).FirstOrDefault()?.Id ?? 0;
                Key(Vk.Oem102, down: true);
                await Task.Delay(500);
                Key(Vk.Escape, down: true); // Esc while the talk key is still held
                Key(Vk.Escape, down: false);
                await Task.Delay(60);
                Key(Vk.Oem102, down: false);
                // Four seconds leave room for any late paste or history entry before the three
                // checks run.
                await Task.Delay(4000);
                var after = app.History.Recent(1).FirstOrDefault()?.Id ?? 0;
                return (ok: box.Text.Length == 0 && after == before && !app.Voice.IsListening, $"box empty: {box.Text.Length == 0}; history unchanged: {after == before}; stopped listening: {!app.Voice.IsListening}");
            });

            await Step("talk key + E: actions, Fix spelling, Enter replaces", async () =>
            {
                await Focus(window, box);
                // Text with deliberate spelling errors; the step passes once the box no longer
                // contains "sentense" and is not blank.
                const string original = "this sentense have two mistake";
                box.Text = original;
                box.SelectAll(); // Fix spelling needs a selection
                Key(Vk.Oem102, down: true);
                await Task.Delay(60);
                Key(Vk.E, down: true); // E
                Key(Vk.E, down: false);
                await Task.Delay(60);
                Key(Vk.Oem102, down: false);

                // The command bar must open and be the active window within 10 s, or the step
                // fails at once.
                var bar = await WaitFor(() => Application.Current.Windows.OfType<CommandBar>().FirstOrDefault(w => w.IsActive), 10);
                if (bar == null) return (ok: false, "the command bar did not open");
                await Task.Delay(300);
                Key(Vk.Return, down: true); // Enter: first Fix spelling in the list
                Key(Vk.Return, down: false);

                // The result counts only once its text is non-empty and its panel is shown;
                // otherwise the bar's status text goes into the failure detail.
                var result = await WaitFor(() => bar.Result.Text.Length > 0 && bar.ResultPanel.Visibility == Visibility.Visible
                    ? bar.Result.Text : null, 40);
                if (result == null) return (ok: false, "no result: " + bar.Status.Text);
                await Task.Delay(200);

                Key(Vk.Return, down: true); // Enter: replace
                Key(Vk.Return, down: false);
                // Yields the box text only after it has moved away from the original misspelling
                // and is not blank, so both an unchanged box and a wiped box fail.
                var field = await WaitFor(() => box.Text.Contains("sentense") || box.Text.Trim().Length == 0 ? null : box.Text, 15);
                return (ok: field != null, "result: " + Trim(result) + "; box: " + Trim(box.Text));
            });

            // V pastes the last dictation instead of recording, so this step relies on an earlier
            // step having dictated the word.
            await Step("talk key + V: paste the last dictation", async () =>
            {
                await Focus(window, box);
                box.Text = "";
                Key(Vk.Oem102, down: true);
                await Task.Delay(60);
                Key(Vk.V, down: true); // V
                Key(Vk.V, down: false);
                await Task.Delay(60);
                Key(Vk.Oem102, down: false);
                var text = await WaitFor(() => box.Text.Contains(Expected) ? box.Text : null, 10);
                return (ok: text != null, text ?? "nothing pasted");
            });

            await Step("board: the words go to the focused Summer page, not into the app", async () =>
            {
                // Play the board's part over the real socket: announce, take the focus,
                // hold the talk key, read back what comes.
                var page = await BridgeClient.ConnectAsync(app, "https://www.board.example");
                try
                {
                    // The hello must be answered with ready before the page reports a focused
                    // board surface.
                    await page.SendAsync(new JsonObject { ["type"] = "hello", ["client"] = "board", ["version"] = 1, ["origin"] = "https://www.board.example" });
                    if (await page.WaitAsync("ready", 5) == null) return (ok: false, "the page got no ready");
                    await page.SendAsync(new JsonObject { ["type"] = "surface", ["surface"] = "board", ["focused"] = true, ["title"] = "Self-test board" });
                    await Task.Delay(300);

                    await Focus(window, box);
                    box.Text = "";
                    await Hold(700);
                    // With the surface focused, a hold should send capture.start and later
                    // capture.end carrying the words, while the test box stays empty.
                    var start = await page.WaitAsync("capture.start", 5);
                    var end = await page.WaitAsync("capture.end", 30);
                    // Clears the surface focus so the following steps paste into windows again.
                    await page.SendAsync(new JsonObject { ["type"] = "surface", ["surface"] = null, ["focused"] = false });
                    var text = end?["text"]?.GetValue<string>() ?? "";
                    return (ok: start != null && text.Contains(Expected) && box.Text.Length == 0,
                        $"capture.start: {start != null}; capture.end words: {Trim(text)}; pasted into the app: {box.Text.Length > 0}");
                }
                finally { page?.Dispose(); }
            });

            // Kept in its own method because it needs a RichTextBox window and changes a setting
            // that must be restored.
            await Step("screen marks: hold Ctrl and drag, screenshots land between the words", () => ScreenMarksStep(app));

            await Step("hook dropped by Windows: LorraVia notices and puts it back", async () =>
            {
                await Focus(window, box);
                box.Text = "";
                var reinstalled = false;
                // Records only notices with ok true; the handler is removed again after the wait.
                void OnBack(bool ok) { if (ok) { reinstalled = true; } }
                app.Hook.InstalledChanged += OnBack;

                app.Hook.DropForTest();
                await Task.Delay(300);

                var back = false;
                Key(Vk.Oem102, true);
                // Polls every 150 ms, up to 20 times (3 s), for the reinstall notice while the
                // talk key is held.
                for (var i = 0; i < 20 && !back; i++) { await Task.Delay(150); back = reinstalled; }
                Key(Vk.Oem102, false);

                app.Hook.InstalledChanged -= OnBack;
                app.Hook.LogKeyEvents = 12;
                await Task.Delay(300);

                // A full hold after the reinstall shows the restored hook still handles the talk
                // key.
                await Hold(700);
                var text = await WaitFor(() => box.Text.Contains(Expected) ? box.Text : null, 30);
                return (ok: back && text != null, $"put back: {back}; talk key works after: {text != null}");
            });

            await Step("Summer app: status after ready, voice.open opens the keys", async () =>
            {
                // The calls the Summer app makes, over the real bridge socket: announce,
                // read the status, open the settings at the keys.
                var page = await BridgeClient.ConnectAsync(app, null);
                try
                {
                    // The engine client sends the token both in hello and, through ConnectAsync,
                    // as the subprotocol.
                    await page.SendAsync(new JsonObject { ["type"] = "hello", ["client"] = "engine", ["version"] = 1, ["token"] = page.Token });
                    // ready and status are awaited one after the other; WaitAsync puts the other
                    // message back in the queue, so it is not lost when both arrive together.
                    var ready = await page.WaitAsync("ready", 5);
                    var status = await page.WaitAsync("status", 5);
                    if (ready == null || status == null)
                        return (ok: false, $"ready: {ready != null}; status: {status != null}");

                    await page.SendAsync(new JsonObject { ["type"] = "voice.open", ["section"] = "keys" });
                    // voice.open must bring up a visible settings window within 5 s with
                    // NavSettings checked; the window is closed again either way.
                    var settings = await WaitFor(() => Application.Current.Windows.OfType<SettingsWindow>()
                        .FirstOrDefault(w => w.IsVisible), 5);
                    var opened = settings?.NavSettings.IsChecked == true;
                    settings?.Close();
                    return (ok: opened, $"status: {status.ToJsonString()}; settings opened at the keys: {opened}");
                }
                finally { page?.Dispose(); }
            });

            // The remaining steps use other programs, so the test window gives up topmost and is
            // minimized to let them come to the front.
            window.Topmost = false;
            window.WindowState = WindowState.Minimized;
            // A fresh temp folder holds the page, the files the editors open, and the browser and
            // editor profiles.
            var dir = Directory.CreateTempSubdirectory("lorravia-selftest-").FullName;
            var html = Path.Combine(dir, "type-here.html");
            // The page title and the file names all contain "LorraVia self-test", which
            // WaitForWindow matches in window titles; autofocus puts the caret in the text area on
            // load.
            File.WriteAllText(html, "<!doctype html><title>LorraVia self-test</title><textarea autofocus style=\"width:96vw;height:90vh;font:18px sans-serif\"></textarea>");
            var url = new Uri(html).AbsoluteUri;

            // Each browser gets its own profile folder under the temp folder and opens the page in
            // app mode; a browser that is not installed is recorded as a passed skip.
            foreach (var (name, exe) in new[] { ("Chrome", Browser("chrome")), ("Edge", Browser("msedge")) })
            {
                if (exe == null)
                    steps.Add(new JsonObject { ["step"] = "paste into " + name, ["ok"] = true, ["detail"] = "not installed: skipped" });
                else
                    await Step("paste into " + name, () => PasteIntoApp(exe,
                        "--user-data-dir=\"" + Path.Combine(dir, name) + "\" --no-first-run --no-default-browser-check --disable-sync --app=" + url));
            }

            // The console host runs PowerShell with its window title set to the marker text, so
            // WaitForWindow can find it.
            await Step("paste into a PowerShell console", () => PasteIntoApp(Path.Combine(Environment.SystemDirectory, "conhost.exe"),
                "\"" + Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe")
                + "\" -NoProfile -NoExit -Command \"$Host.UI.RawUI.WindowTitle='LorraVia self-test'\""));

            // A running Notepad is left untouched, and the step is recorded as passed.
            if (Process.GetProcessesByName("Notepad").Length != 0)
                steps.Add(new JsonObject { ["step"] = "paste into Notepad", ["ok"] = true,
                    ["detail"] = "Notepad is already open: skipped, so your tabs are left alone" });
            else
                await Step("paste into Notepad", () => PasteIntoNotepad(dir));

            // Null when no editor passes the checks in CodeEditor; the step is then a passed skip.
            var code = CodeEditor();
            if (code == null)
                steps.Add(new JsonObject { ["step"] = "paste into VS Code", ["ok"] = true,
                    ["detail"] = "neither VS Code nor Cursor is installed: skipped" });
            else
                await Step("paste into " + code.Value.Name, () => PasteIntoCodeEditor(code.Value.Path, dir));

            await Step("administrator window: the talk key is read without the hook, the words are copied", () => AdminWindow(app));

            // Gets the test window so the microphone step can restore and focus it.
            await Step("microphone switch off: the key says so; back on: the card notices by itself", () => MicrophoneSwitch(app, window));

            // Runs against the user's own running client only when the variable is exactly "1".
            if (Environment.GetEnvironmentVariable("LORRAVIA_SELFTEST_DISCORD") == "1")
                await Step("paste into Discord (Quick Switcher, nothing sent)", () => PasteIntoDiscord());
            else
                steps.Add(new JsonObject { ["step"] = "paste into Discord", ["ok"] = true,
                    ["detail"] = "skipped: set LORRAVIA_SELFTEST_DISCORD=1 to use your running Discord" });

            // Best-effort cleanup; a delete that throws, for example because a file is still open,
            // is ignored.
            try { Directory.Delete(dir, true); } catch { }
        }
        catch (Exception ex)
        {
            // Reached only by errors outside a step, since Step catches its own; the full
            // exception text goes into the report.
            allOk = false;
            report["error"] = ex.ToString();
        }
        finally
        {
            VoiceController.TreatOwnWindowsAsSummer = false;
            report["ok"] = allOk;
            // Written here so a report exists even after an error; the window closes only once it
            // is saved.
            File.WriteAllText(reportPath, report.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            window.Close();
        }

        return allOk ? 0 : 1;

        // A local function, so it can update allOk and steps directly. An exception in a step
        // becomes a failed result with the exception type and message, so one bad step does not
        // stop the rest.
        async Task Step(string name, Func<Task<(bool ok, string detail)>> run)
        {
            // Filtered-out steps leave no entry and do not change allOk.
            if (only != null && !name.Contains(only, StringComparison.OrdinalIgnoreCase)) return;
            Log.Info("self-test: " + name);
            var clock = Stopwatch.StartNew();
            (bool ok, string detail) result;
            try { result = await run(); }
            catch (Exception ex) { result = (false, ex.GetType().Name + ": " + ex.Message); }
            // With &= one failed step keeps allOk false for the rest of the run.
            allOk &= result.ok;
            // ms is the wall time of the step, its waits included.
            steps.Add(new JsonObject { ["step"] = name, ["ok"] = result.ok, ["ms"] = clock.ElapsedMilliseconds, ["detail"] = result.detail });
        }
    }

    /// <summary>
    /// Starts a program, finds its window by the marker title, dictates into it and polls UI
    /// Automation for the word; used for the browsers and the console.
    /// </summary>
    static async Task<(bool ok, string detail)> PasteIntoApp(string exe, string args)
    {
        // Started through the shell; Process.Start can then return null, which counts as a
        // failure.
        using var process = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true });
        if (process == null) return (false, "did not start");
        try
        {
            // The window may belong to another process than the one started, since WaitForWindow
            // matches any process by title.
            var hwnd = await WaitForWindow(process, 20);
            if (hwnd == IntPtr.Zero) return (false, "no window appeared");
            await Task.Delay(2500); // first paint + script/profile load
            // Up to 20 tries, 100 ms apart, to bring the window to the front; the step goes on
            // even if it never gets there.
            for (var i = 0; i < 20 && Win32.GetForegroundWindow() != hwnd; i++) { Foreground.Bring(hwnd); await Task.Delay(100); }
            await Task.Delay(400);

            await Hold(700); // the real shortcut: push-to-talk in the real window

            string? text = null;
            // Polls every 500 ms for up to 60 reads, about 30 s, reading on a pool thread so the
            // UI thread keeps running while UI Automation waits on the other program.
            for (var i = 0; i < 60 && !(text?.Contains(Expected) ?? false); i++) { await Task.Delay(500); text = await Task.Run(() => ReadText(hwnd)); }
            var pasted = text?.Contains(Expected) ?? false;
            return (pasted, pasted ? "pasted and read back" : "read back: " + Trim(text ?? "(nothing)"));
        }
        finally
        {
            // Kills the started process and its children; errors such as an already exited process
            // are ignored.
            try { process.Kill(entireProcessTree: true); } catch { }
        }
    }

    /// <summary>
    /// Pastes into Notepad and reads the words back through UI Automation, or from
    /// the file once Notepad has saved it.
    /// </summary>
    static async Task<(bool ok, string detail)> PasteIntoNotepad(string dir)
    {
        // Created empty so the file exists when Notepad opens it and the window title carries the
        // marker text.
        var file = Path.Combine(dir, "LorraVia self-test.txt");
        File.WriteAllText(file, "");
        using var started = Process.Start(new ProcessStartInfo("notepad.exe", "\"" + file + "\"") { UseShellExecute = true });
        // Found by title; cleanup closes this window rather than killing a process.
        var hwnd = await WaitForWindow(20);
        if (hwnd == IntPtr.Zero) return (false, "no window appeared");

        try
        {
            await BringAndWait(hwnd, 1500);
            // Hold the talk key only once the text area has the focus.
            if (await WaitFor(() => TextAreaHasFocus(hwnd) ? "yes" : null, 15) == null)
                return (false, "Notepad's text area never took focus");
            await Hold(700);
            string? text = null;
            var saved = "";
            // Up to 40 rounds of 750 ms, about 30 s, ending early once either UI Automation or the
            // saved file shows the word.
            for (var i = 0; i < 40 && !(text?.Contains(Expected) ?? false) && !saved.Contains(Expected); i++)
            {
                await Task.Delay(750);
                text = await Task.Run(() => ReadText(hwnd));
                // Every fourth round (i = 3, 7, 11, …) saves with Ctrl+S and reads the file, a
                // second way to see the word when UI Automation cannot.
                if (i % 4 == 3)
                {
                    Foreground.Bring(hwnd);
                    Chord(Vk.LControl, Vk.S); // Ctrl+S, so the file can be read as well
                    await Task.Delay(300);
                    // A failed read, for instance while Notepad is writing, is ignored and tried
                    // again four rounds later.
                    try { saved = File.ReadAllText(file); } catch { }
                }
            }
            var ok = (text?.Contains(Expected) ?? false) || saved.Contains(Expected);
            return (ok, ok ? "pasted and read back" : "read back: " + Trim(text ?? "(nothing)") + "; file: " + Trim(saved));
        }
        finally
        {
            // Saves before Ctrl+W and WM_CLOSE, so there are no unsaved changes when the window
            // closes.
            Foreground.Bring(hwnd);
            await Task.Delay(200);
            Chord(Vk.LControl, Vk.S); // Ctrl+S
            await Task.Delay(600);
            Chord(Vk.LControl, Vk.W); // Ctrl+W
            await Task.Delay(600);
            CloseWindow(hwnd);
        }
    }

    /// <summary>
    /// An editor built on VS Code: the one named by LORRAVIA_SELFTEST_CODE, then
    /// VS Code per user or per machine, then Cursor.
    /// </summary>
    static (string Name, string Path)? CodeEditor()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var machine = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // Candidates are tried in order and the first that passes wins; an unset
        // LORRAVIA_SELFTEST_CODE becomes "" and drops out on the length check. A candidate counts
        // only if its folder, or any folder below it, holds a resources.pak file.
        foreach (var (name, exe) in new[]
        {
            ("VS Code", Environment.GetEnvironmentVariable("LORRAVIA_SELFTEST_CODE") ?? ""),
            ("VS Code", System.IO.Path.Combine(localAppData, "Programs", "Microsoft VS Code", "Code.exe")),
            ("VS Code", System.IO.Path.Combine(machine, "Microsoft VS Code", "Code.exe")),
            ("Cursor (VS Code)", System.IO.Path.Combine(localAppData, "Programs", "cursor", "Cursor.exe")),
        })
            if (exe.Length > 0 && File.Exists(exe) && (File.Exists(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(exe)!, "resources.pak"))
                                                       || Directory.EnumerateFiles(System.IO.Path.GetDirectoryName(exe)!, "resources.pak", SearchOption.AllDirectories).Any()))
                return (name, exe);
        // Null when no candidate passes.
        return null;
    }

    /// <summary>
    /// Opens an empty Markdown file in a separate editor window, dictates into it and checks the
    /// words by saving and reading the file, not through UI Automation.
    /// </summary>
    static async Task<(bool ok, string detail)> PasteIntoCodeEditor(string exe, string dir)
    {
        var file = System.IO.Path.Combine(dir, "LorraVia self-test.md");
        File.WriteAllText(file, "");
        // Its own profile and extension folder, so a running editor and the user's
        // extensions stay out of it.
        var profile = System.IO.Path.Combine(dir, "code-profile");
        // The file path at the end puts the file name, and so the marker text, in the window title
        // that WaitForWindow looks for.
        using var process = Process.Start(new ProcessStartInfo(exe,
            $"--user-data-dir \"{profile}\" --extensions-dir \"{System.IO.Path.Combine(profile, "ext")}\" --new-window --disable-workspace-trust --skip-welcome --skip-release-notes \"{file}\"")
            { UseShellExecute = true });
        if (process == null) return (false, "did not start");

        IntPtr hwnd = IntPtr.Zero;
        try
        {
            // Up to 40 s, longer than the other programs get, for the editor's window with the
            // file.
            hwnd = await WaitForWindow(40);
            if (hwnd == IntPtr.Zero) return (false, "no window with the file appeared");
            // Four seconds to settle, then the window is brought forward before the talk key is
            // held.
            await BringAndWait(hwnd, 4000);
            await Hold(700);

            var text = "";
            // Each of up to 40 rounds waits 750 ms, brings the window forward, saves, and reads
            // the file 250 ms later: about 40 s in all.
            for (var i = 0; i < 40 && !text.Contains(Expected); i++)
            {
                await Task.Delay(750);
                Foreground.Bring(hwnd);
                Chord(Vk.LControl, Vk.S); // Ctrl+S, so the words land on disk
                await Task.Delay(250);
                try { text = File.ReadAllText(file); } catch { }
            }
            var ok = text.Contains(Expected);
            return (ok, ok ? "pasted, saved and read from the file" : "file: " + Trim(text.Length > 0 ? text : "(empty)"));
        }
        finally
        {
            // Kills the process that owns the found window, which can differ from the one started,
            // and then the started process too.
            if (hwnd != IntPtr.Zero)
            {
                Win32.GetWindowThreadProcessId(hwnd, out var pid);
                try { Process.GetProcessById((int)pid).Kill(entireProcessTree: true); } catch { }
            }
            try { process.Kill(entireProcessTree: true); } catch { }
        }
    }

    /// <summary>
    /// Task Manager runs as administrator, so the hook cannot see the keys while it is
    /// in front: the talk key is fed as a polled key and the words must end up on the
    /// clipboard, with the pill saying why.
    /// </summary>
    static async Task<(bool ok, string detail)> AdminWindow(AppServices app)
    {
        // Task Manager is left running; using disposes only the Process object.
        using var taskManager = Process.Start(new ProcessStartInfo("taskmgr.exe") { UseShellExecute = true });
        // Fails early unless the hook reports the administrator window within 15 s.
        var noticed = await WaitFor(() => app.Hook.AdminWindowInFront ? "yes" : null, 15) != null;
        if (!noticed) return (false, "the hook did not notice the administrator window");

        await Paster.CopyAsync(ClipboardSentinel);
        // Feeds the talk key straight into the hook's polled path: down, 700 ms, up.
        app.Hook.FeedPolledKey(Vk.Oem102, true);
        await Task.Delay(700);
        app.Hook.FeedPolledKey(Vk.Oem102, false);
        // Passes once the clipboard holds the word within 30 s; the sentinel copied just before
        // means older contents cannot match.
        var copied = await WaitFor(() => Clipboard.ContainsText() && Clipboard.GetText().Contains(Expected) ? Clipboard.GetText() : null, 30);
        // Waits up to 5 s for the pill to mention administrator, else keeps whatever it shows for
        // the report.
        var message = await WaitFor(() => app.Pill.Message.Text.Contains("administrator") ? app.Pill.Message.Text : null, 5)
                      ?? app.Pill.Message.Text;
        var told = message.Contains("administrator");

        // Finds the test window by title; First throws if it is gone, which Step records as a
        // failure.
        var ours = Application.Current.Windows.OfType<Window>().First(w => w.Title == "LorraVia self-test");
        ours.WindowState = WindowState.Normal;
        Foreground.Bring(new WindowInteropHelper(ours).Handle);
        // With the test window back in front, AdminWindowInFront must clear within 10 s.
        var back = await WaitFor(() => app.Hook.AdminWindowInFront ? null : "yes", 10) != null;

        // Minimizing everything hides Task Manager; the test window is then restored and focused
        // once before it is minimized again for the next steps.
        ShellMinimizeAll();
        await Task.Delay(600);
        ours.WindowState = WindowState.Normal;
        Foreground.Bring(new WindowInteropHelper(ours).Handle);
        await Task.Delay(300);
        ours.WindowState = WindowState.Minimized;
        return (copied != null && told && back,
            $"noticed: {noticed}; copied: {copied != null}; message: \"{message}\"; hook again after: {back}. Task Manager stays open, minimized (a normal app cannot close it)");
    }

    /// <summary>
    /// Turns the Windows microphone switch off for desktop apps, checks what the talk
    /// key and the status say, then turns it back on while the guide card is open and
    /// checks that the card notices and closes by itself.
    /// </summary>
    static async Task<(bool ok, string detail)> MicrophoneSwitch(AppServices app, Window window)
    {
        // Per-user consent key for desktop apps; CreateSubKey opens it, or creates it if missing.
        using var reg = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone\NonPackaged");
        // Null when no value existed; Restore then deletes the value instead of writing one.
        var original = reg.GetValue("Value");
        try
        {
            // Deny turns the switch off, and Refresh makes the status read it now.
            reg.SetValue("Value", "Deny");
            app.Status.Refresh();
            window.WindowState = WindowState.Normal;
            await Focus(window, (TextBox)window.Content);
            // A short 400 ms hold: with the switch off, the key should show the pill message and
            // not start listening.
            await Hold(400);
            var pillLine = await WaitFor(() => app.Pill.Message.Text.Contains("Microphone is off") ? app.Pill.Message.Text : null, 5)
                           ?? app.Pill.Message.Text;
            // Requires the exact pill text, not just the substring waited for above.
            var keySays = pillLine == "Microphone is off for LorraVia" && !app.Voice.IsListening;
            // The status message must match exactly and list exactly one missing permission.
            var statusSays = app.Status.Message == "Turn on the microphone so LorraVia can hear you"
                             && app.Status.ToJson()["missingPermissions"]!.AsArray().Count == 1;

            var granted = false;
            // Set by MicrophoneGuide.Granted; the handler is removed once the waits are over.
            Action onGranted = () => granted = true;
            MicrophoneGuide.Granted += onGranted;
            var guide = MicrophoneGuide.Show(false);
            await Task.Delay(800);
            // After 800 ms the card must be visible and must not have reported a grant while the
            // switch is still off.
            var cardWaits = guide.IsVisible && !granted;

            // The value is put back without calling Refresh, so the card has to notice the change
            // on its own within 5 s, and then close within another 5 s.
            Restore();
            var noticed = await WaitFor(() => granted ? "yes" : null, 5) != null;
            var closed = await WaitFor(() => MicrophoneGuide.IsOpen ? null : "yes", 5) != null;
            MicrophoneGuide.Granted -= onGranted;
            await Task.Delay(300);
            // 300 ms after the card has gone, the status must no longer list MicrophoneBlocked.
            var ready = !app.Status.Issues.Contains(VoiceIssue.MicrophoneBlocked);
            window.WindowState = WindowState.Minimized;
            return (keySays && statusSays && cardWaits && noticed && closed && ready,
                $"pill: \"{pillLine}\"; status: \"{app.Status.Message}\" -> ready again: {ready}; card waited: {cardWaits}, noticed by itself: {noticed}, closed: {closed}");
        }
        finally
        {
            // Runs on every exit, a throw included, so the value is put back and the status is
            // read again.
            Restore();
            app.Status.Refresh();
        }

        void Restore()
        {
            // DeleteValue with false does not throw when the value is already absent.
            if (original == null) reg.DeleteValue("Value", false);
            else reg.SetValue("Value", original);
        }
    }

    /// <summary>
    /// Opens Discord's Quick Switcher (Ctrl+K), dictates into it, reads the words back
    /// and closes it with Esc, so nothing is sent. A Discord opened here is closed
    /// again, and the window that was in front is brought back at the end.
    /// </summary>
    static async Task<(bool ok, string detail)> PasteIntoDiscord()
    {
        // A passed skip when no process of that name is running.
        if (Process.GetProcessesByName("Discord").Length == 0) return (true, "Discord is not running: skipped");

        // Kept so the finally block can give the front back to whatever window the user had there.
        var foreground = Win32.GetForegroundWindow();
        // True when no process of that name has a main window, as when it runs in the tray;
        // Update.exe in its local app data folder then opens it, and the window is closed again at
        // the end.
        var openedNow = !Process.GetProcessesByName("Discord").Any(p => p.MainWindowHandle != IntPtr.Zero);
        if (openedNow)
        {
            var exe = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Discord", "Update.exe");
            if (!File.Exists(exe)) return (true, "Discord runs in the tray and cannot be opened from here: skipped");
            Process.Start(new ProcessStartInfo(exe, "--processStart Discord.exe") { UseShellExecute = false })?.Dispose();
        }
        // Up to 20 s for a process of that name with a main window.
        var discord = await WaitFor(() => Process.GetProcessesByName("Discord").FirstOrDefault(p => p.MainWindowHandle != IntPtr.Zero), 20);
        if (discord == null) return (false, "Discord's window did not open");
        var hwnd = discord.MainWindowHandle;

        try
        {
            await BringAndWait(hwnd, 1500);
            Chord(Vk.LControl, Vk.K); // Ctrl+K
            await Task.Delay(900);
            // Read on a pool thread; the focused element's name is used only in the detail text.
            var field = await Task.Run(() => AutomationElement.FocusedElement);
            var placeholder = field?.Current.Name ?? "";
            // Text before dictating; the step fails if the word was already there, so an earlier
            // search cannot make it pass.
            var before = await Task.Run(() => ReadText(hwnd)) ?? "";
            await Hold(700);
            string? text = null;
            // Up to 60 reads 500 ms apart, about 30 s.
            for (var i = 0; i < 60 && !(text?.Contains(Expected) ?? false); i++)
            {
                await Task.Delay(500);
                text = await Task.Run(() => ReadText(hwnd));
            }
            Key(Vk.Escape, down: true); // Esc closes Quick Switcher without navigating anywhere
            Key(Vk.Escape, down: false);
            await Task.Delay(300);

            var pasted = text?.Contains(Expected) ?? false;
            return (pasted && !before.Contains(Expected),
                $"Quick Switcher (\"{Trim(placeholder)}\"): pasted and read back: {pasted}; closed with Esc, nothing sent");
        }
        finally
        {
            // Only a window opened here is closed; one the user already had stays open.
            if (openedNow) CloseWindow(hwnd);
            if (foreground != IntPtr.Zero) Foreground.Bring(foreground);
        }
    }

    /// <summary>
    /// Used as a WaitFor probe: each call either brings the window forward and answers no, or
    /// checks that the focused element is an edit or document control. UI Automation errors count
    /// as no.
    /// </summary>
    static bool TextAreaHasFocus(IntPtr hwnd)
    {
        if (Win32.GetForegroundWindow() != hwnd) { Foreground.Bring(hwnd); return false; }
        try
        {
            var focused = AutomationElement.FocusedElement;
            var type = focused?.Current.ControlType;
            return type == ControlType.Document || type == ControlType.Edit;
        }
        catch { return false; }
    }

    /// <summary>
    /// Screen marks for real: go hands-free, hold Ctrl and drag twice over the window,
    /// finish, and count the screenshots that land in the box between the words. All
    /// of it through the real keys.
    /// </summary>
    static async Task<(bool ok, string detail)> ScreenMarksStep(AppServices app)
    {
        // The old setting is written back, and saved, in the finally block.
        var before = app.Settings.ScreenMarks;
        app.Settings.ScreenMarks = true;
        // A RichTextBox, so images placed in it land in a FlowDocument where CountImages can find
        // them.
        var rich = new RichTextBox { FontSize = 16, Margin = new Thickness(16) };
        var marksWindow = new Window
        {
            Title = "LorraVia self-test marks", Width = 900, Height = 600,
            WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = rich, Topmost = true,
        };
        marksWindow.Show();
        // The handle exists only after Show, so it is read here.
        var hwnd = new WindowInteropHelper(marksWindow).Handle;
        try
        {
            for (var i = 0; i < 20 && Win32.GetForegroundWindow() != hwnd; i++) { Foreground.Bring(hwnd); marksWindow.Activate(); await Task.Delay(100); }
            rich.Focus();
            await Task.Delay(300);
            // Captures written from one second before this moment onward count as this run's.
            var since = DateTime.UtcNow;

            Key(Vk.Oem102, true); await Task.Delay(80); // talk key held
            Key(Vk.Space, true); Key(Vk.Space, false);    // hands-free, without releasing it
            await Task.Delay(40); Key(Vk.Oem102, false);
            // 1.2 s for hands-free to start before any drag.
            await Task.Delay(1200);

            // r is filled once, and both drags are placed relative to it.
            GetWindowRect(hwnd, out var r); // screen coordinates of the marks window

            async Task Drag(int dx)
            {
                // Each drag starts 120 px in from the left plus dx and 140 px down, then makes 25
                // moves 18 ms apart, each 8 px right, with y going 0, 14 … 70 and back every six
                // moves. With dx 0 it spans left+120 to left+312; with dx 380, left+500 to
                // left+692, both inside the 900-wide window.
                int x0 = r.Left + 120 + dx, y0 = r.Top + 140;
                SetCursorPos(x0, y0);
                await Task.Delay(60);
                Key(Vk.LControl, true); // Ctrl: held for the whole drag
                for (var i = 0; i <= 24; i++) { SetCursorPos(x0 + i * 8, y0 + (i % 6) * 14); await Task.Delay(18); }
                Key(Vk.LControl, false);
            }

            await Drag(0);
            await Task.Delay(1500); // let the screenshot finish
            await Drag(380);
            await Task.Delay(800);
            // Read while still hands-free, before the talk key finishes the dictation.
            var marked = app.Voice.MarkCount;

            Key(Vk.Oem102, true); await Task.Delay(80); Key(Vk.Oem102, false); // talk key again: finish
            int images = 0; var text = "";
            // Up to 80 polls 500 ms apart, about 40 s, until at least two images and the word are
            // in the box.
            for (var i = 0; i < 80 && (images < 2 || !text.Contains(Expected)); i++)
            {
                await Task.Delay(500);
                images = CountImages(rich.Document);
                text = new TextRange(rich.Document.ContentStart, rich.Document.ContentEnd).Text;
            }
            // Counts vibe_*.png files in the capture folder written since the step began, with one
            // second of slack; 0 when the folder does not exist.
            var saved = Directory.Exists(VisualDictation.CaptureFolder)
                ? Directory.EnumerateFiles(VisualDictation.CaptureFolder, "vibe_*.png").Count(f => File.GetLastWriteTimeUtc(f) >= since.AddSeconds(-1))
                : 0;
            // Every count must be exactly 2, one for each drag.
            return (marked == 2 && images == 2 && text.Contains(Expected) && saved == 2,
                    $"marks: {marked}; images in the box: {images}; words: {text.Contains(Expected)}; saved: {saved} in {VisualDictation.CaptureFolder}");
        }
        finally
        {
            marksWindow.Close();
            app.Settings.ScreenMarks = before;
            app.Settings.Save();
        }
    }

    /// <summary>
    /// Walks the logical tree depth first from the document and counts every Image at any depth,
    /// such as one inside a UI container in a paragraph.
    /// </summary>
    static int CountImages(System.Windows.Documents.FlowDocument document)
    {
        var count = 0;
        void Walk(DependencyObject node)
        {
            foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
            {
                if (child is Image) count++;
                Walk(child);
            }
        }
        Walk(document);
        return count;
    }

    /// <summary>True when the window in front belongs to another process that is, or may be, elevated.</summary>
    static bool ForegroundIsElevated()
    {
        // pid 0 means no foreground window or a failed lookup; that case and the app's own window
        // both count as not elevated.
        Win32.GetWindowThreadProcessId(Win32.GetForegroundWindow(), out var pid);
        if (pid == 0 || pid == Environment.ProcessId) return false;
        // != false also counts an unknown answer from IsProcessElevated as elevated, so the screen
        // is cleared in case of doubt.
        return Win32.IsProcessElevated(pid) != false;
    }

    /// <summary>
    /// Minimizes every window through the shell's Shell.Application object, the same
    /// command as Win+M.
    /// </summary>
    static void ShellMinimizeAll()
    {
        try
        {
            // Late-bound COM: a missing ProgID returns quietly, and any COM error is logged, never
            // thrown to the caller.
            var type = Type.GetTypeFromProgID("Shell.Application");
            if (type == null) return;
            dynamic shell = Activator.CreateInstance(type)!;
            shell.MinimizeAll();
        }
        catch (Exception ex) { Log.Error("Self-test: minimize all", ex); }
    }

    /// <summary>
    /// Waits settleMs for the program to load, tries up to 20 times, 100 ms apart, to bring the
    /// window forward, then waits 400 ms more. It does not report whether the window got the front;
    /// the later read-back decides the step.
    /// </summary>
    static async Task BringAndWait(IntPtr hwnd, int settleMs)
    {
        await Task.Delay(settleMs); // first paint + script/profile load
        for (var i = 0; i < 20 && Win32.GetForegroundWindow() != hwnd; i++) { Foreground.Bring(hwnd); await Task.Delay(100); }
        await Task.Delay(400);
    }

    /// <summary>
    /// Sends the four events back to back with no delay: modifier down, key down, key up, modifier
    /// up.
    /// </summary>
    static void Chord(int modifier, int key) { Key(modifier, down: true); Key(key, down: true); Key(key, down: false); Key(modifier, down: false); }
    static void CloseWindow(IntPtr hwnd) => PostMessage(hwnd, 0x0010, IntPtr.Zero, IntPtr.Zero); // WM_CLOSE
    /// <summary>
    /// Waits for any other process's window with the marker in its title.
    /// </summary>
    static Task<IntPtr> WaitForWindow(int seconds) => WaitForWindow(null, seconds);

    static async Task<IntPtr> WaitForWindow(Process? process, int seconds)
    {
        // Any other process's window whose title names the test file or page.
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            // Sleeps 300 ms before each scan, so even a window that is already open is found only
            // after the first delay.
            await Task.Delay(300);
            // Scans every process; reading the window of one that has exited or cannot be reached
            // throws, and that process is skipped.
            var hit = Process.GetProcesses()
                .FirstOrDefault(p =>
                {
                    try
                    {
                        // The app's own windows carry the same title, so its own process is
                        // excluded.
                        return p.Id != Environment.ProcessId && p.MainWindowHandle != IntPtr.Zero
                               && p.MainWindowTitle.Contains("LorraVia self-test");
                    }
                    catch { return false; }
                });
            if (hit != null) return hit.MainWindowHandle;
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// The text of the focused control through UI Automation, else that of the first
    /// control in the window that offers a text pattern.
    /// </summary>
    static string? ReadText(IntPtr hwnd)
    {
        try
        {
            // Prefers a non-empty value from the focused element, then its whole text range,
            // capped at 20000 characters; an empty value falls through to the text pattern. The
            // focused element need not lie inside hwnd, so callers bring that window forward
            // first.
            var focused = AutomationElement.FocusedElement;
            if (focused != null)
            {
                if (focused.TryGetCurrentPattern(ValuePattern.Pattern, out var vp))
                {
                    if (!string.IsNullOrEmpty(((ValuePattern)vp).Current.Value)) return ((ValuePattern)vp).Current.Value;
                }
                if (focused.TryGetCurrentPattern(TextPattern.Pattern, out var tp)) return ((TextPattern)tp).DocumentRange.GetText(20000);
            }
            // Fallback: the first element under the window, the window itself included, that
            // offers a text pattern.
            var control = AutomationElement.FromHandle(hwnd).FindFirst(TreeScope.Subtree,
                new PropertyCondition(AutomationElement.IsTextPatternAvailableProperty, true));
            if (control != null && control.TryGetCurrentPattern(TextPattern.Pattern, out var found))
                return ((TextPattern)found).DocumentRange.GetText(20000);
        }
        catch { }
        // Null both when nothing offers text and when UI Automation throws.
        return null;
    }

    /// <summary>
    /// Returns the first existing install among Program Files, the 32-bit Program Files and local
    /// app data; one name maps to the first path pattern, and any other name to the second.
    /// </summary>
    static string? Browser(string name)
    {
        foreach (var root in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        })
        {
            var path = name == "chrome" ? System.IO.Path.Combine(root, "Google", "Chrome", "Application", "chrome.exe")
                                        : System.IO.Path.Combine(root, "Microsoft", "Edge", "Application", "msedge.exe");
            if (File.Exists(path)) return path;
        }
        return null;
    }

    /// <summary>
    /// 700 ms holds are used for dictation, and a shorter one where only the key's reaction is
    /// checked.
    /// </summary>
    static async Task Hold(int ms)
    {
        Key(Vk.Oem102, down: true); // the talk key
        await Task.Delay(ms);
        Key(Vk.Oem102, down: false);
    }

    /// <summary>Brings the test window to the front and puts the focus in the box.</summary>
    static async Task Focus(Window window, TextBox box)
    {
        // Up to 20 tries, 100 ms apart, each bringing the window forward and activating it; then
        // the box takes keyboard focus and 300 ms pass.
        var hwnd = new WindowInteropHelper(window).Handle;
        for (var i = 0; i < 20 && Win32.GetForegroundWindow() != hwnd; i++) { Foreground.Bring(hwnd); window.Activate(); await Task.Delay(100); }
        box.Focus();
        await Task.Delay(300);
    }

    static void Key(int vk, bool down)
    {
        // Each call sends a single key event, so callers pair downs with ups and put the delays
        // between them.
        var input = Win32.Key(vk, !down, false);
        input.u.ki.dwExtraInfo = IntPtr.Zero;
        Win32.SendInput(1, new[] { input }, Win32.InputSize);
    }

    /// <summary>
    /// Calls probe at once and then every 100 ms until it returns non-null or time runs out, and
    /// then returns null. Probes act as conditions by returning any non-null marker such as "yes".
    /// A probe that throws ends the wait with that exception.
    /// </summary>
    static async Task<T?> WaitFor<T>(Func<T?> probe, int seconds) where T : class
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            var value = probe();
            if (value != null) return value;
            await Task.Delay(100);
        }
        return null;
    }

    /// <summary>
    /// Shortens long text for the report: 200 characters become the first 120 plus an ellipsis, 121
    /// in all.
    /// </summary>
    static string Trim(string s) => s.Length <= 120 ? s : s[..120] + "…";

    /// <summary>
    /// A client on the real bridge socket, for the steps that play the board or the
    /// Summer app: it sends JSON text frames and queues every message that comes back.
    /// </summary>
    sealed class BridgeClient : IDisposable
    {
        readonly ClientWebSocket _ws = new();
        /// <summary>
        /// Filled by the receive loop and drained by WaitAsync.
        /// </summary>
        readonly ConcurrentQueue<JsonObject> _inbox = new();
        /// <summary>
        /// Cancelled in Dispose to stop a pending receive.
        /// </summary>
        readonly CancellationTokenSource _stop = new();
        /// <summary>
        /// The token read from the bridge file; the engine client also sends it in hello.
        /// </summary>
        public string Token { get; private set; } = "";

        public static async Task<BridgeClient> ConnectAsync(AppServices app, string? origin)
        {
            // The bridge file gives the token and the port; both must be present, or the ! lookups
            // throw.
            var file = JsonNode.Parse(File.ReadAllText(LorraVia.Platform.AppPaths.BridgeFile))!;
            var client = new BridgeClient { Token = file["token"]!.GetValue<string>() };
            // A page is known by its origin; the app sends the token as a subprotocol.
            if (origin != null)
                client._ws.Options.SetRequestHeader("Origin", origin);
            else
                client._ws.Options.AddSubProtocol("token." + client.Token);
            // Connects to the port from the bridge file on the loopback address, path /voice.
            await client._ws.ConnectAsync(new Uri($"ws://127.0.0.1:{file["port"]!.GetValue<int>()}/voice"), CancellationToken.None);
            // The receive loop runs unawaited for the client's lifetime.
            _ = client.ReceiveLoopAsync();
            return client;
        }

        async Task ReceiveLoopAsync()
        {
            // A 64 KiB buffer; each receive is parsed as one JSON message.
            var buffer = new byte[1 << 16];
            try
            {
                while (_ws.State == WebSocketState.Open)
                {
                    var result = await _ws.ReceiveAsync(buffer, _stop.Token);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    // Only JSON objects are queued, and other JSON values are dropped. Any
                    // exception, cancellation from Dispose included, ends the loop quietly.
                    if (JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count)) is JsonObject message)
                        _inbox.Enqueue(message);
                }
            }
            catch { }
        }

        /// <summary>
        /// Each message goes out as one complete text frame.
        /// </summary>
        public Task SendAsync(JsonObject message) =>
            _ws.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);

        /// <summary>Waits for the first message of the given type; others stay queued for their own waiter.</summary>
        public async Task<JsonObject?> WaitAsync(string type, int seconds)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            // Non-matching messages are set aside and put back in finally, behind any that arrived
            // meanwhile. Example: the inbox holds status then ready; WaitAsync("ready") sets
            // status aside, returns ready, and re-queues status for the next WaitAsync("status").
            var skipped = new List<JsonObject>();
            try
            {
                while (DateTime.UtcNow < until)
                {
                    while (_inbox.TryDequeue(out var message))
                    {
                        if (message["type"]?.GetValue<string>() == type) return message;
                        skipped.Add(message);
                    }
                    // Polls every 50 ms until the deadline.
                    await Task.Delay(50);
                }
                return null;
            }
            finally { foreach (var message in skipped) _inbox.Enqueue(message); }
        }

        public void Dispose()
        {
            // Cancels first so the receive loop ends, aborts the socket without a close handshake,
            // then disposes it.
            _stop.Cancel();
            try { _ws.Abort(); } catch { }
            _ws.Dispose();
        }
    }
}
