/*
 * Reads box barcodes from a WB cabinet .xlsx and writes two upload files for the cabinet, all
 * through ClosedXML. Read finds the box column and an optional print-code column by their header
 * text in row 1, then collects unique non-empty box codes from row 2 down to the last used row.
 * Both writers put headers in row 1, set barcode columns to text format and write one row per
 * input item. Open and save failures reach the caller as WbBoxFileException with a message for the
 * user.
 */
using System.Globalization;
using System.IO;
using System.Text;
using ClosedXML.Excel;

namespace BoxFlow.Core.Fbo;

public record WbFillRow(string ProductBarcode, int Quantity, string? BoxBarcode, string? PrintCode);

public class WbBoxFileException : Exception
{
    public WbBoxFileException(string message) : base(message) { }
}

public static class WbBoxFile
{
    public const string ColProduct = "Баркод товара";
    public const string ColQuantity = "Кол-во товаров";
    public const string ColBox = "ШК короба";
    public const string ColExpiry = "Срок годности";
    public const string ColPrintCode = "ШК короба для печати в стороннем сервисе";

    /// <summary>Читает ШК коробов из файла .xlsx кабинета WB. Бросает WbBoxFileException с понятной причиной.</summary>
    public static List<WbBoxRow> Read(string path)
    {
        XLWorkbook wb;
        // A locked file gets its own message via IOException; any other open failure becomes the
        // generic one, and the inner exception is not kept.
        try
        {
            wb = new XLWorkbook(path);
        }
        catch (IOException)
        {
            throw new WbBoxFileException("Файл открыт в другой программе (например, в Excel). Закройте его и попробуйте ещё раз.");
        }
        catch (Exception ex) when (ex is not WbBoxFileException)
        {
            throw new WbBoxFileException("Не удалось открыть файл. Нужен файл .xlsx из кабинета WB.");
        }

        // Disposes the workbook both on return and when a WbBoxFileException is thrown below.
        using (wb)
        {
        // Only the first worksheet is read.
        var ws = wb.Worksheets.First();
        var headerRow = ws.Row(1);
        int? boxCol = null, printCol = null;
        foreach (var cell in headerRow.CellsUsed())
        {
            // Headers are compared after Normalize, so " ШК Короба " still matches. The exact box
            // header is tested first, so it can never be taken as the print column. If several
            // headers match, the rightmost one wins.
            var h = Normalize(cell.GetString());
            if (h == Normalize(ColBox))
                boxCol = cell.Address.ColumnNumber;
            else if (h.StartsWith(Normalize("ШК короба для печати")))
                printCol = cell.Address.ColumnNumber;
        }
        if (boxCol == null)
            throw new WbBoxFileException($"В файле нет колонки «{ColBox}». Это точно файл ШК коробов из кабинета WB?");

        var list = new List<WbBoxRow>();
        var seen = new HashSet<string>();
        // On an empty sheet this falls back to 1, the loop does not run and the empty-list error
        // below is thrown.
        var last = ws.LastRowUsed()?.RowNumber() ?? 1;
        for (int r = 2; r <= last; r++)
        {
            var box = CellText(ws.Cell(r, boxCol.Value));
            // Blank box cells and repeated codes are skipped; for a repeat, the print code of its
            // first row is the one kept.
            if (box.Length == 0 || !seen.Add(box))
                continue;
            var printCode = printCol == null ? null : CellText(ws.Cell(r, printCol.Value));
            list.Add(new WbBoxRow(box, string.IsNullOrEmpty(printCode) ? null : printCode));
        }
        if (list.Count == 0)
            throw new WbBoxFileException($"В файле нет ни одного {ColBox}.");
        return list;
        }
    }

    /// <summary>Собирает файл для кабинета WB — 5 колонок, ровно как он выдаёт сам.</summary>
    public static void Write(string path, IEnumerable<WbFillRow> rows)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Sheet1");
        var header = new[] { ColProduct, ColQuantity, ColBox, ColExpiry, ColPrintCode };
        // Column 4 (expiry) gets only its header and stays empty in every row.
        for (int c = 0; c < header.Length; c++)
            ws.Cell(1, c + 1).Value = header[c];
        // Текстовый формат на колонках 1, 3 и 5: длинные баркоды не должны превращаться в числа.
        ws.Column(1).Style.NumberFormat.Format = "@";
        ws.Column(3).Style.NumberFormat.Format = "@";
        ws.Column(5).Style.NumberFormat.Format = "@";

        int r = 2;
        foreach (var row in rows)
        {
            ws.Cell(r, 1).SetValue(row.ProductBarcode);
            ws.Cell(r, 2).SetValue(row.Quantity);
            ws.Cell(r, 3).SetValue(row.BoxBarcode);
            if (row.PrintCode != null)
                ws.Cell(r, 5).SetValue(row.PrintCode);
            r++;
        }
        ws.Columns(1, 5).AdjustToContents();
        try
        {
            wb.SaveAs(path);
        }
        catch (IOException)
        {
            throw new WbBoxFileException("Не удалось сохранить: файл с таким именем открыт в Excel. Закройте его или выберите другое имя.");
        }
    }

    internal static string CellText(IXLCell cell)
    {
        var v = cell.Value;
        // Numbers go through decimal so long barcodes keep all their digits: 4600000000000000
        // stored as a double would print as "4.6E+15", but as a decimal it prints in full.
        if (v.IsNumber)
            return ((decimal)v.GetNumber()).ToString(CultureInfo.InvariantCulture);
        return cell.GetString().Trim();
    }

    /// <summary>
    /// Makes header matching ignore surrounding spaces, letter case and the ё/е difference.
    /// </summary>
    internal static string Normalize(string s)
        => s.Trim().ToLowerInvariant().Replace('ё', 'е');
}

/// <summary>Файл товаров поставки для кабинета WB: две колонки, Баркод и Количество.</summary>
public static class WbSupplyGoodsFile
{
    public const string ColBarcode = "Баркод";
    public const string ColQuantity = "Количество";

    public static void Write(string path, IEnumerable<KeyValuePair<string, int>> goods)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Sheet1");
        ws.Cell(1, 1).Value = ColBarcode;
        ws.Cell(1, 2).Value = ColQuantity;
        ws.Column(1).Style.NumberFormat.Format = "@";
        int r = 2;
        // Each pair becomes its own row; repeated barcodes are not merged.
        foreach (var (barcode, qty) in goods)
        {
            ws.Cell(r, 1).SetValue(barcode);
            ws.Cell(r, 2).SetValue(qty);
            r++;
        }
        ws.Columns(1, 2).AdjustToContents();
        try { wb.SaveAs(path); }
        catch (IOException) { throw new WbBoxFileException("Не удалось сохранить: файл с таким именем открыт в Excel. Закройте его или выберите другое имя."); }
    }
}
