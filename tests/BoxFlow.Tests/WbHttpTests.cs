/*
 * Tests WbHttp.SendAsync, the shared sender for WB requests. Replies hands out canned responses in
 * order and records each request's Authorization header. The tests check retries on server faults
 * and rate limits, and error messages built from status and body. They also check the caller's
 * hooks that replace those errors and the refusal to send without a token.
 */
using System.Net;
using BoxFlow.Core.Wb;

namespace BoxFlow.Tests;

public class WbHttpTests
{
    /// <summary>Answers each request with the next of the given responses and keeps the requests' tokens.</summary>
    private sealed class Replies(params Func<HttpResponseMessage>[] replies) : HttpMessageHandler
    {
        /// <summary>
        /// Its count doubles as the index of the next reply, so a request past the list throws.
        /// </summary>
        public readonly List<string?> Tokens = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Tokens.Add(request.Headers.TryGetValues("Authorization", out var v) ? string.Join(",", v) : null);
            return Task.FromResult(replies[Tokens.Count - 1]());
        }
    }

    /// <summary>
    /// The header value is read as seconds: "7" reaches onLimit as 7 seconds.
    /// </summary>
    private static Func<HttpResponseMessage> Reply(HttpStatusCode status, string body = "", string? retry = null) => () =>
    {
        var r = new HttpResponseMessage(status) { Content = new StringContent(body) };
        if (retry != null) r.Headers.Add("X-Ratelimit-Retry", retry);
        return r;
    };

    /// <summary>
    /// A factory is passed so each retry sends a fresh HttpRequestMessage, since HttpClient will
    /// not send one twice.
    /// </summary>
    private static Task<HttpResponseMessage> Send(Replies replies, string token = "tok", bool retryOnLimit = true,
        Func<HttpStatusCode, string, Exception?>? onError = null, Func<TimeSpan?, Exception>? onLimit = null)
        => WbHttp.SendAsync(new HttpClient(replies), token, "Маркетплейс",
            () => new HttpRequestMessage(HttpMethod.Get, "http://wb.test/api/v3/orders"), default, onError, retryOnLimit, onLimit);

    [Fact]
    public async Task RetriesServerFaultsAndLimitThenReturnsAnswer()
    {
        // A 503 and then a 429 are retried, so three requests go out, each with the same token.
        var replies = new Replies(Reply(HttpStatusCode.ServiceUnavailable, "", "0"), Reply(HttpStatusCode.TooManyRequests, "", "0"), Reply(HttpStatusCode.OK, "ok"));
        using var response = await Send(replies);
        Assert.Equal("ok", await response.Content.ReadAsStringAsync());
        Assert.Equal(["tok", "tok", "tok"], replies.Tokens);
    }

    /// <summary>
    /// With retryOnLimit off, 429 fails at once. A JSON body gives its detail or message, plus a
    /// string code. A numeric code is dropped, and plain text is used as is.
    /// </summary>
    [Theory]
    [InlineData(401, "", "WB не принял токен.", null)]
    [InlineData(403, "", "У токена нет доступа к категории «Маркетплейс».", null)]
    [InlineData(429, "", "WB ограничил частоту запросов. Попробуйте через минуту.", null)]
    [InlineData(400, "{\"title\":\"t\",\"detail\":\"Неверный id\",\"code\":\"IncorrectRequest\"}", "Ошибка WB (400): Неверный id", "IncorrectRequest")]
    [InlineData(409, "{\"title\":\"t\",\"message\":\"Статус не тот\",\"code\":7}", "Ошибка WB (409): Статус не тот", null)]
    [InlineData(404, "Not Found", "Ошибка WB (404): Not Found", null)]
    public async Task ErrorMessages(int status, string body, string message, string? code)
    {
        var replies = new Replies(Reply((HttpStatusCode)status, body, "0"));
        var e = await Assert.ThrowsAsync<WbApiException>(() => Send(replies, retryOnLimit: false));
        Assert.StartsWith(message, e.Message);
        Assert.Equal(((HttpStatusCode)status, code), (e.Status!.Value, e.Code));
        // Each failing status was sent only once: none of these is retried.
        Assert.Single(replies.Tokens);
    }

    [Fact]
    public void LongBodyIsCut() => Assert.Equal(300, WbHttp.ExtractMessage(new string('x', 500)).Length);

    [Fact]
    public async Task CallerHooksReplaceErrors()
    {
        // onLimit gets the retry wait and its exception is thrown in place of WbApiException.
        var limit = await Assert.ThrowsAsync<TimeoutException>(() => Send(new(Reply(HttpStatusCode.TooManyRequests, "", "7")),
            retryOnLimit: false, onLimit: s => new TimeoutException(s?.TotalSeconds.ToString())));
        Assert.Equal("7", limit.Message);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Send(new(Reply(HttpStatusCode.Conflict, "busy")),
            onError: (s, body) => new InvalidOperationException($"{(int)s} {body}")));
        Assert.Equal("409 busy", error.Message);

        // An onError hook that returns null falls back to the standard error.
        var standard = await Assert.ThrowsAsync<WbApiException>(() => Send(new(Reply(HttpStatusCode.Conflict, "busy")), onError: (_, _) => null));
        Assert.Equal("Ошибка WB (409): busy", standard.Message);
    }

    [Fact]
    public async Task NoTokenSendsNothing()
    {
        var replies = new Replies();
        // A blank token fails before any request is made.
        Assert.StartsWith("Токен WB не задан", (await Assert.ThrowsAsync<WbApiException>(() => Send(replies, " "))).Message);
        Assert.Empty(replies.Tokens);
    }
}
