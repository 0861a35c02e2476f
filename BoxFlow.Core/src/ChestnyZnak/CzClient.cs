/*
 * Talks to the Честный знак services over one HttpClient. True API serves product and code info,
 * documents and МОДs, СУЗ serves code orders, and ЭДО Лайт receives outgoing УПД files. Each
 * public method builds a URL for the connection's sandbox or production host, picks one of three
 * authorisation modes and goes through SendAsync. SendAsync attaches a token from TokenAsync and
 * turns every transport or HTTP failure into CzApiException. Tokens come from signing a server
 * challenge with the connection's certificate through ICzSigner, and they stay cached until a
 * minute before expiry or until ResetTokens.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using BoxFlow.Core.Wb;

namespace BoxFlow.Core.ChestnyZnak;

/// <summary>
/// Клиент Честного знака: вход подписью сертификата, коды, товары, документы и МОД (True API),
/// заказы кодов (СУЗ) и отправка УПД в WB (ЭДО Лайт). Токены хранятся по подключению до истечения.
/// </summary>
public class CzClient : ICzDocuments, ICzOrders
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Null properties are left out
    /// of request bodies, so an optional kpp or producerInn that is null is simply absent.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Токен СУЗ (и True API без срока в JWT) живёт около 10 часов.</summary>
    private static readonly TimeSpan TokenLife = TimeSpan.FromHours(10);

    /// <summary>
    /// Field names that can carry an error text in a failed response, matched regardless of case.
    /// </summary>
    private static readonly HashSet<string> MessageKeys =
        new(StringComparer.OrdinalIgnoreCase) { "error_message", "errorMessage", "message", "error", "description" };

    private readonly HttpClient _http;
    private readonly ICzSigner _signer;
    /// <summary>
    /// Keyed by sandbox flag, certificate thumbprint and either True API or a particular СУЗ
    /// connection, so one certificate used for several connections keeps separate tokens.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Token, DateTime ExpiresAt)> _tokens = new();

    public CzClient(HttpClient http, ICzSigner signer)
    {
        _http = http;
        _signer = signer;
    }

    /// <summary>
    /// None is used only by the sign-in calls themselves, which keeps TokenAsync from asking for a
    /// token while it is getting one. Bearer sends the True API token; Suz sends the СУЗ token in a
    /// clientToken header.
    /// </summary>
    private enum Auth { None, Bearer, Suz }

    private static string TrueApi(CzConnection c, string path) =>
        (c.Sandbox ? "https://markirovka.sandbox.crptech.ru" : "https://markirovka.crpt.ru") + path;

    /// <summary>
    /// Every СУЗ path gets the connection's omsId: "ping" becomes ping?omsId=…, while
    /// "codes?orderId=…" gets it appended after &amp;.
    /// </summary>
    private static string Suz(CzConnection c, string path) =>
        (c.Sandbox ? "https://suz.sandbox.crptech.ru" : "https://suzgrid.crpt.ru") + "/api/v3/" + path
        + (path.Contains('?') ? "&" : "?") + "omsId=" + Uri.EscapeDataString(c.OmsId);

    private static string Edo(CzConnection c, string path) =>
        (c.Sandbox ? "https://edo-gismt.sandbox.crptech.ru" : "https://edo-gismt.crpt.ru") + path;

    /// <summary>Забыть токены всех подключений: следующий запрос входит заново.</summary>
    public void ResetTokens() => _tokens.Clear();

    /// <summary>Вход в True API, токен СУЗ и ответ СУЗ на ping.</summary>
    public async Task<CzCheckResult> CheckAsync(CzConnection c, CancellationToken ct = default)
    {
        // Getting the True API token first means a certificate problem is reported before СУЗ is
        // tried. The СУЗ token is then fetched by the ping's own authorisation.
        var (_, expiresAt) = await TokenAsync(c, suz: false, ct);
        var ping = await SendAsync<SuzPing>(c, Auth.Suz, HttpMethod.Get, Suz(c, "ping"), null, ct);
        return new CzCheckResult(expiresAt, ping.ApiVersion ?? "", ping.OmsVersion ?? "");
    }

    public async Task<IReadOnlyList<CzProductInfo>> GetProductInfoAsync(CzConnection c, IReadOnlyCollection<string> gtins, CancellationToken ct = default)
    {
        var answer = await SendAsync<ProductAnswer>(c, Auth.Bearer, HttpMethod.Post,
            TrueApi(c, "/api/v4/true-api/product/info"), Body(new { gtins }), ct);
        // Missing results give an empty list, and a missing name or certificate list becomes empty
        // rather than null.
        return (answer.Results ?? []).Select(p => new CzProductInfo(p.Gtin, p.Name ?? "", p.Inn, p.ProductGroup,
            p.TnVedCode10, p.CertDoc ?? [], p.GoodMarkFlag, p.GoodTurnFlag)).ToList();
    }

    /// <summary>Коды, которых ЧЗ не знает, в ответ не попадают.</summary>
    public async Task<IReadOnlyList<CzCisInfo>> GetCisInfoAsync(CzConnection c, IReadOnlyCollection<string> cises, CancellationToken ct = default)
    {
        var result = new List<CzCisInfo>();
        // ЧЗ принимает не больше 1000 кодов за запрос.
        foreach (var chunk in cises.Chunk(1000))
        {
            var items = await SendAsync<List<CisItem>>(c, Auth.Bearer, HttpMethod.Post,
                TrueApi(c, "/api/v3/true-api/cises/info"), Body(chunk), ct);
            // Items without code info or without a status are dropped. The reported code falls
            // back from Cis to the requested one, then to an empty string.
            result.AddRange(items.Select(i => i.CisInfo).OfType<CisDto>().Where(i => i.Status is not null)
                .Select(i => new CzCisInfo(i.Cis ?? i.RequestedCis ?? "", i.Status!, i.OwnerInn ?? "", i.ProductGroup)));
        }
        return result;
    }

    /// <summary>Документ подписывается открепленной подписью сертификата подключения; возвращает id документа.</summary>
    public async Task<string> CreateDocumentAsync(CzConnection c, string productGroup, string type, byte[] json, CancellationToken ct = default)
    {
        // The signature covers exactly the bytes sent Base64-encoded as product_document, so the
        // JSON must not be re-serialised between signing and sending.
        var signature = await _signer.SignAsync(c.CertThumbprint, json, attached: false, ct);
        var body = new { document_format = "MANUAL", product_document = Convert.ToBase64String(json), type, signature };
        var id = await SendAsync(c, Auth.Bearer, HttpMethod.Post,
            TrueApi(c, "/api/v3/true-api/lk/documents/create?pg=" + Uri.EscapeDataString(productGroup)), Body(body), ct);
        // The id may come back as bare text or as a JSON string. Trimming whitespace and then
        // double quotes turns a quoted id followed by a newline into the bare id.
        return id.Trim().Trim('"');
    }

    public async Task<CzDocumentInfo> GetDocumentAsync(CzConnection c, string docId, CancellationToken ct = default)
    {
        var docs = await SendAsync<List<DocDto>>(c, Auth.Bearer, HttpMethod.Get,
            TrueApi(c, $"/api/v4/true-api/doc/{Uri.EscapeDataString(docId)}/info"), null, ct);
        // The service answers with a list, and an empty list means it has no document with this
        // id.
        var doc = docs.FirstOrDefault() ?? throw new CzApiException($"Документа {docId} в Честном знаке нет.");
        return new CzDocumentInfo(doc.Status ?? "", doc.Errors ?? []);
    }

    public Task<IReadOnlyList<CzMod>> GetModsAsync(CzConnection c, CancellationToken ct = default) =>
        SendAsync<IReadOnlyList<CzMod>>(c, Auth.Bearer, HttpMethod.Get, TrueApi(c, "/api/v3/true-api/mods/list"), null, ct);

    public Task AddModAsync(CzConnection c, string fiasId, string? kpp, IReadOnlyCollection<string> productGroups, CancellationToken ct = default) =>
        SendAsync(c, Auth.Bearer, HttpMethod.Post, TrueApi(c, "/api/v3/true-api/mods/add"), Body(new { fiasId, kpp, productGroups }), ct);

    public async Task<string> CreateOrderAsync(CzConnection c, CzProductGroup group, CzReleaseMethod method, string gtin,
        int quantity, string? producerInn, CancellationToken ct = default)
    {
        // A blank INN becomes null and, through the serializer options, is left out of the order
        // body.
        var order = new
        {
            productGroup = group.Code,
            releaseMethodType = method.Code,
            createMethodType = "SELF_MADE",
            producerInn = string.IsNullOrWhiteSpace(producerInn) ? null : producerInn.Trim(),
            products = new[] { new { gtin, quantity, serialNumberType = "OPERATOR", templateId = group.TemplateId, cisType = "UNIT" } },
        };
        // One product line per order. The returned order id is the value GetBufferAsync and
        // GetCodesAsync take as orderId.
        return (await SendAsync<OrderAnswer>(c, Auth.Suz, HttpMethod.Post, Suz(c, "order"), Body(order), ct)).OrderId;
    }

    public async Task<CzBuffer> GetBufferAsync(CzConnection c, string orderId, string gtin, CancellationToken ct = default)
    {
        var buffer = await SendAsync<BufferDto>(c, Auth.Suz, HttpMethod.Get,
            Suz(c, $"buffer/status?orderId={Uri.EscapeDataString(orderId)}&gtin={Uri.EscapeDataString(gtin)}"), null, ct);
        // The reason stays null when СУЗ gives none: the caller words it then.
        return new CzBuffer(buffer.BufferStatus, buffer.AvailableCodes, buffer.TotalCodes, buffer.TotalPassed, buffer.RejectionReason!);
    }

    /// <summary>
    /// A reply without a codes array yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetCodesAsync(CzConnection c, string orderId, string gtin, int quantity, CancellationToken ct = default) =>
        (await SendAsync<CodesDto>(c, Auth.Suz, HttpMethod.Get,
            Suz(c, $"codes?orderId={Uri.EscapeDataString(orderId)}&gtin={Uri.EscapeDataString(gtin)}&quantity={quantity}"), null, ct)).Codes ?? [];

    /// <summary>
    /// Отправка УПД в ЭДО Лайт: вход в ЧЗ, открепленная подпись байтов файла (UpdFile.Build), загрузка
    /// под именем fileId.xml — получатель указан в имени файла. Возвращает id документа в ЭДО Лайт.
    /// </summary>
    public async Task<string> SendUpdAsync(CzConnection c, string fileId, byte[] content,
        IProgress<EdoSendStage>? progress = null, CancellationToken ct = default)
    {
        progress?.Report(EdoSendStage.Authenticating);
        // Signing in explicitly first lets progress report the authentication stage. The upload
        // below then reuses the cached token.
        await TokenAsync(c, suz: false, ct);
        progress?.Report(EdoSendStage.Signing);
        var signature = await _signer.SignAsync(c.CertThumbprint, content, attached: false, ct);
        progress?.Report(EdoSendStage.Uploading);
        // The file name fileId.xml travels with the content part, and the detached signature goes
        // as a plain text part.
        var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(content), "content", fileId + ".xml" },
            { new StringContent(signature), "signature" },
        };
        return (await SendAsync<EdoAnswer>(c, Auth.Bearer, HttpMethod.Post, Edo(c, "/api/v1/outgoing-documents"), form, ct)).Id;
    }

    /// <summary>
    /// Токен True API или СУЗ (для OmsConnection): случайные данные от ЧЗ подписываются сертификатом
    /// (присоединённая подпись) и меняются на токен.
    /// </summary>
    private async Task<(string Token, DateTime ExpiresAt)> TokenAsync(CzConnection c, bool suz, CancellationToken ct)
    {
        // Example for СУЗ: the sandbox flag, the thumbprint and suz|connection joined by bars.
        // True API tokens use true-api as the last part.
        var key = string.Join('|', c.Sandbox, c.CertThumbprint, suz ? "suz|" + c.OmsConnection : "true-api");
        // A cached token is reused only while it has more than a minute left, so one expiring in
        // 40 seconds is replaced before a request can fail with it.
        if (_tokens.TryGetValue(key, out var kept) && kept.ExpiresAt > DateTime.Now.AddMinutes(1))
            return kept;

        // The challenge and sign-in requests go without authorisation and never touch the cache.
        var challenge = await SendAsync<AuthKey>(c, Auth.None, HttpMethod.Get, TrueApi(c, "/api/v3/true-api/auth/key"), null, ct);
        // The challenge text is signed as UTF-8 with an attached signature, unlike the detached
        // ones used for documents and УПД.
        var signature = await _signer.SignAsync(c.CertThumbprint, Encoding.UTF8.GetBytes(challenge.Data), attached: true, ct);
        // Appending the OMS connection to the sign-in path asks for a СУЗ token instead of a True
        // API one. The answer then carries client_token rather than token.
        var url = TrueApi(c, "/api/v3/true-api/auth/simpleSignIn") + (suz ? "/" + Uri.EscapeDataString(c.OmsConnection) : "");
        var answer = await SendAsync<AuthToken>(c, Auth.None, HttpMethod.Post, url, Body(new { uuid = challenge.Uuid, data = signature }), ct);
        var token = (suz ? answer.ClientToken : answer.Token) ?? throw new CzApiException("Честный знак не выдал токен.");
        // The True API expiry is read from the token by WbToken.GetExpiry. When that gives null,
        // and always for СУЗ, the token is kept for TokenLife from now; the assignment both caches
        // and returns the pair.
        return _tokens[key] = (token, (suz ? null : WbToken.GetExpiry(token)) ?? DateTime.Now + TokenLife);
    }

    private static JsonContent Body<T>(T value) => JsonContent.Create(value, options: Json);

    private async Task<T> SendAsync<T>(CzConnection c, Auth auth, HttpMethod method, string url, HttpContent? content, CancellationToken ct)
    {
        var text = await SendAsync(c, auth, method, url, content, ct);
        try
        {
            // A JSON null body counts as a bad answer, so callers never receive a null T.
            return JsonSerializer.Deserialize<T>(text, Json) ?? throw new JsonException("пустой ответ");
        }
        catch (JsonException e)
        {
            throw new CzApiException("Непонятный ответ Честного знака: " + e.Message);
        }
    }

    /// <summary>Ответ как текст; ошибки HTTP, обрыв связи и таймаут — CzApiException с ответом сервера.</summary>
    private async Task<string> SendAsync(CzConnection c, Auth auth, HttpMethod method, string url, HttpContent? content, CancellationToken ct)
    {
        // The request owns content and disposes it along with itself, so a body object serves one
        // send only.
        using var request = new HttpRequestMessage(method, url) { Content = content };
        // Tokens are fetched before the try block, so failures there already surface as
        // CzApiException from their own requests.
        if (auth == Auth.Bearer)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", (await TokenAsync(c, suz: false, ct)).Token);
        else if (auth == Auth.Suz)
            request.Headers.Add("clientToken", (await TokenAsync(c, suz: true, ct)).Token);
        try
        {
            using var response = await _http.SendAsync(request, ct);
            var text = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
                throw new CzApiException($"Честный знак ответил {(int)response.StatusCode}: {ServerMessage(text) ?? response.ReasonPhrase}",
                    response.StatusCode);
            return text;
        }
        catch (HttpRequestException e)
        {
            throw new CzApiException("Нет связи с Честным знаком: " + e.Message, e.StatusCode);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new CzApiException("Честный знак не ответил вовремя.");
        }
    }

    /// <summary>Текст ошибки: первое поле вида error_message на любой глубине ответа, иначе сам ответ.</summary>
    private static string? ServerMessage(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // A body that is not JSON, or JSON without any message field, is returned whole.
        try { return Find(JsonNode.Parse(text)) ?? text; }
        catch (JsonException) { return text; }

        // Direct string fields of an object win over nested ones. For {"error":{"message":"bad"}},
        // the outer error is an object, so the search descends and returns bad. Arrays yield the
        // first element that has a message.
        static string? Find(JsonNode? node) => node switch
        {
            JsonObject o => o.Where(p => MessageKeys.Contains(p.Key) && p.Value?.GetValueKind() == JsonValueKind.String)
                                .Select(p => p.Value!.GetValue<string>()).FirstOrDefault()
                            ?? o.Select(p => Find(p.Value)).FirstOrDefault(m => m is not null),
            JsonArray a => a.Select(Find).FirstOrDefault(m => m is not null),
            _ => null,
        };
    }

    private record AuthKey(string Uuid, string Data);
    /// <summary>
    /// The СУЗ token arrives as client_token, which camelCase naming would not match without the
    /// attribute.
    /// </summary>
    private record AuthToken(string? Token, [property: JsonPropertyName("client_token")] string? ClientToken);
    private record SuzPing(string? ApiVersion, string? OmsVersion);
    private record ProductAnswer(List<ProductDto>? Results);
    private record ProductDto(string Gtin, string? Name, string? Inn, string? ProductGroup, string? TnVedCode10,
        List<CzCertDoc>? CertDoc, bool? GoodMarkFlag, bool? GoodTurnFlag);
    private record CisItem(CisDto? CisInfo);
    private record CisDto(string? RequestedCis, string? Cis, string? Status, string? OwnerInn, string? ProductGroup);
    private record DocDto(string? Status, List<string>? Errors);
    private record OrderAnswer(string OrderId);
    private record BufferDto(string BufferStatus, int AvailableCodes, int TotalCodes, int TotalPassed, string? RejectionReason);
    private record CodesDto(List<string>? Codes);
    private record EdoAnswer(string Id);
}
