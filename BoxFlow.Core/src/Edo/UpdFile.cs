using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace BoxFlow.Core.Edo;

/// <summary>
/// An UPD in format 5.03, as Wildberries issues them.
///
/// The file is kept as it was loaded, whitespace included. Build works on a copy of it, sets
/// the file id and puts the signer block in; nothing else is rebuilt.
/// </summary>
public class UpdFile
{
    private const string FileNameTail = "_0_1_0_0_0_00";

    private const string SignerType = "1";

    private const string AuthorityMethod = "6";

    private static readonly Encoding Win1251;

    static UpdFile()
    {
        // Code page 1251 is not available on .NET until the code-pages provider is registered,
        // so GetEncoding would throw without this line.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Win1251 = Encoding.GetEncoding(1251);
    }

    private readonly XDocument _doc;
    private readonly XElement _document;
    private readonly XElement _table;

    private UpdFile(XDocument doc)
    {
        _doc = doc;

        var file = doc.Root!;
        _document = file.Element("Документ")
            ?? throw new UpdFormatException("В файле нет раздела «Документ».");
        _table = _document.Element("ТаблСчФакт")
            ?? throw new UpdFormatException("В УПД нет таблицы товаров.");

        var invoice = _document.Element("СвСчФакт")
            ?? throw new UpdFormatException("В УПД нет сведений о документе (СвСчФакт).");

        Number = (string?)invoice.Attribute("НомерДок") ?? "";
        Date = (string?)invoice.Attribute("ДатаДок") ?? "";

        var seller = invoice.Element("СвПрод")?.Element("ИдСв");
        // An individual entrepreneur's ИННФЛ is preferred, then the organisation's ИННЮЛ; if
        // neither exists the result is an empty string.
        SellerInn = (string?)seller?.Element("СвИП")?.Attribute("ИННФЛ")
                    ?? (string?)seller?.Element("СвЮЛУч")?.Attribute("ИННЮЛ") ?? "";
        // The seller's name is taken from the document's НаимЭконСубСост attribute, not from
        // СвПрод.
        SellerName = (string?)_document.Attribute("НаимЭконСубСост") ?? "";
        SellerAddress = AddressOf(invoice.Element("СвПрод"));

        var buyer = invoice.Element("СвПокуп");
        var buyerCompany = buyer?.Element("ИдСв")?.Element("СвЮЛУч");
        BuyerInn = (string?)buyerCompany?.Attribute("ИННЮЛ") ?? "";
        BuyerKpp = (string?)buyerCompany?.Attribute("КПП") ?? "";
        BuyerName = (string?)buyerCompany?.Attribute("НаимОрг") ?? "";
        BuyerAddress = AddressOf(buyer);

        Function = (string?)_document.Attribute("Функция") ?? "";
        Format = (string?)file.Attribute("ВерсФорм") ?? "";
        CirculationCode = (string?)invoice.Element("ДопСвФХЖ1")?.Attribute("СпОбстФДОП") ?? "";

        var basis = _document.Element("СвПродПер")?.Element("СвПер")?.Element("ОснПер");
        BasisName = (string?)basis?.Attribute("РеквНаимДок") ?? "";
        BasisNumber = (string?)basis?.Attribute("РеквНомерДок") ?? "";
        BasisDate = (string?)basis?.Attribute("РеквДатаДок") ?? "";
        // Missing parts of the basis are left empty inside the template, for example "Договор №
        // от ". The template is used only when ОснПер exists.
        Basis = basis is null ? "" : $"{BasisName} № {BasisNumber} от {BasisDate}";
    }

    /// <summary>
    /// The address of a participant: the free text where there is one, otherwise the pieces of
    /// an address in RF format joined by commas.
    /// </summary>
    private static string AddressOf(XElement? participant)
    {
        var address = participant?.Element("Адрес");
        if (address is null)
            return "";

        var text = (string?)address.Element("АдрИнф")?.Attribute("АдрТекст");
        if (text is { Length: > 0 })
            return text.Trim();

        var ru = address.Element("АдрРФ");
        if (ru is not null)
            return string.Join(", ",
                ru.Attributes().Select(a => a.Value.Trim()).Where(v => v.Length > 0));

        return "";
    }

    public string Function { get; }

    /// <summary>What kind of document it is, in Russian — for the screen, not the file.</summary>
    public string FunctionName => Function switch
    {
        "ДОП" => "Первичный документ",
        "СЧФДОП" => "Счёт-фактура и первичный документ",
        "СЧФ" => "Счёт-фактура",
        _ => Function
    };

    public string Format { get; }

    /// <summary><c>00005</c> — transfer to an agent (комиссионер).</summary>
    public string CirculationCode { get; }

    /// <summary>What the circulation code means, in Russian — for the screen.</summary>
    public string CirculationName => CirculationCode switch
    {
        "" => "",
        "00005" => "Передача агенту (комиссионеру)",
        _ => "Код " + CirculationCode
    };

    public string SellerAddress { get; } = "";
    public string BuyerKpp { get; } = "";
    public string BuyerAddress { get; } = "";
    public string BasisName { get; } = "";
    public string BasisNumber { get; } = "";
    public string BasisDate { get; } = "";

    public string Number { get; }
    public string Date { get; }
    public string SellerInn { get; }
    public string SellerName { get; }
    public string BuyerInn { get; }
    public string BuyerName { get; }
    public string Basis { get; }

    /// <summary>
    /// Lines are rebuilt from the XML on each read, so they reflect a RemoveCode made earlier.
    /// </summary>
    public IReadOnlyList<UpdLine> Lines => Items().Select(ToLine).ToList();

    public int TotalCodes => Items().Sum(i => CodeElements(i).Count());

    public static UpdFile Load(string path) => Load(File.ReadAllBytes(path));

    public static UpdFile Load(byte[] bytes)
    {
        XDocument doc;
        try
        {
            using var stream = new MemoryStream(bytes);
            // Whitespace is preserved so that Build can write the file back with its original
            // layout; the gap handling in RemoveCode and Build depends on the text nodes being
            // there.
            doc = XDocument.Load(stream, LoadOptions.PreserveWhitespace);
        }
        catch (XmlException ex)
        {
            throw new UpdFormatException("Файл не похож на XML: " + ex.Message, ex);
        }

        var root = doc.Root;
        if (root?.Name.LocalName != "Файл" || root.Element("Документ") is null)
            throw new UpdFormatException("Это не УПД: в файле нет разделов «Файл» и «Документ».");

        // Only the KND and ВерсФорм are checked here. The constructor then requires Документ,
        // ТаблСчФакт and СвСчФакт and throws UpdFormatException if one is missing.
        if ((string?)root.Element("Документ")!.Attribute("КНД") != "1115131")
            throw new UpdFormatException("Это не УПД (КНД 1115131), а другой документ.");

        if ((string?)root.Attribute("ВерсФорм") != "5.03")
            throw new UpdFormatException($"Формат {(string?)root.Attribute("ВерсФорм")} не поддерживается — нужен УПД 5.03, как выдаёт WB.");

        return new UpdFile(doc);
    }

    /// <summary>
    /// Drops one code (КИЗ) from a line and fixes the quantity.
    ///
    /// Pass the line number and the index among the codes of THAT line. The last code can't be
    /// removed — an empty line is a mistake, not a fix.
    /// </summary>
    public void RemoveCode(int lineNumber, int index)
    {
        // A НомСтр that does not parse counts as line 0. If several lines share a number, the
        // first one is used.
        var item = Items().FirstOrDefault(i => LineNumber(i) == lineNumber)
            ?? throw new ArgumentException($"Строки {lineNumber} нет в УПД.", nameof(lineNumber));

        var codes = CodeElements(item).ToList();
        if (index < 0 || index >= codes.Count)
            throw new ArgumentOutOfRangeException(nameof(index));
        // Range checking happens before this, so a bad index on a one-code line raises
        // ArgumentOutOfRangeException and not this error.
        if (codes.Count == 1)
            throw new InvalidOperationException($"В строке {lineNumber} это последний код — строку целиком не удаляем.");

        var code = codes[index];

        // The indentation in front of the element goes together with it, so no empty line is left.
        if (code.PreviousNode is XText gap && string.IsNullOrWhiteSpace(gap.Value))
            gap.Remove();

        code.Remove();

        // One code is one unit, so the quantity in the line drops by one.
        var quantity = ParseQuantity(item) - 1m;
        item.SetAttributeValue("КолТов", FormatQuantity(quantity));

        // The table total too, or the file no longer adds up.
        _table.Element("ВсегоОпл")?.SetAttributeValue(
            "КолНеттоВс",
            FormatQuantity(Items().Sum(ParseQuantity)));
    }

    /// <summary>A file name in the form Диадок expects.</summary>
    public string MakeFileId(string receiverId, string senderId, Guid id)
    {
        // If the document date cannot be parsed, the local current date is used instead, so the id
        // depends on the day it is generated.
        var day = DateTime.TryParseExact(
            Date, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed
            : DateTime.Today;

        // The Guid is written in D form (hyphenated). For example, a date of 05.03.2024 gives
        // "…_20240305_<guid>_0_1_0_0_0_00".
        return $"ON_NSCHFDOPPR_{receiverId.Trim()}_{senderId.Trim()}_{day:yyyyMMdd}_{id:D}{FileNameTail}";
    }

    /// <summary>
    /// A copy of the file with the given file id and the signer block put in.
    /// </summary>
    public byte[] Build(string fileId, UpdSigner signer)
    {
        if (string.IsNullOrWhiteSpace(signer.LastName) || string.IsNullOrWhiteSpace(signer.FirstName))
            throw new ArgumentException("Нужны фамилия и имя подписанта.", nameof(signer));
        if (string.IsNullOrWhiteSpace(signer.Position))
            throw new ArgumentException("Нужна должность подписанта.", nameof(signer));

        // The loaded document is deep-copied, so Build can be called repeatedly and never changes
        // the loaded state.
        var doc = new XDocument(_doc);
        var document = doc.Root!.Element("Документ")!;

        doc.Root.SetAttributeValue("ИдФайл", fileId);

        // A signer block already in the file is removed rather than added to, so the file
        // carries only one.
        foreach (var old in document.Elements("Подписант").ToList())
        {
            if (old.PreviousNode is XText gap && string.IsNullOrWhiteSpace(gap.Value))
                gap.Remove();
            old.Remove();
        }

        // Only surname, first name and position are required. The patronymic is added only when it
        // is not blank, and all three values are trimmed.
        var fio = new XElement("ФИО", new XAttribute("Фамилия", signer.LastName.Trim()),
            new XAttribute("Имя", signer.FirstName.Trim()));
        if (!string.IsNullOrWhiteSpace(signer.MiddleName))
            fio.Add(new XAttribute("Отчество", signer.MiddleName.Trim()));

        var person = new XElement(
            "Подписант",
            new XAttribute("Должн", signer.Position.Trim()),
            new XAttribute("ТипПодпис", SignerType),
            new XAttribute("СпосПодтПолном", AuthorityMethod),
            new XText("\n      "),
            fio,
            new XText("\n    "));

        // The signer goes after СвПродПер where there is one, after the table otherwise.
        var anchor = document.Element("СвПродПер") ?? document.Element("ТаблСчФакт")!;
        // The leading newline and indent are placed before the new block, matching the gaps that
        // were removed above.
        anchor.AddAfterSelf(new XText("\n    "), person);

        // The file is written in windows-1251.
        using var stream = new MemoryStream();
        using (var xw = XmlWriter.Create(stream, new XmlWriterSettings
        {
            Encoding = Win1251,
            // Never re-indent: the whitespace stays as it was loaded.
            Indent = false,
            NewLineHandling = NewLineHandling.None
        }))
        {
            doc.Save(xw);
        }

        return stream.ToArray();
    }

    private IEnumerable<XElement> Items() => _table.Elements("СведТов");

    /// <summary>
    /// A line without ДопСведТов or НомСредИдентТов gives no codes rather than an error.
    /// </summary>
    private static IEnumerable<XElement> CodeElements(XElement item) =>
        item.Element("ДопСведТов")?.Element("НомСредИдентТов")?.Elements("КИЗ")
        ?? Enumerable.Empty<XElement>();

    private static int LineNumber(XElement item) =>
        int.TryParse((string?)item.Attribute("НомСтр"), out var n) ? n : 0;

    private static decimal ParseQuantity(XElement item) =>
        decimal.TryParse((string?)item.Attribute("КолТов"), NumberStyles.Number,
            CultureInfo.InvariantCulture, out var q) ? q : 0m;

    /// <summary>
    /// Up to six decimals are written and trailing zeros are dropped, for example 2.500m gives
    /// "2.5" and 4m gives "4".
    /// </summary>
    private static string FormatQuantity(decimal q) =>
        q.ToString("0.######", CultureInfo.InvariantCulture);

    private static UpdLine ToLine(XElement item)
    {
        var details = item.Element("ДопСведТов");
        return new UpdLine(
            LineNumber(item),
            (string?)item.Attribute("НаимТов") ?? "",
            (string?)details?.Attribute("КодТов") ?? "",
            (string?)details?.Attribute("АртикулТов") ?? "",
            ParseQuantity(item),
            CodeElements(item).Select(c => c.Value.Trim()).ToList());
    }
}
