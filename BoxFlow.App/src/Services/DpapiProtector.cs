using System.IO;
using System.Security.Cryptography;
using System.Text;
using BoxFlow.Core;
using BoxFlow.Data;

namespace BoxFlow.App.Services;

/// <summary>
/// Защита токенов ЛК через DPAPI. Энтропия фиксирована в приложении — это защита
/// от чтения БД другим пользователем Windows.
/// </summary>
public class DpapiProtector : ISecretProtector
{
    // Менять нельзя: старые БД на машинах пользователей перестанут читаться
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BoxFlow.WbToken.v1");

    public byte[] Protect(string secret) =>
        ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Entropy, DataProtectionScope.CurrentUser);

    public string? Unprotect(byte[] data)
    {
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser));
        }
        catch (CryptographicException)
        {
            // Data protected by another Windows user or another machine fails here and is reported
            // as null, not an exception.
            return null;   // DPAPI-ключ привязан к пользователю Windows
        }
    }

    /// <summary>
    /// Перенос токена прежней версии (файл wb-token.bin в каталоге данных),
    /// чтобы пользователю не выпускать новый. Токен добавляется кабинетом,
    /// если кабинетов ещё нет; файл после этого удаляется.
    /// </summary>
    public static async Task ImportLegacyTokenAsync(CabinetService cabinets, ISecretProtector protector)
    {
        var file = Path.Combine(AppPaths.DataDir, "wb-token.bin");
        if (!File.Exists(file))
            return;
        var token = protector.Unprotect(await File.ReadAllBytesAsync(file));
        // The token is imported only into an empty cabinet list; otherwise it is discarded.
        if (token != null && (await cabinets.ListAsync()).Count == 0)
        {
            // A rejected token is ignored so that the legacy file is still deleted below.
            try { await cabinets.AddAsync("Мой кабинет", token); }
            catch (CabinetException) { }
        }
        // The file is deleted even when it could not be decrypted, so the import runs at most
        // once.
        File.Delete(file);
    }
}
