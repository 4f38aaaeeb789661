using System.Windows;

namespace LorraVia.UI;

/// <summary>
/// A small card by the tray, where the icon the tip talks about is. It does not take focus, so a
/// tip that appears right after a dictation never pulls the cursor out of the app being typed in.
/// </summary>
public partial class TipWindow : Window
{
    readonly Action? _action;

    /// <summary>The person asked not to be told again (or, for a question, said no).</summary>
    public event Action? Never;

    /// <summary>Not meant to be seen: it is not placed by the tray.</summary>
    public bool Offscreen { get; set; }

    public TipWindow(string text, string? actionLabel = null, Action? action = null,
        string? heading = null, string? neverLabel = null)
    {
        InitializeComponent();
        _action = action;
        Heading.Text = heading;
        Heading.Visibility = heading == null ? Visibility.Collapsed : Visibility.Visible;
        Body.Text = text;
        ActionButton.Content = actionLabel;
        ActionButton.Visibility = actionLabel == null ? Visibility.Collapsed : Visibility.Visible;
        NeverButton.Content = neverLabel ?? "Don't show tips";
        // The height is known only once the text is laid out; kept anchored at the bottom.
        SizeChanged += (_, _) => { if (!Offscreen) PlaceByTray(); };
    }

    void PlaceByTray()
    {
        var area = SystemParameters.WorkArea;
        Left = area.Right - ActualWidth - 12;
        Top = area.Bottom - ActualHeight - 12;
    }

    void OnAction(object sender, RoutedEventArgs e)
    {
        Close();
        _action?.Invoke();
    }

    void OnNever(object sender, RoutedEventArgs e)
    {
        Close();
        Never?.Invoke();
    }

    void OnClose(object sender, RoutedEventArgs e) => Close();
}
