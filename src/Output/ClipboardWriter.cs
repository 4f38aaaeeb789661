using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using LorraVia.Native;

namespace LorraVia.Output;

/// <summary>
/// Writes the clipboard through the native calls: one memory block per
/// format, without a WPF data object.
/// </summary>
internal static class ClipboardWriter
{
    /// <summary>
    /// Standard clipboard format numbers, used directly and never registered.
    /// </summary>
    public const uint CF_UNICODETEXT = 13;
    public const uint CF_DIB = 8;

    /// <summary>One format and its bytes.</summary>
    public readonly record struct Item(uint Format, byte[] Data);

    /// <summary>Text as null-terminated UTF-16.</summary>
    public static Item Text(string text) => new(CF_UNICODETEXT, Encoding.Unicode.GetBytes(text + "\0"));

    /// <summary>A registered format whose four bytes hold a little-endian <c>DWORD</c>.</summary>
    public static Item Flag(string name, uint value) => new(RegisterClipboardFormat(name), BitConverter.GetBytes(value));

    /// <summary>
    /// Registering the same name again returns the same number, so each call here is repeatable and
    /// agrees with other processes.
    /// </summary>
    public static Item Registered(string name, byte[] data) => new(RegisterClipboardFormat(name), data);

    /// <summary>
    /// The markers that keep the content away from clipboard monitors,
    /// clipboard history and the cloud clipboard.
    /// </summary>
    public static IEnumerable<Item> Private() => new[]
    {
        Flag("ExcludeClipboardContentFromMonitorProcessing", 1),
        Flag("CanIncludeInClipboardHistory", 0),
        Flag("CanUploadToCloudClipboard", 0),
    };

    /// <summary>The picture as PNG and, where it can be decoded, as a DIB.</summary>
    public static IEnumerable<Item> Image(byte[] png)
    {
        // Formats are offered in the order they are set, so readers that take the first usable one
        // get the PNG ahead of the DIB.
        yield return Registered("PNG", png);
        if (Dib(png) is { } dib)
        {
            yield return new Item(CF_DIB, dib);
        }
    }

    /// <summary>
    /// The picture as a bottom-up 32-bit device-independent bitmap, converted
    /// to <c>bgra32</c>; null when it cannot be decoded.
    /// </summary>
    internal static byte[]? Dib(byte[] png)
    {
        try
        {
            // OnLoad decodes everything now, so the stream is not read later. Only the first frame
            // is used.
            BitmapFrame frame = BitmapDecoder.Create(new MemoryStream(png), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            FormatConvertedBitmap converted = new(frame, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            int width = converted.PixelWidth;
            int height = converted.PixelHeight;
            // Four bytes per pixel make every row a multiple of four bytes, so DIB rows need no
            // padding. For example, width 3 gives a stride of 12.
            int stride = width * 4;
            byte[] pixels = new byte[stride * height];
            converted.CopyPixels(pixels, stride, 0);

            // A 40-byte header with no color table, pixels straight after it. Fields left at zero
            // include biCompression, which means uncompressed RGB.
            byte[] dib = new byte[40 + pixels.Length];
            BitConverter.GetBytes(40).CopyTo(dib, 0);            // biSize: BITMAPINFOHEADER
            BitConverter.GetBytes(width).CopyTo(dib, 4);         // biWidth
            BitConverter.GetBytes(height).CopyTo(dib, 8);        // biHeight, positive means bottom-up
            BitConverter.GetBytes((short)1).CopyTo(dib, 12);     // planes
            BitConverter.GetBytes((short)32).CopyTo(dib, 14);    // biBitCount
            BitConverter.GetBytes(pixels.Length).CopyTo(dib, 20); // biSizeImage
            for (int y = 0; y < height; y++)
            {
                // The decoded rows run top-down and the DIB runs bottom-up. With height 3, DIB row
                // 0 takes source row 2 and DIB row 2 takes source row 0.
                Buffer.BlockCopy(pixels, (height - 1 - y) * stride, dib, 40 + y * stride, stride);
            }
            return dib;
        }
        catch
        {
            return null; // The PNG alone still goes onto the clipboard
        }
    }

    /// <summary>
    /// Empties the clipboard and writes one memory block per format. Returns
    /// false when the clipboard cannot be opened or emptied, or a block cannot
    /// be handed over.
    /// </summary>
    public static bool TryWrite(IReadOnlyCollection<Item> items)
    {
        // An owner window is passed because a clipboard opened without one cannot take data after
        // it is emptied.
        if (!OpenClipboard(Owner))
        {
            return false;
        }
        try
        {
            // Emptying drops every earlier format and makes the owner window the clipboard owner.
            if (!EmptyClipboard())
            {
                return false;
            }
            // An empty list leaves the clipboard empty; the snapshot restore relies on this to
            // empty it again.
            foreach ((uint format, byte[] data) in items)
            {
                // At least one byte, so an empty item still gets a block that can be locked.
                IntPtr memory = GlobalAlloc(GMEM_MOVEABLE, (nuint)Math.Max(1, data.Length));
                if (memory == IntPtr.Zero)
                {
                    // Any failure inside the loop returns false with the formats already set left
                    // on the clipboard.
                    return false;
                }
                IntPtr locked = GlobalLock(memory);
                if (locked == IntPtr.Zero)
                {
                    GlobalFree(memory);
                    return false;
                }
                System.Runtime.InteropServices.Marshal.Copy(data, 0, locked, data.Length);
                GlobalUnlock(memory);

                // If the clipboard accepts the block, the system owns it now:
                // freeing it afterwards would hand the next reader a freed block.
                if (SetClipboardData(format, memory) == IntPtr.Zero)
                {
                    GlobalFree(memory);
                    return false;
                }
            }
            return true;
        }
        finally
        {
            // Runs on every return, including the early ones, so this method never leaves the
            // clipboard open.
            CloseClipboard();
        }
    }

    /// <summary>
    /// A window belongs to the thread that created it, so each thread keeps its own owner. It
    /// starts at zero on each thread.
    /// </summary>
    [ThreadStatic] private static nint _owner;
    private const uint GMEM_MOVEABLE = 2;

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(uint exStyle, string className, string title, uint style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsWindow(nint window);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(nint owner);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool EmptyClipboard();

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetClipboardData(uint format, IntPtr memory);

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern uint RegisterClipboardFormat(string name);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalAlloc(uint flags, nuint bytes);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalLock(IntPtr memory);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalUnlock(IntPtr memory);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalFree(IntPtr memory);

    /// <summary>
    /// A message-only <c>STATIC</c> window of this thread that owns the
    /// clipboard while it is written; created again when it is gone.
    /// </summary>
    private static IntPtr Owner
    {
        get
        {
            // Created again if the window was destroyed, so a stale handle is never passed to
            // OpenClipboard.
            if (_owner == IntPtr.Zero || !IsWindow(_owner))
            {
                _owner = CreateWindowEx(
                    0,
                    "STATIC",
                    "LorraVia clipboard",
                    0,
                    0, 0, 0, 0,
                    new IntPtr(-3), // HWND_MESSAGE keeps it off the desktop
                    IntPtr.Zero,
                    IntPtr.Zero,
                    IntPtr.Zero);
            }
            return _owner;
        }
    }
}

/// <summary>The window a paste goes to, with its process and window class.</summary>
public sealed record PasteTarget(
    IntPtr Window,
    uint ProcessId,
    string ProcessName,
    string WindowClass,
    string Title)
{
    /// <summary>Whether the target is a remote-desktop client.</summary>
    public bool IsRemoteDesktop => RemoteDesktops.Contains(ProcessName);

    /// <summary>
    /// Whether the target is a terminal, by process or by window class;
    /// images are pasted there as file paths.
    /// </summary>
    public bool IsTerminal
    {
        get
        {
            bool byProcess = Terminals.Contains(ProcessName);
            bool byClass = WindowClass is "ConsoleWindowClass" or "CASCADIA_HOSTING_WINDOW_CLASS" or "mintty";
            return byProcess || byClass;
        }
    }

    private static readonly HashSet<string> RemoteDesktops = new(StringComparer.OrdinalIgnoreCase)
    {
        "parsecd", "parsec", "mstsc", "msrdc", "AnyDesk", "TeamViewer", "rustdesk", "vncviewer", "tvnviewer",
        "Moonlight", "SRFeature", "Splashtop", "remoting_desktop", "RemoteDesktopManager", "NoMachine", "nxplayer",
    };

    private static readonly HashSet<string> Terminals = new(StringComparer.OrdinalIgnoreCase)
    {
        "WindowsTerminal", "conhost", "cmd", "powershell", "pwsh", "mintty", "alacritty", "wezterm-gui", "Hyper", "Tabby", "warp", "putty", "kitty",
    };

    /// <summary>The foreground window and its process, as the paste target.</summary>
    public static PasteTarget Capture()
    {
        IntPtr window = Win32.GetForegroundWindow();
        Win32.GetWindowThreadProcessId(window, out uint processId);
        string? path = Win32.ProcessPath(processId);
        return new PasteTarget(
            window,
            processId,
            path is null ? "" : Path.GetFileNameWithoutExtension(path),
            Win32.WindowClass(window),
            Win32.WindowTitle(window));
    }
}
