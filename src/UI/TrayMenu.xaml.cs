using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using LorraVia.Native;

namespace LorraVia.UI;

/// <summary>
/// The small, simple menu behind the tray: status, what LorraVia does, and what
/// it is bound to. It appears at the cursor and closes the instant it loses focus,
/// because a tray menu that lingers is a bug. <see cref="Offscreen"/> keeps it open while it
/// is not meant to be seen.
/// </summary>
public partial class TrayMenu : Window
{
    private const int VK_LBUTTON = 0x01;
    private const int VK_RBUTTON = 0x02;
    private const int HWND_TOPMOST = -1;

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(nint hWnd, nint after, int x, int y, int cx, int cy, uint flags);

    public event Action? NextStepClicked;
    public event Action? TalkClicked;
    public event Action? PasteLastClicked;
    public event Action? OpenClicked;
    public event Action? OpenSummerClicked;
    public event Action? PauseClicked;
    public event Action? QuitClicked;

    /// <summary>Not meant to be seen: it neither closes on losing focus nor watches for clicks outside.</summary>
    public bool Offscreen { get; set; }

    private readonly DispatcherTimer _outside = new() { Interval = TimeSpan.FromMilliseconds(50) };

    public TrayMenu()
    {
        InitializeComponent();

        // Keep the window out of Alt+Tab, like a tray menu should be.
        SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(this).Handle;
            int ex = Win32.GetWindowLong(handle, Win32.GWL_EXSTYLE);
            // OR'd into the existing style to keep its other bits; the handle exists only from
            // SourceInitialized on.
            Win32.SetWindowLong(handle, Win32.GWL_EXSTYLE, ex | Win32.WS_EX_TOOLWINDOW);
        };

        Deactivated += (_, _) => { if (!Offscreen) Close(); };

        // Focus is one road to a closed menu and not always a reliable one. Polling the button state
        // against the bounds is dumb and cannot lose, while a focus race can strand an invisible one.
        _outside.Tick += (_, _) => CloseOnClickOutside();
        // Offscreen is read here once, at load; the poll itself does not check it.
        Loaded += (_, _) => { if (!Offscreen) _outside.Start(); };
        // Stopped on close so a later tick cannot call Close again.
        Closed += (_, _) => _outside.Stop();
        KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };
    }

    /// <summary>Put everything there is to say into the menu before it is shown.</summary>
    public void Fill(string status, bool ready, string? nextStep, string talkLabel,
        bool listening, string talkKeys, bool paused)
    {
        StatusLine.Text = status;
        Dot.SetResourceReference(Shape.FillProperty, ready ? "Success" : "Warning");

        NextStepText.Text = nextStep ?? "";
        // Only null hides the row; an empty string leaves it visible and blank.
        NextStep.Visibility = nextStep != null ? Visibility.Visible : Visibility.Collapsed;

        TalkText.Text = talkLabel;
        // A check while it is listening is a promise to stop the second time it is pressed.
        TalkIcon.Glyph = listening
            ? "M20 6 9 17l-5-5"
            : "M12 19v3 M19 10v2a7 7 0 0 1 -14 0 v-2 M12,2 H12 A3,3 0 0 1 15,5 V12 A3,3 0 0 1 12,15 H12 A3,3 0 0 1 9,12 V5 A3,3 0 0 1 12,2 Z";
        TalkKeys.Text = talkKeys;
        PauseSwitch.IsChecked = paused;
    }

    /// <summary>Open at the mouse cursor, on whichever monitor that is.</summary>
    public void ShowAtCursor()
    {
        // Shown transparent first so layout yields ActualWidth and ActualHeight before placing,
        // with nothing seen at the default position.
        Opacity = 0;
        Show();
        UpdateLayout();

        Win32.GetCursorPos(out var cursor);
        var monitor = Win32.MonitorFromPoint(cursor, Win32.MONITOR_DEFAULTTONEAREST);
        var screen = new Win32.MONITORINFO { cbSize = Marshal.SizeOf<Win32.MONITORINFO>() };
        Win32.GetMonitorInfo(monitor, ref screen);

        // Converts DIPs to device pixels, the units of the cursor and the work area: a 280-DIP
        // menu at 150% is 420 px wide. The scale is the window's current one.
        var scale = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
        int width = (int)(ActualWidth * scale);
        int height = (int)(ActualHeight * scale);

        // Centred on the cursor and above it, kept inside the work area of that monitor.
        int left = Math.Clamp(cursor.X - width / 2, screen.rcWork.Left, screen.rcWork.Right - width);
        // Centred horizontally with its bottom edge at the cursor, then clamped to the work area:
        // cursor.X 100 and width 300 give -50, moved to the work area's left edge.
        int top = Math.Clamp(cursor.Y - height, screen.rcWork.Top, screen.rcWork.Bottom - height);

        var handle = new WindowInteropHelper(this).Handle;
        // SWP_NOSIZE makes the zero size ignored; only position and topmost change.
        SetWindowPos(handle, new IntPtr(HWND_TOPMOST), left, top, 0, 0, Win32.SWP_NOSIZE);
        LorraVia.Native.Foreground.Bring(handle);
        // Activation is what later lets Deactivated fire and close the menu.
        Activate();

        var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120));
        BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>A click anywhere outside the menu's rectangle closes it. Esc does too. The mouse
    /// buttons are polled rather than taken from focus, which is not reliable enough to bet on.</summary>
    private void CloseOnClickOutside()
    {
        // The high bit means the button is down at this instant.
        bool pressed = (Win32.GetAsyncKeyState(VK_LBUTTON) & 0x8000) != 0
                    || (Win32.GetAsyncKeyState(VK_RBUTTON) & 0x8000) != 0;
        if (!pressed || !Win32.GetCursorPos(out var pt)) return;

        // PointFromScreen brings the device-pixel cursor into the window's DIPs to compare against
        // ActualWidth and ActualHeight; a press on the menu itself leaves it open.
        var inside = PointFromScreen(new System.Windows.Point(pt.X, pt.Y));
        if (inside.X < 0 || inside.Y < 0 || inside.X > ActualWidth || inside.Y > ActualHeight)
            Close();
    }

    private void Run(Action? action)
    {
        // Closed before the action runs, so nothing the action shows is covered by the topmost
        // menu.
        Close();
        action?.Invoke();
    }

    private void OnNextStep(object sender, RoutedEventArgs e) => Run(NextStepClicked);
    private void OnTalk(object sender, RoutedEventArgs e) => Run(TalkClicked);
    private void OnPasteLast(object sender, RoutedEventArgs e) => Run(PasteLastClicked);
    private void OnOpen(object sender, RoutedEventArgs e) => Run(OpenClicked);
    private void OnOpenSummer(object sender, RoutedEventArgs e) => Run(OpenSummerClicked);
    private void OnQuit(object sender, RoutedEventArgs e) => Run(QuitClicked);

    private void OnPause(object sender, RoutedEventArgs e)
    {
        // The menu stays open so the switch can be seen to flip.
        PauseSwitch.IsChecked = !PauseSwitch.IsChecked.GetValueOrDefault();
        // GetValueOrDefault above treats an indeterminate switch as off, so the first press turns
        // it on.
        PauseClicked?.Invoke();
    }
}
