/*
 * Writes an FBS pick list to an .xlsx workbook: one sheet with a bold header row, then one row per
 * FbsPickRow in the order given, pick address first. Any IOException while saving is rethrown as
 * WbBoxFileException with a message for the user.
 */
using BoxFlow.Core.Fbo;
using ClosedXML.Excel;

namespace BoxFlow.Core.Fbs;

/// <summary>Строка листа подбора: товар, сколько взять и где он лежит.</summary>
public record FbsPickRow(string Article, string TechSize, string Barcode, string Title, int Quantity, string Address, string OtherAddresses);

/// <summary>Лист подбора FBS (.xlsx) — строки в порядке обхода склада.</summary>
public static class FbsPickListFile
{
    /// <summary>
    /// Column positions in Write follow this order, so column 4 is the barcode column that gets
    /// text format.
    /// </summary>
    private static readonly string[] Header = ["Место", "Артикул", "Размер", "Баркод", "Наименование", "Кол-во", "Другие места"];

    public static void Write(string path, IReadOnlyList<FbsPickRow> rows)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Лист подбора");
        for (var c = 0; c < Header.Length; c++)
            ws.Cell(1, c + 1).Value = Header[c];
        ws.Row(1).Style.Font.Bold = true;
        // Barcodes stay text, so Excel does not turn them into numbers.
        ws.Column(4).Style.NumberFormat.Format = "@";
        var r = 2;
        foreach (var row in rows)
        {
            ws.Cell(r, 1).SetValue(row.Address);
            ws.Cell(r, 2).SetValue(row.Article);
            ws.Cell(r, 3).SetValue(row.TechSize);
            ws.Cell(r, 4).SetValue(row.Barcode);
            ws.Cell(r, 5).SetValue(row.Title);
            ws.Cell(r, 6).SetValue(row.Quantity);
            ws.Cell(r, 7).SetValue(row.OtherAddresses);
            r++;
        }
        // Widths are fitted after every row is filled, so the longest value sets each column.
        ws.Columns(1, Header.Length).AdjustToContents();
        try { wb.SaveAs(path); }
        catch (IOException) { throw new WbBoxFileException("Не удалось сохранить: файл с таким именем открыт в Excel. Закройте его или выберите другое имя."); }
    }
}
