// Stands in for the Chestny Znak hosts: the True API (sign-in, cises/info, product info, documents, МОД),
// СУЗ (code orders, buffers, codes, ping) and ЭДО Лайт (UPD uploads), with their state in memory.
// The sign-in is a plain stand-in: it accepts any signature of its challenge.
using System.Buffers.Text;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;
using System.Xml.Linq;
using BoxFlow.Core.ChestnyZnak;

namespace BoxFlow.Stubs;

public class CzStub : HttpMessageHandler
{
    public const string ApiVersion = "3.0.0.12";
    public const string OmsVersion = "4.0.7.1";

    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    static CzStub() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    private readonly object _lock = new();
    private readonly Dictionary<string, string> _challenges = new();
    private readonly Dictionary<string, DateTime> _tokens = new();
    private readonly HashSet<string> _clientTokens = new();
    private readonly Dictionary<string, Code> _codes = new();
    private readonly Dictionary<string, Order> _orders = new();
    private readonly Dictionary<string, Doc> _docs = new();
    private readonly Dictionary<string, CzProductInfo> _products = new();
    private readonly List<CzMod> _mods = new();
    private readonly List<EdoUpload> _uploads = new();
    private (HttpStatusCode Status, string Message)? _fail;
    private string? _rejectOrder;
    private string[]? _rejectDocument;

    /// <summary>The participant: codes of its orders belong to this INN.</summary>
    private string Inn { get; } = SignerStub.Certificate.Inn;

    /// <summary>How many status reads of a new order or document answer PENDING / IN_PROGRESS first.</summary>
    public int PendingReads { get; set; }

    /// <summary>Lifetime of the True API tokens it issues.</summary>
    private static readonly TimeSpan TokenLife = TimeSpan.FromHours(10);

    public record EdoUpload(string Id, string FileName, string Receiver, byte[] Content, string Signature);

    public IReadOnlyList<EdoUpload> Uploads { get { lock (_lock) return _uploads.ToList(); } }

    /// <summary>A GTIN product info answers for.</summary>
    public void AddProduct(CzProductInfo product) { lock (_lock) _products[product.Gtin] = product; }

    /// <summary>A code known to the registry (e.g. someone else's); returns its КИ.</summary>
    public string AddCode(string code, string status, string ownerInn, string productGroup = "lp")
    {
        lock (_lock) _codes[Ki(code)] = new Code(productGroup) { Status = status, Owner = ownerInn };
        return Ki(code);
    }

    public string? StatusOf(string code) { lock (_lock) return _codes.GetValueOrDefault(Ki(code))?.Status; }

    /// <summary>The next request other than sign-in fails with this status and message.</summary>
    public void FailNext(string message, HttpStatusCode status = HttpStatusCode.InternalServerError)
    {
        lock (_lock) _fail = (status, message);
    }

    public void RejectNextOrder(string reason) { lock (_lock) _rejectOrder = reason; }

    /// <summary>The next created document ends CHECKED_NOT_OK with these errors, its codes unchanged.</summary>
    public void RejectNextDocument(params string[] errors) { lock (_lock) _rejectDocument = errors; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var path = request.RequestUri!.AbsolutePath;
        var query = HttpUtility.ParseQueryString(request.RequestUri.Query);
        var parts = new Dictionary<string, (string? File, byte[] Bytes)>();
        string? body = null;
        if (request.Content is MultipartFormDataContent form)
            foreach (var part in form)
                parts[part.Headers.ContentDisposition!.Name!.Trim('"')] =
                    (part.Headers.ContentDisposition.FileName?.Trim('"'), await part.ReadAsByteArrayAsync(ct));
        else if (request.Content is not null)
            body = await request.Content.ReadAsStringAsync(ct);

        lock (_lock)
        {
            try
            {
                if (path.Contains("/auth/"))
                    return SignIn(request.Method, path, body);
                if (_fail is { } fail)
                {
                    _fail = null;
                    return Error(fail.Status, fail.Message);
                }
                var suz = !path.Contains("/true-api/") && path.StartsWith("/api/v3/");
                if (suz ? !request.Headers.TryGetValues("clientToken", out var t) || !_clientTokens.Contains(t.Single())
                        : _tokens.GetValueOrDefault(request.Headers.Authorization?.Parameter ?? "") < DateTime.Now)
                    return Error(HttpStatusCode.Unauthorized, "Токен недействителен или истёк.");
                return (request.Method.Method, path) switch
                {
                    ("GET", "/api/v3/ping") => string.IsNullOrEmpty(query["omsId"]) ? Error(HttpStatusCode.BadRequest, "Не указан omsId.")
                        : Ok(new { omsId = query["omsId"], apiVersion = ApiVersion, omsVersion = OmsVersion }),
                    ("POST", "/api/v3/order") => CreateOrder(JsonNode.Parse(body!)!, query["omsId"]),
                    ("GET", "/api/v3/buffer/status") => Buffer(query["orderId"]!),
                    ("GET", "/api/v3/codes") => TakeCodes(query["orderId"]!, int.Parse(query["quantity"]!)),
                    ("POST", "/api/v4/true-api/product/info") => ProductInfo(JsonNode.Parse(body!)!),
                    ("POST", "/api/v3/true-api/cises/info") => CisInfo(JsonSerializer.Deserialize<string[]>(body!)!),
                    ("POST", "/api/v3/true-api/lk/documents/create") => CreateDocument(JsonNode.Parse(body!)!, query["pg"]),
                    ("GET", var p) when p.StartsWith("/api/v4/true-api/doc/") && p.EndsWith("/info") => DocumentInfo(p.Split('/')[5]),
                    ("GET", "/api/v3/true-api/mods/list") => Ok(_mods),
                    ("POST", "/api/v3/true-api/mods/add") => AddMod(JsonSerializer.Deserialize<CzMod>(body!, Json)!),
                    ("POST", "/api/v1/outgoing-documents") => Upload(parts),
                    _ => Error(HttpStatusCode.NotFound, $"Нет метода {request.Method} {path}"),
                };
            }
            catch (Exception e) when (e is JsonException or FormatException or ArgumentException or NullReferenceException
                or InvalidOperationException or System.Xml.XmlException)
            {
                return Error(HttpStatusCode.BadRequest, "Неверный запрос: " + e.Message);
            }
        }
    }

    private HttpResponseMessage SignIn(HttpMethod method, string path, string? body)
    {
        if (method == HttpMethod.Get && path.EndsWith("/auth/key"))
        {
            var uuid = Guid.NewGuid().ToString();
            _challenges[uuid] = Random(30);
            return Ok(new { uuid, data = _challenges[uuid] });
        }
        var answer = JsonNode.Parse(body!)!;
        if (!_challenges.Remove((string)answer["uuid"]!) || string.IsNullOrEmpty((string?)answer["data"]))
            return Error(HttpStatusCode.Unauthorized, "Подпись не принята.");
        // With no connection id after "simpleSignIn/" it is the True API sign-in: no СУЗ client token.
        if (!path.TrimEnd('/').EndsWith("/auth/simpleSignIn"))
        {
            var clientToken = Guid.NewGuid().ToString();
            _clientTokens.Add(clientToken);
            return Ok(new { client_token = clientToken });
        }
        var exp = DateTimeOffset.Now.Add(TokenLife);
        // The token is an unsigned JWT-shaped string: its header says alg none, its payload holds
        // exp and inn, and its third part is fixed. The real True API issues tokens that carry the
        // operator's signature.
        var token = string.Join('.', new object[] { new { alg = "none" }, new { exp = exp.ToUnixTimeSeconds(), inn = Inn }, "stub" }
            .Select(p => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(p))));
        _tokens[token] = exp.LocalDateTime;
        return Ok(new { token });
    }

    private HttpResponseMessage CreateOrder(JsonNode order, string? omsId)
    {
        var group = (string)order["productGroup"]!;
        var product = order["products"]!.AsArray().Single()!;
        var (gtin, quantity) = ((string)product["gtin"]!, (int)product["quantity"]!);
        if (CzProductGroup.Find(group) is null || gtin.Length != 14 || quantity is < 1 or > 10000)
            return Error(HttpStatusCode.BadRequest, "Неверный заказ.");
        var o = new Order(gtin, quantity);
        if (_rejectOrder is not null)
            (o.Status, o.Reason, _rejectOrder) = ("REJECTED", _rejectOrder, null);
        else
            for (var i = 0; i < quantity; i++)
            {
                // 01 + GTIN + 21 + serial, then the crypto tail 91/92 after GS separators.
                var ki = $"01{gtin}21{Random(13)}";
                _codes[ki] = new Code(group) { Owner = Inn };
                o.Buffer.Enqueue($"{ki}\u001D91{Random(4)}\u001D92{Random(44)}");
            }
        var orderId = Guid.NewGuid().ToString();
        _orders[orderId] = o;
        return Ok(new { omsId, orderId, expectedCompleteTimestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds() });
    }

    private HttpResponseMessage Buffer(string orderId)
    {
        if (!_orders.TryGetValue(orderId, out var o))
            return Error(HttpStatusCode.NotFound, $"Заказ {orderId} не найден.");
        var ready = ++o.Reads > PendingReads;
        var status = !ready ? "PENDING" : o.Status ?? (o.Buffer.Count > 0 ? "ACTIVE" : "EXHAUSTED");
        return Ok(new
        {
            orderId, gtin = o.Gtin, bufferStatus = status, availableCodes = ready ? o.Buffer.Count : 0,
            totalCodes = o.Total, totalPassed = o.Passed, rejectionReason = o.Reason,
        });
    }

    private HttpResponseMessage TakeCodes(string orderId, int quantity)
    {
        if (!_orders.TryGetValue(orderId, out var o) || PendingReads > 0 && o.Reads <= PendingReads || o.Status is not null)
            return Error(HttpStatusCode.BadRequest, $"Заказ {orderId} не готов.");
        if (quantity > o.Buffer.Count)
            return Error(HttpStatusCode.BadRequest, $"В буфере только {o.Buffer.Count} кодов.");
        var codes = Enumerable.Range(0, quantity).Select(_ => o.Buffer.Dequeue()).ToList();
        o.Passed += quantity;
        return Ok(new { codes, blockId = Guid.NewGuid().ToString() });
    }

    private HttpResponseMessage ProductInfo(JsonNode request) =>
        Ok(new
        {
            results = request["gtins"]!.AsArray().Select(g => _products.GetValueOrDefault((string)g!)).OfType<CzProductInfo>()
                .Select(p => new
                {
                    p.Gtin, p.Name, p.Inn, p.ProductGroup, tnVedCode10 = p.TnVed10, certDoc = p.CertDocs,
                    p.GoodMarkFlag, p.GoodTurnFlag,
                }),
        });

    private HttpResponseMessage CisInfo(string[] cises) => cises.Length > 1000
        ? Error(HttpStatusCode.BadRequest, "Не больше 1000 кодов за запрос.")
        : Ok(cises.Select(cis => _codes.TryGetValue(Ki(cis), out var c)
            ? (object)new { cisInfo = new { requestedCis = cis, cis = Ki(cis), gtin = Ki(cis)[2..16], status = c.Status, ownerInn = c.Owner, productGroup = c.Group } }
            : new { cisInfo = new { requestedCis = cis }, errorMessage = "Код не найден", errorCode = "404" }));

    private HttpResponseMessage CreateDocument(JsonNode request, string? pg)
    {
        var type = (string)request["type"]!;
        if (type is not ("LP_INTRODUCE_GOODS" or "LK_RECEIPT") || CzProductGroup.Find(pg ?? "") is null)
            return Error(HttpStatusCode.BadRequest, $"Документ {type} для группы {pg} не принимается.");
        if (string.IsNullOrEmpty((string?)request["signature"]))
            return Error(HttpStatusCode.BadRequest, "Документ не подписан.");
        var id = Guid.NewGuid().ToString();
        _docs[id] = new Doc(type, Convert.FromBase64String((string)request["product_document"]!), _rejectDocument);
        _rejectDocument = null;
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(id) };
    }

    private HttpResponseMessage DocumentInfo(string id)
    {
        if (!_docs.TryGetValue(id, out var d))
            return Error(HttpStatusCode.NotFound, $"Документ {id} не найден.");
        if (++d.Reads > PendingReads && d.Status == "IN_PROGRESS")
            Process(d);
        return Ok(new[] { new { number = id, type = d.Type, status = d.Status, errors = d.Errors } });
    }

    /// <summary>Introduction turns emitted codes INTRODUCED, withdrawal (LK_RECEIPT) turns introduced ones RETIRED.</summary>
    private void Process(Doc d)
    {
        string[] kis;
        try
        {
            kis = JsonNode.Parse(d.Json)!["products"]!.AsArray()
                .Select(p => Ki((string?)p!["uit_code"] ?? (string?)p["cis"] ?? "")).ToArray();
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or NullReferenceException)
        {
            (d.Status, d.Errors) = ("PARSE_ERROR", ["Документ не разобран: " + e.Message]);
            return;
        }
        var (from, to) = d.Type == "LP_INTRODUCE_GOODS" ? (new[] { "EMITTED", "APPLIED" }, "INTRODUCED") : (new[] { "INTRODUCED" }, "RETIRED");
        // Only each code's status decides the result, and Owner is never compared with the
        // participant. The real True API refuses such a document when its codes belong to another
        // INN.
        var errors = d.Reject?.ToList() ?? kis.Where(k => !from.Contains(_codes.GetValueOrDefault(k)?.Status))
            .Select(k => $"Код {k}: {_codes.GetValueOrDefault(k)?.Status ?? "не найден"}").ToList();
        if (kis.Length == 0) errors.Add("В документе нет кодов.");
        if (errors.Count > 0)
        {
            (d.Status, d.Errors) = ("CHECKED_NOT_OK", errors);
            return;
        }
        foreach (var k in kis) _codes[k].Status = to;
        d.Status = "CHECKED_OK";
    }

    private HttpResponseMessage AddMod(CzMod mod)
    {
        if (!Guid.TryParse(mod.FiasId, out _))
            return Error(HttpStatusCode.BadRequest, "Нужен ИД ФИАС адреса.");
        _mods.RemoveAll(m => m.FiasId == mod.FiasId);
        _mods.Add(mod with { Address = FiasStub.AddressOf(mod.FiasId!) });
        return Ok(new { });
    }

    /// <summary>The file name must be the file's ИдФайл; the receiver is the third part of the name.</summary>
    private HttpResponseMessage Upload(Dictionary<string, (string? File, byte[] Bytes)> parts)
    {
        // The signature part only has to be non-empty. It is stored as ASCII text and never
        // verified, whereas the real ЭДО Лайт checks the signature of the uploaded file.
        if (!parts.TryGetValue("content", out var content) || content.File is not { } name
            || !parts.TryGetValue("signature", out var signature) || signature.Bytes.Length == 0)
            return Error(HttpStatusCode.BadRequest, "Нужны файл и подпись.");
        var fileId = (string?)XDocument.Load(new MemoryStream(content.Bytes)).Root?.Attribute("ИдФайл");
        if (fileId + ".xml" != name)
            return Error(HttpStatusCode.BadRequest, $"Имя файла {name} не совпадает с ИдФайл {fileId}.");
        var upload = new EdoUpload(Guid.NewGuid().ToString(), name, name.Split('_')[2], content.Bytes, Encoding.ASCII.GetString(signature.Bytes));
        _uploads.Add(upload);
        return Ok(new { id = upload.Id });
    }

    /// <summary>The code without GS and crypto tail: 01 + GTIN + 21 + serial.</summary>
    private static string Ki(string code) => code.Split('\u001D')[0];

    private static string Random(int length) => new(System.Random.Shared.GetItems(Alphabet.AsSpan(), length));

    private static HttpResponseMessage Ok(object body) =>
        new(HttpStatusCode.OK) { Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json") };

    private static HttpResponseMessage Error(HttpStatusCode status, string message) =>
        new(status) { Content = new StringContent(JsonSerializer.Serialize(new { error_message = message }), Encoding.UTF8, "application/json") };

    private sealed class Code(string group)
    {
        public string Group { get; } = group;
        public string Status { get; set; } = "EMITTED";
        public string Owner { get; set; } = "";
    }

    private sealed class Order(string gtin, int total)
    {
        public string Gtin { get; } = gtin;
        public int Total { get; } = total;
        public Queue<string> Buffer { get; } = new();
        public int Passed { get; set; }
        public int Reads { get; set; }
        public string? Status { get; set; }
        public string? Reason { get; set; }
    }

    private sealed class Doc(string type, byte[] json, string[]? reject)
    {
        public string Type { get; } = type;
        public byte[] Json { get; } = json;
        public string[]? Reject { get; } = reject;
        public string Status { get; set; } = "IN_PROGRESS";
        public List<string> Errors { get; set; } = [];
        public int Reads { get; set; }
    }
}
