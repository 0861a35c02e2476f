namespace BoxFlow.Core.Models;

public class Cabinet
{
    public int Id { get; set; }

    /// <summary>Человекочитаемое имя кабинета.</summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Stored encrypted; only the hash and the expiry are kept in plain form.
    /// </summary>
    public byte[] TokenEncrypted { get; set; } = [];

    /// <summary>
    /// Hash of the token, kept alongside the encrypted copy.
    /// </summary>
    public string TokenHash { get; set; } = "";

    /// <summary>Срок годности токена по его полю exp — для предупреждений до истечения.</summary>
    public DateTime? TokenExpiresAt { get; set; }

    /// <summary>
    /// Time the cabinet was added.
    /// </summary>
    public DateTime CreatedAt { get; set; }

    // ── Карточки товаров ────────────────────────────────────────────────────

    public bool IsActive { get; set; }

    /// <summary>До какого момента карточки синхронизированы.</summary>
    public DateTimeOffset? CardsUpdatedUpTo { get; set; }

    /// <summary>Последняя полная синхронизация карточек.</summary>
    public DateTime? CardsFullSyncAt { get; set; }
}
