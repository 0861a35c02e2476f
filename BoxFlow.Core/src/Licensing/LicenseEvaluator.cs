namespace BoxFlow.Core.Licensing;

/// <summary>
/// Локальные правила лицензии (подпись уже проверена): откат часов, чужая машина, срок,
/// окно работы без интернета.
/// </summary>
public static class LicenseEvaluator
{
    /// <summary>Сколько лицензия работает без проверки на сервере, считая от выдачи.</summary>
    public static readonly TimeSpan MaxOffline = TimeSpan.FromDays(30);

    /// <summary>
    /// Насколько часы могут быть раньше самого позднего виденного времени: подстройка часов и
    /// расхождение с сервером — ещё не откат.
    /// </summary>
    public static readonly TimeSpan ClockSkew = TimeSpan.FromHours(1);

    public static LicenseState Evaluate(LicenseToken? token, Fingerprint fp, DateTime nowUtc, DateTime maxSeenUtc)
    {
        if (token is null) return new(LicenseStatus.NotRegistered);
        if (maxSeenUtc - nowUtc > ClockSkew)
            return new(LicenseStatus.ClockRolledBack, token,
                "Дата и время на компьютере раньше, чем при прошлой работе программы. Установите верные дату и время.");
        if (!token.Fingerprint.Matches(fp)) return new(LicenseStatus.Moved, token);
        if (nowUtc >= token.ExpiresUtc) return new(LicenseStatus.Expired, token);
        if (nowUtc - token.IssuedUtc > MaxOffline) return new(LicenseStatus.OfflineTooLong, token);
        return new(LicenseStatus.Active, token);
    }
}
