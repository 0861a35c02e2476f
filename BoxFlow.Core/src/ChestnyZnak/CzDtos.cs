/*
 * Holds the code statuses used with the code ordering system, an exception for failed API calls,
 * and records for the connection check and for label-code buffers.
 */
using System.Net;

namespace BoxFlow.Core.ChestnyZnak;

/// <summary>Статусы кода в СУЗ.</summary>
public static class CzCisStatus
{
    public const string Emitted = "EMITTED";
    public const string Applied = "APPLIED";
    public const string Introduced = "INTRODUCED";
    public const string NotFound = "NOT_FOUND";

    /// <summary>
    /// Maps a status to its Russian label for the screen; RETIRED and WITHDRAWN share one label,
    /// null or empty gives an empty string, and any unknown status is returned unchanged.
    /// </summary>
    public static string Name(string? status) => status switch
    {
        Emitted => "Эмитирован",
        Applied => "Нанесён",
        Introduced => "В обороте",
        "RETIRED" => "Выбыл",
        "WRITTEN_OFF" => "Списан",
        "WITHDRAWN" => "Выбыл",
        NotFound => "Не найден в ЧЗ",
        "DISAGGREGATION" => "Расформирован",
        "DISAGGREGATED" => "Расформирован",
        "APPLIED_PAID" => "Нанесён, оплачен",
        null or "" => "",
        _ => status
    };
}

public class CzApiException : Exception
{
    public CzApiException(string message, HttpStatusCode? status = null) : base(message)
    {
        Status = status;
    }

    /// <summary>
    /// Null when the caller passes no HTTP status.
    /// </summary>
    public HttpStatusCode? Status { get; }
}

/// <summary>Сводка доступа к СУЗ, для кнопки «Проверить связь».</summary>
public record CzCheckResult(DateTime TokenExpiresAt, string SuzApiVersion, string SuzVersion);

/// <summary>Состояние одного из наших буферов (кодов на этикетки).</summary>
public record CzBuffer(string Status, int AvailableCodes, int TotalCodes, int TotalPassed, string RejectionReason);
