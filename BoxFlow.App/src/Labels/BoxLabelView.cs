/*
 * Builds one printable label element from a BoxLabel: a white grid of 40 by 58 mm with four rows
 * holding a fitted title, a vector QR code, the barcode text with its tail digits emphasized, and
 * a counter. All sizes go through Mm, and PrintLook is applied to the root before the children are
 * added, so children inherit its text settings. MatrixShape is public, so any square module matrix
 * can be drawn the same way.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using BoxFlow.Core.Labels;

namespace BoxFlow.App.Labels;

/// <summary>
/// Вёрстка ярлыка, одна на предпросмотр и печать. QR рисуется одной геометрией из квадратов
/// по матрице <see cref="QrMatrix"/>, без растровых картинок, поэтому предпросмотр совпадает с печатью.
///
/// Строки фиксированной высоты в мм: заголовок, QR, код; счётчик занимает остаток.
/// Текст вписывается в свой слот через Viewbox.
/// </summary>
public static class BoxLabelView
{
    public const double WidthMm = 40;
    public const double HeightMm = 58;

    /// <summary>
    /// WPF units are 1/96 inch, so 1 mm is 96/25.4 ≈ 3.78 units; the 40 mm label width becomes
    /// about 151.2 units.
    /// </summary>
    public static double Mm(double mm) => mm * 96 / 25.4;

    /// <summary>Печатный вид: чёрный текст, идеальный режим текста, без привязки к пикселям.</summary>
    public static void PrintLook(FrameworkElement root)
    {
        // Foreground and font size are inherited attached properties, so every child that has no
        // value of its own takes these.
        TextElement.SetForeground(root, Brushes.Black);
        TextElement.SetFontSize(root, 12);
        TextOptions.SetTextFormattingMode(root, TextFormattingMode.Ideal);
        // Turning layout rounding off keeps fractional millimetre sizes as they are instead of
        // snapping them to whole pixels.
        root.UseLayoutRounding = false;
    }

    public static FrameworkElement Create(BoxLabel label)
    {
        var container = new Grid
        {
            Width = Mm(WidthMm),
            Height = Mm(HeightMm),
            Background = Brushes.White,
            SnapsToDevicePixels = true,
        };
        PrintLook(container);

        // The three fixed rows add up to 51 mm, so the star row for the counter gets the remaining
        // 7 mm of the 58 mm height.
        container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(Mm(10)) });   // заголовок
        container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(Mm(31)) });   // QR
        container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(Mm(10)) });   // код
        container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // счётчик

        // The font size mainly sets the text's proportions; the uniform Viewbox then scales it up
        // or down to the largest size inside 14.25 by 3.05 mm.
        var title = Fit(Text(label.Title, 30, FontWeights.Bold), Mm(14.25), Mm(3.05));
        Place(container, title, 0, new Thickness(Mm(2.5), Mm(2.0), Mm(2.5), 0));

        // The QR is 30 mm square in a 31 mm row and is centred by its own alignment.
        var qr = QrShape(label.QrPayload, Mm(30));
        Place(container, qr, 1, new Thickness(0));

        // Последние цифры кода крупнее и жирнее.
        var barcode = label.BoxBarcode;
        // Only the length of BigDigits is used to cut the prefix, so BigDigits must not be longer
        // than the barcode or Substring throws. For example, barcode "0001234" with BigDigits "34"
        // gives the prefix "00012".
        var prefix = barcode.Substring(0, barcode.Length - label.BigDigits.Length);
        var code = new TextBlock
        {
            FontFamily = new FontFamily("Arial"),
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.Black,
            Inlines =
            {
                new Run(prefix) { FontSize = 28 },
                new Run(label.BigDigits) { FontSize = 40, FontWeight = FontWeights.Black },
            },
        };
        Place(container, Fit(code, Mm(17.5), Mm(4.5)), 2, new Thickness(Mm(2.5), 0, Mm(2.5), 0));

        // The counter fits in 20 by 4.5 mm and is centred in what is left of its 7 mm row after
        // the bottom margin.
        var counter = Fit(Text(label.Counter, 14, FontWeights.Bold), Mm(20), Mm(4.5));
        // Отступ 1 мм от нижнего края.
        Place(container, counter, 3, new Thickness(0, 0, 0, Mm(1)));

        return container;
    }

    private static TextBlock Text(string text, double size, FontWeight weight) => new()
    {
        Text = text,
        FontFamily = new FontFamily("Arial"),
        FontSize = size,
        FontWeight = weight,
        Foreground = Brushes.Black,
    };

    /// <summary>Вписать элемент в слот с сохранением пропорций.</summary>
    private static Viewbox Fit(UIElement child, double maxWidth, double maxHeight) => new()
    {
        Child = child,
        Stretch = Stretch.Uniform,
        StretchDirection = StretchDirection.Both,
        MaxWidth = maxWidth,
        MaxHeight = maxHeight,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// No column definitions exist, so every element sits in the single column and only its row and
    /// margin place it.
    /// </summary>
    private static void Place(Grid grid, FrameworkElement element, int row, Thickness margin)
    {
        element.Margin = margin;
        Grid.SetRow(element, row);
        grid.Children.Add(element);
    }

    /// <summary>QR-матрица одной геометрией: каждый модуль — квадрат.</summary>
    public static FrameworkElement QrShape(string payload, double size) => MatrixShape(QrMatrix.Create(payload), size);

    /// <summary>Матрица модулей (QR, DataMatrix) одной геометрией: каждый модуль — квадрат.</summary>
    public static FrameworkElement MatrixShape(bool[,] bits, double size)
    {
        // Only the first dimension is read, so the matrix is treated as n by n; a second dimension
        // smaller than the first would throw.
        var n = bits.GetLength(0);

        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
            for (var row = 0; row < n; row++)
                for (var col = 0; col < n; col++)
                {
                    if (!bits[row, col]) continue;
                    // Each dark module becomes a closed unit square at (col, row) in module
                    // coordinates, so a 21 by 21 matrix spans 0 to 21.
                    ctx.BeginFigure(new Point(col, row), isFilled: true, isClosed: true);
                    ctx.LineTo(new Point(col + 1, row), false, false);
                    ctx.LineTo(new Point(col + 1, row + 1), false, false);
                    ctx.LineTo(new Point(col, row + 1), false, false);
                }
        // Freezing makes the geometry immutable and lets WPF skip change tracking for it.
        geometry.Freeze();

        // With Stretch.Fill the bounding box of the dark modules is stretched to size by size, so
        // the outermost dark modules reach the edges.
        return new System.Windows.Shapes.Path
        {
            Data = geometry,
            Fill = Brushes.Black,
            Width = size,
            Height = size,
            Stretch = Stretch.Fill,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            SnapsToDevicePixels = true,
        };
    }
}
