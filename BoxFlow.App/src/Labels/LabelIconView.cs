/*
 * Builds WPF drawings of marking icons from a string id. Most ids are drawn as black strokes, dots
 * or bold Arial text on a fixed 100×100 canvas. The "eac" id instead builds its own canvas from
 * filled rectangles. Every result is wrapped in a uniformly stretching Viewbox, so callers can
 * size the icon freely. Unknown ids draw a "?". Title reads the name from the LabelIcons catalog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using BoxFlow.Core.Labels;

namespace BoxFlow.App.Labels;

/// <summary>
/// Значки маркировки (ЕАС, РСТ, уход за изделием) по идентификатору из каталога <see cref="LabelIcons"/>.
/// Рисуются на холсте 100×100 и вписываются в <c>Viewbox</c>.
/// </summary>
public static class LabelIconView
{
    /// <summary>
    /// Shared by the ellipse and every path, so all icons have the same line weight in 100-unit
    /// space; the Viewbox scales it with the icon.
    /// </summary>
    private const double Stroke = 6;
    /// <summary>
    /// These path fragments use 100×100 coordinates and are combined per icon; Cross runs corner to
    /// corner, so adding it last strikes out whatever was drawn before.
    /// </summary>
    private const string Tub = "M 8,32 L 20,88 L 80,88 L 92,32";
    private const string Wave = "M 4,32 C 14,20 24,20 34,32 C 44,44 54,44 64,32 C 74,20 84,20 96,32";
    private const string Cross = "M 6,6 L 94,94 M 94,6 L 6,94";
    private const string Triangle = "M 50,8 L 94,88 L 6,88 Z";
    private const string Square = "M 8,8 L 92,8 L 92,92 L 8,92 Z";
    /// <summary>
    /// This holds two figures: the body is closed with Z, and the second M starts a separate open
    /// stroke that is not closed.
    /// </summary>
    private const string Iron = "M 10,80 L 90,80 L 90,48 C 90,36 82,30 70,30 L 34,30 C 22,36 14,56 10,80 Z " +
                                "M 40,30 C 40,20 46,16 56,16 L 82,16";

    public static FrameworkElement Create(string id)
    {
        // A Canvas does not size itself to its children, so the fixed 100×100 size gives Fit a
        // stable box to scale.
        var c = new Canvas { Width = 100, Height = 100 };
        switch (id)
        {
            case "eac":
                return Fit(Eac());

            case "rst":
                c.Children.Add(new Ellipse
                {
                    Width = 92, Height = 92,
                    Stroke = Brushes.Black, StrokeThickness = Stroke,
                });
                // Children[0] is the ellipse just added, because the canvas is still empty here;
                // the offset of 4 plus the diameter of 92 centres the circle at (50,50).
                Canvas.SetLeft(c.Children[0], 4);
                Canvas.SetTop(c.Children[0], 4);
                AddText(c, "РСТ", 34, 50);
                break;

            case "wash30":
            case "wash40":
            case "wash60":
                AddPath(c, Tub, Wave);
                // id[4..] drops the "wash" prefix, for example "wash40" gives "40"; the text is
                // centred horizontally by AddText's default cx of 50.
                AddText(c, id[4..], 30, 62);      // 30/40/60 — цифра под «волнами»
                break;

            case "washhand":
                AddPath(c, Tub, Wave);
                AddPath(c, "M 38,78 L 38,54 M 46,78 L 46,49 M 54,78 L 54,50 M 62,78 L 62,56 M 38,78 L 62,78 M 38,66 L 29,58");
                break;

            case "nowash":
                AddPath(c, Tub, Wave, Cross);
                break;

            case "bleach":
                AddPath(c, Triangle);
                break;

            case "nobleach":
                AddPath(c, Triangle, Cross);
                break;

            case "tumble":
            case "notumble":
                // An arc whose end point equals its start draws nothing, so it ends at 49.9 and Z
                // closes the gap; with the start at (50,18) and radius 32, the circle is centred
                // at (50,50).
                AddPath(c, Square, "M 50,18 A 32,32 0 1 1 49.9,18 Z");
                if (id == "notumble") AddPath(c, Cross);
                break;

            case "dryflat":
                AddPath(c, Square, "M 24,50 L 76,50");
                break;

            case "noiron":
            case "iron1":
            case "iron2":
            case "iron3":
                AddPath(c, Iron);
                // "noiron" maps to 0, so the body is drawn with no dots and the cross is added
                // below.
                var points = id switch { "iron1" => 1, "iron2" => 2, "iron3" => 3, _ => 0 };
                // Dots are spaced 16 apart around x=50: three dots land at 34, 50 and 66, and two
                // land at 42 and 58.
                for (var i = 0; i < points; i++)
                    AddDot(c, 50 + (i - (points - 1) / 2.0) * 16, 58);
                if (id == "noiron") AddPath(c, Cross);
                break;

            case "dryclean":
            case "nodryclean":
                // This uses the same near-closed arc trick with radius 42, giving a circle centred
                // at (50,50).
                AddPath(c, "M 50,8 A 42,42 0 1 1 49.9,8 Z");
                if (id == "dryclean") AddText(c, "P", 44, 50);
                else AddPath(c, Cross);
                break;

            default:
                AddText(c, "?", 50, 50);
                break;
        }
        return Fit(c);
    }

    /// <summary>Знак ЕАС из прямоугольников: буквы Е, А и С.</summary>
    private static Canvas Eac()
    {
        // The 140×50 canvas holds three letters, each 40 units wide, starting at x=0, 50 and 100,
        // with 10-unit gaps between them.
        var c = new Canvas { Width = 140, Height = 50 };
        void Bar(double x, double y, double w, double h)
        {
            var r = new Rectangle { Width = w, Height = h, Fill = Brushes.Black };
            Canvas.SetLeft(r, x);
            Canvas.SetTop(r, y);
            c.Children.Add(r);
        }
        Bar(0, 0, 10, 50); Bar(0, 0, 40, 10); Bar(0, 20, 40, 10); Bar(0, 40, 40, 10);
        Bar(50, 0, 10, 50); Bar(80, 0, 10, 50); Bar(50, 0, 40, 10); Bar(50, 20, 40, 10);
        Bar(100, 0, 10, 50); Bar(100, 0, 40, 10); Bar(100, 40, 40, 10);
        return c;
    }

    /// <summary>
    /// Each string becomes its own Path, added in argument order, so later strings draw on top;
    /// Geometry.Parse throws on malformed path markup.
    /// </summary>
    private static void AddPath(Canvas canvas, params string[] data)
    {
        foreach (var d in data)
            canvas.Children.Add(new Path
            {
                Data = Geometry.Parse(d),
                Stroke = Brushes.Black,
                StrokeThickness = Stroke,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
            });
    }

    private static void AddDot(Canvas canvas, double cx, double cy)
    {
        var dot = new Ellipse { Width = 9, Height = 9, Fill = Brushes.Black };
        // Subtracting half of the 9-unit size centres the dot on (cx, cy), because Canvas
        // positions elements by their top-left corner.
        Canvas.SetLeft(dot, cx - 4.5);
        Canvas.SetTop(dot, cy - 4.5);
        canvas.Children.Add(dot);
    }

    private static void AddText(Canvas canvas, string text, double size, double cy, double cx = 50)
    {
        var t = new TextBlock
        {
            Text = text,
            FontFamily = new FontFamily("Arial"),
            FontWeight = FontWeights.Bold,
            FontSize = size,
            Foreground = Brushes.Black,
        };
        // Measuring with unbounded space fills DesiredSize before layout, so the text block can be
        // centred on (cx, cy).
        t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(t, cx - t.DesiredSize.Width / 2);
        Canvas.SetTop(t, cy - t.DesiredSize.Height / 2);
        canvas.Children.Add(t);
    }

    private static Viewbox Fit(UIElement child) => new() { Child = child, Stretch = Stretch.Uniform };

    /// <summary>
    /// Unknown ids, or ids missing from the catalog, get the generic title.
    /// </summary>
    public static string Title(string id) => LabelIcons.Find(id)?.Title ?? "Значок";
}
