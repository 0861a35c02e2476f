/*
 * Finds and signs with the current user's GOST certificates through the CryptoPro CAdES COM
 * objects. ListCertificates reads the certificate store with .NET and keeps only certificates with
 * an allowed key algorithm, a private key and a current validity period. It pulls the owner name,
 * INN and the SN and G fields out of the subject string. SignAsync runs Sign on a new STA thread
 * and passes its result or exception to the returned task. Sign opens the COM store, finds the
 * certificate by SHA-1 thumbprint and returns a CAdES-BES CMS as Base64 with no line breaks; COM
 * failures become CzSignException.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using BoxFlow.Core.ChestnyZnak;

namespace BoxFlow.App.Services;

/// <summary>
/// Подпись через КриптоПро CAdES COM (CAdESCOM.CPSigner).
/// ВАЖНО: CAdESCOM.Store и CAdESCOM.CPSigner — STA-объекты, их нужно
/// создавать на STA-потоке. Поэтому каждая
/// подпись идёт в собственном STA-потоке.
/// </summary>
public class CadesComSigner : ICzSigner
{
    /// <summary>
    /// Numeric option values passed to the COM store, signer and signed-data calls in Sign.
    /// </summary>
    private const int CurrentUserStore = 2, MaximumAllowed = 2, FindSha1Hash = 0;
    private const int IncludeEndEntityOnly = 2, Base64ToBinary = 1;
    private const int CadesBes = 1, EncodeBase64 = 0;

    /// <summary>
    /// Only certificates whose public key algorithm OID is one of these are listed.
    /// </summary>
    private static readonly string[] GostOids = { "1.2.643.7.1.1.1.1", "1.2.643.7.1.1.1.2" };

    /// <summary>ГОСТ-сертификаты пользователя, с которыми реально можно подписывать.</summary>
    public IReadOnlyList<CzCertificate> ListCertificates()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        // Local time, to match NotBefore and NotAfter, which X509Certificate2 reports in local
        // time.
        var now = DateTime.Now;
        return store.Certificates
            .Where(c => GostOids.Contains(c.PublicKey.Oid.Value)
                     && c.HasPrivateKey && c.NotBefore <= now && c.NotAfter > now)
            .Select(c => new CzCertificate(c.Thumbprint, Owner(c), Inn(c), c.NotAfter,
                                           Part(c.Subject, "SN"), Part(c.Subject, "G")))
            .OrderBy(c => c.Owner)
            .ToList();
    }

    public Task<string> SignAsync(string thumbprint, byte[] data, bool attached,
                                  CancellationToken ct = default)
    {
        // Continuations run off the signing thread, so a caller's await does not resume on this
        // short-lived STA thread.
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { tcs.SetResult(Sign(thumbprint, data, attached)); }
            catch (Exception ex) { tcs.SetException(ex); }
        });
        // The apartment state must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        // A background thread does not keep the process alive if signing hangs at exit.
        thread.IsBackground = true;
        thread.Start();
        return tcs.Task;
    }

    private static string Sign(string thumbprint, byte[] data, bool attached)
    {
        dynamic store = Create("CAdESCOM.Store");
        try
        {
            store.Open(CurrentUserStore, "My", MaximumAllowed);
            dynamic certs = store.Certificates.Find(FindSha1Hash, thumbprint);
            if (certs.Count == 0)
                throw new CzSignException("Сертификат не найден на этом компьютере. Вставьте токен с подписью или выберите другой сертификат.");

            dynamic signer = Create("CAdESCOM.CPSigner");
            // The COM collection is 1-based, so this takes the first certificate that matches.
            signer.Certificate = certs.Item(1);
            signer.Options = IncludeEndEntityOnly;                // в подпись включается только сертификат подписанта

            dynamic signed = Create("CAdESCOM.CadesSignedData");
            // The content is given as Base64 and decoded back to binary, so the exact bytes of
            // data are signed.
            signed.ContentEncoding = Base64ToBinary;
            signed.Content = Convert.ToBase64String(data);

            // The third argument makes the signature detached when attached is false, so then the
            // CMS does not carry the content.
            var cms = (string)signed.SignCades(signer, CadesBes, !attached, EncodeBase64);
            // CMS приходит в Base64 с переводами строк — убираем их
            return cms.Replace("\r", "").Replace("\n", "");
        }
        catch (COMException ex)
        {
            throw new CzSignException("КриптоПро не подписал: " + ex.Message.Trim(), ex);
        }
        finally
        {
            // Errors from Close are ignored so they do not replace the signature or the original
            // exception.
            try { store.Close(); } catch (COMException) { }
        }
    }

    /// <summary>
    /// GetTypeFromProgID returns null when the ProgID is not registered, and that case gets an
    /// install message.
    /// </summary>
    private static object Create(string progId) =>
        Activator.CreateInstance(Type.GetTypeFromProgID(progId)
            ?? throw new CzSignException("Не установлен «КриптоПро ЭЦП Browser plug-in». Установите его с сайта cryptopro.ru и перезапустите BoxFlow."))!;

    /// <summary>Наименование владельца: организация и ФИО.</summary>
    private static string Owner(X509Certificate2 c)
    {
        var name = c.GetNameInfo(X509NameType.SimpleName, false);
        var org = Part(c.Subject, "O");
        // For example, O=Shop and name Ivanov give "Shop (Ivanov)". With no O field, only the name
        // is returned.
        return org != "" ? $"{org} ({name})" : name;
    }

    /// <summary>ИНН сотрудника или организации из сертификата.</summary>
    private static string Inn(X509Certificate2 c)
    {
        // OID 1.2.643.100.4 (для ЮЛ) и 1.2.643.3.131.1.1 (для ФЛ)
        foreach (var rdn in new[] { "ИНН ЮЛ", "OID.1.2.643.100.4", "ИНН", "OID.1.2.643.3.131.1.1" })
        {
            var v = Part(c.Subject, rdn);
            // The first key with a non-empty value wins. A 12-character value such as 001234567890
            // loses its leading zeros and becomes the 10-digit 1234567890.
            if (v.Length > 0)
            {
                // ИНН ЮЛ 10 цифр, ИП и ФЛ — 12; если после отбрасывания нулей слева остаётся 10 цифр — это ИНН ЮЛ
                return v.Length == 10 ? v : v.TrimStart('0') switch
                {
                    var x when x.Length == 10 => x,
                    _ => v
                };
            }
        }
        return "";
    }

    /// <summary>Поле X.500-имени по ключу, включая OID-формат.</summary>
    private static string Part(string subject, string key)
    {
        foreach (var part in subject.Split(", "))
        {
            var eq = part.IndexOf('=');
            // eq > 0 skips parts with no '=' or an empty key. Keys match without regard to case,
            // and the value loses surrounding quotes and spaces.
            if (eq > 0 && part[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                return part[(eq + 1)..].Trim().Trim('"', ' ');
        }
        return "";
    }
}
