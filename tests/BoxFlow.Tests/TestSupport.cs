using System.Buffers.Text;
using System.Text;
using ClosedXML.Excel;

namespace BoxFlow.Tests;

/// <summary>Helpers several test files share.</summary>
public static class TestSupport
{
    /// <summary>A token shaped as a JWT with this payload; nothing checks its signature.</summary>
    public static string Jwt(string payload) =>
        $"{Base64Url.EncodeToString("{\"alg\":\"ES256\"}"u8)}.{Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload))}.c2ln";

    /// <summary>Writes an .xlsx whose first sheet holds these rows from A1; returns its path.</summary>
    public static string Sheet(string path, params object?[][] rows)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Sheet1");
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++)
                ws.Cell(r + 1, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
        wb.SaveAs(path);
        return path;
    }
}

/// <summary>Keeps the bodies of the requests it passes on.</summary>
public sealed class Spy(HttpMessageHandler inner) : DelegatingHandler(inner)
{
    public List<string> Bodies { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        if (request.Content is not null) Bodies.Add(await request.Content.ReadAsStringAsync(ct));
        return await base.SendAsync(request, ct);
    }
}

/// <summary>Keeps what a job reports as its progress.</summary>
public sealed class Reports<T> : List<T>, IProgress<T>
{
    public void Report(T value) => Add(value);
}
