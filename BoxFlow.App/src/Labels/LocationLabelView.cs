/*
 * Builds a 58×40 mm label for a storage address. A fixed 26 mm left column holds a QR code of the
 * address's scan payload. The star column stacks the large address code and a rack/shelf/cell
 * line. Both text lines are wrapped in Viewboxes that shrink them to fit their boxes but never
 * enlarge them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BoxFlow.Core.Storage;
using BoxFlow.Data;

namespace BoxFlow.App.Labels;

/// <summary>
/// Этикетка ячейки хранения: QR с кодом ячейки для сканера и крупный адрес.
/// </summary>
public static class LocationLabelView
{
    /// <summary>Этикетка 58×40 мм.</summary>
    public static FrameworkElement Create(AddressView address)
    {
        double Mm(double v) => BoxLabelView.Mm(v);

        var grid = new Grid { Width = Mm(58), Height = Mm(40),
            Background = Brushes.White, SnapsToDevicePixels = true };
        BoxLabelView.PrintLook(grid);
        // 26 mm fits the 22 mm QR plus its 2 mm margins on each side.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Mm(26)) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The QR encodes a payload built from the address Id, not the printed Code.
        var qr = BoxLabelView.QrShape(AddressCode.ScanPayload(address.Id), Mm(22));
        qr.Margin = new Thickness(Mm(2), 0, Mm(2), 0);
        grid.Children.Add(qr);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, Mm(2), 0) };
        // The 60 pt code shrinks only when wider than 29 mm or taller than 17 mm; short codes keep
        // their 60 pt size.
        text.Children.Add(Fit(Text(address.Code, 60, FontWeights.Black), Mm(29), Mm(17)));
        // The cell part is left out of this line when Cell is empty.
        text.Children.Add(Fit(Text(Where(address), 12, FontWeights.SemiBold), Mm(29), Mm(4)));
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        return grid;
    }

    /// <summary>Где адрес: стеллаж, полка и ячейка (если есть).</summary>
    public static string Where(AddressView address) =>
        "Стеллаж " + address.Rack + " · Полка " + address.Shelf +
        (address.Cell.Length > 0 ? " · Ячейка " + address.Cell : "");

    private static TextBlock Text(string text, double size, FontWeight weight) =>
        new() { Text = text, FontFamily = new FontFamily("Arial"), FontSize = size,
                FontWeight = weight, Foreground = Brushes.Black };

    /// <summary>Уменьшает текст, чтобы он поместился в заданный размер.</summary>
    private static Viewbox Fit(UIElement child, double maxWidth, double maxHeight) => new()
    {
        Child = child, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
        MaxWidth = maxWidth, MaxHeight = maxHeight,
        HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 2),
    };
}
