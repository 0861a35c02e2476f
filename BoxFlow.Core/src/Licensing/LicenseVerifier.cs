using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace BoxFlow.Core.Licensing;

/// <summary>
/// Проверка лицензии, подписанной сервером. Формат строки:
/// base64url(JSON, UTF-8) + "." + base64url(подпись), base64url без "=".
/// Подпись — ECDSA P-256 / SHA-256 над байтами JSON, r‖s по 32 байта (IEEE P1363).
/// JSON — LicenseToken в camelCase: key, email, isTrial, issuedUtc, expiresUtc (ISO 8601, UTC),
/// nonce, fingerprint {uuid, board, disk, machineGuid}.
/// </summary>
public static class LicenseVerifier
{
    /// <summary>JSON обмена с сервером лицензий; без обязательного поля ответ не читается.</summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    };

    /// <summary>Содержимое лицензии, если подпись верна для ключа publicKeyPem; при любом сбое — null.</summary>
    public static LicenseToken? Verify(string license, string publicKeyPem)
    {
        try
        {
            var parts = license.Split('.');
            if (parts.Length != 2) return null;
            var payload = Base64Url.DecodeFromChars(parts[0]);
            using var key = ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            return key.VerifyData(payload, Base64Url.DecodeFromChars(parts[1]), HashAlgorithmName.SHA256)
                ? JsonSerializer.Deserialize<LicenseToken>(payload, Json)
                : null;
        }
        catch (Exception e) when (e is FormatException or ArgumentException or CryptographicException or JsonException)
        {
            return null;
        }
    }
}
