namespace BoxFlow.Core.Licensing;

/// <summary>
/// Сохранённое на машине: подписанная строка лицензии, самое позднее виденное время (против
/// отката часов) и e-mail последней лицензии.
/// </summary>
public record StoredLicense(string? License, DateTime MaxSeenUtc, string? Email = null);

/// <summary>Содержимое подписанной лицензии, уже проверенное LicenseVerifier.</summary>
/// <param name="Key">Ключ лицензии на сервере.</param>
/// <param name="IssuedUtc">Когда сервер выдал эту лицензию, то есть последняя проверка через интернет.</param>
/// <param name="Nonce">Nonce запроса, на который сервер её выдал (анти-replay).</param>
/// <param name="Fingerprint">Машина, для которой выдана лицензия.</param>
public record LicenseToken(
    string Key, string Email, bool IsTrial, DateTime IssuedUtc, DateTime ExpiresUtc, string Nonce,
    Fingerprint Fingerprint);

/// <summary>Итог проверки лицензии; Message — пояснение для пользователя, если есть.</summary>
public record LicenseState(LicenseStatus Status, LicenseToken? Token = null, string? Message = null)
{
    /// <summary>Полная версия: лицензия (или пробный период) действует.</summary>
    public bool CanWork => Status == LicenseStatus.Active;

    /// <summary>Доступна бесплатная версия; без регистрации и при откате часов программа закрыта.</summary>
    public bool CanUseFree => Status is not (LicenseStatus.NotRegistered or LicenseStatus.ClockRolledBack);

    /// <summary>Дней до конца срока, неполный день — целый; без лицензии 0.</summary>
    public int DaysLeft(DateTime nowUtc)
        => Token is null ? 0 : (int)Math.Ceiling((Token.ExpiresUtc - nowUtc).TotalDays);
}
