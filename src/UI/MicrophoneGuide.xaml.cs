/*
 * Walks the user through turning on each microphone access switch that MicrophoneAccess reports as
 * off, listed as numbered steps. The static Show keeps at most one window open through _open,
 * reusing it when present. A half-second timer polls IsBlocked: while access is blocked it
 * rebuilds the steps, and otherwise it moves to the success panel, raises Granted and closes
 * shortly after.
 */
using System.Windows;
using LorraVia.Platform;

namespace LorraVia.UI;

/// <summary>
/// Teaches the sequence Windows uses for desktop microphone access: every level has to be on.
/// </summary>
public partial class MicrophoneGuide : Window
{
    /// <summary>
    /// The single open instance; the Closed handler set in Show clears it, so IsOpen reads false
    /// once the window closes.
    /// </summary>
    static MicrophoneGuide? _open;

    readonly System.Windows.Threading.DispatcherTimer _watch = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Set by ShowDone so that later ticks of _watch do nothing, since the timer keeps running
    /// until Close stops it.
    /// </summary>
    bool _done;

    /// <summary>Raised when microphone access is granted.</summary>
    public static event Action? Granted;

    /// <summary>Opens the guide unless one is already showing. Returns whichever instance is in use.</summary>
    public static MicrophoneGuide Show(bool openSettings = true)
    {
        // Settings opens before the reuse check, so a second call still brings the Settings page
        // forward.
        if (openSettings)
        {
            OpenSettings();
        }

        if (_open is not null)
        {
            _open.Refresh();
            return _open;
        }

        _open = new MicrophoneGuide();
        _open.Closed += (_, _) => _open = null;
        ((Window)_open).Show();
        return _open;
    }

    public static bool IsOpen => _open is not null;

    public MicrophoneGuide()
    {
        InitializeComponent();
        Refresh();
        Loaded += (_, _) => PlaceBesideSettings();
        _watch.Tick += (_, _) => Watch();
        _watch.Start();
        Closed += (_, _) => _watch.Stop();
    }

    void Refresh()
    {
        var off = MicrophoneAccess.SwitchesOff();
        // With no switch off, the steps and picture label keep their previous content.
        if (off.Count == 0)
        {
            return;
        }

        // Steps are numbered from 1 in the order SwitchesOff returns them; two switches off give
        // steps 1 and 2.
        Steps.ItemsSource = off.Select((s, i) => new
        {
            Number = i + 1,
            Text = s switch
            {
                MicrophoneAccess.Switch.Device
                    => $"Turn on “{MicrophoneAccess.Label(s)}” at the top.",
                MicrophoneAccess.Switch.Apps
                    => $"Turn on “{MicrophoneAccess.Label(s)}”.",
                _
                    => $"Turn on “{MicrophoneAccess.Label(s)}”. It is near the bottom of the page.",
            },
        }).ToList();

        // The page for the last switch is the one to open.
        PictureLabel.Text = MicrophoneAccess.Label(off[^1]);
    }

    void Watch()
    {
        if (_done)
        {
            return;
        }

        if (MicrophoneAccess.IsBlocked())
        {
            Refresh();
            return;
        }

        ShowDone(close: true);
    }

    /// <summary>Shows the success state.</summary>
    public void ShowDone(bool close = true)
    {
        _done = true;
        StepsPanel.Visibility = Visibility.Collapsed;
        DonePanel.Visibility = Visibility.Visible;
        Log.Info("microphone: allowed");

        // A throwing handler is only logged, so closing still goes ahead.
        try { Granted?.Invoke(); }
        catch (Exception ex) { Log.Error("Microphone granted", ex); }

        if (!close)
        {
            return;
        }

        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.6) };
        timer.Tick += (_, _) => { timer.Stop(); Close(); };
        timer.Start();
    }

    void PlaceBesideSettings()
    {
        var work = SystemParameters.WorkArea;
        Left = work.Right - ActualWidth - 8;
        // Centred vertically, raised 80, never higher than 16 below the work area top; work height
        // 1000 and window height 400 give 1000-400=600, 600/2=300, 300-80=220.
        Top = work.Top + Math.Max(16, (work.Height - ActualHeight) / 2 - 80);
    }

    /// <summary>Opens the microphone privacy page in Settings.</summary>
    internal static void OpenSettings()
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:privacy-microphone") { UseShellExecute = true }); }
        catch { }
    }

    void OnOpenSettings(object sender, RoutedEventArgs e) => OpenSettings();
    void OnClose(object sender, RoutedEventArgs e) => Close();
}
