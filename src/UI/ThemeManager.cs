using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace LorraVia.UI;

/// <summary>
/// Light or dark, for every window at once. App.xaml holds the light brushes; this swaps them for
/// their dark values in the application's resources, and every DynamicResource follows. The choice
/// is, in order: forced for screenshots, the Summer app's own appearance (so the two look alike),
/// or Windows' app theme.
/// </summary>
public sealed class ThemeManager : IDisposable
{
    const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    static readonly Dictionary<string, string> DarkColors = new()
    {
        ["Ink"] = "#ECEDEF",
        ["Muted"] = "#9AA0A6",
        ["Secondary"] = "#C4C7CC",
        ["Success"] = "#3FB950",
        ["Warning"] = "#E3A008",
        ["BorderSubtle"] = "#3A3D42",
        ["IconBrush"] = "#D1D5DB",
        ["WaveBar"] = "#FFFFFF",
        ["Paper"] = "#202124",
        ["Canvas"] = "#2A2B2F",
        ["Hover"] = "#34363B",
        ["Line"] = "#44474D",
        ["Pill"] = "#2B2B2B",
        ["PillLine"] = "#4A4A4A",
        ["Cta"] = "#F0782D",
        ["CtaText"] = "#FFFFFF",
    };

    readonly Dispatcher _ui = Application.Current.Dispatcher;
    // The light brushes as App.xaml defines them, to put back when leaving dark.
    readonly Dictionary<string, object> _light = DarkColors.Keys.ToDictionary(k => k, k => Application.Current.Resources[k]);
    string? _engine;
    bool? _forced;
    bool _dark;

    /// <param name="appearance">The Summer app's appearance if it is already known; null follows Windows
    /// until the app says otherwise.</param>
    public ThemeManager(string? appearance) => _engine = appearance;

    /// <summary>Applies the theme now and keeps following Windows' setting.</summary>
    public void Start()
    {
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        Apply();
    }

    /// <summary>"dark" or "light" from the Summer app wins over Windows; "system" (or anything else)
    /// hands the choice back to Windows. Arrives on the bridge's thread.</summary>
    public void SetFromEngine(string appearance) => _ui.BeginInvoke(() =>
    {
        _engine = appearance;
        Apply();
    });

    /// <summary>Both schemes, one after the other, whatever Windows is set to. Screenshots never run
    /// AppServices.Start, which themes every window as it loads, so the first call does that here.</summary>
    public void ForceForScreenshots(bool dark)
    {
        if (_forced == null)
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((s, _) => ApplyTitleBar((Window)s)));
        _forced = dark;
        Apply();
    }

    /// <summary>Windows draws title bars itself, light unless told otherwise. A window that sets no
    /// colours of its own would keep the system's white too, so it gets the theme's paper and ink.</summary>
    public void ApplyTitleBar(Window window)
    {
        // A window that paints its own card (the command bar's white one) keeps its own text colour too.
        if (window.ReadLocalValue(Window.BackgroundProperty) == DependencyProperty.UnsetValue)
        {
            window.SetResourceReference(Window.BackgroundProperty, "Paper");
            if (window.ReadLocalValue(Window.ForegroundProperty) == DependencyProperty.UnsetValue)
                window.SetResourceReference(Window.ForegroundProperty, "Ink");
        }
        int on = _dark ? 1 : 0;
        DwmSetWindowAttribute(new WindowInteropHelper(window).Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, sizeof(int));
    }

    void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // A theme switch in Windows arrives as General.
        if (e.Category == UserPreferenceCategory.General) _ui.BeginInvoke(Apply);
    }

    void Apply()
    {
        bool dark = _forced ?? _engine switch
        {
            "dark" => true,
            "light" => false,
            _ => WindowsIsDark(),
        };
        // General fires for many settings; the brushes are swapped only when the answer changes.
        if (dark == _dark) return;
        _dark = dark;
        var resources = Application.Current.Resources;
        foreach (var (key, color) in DarkColors)
            resources[key] = dark ? new BrushConverter().ConvertFromString(color)! : _light[key];
        foreach (Window window in Application.Current.Windows) ApplyTitleBar(window);
    }

    static bool WindowsIsDark() => Registry.GetValue(
        @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
        "AppsUseLightTheme", 1) is 0;

    public void Dispose() => SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
}
