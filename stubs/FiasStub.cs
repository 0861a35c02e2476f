// Stands in for the FIAS public address service (fias-public-service.nalog.ru, SPAS v2.0) and the token the
// FIAS site hands out for it: searches the few addresses it holds by free text, gives an object by its id.
using System.Net;
using System.Text.Json;
using System.Web;

namespace BoxFlow.Stubs;

public class FiasStub : HttpMessageHandler
{
    /// <summary>Level 8 is a street, 10 a house or building.</summary>
    public record Address(long ObjectId, int Level, string Guid, string FullName);

    public static readonly IReadOnlyList<Address> Addresses =
    [
        new(1456330, 8, "9f2b8c2a-5d0e-4b7a-a8a4-3c6e1f0d2b17", "г Москва, ш Варшавское"),
        new(87331541, 10, "4e1d6a90-2c7b-4f35-9e28-b61a0c5d7f43", "г Москва, ш Варшавское, д 125, стр 18"),
        new(50427713, 10, "b8c3f1d2-7a64-4e09-8d15-2f9e6b3a0c58", "г Москва, ул Тверская, д 7"),
        new(96102258, 10, "0d7e4b19-3f82-4a6c-b5e1-9c2a8f6d4e30", "г Санкт-Петербург, пр-кт Невский, д 28"),
        new(102884605, 10, "6a2f9e47-1b3c-4d58-a7e6-5c0b9d8f1a24",
            "Московская обл, г.о. Подольск, д Коледино, тер Индустриальный парк Коледино, д 6, стр 1"),
    ];

    private readonly string _token = Guid.NewGuid().ToString();

    /// <summary>The full address of a GUID it holds, or null.</summary>
    public static string? AddressOf(string guid) =>
        Addresses.FirstOrDefault(a => string.Equals(a.Guid, guid, StringComparison.OrdinalIgnoreCase))?.FullName;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var uri = request.RequestUri!;
        var query = HttpUtility.ParseQueryString(uri.Query);
        if (uri.AbsolutePath.EndsWith("/Home/GetSpasSettings"))
            return Answer(HttpStatusCode.OK, new { Token = _token });
        if (!request.Headers.TryGetValues("master-token", out var t) || t.Single() != _token)
            return Answer(HttpStatusCode.Unauthorized, new { message = "Нет токена" });

        IEnumerable<Address> found;
        if (uri.AbsolutePath.EndsWith("/SearchAddressItems"))
        {
            // Every word of the text must occur in the address.
            var words = (query["search_string"] ?? "").Split(' ', ',', '.').Where(w => w.Length > 0).ToList();
            found = Addresses.Where(a => words.All(w => a.FullName.Contains(w, StringComparison.OrdinalIgnoreCase)));
        }
        else if (uri.AbsolutePath.EndsWith("/GetAddressItemById"))
            found = Addresses.Where(a => a.ObjectId.ToString() == query["object_id"]);
        else
            return Answer(HttpStatusCode.NotFound, new { message = "Нет такого метода" });

        return Answer(HttpStatusCode.OK, new
        {
            addresses = found.Select(a => new { object_id = a.ObjectId, object_level_id = a.Level, object_guid = a.Guid, full_name = a.FullName })
        });
    }

    private static Task<HttpResponseMessage> Answer(HttpStatusCode status, object body) =>
        Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(JsonSerializer.Serialize(body)) });
}
