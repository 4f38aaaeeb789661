using System.Windows;
namespace LorraVia.UI;

/// <summary>A real dialog for things you're about to lose (unsaved text). Nothing fancier is allowed.</summary>
public partial class ConfirmWindow : Window
{
    public ConfirmWindow(string title, string body, string primary, string secondary)
    {
        InitializeComponent();
        TitleText.Text = title;
        BodyText.Text = body;
        PrimaryButton.Content = primary;
        SecondaryButton.Content = secondary;

        // Without this the window can open behind whatever app has focus.
        Loaded += (_, _) => { Activate(); PrimaryButton.Focus(); };
    }

    /// <summary>
    /// Assigning DialogResult also closes the dialog.
    /// </summary>
    private void OnPrimary(object sender, RoutedEventArgs e) => DialogResult = true;
    private void OnSecondary(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// Closing the window any other way leaves DialogResult null, which counts as false.
    /// </summary>
    public static bool Ask(string title, string body, string primary, string secondary)
        => new ConfirmWindow(title, body, primary, secondary).ShowDialog() == true;
}
