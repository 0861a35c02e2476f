namespace BoxFlow.Core.ChestnyZnak;

/// <summary>Сертификат УКЭП для подписи в ЧЗ. LastName и FirstName (имя и отчество) — из субъекта.</summary>
public record CzCertificate(string Thumbprint, string Owner, string Inn, DateTime ValidTo, string LastName, string FirstName);

/// <summary>Подпись данных сертификатом (КриптоПро): CAdES-BES в base64, attached=false — открепленная.</summary>
public interface ICzSigner
{
    IReadOnlyList<CzCertificate> ListCertificates();

    Task<string> SignAsync(string thumbprint, byte[] data, bool attached, CancellationToken ct = default);
}

/// <summary>Не удалось подписать: нет плагина, сертификата или отменён ввод PIN.</summary>
public class CzSignException : Exception
{
    public CzSignException(string message) : base(message) { }

    public CzSignException(string message, Exception inner) : base(message, inner) { }
}
