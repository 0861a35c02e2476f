/*
 * Downloads the marked-goods excise report from the analytics endpoint and turns each row into a
 * WbExciseOperation. GetExciseReportAsync sends a POST through WbHttp.SendAsync, passing the
 * token, the category name, a request factory and mappers for 401/403 and rate-limit responses. It
 * then deserializes the body and drops rows whose excise field is blank. Identifiers, dates and
 * fiscal numbers are normalized through Text and ParseDate. LimitMessage builds the rate-limit
 * text for the 429 mapper. CheckTokenAsync sends only a ping and discards the reply.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BoxFlow.Core.Wb;

/// <summary>
/// Чтение фискальных данных о реализациях маркированных товаров через WB API
/// раздела «Аналитика» (отчёт excise-report).
///
/// Отчёт даёт по каждой реализации КИЗ, фискальный документ, фискальный
/// накопитель и дату, по которым сверяются продажи и отгрузки.
///
/// ТОКЕН. Аналитика — отдельная категория, и токен может её иметь или нет
/// (отказ 401/403).
///
/// ЛИМИТ. WB режет запросы (HTTP 429), и лимит общий для всех программ
/// с доступом к кабинету.
/// </summary>
public class WbAnalyticsClient
{
    public static string BaseUrl { get; } =
        Environment.GetEnvironmentVariable("BOXFLOW_WB_ANALYTICS_URL") is { Length: > 0 } url
            ? url.TrimEnd('/')
            : "https://seller-analytics-api.wildberries.ru";

    private const string Category = "Аналитика";

    /// <summary>
    /// AllowReadingFromString accepts numbers sent as text, such as "123" for nm_id or price.
    /// Case-insensitive matching maps keys like "name" or "srid" onto the record properties that
    /// have no explicit JSON name.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    private readonly HttpClient _http;

    public WbAnalyticsClient(HttpClient http)
    {
        _http = http;
    }

    /// <summary>Проверить токен: есть ли у него категория «Аналитика».</summary>
    public async Task CheckTokenAsync(string token, CancellationToken ct = default)
    {
        // Nothing here inspects the response, so any failure must come out of SendAsync itself.
        using var response = await WbHttp.SendAsync(
            _http, token, Category,
            () => new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/ping"),
            ct);
    }

    /// <summary>Выгрузить фискальные данные по реализациям за период.</summary>
    public async Task<List<WbExciseOperation>> GetExciseReportAsync(
        string token, DateTime from, DateTime to, CancellationToken ct = default)
    {
        // Only the calendar dates of from and to are sent; any time of day is dropped.
        var url = $"{BaseUrl}/api/v1/analytics/excise-report?dateFrom={from:yyyy-MM-dd}&dateTo={to:yyyy-MM-dd}";
        // A factory is passed instead of a message because an HttpRequestMessage can be sent only
        // once. The first mapper returns a token-specific exception for 401 and 403 and null for
        // every other status. The last mapper turns the wait time into the limit text.
        using var response = await WbHttp.SendAsync(
            _http, token, Category,
            () => new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(new { countries = Array.Empty<string>() }),
            },
            ct,
            (status, _) => status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                ? new WbApiException(
                    "WB не дал отчёт: у токена нет категории «Аналитика» или токен истёк. "
                    + "Создайте токен с категориями «Контент» и «Аналитика» (для FBS — ещё «Маркетплейс») "
                    + "и замените его в «Настройках» → «Заменить токен».",
                    status)
                : null,
            false,
            wait => new WbApiException(LimitMessage(wait), HttpStatusCode.TooManyRequests));

        ExciseResponse? report;
        try
        {
            // A literal null body deserializes to null; that case is handled by the null checks in
            // the loop below.
            report = await response.Content.ReadFromJsonAsync<ExciseResponse>(Json, ct);
        }
        catch (JsonException)
        {
            throw new WbApiException("WB вернул непонятный ответ. Попробуйте ещё раз через минуту.");
        }

        var result = new List<WbExciseOperation>();
        // A missing report, body or data list gives an empty result rather than an error.
        foreach (var line in report?.Response?.Data ?? new List<ExciseRow>())
        {
            if (string.IsNullOrWhiteSpace(line.ExciseShort))
            {
                continue; // Пустой фискальный документ.
            }

            // Srid wins when it is non-blank. Otherwise Rid is used, whether it came as text or a
            // number, so rid 12345 gives "12345". If both are absent, the value is an empty
            // string.
            var srid = !string.IsNullOrWhiteSpace(line.Srid) ? line.Srid.Trim() : Text(line.Rid) ?? "";
            // Operation type 2 sets the flag. With NumberStyles.None only bare digits parse:
            // "00123" gives 123, while "-5" or "1.0" give null.
            result.Add(new WbExciseOperation(
                srid, line.ExciseShort.Trim(),
                line.NmId ?? 0, line.Barcode?.Trim() ?? "",
                line.Price ?? 0, line.CurrencyNameShort ?? "",
                line.OperationTypeId == 2,
                ParseDate(line.FiscalDt),
                long.TryParse(Text(line.FiscalDocNumber), NumberStyles.None,
                    CultureInfo.InvariantCulture, out var n) ? n : null,
                Text(line.FiscalDriveNumber),
                line.Name ?? ""));
        }

        return result;
    }

    /// <summary>Сообщение о лимите WB, включая время следующей загрузки.</summary>
    public static string LimitMessage(TimeSpan? wait)
    {
        var at = "Попробуйте позже. ";
        if (wait is { } w && w > TimeSpan.Zero)
        {
            // Uses local time. If the wait crosses midnight, the day and month are appended: a
            // 3-hour wait at 22:30 shows "01:30" followed by the next date.
            var when = DateTime.Now.Add(w);
            at = $"Следующая загрузка — примерно в {when:HH:mm}"
                 + (when.Date > DateTime.Today ? $" {when:dd.MM}" : "") + ". ";
        }
        return "WB пока не выдаёт отчёт по маркированным товарам: лимит — 10 запросов "
               + "за 5 часов, у базового токена — 2 в "
               + "сутки (лимит общий для всех программ с доступом к кабинету). " + at
               + "Уже загруженные продажи сохранены — выберите период, и они покажутся без запроса к WB.";
    }

    /// <summary>
    /// Only the first ten characters are parsed, so a timestamp with a time part yields just its
    /// date. Shorter or non-matching text yields null.
    /// </summary>
    private static DateTime? ParseDate(string? s) =>
        string.IsNullOrWhiteSpace(s)
            ? null
            : DateTime.TryParseExact(s.Trim()[..Math.Min(10, s.Trim().Length)],
                "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                ? d
                : null;

    /// <summary>
    /// Прочитать значение, которое WB может отдать текстом или числом.
    /// Для прочих видов значения возвращается null.
    /// </summary>
    private static string? Text(JsonElement? e) =>
        e?.ValueKind switch
        {
            JsonValueKind.String => e.Value.GetString() is { Length: > 0 } s ? s.Trim() : null,
            JsonValueKind.Number => e.Value.GetRawText(),
            _ => null,
        };

    private record ExciseResponse(ExciseResponseBody? Response);

    private record ExciseResponseBody(List<ExciseRow>? Data);

    private record ExciseRow(
        string? Name,
        decimal? Price,
        [property: JsonPropertyName("currency_name_short")] string? CurrencyNameShort,
        [property: JsonPropertyName("excise_short")] string? ExciseShort,
        string? Barcode,
        [property: JsonPropertyName("nm_id")] long? NmId,
        [property: JsonPropertyName("operation_type_id")] int? OperationTypeId,
        [property: JsonPropertyName("fiscal_doc_number")] JsonElement? FiscalDocNumber,
        [property: JsonPropertyName("fiscal_dt")] string? FiscalDt,
        [property: JsonPropertyName("fiscal_drive_number")] JsonElement? FiscalDriveNumber,
        JsonElement? Rid,
        string? Srid);
}
