// Stands in for the Wildberries seller APIs the program calls: Marketplace (FBS orders, their statuses,
// stickers and marking codes (sgtin), supplies with their shipping method, waybill, delivery and QR,
// shipping points, warehouses, the order archive and orders meta) and Content (product cards, paged by
// cursor). Its state is in memory; the token it accepts is Token.
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;
using BoxFlow.Core.Wb;

namespace BoxFlow.Stubs;

public class WbStub : HttpMessageHandler
{
    /// <summary>The seller's warehouse new orders come to by default.</summary>
    public const long Warehouse = 507;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly object _lock = new();
    private readonly Dictionary<long, Order> _orders = new();
    private readonly List<Supply> _supplies = new();
    private readonly Dictionary<long, (WbCard Card, DateTimeOffset At)> _cards = new();
    private long _lastOrderId = 5_000_000_000, _lastSupply;
    private DateTimeOffset _clock;

    public string Token { get; } = "wb-token";

    private Dictionary<long, string> Warehouses { get; } = new() { [Warehouse] = "Склад на Лесной" };

    private List<WbShippingPoint> ShippingPoints { get; } =
    [
        new() { Id = 101, Name = "Пункт приёма Север", Address = "Москва, Дмитровское ш., 81" },
        new() { Id = 102, Name = "Пункт приёма Юг", Address = "Москва, Варшавское ш., 170" },
        new() { Id = 201, Name = "Пункт приёма Казань", Address = "Казань, ул. Восстания, 100" },
    ];

    /// <summary>A new order of one unit; returns its id.</summary>
    public long AddOrder(string article, long nmId, string sku, bool sgtinRequired = false,
        DateTimeOffset? createdAt = null, int cargoType = 1)
    {
        lock (_lock)
        {
            var id = ++_lastOrderId;
            _orders[id] = new Order(new WbNewOrder
            {
                Id = id, Rid = $"r{id}", OrderUid = $"u{id}", Article = article, NmId = nmId, ChrtId = nmId * 10, Skus = [sku],
                CreatedAt = createdAt ?? DateTimeOffset.Now, WarehouseId = Warehouse, CargoType = cargoType,
                Price = 150000, ConvertedPrice = 150000, RequiredMeta = sgtinRequired ? ["sgtin"] : [], OptionalMeta = sgtinRequired ? [] : ["sgtin"],
            });
            return id;
        }
    }

    /// <summary>The buyer cancels the order.</summary>
    public void Cancel(long orderId)
    {
        lock (_lock) (_orders[orderId].SupplierStatus, _orders[orderId].WbStatus) = ("cancel", "canceled_by_client");
    }

    /// <summary>The buyer received the order; with <paramref name="archived"/> it is in the order archive.</summary>
    public void Sell(long orderId, string? sgtin, bool archived = true)
    {
        lock (_lock)
        {
            var o = _orders[orderId];
            (o.SupplierStatus, o.WbStatus, o.Archived) = ("complete", "sold", archived);
            o.Sgtin = sgtin ?? o.Sgtin;
        }
    }

    public void AddCard(WbCard card) { lock (_lock) _cards[card.NmId] = (card, Tick()); }

    public void ChangeCard(long nmId, Action<WbCard> change)
    {
        lock (_lock)
        {
            change(_cards[nmId].Card);
            _cards[nmId] = (_cards[nmId].Card, Tick());
        }
    }

    public void RemoveCard(long nmId) { lock (_lock) _cards.Remove(nmId); }

    /// <summary>Card changes get distinct times, to the microsecond as WB writes them.</summary>
    private DateTimeOffset Tick()
    {
        var now = DateTimeOffset.UtcNow;
        now = new DateTimeOffset(now.Ticks - now.Ticks % 10, TimeSpan.Zero);
        return _clock = now > _clock ? now : _clock.AddMilliseconds(1);
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Only the path is matched, never the host. The real Marketplace and Content APIs sit on
        // separate hosts, while here one handler answers both.
        var path = request.RequestUri!.AbsolutePath;
        var q = HttpUtility.ParseQueryString(request.RequestUri.Query);
        var body = request.Content is null ? null : JsonNode.Parse(await request.Content.ReadAsStringAsync(ct));
        var seg = path.Trim('/').Split('/');
        lock (_lock)
        {
            // Only the fixed Token string is accepted, where WB checks a real JWT token.
            if (!request.Headers.TryGetValues("Authorization", out var auth) || auth.Single() != Token)
                return Error(HttpStatusCode.Unauthorized, "unauthorized", "Токен не принят.");
            // This stub never answers 429, while WB limits how often its methods may be called.
            return (request.Method.Method, path) switch
            {
                ("GET", "/ping") => Ok(new { TS = DateTimeOffset.Now, Status = "OK" }),
                ("GET", "/api/v3/warehouses") => Ok(Warehouses.Select(w => new WbWarehouse { Id = w.Key, Name = w.Value })),
                ("GET", "/api/v3/orders/new") => Ok(new { orders = _orders.Values.Where(o => o.SupplierStatus == "new").Select(o => o.Json(true)) }),
                ("GET", "/api/v3/orders") => Orders(q),
                ("POST", "/api/v3/orders/status") => Ok(new { orders = Known(body).Select(o => new WbOrderStatus { Id = o.Data.Id, SupplierStatus = o.SupplierStatus, WbStatus = o.WbStatus }) }),
                ("POST", "/api/marketplace/v3/orders/meta") => Ok(new { orders = Known(body).Select(o => new WbOrderMeta { Id = o.Data.Id, MetaDetails = o.Meta() }) }),
                ("GET", "/api/marketplace/v3/fbs/orders/archive") => Archive(int.Parse(q["year"]!), int.Parse(q["month"]!), int.Parse(q["limit"]!), long.Parse(q["next"]!)),
                ("POST", "/api/v3/orders/stickers") => Ok(new { stickers = Known(body).Where(o => o.Supply is not null).Select(Sticker) }),
                ("PUT", _) when seg is ["api", "v3", "orders", var id, "meta", "sgtin"] => SetSgtin(long.Parse(id), body!["sgtins"]!.AsArray()),
                ("DELETE", _) when seg is ["api", "v3", "orders", var id, "meta"] && q["key"] == "sgtin" => DeleteSgtin(long.Parse(id)),
                ("POST", "/api/v3/supplies") => CreateSupply((string?)body!["name"]),
                ("GET", "/api/v3/supplies") => Supplies(int.Parse(q["limit"]!), long.Parse(q["next"]!)),
                ("GET", _) when seg is ["api", "v3", "supplies", var id] => Find(id) is { } s ? Ok(s.Json()) : NoSupply(id),
                ("DELETE", _) when seg is ["api", "v3", "supplies", var id] => DeleteSupply(id),
                ("PATCH", _) when seg is ["api", "marketplace", "v3", "supplies", var id, "orders"] => AddToSupply(id, body!["orders"]!.AsArray()),
                ("GET", _) when seg is ["api", "marketplace", "v3", "supplies", var id, "order-ids"] =>
                    Find(id) is { } s ? Ok(new { orderIds = s.Orders }) : NoSupply(id),
                ("GET", "/api/marketplace/v3/fbs/shipping-points") => Ok(new
                {
                    shippingPoints = ShippingPoints.Where(p => p.Address!.Contains(q["city"]!, StringComparison.OrdinalIgnoreCase)),
                }),
                ("PATCH", "/api/marketplace/v3/fbs/supplies/shipping-method") => ForEachSupply(body!, ShippingMethod),
                ("PATCH", "/api/marketplace/v3/fbs/supplies/waybill") => ForEachSupply(body!, Waybill),
                ("PATCH", _) when seg is ["api", "v3", "supplies", var id, "deliver"] => Deliver(id),
                ("GET", _) when seg is ["api", "v3", "supplies", var id, "barcode"] => Qr(id),
                ("POST", "/content/v2/get/cards/list") => Cards(body!["settings"]!),
                _ => Error(HttpStatusCode.NotFound, "NotFound", $"Нет метода {request.Method} {path}"),
            };
        }
    }

    private IEnumerable<Order> Known(JsonNode? body) =>
        body!["orders"]!.AsArray().Select(n => (long)n!).Where(_orders.ContainsKey).Select(id => _orders[id]);

    /// <summary>Orders created in [dateFrom; dateTo] (Unix seconds), by id after the cursor next.</summary>
    private HttpResponseMessage Orders(System.Collections.Specialized.NameValueCollection q)
    {
        long from = long.Parse(q["dateFrom"]!), to = long.Parse(q["dateTo"]!), next = long.Parse(q["next"]!);
        var page = _orders.Values.Where(o => o.Data.Id > next && o.Data.CreatedAt.ToUnixTimeSeconds() is var t && t >= from && t <= to)
            .OrderBy(o => o.Data.Id).Take(int.Parse(q["limit"]!)).ToList();
        // This list does not carry the orders' meta.
        return Ok(new { next = page.Count > 0 ? page[^1].Data.Id : next, orders = page.Select(o => o.Json(false)) });
    }

    private HttpResponseMessage Archive(int year, int month, int limit, long next)
    {
        var page = _orders.Values.Where(o => o.Archived && o.Data.Id > next
                                             && o.Data.CreatedAt.LocalDateTime is { } d && d.Year == year && d.Month == month)
            .OrderBy(o => o.Data.Id).Take(limit).ToList();
        return Ok(new
        {
            next = page.Count > 0 ? page[^1].Data.Id : (long?)null,
            orders = page.Select(o => new
            {
                id = o.Data.Id, rid = o.Data.Rid, createdAt = o.Data.CreatedAt.ToString("O"),
                status = new { supplierStatus = o.SupplierStatus, wbStatus = o.WbStatus }, metaDetails = o.Meta(),
                priceInfo = new { price = o.Data.Price, convertedPrice = o.Data.ConvertedPrice },
                product = new { article = o.Data.Article, nmId = o.Data.NmId, skus = o.Data.Skus },
            }),
        });
    }

    /// <summary>
    /// The real sticker method draws the sticker in the type and size given in its query; here the
    /// query is ignored and the same small PNG comes back each time.
    /// </summary>
    private static WbSticker Sticker(Order o)
    {
        var id = o.Data.Id;
        return new WbSticker
        {
            OrderId = id, PartA = (id / 10000).ToString(), PartB = (id % 10000).ToString("D4"),
            Barcode = "!" + Base36(id), File = Convert.ToBase64String(Png($"{id}")),
        };
    }

    private HttpResponseMessage SetSgtin(long id, JsonArray sgtins)
    {
        if (!_orders.TryGetValue(id, out var o)) return Error(HttpStatusCode.NotFound, "NotFound", $"Заказ {id} не найден.");
        if (o.SupplierStatus != "confirm") return Error(HttpStatusCode.Conflict, "StatusMismatch", "Код маркировки добавляют заказу на сборке.");
        if (sgtins.Select(n => (string?)n).SingleOrDefault() is not { Length: >= 31 } code || !code.StartsWith("01"))
            return Error(HttpStatusCode.BadRequest, "IncorrectSgtin", "Неверный код маркировки.");
        o.Sgtin = code;
        return new HttpResponseMessage(HttpStatusCode.NoContent);
    }

    private HttpResponseMessage DeleteSgtin(long id)
    {
        if (!_orders.TryGetValue(id, out var o)) return Error(HttpStatusCode.NotFound, "NotFound", $"Заказ {id} не найден.");
        o.Sgtin = null;
        return new HttpResponseMessage(HttpStatusCode.NoContent);
    }

    private Supply? Find(string id) => _supplies.FirstOrDefault(s => s.Id == id);

    private HttpResponseMessage CreateSupply(string? name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 128)
            return Error(HttpStatusCode.BadRequest, "IncorrectName", "Название поставки — от 1 до 128 символов.");
        var seq = ++_lastSupply;
        _supplies.Add(new Supply(seq, $"WB-GI-{90000000 + seq}", name, DateTimeOffset.Now));
        return Ok(new { id = _supplies[^1].Id });
    }

    private HttpResponseMessage Supplies(int limit, long next)
    {
        var page = _supplies.Where(s => s.Seq > next).Take(limit).ToList();
        return Ok(new { next = page.Count > 0 ? page[^1].Seq : next, supplies = page.Select(s => s.Json()) });
    }

    private IEnumerable<Order> Active(Supply s) => s.Orders.Select(id => _orders[id]).Where(o => o.SupplierStatus != "cancel");

    private HttpResponseMessage DeleteSupply(string id)
    {
        if (Find(id) is not { } s) return NoSupply(id);
        if (s.ClosedAt is not null || Active(s).Any())
            return Error(HttpStatusCode.Conflict, "SupplyNotEmpty", "Удалить можно только пустую открытую поставку.");
        _supplies.Remove(s);
        return new HttpResponseMessage(HttpStatusCode.NoContent);
    }

    private HttpResponseMessage AddToSupply(string id, JsonArray ids)
    {
        if (Find(id) is not { } s) return NoSupply(id);
        if (s.ClosedAt is not null) return Error(HttpStatusCode.Conflict, "SupplyClosed", "Поставка уже передана в доставку.");
        var orders = ids.Select(n => _orders.GetValueOrDefault((long)n!)).ToList();
        if (orders.Any(o => o is null || o.SupplierStatus is not ("new" or "confirm")))
            return Error(HttpStatusCode.Conflict, "StatusMismatch", "Добавить в поставку можно только новые и собираемые заказы.");
        foreach (var o in orders)
        {
            Find(o!.Supply ?? "")?.Orders.Remove(o.Data.Id);
            s.Orders.Add(o.Data.Id);
            (o.Supply, o.SupplierStatus) = (s.Id, "confirm");
            if (s.CargoType == 0) s.CargoType = o.Data.CargoType;
        }
        return new HttpResponseMessage(HttpStatusCode.NoContent);
    }

    private HttpResponseMessage ForEachSupply(JsonNode body, Func<Supply, JsonNode, string?> apply) => Ok(new
    {
        results = body["supplies"]!.AsArray().Select(n =>
        {
            var id = (string)n!["supplyId"]!;
            var error = Find(id) is not { } s ? "Поставка не найдена." : s.ClosedAt is not null ? "Поставка уже передана в доставку." : apply(s, n);
            return new WbBatchResult { SupplyId = id, Success = error is null, Error = error is null ? null : new WbBatchError { Code = 400, Detail = error } };
        }),
    });

    private string? ShippingMethod(Supply s, JsonNode n)
    {
        var point = (long)n["shippingPointId"]!;
        if (ShippingPoints.All(p => p.Id != point)) return $"Пункт отгрузки {point} не найден.";
        if (DateOnly.Parse((string)n["shippingDate"]!) < DateOnly.FromDateTime(DateTime.Today)) return "Дата отгрузки уже прошла.";
        s.Shipping = (point, (string)n["shippingType"]!);
        return null;
    }

    private static string? Waybill(Supply s, JsonNode n)
    {
        if (!Guid.TryParse((string?)n["waybillUuid"], out var uuid)) return "Неверный номер ЭТрН.";
        s.Waybill = uuid;
        return null;
    }

    private HttpResponseMessage Deliver(string id)
    {
        if (Find(id) is not { } s) return NoSupply(id);
        if (s.ClosedAt is not null) return Error(HttpStatusCode.Conflict, "SupplyClosed", "Поставка уже передана в доставку.");
        var active = Active(s).ToList();
        if (active.Count == 0) return Error(HttpStatusCode.Conflict, "SupplyHasZeroOrders", "В поставке нет заказов.");
        if (s.Shipping is null) return Error(HttpStatusCode.Conflict, "SupplyShippingRequired", "Не указаны пункт, способ и дата отгрузки.");
        var unmarked = active.Where(o => o.Data.RequiredMeta.Contains("sgtin") && o.Sgtin is null).ToList();
        if (unmarked.Count > 0)
            return Answer(HttpStatusCode.Conflict, new WbDeliverError
            {
                Code = "MetaRequired", Message = "У заказов нет обязательного кода маркировки.",
                Data = new() { Orders = unmarked.Select(o => new WbOrderMeta { Id = o.Data.Id, MetaDetails = [new() { Key = "sgtin", Decision = "required" }] }).ToList() },
            });
        s.ClosedAt = DateTimeOffset.Now;
        foreach (var o in active) o.SupplierStatus = "complete";
        return new HttpResponseMessage(HttpStatusCode.NoContent);
    }

    private HttpResponseMessage Qr(string id) =>
        Find(id) is not { } s ? NoSupply(id)
        : s.ClosedAt is null ? Error(HttpStatusCode.Conflict, "SupplyNotClosed", "QR-код выдаётся после передачи поставки в доставку.")
        : Ok(new WbSupplyBarcode { Barcode = s.Id, File = Convert.ToBase64String(Png(s.Id)) });

    /// <summary>Cards by update time (newest first unless sort.ascending), after the cursor's card.</summary>
    private HttpResponseMessage Cards(JsonNode settings)
    {
        var cursor = settings["cursor"]!;
        var ascending = (bool?)settings["sort"]?["ascending"] ?? true;
        var after = (string?)cursor["updatedAt"] is { } u ? (At: DateTimeOffset.Parse(u), NmId: (long)cursor["nmID"]!) : ((DateTimeOffset At, long NmId)?)null;
        var sorted = ascending ? _cards.Values.OrderBy(c => c.At).ThenBy(c => c.Card.NmId)
            : _cards.Values.OrderByDescending(c => c.At).ThenByDescending(c => c.Card.NmId);
        var page = sorted.Where(c => after is not { } a
                || (ascending ? c.At > a.At || c.At == a.At && c.Card.NmId > a.NmId : c.At < a.At || c.At == a.At && c.Card.NmId < a.NmId))
            .Take((int)cursor["limit"]!).ToList();
        foreach (var c in page) c.Card.UpdatedAt = c.At.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ");
        return Ok(new
        {
            cards = page.Select(c => c.Card),
            cursor = new { updatedAt = page.LastOrDefault().Card?.UpdatedAt, nmID = page.LastOrDefault().Card?.NmId, total = page.Count },
        });
    }

    private static string Base36(long v)
    {
        var s = "";
        for (; v > 0; v /= 36) s = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[(int)(v % 36)] + s;
        return s;
    }

    /// <summary>A small grayscale PNG: one bar column per character of the text.</summary>
    private static byte[] Png(string text)
    {
        const int width = 116, height = 80;
        var raw = new byte[(width + 1) * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                raw[y * (width + 1) + 1 + x] = (byte)(y < height - 16 && (text[x * text.Length / width] + x) % 3 == 0 ? 0 : 255);
        var packed = new MemoryStream();
        using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true)) z.Write(raw);
        var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        Chunk(png, "IHDR", [.. BigEndian(width), .. BigEndian(height), 8, 0, 0, 0, 0]);
        Chunk(png, "IDAT", packed.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        byte[] typed = [.. Encoding.ASCII.GetBytes(type), .. data];
        var crc = 0xFFFFFFFFu;
        foreach (var b in typed)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        png.Write(BigEndian(data.Length));
        png.Write(typed);
        png.Write(BigEndian((int)~crc));
    }

    private static byte[] BigEndian(int v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];

    private static HttpResponseMessage Ok(object body) => Answer(HttpStatusCode.OK, body);

    private static HttpResponseMessage Answer(HttpStatusCode status, object body) =>
        new(status) { Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json") };

    private static HttpResponseMessage Error(HttpStatusCode status, string code, string message) =>
        Answer(status, new { code, message });

    private static HttpResponseMessage NoSupply(string id) => Error(HttpStatusCode.NotFound, "NotFound", $"Поставка {id} не найдена.");

    private sealed class Order(WbNewOrder data)
    {
        public WbNewOrder Data { get; } = data;
        public string SupplierStatus { get; set; } = "new";
        public string WbStatus { get; set; } = "waiting";
        public string? Supply { get; set; }
        public string? Sgtin { get; set; }
        public bool Archived { get; set; }

        public List<WbMetaDetail> Meta() => Sgtin is null ? [] : [new() { Key = "sgtin", Value = Sgtin }];

        public JsonNode Json(bool withMeta)
        {
            var node = JsonSerializer.SerializeToNode(Data, WbStub.Json)!.AsObject();
            node["supplyId"] = Supply;
            if (!withMeta) { node.Remove("requiredMeta"); node.Remove("optionalMeta"); }
            return node;
        }
    }

    private sealed class Supply(long seq, string id, string name, DateTimeOffset createdAt)
    {
        public long Seq { get; } = seq;
        public string Id { get; } = id;
        public List<long> Orders { get; } = [];
        public int CargoType { get; set; }
        public DateTimeOffset? ClosedAt { get; set; }
        public (long Point, string Type)? Shipping { get; set; }
        public Guid? Waybill { get; set; }

        public WbSupply Json() => new()
        {
            Id = Id, Name = name, Done = ClosedAt is not null, CreatedAt = createdAt, ClosedAt = ClosedAt, CargoType = CargoType,
        };
    }
}
