// Stands in for CryptoPro CAdES (COM, Windows) behind ICzSigner: the one test certificate it holds and a
// "signature" over the data it is given — the thumbprint and a SHA-256 of the data in base64, not a real CMS.
using System.Security.Cryptography;
using System.Text;
using BoxFlow.Core.ChestnyZnak;

namespace BoxFlow.Stubs;

public class SignerStub : ICzSigner
{
    public static readonly CzCertificate Certificate = new("5A1C0F7E9B3D2A4C6E8F0A1B2C3D4E5F60718293",
        "ООО «Ромашка»", "7701234567", DateTime.Today.AddYears(1), "Иванов", "Иван Иванович");

    public IReadOnlyList<CzCertificate> ListCertificates() => [Certificate];

    public Task<string> SignAsync(string thumbprint, byte[] data, bool attached, CancellationToken ct = default)
    {
        if (!string.Equals(thumbprint, Certificate.Thumbprint, StringComparison.OrdinalIgnoreCase))
            throw new CzSignException($"Сертификат {thumbprint} не найден в хранилище.");
        // An attached signature carries the data itself after the hash.
        var signed = Encoding.UTF8.GetBytes(Certificate.Thumbprint + ":").Concat(SHA256.HashData(data))
            .Concat(attached ? data : []).ToArray();
        return Task.FromResult(Convert.ToBase64String(signed));
    }
}
