using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using BoxFlow.Core.ChestnyZnak;
using BoxFlow.Core.Labels;
using BoxFlow.Core.Models;
using ZXing.OneD;

namespace BoxFlow.App.Labels;

/// <summary>
/// Вёрстка этикетки товара по шаблону, одна на предпросмотр, редактор и печать. Элементы
/// стоят на холсте по своим миллиметрам: текст с полями карточки, штрихкод EAN-13 или Code-128,
/// линия и рамка, значок или логотип и код ЧЗ (DataMatrix) с номером этикетки.
/// Штрихкод и DataMatrix рисуются целым числом точек принтера на модуль — плотность
/// <c>dpi</c> приходит от печати (для предпросмотра — 203).
/// </summary>
public static class ProductLabelView
{
    /// <summary>Самый узкий модуль штрихкода и DataMatrix, который надёжно читается сканером, мм.</summary>
    private const double MinModuleMm = 0.25;

    /// <summary>Меньше этого кегля текст не уменьшается, пт.</summary>
    private const double MinFontSize = 2;

    /// <summary>Кегль номера этикетки под кодом ЧЗ, пт, и высота его строки, мм.</summary>
    private const double NumberFontSize = 6;
    private const double NumberLineMm = 2.5;

    /// <summary>Логотип больше этого по длинной стороне уменьшается, пикселей.</summary>
    private const double MaxLogoPixels = 1000;

    private static double Mm(double mm) => BoxLabelView.Mm(mm);
    private static double ToMm(double dip) => dip * 25.4 / 96;
    private static double Pt(double pt) => pt * 96 / 72;

    public static FrameworkElement Create(LabelTemplate template, ProductLabelData data)
        => Create(LabelLayout.Parse(template.ElementsJson), template.WidthMm, template.HeightMm, data);

    public static FrameworkElement Create(IReadOnlyList<LabelElement> elements, double widthMm, double heightMm,
        ProductLabelData data, double dpi = 203)
    {
        var canvas = new Canvas
        {
            Width = Mm(widthMm),
            Height = Mm(heightMm),
            Background = Brushes.White,
            ClipToBounds = true,
        };
        BoxLabelView.PrintLook(canvas);

        // One printer dot in WPF units: element corners snap to it, so bars keep equal widths.
        var dot = 96 / dpi;
        // Later elements are drawn over earlier ones, as in the editor's list.
        foreach (var el in elements)
        {
            var view = el.Kind switch
            {
                LabelElementKind.Text => TextView(el, data),
                LabelElementKind.Barcode => BarcodeView(el, data, dot),
                LabelElementKind.Box => BoxView(el),
                LabelElementKind.Image => ImageView(el),
                LabelElementKind.Marking => MarkingView(el, data, dot),
                _ => null,
            };
            if (view is null) continue;
            // Turned elements are laid out in the swapped frame and turned back by LayoutTransform.
            // Lines, frames and the ЧЗ code are never turned, as in the editor.
            if (el.Rotation % 360 != 0 && el.Kind is not (LabelElementKind.Box or LabelElementKind.Marking))
                view.LayoutTransform = new RotateTransform(el.Rotation);
            Canvas.SetLeft(view, Math.Round(Mm(el.X) / dot) * dot);
            Canvas.SetTop(view, Math.Round(Mm(el.Y) / dot) * dot);
            canvas.Children.Add(view);
        }
        return canvas;
    }

    /// <summary>Рамка элемента до поворота: при 90° и 270° ширина и высота меняются местами.</summary>
    private static (double w, double h) Frame(LabelElement el)
        => el.Rotation is 90 or 270 or -90 or -270 ? (el.H, el.W) : (el.W, el.H);

    // ------------------------------------------------------------ текст

    private static TextBlock Block(LabelElement el, string text, double fontSize) => new()
    {
        Text = text,
        FontFamily = new FontFamily("Arial"),
        FontSize = Pt(fontSize),
        FontWeight = el.Bold ? FontWeights.Bold : FontWeights.Normal,
        FontStyle = el.Italic ? FontStyles.Italic : FontStyles.Normal,
        Foreground = Brushes.Black,
        TextAlignment = el.Align switch
        {
            LabelAlign.Center => TextAlignment.Center,
            LabelAlign.Right => TextAlignment.Right,
            _ => TextAlignment.Left,
        },
        TextWrapping = el.Wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
    };

    private static (double w, double h) Measure(LabelElement el, string text, double fontSize, double? widthMm)
    {
        var block = Block(el, text, fontSize);
        block.Measure(new Size(widthMm is { } w ? Mm(w) : double.PositiveInfinity, double.PositiveInfinity));
        return (ToMm(block.DesiredSize.Width), ToMm(block.DesiredSize.Height));
    }

    /// <summary>
    /// Размер текста элемента с полями карточки при его кегле, мм, без поворота. С шириной
    /// <paramref name="widthMm"/> — высота текста, перенесённого по этой ширине.
    /// </summary>
    public static (double w, double h) NaturalTextSizeMm(LabelElement el, ProductLabelData data, double? widthMm = null)
        => Measure(el, LabelFields.Fill(el.Text, data), el.FontSize, widthMm);

    /// <summary>
    /// Кегль, которым текст ляжет на этикетку: заданный или, если включено уменьшение и текст
    /// не влезает в рамку, наибольший меньший, при котором влезает (не меньше 2 пт).
    /// </summary>
    public static double FittedFontSize(LabelElement el, ProductLabelData data)
    {
        if (!el.Shrink) return el.FontSize;
        var text = LabelFields.Fill(el.Text, data);
        var (w, h) = Frame(el);
        bool Fits(double size)
        {
            var (nw, nh) = Measure(el, text, size, el.Wrap ? w : null);
            return nw <= w + 0.01 && nh <= h + 0.01;
        }

        if (Fits(el.FontSize)) return el.FontSize;
        // Halving the range twelve times narrows it to well under 0.1 pt.
        double lo = MinFontSize, hi = el.FontSize;
        for (var i = 0; i < 12; i++)
        {
            var mid = (lo + hi) / 2;
            if (Fits(mid)) lo = mid;
            else hi = mid;
        }
        return Math.Floor(lo * 10) / 10;
    }

    private static FrameworkElement TextView(LabelElement el, ProductLabelData data)
    {
        var (w, h) = Frame(el);
        var block = Block(el, LabelFields.Fill(el.Text, data), FittedFontSize(el, data));
        block.Width = Mm(w);
        block.VerticalAlignment = el.VAlign switch
        {
            LabelVAlign.Top => VerticalAlignment.Top,
            LabelVAlign.Bottom => VerticalAlignment.Bottom,
            _ => VerticalAlignment.Center,
        };
        return new Grid { Width = Mm(w), Height = Mm(h), Children = { block } };
    }

    // ------------------------------------------------------------ штрихкод

    /// <summary>Модули штрихкода (true — чёрный) или текст, почему его не построить.</summary>
    private static bool[]? Bars(LabelElement el, string value, out string? error)
    {
        error = null;
        if (value.Length == 0)
        {
            error = $"Штрихкод «{el.Text}»: у товара нет значения.";
            return null;
        }
        // «Авто»: 13 цифр с верной контрольной — EAN-13, всё остальное — Code-128.
        var ean = el.Format == BarcodeFormat.Ean13 || (el.Format == BarcodeFormat.Auto && value.Length == 13 && Gtin.Normalize(value) != null);
        try
        {
            return ean ? new EAN13Writer().encode(value) : new Code128Writer().encode(value);
        }
        catch (ArgumentException)
        {
            error = ean
                ? $"Штрихкод {value} — не EAN-13 (нужно 13 цифр с верной контрольной). Выберите формат «Авто» или Code-128."
                : $"Штрихкод {value}: такие символы Code-128 не кодирует.";
            return null;
        }
    }

    /// <summary>Точек на модуль не меньше <see cref="MinModuleMm"/>: 2 при 203 dpi, 3 при 300.</summary>
    private static double MinModuleDots(double dpi) => Math.Ceiling(MinModuleMm * dpi / 25.4 - 0.01);

    /// <summary>
    /// Почему штрихкод элемента не напечатать для этого товара: нет значения, значение не
    /// подходит под формат или штрихкод не помещается в ширину при такой плотности. null — всё хорошо.
    /// </summary>
    public static string? BarcodeProblem(LabelElement el, ProductLabelData data, double dpi = 203)
    {
        var value = LabelFields.Fill(el.Text, data);
        var bars = Bars(el, value, out var error);
        if (bars is null) return error;
        var need = bars.Length * MinModuleDots(dpi);
        return Math.Floor(Frame(el).w * dpi / 25.4 + 1e-6) >= need ? null
            : $"Штрихкод {value} не помещается: ширина элемента нужна не меньше {Math.Ceiling(need * 254 / dpi) / 10:0.#} мм.";
    }

    private static FrameworkElement BarcodeView(LabelElement el, ProductLabelData data, double dot)
    {
        var (w, h) = Frame(el);
        var value = LabelFields.Fill(el.Text, data);
        var bars = Bars(el, value, out var error);
        if (bars is null)
            return new TextBlock
            {
                Text = error, Width = Mm(w), Height = Mm(h), TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily("Arial"), FontSize = Pt(6), Foreground = Brushes.Black,
            };

        // Whole dots per module; a frame too narrow still gets one dot, and BarcodeProblem warns.
        var frameDots = Math.Floor(Mm(w) / dot + 1e-6);
        var module = Math.Max(1, Math.Floor(frameDots / bars.Length));
        var barsDots = bars.Length * module;
        var offset = Math.Max(0, el.Align switch
        {
            LabelAlign.Center => Math.Floor((frameDots - barsDots) / 2),
            LabelAlign.Right => frameDots - barsDots,
            _ => 0,
        });

        var panel = new DockPanel
        {
            Width = barsDots * dot,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(offset * dot, 0, 0, 0),
        };
        if (el.ShowDigits)
        {
            // Цифры под штрихами; длинное значение ужимается до ширины штрихов.
            var text = Block(el, value, el.FontSize);
            text.TextWrapping = TextWrapping.NoWrap;
            var digits = new Viewbox { Child = text, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly };
            DockPanel.SetDock(digits, Dock.Bottom);
            panel.Children.Add(digits);
        }
        panel.Children.Add(Modules(bars));
        return new Grid { Width = Mm(w), Height = Mm(h), Children = { panel } };
    }

    /// <summary>Штрихи одной геометрией: каждый чёрный отрезок — полоса шириной в свои модули.</summary>
    private static Path Modules(bool[] bars)
    {
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
            for (var i = 0; i < bars.Length; i++)
            {
                if (!bars[i]) continue;
                var start = i;
                while (i + 1 < bars.Length && bars[i + 1]) i++;
                ctx.BeginFigure(new Point(start, 0), isFilled: true, isClosed: true);
                ctx.LineTo(new Point(i + 1, 0), false, false);
                ctx.LineTo(new Point(i + 1, 1), false, false);
                ctx.LineTo(new Point(start, 1), false, false);
            }
        geometry.Freeze();
        // Both formats start and end with a bar, so the filled bounds span every module and Fill
        // stretches one module to exactly its dots.
        return new Path { Data = geometry, Fill = Brushes.Black, Stretch = Stretch.Fill };
    }

    // ------------------------------------------------------------ линия, рамка, картинки

    private static FrameworkElement BoxView(LabelElement el)
    {
        var box = new Rectangle
        {
            Width = Mm(el.W),
            Height = Mm(el.H),
            RadiusX = Mm(el.CornerRadius),
            RadiusY = Mm(el.CornerRadius),
        };
        if (el.Filled) box.Fill = Brushes.Black;
        else
        {
            box.Stroke = Brushes.Black;
            box.StrokeThickness = Mm(el.Thickness);
        }
        return box;
    }

    private static FrameworkElement? ImageView(LabelElement el)
    {
        var (w, h) = Frame(el);
        if (el.Icon.Length > 0)
        {
            var icon = LabelIconView.Create(el.Icon);
            icon.Width = Mm(w);
            icon.Height = Mm(h);
            return icon;
        }
        if (el.ImageData.Length == 0) return null;
        try
        {
            return new Image
            {
                Source = LabelPrinter.LoadPng(Convert.FromBase64String(el.ImageData)),
                Width = Mm(w),
                Height = Mm(h),
                Stretch = Stretch.Uniform,
            };
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException or IOException)
        {
            // Испорченная картинка в шаблоне — на этикетке её просто нет.
            return null;
        }
    }

    /// <summary>
    /// Картинка-логотип для шаблона: PNG в base64 (большая уменьшается до 1000 точек по длинной
    /// стороне) и отношение ширины к высоте.
    /// </summary>
    public static (string Data, double Wh) PrepareLogo(string path)
    {
        var image = new BitmapImage();
        try
        {
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(System.IO.Path.GetFullPath(path));
            image.EndInit();
        }
        catch (FileFormatException ex)
        {
            // A damaged file surfaces as FileFormatException, which is a FormatException; callers
            // expect the unsupported-picture error.
            throw new NotSupportedException(ex.Message, ex);
        }

        BitmapSource source = image;
        var scale = MaxLogoPixels / Math.Max(image.PixelWidth, image.PixelHeight);
        if (scale < 1) source = new TransformedBitmap(image, new ScaleTransform(scale, scale));

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return (Convert.ToBase64String(stream.ToArray()), (double)source.PixelWidth / source.PixelHeight);
    }

    // ------------------------------------------------------------ код ЧЗ

    /// <summary>
    /// Модулей по стороне у DataMatrix образцового кода ЧЗ (<see cref="DataMatrixCode.Sample"/>):
    /// по нему проверяется, хватит ли элементу места под любой код.
    /// </summary>
    private static readonly int SampleModules = DataMatrixCode.Encode(DataMatrixCode.Sample)!.GetLength(0);

    /// <summary>
    /// Почему элемент «Честный знак» не напечатать при такой плотности: код ЧЗ с модулем не
    /// меньше 0,25 мм не помещается в его рамку. null — помещается.
    /// </summary>
    public static string? MarkingProblem(LabelElement el, double dpi = 203)
    {
        var need = SampleModules * MinModuleDots(dpi);
        return Math.Floor(Math.Min(el.W, el.H) * dpi / 25.4 + 1e-6) >= need ? null
            : $"Код ЧЗ не поместится: сторона элемента «Честный знак» нужна не меньше {Math.Ceiling(need * 254 / dpi) / 10:0.#} мм.";
    }

    private static FrameworkElement? MarkingView(LabelElement el, ProductLabelData data, double dot)
    {
        // Без кода ЧЗ («маркировки нет») элемент пуст.
        var bits = DataMatrixCode.Encode(data.MarkingCode);
        if (bits is null) return null;

        var n = bits.GetLength(0);
        var sideDots = Math.Floor(Mm(Math.Min(el.W, el.H)) / dot + 1e-6);
        var module = Math.Max(1, Math.Floor(sideDots / n));
        var size = n * module * dot;

        var cell = new Canvas { Width = Mm(el.W), Height = Mm(el.H) };
        // The finder pattern fills the whole left column and bottom row, so the filled bounds
        // are the full symbol and Fill keeps each module at whole dots. The symbol stands at the
        // top, centred across the width.
        var symbol = BoxLabelView.MatrixShape(bits, size);
        Canvas.SetLeft(symbol, Math.Max(0, Math.Floor((Mm(el.W) / dot - n * module) / 2)) * dot);
        cell.Children.Add(symbol);

        // Номер этикетки — в левом нижнем углу рамки, если под символом есть для него место:
        // поверх символа он испортил бы код.
        if (data.LabelNo is { } no && Mm(el.H) - size >= Mm(NumberLineMm))
        {
            var number = new TextBlock
            {
                Text = "№ " + no,
                FontFamily = new FontFamily("Arial"),
                FontSize = Pt(NumberFontSize),
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.Black,
            };
            Canvas.SetLeft(number, 0);
            Canvas.SetBottom(number, 0);
            cell.Children.Add(number);
        }
        return cell;
    }
}
