/*
 * Tests the licensing parts in three groups. LicenseManager is wired to a stub license server or a
 * handler that always throws, an in-memory store and a fixed machine fingerprint. The signature
 * verifier is checked separately. The pure evaluator turns a token, the current fingerprint, the
 * current time and the latest seen time into a status. Tokens are built relative to a fixed Now,
 * so the day counts in the cases map directly to dates.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using BoxFlow.Core.Licensing;
using BoxFlow.Stubs;

namespace BoxFlow.Tests;

public class LicenseTests
{
    /// <summary>
    /// Holds the last saved value in a public field, so tests can check whether the manager stored
    /// anything.
    /// </summary>
    private class MemoryStore : ILicenseStore
    {
        public StoredLicense? Saved;
        public StoredLicense? Load() => Saved;
        public void Save(StoredLicense stored) => Saved = stored;
    }

    /// <summary>
    /// Acts as a server that cannot be reached: every request fails with HttpRequestException.
    /// </summary>
    private class Unreachable : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => throw new HttpRequestException("no route");
    }

    /// <summary>
    /// The current machine's fingerprint; the evaluator cases change its four parts to simulate a
    /// move.
    /// </summary>
    private static readonly Fingerprint Here = Fingerprint.FromRaw("uuid", "board", "disk", "guid");
    private static readonly DateTime Now = new(2025, 6, 1, 12, 0, 0, DateTimeKind.Utc);

    private static LicenseManager Manager(MemoryStore store, HttpMessageHandler? handler = null)
        => new(new LicenseApi(new HttpClient(handler ?? new LicenseServerStub())), store, () => Here, "PC");

    private static LicenseToken Token(int issuedDaysAgo = 1, int expiresInDays = 10, Fingerprint? fp = null)
        => new("K-1", "a@b.ru", false, Now.AddDays(-issuedDaysAgo), Now.AddDays(expiresInDays), "n", fp ?? Here);

    /// <summary>
    /// Produces base64url(JSON of the token) + "." + base64url(ECDSA SHA-256 signature over those
    /// same JSON bytes), using the web JSON options.
    /// </summary>
    private static string Sign(ECDsa key, LicenseToken token)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(token, JsonSerializerOptions.Web);
        return Base64Url.EncodeToString(json) + "." + Base64Url.EncodeToString(key.SignData(json, HashAlgorithmName.SHA256));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task NewMachineStaysNotRegisteredAndPlansFallBack(bool unreachable)
    {
        var store = new MemoryStore();
        // A stub with no registration and an unreachable server must give the same result.
        var m = Manager(store, unreachable ? new Unreachable() : null);
        Assert.Equal(LicenseStatus.NotRegistered, m.Evaluate().Status);
        var state = await m.RefreshAsync();
        Assert.Equal(LicenseStatus.NotRegistered, state.Status);
        Assert.False(state.CanUseFree);
        // Refresh still saves a record, but the record holds no license.
        Assert.Null(store.Saved!.License);
        Assert.Equal((LicensePlans.Fallback, false), await m.GetPlansAsync());
    }

    [Fact]
    public async Task RegisterTransferAndPaymentAreRefused()
    {
        var store = new MemoryStore();
        var m = Manager(store);
        // The stub refuses both registration and transfer, and neither call writes to the store.
        Assert.False((await m.RegisterAsync(new RegistrationForm("Иван", "a@b.ru", "+79001234567"))).Ok);
        Assert.False((await m.TransferAsync("a@b.ru", "123456")).Ok);
        Assert.Null(store.Saved);
        var payment = await m.CreatePaymentAsync(12);
        Assert.Equal(("not_found", "Сначала зарегистрируйтесь.", null), (payment.Status, payment.Message, payment.PaymentUrl));
    }

    [Fact]
    public void VerifierRejectsTamperedStringsAndOtherKeys()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pem = key.ExportSubjectPublicKeyInfoPem();
        var license = Sign(key, Token());
        // Verify returns the decoded token, which must equal a freshly built one with the same
        // values.
        Assert.Equal(Token(), LicenseVerifier.Verify(license, pem));

        // Takes the payload of a 400-day token and pairs it with the signature of the 10-day
        // token, so the signature no longer matches.
        var longer = Sign(key, Token(expiresInDays: 400)).Split('.')[0];
        Assert.Null(LicenseVerifier.Verify(longer + "." + license.Split('.')[1], pem));
        Assert.Null(LicenseVerifier.Verify("not a licence", pem));

        // The manager's own key takes nothing signed here.
        var store = new MemoryStore { Saved = new StoredLicense(license, DateTime.MinValue) };
        // The stored license was signed by a throwaway key, so the manager treats it as if nothing
        // were registered.
        Assert.Equal(LicenseStatus.NotRegistered, Manager(store, new Unreachable()).Evaluate().Status);
    }

    /// <summary>
    /// The columns are days since issue, days to expiry, hours the latest seen time lies ahead of
    /// Now, and which fingerprint parts differ. Issue 31 days ago gives OfflineTooLong, and a seen
    /// time 2 hours ahead gives ClockRolledBack. One changed part (d) is tolerated, while two or
    /// more give Moved.
    /// </summary>
    [Theory]
    [InlineData(1, 10, 0, "", LicenseStatus.Active)]
    [InlineData(1, -1, 0, "", LicenseStatus.Expired)]
    [InlineData(31, 100, 0, "", LicenseStatus.OfflineTooLong)]
    [InlineData(1, 10, 2, "", LicenseStatus.ClockRolledBack)]
    [InlineData(1, 10, 0, "d", LicenseStatus.Active)]
    [InlineData(1, 10, 0, "dg", LicenseStatus.Moved)]
    [InlineData(1, 10, 0, "ubdg", LicenseStatus.Moved)]
    public void EvaluatorRules(int issuedDaysAgo, int expiresInDays, int maxSeenHoursAhead, string replaced, LicenseStatus expected)
    {
        // Prefixes a part with "other " when its letter is in replaced, so that part no longer
        // matches Here.
        string Part(char c, string v) => replaced.Contains(c) ? "other " + v : v;
        var fp = Fingerprint.FromRaw(Part('u', "uuid"), Part('b', "board"), Part('d', "disk"), Part('g', "guid"));
        var state = LicenseEvaluator.Evaluate(Token(issuedDaysAgo, expiresInDays, fp), Here, Now, Now.AddHours(maxSeenHoursAhead));
        Assert.Equal(expected, state.Status);
        // Only Active allows work; every status except ClockRolledBack still allows free use.
        Assert.Equal(expected == LicenseStatus.Active, state.CanWork);
        Assert.Equal(expected != LicenseStatus.ClockRolledBack, state.CanUseFree);
    }
}
