using System.Globalization;
using Microsoft.EntityFrameworkCore;
using BoxFlow.Core.Models;
namespace BoxFlow.Data;
public sealed class SizeComparer : IComparer<string>
{
    public static readonly SizeComparer Instance = new();
    /// <summary>
    /// The list position is the sort rank, so "XXXL" sorts before "3XL" rather than equal to it.
    /// </summary>
    private static readonly string[] Letters = { "XXS", "XS", "S", "M", "L", "XL", "XXL", "XXXL", "3XL", "4XL", "5XL" };
    public int Compare(string? x, string? y)
    {
        // Null sorts like an empty string, which is neither numeric nor a listed letter size.
        x ??= ""; y ??= "";
        // Only the part before the first '-' or '/' is parsed, so "42-44" sorts as 42 and "48/50"
        // as 48.
        bool xn = double.TryParse(x.Split('-', '/')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var xv);
        bool yn = double.TryParse(y.Split('-', '/')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var yv);
        if (xn && yn) return xv.CompareTo(yv);
        if (xn != yn) return xn ? -1 : 1;          // числовые раньше буквенных
        // одежда: XXS XS S M L XL XXL … по реальному порядку размеров
        int xi = Array.IndexOf(Letters, x.ToUpperInvariant()), yi = Array.IndexOf(Letters, y.ToUpperInvariant());
        if (xi >= 0 && yi >= 0) return xi.CompareTo(yi);
        if (xi >= 0 != yi >= 0) return xi >= 0 ? -1 : 1;   // размеры из списка раньше прочего текста
        // This fallback is used when neither size is in the list, and the result depends on the
        // current culture.
        return string.Compare(x, y, StringComparison.CurrentCultureIgnoreCase);
    }
}
public class FbsException : Exception
{
    public FbsException(string message) : base(message) { }
}
