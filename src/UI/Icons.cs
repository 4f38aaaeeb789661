/*
 * Draws one stroked line icon: a 16-unit Viewbox scales a 24x24 canvas that holds a single Path.
 * Setting Glyph parses the string as path markup into that Path, and Brush sets its stroke.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace LorraVia.UI;

/// <summary>One line icon.</summary>
public sealed class Icon : Viewbox
{
    // 24x24 stroke icons (Lucide-style paths), authored once and shared so every mode looks like
    // the same app. Fill-none by default; mono brushes from the theme.
    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(Icon),
            new PropertyMetadata(null, (d, _) => ((Icon)d).Update()));

    public string? Glyph { get => (string?)GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }

    public static readonly DependencyProperty BrushProperty =
        DependencyProperty.Register(nameof(Brush), typeof(Brush), typeof(Icon),
            new PropertyMetadata(null, (d, e) => ((Icon)d)._path.Stroke = (Brush?)e.NewValue));

    public Brush Brush { get => (Brush)GetValue(BrushProperty); set => SetValue(BrushProperty, value); }

    private readonly Path _path;

    public Icon()
    {
        Width = 16;
        Height = 16;
        Stretch = Stretch.Uniform;
        SnapsToDevicePixels = true;
        _path = new Path { StrokeThickness = 1.75, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
        _path.SetResourceReference(Shape.StrokeProperty, "IconBrush");
        Child = new Canvas { Width = 24, Height = 24, Children = { _path } };
        // Not hit-testable, so clicks reach the control beneath the icon.
        IsHitTestVisible = false;
    }

    /// <summary>
    /// A null or empty glyph clears the drawing; Geometry.Parse throws on malformed markup.
    /// </summary>
    private void Update() => _path.Data = string.IsNullOrEmpty(Glyph) ? null : Geometry.Parse(Glyph);
}
