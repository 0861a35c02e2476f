// Stands in for the BoxFlow licence server (LicenseApi, under https://boxflow.example/api/license/).
// It always refuses: it holds no machines, licences, e-mails or keys, so check, send-code, transfer
// and payment answer "not_found" as for an unknown machine, register is refused, and the plans
// endpoint answers 503 so LicenseApi falls back to the built-in plans. It signs nothing.
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace BoxFlow.Stubs;

public class LicenseServerStub : HttpMessageHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var endpoint = request.RequestUri!.AbsolutePath.Split('/')[^1];
        if (request.Method == HttpMethod.Get)
            return new HttpResponseMessage(endpoint == "plans" ? HttpStatusCode.ServiceUnavailable : HttpStatusCode.NotFound);

        var (status, message) = endpoint switch
        {
            "check" => ("not_found", "Этот компьютер не зарегистрирован."),
            "send-code" or "transfer" => ("not_found", "Лицензия с таким e-mail не найдена."),
            "payment" => ("not_found", "Лицензия не найдена."),
            "register" => ("refused", "Регистрация сейчас невозможна."),
            _ => (null, null),
        };
        if (status is null || request.Method != HttpMethod.Post || request.Content is null)
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        try { JsonDocument.Parse(await request.Content.ReadAsStringAsync(ct)).Dispose(); }
        catch (JsonException) { return new HttpResponseMessage(HttpStatusCode.BadRequest); }
        return new HttpResponseMessage(status == "refused" ? HttpStatusCode.Forbidden : HttpStatusCode.NotFound)
        {
            Content = JsonContent.Create(new { status, message }),
        };
    }
}
