using System.Windows;
using LorraVia.Input;
using LorraVia.Native;

namespace LorraVia.Output;

/// <summary>
/// Learns the words the person has selected by copying them, because "write it again" needs the
/// text that is already there.
///
/// The selection is copied with Ctrl+C while the clipboard is snapshotted and put back afterwards,
/// which reads every app that understands a keyboard.
///
/// Terminals are excluded: there Ctrl+C could mean interrupt.
/// </summary>
public static class SelectionReader
{
    /// <summary>
    /// Matching is by exact process name or exact window class. A terminal not on this list is
    /// treated as an ordinary app and is sent Ctrl+C.
    /// </summary>
    public static bool IsTerminal(PasteTarget target) =>
        target.ProcessName is "WindowsTerminal" or "cmd" or "powershell" or "pwsh" or "warp"
            or "conhost" or "OpenConsole" or "wezterm-gui" or "mintty" or "alacritty" or "putty"
            or "kitty" or "Hyper" or "tabby"
        || target.WindowClass is "ConsoleWindowClass" or "CASCADIA_HOSTING_WINDOW_CLASS" or "mintty" or "PuTTY";

    public static async Task<string?> ReadAsync(PasteTarget target)
    {
        // Without a window handle there is nothing to compare with the foreground window, so
        // nothing is read.
        if (IsTerminal(target) || target.Window == IntPtr.Zero) return null;
        if (Win32.GetForegroundWindow() != target.Window) return null; // only read the window the person is still in

        // Waits up to 1.5 s, checking every 20 ms, for the keys that started this to be let go. If
        // any are still down after that, nothing is sent, because the shortcut would arrive
        // mangled.
        var until = DateTime.UtcNow.AddMilliseconds(1500);
        while (DateTime.UtcNow < until && AnyModifierDown()) await Task.Delay(20);
        if (AnyModifierDown()) return null;

        // Copying replaces whatever the person had on the clipboard, so it is snapshotted first
        // and put back once the copy has landed.
        var snapshot = ClipboardSnapshot.Take();
        // The sequence number changes on every clipboard write. Comparing against it shows when
        // the copy has landed without reading the clipboard on every poll.
        var before = Win32.GetClipboardSequenceNumber();

        // key by key: the modifier has to be down before the key it modifies
        Win32.INPUT[] inputs =
            [
                Win32.Key(Vk.LControl, false), Win32.Key(Vk.C, false),
                Win32.Key(Vk.C, true),         Win32.Key(Vk.LControl, true),
            ];
        Win32.SendInput((uint)inputs.Length, inputs, Win32.InputSize);

        string? selected = null;
        // The app gets about 450 ms to answer Ctrl+C. If it never writes, selected stays null,
        // which reads as nothing selected.
        var deadline = DateTime.UtcNow.AddMilliseconds(450);
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(25);
            if (Win32.GetClipboardSequenceNumber() == before) continue;
            await Task.Delay(15); // give the app a moment to finish writing the clipboard
            try { if (Clipboard.ContainsText()) selected = Clipboard.GetText(); }
            catch { /* the app held the clipboard open; treated as nothing selected */ }
            break;
        }

        // The snapshot is restored only if the clipboard was written, including by a copy that
        // landed after the deadline. An untouched clipboard still holds the person's own content.
        if (Win32.GetClipboardSequenceNumber() != before) await snapshot.RestoreAsync();

        if (string.IsNullOrWhiteSpace(selected)) return null;

        // No selection makes some editors copy the whole current line, and then every sentence
        // typed at the start of a fresh empty line would pass for words already written.
        return CopiedWholeLine(target, selected) ? null : selected;
    }

    // VS Code, Cursor and friends copy the current line with a trailing newline when nothing is
    // selected, so a clipboard that is nothing but one line ending in a newline means there was
    // no selection. A selection that itself spans lines has a newline in the middle and is kept.
    internal static bool CopiedWholeLine(PasteTarget target, string text) =>
        target.ProcessName is "Code" or "Cursor" or "Code - Insiders" or "devenv" or "Windsurf"
        && text.EndsWith('\n') && text.TrimEnd('\r', '\n').IndexOf('\n') < 0;

    // A shortcut sent with a held modifier arrives mangled with it, and Ctrl+C plus one stray
    // Alt, Shift or Win becomes a different shortcut altogether.
    private static bool AnyModifierDown()
    {
        int[] keys = [Vk.LWin, Vk.RWin, Vk.LMenu, Vk.RMenu,
                      Vk.LShift, Vk.RShift, Vk.LControl, Vk.RControl];
        // The high bit of GetAsyncKeyState is set while the key is down.
        return keys.Any(k => (Win32.GetAsyncKeyState(k) & 0x8000) != 0);
    }
}
