using System.Runtime.InteropServices;

namespace LorraVia.Native;

/// <summary>
/// Gets a window to the front. Windows calls this stealing the focus, and where it is forbidden it only
/// flashes the button. <c>AttachThreadInput</c> borrows the rights of the thread that is already in front.
/// </summary>
internal static class Foreground
{
    [DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint attach, uint attachTo, bool on);

    [DllImport("user32.dll")]
    private static extern bool BringWindowToTop(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int cmd);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    /// <summary>True only when the window ends up in front.</summary>
    public static bool Bring(nint hwnd)
    {
        if (hwnd == 0) return false;

        var before = Win32.GetForegroundWindow();
        // A window already in front counts as success without touching anything.
        if (before == hwnd) return true;

        if (IsIconic(hwnd)) ShowWindow(hwnd, 9); // restore

        var mine = GetCurrentThreadId();
        var theirs = before == 0 ? 0 : Win32.GetWindowThreadProcessId(before, out _);
        // Attaching to its own thread is skipped, and with no window in front there is no thread
        // to attach to.
        var attached = theirs != 0 && theirs != mine && AttachThreadInput(mine, theirs, true);
        try
        {
            BringWindowToTop(hwnd);
            Win32.SetForegroundWindow(hwnd);
        }
        finally
        {
            // Detached in finally, so the two input queues never stay joined.
            if (attached) AttachThreadInput(mine, theirs, false);
        }

        // The result is read back rather than taken from SetForegroundWindow.
        return Win32.GetForegroundWindow() == hwnd;
    }
}
