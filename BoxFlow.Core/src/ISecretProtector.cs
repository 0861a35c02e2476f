namespace BoxFlow.Core;

/// <summary>
/// Шифрование секретов (токенов WB) для хранения в базе. Unprotect возвращает null, если
/// данные расшифровать нельзя (например, их зашифровал другой пользователь Windows).
/// </summary>
public interface ISecretProtector
{
    byte[] Protect(string secret);

    string? Unprotect(byte[] data);
}
