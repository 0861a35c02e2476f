using System.Text.Json;
using System.Text.Json.Serialization;

namespace BoxFlow.Core.ChestnyZnak;

/// <summary>Документы ввода в оборот и вывода из оборота и коды в том виде, в каком их принимает ЧЗ.</summary>
public static class IntroduceDocument
{
    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>Длина КИ без разделителей: 01 + GTIN (14) + 21 + серийный номер (13).</summary>
    private const int KiLength = 31;

    /// <summary>
    /// Код идентификации (КИ): 01 + GTIN + 21 + серийный номер, без GS и криптохвоста (91/92/93).
    /// Повторный вызов ничего не меняет.
    /// </summary>
    public static string Ki(string code)
    {
        var s = code.Trim().TrimStart('\u001D');
        var gs = s.IndexOf('\u001D', Math.Min(18, s.Length));
        if (gs >= 0)
            return s[..gs];
        // Without separators the serial has no end mark; the tail starts with 91 or 93 right
        // after the 13-character serial.
        return s.Length > KiLength && s.StartsWith("01") && (s[KiLength..].StartsWith("91") || s[KiLength..].StartsWith("93"))
            ? s[..KiLength]
            : s;
    }

    /// <summary>Код ТН ВЭД — ровно 10 цифр (пробелы и точки отбрасываются), иначе null.</summary>
    public static string? NormalizeTnVed(string? text)
    {
        if (text is null) return null;
        var digits = new string(text.Where(c => c is not (' ' or '.' or '\u00a0')).ToArray());
        return digits.Length == 10 && digits.All(char.IsAsciiDigit) ? digits : null;
    }

    /// <summary>
    /// LP_INTRODUCE_GOODS — ввод в оборот товара собственного производства в РФ: участник, производитель
    /// и собственник — один ИНН (из сертификата). У каждого кода — ТН ВЭД и документ соответствия его товара.
    /// </summary>
    public static byte[] Introduce(string inn, DateTime productionDate,
        IEnumerable<(string Code, string? TnVed, CzPermit? Permit)> products) =>
        JsonSerializer.SerializeToUtf8Bytes(new
        {
            participant_inn = inn,
            producer_inn = inn,
            owner_inn = inn,
            production_date = Day(productionDate),
            production_type = "OWN_PRODUCTION",
            products = products.Select(p => new
            {
                uit_code = Ki(p.Code),
                tnved_code = p.TnVed,
                certificate_document_data = p.Permit is { } d
                    ? new[] { new { certificate_type = d.Type, certificate_number = d.Number, certificate_date = Day(d.Date) } }
                    : null,
            }),
        }, Json);

    /// <summary>
    /// LK_RECEIPT — вывод из оборота при дистанционной продаже (action DISTANCE) за день продажи. Первичный
    /// документ у каждого кода свой: кассовый чек (номер ФД), без чека — заказ маркетплейса; в шапке — документ
    /// первого кода. Цена — в рублях, в документ идёт в копейках. Место деятельности — МОД: КПП (у ИП нет) и ФИАС.
    /// </summary>
    public static byte[] Receipt(string inn, DateTime saleDate, string? kpp, string? fiasId, IReadOnlyList<SoldProduct> products)
    {
        var first = PrimaryDocument(products[0]);
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            inn,
            action = "DISTANCE",
            action_date = Day(saleDate),
            document_type = first.Type,
            document_number = first.Number,
            document_date = first.Date,
            primary_document_custom_name = first.CustomName,
            kpp = string.IsNullOrWhiteSpace(kpp) ? null : kpp,
            fias_id = string.IsNullOrWhiteSpace(fiasId) ? null : fiasId,
            products = products.Select(p => (p, d: PrimaryDocument(p))).Select(x => new
            {
                cis = Ki(x.p.Cis),
                product_cost = (long)Math.Round(x.p.Price * 100),
                primary_document_type = x.d.Type,
                primary_document_number = x.d.Number,
                primary_document_date = x.d.Date,
                primary_document_custom_name = x.d.CustomName,
            }),
        }, Json);
    }

    private static (string Type, string Number, string Date, string? CustomName) PrimaryDocument(SoldProduct p) =>
        p.ReceiptNumber is { } fd
            ? ("RECEIPT", fd.ToString(), Day(p.Date), null)
            : ("OTHER", p.OrderNumber, Day(p.Date), "Заказ маркетплейса");

    private static string Day(DateTime date) => date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Проданный код для LK_RECEIPT: цена в рублях, дата продажи, номер фискального документа кассового чека
/// (null — чека нет) и номер заказа маркетплейса.
/// </summary>
public record SoldProduct(string Cis, decimal Price, DateTime Date, long? ReceiptNumber, string OrderNumber);
