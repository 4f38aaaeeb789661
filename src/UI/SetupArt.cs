/*
 * Builds the illustration shown beside each step of the setup window, as a WPF element tree made
 * entirely in code. For() picks one card builder by screen, and each card composes a few shared
 * helpers: a fake window frame, themed text, pill buttons, badges, switches and the sun image.
 * Colours come from application resource keys through SetResourceReference, so cards follow theme
 * changes while they are shown. Most cards start looping animations as they are built, so each
 * call returns a fresh, already-animating tree that should not be reused across screens. The only
 * state shared between helpers is the visual tree itself, which AnimateSwitchOn relies on.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using LorraVia.Platform;
using Media = System.Windows.Media;

namespace LorraVia.UI;

internal static class SetupArt
{
    /// <summary>
    /// Wraps the chosen card in a grid with a 28 px margin and centres it vertically. The signedIn
    /// and noMicrophone flags only change the SignIn and Microphone cards.
    /// </summary>
    public static FrameworkElement For(
        SetupWindow.Screen screen,
        AppServices app,
        bool signedIn,
        bool noMicrophone = false
    )
    {
        // The talk-key text is used whole by the tray card and split for the keycap card. For
        // example, "Ctrl + Space" becomes two keycaps, and text without " + " becomes a single
        // keycap.
        var talk = app.Status.KeyText;
        var layout = new Grid { Margin = new Thickness(28) };

        // Any screen value not listed, including ones added later, falls through to the final
        // AllSet card.
        FrameworkElement content = screen switch
        {
            SetupWindow.Screen.SignIn => SignIn(signedIn),
            SetupWindow.Screen.Microphone => Microphone(noMicrophone),
            SetupWindow.Screen.Circle => Circle(),
            SetupWindow.Screen.StartWithWindows => Tray(talk),
            SetupWindow.Screen.LearnHold => Keys(talk.Split(" + "), showPill: true),
            SetupWindow.Screen.LearnActions => ActionsBar(),
            SetupWindow.Screen.LearnAsk => Chat(),
            _ => AllSet(app),
        };
        content.VerticalAlignment = VerticalAlignment.Center;
        layout.Children.Add(content);
        return layout;
    }

    // ---- cards -------------------------------------------------------

    private static FrameworkElement SignIn(bool signedIn)
    {
        var stack = new StackPanel
        {
            Margin = new Thickness(26, 22, 26, 26),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // The sign-in card is a fake browser window with an address bar. The button label is the
        // only part that reflects the signedIn flag.
        stack.Children.Add(Sun(40));
        stack.Children.Add(
            Text("Sign in to LorraVia", 15, FontWeights.SemiBold, "Ink", new Thickness(0, 14, 0, 4), center: true)
        );
        stack.Children.Add(
            Text("Continue with the account you use for Summer", 12, FontWeights.Normal, "Muted", default, center: true)
        );
        var button = Pill(signedIn ? "Signed in" : "Continue", primary: true);
        button.Margin = new Thickness(0, 18, 0, 0);
        stack.Children.Add(button);
        // Passing address: true makes Window show the title inside a rounded address box instead
        // of as a plain caption.
        return Window("account.example/login", stack, address: true);
    }

    private static FrameworkElement Microphone(bool noMicrophone)
    {
        // The switches reported off drive three things: which rows get numbered badges, which
        // track is animated, and which note is shown underneath.
        var off = MicrophoneAccess.SwitchesOff();
        var panel = new StackPanel { Margin = new Thickness(16, 10, 16, 16) };
        panel.Children.Add(Text("Microphone", 17, FontWeights.SemiBold, "Ink", new Thickness(0, 0, 0, 10)));

        // Counts only the off stages, so badges run 1, 2, … in enum order across the off stages
        // alone. For example, if the second and third stages are off, they get badges 1 and 2 and
        // the first stage gets none.
        var numbered = 0;
        // Holds the track of the first off stage only, so at most one switch on the card plays the
        // turn-on animation.
        Border? firstOff = null;
        foreach (var stage in Enum.GetValues<MicrophoneAccess.Switch>())
        {
            var isOff = off.Contains(stage);
            if (isOff)
                numbered++;

            var row = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(0, 0, 0, 6),
            };
            row.SetResourceReference(Border.BackgroundProperty, "Canvas");

            var content = new DockPanel();
            // A stage is drawn on unless it is in the off set. An empty off set therefore draws
            // every switch on.
            var (toggle, track) = Switch(on: !isOff || off.Count == 0);
            // The switch is added first and docked right, so the badge and label added after it
            // fill the remaining width from the left.
            DockPanel.SetDock(toggle, Dock.Right);
            content.Children.Add(toggle);

            if (isOff)
            {
                var badge = Badge(numbered);
                badge.Margin = new Thickness(0, 0, 8, 0);
                content.Children.Add(badge);
                // The ??= keeps the earliest off track, so later off stages do not replace it.
                firstOff ??= track;
            }

            content.Children.Add(Text(MicrophoneAccess.Label(stage), 12, FontWeights.Normal, "Ink"));
            row.Child = content;
            panel.Children.Add(row);
        }
        // Animation starts only after the loop, once the track sits inside the grid Switch built.
        // AnimateSwitchOn adds its cursor overlay to that grid.
        if (firstOff is not null)
            AnimateSwitchOn(firstOff);

        // Off switches take priority over the missing-microphone message. The noMicrophone text
        // appears only when every switch is on.
        var note = Text(
            off.Count > 0
                ? "1  Open Settings    2  Turn the switch on    3  Come back"
                : noMicrophone
                    ? "The switches are on. Plug in a microphone, then Check again."
                    : "All on. LorraVia can hear you.",
            11.5,
            FontWeights.Medium,
            "Secondary",
            new Thickness(4, 12, 0, 0)
        );

        var window = new StackPanel();
        window.Children.Add(Window("Settings › Privacy & security › Microphone", panel));
        window.Children.Add(note);
        return window;
    }

    private static FrameworkElement Circle()
    {
        // The card is a fake app page: a column of placeholder text lines with a "Buy now" button
        // in the bottom-right corner, circled by an animated red ring.
        var stage = new Grid { Height = 210, Margin = new Thickness(18) };

        var lines = new StackPanel();
        // Each fraction scales a 300 px line, so 0.55 gives 165 px. The 0.0 entry gives a
        // zero-width line painted with the page colour, which leaves only its 10 px height plus 12
        // px margin as a paragraph gap.
        foreach (var width in new[] { 0.55, 0.9, 0.8, 0.0, 0.7, 0.85, 0.4 })
        {
            var line = new Border
            {
                Height = 10,
                CornerRadius = new CornerRadius(5),
                Margin = new Thickness(0, 0, 0, 12),
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 300 * width,
            };
            line.SetResourceReference(Border.BackgroundProperty, width == 0 ? "Paper" : "Hover");
            lines.Children.Add(line);
        }
        stage.Children.Add(lines);

        // A fixed 176×74 area holds the button, and the ring path stretches to fill it. The ring
        // therefore always frames the button whatever its text width.
        var buttonArea = new Grid
        {
            Width = 176,
            Height = 74,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 4, 0),
        };
        var button = Pill("Buy now", primary: false);
        button.VerticalAlignment = VerticalAlignment.Center;
        buttonArea.Children.Add(button);

        // The ring colour is a fixed brush rather than a resource key, so it stays the same in
        // every theme. The numeral badge shares it.
        var ring = new Media.SolidColorBrush(Media.Color.FromRgb(0xEF, 0x44, 0x44));
        var circle = new Path
        {
            Data = Media.Geometry.Parse("M 14,12 C 30,2 78,0 94,14 C 104,24 100,46 82,54 C 60,62 22,60 8,48 C -2,38 2,20 20,10"),
            Stretch = Media.Stretch.Fill,
            Stroke = ring,
            StrokeThickness = 3,
            StrokeStartLineCap = Media.PenLineCap.Round,
            StrokeEndLineCap = Media.PenLineCap.Round,
            IsHitTestVisible = false,
            StrokeDashArray = new Media.DoubleCollection { 160, 160 },
        };
        // The dash offset eases from 160 to 0 in 1.1 s, which slides the dash along the path so
        // the ring appears to draw itself. It then holds at 0 until 2.6 s before the loop restarts
        // at 160.
        var draw = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
        draw.KeyFrames.Add(new LinearDoubleKeyFrame(160, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        draw.KeyFrames.Add(
            new EasingDoubleKeyFrame(
                0,
                KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.1)),
                new QuadraticEase()
            )
        );
        draw.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.6))));
        circle.BeginAnimation(Path.StrokeDashOffsetProperty, draw);
        buttonArea.Children.Add(circle);

        // The little 1 where the circle begins.
        var numeral = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            Background = ring,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(-6, -6, 0, 0),
            Child = new TextBlock
            {
                Text = "1",
                Foreground = Media.Brushes.White,
                FontWeight = FontWeights.Bold,
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // The numeral is added after the ring, so it draws on top. Its −6 margins push it slightly
        // past the top-left corner of the ring area.
        buttonArea.Children.Add(numeral);
        stage.Children.Add(buttonArea);

        var result = new StackPanel();
        result.Children.Add(Window("Any app", stage));
        result.Children.Add(
            Text(
                "Hold Control and circle it. Let go of Control and keep talking.",
                12,
                FontWeights.Medium,
                "Secondary",
                new Thickness(4, 12, 0, 0)
            )
        );
        return result;
    }

    /// <summary>
    /// Draws a mock taskbar, with placeholder app icons on the left and the sun plus a clock on the
    /// right. A callout above it names the current talk key.
    /// </summary>
    private static FrameworkElement Tray(string talk)
    {
        var stack = new StackPanel();

        // Right-aligned with an 18 px right margin, so the callout sits roughly above the tray
        // area rather than the app icons.
        var callout = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8, 12, 8),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 18, 8),
            Child = Text(
                $"LorraVia: hold {talk} to talk",
                12,
                FontWeights.Medium,
                "Ink"
            ),
        };
        callout.SetResourceReference(Border.BackgroundProperty, "Paper");
        callout.SetResourceReference(Border.BorderBrushProperty, "Line");
        callout.BorderThickness = new Thickness(1);
        stack.Children.Add(callout);

        var bar = new Border { CornerRadius = new CornerRadius(10), Height = 44, Padding = new Thickness(14, 0, 14, 0) };
        bar.SetResourceReference(Border.BackgroundProperty, "Canvas");
        var content = new DockPanel();
        var trayArea = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The tray area is docked right first, so the app icons added afterwards take the
        // remaining width from the left.
        DockPanel.SetDock(trayArea, Dock.Right);
        trayArea.Children.Add(Sun(18));
        trayArea.Children.Add(
            Text("9:41", 12, FontWeights.Medium, "Secondary", new Thickness(14, 0, 0, 0))
        );
        content.Children.Add(trayArea);

        var apps = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        for (var i = 0; i < 5; i++)
        {
            var appicon = new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(0, 0, 8, 0),
            };
            appicon.SetResourceReference(Border.BackgroundProperty, "Hover");
            apps.Children.Add(appicon);
        }
        content.Children.Add(apps);
        bar.Child = content;
        stack.Children.Add(bar);
        stack.Children.Add(
            Text(
                "The sun in the tray: LorraVia is ready after you sign in to Windows.",
                12,
                FontWeights.Normal,
                "Secondary",
                new Thickness(4, 14, 0, 0)
            )
        );
        return stack;
    }

    /// <summary>
    /// Shows one keycap per entry in keys. With showPill, it also shows a waveform pill and a
    /// caption beneath the keycaps.
    /// </summary>
    private static FrameworkElement Keys(string[] keys, bool showPill)
    {
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        foreach (var key in keys)
        {
            var keycap = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(22, 14, 22, 14),
                Margin = new Thickness(6),
                BorderThickness = new Thickness(1, 1, 1, 4),
                Child = Text(key, 18, FontWeights.Medium, "Ink"),
            };
            keycap.SetResourceReference(Border.BackgroundProperty, "Paper");
            keycap.SetResourceReference(Border.BorderBrushProperty, "Line");
            // Each keycap gets its own transform, so the bobbing moves only that keycap. Every
            // keycap uses the same timing, so they all move together.
            var bobbing = new TranslateTransform();
            keycap.RenderTransform = bobbing;
            // Waits 300 ms, then moves the key down 3 px over 500 ms and back. Each bob cycle
            // therefore lasts one second.
            bobbing.BeginAnimation(
                TranslateTransform.YProperty,
                new DoubleAnimation(
                    0,
                    3,
                    TimeSpan.FromMilliseconds(500)
                )
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    BeginTime = TimeSpan.FromMilliseconds(300),
                }
            );
            row.Children.Add(keycap);
        }
        stack.Children.Add(row);

        if (showPill)
        {
            var pill = new Border
            {
                CornerRadius = new CornerRadius(16),
                Height = 32,
                Padding = new Thickness(14, 0, 14, 0),
                Margin = new Thickness(0, 26, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                BorderThickness = new Thickness(1),
            };
            pill.SetResourceReference(Border.BackgroundProperty, "Pill");
            pill.SetResourceReference(Border.BorderBrushProperty, "PillLine");

            var waveform = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The heights are peak fractions for nine bars, symmetric around the centre. The
            // centre bars reach the full extra height.
            var heights = new[] { 0.6, 0.8, 1.0, 0.9, 1.0, 0.9, 1.0, 0.8, 0.6 };
            for (var i = 0; i < heights.Length; i++)
            {
                var bar = new Rectangle
                {
                    Width = 2.5,
                    RadiusX = 1.25,
                    RadiusY = 1.25,
                    Margin = new Thickness(1, 0, 1, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Height = 4,
                };
                bar.SetResourceReference(Rectangle.FillProperty, "WaveBar");
                var amount = heights[i];
                // Each bar grows from 4 px to 4 + 10 × amount, so 1.0 peaks at 14 px and 0.6 at 10
                // px. Its duration is 260 + 40 × i ms, from 260 ms for the first bar to 580 ms for
                // the ninth. The differing periods keep the bars drifting out of step, like a live
                // waveform.
                var grow = new DoubleAnimation(4, 4 + 10 * amount, TimeSpan.FromMilliseconds(260 + i * 40))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                };
                bar.BeginAnimation(FrameworkElement.HeightProperty, grow);
                waveform.Children.Add(bar);
            }
            pill.Child = waveform;
            stack.Children.Add(pill);

            stack.Children.Add(
                Text("Hold, speak, let go.", 12, FontWeights.Medium, "Secondary", new Thickness(0, 14, 0, 0), center: true)
            );
        }
        return stack;
    }

    private static FrameworkElement ActionsBar()
    {
        // Builds a mock command palette: a search line above four action rows with icons.
        var bar = new StackPanel { Margin = new Thickness(8) };
        var search = new DockPanel { Margin = new Thickness(8, 4, 8, 10) };
        var searchIcon = new Icon
        {
            Glyph = "M21 21 l-4.34-4.34 M3,11 A8,8 0 1 0 19,11 A8,8 0 1 0 3,11 Z",
            Width = 14,
            Height = 14,
            Margin = new Thickness(0, 0, 8, 0),
        };
        searchIcon.SetResourceReference(Icon.BrushProperty, "Muted");
        search.Children.Add(searchIcon);
        search.Children.Add(Text("Type or say what to do", 13, FontWeights.Normal, "Muted"));
        bar.Children.Add(search);

        // Each entry pairs an icon path string with its label. The path is handed unchanged to the
        // Icon control's Glyph.
        string[][] actions =
        {
            new[] { "M20 6 9 17l-5-5", "Fix spelling and grammar" },
            new[] { "M5 8 l 6 6 M4 14 l 6-6 2-3 M2 5h12 M7 2h1 M22 22 l-5-10-5 10 M14 18h6", "Translate to English" },
            new[] { "M14.536 21.686a.5 .5 0 0 0 .937 -.024 l6.5-19a.496 .496 0 0 0 -.635 -.635 l-19 6.5a.5 .5 0 0 0 -.024 .937 l7.93 3.18a2 2 0 0 1 1.112 1.11 z M21.854 2.147 l-10.94 10.939", "Send to Summer chat" },
            new[] { "M16 3H5a2 2 0 0 0 -2 2 v14a2 2 0 0 0 2 2 h14a2 2 0 0 0 2 -2 V8Z M15 3v4a2 2 0 0 0 2 2 h4", "Add a note to the board" },
        };
        for (var i = 0; i < actions.Length; i++)
        {
            var row = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 8, 10, 8) };
            // Only the first row gets the hover background, so it looks like the current
            // selection.
            if (i == 0)
                row.SetResourceReference(Border.BackgroundProperty, "Hover");
            var inner = new StackPanel { Orientation = Orientation.Horizontal };
            var icon = new Icon
            {
                Glyph = actions[i][0],
                Width = 14,
                Height = 14,
                Margin = new Thickness(0, 0, 10, 0),
            };
            icon.SetResourceReference(Icon.BrushProperty, "IconBrush");
            inner.Children.Add(icon);
            inner.Children.Add(Text(actions[i][1], 13, FontWeights.Normal, "Ink"));
            row.Child = inner;
            bar.Children.Add(row);
        }
        return Window("Actions", bar, address: false);
    }

    /// <summary>
    /// Shows a chat exchange: a user bubble on the right, then a reply row of the sun and three
    /// typing dots.
    /// </summary>
    private static FrameworkElement Chat()
    {
        var stack = new StackPanel { Margin = new Thickness(16) };
        var user = new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 8, 12, 8),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(40, 0, 0, 12),
            Child = Text("make the knights run faster", 13, FontWeights.Normal, "Ink"),
        };
        user.SetResourceReference(Border.BackgroundProperty, "Canvas");
        stack.Children.Add(user);

        var reply = new StackPanel { Orientation = Orientation.Horizontal };
        reply.Children.Add(Sun(20));
        var dots = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        for (var i = 0; i < 3; i++)
        {
            var dot = new Ellipse { Width = 6, Height = 6, Margin = new Thickness(2) };
            dot.SetResourceReference(Shape.FillProperty, "Muted");
            // Each dot fades between 25% and full opacity in one-second cycles. Starting them 0,
            // 160 and 320 ms apart makes the fade ripple left to right.
            dot.BeginAnimation(
                UIElement.OpacityProperty,
                new DoubleAnimation(0.25, 1, TimeSpan.FromMilliseconds(500))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    BeginTime = TimeSpan.FromMilliseconds(i * 160),
                }
            );
            dots.Children.Add(dot);
        }
        reply.Children.Add(dots);
        stack.Children.Add(reply);
        return Window("Summer · Chat", stack, address: false);
    }

    /// <summary>
    /// Shows the final summary: a slowly pulsing sun, a heading, and one row for each shortcut.
    /// </summary>
    private static FrameworkElement AllSet(AppServices app)
    {
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        var sun = Sun(72);
        sun.HorizontalAlignment = HorizontalAlignment.Center;
        // Pulses opacity between 0.75 and 1 over 1.6 s each way, so a full breath takes 3.2 s.
        sun.BeginAnimation(
            UIElement.OpacityProperty,
            new DoubleAnimation(0.75, 1, TimeSpan.FromSeconds(1.6))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
            }
        );
        stack.Children.Add(sun);

        stack.Children.Add(Text("You are set", 18, FontWeights.SemiBold, "Ink", new Thickness(0, 16, 0, 14), center: true));

        var talk = app.Status.KeyText;
        // The combinations are built by plain string concatenation. For example, a talk key of
        // "Ctrl + Space" gives "Ctrl + Space + Shift" for the ask row.
        foreach (var (key, label) in new[]
        {
            (talk, "Hold to talk"),
            (app.Status.FreeKeyText, "Hands-free"),
            (talk + " + Shift", "Ask Summer"),
            (talk + " + " + app.Settings.ActionsKey, "Actions on selected text"),
        })
        {
            // A fixed 300 px width lines up every row. The key text is docked right and the label
            // fills the space to its left.
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8), Width = 300 };
            var keyText = Text(key, 12.5, FontWeights.Medium, "Ink");
            DockPanel.SetDock(keyText, Dock.Right);
            row.Children.Add(keyText);
            row.Children.Add(Text(label, 12.5, FontWeights.Normal, "Secondary"));
            stack.Children.Add(row);
        }
        return stack;
    }

    // ---- shared visual pieces -----------------------------------------

    private static Border Window(string title, UIElement content, bool address = false)
    {
        // Draws a generic app window: a rounded surface with a soft shadow and a header of three
        // dots followed by the title. The caller's content goes below the header.
        var surface = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
        };
        surface.SetResourceReference(Border.BackgroundProperty, "Paper");
        surface.SetResourceReference(Border.BorderBrushProperty, "Line");
        // In WPF a direction of 270 degrees points straight down, so the shadow falls only beneath
        // the window.
        surface.Effect = new DropShadowEffect
        {
            BlurRadius = 24,
            ShadowDepth = 4,
            Direction = 270,
            Opacity = 0.12,
        };

        var stack = new StackPanel();
        var header = new Border
        {
            Padding = new Thickness(12, 9, 12, 9),
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        header.SetResourceReference(Border.BorderBrushProperty, "BorderSubtle");

        var bar = new DockPanel();
        var dots = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        for (var d = 0; d < 3; d++)
        {
            var dot = new Ellipse { Width = 7, Height = 7, Margin = new Thickness(0, 0, 5, 0) };
            dot.SetResourceReference(Shape.FillProperty, "Line");
            dots.Children.Add(dot);
        }
        bar.Children.Add(dots);
        // With address set, the title sits in a rounded box like a browser address bar. Otherwise
        // it is a plain muted caption.
        if (address)
        {
            var path = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 3, 10, 3),
                Child = Text(title, 11.5, FontWeights.Normal, "Secondary"),
            };
            path.SetResourceReference(Border.BackgroundProperty, "Canvas");
            bar.Children.Add(path);
        }
        else
        {
            bar.Children.Add(Text(title, 11.5, FontWeights.Medium, "Muted"));
        }
        header.Child = bar;
        stack.Children.Add(header);
        stack.Children.Add(content);
        surface.Child = stack;
        return surface;
    }

    /// <summary>
    /// Each call creates a new bitmap source from the application's packed assets, at a square size
    /// given in device-independent pixels.
    /// </summary>
    private static Image Sun(double size) =>
        new()
        {
            Source = new Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/summer-sun.png")),
            Width = size,
            Height = size,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

    /// <summary>
    /// brush is a resource key rather than a brush, bound by reference so theme changes recolour
    /// the text. Wrapping is always on, so long captions wrap within their parent's width instead
    /// of clipping.
    /// </summary>
    private static TextBlock Text(
        string text,
        double size,
        FontWeight weight,
        string brush,
        Thickness margin = default,
        bool center = false
    )
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = weight,
            Margin = margin,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // center sets two things: TextAlignment centres each wrapped line, and HorizontalAlignment
        // centres the block itself within its parent.
        if (center)
        {
            block.TextAlignment = TextAlignment.Center;
            block.HorizontalAlignment = HorizontalAlignment.Center;
        }
        block.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return block;
    }

    private static Border Pill(string text, bool primary)
    {
        // A corner radius of 17, half of the 34 px height, rounds the ends fully. A primary pill
        // uses the call-to-action background and text colours, and any other uses the canvas
        // colour with ink text.
        var pill = new Border
        {
            CornerRadius = new CornerRadius(17),
            Height = 34,
            Padding = new Thickness(22, 0, 22, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = Text(text, 13, FontWeights.Medium, primary ? "CtaText" : "Ink"),
        };
        pill.SetResourceReference(Border.BackgroundProperty, primary ? "Cta" : "Canvas");
        return pill;
    }

    private static Border Badge(int n)
    {
        // The 9 px radius on an 18 px square makes a circle that fits one or two digits at 10.5
        // pt.
        var bubble = new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(9) };
        bubble.SetResourceReference(Border.BackgroundProperty, "Cta");
        bubble.Child = Text(n.ToString(), 10.5, FontWeights.SemiBold, "CtaText", default, center: true);
        return bubble;
    }

    /// <summary>
    /// Returns the wrapper grid for layout and the track for AnimateSwitchOn. That method expects
    /// the track's child to be the thumb ellipse with a TranslateTransform, and its parent to be
    /// this Grid.
    /// </summary>
    private static (FrameworkElement element, Border track) Switch(bool on)
    {
        var track = new Border
        {
            Width = 40,
            Height = 20,
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
        };
        track.SetResourceReference(Border.BorderBrushProperty, on ? "Cta" : "Muted");
        track.SetResourceReference(Border.BackgroundProperty, on ? "Cta" : "Paper");
        var thumb = new Ellipse
        {
            Width = 12,
            Height = 12,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(3, 0, 0, 0),
            RenderTransform = new TranslateTransform(on ? 20 : 0, 0),
        };
        thumb.SetResourceReference(Shape.FillProperty, on ? "CtaText" : "Muted");
        track.Child = thumb;
        var grid = new Grid { VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(track);
        return (grid, track);
    }

    /// <summary>
    /// Plays a four-second loop in which a cursor glides onto an off switch and the switch turns
    /// on. It works only on a track built by Switch with on: false, and must be called once the
    /// track's grid exists.
    /// </summary>
    private static void AnimateSwitchOn(Border track)
    {
        var thumb = (Ellipse)track.Child;
        var move = (TranslateTransform)thumb.RenderTransform;
        var accent = (Media.SolidColorBrush)Application.Current.Resources["Cta"];
        var text = (Media.SolidColorBrush)Application.Current.Resources["CtaText"];
        var bg = (Media.SolidColorBrush)Application.Current.Resources["Paper"];
        var muted = (Media.SolidColorBrush)Application.Current.Resources["Muted"];
        // New brushes are created from the current resource colours and assigned directly. This
        // replaces the resource references Switch set, so the storyboard changes only this track
        // and not the shared brushes used elsewhere. After this call, this switch keeps these
        // colours even if the theme changes.
        var bgLive = new Media.SolidColorBrush(bg.Color);
        var mutedLive = new Media.SolidColorBrush(muted.Color);
        var borderLive = new Media.SolidColorBrush(muted.Color);
        track.Background = bgLive;
        track.BorderBrush = borderLive;
        thumb.Fill = mutedLive;

        // A mouse pointer that glides onto the switch.
        var cursor = new Path
        {
            Data = Media.Geometry.Parse(
                "M0,0 L0,16 L4.5,12 L7.5,18.5 L10,17.4 L7,11 L12.5,11 Z"
            ),
            Stroke = Media.Brushes.White,
            StrokeThickness = 1,
            Fill = Media.Brushes.Black,
            IsHitTestVisible = false,
            RenderTransform = new TranslateTransform(60, 40),
        };
        // The overlay canvas is added to the switch's grid and does not clip, so the cursor can
        // start outside the switch and glide onto it without capturing clicks.
        var host = new Canvas { IsHitTestVisible = false, ClipToBounds = false };
        host.Children.Add(cursor);
        ((Grid)track.Parent).Children.Add(host);

        var glide = (TranslateTransform)cursor.RenderTransform;
        // Each loop lasts 4 s. The cursor moves from 0.3 s to 1.0 s, the switch flips from 1.3 s
        // to 1.52 s, and the end state holds until 4 s. On restart, every animated value returns
        // to its starting point.
        var story = new Storyboard { RepeatBehavior = RepeatBehavior.Forever, Duration = TimeSpan.FromSeconds(4) };

        var pause = TimeSpan.FromSeconds(1.3);

        // Onto the switch...
        var glideX = new DoubleAnimation(60, 26, TimeSpan.FromSeconds(0.7))
        {
            BeginTime = TimeSpan.FromSeconds(0.3),
            EasingFunction = new QuadraticEase(),
        };
        Track(story, glideX, glide, "X");
        var glideY = new DoubleAnimation(40, 8, TimeSpan.FromSeconds(0.7))
        {
            BeginTime = TimeSpan.FromSeconds(0.3),
            EasingFunction = new QuadraticEase(),
        };
        Track(story, glideY, glide, "Y");

        // ...and the switch turns on when it lands.
        var slides = new DoubleAnimation(0, 20, TimeSpan.FromMilliseconds(220)) { BeginTime = pause };
        Track(story, slides, move, "X");
        var fillOn = new ColorAnimation(bg.Color, accent.Color, TimeSpan.FromMilliseconds(220))
        {
            BeginTime = pause,
        };
        Track(story, fillOn, bgLive, "Color");
        var border = new ColorAnimation(muted.Color, accent.Color, TimeSpan.FromMilliseconds(220))
        {
            BeginTime = pause,
        };
        Track(story, border, borderLive, "Color");
        var dotOn = new ColorAnimation(muted.Color, text.Color, TimeSpan.FromMilliseconds(220))
        {
            BeginTime = pause,
        };
        Track(story, dotOn, mutedLive, "Color");
        story.Begin();
    }

    /// <summary>
    /// Binds the storyboard child straight to an object instead of a named element, so no name
    /// scope is needed. property is a plain property name on that object, such as "X" or "Color".
    /// </summary>
    private static void Track(Storyboard story, Timeline timeline, DependencyObject target, string property)
    {
        Storyboard.SetTarget(timeline, target);
        Storyboard.SetTargetProperty(timeline, new PropertyPath(property));
        story.Children.Add(timeline);
    }
}
