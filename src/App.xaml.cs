/*
 * Reads the command-line switches at startup and picks a mode. The mode can be a diagnostic,
 * screenshot or self-test run that exits with a code, a disable path, forwarding a command to an
 * already running copy through SingleInstance, or a normal start. A normal start builds and starts
 * AppServices, then routes commands from later launches to HandleCommand on the dispatcher. It
 * then opens a first screen chosen by the switches. Crash handlers log errors and mark them
 * handled, and OnExit disposes the services and then the instance guard.
 */
using System.IO;
using System.Windows;
using LorraVia.Input;
using LorraVia.Platform;

namespace LorraVia;

public partial class App : Application
{
    private SingleInstance? _instance;
    private AppServices? _services;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The lower-cased copies are only used to match switches. Values such as paths and the
        // talk key are read from e.Args, so their case is kept.
        var args = e.Args.Select(a => a.ToLowerInvariant()).ToArray();
        DispatcherUnhandledException += (_, ex) =>
        {
            Log.Error("Unhandled", ex.Exception);
            // _services stays null until it is built, so a crash before then is only logged.
            _services?.Telemetry.CaptureCrash(ex.Exception);
            ex.Handled = true;
        };
        TaskScheduler.UnobservedTaskException += (_, ex) => { Log.Error("Unobserved task", ex.Exception); ex.SetObserved(); };

        if (args.Length >= 3 && args[0] == "--diagnose")
        {
            // Diagnostics runs on a thread-pool thread while the UI thread blocks on its result,
            // which keeps its continuations off the blocked dispatcher.
            var code = Task.Run(() => Diagnostics.RunAsync(e.Args[1], e.Args[2])).GetAwaiter().GetResult();
            Shutdown(code);
            return;
        }
        if (args.Length >= 3 && args[0] == "--diagnose-mic")
        {
            Shutdown(MicDiagnostics.Run(e.Args[1], e.Args[2]));
            return;
        }
        if (args.Length >= 2 && args[0] == "--screenshots")
        {
            // Screenshots into the given folder, then exit.
            _services = new AppServices(Dispatcher, null);
            var folder = e.Args[1];
            // The work is queued on the dispatcher so it runs once the message loop is going, and
            // Shutdown follows whether or not the screenshots threw.
            Dispatcher.BeginInvoke(async () =>
            {
                try { await Screenshots.RunAsync(_services, folder); }
                catch (Exception ex) { Log.Error("Screenshots", ex); }
                Shutdown();
            });
            return;
        }
        if (args.Length >= 3 && args[0] == "--selftest")
        {
            // Self-test: replaces any running copy, writes the report and exits with its result.
            Log.Info("self-test: starting");
            _instance = new SingleInstance();
            // If another copy holds the guard, it is told to quit and this handle is released.
            // After a pause the guard is taken again.
            if (!_instance.IsFirst)
            {
                _instance.Send("quit");
                _instance.Dispose();
                Thread.Sleep(1500);
                _instance = new SingleInstance();
            }
            // The fake microphone plays the given clip.
            LorraVia.Audio.Recorder.FakeInputWav = e.Args[1];
            _services = new AppServices(Dispatcher, "<");
            _services.Start();
            var report = e.Args[2];
            Dispatcher.BeginInvoke(async () =>
            {
                // The code starts at 1, so an exception still ends the process with a failing code
                // after the error is appended to the report.
                var code = 1;
                try { code = await SelfTest.RunAsync(_services, report); }
                catch (Exception ex) { Log.Error("Self-test", ex); File.AppendAllText(report, $"{Environment.NewLine}ERROR {ex}"); }
                Shutdown(code);
            });
            return;
        }
        if (args.Contains("--disable"))
        {
            StartWithWindows.Disable();
            StartMenuEntry.Remove();
            // The using declaration releases this guard when the branch returns. A copy that is
            // already running is told to quit.
            using var running = new SingleInstance();
            if (!running.IsFirst)
            {
                running.Send("quit");
            }
            Shutdown();
            return;
        }

        _instance = new SingleInstance();
        if (!_instance.IsFirst)
        {
            // The first matching switch in this order wins. For example, "--history --keys" sends
            // "history", and with no switch the running copy opens settings.
            var command = args.Contains("--quit") ? "quit" : args.Contains("--enable") ? "enable"
                : args.Contains("--history") ? "history" : args.Contains("--keys") ? "keys"
                : args.Contains("--setup") ? "setup" : args.Contains("--toggle") ? "toggle"
                : args.Contains("--background") ? "noop" : "settings";
            if (command == "enable")
            {
                // Point the startup entry at this binary before asking the running copy to enable.
                TurnOn.Register(AppPaths.ExePath);
            }
            _instance.Send(command);
            if (command == "enable")
            {
                // Give the running copy time to refresh the Start menu entry; if it
                // still does not point at this build, do it here.
                Thread.Sleep(1500);
                if (!string.Equals(StartMenuEntry.Target(null), AppPaths.ExePath, StringComparison.OrdinalIgnoreCase))
                {
                    StartMenuEntry.Create(AppPaths.ExePath, null);
                }
                Log.Info("enable: handed over to the running copy; start with Windows and Start menu use " + AppPaths.ExePath);
            }
            Shutdown();
            return;
        }
        // With no running copy, --quit has nothing to stop, so this process exits without building
        // services.
        if (args.Contains("--quit"))
        {
            Shutdown();
            return;
        }

        // A failure while building or starting the services is logged and shown in a message box,
        // and then the app exits.
        try
        {
            _services = new AppServices(Dispatcher, TalkKeyOverride(e.Args));
            _services.Start();
        }
        catch (Exception ex)
        {
            Log.Error("Start", ex);
            MessageBox.Show("LorraVia could not start: " + ex.Message, "LorraVia");
            Shutdown();
            return;
        }
        // Subscribing only after a successful start means _services is set whenever a command
        // arrives. BeginInvoke moves the handling onto the UI thread.
        _instance.CommandReceived += command =>
            Dispatcher.BeginInvoke(() => _services!.HandleCommand(command));
        if (args.Contains("--enable"))
        {
            TurnOn.Register(AppPaths.ExePath);
            _services.HandleCommand("enable");
        }
        else if (args.Contains("--settings"))
        {
            _services.HandleCommand("settings");
        }
        else if (args.Contains("--history"))
        {
            _services.HandleCommand("history");
        }
        else if (args.Contains("--keys"))
        {
            _services.HandleCommand("keys");
        }
        else if (args.Contains("--setup"))
        {
            _services.HandleCommand("setup");
        }
        else if (!args.Contains("--background"))
        {
            // A plain first launch opens "enable" until onboarding is done, and opens settings
            // after that.
            _services.HandleCommand(_services.Settings.OnboardingDone ? "settings" : "enable");
        }
    }

    // --talk-key <chord> overrides the dictation shortcut for this launch (testing/automation);
    // LORRAVIA_TALK_KEY does the same through the environment. Nothing is saved.
    private static string? TalkKeyOverride(string[] args)
    {
        // For example, with ["--talk-key", "ctrl+space"] the index is 0 and the value is args[1].
        // If the flag is missing or is the last argument, the environment variable is used
        // instead.
        var index = Array.FindIndex(args, a => a.Equals("--talk-key", StringComparison.OrdinalIgnoreCase));
        var value = index >= 0 && index + 1 < args.Length
            ? args[index + 1]
            : Environment.GetEnvironmentVariable("LORRAVIA_TALK_KEY");
        // Returns the shortcut's own string form, or null when TryParse rejects the value.
        return Shortcut.TryParse(value, out var shortcut) ? shortcut.ToString() : null;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The services are disposed before the single-instance guard is released.
        _services?.Dispose();
        _instance?.Dispose();
        base.OnExit(e);
    }
}
