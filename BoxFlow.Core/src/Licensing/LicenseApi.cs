using System.Buffers.Text;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace BoxFlow.Core.Licensing;

/// <summary>Данные формы регистрации; телефон — в виде +79001234567.</summary>
public record RegistrationForm(string Name, string Email, string? Phone);

/// <summary>
/// Ответ сервера лицензий. Status: "ok", "not_found", "moved", "email_exists" и др.; сбои на
/// стороне клиента — "network", "protocol", "error". License — подписанная лицензия,
/// Notice — уведомление (например "trial_used"), PaymentUrl — страница оплаты.
/// </summary>
public record LicenseApiResult(string Status, string? Message = null)
{
    public bool Ok => Status == "ok";
    public string? License { get; init; }
    public string? Notice { get; init; }
    public string? PaymentUrl { get; init; }
}

/// <summary>
/// Клиент сервера лицензий: POST check, register, send-code, transfer, payment и GET plans
/// под BaseUrl, JSON в camelCase. Сбой сети или непонятный ответ не бросает исключение,
/// а приходит результатом со статусом "network", "protocol" или "error".
/// </summary>
public class LicenseApi
{
    public const string BaseUrl = "https://boxflow.example/api/license/";

    private readonly HttpClient _http;
    private readonly Uri _base = new(BaseUrl);

    public LicenseApi(HttpClient http) => _http = http;

    /// <summary>Случайный nonce запроса; сервер возвращает его внутри подписанной лицензии.</summary>
    public static string NewNonce() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));

    public Task<LicenseApiResult> CheckAsync(string? key, Fingerprint fp, string pcName, string nonce, CancellationToken ct)
        => PostAsync("check", new { key, fingerprint = fp, pcName, nonce }, ct);

    public Task<LicenseApiResult> RegisterAsync(RegistrationForm form, Fingerprint fp, string pcName, string nonce, CancellationToken ct)
        => PostAsync("register", new { form.Name, form.Email, form.Phone, fingerprint = fp, pcName, nonce }, ct);

    /// <summary>Код подтверждения (6 цифр) на e-mail лицензии — для переноса.</summary>
    public Task<LicenseApiResult> SendCodeAsync(string email, CancellationToken ct)
        => PostAsync("send-code", new { email }, ct);

    /// <summary>Перенос лицензии с e-mail на эту машину по коду из письма.</summary>
    public Task<LicenseApiResult> TransferAsync(string email, string code, Fingerprint fp, string pcName, string nonce, CancellationToken ct)
        => PostAsync("transfer", new { email, code, fingerprint = fp, pcName, nonce }, ct);

    public Task<LicenseApiResult> CreatePaymentAsync(string key, int months, CancellationToken ct)
        => PostAsync("payment", new { key, months }, ct);

    /// <summary>Тарифы с сервера; null, если сервер недоступен или ответил не тарифами.</summary>
    public async Task<IReadOnlyList<LicensePlan>?> GetPlansAsync(CancellationToken ct)
    {
        try
        {
            using var response = await _http.GetAsync(new Uri(_base, "plans"), ct);
            if (!response.IsSuccessStatusCode) return null;
            return JsonSerializer.Deserialize<List<LicensePlan>>(await response.Content.ReadAsStringAsync(ct), LicenseVerifier.Json);
        }
        catch (Exception e) when (e is HttpRequestException or JsonException
                                  || e is OperationCanceledException && !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    private async Task<LicenseApiResult> PostAsync(string path, object body, CancellationToken ct)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(new Uri(_base, path), body, LicenseVerifier.Json, ct);
            var text = await response.Content.ReadAsStringAsync(ct);
            LicenseApiResult? result = null;
            try { result = JsonSerializer.Deserialize<LicenseApiResult>(text, LicenseVerifier.Json); }
            catch (JsonException) { }
            // Not a result: an HTTP error page, or something else under a success code.
            return result ?? (response.IsSuccessStatusCode
                ? new("protocol", "Сервер лицензий ответил непонятно. Попробуйте позже.")
                : new("error", $"Сервер лицензий недоступен ({(int)response.StatusCode}). Попробуйте позже."));
        }
        // A timeout comes as a cancellation the caller did not ask for.
        catch (Exception e) when (e is HttpRequestException
                                  || e is OperationCanceledException && !ct.IsCancellationRequested)
        {
            return new("network", "Нет связи с сервером лицензий. Проверьте интернет.");
        }
    }
}
