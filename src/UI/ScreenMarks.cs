using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.IO;
using LorraVia.Native;

namespace LorraVia.UI;

/// <summary>One screenshot LorraVia took: the part of the screen you marked, as a picture.</summary>
public sealed record ScreenCapture(double Offset, byte[] Png, int Width, int Height);

/// <summary>
/// "While I talk, show me this": while you record hands-free, hold Ctrl and draw over whatever you
/// are pointing at. The marked part of the screen is captured and sent to Summer as an image.
///
/// It shows on screen, so it has to stay out of everything it captures: the window is excluded from
/// capture, and it owns none of the input.
/// </summary>
public sealed class ScreenMarks
{
    /// <summary>
    /// Compared against the mark's bounding box in physical pixels. A mark is dropped only when
    /// both its width and its height fall under this.
    /// </summary>
    const double MinMarkSize = 12;     // too small to mean anything, so it is ignored
    /// <summary>
    /// Pixels added on every side of the mark's bounding box before capturing, then clamped to the
    /// monitor.
    /// </summary>
    const double Padding = 12;         // screens are never marked flush to the edge

    /// <summary>
    /// Draws the marks over one monitor: one window per monitor, shown while marks are being made.
    /// </summary>
    sealed class OverlayWindow : Window
    {
        /// <summary>
        /// One shared instance for every overlay and mark. Freezing makes it read-only, so it can
        /// be shared across elements and windows.
        /// </summary>
        static readonly SolidColorBrush Red = Frozen(Color.FromRgb(0xEF, 0x44, 0x44));

        readonly Win32.RECT _monitor;
        /// <summary>
        /// Not hit-testable, so the canvas and everything on it never takes the mouse.
        /// </summary>
        readonly Canvas _canvas = new() { IsHitTestVisible = false };
        readonly System.Windows.Shapes.Rectangle _tint;
        readonly Border _frame;
        readonly System.Windows.Shapes.Polyline _current;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool SetWindowPos(nint hWnd, nint after, int x, int y, int cx, int cy, uint flags);

        public OverlayWindow(Win32.RECT monitor)
        {
            _monitor = monitor;
            // An alpha of 0x0F is 15/255, about 6% black. It is enough to show that marking is on
            // without hiding what is underneath.
            _tint = new System.Windows.Shapes.Rectangle { Fill = new SolidColorBrush(Color.FromArgb(0x0F, 0, 0, 0)), Visibility = Visibility.Collapsed };
            // An alpha of 0x99 is 153/255, about 60% opacity.
            _frame = new Border { BorderBrush = new SolidColorBrush(Color.FromArgb(0x99, 0xEF, 0x44, 0x44)), BorderThickness = new Thickness(4), Visibility = Visibility.Collapsed };
            _current = new System.Windows.Shapes.Polyline { Stroke = Red, StrokeThickness = 3, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };

            // WPF only accepts AllowsTransparency together with WindowStyle.None, and only before
            // the window is shown.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            // Showing the overlay must not take focus from the app you are pointing at.
            ShowActivated = false;
            ResizeMode = ResizeMode.NoResize;
            Title = "LorraVia marks";

            _canvas.Children.Add(_tint);
            _canvas.Children.Add(_frame);
            _canvas.Children.Add(_current);
            Content = _canvas;

            // The window handle exists only from this event on. The styles and the placement below
            // need it.
            SourceInitialized += (_, _) =>
            {
                nint h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                // Tool window keeps it out of the taskbar and Alt+Tab. No-activate keeps focus
                // where it was. Transparent plus layered lets clicks fall through to the app
                // below.
                Win32.SetWindowLong(h, Win32.GWL_EXSTYLE,
                    Win32.GetWindowLong(h, Win32.GWL_EXSTYLE) | Win32.WS_EX_TOOLWINDOW | Win32.WS_EX_NOACTIVATE | Win32.WS_EX_TRANSPARENT | Win32.WS_EX_LAYERED);
                // This keeps the red lines out of every screen capture, including the
                // CopyFromScreen in Capture, so pictures never show the marks.
                SetWindowDisplayAffinity(h, Win32.WDA_EXCLUDEFROMCAPTURE);
                // The value -1 places it topmost. Placement uses physical pixels from the monitor
                // rectangle, bypassing WPF's DIP layout. For example, a 1920-wide monitor at Left
                // 1920 gives x 1920, cx 1920.
                SetWindowPos(h, new IntPtr(-1), _monitor.Left, _monitor.Top, _monitor.Right - _monitor.Left, _monitor.Bottom - _monitor.Top, Win32.SWP_NOACTIVATE);
            };
            // ActualWidth and ActualHeight are known only after layout, so sizing waits for
            // Loaded.
            Loaded += (_, _) => Layout();
        }

        static SolidColorBrush Frozen(Color color)
        {
            SolidColorBrush brush = new(color);
            brush.Freeze();
            return brush;
        }

        void Layout()
        {
            _tint.Width = _frame.Width = ActualWidth;
            _tint.Height = _frame.Height = ActualHeight;
        }

        /// <summary>Marking shows a dim wash over the screen and a frame around it, so you can see you are aiming somewhere.</summary>
        public void SetMarking(bool marking)
        {
            // Sizes again each time, so the wash and frame follow any change to the window's size
            // since Loaded.
            Layout();
            _tint.Visibility = _frame.Visibility = marking ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>The line you are drawing right now, updated a few dozen times a second.</summary>
        public void SetTrail(System.Collections.Generic.IReadOnlyList<Win32.POINT> trail)
        {
            // The trail is in screen pixels. The whole collection is rebuilt on each call.
            _current.Points = Local(trail);
        }

        /// <summary>Shows the finished line where it was drawn, fading out over half a second.</summary>
        public void AddMark(System.Collections.Generic.IReadOnlyList<Win32.POINT> points, int number)
        {
            PointCollection local = Local(points);

            Canvas mark = new();
            mark.Children.Add(new System.Windows.Shapes.Polyline { Points = local, Stroke = Red, StrokeThickness = 3, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });

            // A number, so the transcript can say which part of the screen it is about.
            if (local.Count > 0)
            {
                Border badge = new()
                {
                    Width = 22,
                    Height = 22,
                    CornerRadius = new CornerRadius(11),
                    Background = Red,
                    Child = new TextBlock
                    {
                        Text = number.ToString(),
                        Foreground = Brushes.White,
                        FontWeight = FontWeights.Bold,
                        FontSize = 12,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                };
                // The badge is 22 wide, so minus 11 centres it on the top-left corner of the
                // mark's bounding box. For example, a leftmost x of 100 puts the badge at 89 to
                // 111.
                Canvas.SetLeft(badge, local.Min(p => p.X) - 11);
                Canvas.SetTop(badge, local.Min(p => p.Y) - 11);
                mark.Children.Add(badge);
            }

            _canvas.Children.Add(mark);

            // After the 500 ms fade the mark is removed, so finished marks never pile up in the
            // canvas.
            DoubleAnimation vanish = new(1, 0, TimeSpan.FromMilliseconds(500));
            vanish.Completed += (_, _) => _canvas.Children.Remove(mark);
            mark.BeginAnimation(OpacityProperty, vanish);
        }

        /// <summary>Screen coordinates to window coordinates, which are measured in device-independent units.</summary>
        PointCollection Local(System.Collections.Generic.IReadOnlyList<Win32.POINT> points)
        {
            // The horizontal scale is used for both axes. For example, at 150%, screen point
            // (2020, 300) on a monitor at Left 1920, Top 0 becomes (66.7, 200).
            double s = VisualTreeHelper.GetDpi(this).DpiScaleX;
            PointCollection local = new(points.Count);
            foreach (Win32.POINT p in points)
            {
                local.Add(new Point((p.X - _monitor.Left) / s, (p.Y - _monitor.Top) / s));
            }
            return local;
        }
    }

    public const string Explanation =
        "While you talk hands-free (talk key + Space), hold Control and draw around part of your screen. " +
        "Summer gets a picture of just that part, so it knows what you mean. " +
        "LorraVia only sees your screen while you hold Control, never in the background.";

    /// <summary>
    /// One overlay per monitor. They are created on the first mark and closed only in End.
    /// </summary>
    readonly List<OverlayWindow> _windows = [];
    /// <summary>
    /// Each capture is a task started when the mark finishes. Finish hands the list to the
    /// recording.
    /// </summary>
    readonly List<Task<ScreenCapture?>> _captures = [];
    /// <summary>
    /// Updated on every key event, armed or not, so the shortcut state stays accurate.
    /// </summary>
    readonly HashSet<int> _down = [];                        // virtual keys that are physically down right now
    /// <summary>
    /// 1000 / 60 is about 16.7 ms, roughly one sample per frame.
    /// </summary>
    readonly DispatcherTimer _sampler = new(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(1000.0 / 60.0) };
    readonly List<Win32.POINT> _trail = [];
    bool _marking;
    bool _shortcut;                                          // Control went into a shortcut: no mark until every key is up
    /// <summary>
    /// Subtracted from DateTime.UtcNow, so callers must pass a UTC time.
    /// </summary>
    DateTime _recordingStart;

    /// <summary>
    /// Whether screenshots are allowed to leave the machine as well as be taken. Read only when a
    /// capture is about to happen, so it can be set at any time before (or during) a recording.
    /// </summary>
    public Func<bool?> Allowed { get; set; } = () => true;

    /// <summary>
    /// A mark was made while screenshots were not allowed: whoever listens may ask, and take it with CaptureNow.
    /// </summary>
    internal event Action<Win32.RECT, double>? ConsentNeeded;

    /// <summary>
    /// Called once consent is given for a mark held back by ConsentNeeded.
    /// </summary>
    internal void CaptureNow(Win32.RECT area, double offset)
    {
        if (!IsArmed) return;   // only while a recording that asked for marks is running
        // Runs off the calling thread, like the capture in FinishMark.
        _captures.Add(Task.Run(() => Capture(area, offset)));
    }

    public bool IsArmed { get; private set; }            // whether a recording is listening for these
    /// <summary>
    /// Counts captures started, including ones whose task may still return null.
    /// </summary>
    public int Count => _captures.Count;

    public ScreenMarks()
    {
        _sampler.Tick += (_, _) => Sample();
    }

    /// <summary>Adds the cursor to the line while marking, but only when it has moved.</summary>
    void Sample()
    {
        Win32.GetCursorPos(out Win32.POINT p);
        // Holding the cursor still adds nothing, so the trail only grows with movement.
        if (_trail.Count > 0 && _trail[^1].X == p.X && _trail[^1].Y == p.Y) return;
        _trail.Add(p);
        // Every overlay gets the whole trail. Each maps it to its own monitor, so a line crossing
        // monitors draws on both.
        foreach (OverlayWindow w in _windows) w.SetTrail(_trail);
    }

    /// <summary>
    /// A recording asks for screenshots: from now until Finish or End, holding the screen-mark key lets
    /// you draw, and releasing it takes a picture of what was marked.
    /// </summary>
    public void Begin(DateTime recordingStart)
    {
        // A new recording never inherits windows, captures or a half-drawn mark from the last one.
        End();
        IsArmed = true;
        _recordingStart = recordingStart;
        // Starts from no keys down. A key held across Begin has its later release ignored, because
        // removing it does nothing.
        _down.Clear();
    }

    /// <summary>The screenshots taken since Begin, for the recording that asked for them.</summary>
    public List<Task<ScreenCapture?>> Finish()
    {
        // Copied before End clears the list.
        List<Task<ScreenCapture?>> captures = [.. _captures];
        End();
        return captures;
    }
    public void End()
    {
        IsArmed = false;
        // Runs before the windows close, because CancelMark still updates them.
        CancelMark();
        foreach (OverlayWindow w in _windows) w.Close();
        _windows.Clear();
        _captures.Clear();
    }

    public void OnKey(int vk, bool down)
    {
        if (down) _down.Add(vk); else _down.Remove(vk);
        // The shortcut flag clears only once every key is up. Releasing just the other key while
        // Ctrl stays down therefore starts no mark.
        if (_down.Count == 0) _shortcut = false;
        if (!IsArmed) return;

        // Held means only Control keys are down: one Ctrl, or both Ctrls. Ctrl+C is not held.
        bool held = !_shortcut && _down.Count > 0 && _down.All(k => k is Win32.VK_LCONTROL or Win32.VK_RCONTROL);

        if (held && !_marking) StartMark();
        else if (!held && _marking)
        {
            // Another key pressed while Control is still down makes it a shortcut, not a mark.
            bool another = _down.Any(k => k is Win32.VK_LCONTROL or Win32.VK_RCONTROL);
            // Reached when a non-Control key joined while Ctrl was still down. If every key was
            // released instead, the mark is finished.
            if (another) { CancelMark(); _shortcut = true; }
            else FinishMark();
        }
    }

    void StartMark()
    {
        _marking = true;
        _trail.Clear();
        // The trail starts where the cursor was at the press, so it has a point even before the
        // first sampler tick.
        Win32.GetCursorPos(out Win32.POINT p);
        _trail.Add(p);
        ShowWindows();
        foreach (OverlayWindow w in _windows) w.SetMarking(true);
        _sampler.Start();
    }

    void CancelMark()
    {
        // Called from End whether or not a mark is in progress.
        if (!_marking) return;
        _sampler.Stop();
        _marking = false;
        _trail.Clear();
        // Passing the now-empty trail clears the line being drawn.
        foreach (OverlayWindow w in _windows) { w.SetTrail(_trail); w.SetMarking(false); }
    }

    void FinishMark()
    {
        _sampler.Stop();
        _marking = false;

        // Copied because _trail is cleared next and the overlays are handed the empty list.
        List<Win32.POINT> points = [.. _trail];
        _trail.Clear();
        foreach (OverlayWindow w in _windows) { w.SetTrail(_trail); w.SetMarking(false); }
        if (points.Count == 0) return;

        int left = points.Min(p => p.X), top = points.Min(p => p.Y);
        int right = points.Max(p => p.X), bottom = points.Max(p => p.Y);
        // A thin stroke still counts. For example, 8 × 300 is kept, while 8 × 8 is dropped.
        if (right - left < MinMarkSize && bottom - top < MinMarkSize) return;   // a stray key tap

        // Clamped at zero, so a start time after now never gives a negative offset.
        double offset = Math.Max(0, (DateTime.UtcNow - _recordingStart).TotalSeconds);     // seconds into the recording

        // One more than the captures started so far. Marks held back for consent do not advance
        // it.
        int number = _captures.Count + 1;
        foreach (OverlayWindow w in _windows) w.AddMark(points, number);
        Platform.Log.Info($"screen marks: mark {number}, {right - left}x{bottom - top} px at {offset:0.0} s");

        // Take the picture from the monitor the mark is on, not the whole desktop: the point is to show
        // the model exactly what was pointed at, at full resolution.
        nint monitor = Win32.MonitorFromPoint(new Win32.POINT { X = (left + right) / 2, Y = (top + bottom) / 2 }, Win32.MONITOR_DEFAULTTONEAREST);
        // GetMonitorInfo requires cbSize to be set to the struct size.
        Win32.MONITORINFO info = new() { cbSize = Marshal.SizeOf<Win32.MONITORINFO>() };
        Win32.GetMonitorInfo(monitor, ref info);
        // The box grows by Padding on each side and is clamped to the monitor under the mark's
        // centre. For example, left 5 on a monitor at Left 0 gives max(0, -7) = 0. Any part of a
        // mark on another monitor is cut off.
        Win32.RECT area = new()
        {
            Left = Math.Max(info.rcMonitor.Left, left - (int)Padding),
            Top = Math.Max(info.rcMonitor.Top, top - (int)Padding),
            Right = Math.Min(info.rcMonitor.Right, right + (int)Padding),
            Bottom = Math.Min(info.rcMonitor.Bottom, bottom + (int)Padding),
        };
        // Only an explicit true captures. Null (not decided) and false hand the area to
        // ConsentNeeded, and no picture is taken here.
        if (Allowed() != true)
        {
            ConsentNeeded?.Invoke(area, offset);
            return;
        }

        // Off the input thread: keys stop being notified while a hook is busy.
        _captures.Add(Task.Run(() => Capture(area, offset)));
    }

    /// <summary>The given part of the screen as a PNG, or null if it is empty or could not be taken.</summary>
    internal static ScreenCapture? Capture(Win32.RECT area, double offset)
    {
        try
        {
            // An empty or inverted area returns null before any bitmap is made.
            int w = area.Right - area.Left;
            int height = area.Bottom - area.Top;
            if (w <= 0 || height <= 0) return null;

            using System.Drawing.Bitmap bitmap = new(w, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap))
            {
                // Reads screen pixels at physical coordinates into the bitmap's origin.
                g.CopyFromScreen(area.Left, area.Top, 0, 0, new System.Drawing.Size(w, height), System.Drawing.CopyPixelOperation.SourceCopy);
            }
            using MemoryStream png = new();
            bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            // ToArray copies the bytes out before the stream is disposed.
            return new ScreenCapture(offset, png.ToArray(), w, height);
        }
        catch (Exception ex) { Platform.Log.Error("Screenshot", ex); return null; }
    }

    /// <summary>A picture of the whole monitor the window is on, or of the primary monitor when there is no window.</summary>
    public static ScreenCapture? CaptureMonitorOf(nint window, double offset)
    {
        // With no window, point (0, 0) with DEFAULTTOPRIMARY picks the primary monitor.
        nint monitor = window == IntPtr.Zero
            ? Win32.MonitorFromPoint(new Win32.POINT(), Win32.MONITOR_DEFAULTTOPRIMARY)
            : Win32.MonitorFromWindow(window, Win32.MONITOR_DEFAULTTONEAREST);

        Win32.MONITORINFO info = new() { cbSize = Marshal.SizeOf<Win32.MONITORINFO>() };
        // If the monitor cannot be read, there is no picture.
        if (!Win32.GetMonitorInfo(monitor, ref info)) return null;
        return Capture(info.rcMonitor, offset);
    }

    delegate bool MonitorEnumProc(nint monitor, nint dc, ref Win32.RECT rect, nint data);

    [DllImport("user32.dll")]
    static extern bool EnumDisplayMonitors(nint dc, nint clip, MonitorEnumProc proc, nint data);

    [DllImport("user32.dll")]
    public static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    void ShowWindows()
    {
        // Windows are created once per armed period. Monitors attached afterwards get an overlay
        // only after End.
        if (_windows.Count > 0) return;

        foreach (Win32.RECT monitor in Monitors())
        {
            OverlayWindow w = new(monitor);
            w.Show();
            _windows.Add(w);
        }
    }

    static List<Win32.RECT> Monitors()
    {
        List<Win32.RECT> list = [];
        // EnumDisplayMonitors calls back synchronously, so the lambda and the list live for the
        // whole enumeration. Returning true keeps it going.
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (nint m, nint _, ref Win32.RECT _, nint _) =>
        {
            Win32.MONITORINFO info = new() { cbSize = Marshal.SizeOf<Win32.MONITORINFO>() };
            if (Win32.GetMonitorInfo(m, ref info)) list.Add(info.rcMonitor);
            return true;
        }, IntPtr.Zero);
        return list;
    }
}
