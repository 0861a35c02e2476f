/*
 * Reads sales that carry marking codes from an .xlsx archive of FBS assembly tasks. Read opens the
 * workbook and locates columns by matching header fragments in the first row of the first sheet.
 * Every later row with a code and a numeric order number becomes an FbsSale, and optional columns
 * that are missing leave their fields empty, null or zero. CellDate and ParseDecimal read dates
 * and prices whether a cell holds a typed value or text.
 */
using System.Globalization;
using BoxFlow.Core.Fbo;
using ClosedXML.Excel;

namespace BoxFlow.Core.Fbs;

/// <summary>
/// Выгрузка «Архив сборочных заданий» (FBS) из кабинета WB, .xlsx. Колонки ищутся по заголовку
/// в первой строке; в результат идут только строки с КИЗ.
/// </summary>
public static class FbsArchiveFile
{
    /// <summary>
    /// Header titles quoted in the errors for the two required columns.
    /// </summary>
    public const string ColOrderId = "Номер задания";
    public const string ColCis = "КИЗ";

    // Header fragments, compared after lower-casing; the first column that contains one wins.
    private static readonly string[] OrderIdKeys = ["номер задания", "№ задания", "id задания", "сборочное задание"];
    private static readonly string[] CisKeys = ["киз", "код маркировки", "sgtin"];
    private static readonly string[] RidKeys = ["rid", "уникальный идентификатор"];
    private static readonly string[] PriceKeys = ["цена", "сумма"];
    private static readonly string[] OrderDateKeys = ["дата заказа", "дата создания"];
    private static readonly string[] ReceiptNumberKeys = ["номер чека", "номер фд", "фискальный документ"];
    private static readonly string[] ReceiptDateKeys = ["дата чека", "дата продажи"];
    private static readonly string[] FiscalDriveKeys = ["номер фн", "фискальный накопитель"];
    private static readonly string[] NmIdKeys = ["артикул wb", "nmid", "номенклатура"];
    private static readonly string[] BarcodeKeys = ["баркод", "штрихкод"];

    /// <summary>Продажи с КИЗ. Нет нужных колонок или файл не .xlsx — FormatException; файл занят — IOException.</summary>
    public static List<FbsSale> Read(string path)
    {
        XLWorkbook wb;
        try { wb = new XLWorkbook(path); }
        catch (IOException) { throw; }
        catch (Exception)
        {
            throw new FormatException("Не удалось открыть файл. Нужна выгрузка архива сборочных заданий (.xlsx) из кабинета WB.");
        }

        using (wb)
        {
            var ws = wb.Worksheets.First();
            // Headers are kept in column order with normalized text, so Find picks the leftmost
            // matching column.
            var headers = ws.Row(1).CellsUsed()
                .Select(c => (Col: c.Address.ColumnNumber, Text: WbBoxFile.Normalize(c.GetString())))
                .ToList();
            int? Find(string[] keys)
            {
                // A header matches when it contains any fragment, so "номер задания wb" matches
                // the order id keys. With no match the default tuple has column 0, which Find
                // turns into null.
                var found = headers.FirstOrDefault(h => keys.Any(h.Text.Contains));
                return found.Col > 0 ? found.Col : null;
            }

            var orderCol = Find(OrderIdKeys)
                ?? throw new FormatException($"В файле нет колонки «{ColOrderId}». Нужна выгрузка архива сборочных заданий из кабинета WB.");
            var cisCol = Find(CisKeys)
                ?? throw new FormatException($"В файле нет колонки «{ColCis}». Выгрузите архив сборочных заданий с кодами маркировки.");
            int? ridCol = Find(RidKeys), priceCol = Find(PriceKeys), orderDateCol = Find(OrderDateKeys),
                receiptCol = Find(ReceiptNumberKeys), receiptDateCol = Find(ReceiptDateKeys),
                driveCol = Find(FiscalDriveKeys), nmCol = Find(NmIdKeys), barcodeCol = Find(BarcodeKeys);

            var list = new List<FbsSale>();
            // An empty sheet gives 1, so the loop reads no rows.
            var last = ws.LastRowUsed()?.RowNumber() ?? 1;
            for (var r = 2; r <= last; r++)
            {
                // Reads the cell in the current row; a column that was not found reads as an empty
                // string.
                string Text(int? col) => col is { } c ? WbBoxFile.CellText(ws.Cell(r, c)) : "";
                var cis = Text(cisCol);
                // Rows without a code or with no readable order number can't be withdrawn.
                if (cis.Length == 0 || !long.TryParse(Text(orderCol), out var orderId))
                    continue;
                // An unreadable price becomes 0, an unreadable receipt number null, an empty
                // fiscal drive null and an unreadable article 0.
                list.Add(new FbsSale(orderId, Text(ridCol), cis,
                    ParseDecimal(Text(priceCol)) ?? 0, false,
                    CellDate(ws, r, orderDateCol),
                    long.TryParse(Text(receiptCol), out var receipt) ? receipt : null,
                    CellDate(ws, r, receiptDateCol),
                    Text(driveCol) is { Length: > 0 } drive ? drive : null,
                    long.TryParse(Text(nmCol), out var nmId) ? nmId : 0,
                    Text(barcodeCol)));
            }
            return list;
        }
    }

    private static DateTime? CellDate(IXLWorksheet ws, int row, int? col)
    {
        if (col is null) return null;
        var cell = ws.Cell(row, col.Value);
        // Cells holding a typed date are taken as is. Only text is parsed, first with ru-RU rules
        // and then with invariant rules, both read as local time; text that fits neither gives
        // null.
        if (cell.Value.IsDateTime) return cell.Value.GetDateTime();
        var text = cell.GetString().Trim();
        return DateTime.TryParse(text, CultureInfo.GetCultureInfo("ru-RU"), DateTimeStyles.AssumeLocal, out var d)
            || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out d)
            ? d : null;
    }

    private static decimal? ParseDecimal(string text)
    {
        // Spaces, non-breaking spaces and a decimal comma are normalised first. So "1 234,50"
        // becomes 1234.50, while "1,234.50" becomes 1.234.50 and gives null.
        var s = text.Replace(" ", "").Replace("\u00a0", "").Replace(',', '.');
        return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : null;
    }
}
