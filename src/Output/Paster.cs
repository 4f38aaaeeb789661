using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using LorraVia.Input;
using LorraVia.Native;
using LorraVia.Platform;

namespace LorraVia.Output;

/// <summary>Puts the result into the focused window: clipboard, synthesized Ctrl+V, restore.</summary>
public static class Paster
{
    /// <summary>
    /// Clipboard first, paste second, then the earlier clipboard content is
    /// put back.
    ///
    /// Pasting is skipped when the focused window is not the one dictation
    /// began in, or when the target runs with more privileges than this
    /// process: the text then goes onto the clipboard, unless the window
    /// changed and the clipboard already holds something.
    /// </summary>
    public static async Task<PasteOutcome> PasteAsync(string text, PasteTarget target)
    {
        // Empty text ends here, before the clipboard is read or changed.
        if (string.IsNullOrEmpty(text))
        {
            return PasteOutcome.Failed;
        }

        IntPtr foreground = Win32.GetForegroundWindow();
        Win32.GetWindowThreadProcessId(foreground, out uint foregroundProcess);
        // The same process counts as the same window, so a paste into another window of that app
        // still goes ahead. Process 0 never matches, so an unresolved foreground does not count as
        // the target.
        bool sameWindow = foreground == target.Window || (foregroundProcess == target.ProcessId && foregroundProcess != 0);
        // Only paste when our token is at least as privileged as the target; a
        // target whose elevation cannot be read counts as elevated.
        bool blockedByIntegrity =
            !Win32.IsCurrentProcessElevated() &&
            target.ProcessId != 0 &&
            Win32.IsProcessElevated(target.ProcessId) != false;
        if (!sameWindow || blockedByIntegrity)
        {
            string reason = blockedByIntegrity
                ? "paste: " + target.ProcessName + " runs as administrator, copied instead"
                : $"paste: the window changed ({target.ProcessName} -> {Path.GetFileNameWithoutExtension(Win32.ProcessPath(foregroundProcess) ?? "?")}), copied instead";
            Log.Info(reason);
            // When the window changed and the clipboard holds something, that
            // content is left alone.
            if (!blockedByIntegrity && !ClipboardIsEmpty())
            {
                return PasteOutcome.NotPasted;
            }
            // This copy is meant to stay, so it is written without the privacy markers and may
            // show in clipboard history.
            return await SetClipboardTextAsync(text, excludeFromHistory: false)
                ? PasteOutcome.Copied
                : PasteOutcome.Failed;
        }

        // The snapshot is taken only once a paste will follow, and before the dictation overwrites
        // the clipboard.
        ClipboardSnapshot snapshot = ClipboardSnapshot.Take();
        if (!await SetClipboardTextAsync(text))
        {
            return PasteOutcome.Failed;
        }

        // Read right after our own write: any later write by anyone changes this number.
        uint ourSequence = Win32.GetClipboardSequenceNumber();

        // Modifiers still held from a hotkey would combine with the synthesized keys into another
        // shortcut. After two seconds the paste goes ahead anyway.
        await WaitForModifiersReleasedAsync(TimeSpan.FromSeconds(2));
        if (target.IsRemoteDesktop)
        {
            // Remote desktops get a moment before the keystroke.
            await Task.Delay(250);
        }
        SendPasteKeys(target);

        // Apps read the clipboard after receiving Ctrl+V. Remote desktops need longer:
        // the local app pastes, then the remote side must request the clipboard again.
        await Task.Delay(target.IsRemoteDesktop ? 1200 : 450);

        // Put the clipboard back only when nobody copied something meanwhile — otherwise we'd overwrite the user.
        if (Win32.GetClipboardSequenceNumber() == ourSequence)
        {
            await snapshot.RestoreAsync();
        }
        // Pasted means the keys were sent; nothing here confirms that the target read the
        // clipboard.
        return PasteOutcome.Pasted;
    }

    /// <summary>
    /// Replays a visual dictation: each segment gets the clipboard for itself,
    /// in turn, followed by its own paste. One restore at the end, not one per
    /// segment: restoring in between would take the clipboard away from a
    /// target still reading. The whole thing runs against the window the
    /// dictation began in and stops when that window loses the focus or when
    /// the caller asks it to.
    /// </summary>
    public static async Task<PasteOutcome> PasteVisualAsync(
        IReadOnlyList<VisualDictation.Part> parts,
        IReadOnlyList<byte[]> pngs,
        IReadOnlyList<string> paths,
        string plainText,
        PasteTarget target,
        Func<bool> shouldContinue)
    {
        // Same privilege rule as in PasteAsync.
        if (Win32.IsCurrentProcessElevated() == false && target.ProcessId != 0 && Win32.IsProcessElevated(target.ProcessId) != false)
        {
            // No snapshot is taken: the plain text only goes onto the clipboard.
            return await SetClipboardTextAsync(plainText, excludeFromHistory: false) ? PasteOutcome.Copied : PasteOutcome.Failed;
        }

        // No snapshot is taken and no keys are sent; the whole plain text is only copied.
        if (!IsInFront(target))
        {
            return await SetClipboardTextAsync(plainText, excludeFromHistory: false) ? PasteOutcome.Copied : PasteOutcome.Failed;
        }

        ClipboardSnapshot snapshot = ClipboardSnapshot.Take();
        await WaitForModifiersReleasedAsync(TimeSpan.FromSeconds(2));

        int done = 0;
        try
        {
            for (int i = 0; i < parts.Count; i++)
            {
                // Checked before each segment, so a cancel or focus change stops the run between
                // pastes and never undoes one already made.
                if (!shouldContinue() || !IsInFront(target))
                {
                    break;
                }
                // Segments are separated by a space, so a word and the picture
                // next to it do not run together.
                string before = i > 0 ? " " : "";
                // With three text parts a, b and c, the writes are "a ", " b " and " c".
                string after = i < parts.Count - 1 ? " " : "";
                bool ok;
                int settle;
                switch (parts[i])
                {
                    case VisualDictation.Part.Text text:
                        ok = await SetClipboardTextAsync(before + text.Value + after);
                        // The reader must have the text before the next segment
                        // takes the clipboard.
                        settle = 120;
                        break;
                    // A terminal gets the picture's file path instead of the picture.
                    case VisualDictation.Part.Image image when target.IsTerminal && image.Index < paths.Count:
                        ok = await SetClipboardTextAsync(before + paths[image.Index] + after);
                        settle = 120;
                        break;
                    case VisualDictation.Part.Image image when image.Index < pngs.Count:
                        ok = await SetClipboardImageAsync(pngs[image.Index]);
                        // A picture takes the reader longer to fetch.
                        settle = 450;
                        break;
                    // A part that matches no case gets no paste and is not counted, so the run
                    // then ends as Failed.
                    default:
                        continue;
                }
                if (!ok)
                {
                    // The write already retried for its full time budget; later segments are not
                    // attempted.
                    break;
                }

                if (target.IsRemoteDesktop)
                {
                    await Task.Delay(250);
                    // This replaces the settle time of every kind of segment.
                    settle = 1000; // a remote desktop reads the clipboard later
                }
                SendPasteKeys(target);
                await Task.Delay(settle);
                done++;
            }
        }
        finally
        {
            // Give the last reader time before the clipboard is put back, also
            // after a cancel.
            await Task.Delay(300);
            // Runs after an exception as well. The restore comes first, so a plain-text fallback
            // below is written after it and stays on the clipboard.
            await snapshot.RestoreAsync();
        }

        // Nothing was pasted, so the whole plain text is copied and the dictation is not lost.
        if (done == 0)
        {
            return await SetClipboardTextAsync(plainText, excludeFromHistory: false) ? PasteOutcome.Copied : PasteOutcome.Failed;
        }
        // A partial run counts as Failed.
        return done == parts.Count ? PasteOutcome.Pasted : PasteOutcome.Failed;
    }

    private static bool IsInFront(PasteTarget target)
    {
        IntPtr foreground = Win32.GetForegroundWindow();
        Win32.GetWindowThreadProcessId(foreground, out uint foregroundProcess);
        // Same test as the sameWindow check in PasteAsync.
        return foreground == target.Window || (foregroundProcess == target.ProcessId && foregroundProcess != 0);
    }

    private static Task<bool> SetClipboardImageAsync(byte[] png)
    {
        // A pasted picture carries the privacy markers, like pasted text.
        return WriteClipboardAsync([.. ClipboardWriter.Image(png), .. ClipboardWriter.Private()]);
    }

    /// <summary>Retries while another app owns the clipboard for a moment.</summary>
    internal static async Task<bool> WriteClipboardAsync(IReadOnlyCollection<ClipboardWriter.Item> items)
    {
        System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        int attempt = 0;
        // Each TryWrite opens and closes the clipboard itself, so the loop only waits between
        // attempts. The first ten retries wait 10 ms, then 40 ms, within a 2.5 s budget.
        while (clock.ElapsedMilliseconds < 2500)
        {
            if (ClipboardWriter.TryWrite(items))
            {
                if (attempt > 0)
                {
                    Log.Info($"paste: the clipboard was busy for {clock.ElapsedMilliseconds} ms");
                }
                return true;
            }
            await Task.Delay(attempt < 10 ? 10 : 40);
            attempt++;
        }
        Log.Info("paste: the clipboard stayed busy (" + ClipboardHolder() + " holds it)");
        return false;
    }

    /// <summary>Who is holding the clipboard open right now, for the log.</summary>
    private static string ClipboardHolder()
    {
        // Zero also comes back when the clipboard is open without a window.
        IntPtr holder = GetOpenClipboardWindow();
        if (holder == IntPtr.Zero)
        {
            return "nobody now";
        }
        Win32.GetWindowThreadProcessId(holder, out uint holderProcess);
        string? path = Win32.ProcessPath(holderProcess);
        return path is null ? "an app" : Path.GetFileNameWithoutExtension(path);
    }

    [DllImport("user32.dll")]
    private static extern IntPtr GetOpenClipboardWindow();

    /// <summary>
    /// Whether the clipboard holds no formats at all; an unreadable clipboard
    /// counts as not empty. GUI thread only.
    /// </summary>
    public static bool ClipboardIsEmpty()
    {
        try
        {
            System.Windows.IDataObject? content = System.Windows.Clipboard.GetDataObject();
            // A null data object and one with no formats both count as empty.
            return content is null || content.GetFormats(false).Length == 0;
        }
        catch
        {
            return false; // unreadable is not empty
        }
    }

    /// <summary>Puts the text on the clipboard only, without paste keys, snapshot or privacy markers.</summary>
    public static Task<bool> CopyAsync(string text) => SetClipboardTextAsync(text, excludeFromHistory: false);

    /// <summary>
    /// Sends the paste keys through <c>SendInput</c>: Shift+Insert for mintty
    /// and PuTTY-style terminals, Ctrl+V everywhere else.
    /// </summary>
    private static void SendPasteKeys(PasteTarget target)
    {
        // Both the window class and the process name are checked, since either one can identify
        // these terminals.
        Win32.INPUT[] keys = target.WindowClass is "mintty" or "PuTTY" or "KiTTY"
                             || target.ProcessName is "mintty" or "putty"
            // These terminals paste with left Shift+Insert.
            ? new[]
            {
                Win32.Key(Vk.LShift, false, false),
                Win32.Key(Win32.VK_INSERT, false, true),
                Win32.Key(Win32.VK_INSERT, true, true),
                Win32.Key(Vk.LShift, true, false),
            }
            // Everything else pastes with left Ctrl+V.
            : [
                Win32.Key(Vk.LControl, false, false),
                Win32.Key(Win32.VK_V, false, false),
                Win32.Key(Win32.VK_V, true, false),
                Win32.Key(Vk.LControl, true, false),
            ];
        // All four key events go in one call, so other input is not inserted between them.
        Win32.SendInput((uint)keys.Length, keys, Win32.InputSize);
    }

    private static async Task WaitForModifiersReleasedAsync(TimeSpan max)
    {
        DateTime until = DateTime.UtcNow + max;
        while (DateTime.UtcNow < until)
        {
            if (!IsDown(Win32.VK_LWIN) && !IsDown(Win32.VK_RWIN) &&
                !IsDown(Vk.LMenu) && !IsDown(Vk.RMenu) &&
                !IsDown(Vk.LShift) && !IsDown(Vk.RShift) && !IsDown(Vk.LControl) && !IsDown(Vk.RControl))
            {
                return;
            }
            await Task.Delay(25);
        }
    }

    /// <summary>
    /// The high bit is set while the key is down right now.
    /// </summary>
    private static bool IsDown(int vk) => (Win32.GetAsyncKeyState(vk) & 0x8000) != 0;

    /// <summary>
    /// Privacy markers by default: text put there only for a paste stays out of history and
    /// monitors. Copies meant to stay pass false.
    /// </summary>
    private static Task<bool> SetClipboardTextAsync(string text, bool excludeFromHistory = true)
    {
        List<ClipboardWriter.Item> items = [ClipboardWriter.Text(text)];
        if (excludeFromHistory)
        {
            items.AddRange(ClipboardWriter.Private());
        }
        return WriteClipboardAsync(items);
    }
}

/// <summary>
/// The clipboard's content in the formats that can be put back: taken before
/// a paste, written back through the native calls after it, with the WPF data
/// object as the fallback.
/// </summary>
internal sealed class ClipboardSnapshot
{
    /// <summary>The snapshot with known content, for tests.</summary>
    internal static ClipboardSnapshot Of(params (string Format, object Data)[] items)
    {
        ClipboardSnapshot snapshot = new();
        // The test content goes in as given; _wasEmpty keeps its default.
        snapshot._items.AddRange(items);
        return snapshot;
    }

    /// <summary>
    /// Only these formats are kept. Anything else on the clipboard is gone after the restore.
    /// </summary>
    private static readonly string[] Formats =
    [
        System.Windows.DataFormats.UnicodeText,
        System.Windows.DataFormats.Text,
        System.Windows.DataFormats.Rtf,
        System.Windows.DataFormats.Html,
        System.Windows.DataFormats.CommaSeparatedValue,
        System.Windows.DataFormats.FileDrop,
        System.Windows.DataFormats.Bitmap,
        "PNG",
        "image/png",
    ];

    private readonly List<(string Format, object Data)> _items = [];

    /// <summary>
    /// Tells an empty clipboard apart from one whose content could not be read; both leave _items
    /// empty.
    /// </summary>
    private bool _wasEmpty;

    /// <summary>Reads the clipboard; failures just produce an empty snapshot.</summary>
    public static ClipboardSnapshot Take()
    {
        ClipboardSnapshot snapshot = new();
        try
        {
            System.Windows.IDataObject? content = System.Windows.Clipboard.GetDataObject();
            if (content is null)
            {
                snapshot._wasEmpty = true;
                return snapshot;
            }

            // Only the formats actually stored, without the ones WPF could convert to.
            HashSet<string> present = [.. content.GetFormats(false)];
            snapshot._wasEmpty = present.Count == 0;
            foreach (string format in Formats)
            {
                if (!present.Contains(format)) continue;
                try
                {
                    object? data = content.GetData(format, false);
                    // Streams are copied now, while the content is still
                    // readable; the restore works from these copies.
                    if (data is System.IO.MemoryStream live)
                    {
                        data = new System.IO.MemoryStream(live.ToArray());
                    }
                    if (data is not null)
                    {
                        snapshot._items.Add((format, data));
                    }
                }
                catch
                {
                    // An unreadable format must not lose the others
                }
            }
        }
        catch
        {
            // Existing content is then replaced without a restore
        }
        return snapshot;
    }

    /// <summary>Writes the snapshot back, through the native calls where possible.</summary>
    public async Task RestoreAsync()
    {
        try
        {
            // No items and not empty means Take failed, or none of the listed formats could be
            // read.
            if (_items.Count == 0)
            {
                if (_wasEmpty)
                {
                    // The clipboard was empty before: empty it again.
                    await Paster.WriteClipboardAsync([]);
                }
                // Unreadable content that existed: leave whatever is there now
                return;
            }

            // Null when some item is neither a string nor a stream.
            List<ClipboardWriter.Item>? raw = Raw();
            if (raw is not null)
            {
                // Native, like the publish, and awaited.
                await Paster.WriteClipboardAsync(raw);
                return;
            }

            System.Windows.DataObject restored = new();
            foreach ((string format, object data) in _items)
            {
                restored.SetData(format, data);
            }
            // copy: true keeps the content on the clipboard after this process exits.
            System.Windows.Clipboard.SetDataObject(restored, copy: true);
        }
        catch
        {
            // A failed restore leaves the dictation on the clipboard
        }
    }

    /// <summary>
    /// The snapshot in <c>SetClipboardData</c>'s terms: one block per format.
    /// Text is written as Unicode, other strings as UTF-8 under their
    /// registered names, streams with their own bytes. Null when some content
    /// is neither — the caller then falls back to the data object.
    /// </summary>
    internal List<ClipboardWriter.Item>? Raw()
    {
        List<ClipboardWriter.Item> raw = new();
        // Both text formats are written as Unicode text, so the second would
        // overwrite the first: the ANSI text is only written when no Unicode
        // text was taken.
        bool keepsUnicode = _items.Exists(item => item.Format == System.Windows.DataFormats.UnicodeText);
        foreach ((string format, object data) in _items)
        {
            if (format == System.Windows.DataFormats.UnicodeText && data is string unicode)
            {
                raw.Add(ClipboardWriter.Text(unicode));
            }
            else if (format == System.Windows.DataFormats.Text && data is string text)
            {
                if (!keepsUnicode)
                {
                    raw.Add(ClipboardWriter.Text(text));
                }
            }
            else if (data is string registered)
            {
                // Terminated with a null character, like the Unicode text.
                raw.Add(ClipboardWriter.Registered(RegisteredName(format), System.Text.Encoding.UTF8.GetBytes(registered + "\0")));
            }
            else if (data is System.IO.MemoryStream bytes)
            {
                // Written under the format's own name with the stream's bytes unchanged.
                raw.Add(ClipboardWriter.Registered(format, bytes.ToArray()));
            }
            else
            {
                // One such item sends the whole snapshot to the data-object fallback, so a mix of
                // formats is never half restored natively.
                return null; // Other data cannot be written as a block
            }
        }
        return raw;
    }

    /// <summary>The clipboard's registered names for WPF's format names.</summary>
    private static string RegisteredName(string format) => format switch
    {
        _ when format == System.Windows.DataFormats.Html => "HTML Format",
        _ when format == System.Windows.DataFormats.Rtf => "Rich Text Format",
        _ when format == System.Windows.DataFormats.CommaSeparatedValue => "Csv",
        _ => format,
    };
}
