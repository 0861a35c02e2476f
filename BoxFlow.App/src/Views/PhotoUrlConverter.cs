using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BoxFlow.App.Views;

/// <summary>
/// Фото товара по ссылке WB. В разметке — конвертер строки PhotoUrl (параметр — ширина
/// декодирования в пикселях, по умолчанию 120); из кода — <see cref="Load"/>.
/// </summary>
public class PhotoUrlConverter : IValueConverter
{
    /// <summary>
    /// Картинка, уменьшенная при декодировании до <paramref name="decodePixelWidth"/>; загружается
    /// в фоне. Пустая или неверная ссылка — null.
    /// </summary>
    public static ImageSource? Load(string? url, int decodePixelWidth)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = uri;
        image.DecodePixelWidth = decodePixelWidth;
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        return image;
    }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Load(value as string, int.TryParse(parameter as string, out var width) ? width : 120);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
