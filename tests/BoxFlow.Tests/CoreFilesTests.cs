/*
 * Checks how the core file classes read and write files, using real files. The UPD tests build a
 * windows-1251 XML document in memory from a template. The workbook tests write Excel files into a
 * temporary directory that each test instance gets for itself. Upd builds the sample document and
 * can swap one fragment so that one of the loader's format checks fails. The UPD tests load the
 * sample, check its codes, remove one code, build a new file and reload it to compare the lines.
 * The workbook tests either write with a file class and read raw cells through Rows, or build
 * sheets through Sheet and read them with the file class. Dispose deletes the temporary directory
 * and everything in it.
 */
using System.Text;
using BoxFlow.Core.ChestnyZnak;
using BoxFlow.Core.Edo;
using BoxFlow.Core.Fbo;
using BoxFlow.Core.Fbs;
using ClosedXML.Excel;

namespace BoxFlow.Tests;

public class CoreFilesTests : IDisposable
{
    /// <summary>
    /// Three codes with the same GTIN that differ only in their tails. Repeating them across and
    /// within lines produces the duplicate issues the check must report.
    /// </summary>
    private const string A = "0104600000000008215AAA", B = "0104600000000008215BBB", C = "0104600000000008215CCC";
    private const string Foreign = "0104610000000007215XXX";
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own directory.
    /// Dispose removes the directory recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("boxflow-core-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string File(string name) => Path.Combine(_dir, name);

    /// <summary>
    /// Builds the sample UPD with three lines holding 3, 4 and 1 codes, which matches the declared
    /// total of 8. An empty from targets "\0", which the template never contains, so the text stays
    /// unchanged. string.Replace would throw on an empty search string. Replace changes every
    /// occurrence, so renaming Файл also renames the closing tag and the ИдФайл attribute.
    /// </summary>
    private static byte[] Upd(string from = "", string to = "")
    {
        // Writes one СведТов element whose КолТов is the number of codes passed, so the quantity
        // always equals the length of the КИЗ list. n also feeds the line's name, barcode and
        // article.
        static string Line(int n, params string[] codes) =>
            $"\n      <СведТов НомСтр=\"{n}\" НаимТов=\"Футболка {n}\" КолТов=\"{codes.Length}\">\n        <ДопСведТов КодТов=\"460000000000{n}\" АртикулТов=\"T-{n}\">\n          <НомСредИдентТов>"
            + string.Concat(codes.Select(c => $"\n            <КИЗ>{c}</КИЗ>")) + "\n          </НомСредИдентТов>\n        </ДопСведТов>\n      </СведТов>";
        var xml = $"""
            <?xml version="1.0" encoding="windows-1251"?>
            <Файл ИдФайл="old" ВерсФорм="5.03">
              <Документ КНД="1115131" Функция="СЧФДОП" НаимЭконСубСост="ИП Петров">
                <СвСчФакт НомерДок="123" ДатаДок="05.03.2024">
                  <СвПрод><ИдСв><СвИП ИННФЛ="770000000001"/></ИдСв><Адрес><АдрИнф АдрТекст=" Москва, ул. Мира, 1 "/></Адрес></СвПрод>
                  <СвПокуп><ИдСв><СвЮЛУч НаимОрг="ООО «Вайлдберриз»" ИННЮЛ="7721546864" КПП="502401001"/></ИдСв><Адрес><АдрРФ Индекс="142181" Город=" Подольск " Улица=""/></Адрес></СвПокуп>
                  <ДопСвФХЖ1 СпОбстФДОП="00005"/>
                </СвСчФакт>
                <ТаблСчФакт>{Line(1, A, B, Foreign)}{Line(2, A, "bad", C, C)}{Line(3, B.Replace("BBB", "EEE"))}
                  <ВсегоОпл КолНеттоВс="8"/>
                </ТаблСчФакт>
                <СвПродПер><СвПер><ОснПер РеквНаимДок="Договор" РеквНомерДок="7" РеквДатаДок="01.01.2024"/></СвПер></СвПродПер>
                <Подписант Должн="Старый"/>
              </Документ>
            </Файл>
            """.Replace(from.Length > 0 ? from : "\0", to);
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(1251).GetBytes(xml);
    }

    [Fact]
    public void UpdLoadedCheckedMendedAndBuilt()
    {
        var upd = UpdFile.Load(Upd());
        // The seller's name is expected to come from the НаимЭконСубСост attribute of Документ,
        // and the seller's address is expected trimmed.
        Assert.Equal(("123", "05.03.2024", "770000000001", "ИП Петров", "Москва, ул. Мира, 1"), (upd.Number, upd.Date, upd.SellerInn, upd.SellerName, upd.SellerAddress));
        // The buyer's address is expected as the index and the city joined by ", ", with the empty
        // street left out. Basis is expected to be composed from the three ОснПер attributes.
        Assert.Equal(("7721546864", "502401001", "142181, Подольск", "Договор № 7 от 01.01.2024"), (upd.BuyerInn, upd.BuyerKpp, upd.BuyerAddress, upd.Basis));
        // TotalCodes counts every КИЗ, malformed and duplicate ones included: 3 + 4 + 1 = 8.
        Assert.Equal(8, upd.TotalCodes);
        Assert.Equal($"1 Футболка 1 4600000000001 T-1 3 {A},{B},{Foreign}", Show(upd)[0]);

        var issues = UpdCodeCheck.Check(upd.Lines, upd.SellerInn);
        Assert.Equal([
            new UpdCodeIssue(1, 2, Foreign, "Чужой GTIN 04610000000007 (у строки 04600000000008)"),
            new UpdCodeIssue(2, 0, A, "Повтор кода из строки 1"),
            new UpdCodeIssue(2, 1, "bad", "Неверный формат кода"),
            new UpdCodeIssue(2, 3, C, "Повтор кода в этой строке")], issues);

        upd.RemoveCode(1, 2);
        Assert.Equal([A, B], upd.Lines[0].Codes);
        Assert.Equal(2m, upd.Lines[0].Quantity);

        var id = Guid.NewGuid();
        // The receiver id is passed padded and is expected trimmed. The name is expected to hold,
        // in order, a prefix, receiver, sender, the document date as year-month-day digits, the
        // guid and a fixed tail.
        var fileId = upd.MakeFileId(" 2BM-R ", "2BM-S", id);
        Assert.Equal($"ON_NSCHFDOPPR_2BM-R_2BM-S_20240305_{id:D}_0_1_0_0_0_00", fileId);
        var bytes = upd.Build(fileId, new UpdSigner(" Петров ", "Иван", " ", "Директор"));
        var text = Encoding.GetEncoding(1251).GetString(bytes);
        Assert.StartsWith($"<?xml version=\"1.0\" encoding=\"windows-1251\"?>\n<Файл ИдФайл=\"{fileId}\"", text);
        Assert.Contains("<Подписант Должн=\"Директор\" ТипПодпис=\"1\" СпосПодтПолном=\"6\">\n      <ФИО Фамилия=\"Петров\" Имя=\"Иван\" />", text);
        Assert.DoesNotContain("Старый", text);
        Assert.Contains($"<КИЗ>{B}</КИЗ>\n          </НомСредИдентТов>", text);
        // The total is recomputed from the codes left after the removal: 8 − 1 = 7.
        Assert.Contains("<ВсегоОпл КолНеттоВс=\"7\" />", text);
        // Loading the built bytes must give back the same lines, which proves the removal and the
        // encoding survive a round trip.
        Assert.Equal(Show(upd), Show(UpdFile.Load(bytes)));
    }

    /// <summary>
    /// Each pair turns the valid sample into a document the loader must refuse. The cases are text
    /// before the declaration, another КНД, another form version, a renamed root, a renamed table
    /// and a renamed invoice element.
    /// </summary>
    [Theory]
    [InlineData("<?xml", "junk<?xml")]
    [InlineData("КНД=\"1115131\"", "КНД=\"1115125\"")]
    [InlineData("ВерсФорм=\"5.03\"", "ВерсФорм=\"5.01\"")]
    [InlineData("Файл", "File")]
    [InlineData("ТаблСчФакт", "Табл")]
    [InlineData("СвСчФакт", "СвДок")]
    public void UpdLoadRefusesOtherFiles(string from, string to)
        => Assert.Throws<UpdFormatException>(() => UpdFile.Load(Upd(from, to)));

    [Theory]
    [InlineData(9, 0, typeof(ArgumentException))]
    [InlineData(1, 3, typeof(ArgumentOutOfRangeException))]
    [InlineData(1, -1, typeof(ArgumentOutOfRangeException))]
    [InlineData(3, 0, typeof(InvalidOperationException))]
    public void UpdRemoveCodeRefuses(int line, int index, Type error)
    {
        var upd = UpdFile.Load(Upd());
        Assert.Throws(error, () => upd.RemoveCode(line, index));
        Assert.Equal(8, upd.TotalCodes);
    }

    /// <summary>
    /// A blank last name or a blank position is refused. The first name is set in both cases and
    /// the middle name is null.
    /// </summary>
    [Theory]
    [InlineData("", "Иван", "Директор")]
    [InlineData("Петров", "Иван", "")]
    public void UpdBuildNeedsSigner(string last, string first, string position)
        => Assert.Throws<ArgumentException>(() => UpdFile.Load(Upd()).Build("id", new UpdSigner(last, first, null, position)));

    /// <summary>
    /// One code A is checked against the Cz data. It passes when its status is INTRODUCED and the
    /// owner equals the seller's INN or either INN is blank. A different owner, another status, an
    /// empty status or no entry at all each yield exactly one problem.
    /// </summary>
    [Theory]
    [InlineData("INTRODUCED", "77", "77", null)]
    [InlineData("INTRODUCED", "", "77", null)]
    [InlineData("INTRODUCED", "78", "", null)]
    [InlineData("INTRODUCED", "78", "77", "Владелец в ЧЗ — другой ИНН (78)")]
    [InlineData("EMITTED", "77", "77", "В ЧЗ: Эмитирован")]
    [InlineData("", "77", "77", "Код не найден в ЧЗ")]
    [InlineData(null, null, "77", "Код не найден в ЧЗ")]
    public void UpdCodeCheckAgainstCz(string? status, string? owner, string sellerInn, string? problem)
    {
        var cz = new Dictionary<string, CzCisInfo>();
        // owner is null only in the row where status is null, and that row skips this assignment.
        if (status is not null) cz[A] = new(A, status, owner!);
        var issues = UpdCodeCheck.Check([new UpdLine(1, "", null, null, 1, [A])], sellerInn, cz);
        Assert.Equal(problem, issues.SingleOrDefault()?.Problem);
    }

    [Fact]
    public void WbBoxFileWrittenAndReadBack()
    {
        var path = File("boxes.xlsx");
        // Three product rows in two boxes; the second WB_123 row has no print code.
        WbBoxFile.Write(path, [new("4600000000008", 3, "WB_123", "*Ab1"), new("04600000000015", 2, "WB_123", null), new("2000000000015", 1, "456789012345678", null)]);
        // Read is expected to give one entry per distinct box, in order of first appearance,
        // keeping the print code given for WB_123.
        Assert.Equal([new("WB_123", "*Ab1"), new("456789012345678", null)], WbBoxFile.Read(path));
        var rows = Rows(path, 5);
        Assert.Equal([WbBoxFile.ColProduct, WbBoxFile.ColQuantity, WbBoxFile.ColBox, WbBoxFile.ColExpiry, WbBoxFile.ColPrintCode], rows[0]);
        // The 14-digit barcode keeps its leading zero because it is written as text. The quantity
        // comes back as a number and the empty columns come back as empty strings.
        Assert.Equal(["04600000000015", 2.0, "WB_123", "", ""], rows[2]);
    }

    [Fact]
    public void WbBoxFileReadsCabinetFile()
    {
        // The lower-case, space-padded header must still be taken as the box column. The box code
        // stored as a number is expected back as its digits. The row with an empty box cell is
        // skipped, and an empty print-code cell reads as null.
        var path = Sheet("cab.xlsx", ["Баркод товара", " шк короба ", "ШК короба для печати"], [null, 123456789012345.0, "*P1"], [null, "", "*P2"], [null, "WB_9", ""]);
        Assert.Equal([new("123456789012345", "*P1"), new("WB_9", null)], WbBoxFile.Read(path));
    }

    [Theory]
    [InlineData(0, "В файле нет колонки «ШК короба»")]
    [InlineData(1, "В файле нет ни одного ШК короба.")]
    [InlineData(2, "Не удалось открыть файл")]
    public void WbBoxFileReadRefuses(int kind, string message)
    {
        var path = kind switch
        {
            0 => Sheet("a.xlsx", ["Баркод товара", "Кол-во товаров"], ["4600000000008", 1.0]),
            1 => Sheet("b.xlsx", ["ШК короба"]),
            _ => File("c.xlsx"),
        };
        // For kind 2 the path does not exist until this writes plain text into it, so the file
        // exists but is not a workbook.
        if (kind == 2) System.IO.File.WriteAllText(path, "not a workbook");
        Assert.StartsWith(message, Assert.Throws<WbBoxFileException>(() => WbBoxFile.Read(path)).Message);
    }

    [Fact]
    public void WbSupplyGoodsFileWrittenAndReadBack()
    {
        var path = File("goods.xlsx");
        // Repeated barcodes stay as separate rows, in the order given.
        WbSupplyGoodsFile.Write(path, [new("04600000000008", 3), new("2000000000015", 1), new("04600000000008", 2)]);
        Assert.Equal([["Баркод", "Количество"], ["04600000000008", 3.0], ["2000000000015", 1.0], ["04600000000008", 2.0]], Rows(path, 2));
    }

    [Fact]
    public void FbsPickListWrittenAndReadBack()
    {
        var path = File("pick.xlsx");
        // The second row's empty size and empty places must come back as blank cells.
        FbsPickListFile.Write(path, [new("T-1", "42", "04600000000008", "Футболка", 2, "A-1-3", "A-2-1, B-1"), new("T-2", "", "2000000000015", "Носки", 1, "", "")]);
        Assert.Equal([
            ["Место", "Артикул", "Размер", "Баркод", "Наименование", "Кол-во", "Другие места"],
            ["A-1-3", "T-1", "42", "04600000000008", "Футболка", 2.0, "A-2-1, B-1"],
            ["", "T-2", "", "2000000000015", "Носки", 1.0, ""]], Rows(path, 7));
    }

    [Fact]
    public void FbsArchiveFileRead()
    {
        var ordered = new DateTime(2024, 3, 5, 10, 0, 0);
        // Only the first row fills every column. Row 555 has an empty КИЗ, row "abc" has an order
        // number that is not a number, and row 556 has a null Rid and no trailing cells.
        var path = Sheet("archive.xlsx",
            ["Номер задания", "Rid", "КИЗ", "Цена", "Дата заказа", "Номер чека", "Дата чека", "Номер ФН", "Артикул WB", "Баркод"],
            [1234567890.0, "r1", A, "1 234,50", ordered, 77.0, "06.03.2024 12:30", "9999078900001234", 123456.0, "4600000000008"],
            [555.0, "r2", "", 10.0],
            ["abc", "r3", B, 10.0],
            [556.0, null, C, 990.0]);
        // The price text with a space group separator and a comma decimal parses to 1234.50. The
        // receipt date is parsed from text. The rows with an empty КИЗ and a non-numeric order
        // number are left out. Row 556 gets "" for Rid and null, 0 or "" for its missing trailing
        // columns.
        Assert.Equal([
            new FbsSale(1234567890, "r1", A, 1234.50m, false, ordered, 77, new DateTime(2024, 3, 6, 12, 30, 0), "9999078900001234", 123456, "4600000000008"),
            new FbsSale(556, "", C, 990m, false, null, null, null, null, 0, "")], FbsArchiveFile.Read(path));
    }

    [Theory]
    [InlineData("Заказ", "КИЗ", "нет колонки «Номер задания»")]
    [InlineData("Номер задания", "Стикер", "нет колонки «КИЗ»")]
    [InlineData(null, null, "Не удалось открыть файл")]
    public void FbsArchiveFileReadRefuses(string? orderHeader, string? cisHeader, string message)
    {
        var path = File("bad.xlsx");
        if (orderHeader is null) System.IO.File.WriteAllText(path, "not a workbook");
        else Sheet("bad.xlsx", [orderHeader, cisHeader]);
        // Both a missing required column and a file that is not a workbook surface as
        // FormatException, with the missing column named in the message.
        Assert.Contains(message, Assert.Throws<FormatException>(() => FbsArchiveFile.Read(path)).Message);
    }

    private string Sheet(string name, params object?[][] rows) => TestSupport.Sheet(File(name), rows);

    /// <summary>Text cells as text, numbers as double: a barcode stored as a number fails.</summary>
    private static object[][] Rows(string path, int cols)
    {
        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheet(1);
        return ws.RowsUsed().Select(r => Enumerable.Range(1, cols).Select(c => r.Cell(c).Value)
            .Select(v => v.IsNumber ? (object)v.GetNumber() : v.IsBlank ? "" : v.GetText()).ToArray()).ToArray();
    }

    /// <summary>
    /// One text per line, made of its number, name, barcode, article, quantity and codes. Two loads
    /// compare equal only if all of these agree.
    /// </summary>
    private static List<string> Show(UpdFile upd) => upd.Lines.Select(l => $"{l.Number} {l.Name} {l.Barcode} {l.Article} {l.Quantity} {string.Join(",", l.Codes)}").ToList();
}
