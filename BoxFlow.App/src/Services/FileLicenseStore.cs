using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BoxFlow.Core.Licensing;
using BoxFlow.Data;

namespace BoxFlow.App.Services;

/// <summary>
/// Сохранённая лицензия, зашифрованная DPAPI для текущего пользователя Windows,
/// в файле рядом с базой.
/// </summary>
public class FileLicenseStore : ILicenseStore
{
    /// <summary>
    /// Changing this entropy makes existing license.dat files unreadable, and Load then returns
    /// null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BoxFlow.License.v1");
    private static readonly string FilePath = Path.Combine(AppPaths.DataDir, "license.dat");

    public StoredLicense? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var json = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<StoredLicense>(json);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException)
        {
            // Other exceptions, such as access denial, still propagate.
            return null;   // повреждённый файл — как будто лицензии нет
        }
    }

    public void Save(StoredLicense stored)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(stored);
        var encrypted = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
        // сначала во временный файл, затем переименовываем — чтобы не остаться
        // без лицензии при сбое записи
        var tmp = FilePath + ".tmp";
        File.WriteAllBytes(tmp, encrypted);
        // Overwrite replaces an existing licence in one step; the .tmp file remains if the move
        // fails.
        File.Move(tmp, FilePath, overwrite: true);
    }
}
