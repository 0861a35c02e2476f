/*
 * Keeps this machine's licence state. A stored signed licence is checked against the embedded
 * public key, then evaluated against the machine fingerprint, the current UTC time and the latest
 * time seen so far, and the result is published through State and the Changed event. Server
 * replies from check, registration and transfer carry a signed licence that must pass Accept
 * before it is stored. Evaluate repeats the local checks on demand and moves the stored high-water
 * time forward. All writes go through Save, so the in-memory copy and the store stay in step.
 */
using System.Security.Cryptography;

namespace BoxFlow.Core.Licensing;

/// <summary>
/// Состояние лицензии: локальная проверка (подпись, окно, дрейф часов, fingerprint),
/// хранение и обмен с сервером лицензий. Ответ сервера принимается только через Verify.
/// </summary>
public class LicenseManager
{
    private readonly LicenseApi _api;
    private readonly ILicenseStore _store;
    private readonly Func<Fingerprint> _fingerprint;
    private readonly string _pcName;
    private readonly Func<DateTime> _utcNow;
    private readonly string _publicKeyPem;

    /// <summary>
    /// Filled lazily by the Fingerprint property on first use and reused afterwards.
    /// </summary>
    private Fingerprint? _fp;
    /// <summary>
    /// Loaded once in the constructor. With nothing stored it starts with no licence and MaxSeenUtc
    /// of DateTime.MinValue, so any real clock reading is later than it.
    /// </summary>
    private StoredLicense _stored;
    /// <summary>
    /// Makes Evaluate and the persist step of Accept exclusive, so the stored licence and the
    /// high-water time are not updated by both at once.
    /// </summary>
    private readonly object _lock = new();

    public LicenseState State { get; private set; }
    public event EventHandler? Changed;

    public Fingerprint Fingerprint => _fp ??= _fingerprint();

    public LicenseManager(
        LicenseApi api,
        ILicenseStore store,
        Func<Fingerprint> fingerprint,
        string pcName,
        Func<DateTime>? utcNow = null,
        string publicKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEey1H6vxvkLGe8BEjIeSPR3zr53rX\nB63Qi+tUOtnIhipmkhKhjetK8FHIQrDRE1eEVxO+lrhie6AOPEdS2qTvSQ==\n-----END PUBLIC KEY-----")
    {
        _api = api;
        _store = store;
        _fingerprint = fingerprint;
        _pcName = pcName;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _publicKeyPem = publicKeyPem;
        _stored = store.Load() ?? new StoredLicense(null, DateTime.MinValue);
        State = new LicenseState(LicenseStatus.NotRegistered);
    }

    /// <summary>Перепроверить локально (окно, дрейф, fingerprint). Вызывается на каждом действии.</summary>
    public LicenseState Evaluate()
    {
        lock (_lock)
        {
            var now = _utcNow();
            // A stored licence whose signature does not verify becomes a null token before
            // evaluation.
            var token = _stored.License is { } sl ? LicenseVerifier.Verify(sl, _publicKeyPem) : null;
            var state = LicenseEvaluator.Evaluate(token, Fingerprint, now, _stored.MaxSeenUtc);
            // The high-water time only moves forward and is frozen while rollback is reported.
            // Setting the clock back therefore cannot lower the reference the evaluator compares
            // against.
            if (state.Status != LicenseStatus.ClockRolledBack && now > _stored.MaxSeenUtc)
                Save(_stored with { MaxSeenUtc = now });
            // Blocks only the Moved to NotRegistered transition. After a "moved" reply the licence
            // is cleared, so a later local evaluation would report NotRegistered and hide the
            // server's message. All other results replace the state.
            if (State.Status != LicenseStatus.Moved || state.Status != LicenseStatus.NotRegistered)
                SetState(state);
            return State;
        }
    }

    /// <summary>Свежий ответ сервера; ключ сервер берёт из своей БД по fingerprint (законный перенос).</summary>
    public async Task<LicenseState> RefreshAsync(CancellationToken ct = default)
    {
        var nonce = LicenseApi.NewNonce();
        // Null when no licence is known. The check is still sent with the fingerprint.
        var key = CurrentToken()?.Key;
        var r = await _api.CheckAsync(key, Fingerprint, _pcName, nonce, ct);
        switch (r.Status)
        {
            case "ok":
                // Accept may reject the reply. The Evaluate below then reports whatever licence
                // was already stored.
                Accept(r, nonce);
                break;
            case "not_found":
                Save(_stored with { License = null });
                SetState(new LicenseState(LicenseStatus.NotRegistered));
                return State;
            case "moved":
                Save(_stored with { License = null });
                SetState(new LicenseState(LicenseStatus.Moved, null, r.Message));
                return State;
            default:                                    // network/protocol/error — сохранённое не трогаем
                break;
        }
        // Reached after "ok" or a failed call, so the state always reflects a fresh local
        // evaluation of the stored licence.
        return Evaluate();
    }

    public async Task<LicenseApiResult> RegisterAsync(RegistrationForm form, CancellationToken ct = default)
    {
        var nonce = LicenseApi.NewNonce();
        var r = await _api.RegisterAsync(form, Fingerprint, _pcName, nonce, ct);
        // A successful reply is still passed through Accept. If verification fails, the caller
        // gets the result with status invalid_response instead of "ok".
        return r.Ok ? Accept(r, nonce) : r;
    }

    public Task<LicenseApiResult> SendCodeAsync(string email, CancellationToken ct = default)
        => _api.SendCodeAsync(email, ct);

    public async Task<LicenseApiResult> TransferAsync(string email, string code, CancellationToken ct = default)
    {
        var nonce = LicenseApi.NewNonce();
        var r = await _api.TransferAsync(email, code, Fingerprint, _pcName, nonce, ct);
        return r.Ok ? Accept(r, nonce) : r;
    }

    /// <summary>Актуальные срок и цена с сервера; недоступен — встроенный резерв.</summary>
    public async Task<(IReadOnlyList<LicensePlan> Plans, bool Current)> GetPlansAsync(CancellationToken ct = default)
    {
        var fresh = await _api.GetPlansAsync(ct);
        // Current is true only when the server answered. Otherwise the built-in Fallback list is
        // returned.
        return fresh is not null ? (fresh, true) : (LicensePlans.Fallback, false);
    }

    /// <summary>Счёт на оплату лицензии на выбранный срок.</summary>
    public async Task<LicenseApiResult> CreatePaymentAsync(int months, CancellationToken ct = default)
    {
        var key = CurrentToken()?.Key;
        // Without a key no request is sent, and a local not_found result is returned.
        if (key is null)
            return new LicenseApiResult("not_found", "Сначала зарегистрируйтесь.");
        return await _api.CreatePaymentAsync(key, months, ct);
    }

    private LicenseToken? CurrentToken()
    {
        // Prefers the token already in State. Otherwise it re-verifies the stored licence, which
        // yields null if the signature fails.
        if (State.Token is { } t) return t;
        if (_stored.License is { } sl) return LicenseVerifier.Verify(sl, _publicKeyPem);
        return null;
    }

    /// <summary>Ответ принимается, только если подпись верна, nonce равен запрошенному (анти-replay) и fingerprint — этой машины.</summary>
    private LicenseApiResult Accept(LicenseApiResult r, string nonce)
    {
        var token = r.License is { } sl ? LicenseVerifier.Verify(sl, _publicKeyPem) : null;
        if (token is null || token.Nonce != nonce || !token.Fingerprint.Matches(Fingerprint))
            return r with
            {
                Status = "invalid_response",
                Message = "Ответ сервера лицензий не прошёл проверку. Напишите в поддержку.",
            };
        lock (_lock)
        {
            // Takes the later of the previous high-water time and the issue time. For example,
            // MinValue and 12:00 give 12:00, so a freshly issued licence sets the floor for later
            // rollback checks.
            var max = new[] { _stored.MaxSeenUtc, token.IssuedUtc }.Max();
            Save(new StoredLicense(r.License, max, token.Email));
            // Evaluated with the new high-water time, not the old one.
            SetState(LicenseEvaluator.Evaluate(token, Fingerprint, _utcNow(), max));
        }
        return r;
    }

    private void Save(StoredLicense stored)
    {
        _stored = stored;
        _store.Save(stored);
    }

    private void SetState(LicenseState state)
    {
        // Changed is raised only when the new state compares unequal to the current one.
        var changed = state != State;
        State = state;
        if (changed) Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Последний email, вошедший с этой машины; пуст — прежней лицензии не было.</summary>
    public string? LastEmail => _stored.Email;
}

/// <summary>Тариф с сервера лицензий: срок и цена.</summary>
public record LicensePlan(
    [property: System.Text.Json.Serialization.JsonPropertyName("months")]
    int Months,
    [property: System.Text.Json.Serialization.JsonPropertyName("price")]
    int PriceRub,
    [property: System.Text.Json.Serialization.JsonPropertyName("title")]
    string Title);

/// <summary>Варианты без сервера — чтобы сделка не зависела от связи.</summary>
public static class LicensePlans
{
    public const int TrialDays = 3;
    /// <summary>
    /// Used by GetPlansAsync when the server returns no plans.
    /// </summary>
    public static readonly IReadOnlyList<LicensePlan> Fallback =
    [
        new(6, 12990, "6 месяцев"),
        new(12, 16990, "12 месяцев"),
    ];
}
