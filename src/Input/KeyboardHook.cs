using System.Runtime.InteropServices;
using LorraVia.Native;
using LorraVia.Platform;

using static LorraVia.Native.Win32;
using static LorraVia.Platform.Log;

namespace LorraVia.Input;

/// <summary>
/// Runs on its own thread with its own message loop, because a low-level hook has a hard deadline and a
/// UI thread busy drawing a waveform is a deep sleep. Dispose posts WM_QUIT so the hook is unhooked on
/// the thread that installed it.
/// </summary>
public sealed class KeyboardHook : IDisposable
{
    private readonly TalkKeyStateMachine _machine;
    private readonly object _gate = new();
    private readonly ManualResetEventSlim _started = new();
    private Thread? _thread;
    private uint _threadId;
    private nint _hook;
    /// <summary>
    /// Kept in a field so the delegate lives as long as the native hook. Windows holds only a
    /// function pointer, and a collected delegate would leave it calling freed code. The same goes
    /// for every proc field below.
    /// </summary>
    private LowLevelKeyboardProc? _proc;
    private nint _foregroundHook;
    private WinEventProc? _foregroundProc;
    private TimerProc? _pollProc;
    private nint _pollTimer;
    /// <summary>
    /// Sampling period of the key state while an elevated window is in front, in milliseconds.
    /// </summary>
    private const uint PollMs = 15;

    public event Action<TalkCommand>? Command;
    public event Action<int, bool>? KeySeen;     // every key-down and key-up the hook sees, whether or not it reacts; for Settings

    /// <summary>
    /// The sampler's last reading for each virtual key, 0 to 255. A key is handled only when its
    /// reading changes.
    /// </summary>
    private readonly bool[] _polledDown = new bool[256];
    private readonly bool _selfElevated = IsCurrentProcessElevated();
    private volatile bool _confirmAlive;
    /// <summary>
    /// When the hook last heard a key or was installed, in TickCount64 milliseconds. Watch treats a
    /// gap of a second or more as silence.
    /// </summary>
    private long _lastEvent = Environment.TickCount64;
    private TimerProc? _watchProc;
    private nint _watchTimer;
    private int _missed; // the watcher's own confirmation, so one lost moment does not install anything

    private TimerProc? _retryProc;
    private nint _retryTimer;

    /// <summary>Posted to the hook's thread to have it install the hook again, or drop it.</summary>
    private const uint WM_REINSTALL = 0x8029;
    /// <summary>
    /// Both numbers lie in the WM_APP range, which starts at 0x8000, so they cannot clash with
    /// system messages. They are posted with no window and recognised only as thread messages.
    /// </summary>
    private const uint WM_DROP = 0x802A;

    public KeyboardHook(TalkKeyStateMachine machine)
    {
        _machine = machine;
    }

    /// <summary>Lets a test lose the hook the way Windows does, without any warning.</summary>
    internal void DropForTest()
    {
        // Zero until Run has started. Before that there is no thread to post to, and the call does
        // nothing.
        if (_threadId != 0) PostThreadMessage(_threadId, WM_DROP, 0, 0);
    }

    /// <summary>Asks the hook's own thread, the only one allowed to install it, to install the hook
    /// again.</summary>
    public void Reinstall()
    {
        if (_threadId != 0) PostThreadMessage(_threadId, WM_REINSTALL, 0, 0);
    }

    public TalkKeyStateMachine Machine => _machine;

    /// <summary>
    /// True while a window of another, elevated process is in front. The hook does not see that window's
    /// keys, so the key state is sampled instead for as long as it stays there.
    /// </summary>
    public bool AdminWindowInFront { get; private set; }

    public event Action<bool>? AdminWindowChanged;

    /// <summary>True when the low-level keyboard hook is installed.</summary>
    public bool Installed { get; private set; }

    /// <summary>Tells whoever depends on the keys that the hook was installed or refused.</summary>
    public event Action<bool>? InstalledChanged;

    /// <summary>Called on the hook's own thread; everything it changes is either the hook's alone or
    /// behind the gate.</summary>
    private void OnForeground(nint hwnd)
    {
        // An elevated process's hook sees the keys of elevated windows too, so only a process that is not
        // elevated has to ask. A window whose elevation cannot be read counts as elevated.
        bool elevated = false;
        if (!_selfElevated && hwnd != 0)
        {
            GetWindowThreadProcessId(hwnd, out var pid);
            // A pid of 0 means the window is already gone. This process's own windows never count,
            // and an elevation that cannot be read (null) counts as elevated.
            elevated = pid != 0 && (int)pid != Environment.ProcessId && IsProcessElevated(pid) != false;
        }

        // Only a change switches the sampler, logs and raises the event, so repeated foreground
        // events on the same side cost nothing.
        if (elevated == AdminWindowInFront) return;
        AdminWindowInFront = elevated;

        SetPolling(elevated);
        Info(elevated
            ? "keys: administrator window in front, reading the key state"
            : "keys: back to the keyboard hook");
        // A handler's exception is swallowed so it cannot end the hook thread and its message
        // loop.
        try { AdminWindowChanged?.Invoke(elevated); } catch { }
    }

    /// <summary>Runs every quarter second. When the Talk keys are physically held but the hook has heard
    /// nothing for a second, Windows has taken it away; after two such looks it is installed again.</summary>
    private void Watch()
    {
        // While the key state is sampled the hook is not expected to hear anything.
        if (!Installed || _pollTimer != 0) { _missed = 0; return; }

        Shortcut talk;
        // Configure may replace the shortcut from another thread, so it is read under the gate.
        lock (_gate) talk = _machine.TalkShortcut;
        var held = new List<int>();
        // The same range the sampler reads.
        for (int vk = 8; vk <= 254; vk++)
        {
            if (talk.Contains(vk) && IsPhysicallyDown(vk)) held.Add(vk);
        }

        // Nothing to do unless all Talk keys are held and the hook has been silent for at least
        // 1000 ms.
        if (!talk.IsSatisfiedBy(held) || Environment.TickCount64 - Interlocked.Read(ref _lastEvent) < 1000)
        {
            _missed = 0;
            return;
        }

        // With looks every 250 ms, a hook last heard at 0 ms is judged silent at the earliest on
        // the look at 1000 ms. It is installed again on the next look, at 1250 ms.
        if (++_missed < 2) return;
        _missed = 0;
        Install("Windows dropped it");
    }

    /// <summary>How many of the next key events get a line in the log.</summary>
    public int LogKeyEvents { get; set; }

    /// <summary>
    /// Teaching a key needs the next key, so while somebody is listening every key goes to them through
    /// RawKey and nothing reaches the phrases.
    /// </summary>
    public bool CaptureRawKeys { get; set; }
    public event Action<int, bool>? RawKey;

    public void Start()
    {
        if (_thread is not null) return;
        // A background thread, so it never keeps the process alive on its own.
        _thread = new Thread(Run) { IsBackground = true, Name = "LorraVia keyboard" };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        // Waits until the hook was tried and the watch timer set, but no longer than 5 s. Start
        // returns either way, and calling it again does nothing.
        _started.Wait(TimeSpan.FromSeconds(5));
    }

    public void Configure(Action<TalkKeyStateMachine> change)
    {
        // The change runs under the same gate Handle takes, so it never sees the machine halfway
        // through a key.
        lock (_gate) change(_machine); // not while the hook is handling a key
    }

    private void Run()
    {
        // Set first, because Reinstall, DropForTest and Dispose post to this id, and the hook has
        // to be removed by the thread that set it.
        _threadId = GetCurrentThreadId();
        _proc = HookProc;

        // Windows can refuse SetWindowsHookEx; a refused install is tried again every three seconds.
        _retryProc = (_, _, _, _) => Install("retry");
        Install("start");

        _watchProc = (_, _, _, _) => Watch();
        // A timer with no window arrives as WM_TIMER in this thread's queue. Watch therefore runs
        // here, through DispatchMessage, and never at the same time as HookProc.
        _watchTimer = SetTimer(IntPtr.Zero, IntPtr.Zero, 250, _watchProc);
        // Set before the foreground hook, so Start can return before AdminWindowInFront has its
        // first value.
        _started.Set();

        // An elevated window in front hides its keys from the hook, so the foreground is followed.
        _foregroundProc = (_, _, hwnd, _, _, _, _) => OnForeground(hwnd);
        _foregroundHook = SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND,
            IntPtr.Zero, _foregroundProc, 0, 0, WINEVENT_OUTOFCONTEXT);
        _pollProc = (_, _, _, _) => Poll();
        // The event fires only on changes, so the window already in front is checked once by hand.
        OnForeground(GetForegroundWindow());

        // GetMessage returns 0 for WM_QUIT and -1 on failure. Both end the loop and run the
        // cleanup below.
        while (GetMessage(out var msg, 0, 0, 0) > 0)
        {
            // Thread messages carry no window, so a window message with the same number is
            // dispatched like any other. WM_DROP unhooks without touching _hook or Installed, as
            // Windows would.
            if (msg.hwnd == 0 && msg.message == WM_REINSTALL) Install("asked");
            else if (msg.hwnd == 0 && msg.message == WM_DROP) UnhookWindowsHookEx(_hook);
            else { TranslateMessage(ref msg); DispatchMessage(ref msg); }
        }

        // Everything is torn down here, on the thread that set it up.
        SetPolling(false);
        if (_watchTimer != 0) KillTimer(0, _watchTimer);
        if (_retryTimer != 0) KillTimer(0, _retryTimer);
        if (_foregroundHook != 0) UnhookWinEvent(_foregroundHook);
        if (_hook != 0) UnhookWindowsHookEx(_hook);
        _hook = 0;
    }

    /// <summary>Hands a key change to the handler as if the sampler had seen it.</summary>
    internal void FeedPolledKey(int vk, bool down) => Handle(vk, down);

    private void Install(string why)
    {
        // The old hook goes first, so no key is handled by two hooks at once.
        if (_hook != 0) UnhookWindowsHookEx(_hook);
        // Thread id 0 makes the hook global, which a low-level keyboard hook has to be. Its calls
        // arrive on this thread through the message loop.
        _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc!, GetModuleHandle(null), 0);
        var worked = _hook != 0;
        // Restarts the silence clock, so Watch does not judge a fresh hook lost right away.
        Interlocked.Exchange(ref _lastEvent, Environment.TickCount64);

        // What the old hook heard may be incomplete, so the machine starts listening afresh.
        lock (_gate) _machine.ResetListening();

        // The retry timer runs only while the hook is refused. A success stops it, and a refusal
        // starts it once.
        if (worked && _retryTimer != 0) { KillTimer(0, _retryTimer); _retryTimer = 0; }
        if (!worked && _retryTimer == 0)
            _retryTimer = SetTimer(IntPtr.Zero, IntPtr.Zero, 3000, _retryProc!);

        // A retry that changes nothing stays quiet instead of logging every 3 s.
        if (worked == Installed && why == "retry") return;
        Info($"keys: hook {(worked ? "installed" : "refused by Windows, trying again in 3 s")} ({why})");
        _confirmAlive = worked;
        Installed = worked;
        try { InstalledChanged?.Invoke(worked); } catch { }
    }

    /// <summary>
    /// While an elevated window is in front the hook hears none of its keys, so the key state is sampled
    /// every <see cref="PollMs"/> milliseconds instead and fed to the same handler. The sampler is off
    /// as soon as any other window is in front.
    /// </summary>
    private void SetPolling(bool on)
    {
        if (on && _pollTimer == 0)
        {
            // Seeded with what is already held, so a key held across the switch is not reported as
            // a new press. Its release still is.
            for (int vk = 0; vk < 256; vk++) _polledDown[vk] = IsPolled(vk) && IsPhysicallyDown(vk);
            _pollTimer = SetTimer(IntPtr.Zero, IntPtr.Zero, PollMs, _pollProc!);
        }
        else if (!on && _pollTimer != 0)
        {
            KillTimer(0, _pollTimer);
            _pollTimer = 0;
        }
    }

    private static bool IsPolled(int vk) => vk is >= 8 and <= 254
        // Shift, Ctrl and Alt also show up as their left and right keys, so the generic codes would only
        // add a second handling of the same key.
        && vk is not (Vk.Shift or Vk.Control or Vk.Menu)
        // The key this class sends itself to keep the Start menu from opening.
        && vk != Vk.Blocker;

    private void Poll()
    {
        for (int vk = 8; vk <= 254; vk++)
        {
            if (IsPolled(vk))
            {
                bool down = IsPhysicallyDown(vk);
                // Only changes are handled, so a held key gives one key-down and no repeats.
                if (down != _polledDown[vk]) { _polledDown[vk] = down; Handle(vk, down); }
            }
        }
    }

    private nint HookProc(int nCode, nint wParam, nint lParam)
    {
        // Negative codes have to be passed on untouched.
        if (nCode < 0) return CallNextHookEx(_hook, nCode, wParam, lParam);
        Interlocked.Exchange(ref _lastEvent, Environment.TickCount64);

        // The first event after an install shows the hook is alive; logged once.
        if (_confirmAlive) { _confirmAlive = false; Info("keys: the hook sees keys"); }
        var data = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
        int message = (int)wParam;
        bool down = message is WM_KEYDOWN or WM_SYSKEYDOWN;
        bool up = message is WM_KEYUP or WM_SYSKEYUP;
        int vk = (int)data.vkCode;

        // Keys this program sent itself pass straight through.
        bool ours = (data.flags & LLKHF_INJECTED) != 0 && data.dwExtraInfo == LorraViaInjectedTag;

        // Left Ctrl with this scan code is the one Windows sends along with AltGr, not a key the user
        // pressed.
        bool altGrLeftCtrl = vk == VK_LCONTROL && data.scanCode == 0x21D;

        // Sent keys, the AltGr Ctrl, and anything that is neither a key-down nor a key-up pass on
        // without reaching the log or the machine.
        if (ours || altGrLeftCtrl || (!down && !up)) return CallNextHookEx(_hook, nCode, wParam, lParam);

        if (LogKeyEvents > 0)
        {
            LogKeyEvents--;
            // Keys the user is typing are never worth a line.
            bool typing = vk is >= 0x30 and <= 0x5A;
            Info($"key {(down ? "down" : "up")} vk={(typing ? "(typing key)" : $"0x{vk:X2}")} " +
                 $"scan=0x{(typing ? 0 : data.scanCode):X} injected={(data.flags & LLKHF_INJECTED) != 0}");
        }

        // Teaching a key needs the next key, not the one it was called for, and has to own it so that
        // nothing Settings is about to listen for has typed anything behind it.
        if (CaptureRawKeys)
        {
            try { RawKey?.Invoke(vk, down); } catch { }
            // A nonzero return swallows the key, so no window sees it while a key is being taught.
            return 1;
        }

        // While the sampler is running it carries the machine, so the hook only passes keys on.
        if (_pollTimer != 0) return CallNextHookEx(_hook, nCode, wParam, lParam);

        // Handle says whether the key is swallowed. Otherwise it goes on to the next hook.
        if (!Handle(vk, down)) return CallNextHookEx(_hook, nCode, wParam, lParam);
        return 1;
    }

    private bool Handle(int vk, bool down)
    {
        // Raised for every key before the machine decides, whether or not the machine reacts.
        try { KeySeen?.Invoke(vk, down); } catch { }

        KeyDecision decision;
        lock (_gate)
        {
            // Before a key press can start something, keys the machine still thinks are held but are
            // physically up are forgotten.
            if (down && _machine.State is TalkKeyStateMachine.Phase.Idle or TalkKeyStateMachine.Phase.WaitRelease)
                _machine.ForgetReleasedKeys(IsPhysicallyDown, vk);

            decision = down ? _machine.KeyDown(vk, DateTime.UtcNow) : _machine.KeyUp(vk, DateTime.UtcNow);
        }

        if (decision.BlockMenuActivation)
        {
            // A down and an up of the unassigned Blocker key, tagged as this program's, so it
            // comes back through the hook untouched instead of being handled.
            var inputs = new[] { Key(Vk.Blocker, false, false), Key(Vk.Blocker, true, false) };
            SendInput((uint)inputs.Length, inputs, InputSize);
        }

        if (decision.Command != TalkCommand.None)
        {
            try { Command?.Invoke(decision.Command); } catch { }
        }
        return decision.Swallow;
    }

    /// <summary>
    /// The high bit of GetAsyncKeyState is set while the key is down.
    /// </summary>
    private static bool IsPhysicallyDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    public void Dispose()
    {
        if (_thread is null) return;
        // WM_QUIT ends the loop in Run, which then unhooks on its own thread.
        PostThreadMessage(_threadId, WM_QUIT, 0, 0);
        // Waits at most 2 s. As a background thread, a hung one does not hold up exit.
        _thread.Join(TimeSpan.FromSeconds(2));
        _thread = null;
    }

    /// <summary>
    /// Field order and sizes follow the native MSG, which GetMessage fills in.
    /// </summary>
    private struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public POINT pt;
    }

    [DllImport("user32.dll")] private static extern int GetMessage(out MSG msg, nint hWnd, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG msg);
    [DllImport("user32.dll")] private static extern nint DispatchMessage(ref MSG msg);
    [DllImport("user32.dll")] private static extern bool PostThreadMessage(uint threadId, uint msg, nint wParam, nint lParam);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
}
