using System.Runtime.InteropServices;

#pragma warning disable CS0649 // the structs are filled in by Windows

namespace LorraVia.Native;

/// <summary>
/// The Windows calls the hook, the paste, the pill and the menus share, declared once so they all
/// agree on the same structs. Calls only one class needs are declared privately by that class.
/// </summary>
internal static class Win32
{
    public const int GWL_EXSTYLE = -20;
    public const int WS_EX_TRANSPARENT = 0x20;
    public const int WS_EX_TOOLWINDOW = 0x80;
    public const int WS_EX_NOACTIVATE = 0x08000000;
    public const int WS_EX_LAYERED = 0x80000;
    public const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
    public const uint SWP_NOSIZE = 0x1;
    public const uint SWP_NOZORDER = 0x4;
    public const uint SWP_NOACTIVATE = 0x10;
    public const uint MONITOR_DEFAULTTOPRIMARY = 1;
    public const uint MONITOR_DEFAULTTONEAREST = 2;

    public const int VK_LCONTROL = 0xA2;
    public const int VK_RCONTROL = 0xA3;
    public const int VK_LWIN = 0x5B;
    public const int VK_RWIN = 0x5C;
    public const int VK_INSERT = 0x2D;
    public const int VK_V = 0x56;

    /// <summary>
    /// Low-level hook calls and out-of-context WinEvent calls both arrive through the installing
    /// thread's message loop, so that thread has to pump messages.
    /// </summary>
    public const int WH_KEYBOARD_LL = 13;
    public const int WM_KEYDOWN = 0x100;
    public const int WM_KEYUP = 0x101;
    public const int WM_SYSKEYDOWN = 0x104;
    public const int WM_SYSKEYUP = 0x105;
    public const uint WM_QUIT = 0x12;
    public const uint LLKHF_INJECTED = 0x10;
    public const uint EVENT_SYSTEM_FOREGROUND = 3;
    public const uint WINEVENT_OUTOFCONTEXT = 0;

    /// <summary>
    /// Written into every key this program sends, so its own hook can tell them from the keys the
    /// person presses and let them pass ("LoVi").
    /// </summary>
    public const nint LorraViaInjectedTag = 0x4C6F5669;

    private const uint INPUT_KEYBOARD = 1;
    private const uint KEYEVENTF_EXTENDEDKEY = 0x1;
    private const uint KEYEVENTF_KEYUP = 0x2;
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    private const uint TOKEN_QUERY = 0x8;
    private const int TokenElevation = 20;

    public struct POINT { public int X, Y; }

    public struct RECT { public int Left, Top, Right, Bottom; }

    public struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    /// <summary>
    /// SendInput is given the size of this whole struct, union included.
    /// </summary>
    public struct INPUT
    {
        public uint type;
        public INPUTUNION u;
    }

    /// <summary>
    /// Both cases overlap at offset 0, so the union is as large as the bigger of the two.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct INPUTUNION
    {
        [FieldOffset(0)] public KEYBDINPUT ki;
        [FieldOffset(0)] public MOUSEINPUT mi;
    }

    public struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    /// <summary>Never sent; only here because SendInput refuses an INPUT smaller than its largest case.</summary>
    public struct MOUSEINPUT
    {
        public int dx, dy;
        public uint mouseData, dwFlags, time;
        public nint dwExtraInfo;
    }

    /// <summary>
    /// Field order follows the native struct that the hook's lParam points at.
    /// </summary>
    public struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public nint dwExtraInfo;
    }

    public delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);
    public delegate void WinEventProc(nint hook, uint eventType, nint hwnd, int idObject, int idChild, uint thread, uint time);
    public delegate void TimerProc(nint hwnd, uint message, nint id, uint time);

    /// <summary>
    /// Measured once and passed as the size to every SendInput call.
    /// </summary>
    public static readonly int InputSize = Marshal.SizeOf<INPUT>();

    /// <summary>One key going down or up, tagged as this program's own.</summary>
    public static INPUT Key(int vk, bool up, bool extended = false) => new()
    {
        type = INPUT_KEYBOARD,
        u = new INPUTUNION
        {
            ki = new KEYBDINPUT
            {
                wVk = (ushort)vk,
                dwFlags = (up ? KEYEVENTF_KEYUP : 0) | (extended ? KEYEVENTF_EXTENDEDKEY : 0),
                dwExtraInfo = LorraViaInjectedTag,
            },
        },
    };

    /// <summary>
    /// Whether the process runs as administrator: Windows drops keys and pastes sent into such a
    /// window by a normal one. Null when Windows will not say, which callers treat as elevated.
    /// </summary>
    public static bool? IsProcessElevated(uint pid)
    {
        // The least access that still allows reading the token. The result is null when even that
        // is refused or the process is gone.
        nint process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (process == 0) return null;
        try
        {
            if (!OpenProcessToken(process, TOKEN_QUERY, out nint token)) return null;
            try
            {
                // TokenElevation fills one int, nonzero when elevated. A failed query gives null
                // rather than false.
                return GetTokenInformation(token, TokenElevation, out int elevated, sizeof(int), out _)
                    ? elevated != 0
                    : null;
            }
            finally { CloseHandle(token); }
        }
        finally { CloseHandle(process); }
    }

    /// <summary>
    /// Here an answer Windows will not give counts as not elevated.
    /// </summary>
    public static bool IsCurrentProcessElevated() => IsProcessElevated((uint)Environment.ProcessId) == true;

    /// <summary>The executable behind a process id, or null when Windows will not tell.</summary>
    public static string? ProcessPath(uint pid)
    {
        nint process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (process == 0) return null;
        try
        {
            // Paths longer than 1024 characters make the query fail, which gives null.
            var buffer = new char[1024];
            // Goes in as the buffer size and comes out as the number of characters written,
            // without the terminator.
            int length = buffer.Length;
            return QueryFullProcessImageName(process, 0, buffer, ref length) ? new string(buffer, 0, length) : null;
        }
        finally { CloseHandle(process); }
    }

    public static string WindowClass(nint hwnd)
    {
        // 256 is the longest class name Windows allows. A failed call returns 0, and so an empty
        // string.
        var buffer = new char[256];
        return new string(buffer, 0, GetClassName(hwnd, buffer, buffer.Length));
    }

    public static string WindowTitle(nint hwnd)
    {
        // One extra for the terminator GetWindowText writes. It returns the length without it.
        var buffer = new char[GetWindowTextLength(hwnd) + 1];
        return new string(buffer, 0, GetWindowText(hwnd, buffer, buffer.Length));
    }

    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);
    [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT point);
    [DllImport("user32.dll")] public static extern nint MonitorFromPoint(POINT point, uint flags);
    [DllImport("user32.dll")] public static extern nint MonitorFromWindow(nint hwnd, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern bool GetMonitorInfo(nint monitor, ref MONITORINFO info);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowLong(nint hwnd, int index);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int SetWindowLong(nint hwnd, int index, int value);
    [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")] public static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll")] public static extern uint SendInput(uint count, INPUT[] inputs, int size);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc proc, nint module, uint threadId);
    [DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] public static extern nint CallNextHookEx(nint hook, int nCode, nint wParam, nint lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern nint GetModuleHandle(string? name);
    [DllImport("user32.dll")] public static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint module, WinEventProc proc, uint processId, uint threadId, uint flags);
    [DllImport("user32.dll")] public static extern bool UnhookWinEvent(nint hook);
    [DllImport("user32.dll")] public static extern nint SetTimer(nint hwnd, nint id, uint elapse, TimerProc proc);
    [DllImport("user32.dll")] public static extern bool KillTimer(nint hwnd, nint id);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint hwnd, char[] name, int max);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint hwnd, char[] text, int max);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextLength(nint hwnd);
    [DllImport("kernel32.dll")] private static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageName(nint process, uint flags, char[] name, ref int size);
    [DllImport("advapi32.dll")] private static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("advapi32.dll")] private static extern bool GetTokenInformation(nint token, int infoClass, out int info, int length, out int returned);
}
