/*
 * Shows a searchable list of actions for the current context and runs the chosen one. The result
 * is shown as editable text, or the bar closes once the action has handed its text over, or a new
 * list of choices replaces the current one. The constructor fills the labels and the full item
 * list from the context. Refresh filters that list on every query change and adds a
 * free-instruction item. RunSelectedAsync runs an item through the runner and holds its
 * cancellation source in _running while it is in flight. Deactivation and Escape check _running
 * and _closing, so a running request is not dropped by a focus change, and CloseBar signals it to
 * stop.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Collections.Generic;
using System.Linq;
using LorraVia.Actions;
using LorraVia.Native;
namespace LorraVia.UI;

/// <summary>
/// The universal command bar (Alfred/Raycast, but for writing): every insertion, enhancement and
/// open-app action in one searchable list. Runs only when summoned; closes when it loses focus.
/// </summary>
public partial class CommandBar : Window
{
    private readonly ActionContext _context;
    private readonly ActionRunner _runner;
    /// <summary>
    /// Called with the result text only after CloseBar, by the Apply and Copy handlers
    /// respectively.
    /// </summary>
    private readonly Func<string, Task> _apply;
    private readonly Func<string, Task> _copy;
    /// <summary>
    /// Full unfiltered list for the current view; Refresh filters it, and a Choose outcome or a
    /// screenshot replaces it.
    /// </summary>
    private List<CommandItem> _all = new();
    /// <summary>
    /// Non-null only while RunSelectedAsync awaits an action; doubles as the busy flag that blocks
    /// a second run, stops Deactivated from closing and makes Escape cancel.
    /// </summary>
    private CancellationTokenSource? _running;
    /// <summary>
    /// Set once by CloseBar so the Deactivated event raised while closing, and every other close
    /// path, do nothing further.
    /// </summary>
    private bool _closing;

    public CommandBar(ActionContext context, ActionRunner runner,
                      Func<string, Task> apply, Func<string, Task> copy,
                      bool forScreenshot = false)
    {
        InitializeComponent();
        _context = context;
        _runner = runner;
        _apply = apply;
        _copy = copy;

        AppName.Text = string.IsNullOrEmpty(context.AppDisplayName) ? "" : context.AppDisplayName;
        AppName.Visibility = string.IsNullOrEmpty(context.AppDisplayName) ? Visibility.Collapsed : Visibility.Visible;

        if (context.HasSelection)
        {
            // N0 groups thousands in the current culture, e.g. 12345 shows as 12,345 in English
            // cultures.
            SelectionLabel.Text = $"Selected text · {context.Selection.Length:N0} characters";
            SelectionPreview.Text = context.Selection.Trim();
            ApplyButton.Content = "Replace";
        }
        else
        {
            SelectionLabel.Text = "No text selected";
            SelectionPreview.Text = "Type or say what to write. It goes where your cursor is.";
            ApplyButton.Content = "Insert";
        }

        // false here selects the starting list; a Choose outcome later reloads it with its own
        // Board value.
        _all = runner.ItemsFor(context, false);
        // A null from the runner becomes an empty label rather than a null Text.
        PasteLastKeys.Text = runner.PasteLastKeys ?? "";
        Refresh();

        // A screenshot instance is filled but never positioned, focused or wired to close on focus
        // loss or keys.
        if (forScreenshot) return;
        // Positioning waits for Loaded because it needs the window handle and a measured
        // ActualWidth.
        Loaded += (_, _) =>
        {
            PlaceOnActiveScreen();
            ForceForeground();
            Query.Focus();
        };
        // Losing focus closes the bar, except while an action is in flight, so switching away does
        // not drop a running request.
        Deactivated += (_, _) => { if (!_closing && _running == null) CloseBar(); };
        // Preview phase, so Escape and Ctrl+C reach the window before a focused TextBox handles
        // them.
        PreviewKeyDown += OnWindowKeyDown;
    }

    [DllImport("user32.dll")]
    static extern bool SetWindowPos(nint hWnd, nint after, int x, int y, int cx, int cy, uint flags);

    // Opens on the screen the user is working on — the other end of the overlay's follow logic.
    private void PlaceOnActiveScreen()
    {
        var bar = new WindowInteropHelper(this).Handle;
        // Prefer the monitor of the window the bar was summoned for; with no target window, use
        // the monitor nearest the bar itself.
        var monitor = _context.Target.Window != nint.Zero
            ? Win32.MonitorFromWindow(_context.Target.Window, Win32.MONITOR_DEFAULTTONEAREST)
            : Win32.MonitorFromWindow(bar, Win32.MONITOR_DEFAULTTONEAREST);

        var info = new Win32.MONITORINFO { cbSize = Marshal.SizeOf<Win32.MONITORINFO>() };
        // If the monitor cannot be read, the bar stays where WPF placed it.
        if (!Win32.GetMonitorInfo(monitor, ref info)) return;

        // SetWindowPos works in device pixels, so the DIP width is multiplied by the DPI scale: at
        // 150% a 600-DIP bar is 900 pixels wide.
        var scale = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
        var width = (int)(ActualWidth * scale);
        // Centred in the work area: a 1920-wide area with a 900-pixel bar gives left 510.
        var left = info.rcWork.Left + (info.rcWork.Right - info.rcWork.Left - width) / 2;
        // A fifth of the way down, e.g. 208 pixels below the top of a 1040-high work area.
        var top = info.rcWork.Top + (info.rcWork.Bottom - info.rcWork.Top) / 5;   // upper third, like Spotlight
        // NOSIZE ignores the zero size, NOZORDER keeps the stacking order, and NOACTIVATE leaves
        // activation to ForceForeground, which runs next.
        SetWindowPos(bar, nint.Zero, left, top, 0, 0, Win32.SWP_NOZORDER | Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE);
    }

    private void ForceForeground()
    {
        LorraVia.Native.Foreground.Bring(new WindowInteropHelper(this).Handle); // steals focus even from GPU-rendered apps
        // Activate afterwards makes WPF treat the window as active so Query can take keyboard
        // focus.
        Activate();
    }

    private void Refresh()
    {
        // Trimmed, so a query of only spaces counts as empty and shows the full list and the
        // placeholder.
        var q = Query.Text.Trim();
        Placeholder.Visibility = q.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Case-insensitive substring match on the name or, when present, the detail; items without
        // a detail match on name only.
        var visible = q.Length == 0
            ? _all
            : _all.Where(i => i.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                              (i.Detail?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)).ToList();

        var shown = new List<CommandItem>(visible);
        if (q.Length > 0)
        {
            // Any non-empty query also offers its own text as a free instruction, first (and so
            // selected) when nothing matches, otherwise last.
            var ask = CommandItem.FreeInstruction(q, _context.HasSelection);
            if (visible.Count == 0) shown.Insert(0, ask);   // nothing matches → make asking the default
            else shown.Add(ask);
        }

        List.ItemsSource = shown;
        // Selects the first enabled row, or -1 when none is enabled, which makes RunSelectedAsync
        // return at once.
        List.SelectedIndex = shown.FindIndex(i => i.Enabled);
    }

    private void OnQueryChanged(object sender, TextChangedEventArgs e) => Refresh();

    private void OnQueryKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            // Arrows move the list selection while focus stays in the query box; Enter starts the
            // run without awaiting it, and its errors are caught inside RunSelectedAsync.
            case Key.Down: Move(1); e.Handled = true; break;
            case Key.Up: Move(-1); e.Handled = true; break;
            case Key.Enter: _ = RunSelectedAsync(); e.Handled = true; break;
        }
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            // Escape steps back one level: cancel a running action, else leave the result view,
            // else close.
            if (_running != null) _running.Cancel();   // cancel a request that's still in flight
            else if (ResultPanel.Visibility == Visibility.Visible) ShowList();
            else CloseBar();
            return;
        }

        if (ResultPanel.Visibility == Visibility.Visible
            && e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control && Result.SelectionLength == 0)
        {
            // Let Ctrl+C copy a highlighted bit; otherwise copy everything.
            e.Handled = true;
            // Goes through OnCopyClick, so the bar closes before the full text reaches the copy
            // delegate.
            OnCopyClick(this, new RoutedEventArgs());
        }
    }

    // Enter = apply in the result view (the TextBox is focusable, so the window never sees it).
    private void OnResultKeyDown(object sender, KeyEventArgs e)
    {
        // Only a bare Enter applies; Enter with any modifier is left to the TextBox.
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
        {
            e.Handled = true;
            OnApplyClick(this, new RoutedEventArgs());
        }
    }

    private void Move(int delta)
    {
        if (List.Items.Count == 0) return;
        var index = List.SelectedIndex;
        // Wraps in either direction and skips disabled rows for at most one full lap; with 3 items
        // at index 2 and delta 1, (2+1+3)%3 = 0.
        for (int step = 0; step < List.Items.Count; step++)
        {
            // Adding Count keeps the left side non-negative when delta is -1, e.g. index 0 of 3
            // items gives 2.
            index = (index + delta + List.Items.Count) % List.Items.Count;
            if (List.Items[index] is CommandItem { Enabled: true }) break;
        }
        List.SelectedIndex = index;
        List.ScrollIntoView(List.SelectedItem);
    }

    private void OnListDoubleClick(object sender, MouseButtonEventArgs e) => _ = RunSelectedAsync();

    private async void OnPasteLastClick(object sender, RoutedEventArgs e)
    {
        // Closes first, then runs with no token because this run is not tracked in _running and
        // outlives the bar.
        CloseBar();
        await _runner.RunAsync(ActionRunner.PasteLastItem(null), _context, CancellationToken.None);
    }

    private async Task RunSelectedAsync()
    {
        // No selection, a disabled row or a run already in flight does nothing, so a repeated
        // Enter or a double-click cannot start a second request.
        if (List.SelectedItem is not CommandItem item || !item.Enabled || _running != null) return;
        _running = new CancellationTokenSource();
        SetBusy(true, $"{item.Name}…");

        try
        {
            // The token is cancelled by Escape or by CloseBar.
            var outcome = await _runner.RunAsync(item, _context, _running.Token);
            switch (outcome)
            {
                case ActionOutcome.Text text:
                    ShowResult(item.Name, text.Value);
                    break;
                case ActionOutcome.Done done:
                    CloseBar();              // refocuses the editor; the action handed the text over
                    if (done.Message is not null) _runner.Notify(done.Message);
                    break;
                case ActionOutcome.Choose choose:
                    // Loads the new list with the outcome's Board flag. Clearing Text raises
                    // OnQueryChanged, but Refresh is still called because no change event fires if
                    // the query was already empty.
                    _all = _runner.ItemsFor(_context, choose.Board);
                    Query.Text = "";
                    Refresh();
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            // Errors and cancellations keep the bar open and show the reason in the status line.
            SetBusy(false, "Cancelled.");
        }
        catch (Exception err)
        {
            SetBusy(false, err.Message);
        }
        finally
        {
            // Cleared in finally so the next run, Escape and Deactivated see the idle state; the
            // spinner is hidden here when no branch hid it, e.g. after Choose.
            _running?.Dispose();
            _running = null;
            if (Busy.Visibility == Visibility.Visible) SetBusy(false);
        }
    }

    // Lets a caption screenshot show a list of choices without running an action.
    internal void ShowChoicesForScreenshot(List<CommandItem> items)
    {
        // Replaces the list directly, without running the runner.
        _all = items;
        Refresh();
    }

    // Lets a caption screenshot show the result view without pretending an enhancement came back.
    internal void ShowResultForScreenshot(string title, string text) => ShowResult(title, text);

    private void ShowResult(string title, string text)
    {
        ResultTitle.Text = title;
        Result.Text = text;
        // Swaps the list for the editable result; ShowList reverses each of these steps.
        ListArea.Visibility = Visibility.Collapsed;
        ResultPanel.Visibility = Visibility.Visible;
        EnterHint.Text = _context.HasSelection ? "Replace" : "Insert";
        EscHint.Text = "Back";
        // Hides the spinner and turns the status line into the new-line hint.
        SetBusy(false, "Shift + Enter for a new line");
        Result.Focus();
        // Caret goes at the end so typing continues after the result.
        Result.CaretIndex = Result.Text.Length;
    }

    private void ShowList()
    {
        ResultPanel.Visibility = Visibility.Collapsed;
        ListArea.Visibility = Visibility.Visible;
        EnterHint.Text = "Run";
        EscHint.Text = "Close";
        SetBusy(false, "Uses your Summer credits");
        Query.Focus();
    }

    private void SetBusy(bool busy, string? status = null)
    {
        Busy.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // A null status leaves the current text, as the finally block in RunSelectedAsync relies
        // on.
        if (status is not null) Status.Text = status;
        // Disabling Query while busy stops typing from refiltering the list mid-run.
        Query.IsEnabled = !busy;
        // The endless spin starts only on entering busy; when busy ends, the spinner is hidden
        // through its visibility.
        if (busy) BusySpin.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 360,
                TimeSpan.FromMilliseconds(800)) { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
    }

    private async void OnApplyClick(object sender, RoutedEventArgs e)
    {
        // The text is read before CloseBar; the delegate is awaited only once the bar has closed.
        var text = Result.Text;
        CloseBar();
        await _apply(text);
    }

    private async void OnCopyClick(object sender, RoutedEventArgs e)
    {
        var text = Result.Text;
        CloseBar();
        await _copy(text);
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => ShowList();

    private void CloseBar()
    {
        if (_closing) return;
        _closing = true;
        // Signals any in-flight run to stop, so its await in RunSelectedAsync can end with
        // OperationCanceledException.
        _running?.Cancel();
        Close();
    }
}
