/*
 * Looks up addresses in the public ФИАС service of the ФНС. Each call goes through GetAsync, which
 * gets an access token from the ФИАС site once, keeps it in _token, and then queries the service
 * with it. ReadAsync clears the token on any non-success status, so the next call fetches a new
 * one. Transport, timeout and JSON failures all become FiasException.
 */
using System.Text.Json;

namespace BoxFlow.Core.Fias;

/// <summary>
/// Адреса ФИАС (ГАР) из публичного сервиса ФНС: дома и строения по строке адреса, GUID объекта по его id.
/// Любой сбой — FiasException.
/// </summary>
public class FiasClient
{
    private const string SiteUrl = "https://fias.nalog.ru/";
    private const string ServiceUrl = "https://fias-public-service.nalog.ru/api/spas/v2.0/";

    /// <summary>Уровень ГАР «здание (сооружение)»: дом или строение, не улица.</summary>
    private const int HouseLevel = 10;

    /// <summary>
    /// Snake case maps ObjectLevelId to object_level_id and the other properties likewise when
    /// reading the service's answers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true
    };

    private readonly HttpClient _http;
    /// <summary>
    /// Shared by all calls on this instance; null means the next request first asks the site for a
    /// token.
    /// </summary>
    private string? _token;

    public FiasClient(HttpClient http) => _http = http;

    public async Task<IReadOnlyList<FiasAddress>> SearchAsync(string text, CancellationToken ct)
    {
        var found = await GetAsync("SearchAddressItems?address_type=1&search_string=" + Uri.EscapeDataString(text), ct);
        // Only building-level objects are kept, so streets and settlements found by the search are
        // dropped.
        return (found.Addresses ?? []).Where(a => a.ObjectLevelId == HouseLevel)
            .Select(a => new FiasAddress(a.ObjectId, a.FullName ?? "")).ToList();
    }

    public async Task<string> GetGuidAsync(long objectId, CancellationToken ct = default)
    {
        var found = await GetAsync($"GetAddressItemById?address_type=1&object_id={objectId}", ct);
        // The first returned item's GUID is used; having no item or no GUID both end in
        // FiasException.
        return found.Addresses?.FirstOrDefault()?.ObjectGuid ?? throw new FiasException($"В ФИАС нет адреса {objectId}.");
    }

    private async Task<Answer> GetAsync(string path, CancellationToken ct)
    {
        try
        {
            // Сервис пускает с токеном, который выдаёт сайт ФИАС.
            _token ??= (await ReadAsync<Settings>(new HttpRequestMessage(HttpMethod.Get,
                SiteUrl + "Home/GetSpasSettings?url=" + Uri.EscapeDataString(SiteUrl)), ct)).Token;
            var request = new HttpRequestMessage(HttpMethod.Get, ServiceUrl + path);
            // The token is sent in a master-token header.
            request.Headers.Add("master-token", _token);
            return await ReadAsync<Answer>(request, ct);
        }
        catch (HttpRequestException e)
        {
            throw new FiasException("ФИАС недоступен: " + e.Message, e);
        }
        catch (TaskCanceledException e) when (!ct.IsCancellationRequested)
        {
            throw new FiasException("ФИАС не ответил вовремя.", e);
        }
        catch (JsonException e)
        {
            throw new FiasException("Непонятный ответ ФИАС: " + e.Message, e);
        }
    }

    private async Task<T> ReadAsync<T>(HttpRequestMessage request, CancellationToken ct)
    {
        // Both the request and the response are disposed once the body has been read.
        using (request)
        using (var response = await _http.SendAsync(request, ct))
        {
            var text = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                // The next request fetches a new token, in case this one has expired.
                _token = null;
                throw new FiasException($"ФИАС ответил {(int)response.StatusCode}: {text}");
            }
            // A JSON null body becomes a JsonException, which GetAsync wraps as FiasException.
            return JsonSerializer.Deserialize<T>(text, Json) ?? throw new JsonException("пустой ответ");
        }
    }

    private record Settings(string? Token);
    private record Answer(List<Item>? Addresses);
    private record Item(long ObjectId, int ObjectLevelId, string? FullName, string? ObjectGuid);
}
