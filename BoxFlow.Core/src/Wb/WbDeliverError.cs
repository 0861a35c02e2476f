using System.Text.Json.Serialization;

namespace BoxFlow.Core.Wb;

/// <summary>Ответ WB на операцию по поставкам, не выполнившуюся целиком.</summary>
public class WbDeliverError
{
    [JsonPropertyName("code")]
    public string Code { get; set; } = "";

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    /// <summary>
    /// May be absent; Orders then stays null, so check both before listing affected orders.
    /// </summary>
    [JsonPropertyName("data")]
    public WbDeliverErrorData? Data { get; set; }
}

public class WbDeliverErrorData
{
    [JsonPropertyName("orders")]
    public List<WbOrderMeta>? Orders { get; set; }
}

/// <summary>Заказ и его метаданные (коды маркировки и т. п.): ответ /orders/meta и список в отказе WB.</summary>
public class WbOrderMeta
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    /// <summary>
    /// Each entry names a meta key of the order, its value and WB's decision on it.
    /// </summary>
    [JsonPropertyName("metaDetails")]
    public List<WbMetaDetail>? MetaDetails { get; set; }
}

public class WbMetaDetail
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = "";

    [JsonPropertyName("value")]
    public string? Value { get; set; }

    [JsonPropertyName("decision")]
    public string? Decision { get; set; }
}

/// <summary>Отклонение операции по поставкам со стороны WB со списком затронутых заказов.</summary>
public class WbDeliverException(
    string message,
    string code,
    IReadOnlyList<WbOrderMeta> orders) : WbApiException(message, System.Net.HttpStatusCode.Conflict, code)
{
    /// <summary>
    /// Affected orders from the reply, exposed read-only; the HTTP status is always Conflict.
    /// </summary>
    public IReadOnlyList<WbOrderMeta> Orders { get; } = orders;
}
