/*
 * Provides the shared transport for WB API calls and its error type. SendAsync builds a fresh
 * request per attempt and adds the raw token. It retries rate-limit and server errors with a delay
 * taken from the X-Ratelimit-Retry header or growing with the attempt number. It returns the first
 * successful response to the caller undisposed. Other failures become an exception, chosen in
 * order from the onLimit hook, the onError hook, or a WbApiException. That exception carries a
 * status-specific message and the "code" field parsed from the body.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;

namespace BoxFlow.Core.Wb;

/// <summary>
/// Ошибка обращения к WB. Status — HTTP-статус ответа, если он был; Code — машинный код из ответа.
/// </summary>
public class WbApiException : Exception
{
    public WbApiException(string message, HttpStatusCode? status = null, string? code = null)
        : base(message)
    {
        Status = status;
        Code = code;
    }

    public HttpStatusCode? Status { get; }
    public string? Code { get; }
}

/// <summary>
/// Общий транспорт API WB: токен, повторы при лимите и сбоях сервера, единые сообщения об ошибках.
/// </summary>
public static class WbHttp
{
    /// <summary>
    /// Includes the first request, so at most four waits happen before a failing response is
    /// treated as final.
    /// </summary>
    private const int MaxAttempts = 5;

    /// <summary>onError может подменить исключение по статусу и телу ответа; onLimit — исключение при лимите без повторов.</summary>
    public static async Task<HttpResponseMessage> SendAsync(
        HttpClient http, string token, string category,
        Func<HttpRequestMessage> createRequest, CancellationToken ct,
        Func<HttpStatusCode, string, Exception?>? onError = null,
        bool retryOnLimit = true,
        Func<TimeSpan?, Exception>? onLimit = null)
    {
        if (string.IsNullOrWhiteSpace(token))
            throw new WbApiException("Токен WB не задан. Добавьте кабинет в разделе «Настройки».");

        for (int attempt = 1; ; attempt++)
        {
            // A new message each attempt because an HttpRequestMessage cannot be sent twice; the
            // using disposes it at the end of each iteration.
            using var request = createRequest();
            // The token goes in as the whole header value with no scheme prefix;
            // TryAddWithoutValidation skips header format checks.
            request.Headers.TryAddWithoutValidation("Authorization", token);

            var response = await http.SendAsync(request, ct);
            // The successful response is not disposed here; the caller owns it.
            if (response.IsSuccessStatusCode) return response;

            var status = response.StatusCode;
            // && binds tighter than ||, so 429 retries only when retryOnLimit is set, while any
            // 5xx retries regardless; after the fifth attempt both fall through to the error
            // handling below.
            if ((status == HttpStatusCode.TooManyRequests && retryOnLimit || (int)status >= 500)
                && attempt < MaxAttempts)
            {
                var delay = GetRetryDelay(response, attempt);
                response.Dispose();
                await Task.Delay(delay, ct);
                continue;
            }

            // Reached for a 429 when retries are disabled or exhausted; the hook receives the
            // parsed header delay, or null, instead of a default message.
            if (status == HttpStatusCode.TooManyRequests && onLimit is not null)
            {
                var retryAfter = RetryAfter(response);
                response.Dispose();
                throw onLimit(retryAfter);
            }

            // The body is read before disposal so onError, ExtractMessage and ExtractCode can
            // inspect it; a null from onError falls through to the default messages.
            var body = await response.Content.ReadAsStringAsync(ct);
            response.Dispose();
            var error = onError?.Invoke(status, body);
            if (error is not null) throw error;

            var message = status switch
            {
                HttpStatusCode.Unauthorized =>
                    "WB не принял токен. Проверьте, что токен скопирован полностью, не истёк и создан не «только для чтения».",
                HttpStatusCode.Forbidden =>
                    $"У токена нет доступа к категории «{category}». Создайте токен с этой категорией и замените его в «Настройках».",
                HttpStatusCode.TooManyRequests =>
                    "WB ограничил частоту запросов. Попробуйте через минуту.",
                _ => $"Ошибка WB ({(int)status}): {ExtractMessage(body)}"
            };
            // Code stays null unless the body is a JSON object with a string "code".
            throw new WbApiException(message, status, ExtractCode(body));
        }
    }

    /// <summary>
    /// A header value is clamped to 1–60 s, so 0.5 waits 1 s and 120 waits 60 s; without it the
    /// wait is 2 s × attempt, giving 2, 4, 6 and 8 s.
    /// </summary>
    private static TimeSpan GetRetryDelay(HttpResponseMessage response, int attempt)
    {
        if (RetryAfter(response) is { } retryAfter)
            return TimeSpan.FromSeconds(Math.Clamp(retryAfter.TotalSeconds, 1, 60));
        return TimeSpan.FromSeconds(Math.Min(2 * attempt, 30));
    }

    /// <summary>Секунды до повтора из заголовка X-Ratelimit-Retry.</summary>
    private static TimeSpan? RetryAfter(HttpResponseMessage response) =>
        response.Headers.TryGetValues("X-Ratelimit-Retry", out var values)
            && double.TryParse(values.FirstOrDefault(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var seconds) && seconds >= 0
            ? TimeSpan.FromSeconds(seconds)
            : null;

    /// <summary>
    /// Returns the first string field among detail, errorText, message and title, in that order;
    /// otherwise, including for non-JSON or empty bodies, it returns the raw body cut to 300
    /// characters.
    /// </summary>
    public static string ExtractMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var key in new[] { "detail", "errorText", "message", "title" })
                {
                    if (doc.RootElement.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String)
                        return v.GetString()!;
                }
            }
        }
        catch (JsonException) { }
        return body.Length > 300 ? body[..300] : body;
    }

    /// <summary>Машинный код из поля "code" ответа.</summary>
    private static string? ExtractCode(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("code", out var v) && v.ValueKind == JsonValueKind.String)
            {
                return v.GetString();
            }
        }
        catch (JsonException) { }
        return null;
    }
}
