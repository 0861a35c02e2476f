/*
 * Fetches a seller's Wildberries product cards and checks a content token. GetAllCardsAsync pages
 * through the catalog: each page's cursor is sent back as the start of the next request, and the
 * loop ends on a short, empty or cursorless page. Every page is requested with descending sort
 * until WB answers 400. From then on, SortRejected stays set and every later request on this
 * instance omits the sort. All HTTP traffic goes through WbHttp.SendAsync, which attaches the
 * token, retries and turns failures into WbApiException. Responses are deserialized into the DTO
 * classes at the end of the file.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace BoxFlow.Core.Wb;

/// <summary>
/// API контента Wildberries: GET /ping и POST /content/v2/get/cards/list.
/// Категория токена — «Контент».
/// </summary>
public class WbContentClient
{
    public const string BaseUrl = "https://content-api.wildberries.ru";
    /// <summary>
    /// Page limit sent in every request, and also the end-of-catalog threshold: a cursor total
    /// below it marks the last page.
    /// </summary>
    public const int PageSize = 100;

    private readonly HttpClient _http;

    public WbContentClient(HttpClient http) => _http = http;

    /// <summary>
    /// Success is simply returning without an exception; any rejection surfaces as the exception
    /// thrown by WbHttp.SendAsync, and the response is disposed unread.
    /// </summary>
    public async Task CheckTokenAsync(string token, CancellationToken ct = default)
    {
        using var response = await SendAsync(
            token,
            () => new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/ping"),
            ct);
    }

    /// <summary>Все карточки продавца, курсорный проход по страницам до конца каталога.</summary>
    public async IAsyncEnumerable<List<WbCard>> GetAllCardsAsync(
        string token, [EnumeratorCancellation] CancellationToken ct = default)
    {
        // A null cursor makes the first request carry only the limit; later requests resume after
        // the previous page's cursor.
        WbCursor? cursor = null;
        while (true)
        {
            var page = await GetCardsPageAsync(token, cursor, ct);
            if (page.Cards.Count > 0) yield return page.Cards;
            // Example: a cursor total of 100 with 100 cards fetches another page, while a total of
            // 37 ends the loop after yielding those 37 cards; an empty page also stops, so a stuck
            // cursor cannot loop forever.
            if (page.Cursor is null || page.Cursor.Total < PageSize || page.Cards.Count == 0) yield break;
            cursor = page.Cursor;
        }
    }

    /// <summary>
    /// WB отклонил запрос с сортировкой (400) — дальше страницы запрашиваются без неё.
    /// </summary>
    public bool SortRejected { get; private set; }

    /// <summary>
    /// A 400 on the sorted request sets SortRejected and immediately repeats the same page without
    /// sort, so the caller sees no error; any 400, whatever its cause, triggers this. A 400 on the
    /// unsorted request propagates.
    /// </summary>
    private async Task<WbCardsListResponse> GetCardsPageAsync(
        string token, WbCursor? after, CancellationToken ct)
    {
        if (!SortRejected)
        {
            try
            {
                return await RequestCardsPageAsync(token, after, sorted: true, ct);
            }
            catch (WbApiException ex) when (ex.Status == System.Net.HttpStatusCode.BadRequest)
            {
                SortRejected = true;
            }
        }
        return await RequestCardsPageAsync(token, after, sorted: false, ct);
    }

    private async Task<WbCardsListResponse> RequestCardsPageAsync(
        string token, WbCursor? after, bool sorted, CancellationToken ct)
    {
        // The limit is always present; updatedAt and nmID are added only when continuing after a
        // previous page, copied unchanged from its cursor.
        var cursor = new Dictionary<string, object?> { ["limit"] = PageSize };
        if (after is not null)
        {
            cursor["updatedAt"] = after.UpdatedAt;
            cursor["nmID"] = after.NmId;
        }
        // Both variants send the same cursor and filter; only the sorted one adds the descending
        // sort block.
        object settings = sorted
            ? new { sort = new { ascending = false }, cursor, filter = new { withPhoto = -1 } }
            : new { cursor, filter = new { withPhoto = -1 } };
        var body = new { settings };

        using var response = await SendAsync(
            token,
            () => new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/content/v2/get/cards/list")
                { Content = JsonContent.Create(body) },
            ct);
        // A JSON null body deserializes to null and is reported as a WbApiException without a
        // status.
        var page = await response.Content.ReadFromJsonAsync<WbCardsListResponse>(ct);
        return page ?? throw new WbApiException("WB вернул пустой ответ.");
    }

    /// <summary>
    /// Passes a factory rather than a message because WbHttp may resend, and each attempt needs a
    /// fresh HttpRequestMessage; "Контент" is the category named in the 403 message.
    /// </summary>
    private Task<HttpResponseMessage> SendAsync(
        string token, Func<HttpRequestMessage> createRequest, CancellationToken ct) =>
        WbHttp.SendAsync(_http, token, "Контент", createRequest, ct);
}

public class WbCardsListResponse
{
    /// <summary>
    /// Defaults to an empty list so a response without a cards field still yields Count 0.
    /// </summary>
    [JsonPropertyName("cards")] public List<WbCard> Cards { get; set; } = new();
    [JsonPropertyName("cursor")] public WbCursor? Cursor { get; set; }
}

/// <summary>Карточка товара — только то, что нужно для номенклатуры.</summary>
public class WbCard
{
    [JsonPropertyName("nmID")] public long NmId { get; set; }
    [JsonPropertyName("vendorCode")] public string? VendorCode { get; set; }
    [JsonPropertyName("brand")] public string? Brand { get; set; }
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("subjectName")] public string? SubjectName { get; set; }
    [JsonPropertyName("sizes")] public List<WbSize> Sizes { get; set; } = new();
    [JsonPropertyName("characteristics")] public List<WbCharacteristic>? Characteristics { get; set; }
    [JsonPropertyName("photos")] public List<WbPhoto>? Photos { get; set; }
    [JsonPropertyName("updatedAt")] public string? UpdatedAt { get; set; }
}

public class WbPhoto
{
    [JsonPropertyName("big")] public string? Big { get; set; }
    [JsonPropertyName("c246x328")] public string? Small { get; set; }
    [JsonPropertyName("tm")] public string? Thumb { get; set; }
}

public class WbCharacteristic
{
    [JsonPropertyName("name")] public string? Name { get; set; }
    /// <summary>Значения бывают строкой, числом, списком и объектом.</summary>
    [JsonPropertyName("value")] public object? Value { get; set; }
}

public class WbSize
{
    [JsonPropertyName("chrtID")] public long ChrtId { get; set; }
    [JsonPropertyName("techSize")] public string? TechSize { get; set; }
    [JsonPropertyName("wbSize")] public string? WbSizeName { get; set; }
    [JsonPropertyName("skus")] public List<string> Skus { get; set; } = new();
}

/// <summary>
/// Read from each response and fed back by RequestCardsPageAsync; Total is compared with PageSize
/// to detect the end.
/// </summary>
public class WbCursor
{
    [JsonPropertyName("updatedAt")] public string? UpdatedAt { get; set; }
    [JsonPropertyName("nmID")] public long? NmId { get; set; }
    [JsonPropertyName("total")] public int Total { get; set; }
}
