/*
 * Lays out a KIZ label in millimetres. Lines merges the user's text lines with the (01) and (21)
 * values parsed from the marking code. Build places one square marking element and one text
 * element per line. With no lines, the square fills the label and is centred. Otherwise the text
 * sits beside the square or under it, as TextRight chooses.
 */
namespace BoxFlow.Core.Labels;

/// <summary>Опции этикетки КИЗ.</summary>
public class KizLabelOptions
{
    /// <summary>Размер этикетки, мм.</summary>
    public double WidthMm { get; set; } = 58;

    public double HeightMm { get; set; } = 40;

    /// <summary>true — текст справа (рядом с кодом). Иначе — снизу.</summary>
    public bool TextRight { get; set; } = true;

    public bool Rotate { get; set; }

    /// <summary>Построчный текст, «\n» между строками.</summary>
    public string Texts { get; set; } = "";

    public bool ShowCode { get; set; } = true;

    public bool Bold { get; set; }

    /// <summary>Кегль текста, pt.</summary>
    public double FontSize { get; set; } = 8;
}

public static class KizLabel
{
    private const double Margin = 1.5;
    private const double Gap = 1.5;

    /// <summary>Высота строки, мм: кегль FontSize (pt) в миллиметрах × 1,3.</summary>
    private static double LineMm(double fontSize) => fontSize * 0.3528 * 1.3;

    /// <summary>
    /// Строки текста этикетки: пользовательские (разделитель «\n», пробелы по краям и
    /// пустые строки отброшены) + (01)/(21) из кода.
    /// </summary>
    public static List<string> Lines(KizLabelOptions o, string? code)
    {
        // Trimming '\r' lets text typed with "\r\n" line breaks split cleanly on '\n' alone.
        var lines = o.Texts.Split('\n')
            .Select(l => l.Trim(' ', '\t', '\r')).Where(l => l.Length > 0).ToList();
        if (o.ShowCode)
        {
            var parsed = MarkingFile.ParseCode(code);
            // The code lines are added only when parsing succeeds, so an unreadable code silently
            // drops them.
            if (parsed is not null)
            {
                lines.Add($"(01){parsed.Gtin}");
                lines.Add($"(21){parsed.Serial}");
            }
        }
        return lines;
    }

    /// <summary>Элементы этикетки в координатах <see cref="LabelElement"/> (до поворота).</summary>
    public static List<LabelElement> Build(KizLabelOptions o, string? code)
    {
        var w = o.WidthMm;
        var h = o.HeightMm;
        var lines = Lines(o, code);
        var list = new List<LabelElement>();
        // At the default 8 pt this gives 8 × 0.3528 × 1.3 ≈ 3.67 mm per line.
        var lineHeight = LineMm(o.FontSize);

        if (lines.Count == 0)
        {
            // For a 58 × 40 label the side is 40 − 3 = 37, placed at (10.5, 1.5).
            var side = Math.Min(w, h) - 2 * Margin;
            list.Add(Marking((w - side) / 2, (h - side) / 2, side));
            return list;
        }
        if (o.TextRight)
        {
            // The square takes at most 55% of the width. At 58 × 40 the side is min(37, 31.9) =
            // 31.9, so the text starts at x = 34.9 and is 21.6 mm wide.
            var side = Math.Min(h - 2 * Margin, w * 0.55);
            list.Add(Marking(Margin, (h - side) / 2, side));
            var textX = Margin + side + Gap;
            var textW = w - textX - Margin;
            // Line height shrinks when the lines do not fit. For example, 12 lines share 37 mm at
            // about 3.08 mm each.
            var fontH = Math.Min(lineHeight, (h - 2 * Margin) / lines.Count);
            var y = Margin + (h - 2 * Margin - fontH * lines.Count) / 2;
            foreach (var s in lines)
            {
                list.Add(Text(s, textX, y, textW, fontH, o, LabelAlign.Left));
                y += fontH;
            }
        }
        else
        {
            // The text block is capped at half the inner height, and the square gets what remains
            // minus Gap. With two lines at 58 × 40 that is 7.34 mm of text and a 28.16 mm square.
            var textBlock = Math.Min(lineHeight * lines.Count, (h - 2 * Margin) / 2);
            var side = Math.Min(w - 2 * Margin, h - 2 * Margin - textBlock - Gap);
            list.Add(Marking((w - side) / 2, Margin, side));
            // When the block is capped, every line shrinks by the same amount.
            var fontH = textBlock / lines.Count;
            var y = Margin + side + Gap;
            foreach (var s in lines)
            {
                list.Add(Text(s, Margin, y, w - 2 * Margin, fontH, o, LabelAlign.Center));
                y += fontH;
            }
        }
        return list;
    }

    private static LabelElement Marking(double x, double y, double side) => new()
    {
        Kind = LabelElementKind.Marking, X = x, Y = y, W = side, H = side,
    };

    private static LabelElement Text(string text, double x, double y, double w, double h,
        KizLabelOptions o, LabelAlign align) => new()
    {
        Kind = LabelElementKind.Text,
        X = x, Y = y, W = w, H = h,
        // Фигурные скобки печатаются круглыми.
        Text = text.Replace("{", "(").Replace("}", ")"),
        FontSize = o.FontSize, Bold = o.Bold,
        Align = align, VAlign = LabelVAlign.Center,
        Shrink = true,
    };
}
