using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using LorraVia.Native;
using Button = System.Windows.Controls.Button;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Win32 = LorraVia.Native.Win32;

namespace LorraVia.UI;

/// <summary>
/// Floating status pill. Never activates: focus stays with the target application so paste lands correctly.
/// </summary>
public partial class PillWindow : Window
{
    const int Bars = 9;
    /// <summary>
    /// One weight per bar, so its length must equal Bars; the outer bars are drawn shorter.
    /// </summary>
    static readonly double[] BarShape = { 0.6, 0.8, 1.0, 0.9, 1.0, 0.9, 1.0, 0.8, 0.6 };

    readonly List<Rectangle> _bars = new();
    readonly float[] _levels = new float[Bars];
    readonly DispatcherTimer _waveTimer;
    readonly DispatcherTimer _hideTimer;
    readonly DispatcherTimer _clickThrough;
    float _latestLevel;
    double _phase;
    bool _working;
    bool _transparent;
    string? _notice;
    Action? _messageAction;

    /// <summary>
    /// Width of the dictation completion glyph.
    /// </summary>
    public const double DoneSize = 32;

    /// <summary>
    /// When set, the pill is not repositioned when it is shown.
    /// </summary>
    public bool Offscreen { get; set; }

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(
        nint hWnd, nint after, int x, int y, int cx, int cy, uint flags);

    /// <summary>
    /// Type 0 asks for the effective DPI, the one that follows the user's scaling setting.
    /// </summary>
    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);

    void ExcludeFromCapture()
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // WDA_EXCLUDEFROMCAPTURE: keeps the pill out of screen captures.
        ScreenMarks.SetWindowDisplayAffinity(hwnd, Win32.WDA_EXCLUDEFROMCAPTURE);
    }

    public PillWindow()
    {
        InitializeComponent();
        for (int i = 0; i < Bars; i++)
        {
            // Bars sit 4.5 apart and are 2.5 wide, so nine of them span 38.5 units.
            var bar = new Rectangle { Width = 2.5, Height = 4, RadiusX = 1.25, RadiusY = 1.25 };
            bar.SetResourceReference(Shape.FillProperty, "WaveBar");
            Canvas.SetLeft(bar, i * 4.5);
            Canvas.SetTop(bar, 6);
            Wave.Children.Add(bar);
            _bars.Add(bar);
        }

        // About 30fps: the meter is what the user watches while talking, so it must not lag behind.
        _waveTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
        _waveTimer.Tick += (_, _) => AnimateWave();

        _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        _hideTimer.Tick += (_, _) => { _hideTimer.Stop(); HidePill(); };

        // SourceInitialized is the first point where the window handle exists. The styles and
        // capture exclusion are set there, before the window is first drawn.
        SourceInitialized += (_, _) => { MakeNonActivating(); ExcludeFromCapture(); };

        // The cursor is polled only while the window is visible; the handler below starts and
        // stops the timer.
        _clickThrough = new DispatcherTimer(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(40) };
        _clickThrough.Tick += (_, _) => UpdateClickThrough();
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) _clickThrough.Start();
            else _clickThrough.Stop();
        };

        foreach (var button in new[] { CancelButton, FinishButton })
        {
            button.MouseEnter += (_, _) => ShowLabel(button);
            button.MouseLeave += (_, _) => ShowLabel(null);
        }
    }

    void ShowLabel(Button? button)
    {
        // Control-specific text belongs to its button; anything else falls back to the current notice,
        // and a button with neither gets no label rather than an empty one.
        var text = button?.Tag as string ?? _notice;
        if (text is null) { HoverLabel.Visibility = Visibility.Collapsed; return; }

        HoverText.Text = text;
        HoverLabel.Visibility = Visibility.Visible;
        // Measured at infinite size so DesiredSize is the label's natural width before layout has
        // run.
        HoverLabel.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));

        double width = HoverLabel.DesiredSize.Width;
        double centreX = button is null
            ? Pill.TranslatePoint(new Point(Pill.ActualWidth / 2, 0), Labels).X
            : button.TranslatePoint(new Point(button.ActualWidth / 2, 0), Labels).X;

        // Clamped at 0 so a wide label near the left edge stays inside the canvas.
        Canvas.SetLeft(HoverLabel, Math.Max(0, centreX - width / 2));
        Canvas.SetTop(HoverLabel, 2);
    }

    /// <summary>A standing hint for the pill, for states that are neither recording nor cancellable.</summary>
    public void SetNotice(string? text)
    {
        _notice = text;
        ShowLabel(null);
    }

    /// <summary>
    /// Passes mouse input through the window outside the pill's own bounds by toggling
    /// WS_EX_TRANSPARENT as the cursor moves.
    /// </summary>
    void UpdateClickThrough()
    {
        if (!Win32.GetCursorPos(out var screen))
        {
            return;
        }

        bool over = false;
        try
        {
            var local = Pill.PointFromScreen(new Point(screen.X, screen.Y));
            over = local.X >= 0 && local.Y >= 0 && local.X <= Pill.ActualWidth && local.Y <= Pill.ActualHeight;
        }
        catch (InvalidOperationException)
        {
            // The pill has not been laid out yet; treat the cursor as outside it.
        }

        // When the style already matches, SetWindowLong is skipped, since this runs every 40 ms.
        if (over == !_transparent)
        {
            return;
        }

        _transparent = !over;

        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        int styles = Win32.GetWindowLong(hwnd, Win32.GWL_EXSTYLE);
        Win32.SetWindowLong(hwnd, Win32.GWL_EXSTYLE, _transparent
            ? styles | Win32.WS_EX_TRANSPARENT
            : styles & ~Win32.WS_EX_TRANSPARENT);
    }

    /// <summary>Feed from audio callback; amplitude is smoothed here, peak held briefly.</summary>
    public void PushLevel(float level) => _latestLevel = MathF.Max(_latestLevel * 0.6f, level);

    public void ShowListening(bool handsFree, string? surface = null)
    {
        _hideTimer.Stop();
        Uncollapse();
        SetSurface(surface);
        Wave.Visibility = Visibility.Visible;
        _working = false;
        SetNotice(null);
        Done.Visibility = Visibility.Collapsed;
        Message.Visibility = Visibility.Collapsed;
        MessageAction.Visibility = Visibility.Collapsed;
        SetHandsFree(handsFree);
        SetCountdown(null);
        // The bars start from rest rather than from the last session's heights.
        Array.Clear(_levels);
        _waveTimer.Start();
        ShowPill();
    }

    public void SetMode(string label) => SetSurface(label);

    /// <summary>Remaining clip time. Null hides the readout; 0 leaves it for the cap message to replace.</summary>
    public void SetCountdown(int? seconds)
    {
        Countdown.Text = seconds is int s ? $"{s} s left" : "";
        Countdown.Visibility = seconds is null ? Visibility.Collapsed : Visibility.Visible;
    }

    public void SetHandsFree(bool handsFree)
    {
        // Cancel and Finish are shown in both modes.
        CancelButton.Visibility = Visibility.Visible;
        FinishButton.Visibility = Visibility.Visible;
    }

    public void SetFinishLabel(string label) => FinishButton.Tag = label;

    public void ShowWorking()
    {
        _hideTimer.Stop();
        Uncollapse();
        _working = true;
        SetNotice(null);
        Wave.Visibility = Visibility.Visible;
        // Hidden, not Collapsed, so the buttons keep their space and the pill does not shrink
        // while working.
        CancelButton.Visibility = Visibility.Hidden;
        FinishButton.Visibility = Visibility.Hidden;
        Message.Visibility = Visibility.Collapsed;
        MessageAction.Visibility = Visibility.Collapsed;
        // Only a visible readout is hidden. A collapsed one stays collapsed, so the width matches
        // what was on screen.
        if (Countdown.Visibility == Visibility.Visible)
        {
            Countdown.Visibility = Visibility.Hidden;
        }
        Done.Visibility = Visibility.Collapsed;
        _waveTimer.Start();
        ShowPill();
    }

    /// <summary>
    /// Brief status line for a success or a recoverable problem. Auto-hides. An <paramref name="action"/>
    /// turns the body into a button; it stays longer and is how the user fixes the thing the message
    /// describes, rather than being told to go and find it.
    /// </summary>
    public void ShowMessage(string text, string? actionLabel = null, Action? action = null, TimeSpan? duration = null)
    {
        _waveTimer.Stop();
        Uncollapse();
        _working = false;
        SetNotice(null);
        Wave.Visibility = Visibility.Collapsed;
        CancelButton.Visibility = Visibility.Collapsed;
        FinishButton.Visibility = Visibility.Collapsed;
        SurfaceText.Visibility = Visibility.Collapsed;
        Countdown.Visibility = Visibility.Collapsed;
        Done.Visibility = Visibility.Collapsed;
        Message.Text = text;
        Message.Visibility = Visibility.Visible;
        _messageAction = action;
        MessageAction.Content = actionLabel;
        // The button shows only when both a label and an action are given.
        MessageAction.Visibility = actionLabel is not null && action is not null ? Visibility.Visible : Visibility.Collapsed;
        ShowPill();
        // By default the message stays 3 s, or 6 s when it carries an action.
        _hideTimer.Interval = duration ?? TimeSpan.FromSeconds(action is null ? 3 : 6);
        // Stop before Start restarts the full interval even if the timer was already running.
        _hideTimer.Stop();
        _hideTimer.Start();
    }

    /// <summary>Width of the pill as currently drawn. Used to size a panel that reads as coming out of it.</summary>
    public double PillWidth => Pill.ActualWidth;

    /// <summary>Confirms the dictation was placed. Stays only as long as it takes to notice.</summary>
    public void ShowPasted()
    {
        _waveTimer.Stop();
        _working = false;
        SetNotice(null);

        // When the pill is already showing, it shrinks from its current width down to the glyph;
        // otherwise the glyph appears at its own size.
        bool held = IsVisible && Opacity > 0 && Pill.ActualWidth > DoneSize;
        double target = held ? Pill.ActualWidth : DoneSize;

        if (held)
        {
            // Root is fixed at its current width so the window does not shift while the pill
            // narrows inside it.
            Root.Width = Root.ActualWidth;
        }

        Pill.Width = target;
        Pill.Padding = new Thickness(0);
        Row.Margin = new Thickness(0);

        Wave.Visibility = Visibility.Collapsed;
        CancelButton.Visibility = Visibility.Collapsed;
        FinishButton.Visibility = Visibility.Collapsed;
        SurfaceText.Visibility = Visibility.Collapsed;
        Countdown.Visibility = Visibility.Collapsed;
        Message.Visibility = Visibility.Collapsed;
        MessageAction.Visibility = Visibility.Collapsed;
        Done.Visibility = Visibility.Visible;

        ShowPill();

        var spring = new SpringEase();
        // When not held, target equals DoneSize, so the width does not change. The glyph fades in
        // only when the pill shrinks into it.
        Pill.BeginAnimation(WidthProperty, new System.Windows.Media.Animation.DoubleAnimation(target, DoneSize, spring.SettleTime) { EasingFunction = spring });
        Done.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(held ? 0 : 1, 1, spring.SettleTime) { EasingFunction = spring });

        _hideTimer.Interval = TimeSpan.FromMilliseconds(900);
        _hideTimer.Stop();
        _hideTimer.Start();
    }

    /// <summary>Restores the pill's normal layout after it was collapsed to the completion glyph.</summary>
    void Uncollapse()
    {
        // Clearing the animations lets the local values set below take effect. A finished
        // animation's held value would otherwise override them.
        Pill.BeginAnimation(WidthProperty, null);
        Done.BeginAnimation(OpacityProperty, null);
        // NaN returns both widths to automatic sizing.
        Pill.Width = double.NaN;
        Root.Width = double.NaN;
        Pill.Padding = new Thickness(6, 0, 6, 0);
        Row.Margin = new Thickness(0, 6, 0, 6);
        Done.Opacity = 1;
    }

    public void HidePill()
    {
        _waveTimer.Stop();
        _hideTimer.Stop();
        if (!IsVisible) return;

        // Fades out rather than snapping.
        var fade = new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(120));
        // Hides only if the opacity is still 0. A ShowPill during the fade clears this animation
        // and sets 1, so the window stays up.
        fade.Completed += (_, _) => { if (Opacity == 0) Hide(); };
        BeginAnimation(OpacityProperty, fade);
    }

    void SetSurface(string? surface)
    {
        if (string.IsNullOrEmpty(surface))
        {
            SurfaceText.Visibility = Visibility.Collapsed;
            return;
        }

        SurfaceText.Text = surface;
        SurfaceText.Visibility = Visibility.Visible;
    }


    void ShowPill()
    {
        // Also true mid-fade, so an interrupted hide replays the enter animation.
        bool entering = !IsVisible || Opacity < 1;

        // The hide fade is removed first; otherwise setting Opacity to 1 has no visible effect.
        BeginAnimation(OpacityProperty, null);
        Opacity = 1;
        if (!IsVisible) Show();
        // Settle layout synchronously so the first frame of the enter already sits at its resting place.
        UpdateLayout();
        if (!Offscreen)
        {
            PlaceAtBottomOfActiveScreen();
        }

        if (entering)
        {
            // A short ease-out fade and lift.
            var ease = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
            Root.BeginAnimation(OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)) { EasingFunction = ease });
            PillLift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                new System.Windows.Media.Animation.DoubleAnimation(4, 0, TimeSpan.FromMilliseconds(150)) { EasingFunction = ease });
        }
    }

    void AnimateWave()
    {
        // The working animation scrolls at about half the listening speed.
        _phase += _working ? 0.18 : 0.35;
        // While working, a fixed low amplitude replaces the microphone level.
        float amp = _working ? 0.1f : _latestLevel;
        _latestLevel *= 0.85f;

        for (int i = 0; i < Bars; i++)
        {
            double shape = _working ? 0.5 + 0.5 * Math.Sin(_phase - i * 0.7) : 0.7 + 0.3 * Math.Sin(_phase + i * 1.1);
            // The square root lifts quiet input and the result is capped at 1. A level of 0.16
            // gives sqrt 0.4 × 1.5 = 0.6 before the bar and phase weights.
            var target = (float)(Math.Min(1, Math.Sqrt(amp) * 1.5) * BarShape[i] * shape);
            // Each frame moves a bar halfway toward its target, which smooths jumps between
            // frames.
            _levels[i] += (target - _levels[i]) * 0.5f;
            // Heights run from 4 to 14 and are centred in a 16-unit row: a 10-high bar sits at top
            // 3.
            double h = 4 + _levels[i] * 10;
            _bars[i].Height = h;
            Canvas.SetTop(_bars[i], (16 - h) / 2);
        }
    }

    void OnFinishClick(object sender, RoutedEventArgs e) => FinishClicked?.Invoke();
    void OnCancelClick(object sender, RoutedEventArgs e) => CancelClicked?.Invoke();

    void OnMessageActionClick(object sender, RoutedEventArgs e)
    {
        // The action is read before hiding and run after it. Anything the action shows then
        // cancels the fade.
        var action = _messageAction;
        HidePill();
        action?.Invoke();
    }

    public event Action? FinishClicked;
    public event Action? CancelClicked;

    void MakeNonActivating()
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        int ex = Win32.GetWindowLong(hwnd, Win32.GWL_EXSTYLE);
        // NOACTIVATE keeps focus in the target app; TOOLWINDOW keeps the pill off the taskbar and
        // Alt+Tab.
        Win32.SetWindowLong(hwnd, Win32.GWL_EXSTYLE, ex | Win32.WS_EX_NOACTIVATE | Win32.WS_EX_TOOLWINDOW);
    }

    void PlaceAtBottomOfActiveScreen()
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Follow the foreground window, not the mouse: the pill is meant to stay with what you are doing.
        var foreground = LorraVia.Native.Win32.GetForegroundWindow();
        // When there is no foreground window, or the pill itself is foreground, the cursor's
        // monitor is used. If that also fails, the pill is not moved.
        var monitor = foreground != IntPtr.Zero && foreground != hwnd
            ? LorraVia.Native.Win32.MonitorFromWindow(foreground, LorraVia.Native.Win32.MONITOR_DEFAULTTONEAREST)
            : LorraVia.Native.Win32.GetCursorPos(out var p)
                ? LorraVia.Native.Win32.MonitorFromPoint(p, LorraVia.Native.Win32.MONITOR_DEFAULTTONEAREST)
                : IntPtr.Zero;

        var info = new LorraVia.Native.Win32.MONITORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<LorraVia.Native.Win32.MONITORINFO>() };
        if (monitor == IntPtr.Zero || !LorraVia.Native.Win32.GetMonitorInfo(monitor, ref info)) return;

        // ActualWidth is in device-independent units. The monitor scale turns it into pixels: 120
        // at 150% is 180 px.
        double scale = DpiFor(monitor);
        int width = (int)Math.Round(ActualWidth * scale);
        int height = (int)Math.Round(ActualHeight * scale);
        // Centred in the work area, which leaves out the taskbar, and lifted 28 scaled units above
        // its bottom.
        int x = info.rcWork.Left + (info.rcWork.Right - info.rcWork.Left - width) / 2;
        int y = info.rcWork.Bottom - height - (int)Math.Round(28 * scale);

        // -1 is HWND_TOPMOST. With NOSIZE the zero width and height are ignored.
        SetWindowPos(hwnd, new IntPtr(-1)/*TOPMOST*/, x, y, 0, 0, Win32.SWP_NOACTIVATE | Win32.SWP_NOSIZE);
    }

    static double DpiFor(IntPtr monitor)
    {
        try
        {
            // A result of 0 means success. 96 DPI is 100% scale, so 144 gives 1.5, and any failure
            // falls back to 1.
            if (GetDpiForMonitor(monitor, 0, out uint x, out _) == 0)
            {
                return x / 96.0;
            }
        }
        catch { }
        return 1;
    }
}
