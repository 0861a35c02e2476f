/*
 * Maps the JSON reply of a WB batch operation on supplies. It holds a results list with, for each
 * supply id, a success flag and, when present, an error with a numeric code and detail text.
 */
using System.Text.Json.Serialization;

namespace BoxFlow.Core.Wb;

/// <summary>Результат пакетной операции WB по поставкам.</summary>
public class WbBatchResults
{
    [JsonPropertyName("results")]
    public List<WbBatchResult> Results { get; set; } = [];
}

public class WbBatchResult
{
    [JsonPropertyName("supplyId")]
    public string SupplyId { get; set; } = "";

    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("error")]
    public WbBatchError? Error { get; set; }
}

public class WbBatchError
{
    [JsonPropertyName("code")]
    public int Code { get; set; }

    [JsonPropertyName("detail")]
    public string? Detail { get; set; }
}
