using System.Windows;
using Forms = System.Windows.Forms;

namespace LorraVia.UI;

/// <summary>
/// The icon in the notification area: where LorraVia lives when no window is open. WPF has no tray
/// icon, so it is WinForms' NotifyIcon; a click opens <see cref="TrayMenu"/> at the cursor, filled
/// with whatever was last set here, and the menu's buttons come out as this class's events.
/// </summary>
public sealed class Tray : IDisposable
{
    public enum State { Idle, Listening, Off }

    // Windows refuses a longer tooltip (NotifyIcon throws).
    const int MaxTooltip = 127;

    readonly Forms.NotifyIcon _icon;
    State _state;
    string _tooltip = "LorraVia";
    string? _account;
    string _status = "";
    string? _nextStep;
    Action? _nextAction;
    string _talkKeys = "";

    public event Action? OpenSettings;
    public event Action? ToggleListening;
    public event Action? PasteLast;
    public event Action<bool>? PauseChanged;
    public event Action? Quit;
    public event Action? OpenSummer;

    public bool Paused { get; private set; }

    public Tray()
    {
        _icon = new Forms.NotifyIcon { Icon = AppIcon(), Text = _tooltip, Visible = true };
        _icon.MouseClick += (_, _) => BuildMenu().ShowAtCursor();
    }

    /// <summary>The executable's own icon, so the tray shows what the Start menu shows. Windows'
    /// plain application icon stands in while there is no art.</summary>
    static System.Drawing.Icon AppIcon() =>
        (Environment.ProcessPath is { } exe ? System.Drawing.Icon.ExtractAssociatedIcon(exe) : null)
        ?? System.Drawing.SystemIcons.Application;

    /// <summary>Without raising <see cref="PauseChanged"/>: the caller has already done the rest.</summary>
    public void SetPaused(bool paused) => Paused = paused;

    /// <summary>Who is signed in, shown under the state in the tooltip.</summary>
    public void SetAccount(string? account)
    {
        _account = account;
        UpdateTooltip();
    }

    public void SetTalkKeyHint(string keys) => _talkKeys = keys;

    public void SetStatusLine(string status) => _status = status;

    /// <summary>The one thing that would help most right now, as a button at the top of the menu.</summary>
    public void SetNextStep(string? label, Action? action)
    {
        _nextStep = label;
        _nextAction = action;
    }

    public void SetState(State state, string tooltip)
    {
        _state = state;
        _tooltip = tooltip;
        UpdateTooltip();
    }

    public void Balloon(string title, string text) => _icon.ShowBalloonTip(5000, title, text, Forms.ToolTipIcon.None);

    /// <summary>The menu as a click would open it, left for the caller to show off screen.</summary>
    public Window BuildMenuForScreenshot()
    {
        var menu = BuildMenu();
        menu.Offscreen = true;
        return menu;
    }

    void UpdateTooltip()
    {
        var text = _account == null ? _tooltip : _tooltip + "\nSigned in as " + _account;
        _icon.Text = text.Length > MaxTooltip ? text[..MaxTooltip] : text;
    }

    TrayMenu BuildMenu()
    {
        bool listening = _state == State.Listening;
        var menu = new TrayMenu();
        menu.Fill(_status, _state != State.Off, _nextStep, listening ? "Finish" : "Start dictating",
            listening, _talkKeys, Paused);
        menu.NextStepClicked += () => _nextAction?.Invoke();
        menu.TalkClicked += () => ToggleListening?.Invoke();
        menu.PasteLastClicked += () => PasteLast?.Invoke();
        menu.OpenClicked += () => OpenSettings?.Invoke();
        menu.OpenSummerClicked += () => OpenSummer?.Invoke();
        menu.PauseClicked += () =>
        {
            Paused = !Paused;
            PauseChanged?.Invoke(Paused);
        };
        menu.QuitClicked += () => Quit?.Invoke();
        return menu;
    }

    public void Dispose() => _icon.Dispose();
}
