// Stands in for DPAPI (Windows), which protects the WB tokens in the database (App DpapiProtector).
// Each instance holds its own key, as DPAPI holds one per Windows user: data protected by another
// instance reads as null.
using System.Security.Cryptography;
using System.Text;
using BoxFlow.Core;

namespace BoxFlow.Stubs;

public sealed class ProtectorStub : ISecretProtector
{
    private const int Nonce = 12, Tag = 16;
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);

    public byte[] Protect(string secret)
    {
        var plain = Encoding.UTF8.GetBytes(secret);
        var data = new byte[Nonce + Tag + plain.Length];
        RandomNumberGenerator.Fill(data.AsSpan(0, Nonce));
        using var aes = new AesGcm(_key, Tag);
        aes.Encrypt(data.AsSpan(0, Nonce), plain, data.AsSpan(Nonce + Tag), data.AsSpan(Nonce, Tag));
        return data;
    }

    public string? Unprotect(byte[] data)
    {
        if (data.Length < Nonce + Tag) return null;
        var plain = new byte[data.Length - Nonce - Tag];
        try
        {
            using var aes = new AesGcm(_key, Tag);
            aes.Decrypt(data.AsSpan(0, Nonce), data.AsSpan(Nonce + Tag), data.AsSpan(Nonce, Tag), plain);
        }
        catch (CryptographicException)
        {
            return null;
        }
        return Encoding.UTF8.GetString(plain);
    }
}
