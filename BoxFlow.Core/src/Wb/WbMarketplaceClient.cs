/*
 * Wraps the Wildberries Marketplace API for orders, marking codes, supplies and warehouses, and
 * holds the JSON shapes of its answers. Most public methods build a path relative to BaseUrl, send
 * it through the private SendAsync, and read the body with ReadAsync, which turns a null or
 * malformed answer into a WbApiException. List reads follow a "next" cursor up to a fixed page
 * cap, and methods that take order IDs deduplicate them and send one request per chunk, merging
 * the answers in chunk order. Supply PATCH calls also check the result of each item, and closing a
 * supply parses a 409 body into a WbDeliverException. The only mutable state is a request counter,
 * updated atomically.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BoxFlow.Core.Wb;

// Методы Wildberries Marketplace API: сборочные задания, поставки,
// маркировка (Честный знак) и архив заказов.
public class WbMarketplaceClient
{
    /// <summary>
    /// Label passed to WbHttp.SendAsync with every request this class sends, DeliverAsync included.
    /// </summary>
    private const string Category = "Маркетплейс";

    /// <summary>
    /// Chunk size for meta, stickers and adding orders to a supply; GetStatusesAsync uses chunks of
    /// 1000 instead.
    /// </summary>
    public const int BatchSize = 100;

    public static string BaseUrl { get; } = Environment.GetEnvironmentVariable("BOXFLOW_WB_MARKETPLACE_URL") is { Length: > 0 } custom
        ? custom.TrimEnd('/')
        : Environment.GetEnvironmentVariable("BOXFLOW_WB_SANDBOX") == "1"
            ? "https://marketplace-api-sandbox.wildberries.ru"
            : "https://marketplace-api.wildberries.ru";

    /// <summary>
    /// True for any URL other than the exact production one, so a custom URL from
    /// BOXFLOW_WB_MARKETPLACE_URL also counts as sandbox.
    /// </summary>
    public static bool IsSandbox => BaseUrl != "https://marketplace-api.wildberries.ru";

    private readonly HttpClient _http;

    public WbMarketplaceClient(HttpClient http) => _http = http;

    // Проверка токена.
    public async Task CheckTokenAsync(string token, CancellationToken ct = default)
    {
        // Only whether the call succeeds matters, so the response is disposed unread.
        using var _ = await SendAsync(token, HttpMethod.Get, "/ping", null, ct);
    }

    public async Task<List<WbNewOrder>> GetNewOrdersAsync(string token, CancellationToken ct = default)
    {
        using var response = await SendAsync(token, HttpMethod.Get, "/api/v3/orders/new", null, ct);
        var data = await ReadAsync<WbNewOrdersResponse>(response, ct);
        return data.Orders;
    }

    // Все заказы, созданные в окне from–to.
    public async Task<List<WbNewOrder>> GetOrdersAsync(string token, DateTimeOffset from, DateTimeOffset to, CancellationToken ct = default)
    {
        var result = new List<WbNewOrder>();
        // The callback always returns true, so reading stops only on the paging rules of
        // GetOrdersPagedAsync, and every page is held in memory at once.
        await GetOrdersPagedAsync(token, from, to, page =>
        {
            result.AddRange(page);
            return Task.FromResult(true);
        }, ct);
        return result;
    }

    // Постранично: onPage получает каждую страницу сразу, false прекращает чтение.
    // Продолжение курсором next.
    public async Task GetOrdersPagedAsync(string token, DateTimeOffset from, DateTimeOffset to,
        Func<List<WbNewOrder>, Task<bool>> onPage, CancellationToken ct = default)
    {
        // A cursor of 0 requests the first page.
        long next = 0;
        // At most 200 pages of 1000 orders, 200,000 orders per call, even if the cursor keeps
        // advancing.
        for (int page = 0; page < 200; page++)
        {
            // Both bounds are sent as Unix seconds, so fractions of a second in from and to are
            // dropped.
            using var response = await SendAsync(token, HttpMethod.Get,
                $"/api/v3/orders?limit=1000&next={next}&dateFrom={from.ToUnixTimeSeconds()}&dateTo={to.ToUnixTimeSeconds()}", null, ct);
            var data = await ReadAsync<WbOrdersPage>(response, ct);

            // The page goes to the callback before the stop checks, so the last, short page is
            // still delivered; returning false stops before the next request is sent.
            if (!await onPage(data.Orders))
                break;

            // Three ways to stop: a page shorter than 1000 is the last one, a cursor of 0 means
            // nothing follows, and an unchanged cursor would fetch the same page again forever.
            // Example: 1000 orders with next=0 still ends the loop.
            if (data.Orders.Count < 1000 || data.Next == 0 || data.Next == next)
                break;

            next = data.Next;
        }
    }

    // Статусы выбранных заказов. Пакет — до 1000 номеров сразу.
    public async Task<List<WbOrderStatus>> GetStatusesAsync(string token, IEnumerable<long> orderIds, CancellationToken ct = default)
    {
        var result = new List<WbOrderStatus>();

        // Duplicates are removed first, then the IDs are cut into chunks: 2500 unique IDs give
        // three POSTs of 1000, 1000 and 500. An empty input sends nothing and returns an empty
        // list.
        foreach (var chunk in orderIds.Distinct().Chunk(1000))
        {
            using var response = await SendAsync(token, HttpMethod.Post, "/api/v3/orders/status",
                new { orders = chunk }, ct);
            var data = await ReadAsync<WbOrderStatusResponse>(response, ct);
            result.AddRange(data.Orders);
        }

        return result;
    }

    // Архив заказов за выбранный месяц. Число страниц ограничено, чтобы один проход
    // не ушёл в бесконечность.
    public async Task<List<WbArchiveOrder>> GetArchiveOrdersAsync(string token, int year, int month, CancellationToken ct = default)
    {
        var result = new List<WbArchiveOrder>();
        long next = 0;

        // The cap of 500 pages is larger than the 200 used for current orders and supplies.
        for (int page = 0; page < 500; page++)
        {
            using var response = await SendAsync(token, HttpMethod.Get,
                $"/api/marketplace/v3/fbs/orders/archive?year={year}&month={month}&limit=1000&next={next}", null, ct);
            var data = await ReadAsync<WbArchiveOrdersPage>(response, ct);

            result.AddRange(data.Orders);

            // Here next is nullable, so a missing or null cursor ends paging just as 0 does.
            if (data.Orders.Count < 1000 || data.Next is null or 0 || data.Next == next)
                break;

            next = data.Next.Value;
        }

        return result;
    }

    // Метаданные заказов — пачкой до 100 номеров.
    public async Task<List<WbOrderMeta>> GetOrdersMetaAsync(string token, IEnumerable<long> orderIds, CancellationToken ct = default)
    {
        var result = new List<WbOrderMeta>();

        // Example: 250 IDs with 10 repeats leave 240 unique ones, sent as 100, 100 and 40.
        foreach (var chunk in orderIds.Distinct().Chunk(BatchSize))
        {
            using var response = await SendAsync(token, HttpMethod.Post, "/api/marketplace/v3/orders/meta",
                new { orders = chunk }, ct);
            var data = await ReadAsync<WbOrdersMetaResponse>(response, ct);
            result.AddRange(data.Orders);
        }

        return result;
    }

    // Стикеры сборочных заданий (PNG 58×40) — пачкой до 100 номеров.
    public async Task<List<WbSticker>> GetStickersAsync(string token, IEnumerable<long> orderIds, CancellationToken ct = default)
    {
        var result = new List<WbSticker>();

        foreach (var chunk in orderIds.Distinct().Chunk(BatchSize))
        {
            // The size and format of the stickers are fixed in the query string, not passed by the
            // caller.
            using var response = await SendAsync(token, HttpMethod.Post,
                "/api/v3/orders/stickers?type=png&width=58&height=40", new { orders = chunk }, ct);
            var data = await ReadAsync<WbStickersResponse>(response, ct);
            result.AddRange(data.Stickers);
        }

        return result;
    }

    // Код маркировки (Честный знак) для заказа.
    public async Task SetSgtinAsync(string token, long orderId, string code, CancellationToken ct = default)
    {
        // The body always holds an array with just this one code.
        using var _ = await SendAsync(token, HttpMethod.Put, $"/api/v3/orders/{orderId}/meta/sgtin",
            new { sgtins = new[] { code } }, ct);
    }

    // Удаляет для заказа добавленный ранее ЧЗ-код.
    public async Task DeleteSgtinAsync(string token, long orderId, CancellationToken ct = default)
    {
        using var _ = await SendAsync(token, HttpMethod.Delete, $"/api/v3/orders/{orderId}/meta?key=sgtin", null, ct);
    }

    // ---------------------------------------------------------------- поставки

    public async Task<string> CreateSupplyAsync(string token, string name, CancellationToken ct = default)
    {
        // The anonymous object serializes as {"name": ...}.
        using var response = await SendAsync(token, HttpMethod.Post, "/api/v3/supplies", new { name }, ct);
        var data = await ReadAsync<WbCreatedSupply>(response, ct);
        // Both null and empty IDs count as a missing supply number.
        return string.IsNullOrEmpty(data.Id)
            ? throw new WbApiException("WB не вернул номер новой поставки.")
            : data.Id;
    }

    /// <summary>
    /// Starts from cursor 0 and discards the returned cursor.
    /// </summary>
    public async Task<List<WbSupply>> GetSuppliesAsync(string token, CancellationToken ct = default)
        => (await GetSuppliesFromAsync(token, 0, ct)).Item1;

    // Список поставок начиная с курсора startNext; вместе со списком возвращается
    // последнее значение курсора, чтобы вызывающий мог продолжить чтение.
    public async Task<(List<WbSupply>, long)> GetSuppliesFromAsync(string token, long startNext, CancellationToken ct = default)
    {
        var result = new List<WbSupply>();
        // Cursor of the request being made; it is what the method returns.
        long next = startNext;

        for (int page = 0; page < 200; page++)
        {
            using var response = await SendAsync(token, HttpMethod.Get, $"/api/v3/supplies?limit=1000&next={next}", null, ct);
            var data = await ReadAsync<WbSuppliesPage>(response, ct);
            result.AddRange(data.Supplies);
            // Same stop rules as order paging: a short page, a cursor of 0, or an unchanged
            // cursor.
            if (data.Supplies.Count < 1000 || data.Next == 0 || data.Next == next)
                break;
            next = data.Next;
        }

        // The returned cursor is the one that fetched the final page, not the one that page
        // returned. Example: start 0, first page 1000 items with next=5, second page 300 items
        // with next=9, which gives (1300 supplies, 5). A caller resuming from 5 reads that second
        // page again.
        return (result, next);
    }

    public async Task<WbSupply> GetSupplyAsync(string token, string supplyId, CancellationToken ct = default)
    {
        using var response = await SendAsync(token, HttpMethod.Get,
            $"/api/v3/supplies/{Uri.EscapeDataString(supplyId)}", null, ct);
        return await ReadAsync<WbSupply>(response, ct);
    }

    public async Task DeleteSupplyAsync(string token, string supplyId, CancellationToken ct = default)
    {
        using var _ = await SendAsync(token, HttpMethod.Delete,
            $"/api/v3/supplies/{Uri.EscapeDataString(supplyId)}", null, ct);
    }

    // Добавление сборочных заданий в поставку — пачкой до 100 номеров за раз.
    public async Task AddOrdersToSupplyAsync(string token, string supplyId, IEnumerable<long> orderIds, CancellationToken ct = default)
    {
        // Chunks go out one after another, so if a later one fails, the orders in the earlier
        // chunks have already been sent.
        foreach (var chunk in orderIds.Distinct().Chunk(BatchSize))
        {
            using var _ = await SendAsync(token, HttpMethod.Patch,
                $"/api/marketplace/v3/supplies/{Uri.EscapeDataString(supplyId)}/orders",
                new { orders = chunk }, ct);
        }
    }

    public async Task<List<long>> GetSupplyOrderIdsAsync(string token, string supplyId, CancellationToken ct = default)
    {
        using var response = await SendAsync(token, HttpMethod.Get,
            $"/api/marketplace/v3/supplies/{Uri.EscapeDataString(supplyId)}/order-ids", null, ct);
        var data = await ReadAsync<WbSupplyOrderIds>(response, ct);
        return data.OrderIds;
    }

    public async Task<List<WbShippingPoint>> GetShippingPointsAsync(string token, string city, int cargoType, CancellationToken ct = default)
    {
        using var response = await SendAsync(token, HttpMethod.Get,
            $"/api/marketplace/v3/fbs/shipping-points?city={Uri.EscapeDataString(city)}&cargoType={cargoType}", null, ct);
        var data = await ReadAsync<WbShippingPointsResponse>(response, ct);
        return data.ShippingPoints;
    }

    // Пункт, способ и дата отгрузки поставки.
    public async Task SetShippingMethodAsync(string token, string supplyId, long shippingPointId, string shippingType, DateOnly shippingDate, CancellationToken ct = default)
    {
        // The endpoint takes an array of supplies; here it always holds just one. The date is sent
        // as yyyy-MM-dd, for example 2 March as "...-03-02".
        var body = new
        {
            supplies = new[]
            {
                new
                {
                    supplyId,
                    shippingPointId,
                    shippingType,
                    shippingDate = shippingDate.ToString("yyyy-MM-dd")
                }
            }
        };

        using var response = await SendAsync(token, HttpMethod.Patch,
            "/api/marketplace/v3/fbs/supplies/shipping-method", body, ct);
        // Even when the request succeeds, each entry in the answer carries its own Success flag,
        // so the results are checked as well.
        var result = await ReadAsync<WbBatchResults>(response, ct);
        ThrowIfBatchFailed(result, "параметры отгрузки");
    }

    // Привязка электронной транспортной накладной к поставке.
    public async Task SetWaybillAsync(string token, string supplyId, string waybillUuid, CancellationToken ct = default)
    {
        var body = new
        {
            supplies = new[]
            {
                new { supplyId, waybillUuid }
            }
        };

        using var response = await SendAsync(token, HttpMethod.Patch,
            "/api/marketplace/v3/fbs/supplies/waybill", body, ct);
        var result = await ReadAsync<WbBatchResults>(response, ct);
        ThrowIfBatchFailed(result, "ЭТрН");
    }

    // Закрытие поставки. Ответ 409 разбирается отдельно, чтобы показать причину отказа.
    public async Task DeliverAsync(string token, string supplyId, CancellationToken ct = default)
    {
        // This calls WbHttp.SendAsync directly, passing ParseDeliverError to read the error body,
        // so it skips the private SendAsync and does not add to RequestCount.
        using var _ = await WbHttp.SendAsync(_http, token, Category,
            () => new HttpRequestMessage(HttpMethod.Patch, BaseUrl + $"/api/v3/supplies/{Uri.EscapeDataString(supplyId)}/deliver"),
            ct, ParseDeliverError);
    }

    public async Task<WbSupplyBarcode> GetSupplyBarcodeAsync(string token, string supplyId, CancellationToken ct = default)
    {
        using var response = await SendAsync(token, HttpMethod.Get,
            $"/api/v3/supplies/{Uri.EscapeDataString(supplyId)}/barcode?type=png", null, ct);
        return await ReadAsync<WbSupplyBarcode>(response, ct);
    }

    public async Task<List<WbWarehouse>> GetWarehousesAsync(string token, CancellationToken ct = default)
    {
        using var response = await SendAsync(token, HttpMethod.Get, "/api/v3/warehouses", null, ct);
        // The root of this answer is a JSON array, not an object that wraps a list.
        return await ReadAsync<List<WbWarehouse>>(response, ct);
    }

    /// <summary>
    /// Shared by concurrent calls on one instance; Interlocked and Volatile keep the count from
    /// losing increments.
    /// </summary>
    private int _requestCount;

    // Сколько запросов ушло в WB через этот клиент.
    public int RequestCount => Volatile.Read(ref _requestCount);

    private Task<HttpResponseMessage> SendAsync(string token, HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // Counted before sending, so requests that fail are counted as well.
        Interlocked.Increment(ref _requestCount);
        // Hands WbHttp a factory instead of a built message, so every call of the factory yields a
        // new HttpRequestMessage with its own content.
        return WbHttp.SendAsync(_http, token, Category, () =>
        {
            var request = new HttpRequestMessage(method, BaseUrl + path);
            // A null body, as in GET and DELETE, leaves the request without content.
            if (body is not null)
                request.Content = JsonContent.Create(body);
            return request;
        }, ct);
    }

    /// <summary>
    /// A JSON literal null throws "пустой ответ", and a JsonException becomes a message asking to
    /// retry. Other exceptions, such as cancellation, pass through unchanged.
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<T>(ct)
                ?? throw new WbApiException("WB вернул пустой ответ.");
        }
        catch (JsonException)
        {
            throw new WbApiException("WB вернул непонятный ответ. Попробуйте ещё раз через минуту.");
        }
    }

    private static void ThrowIfBatchFailed(WbBatchResults results, string what)
    {
        // Only the first failed item is reported; an empty Results list passes.
        var failed = results.Results.FirstOrDefault(r => !r.Success);
        if (failed is not null)
            throw new WbApiException($"WB не принял {what}: {failed.Error?.Detail ?? "причина не указана"}");
    }

    // 409 на закрытии поставки: тело разбирается отдельно — там код ошибки и список заказов,
    // из-за которых поставку не удалось закрыть.
    private static Exception? ParseDeliverError(HttpStatusCode status, string body)
    {
        // Returns null for every status other than 409, and also for a null or unparseable 409
        // body.
        if (status != HttpStatusCode.Conflict)
            return null;

        try
        {
            var error = JsonSerializer.Deserialize<WbDeliverError>(body);
            if (error is null)
                return null;
            // A missing data block or order list becomes an empty list, so the count check below
            // is safe.
            var orders = error.Data?.Orders ?? [];
            // The known codes are matched first, then any code that comes with orders, then the
            // fallback. Example: code "X" with 3 orders gives "У 3 заказов…"; code "X" with no
            // orders and a null Message gives "WB не закрыл поставку: X".
            var message = error.Code switch
            {
                "SupplyShippingRequired" => "WB требует указать пункт, способ и дату отгрузки.",
                "SupplyHasZeroOrders" => "В поставке нет ни одного заказа.",
                _ when orders.Count > 0 =>
                    $"У {orders.Count} заказов не указана или не прошла проверку маркировка (Честный знак).",
                _ => "WB не закрыл поставку: " + (error.Message ?? error.Code)
            };
            // The exception carries the code and the orders, so callers can show which orders
            // block the supply.
            return new WbDeliverException(message, error.Code, orders);
        }
        catch (JsonException) { return null; }
    }
}

/// <summary>
/// One shape for two answers: the orders list of GetNewOrdersAsync and each page of
/// GetOrdersPagedAsync.
/// </summary>
public class WbNewOrder
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("rid")] public string Rid { get; set; } = "";
    [JsonPropertyName("orderUid")] public string OrderUid { get; set; } = "";
    [JsonPropertyName("article")] public string Article { get; set; } = "";
    [JsonPropertyName("nmId")] public long NmId { get; set; }
    [JsonPropertyName("chrtId")] public long ChrtId { get; set; }
    [JsonPropertyName("skus")] public List<string> Skus { get; set; } = [];
    [JsonPropertyName("createdAt")] public DateTimeOffset CreatedAt { get; set; }
    [JsonPropertyName("warehouseId")] public long WarehouseId { get; set; }
    [JsonPropertyName("officeId")] public long OfficeId { get; set; }
    [JsonPropertyName("offices")] public List<string> Offices { get; set; } = [];
    [JsonPropertyName("cargoType")] public int CargoType { get; set; }
    [JsonPropertyName("crossBorderType")] public int CrossBorderType { get; set; }
    [JsonPropertyName("price")] public long Price { get; set; }
    [JsonPropertyName("convertedPrice")] public long ConvertedPrice { get; set; }
    [JsonPropertyName("requiredMeta")] public List<string> RequiredMeta { get; set; } = [];
    [JsonPropertyName("optionalMeta")] public List<string> OptionalMeta { get; set; } = [];
    [JsonPropertyName("isZeroOrder")] public bool IsZeroOrder { get; set; }
    [JsonPropertyName("comment")] public string? Comment { get; set; }
    [JsonPropertyName("supplyId")] public string? SupplyId { get; set; }
}

public class WbNewOrdersResponse
{
    /// <summary>
    /// Lists in these answer types default to empty, so a missing key gives an empty list, not
    /// null.
    /// </summary>
    [JsonPropertyName("orders")] public List<WbNewOrder> Orders { get; set; } = [];
}

// Страница /api/v3/orders с курсором next для продолжения.
public class WbOrdersPage
{
    /// <summary>
    /// Not nullable: a JSON null here fails deserialization, which ReadAsync turns into
    /// WbApiException; the archive page uses long? for this reason.
    /// </summary>
    [JsonPropertyName("next")] public long Next { get; set; }
    [JsonPropertyName("orders")] public List<WbNewOrder> Orders { get; set; } = [];
}

public class WbOrderStatusResponse
{
    [JsonPropertyName("orders")] public List<WbOrderStatus> Orders { get; set; } = [];
}

public class WbArchiveProduct
{
    [JsonPropertyName("article")] public string Article { get; set; } = "";
    [JsonPropertyName("nmId")] public long NmId { get; set; }
    [JsonPropertyName("skus")] public List<string> Skus { get; set; } = [];
}

// Страница архива заказов за выбранный месяц.
public class WbArchiveOrdersPage
{
    [JsonPropertyName("next")] public long? Next { get; set; }
    [JsonPropertyName("orders")] public List<WbArchiveOrder> Orders { get; set; } = [];
}

public class WbOrdersMetaResponse
{
    [JsonPropertyName("orders")] public List<WbOrderMeta> Orders { get; set; } = [];
}

public class WbSuppliesPage
{
    [JsonPropertyName("next")] public long Next { get; set; }
    [JsonPropertyName("supplies")] public List<WbSupply> Supplies { get; set; } = [];
}

public class WbSupplyOrderIds
{
    [JsonPropertyName("orderIds")] public List<long> OrderIds { get; set; } = [];
}

public class WbSticker
{
    [JsonPropertyName("orderId")] public long OrderId { get; set; }
    [JsonPropertyName("partA")] public string PartA { get; set; } = "";
    [JsonPropertyName("partB")] public string PartB { get; set; } = "";
    [JsonPropertyName("barcode")] public string Barcode { get; set; } = "";
    [JsonPropertyName("file")] public string File { get; set; } = "";
}

public class WbStickersResponse
{
    [JsonPropertyName("stickers")] public List<WbSticker> Stickers { get; set; } = [];
}

public class WbShippingPointsResponse
{
    [JsonPropertyName("shippingPoints")] public List<WbShippingPoint> ShippingPoints { get; set; } = [];
}

public class WbCreatedSupply
{
    /// <summary>
    /// Nullable, so CreateSupplyAsync can tell a missing ID from a real one.
    /// </summary>
    [JsonPropertyName("id")] public string? Id { get; set; }
}

// Статус сборочного задания: supplierStatus — наш этап (new, confirm, complete, cancel…),
// wbStatus — этап у WB (sold, canceled, canceled_by_client…).
public class WbOrderStatus
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("supplierStatus")] public string? SupplierStatus { get; set; }
    [JsonPropertyName("wbStatus")] public string? WbStatus { get; set; }
}

// Заказ из архива: дата — строкой, цена — в копейках.
public class WbArchiveOrder
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("rid")] public string? Rid { get; set; }
    [JsonPropertyName("createdAt")] public string? CreatedAt { get; set; }
    [JsonPropertyName("status")] public WbArchiveStatus? Status { get; set; }
    [JsonPropertyName("metaDetails")] public List<WbMetaDetail>? MetaDetails { get; set; }
    [JsonPropertyName("priceInfo")] public WbPriceInfo? PriceInfo { get; set; }
    [JsonPropertyName("product")] public WbArchiveProduct? Product { get; set; }
}

public class WbArchiveStatus
{
    [JsonPropertyName("supplierStatus")] public string? SupplierStatus { get; set; }
    [JsonPropertyName("wbStatus")] public string? WbStatus { get; set; }
}

public class WbPriceInfo
{
    [JsonPropertyName("price")] public long Price { get; set; }
    [JsonPropertyName("convertedPrice")] public long ConvertedPrice { get; set; }
}

public class WbSupply
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("done")] public bool Done { get; set; }
    /// <summary>
    /// Nullable, so absent or null timestamps still deserialize.
    /// </summary>
    [JsonPropertyName("createdAt")] public DateTimeOffset? CreatedAt { get; set; }
    [JsonPropertyName("closedAt")] public DateTimeOffset? ClosedAt { get; set; }
    [JsonPropertyName("cargoType")] public int CargoType { get; set; }
}

// QR-код поставки: file — картинка в base64.
public class WbSupplyBarcode
{
    [JsonPropertyName("barcode")] public string? Barcode { get; set; }
    [JsonPropertyName("file")] public string? File { get; set; }
}

public class WbShippingPoint
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("address")] public string? Address { get; set; }
}

public class WbWarehouse
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
}
