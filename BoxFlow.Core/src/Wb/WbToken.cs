using System.Text;
using System.Text.Json;

namespace BoxFlow.Core.Wb;

/// <summary>
/// Разбор токена на месте: для отображения срока годности достаточно поля
/// exp полезной нагрузки — без обращения в сеть и без проверки подписи.
/// </summary>
public static class WbToken
{
    /// <summary>
    /// Reads only the payload's exp; the signature is never checked, so the result is for display
    /// only.
    /// </summary>
    public static DateTime? GetExpiry(string token)
    {
        // Fewer than two dot-separated parts means no payload, so there is no expiry to show.
        var parts = token.Trim().Split('.');
        if (parts.Length < 2)
            return null;
        try
        {
            // The payload is base64url; mapping '-' and '_' back lets Convert.FromBase64String
            // accept it.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Restores the stripped padding: a 10-char payload gets 2 '=' to reach 12, and a
            // 12-char one gets none.
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(payload));
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("exp", out var exp)
                && exp.ValueKind == JsonValueKind.Number && exp.TryGetInt64(out var unix))
            {
                // exp is Unix seconds; the result is converted to the machine's local time.
                return DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;
            }
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            // токен не в формате JWT — срок годности просто не показываем
        }

        // Reached when exp is missing or not an integer, or the token fails to parse.
        return null;
    }
}
