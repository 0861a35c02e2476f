using System.Linq;

namespace BoxFlow.Core.Fbo;

/// <summary>
/// Нормализация ввода сканера / буфера обмена. Если в строке есть кириллица, считается, что ввод шёл
/// при русской раскладке, и символы переводятся в латинскую раскладку по позициям клавиш.
/// </summary>
public static class ScanInput
{
    /// <summary>
    /// Both strings pair characters by position, so they must stay aligned; Zip drops any extra
    /// tail, and a repeated Ru character makes ToDictionary throw on first use.
    /// </summary>
    private const string Ru = "йцукенгшщзхъфывапролджэячсмитьбю.ёЙЦУКЕНГШЩЗХЪФЫВАПРОЛДЖЭЯЧСМИТЬБЮ,Ё\"№;:?";
    private const string En = "qwertyuiop[]asdfghjkl;'zxcvbnm,./`QWERTYUIOP{}ASDFGHJKL:\"ZXCVBNM<>?~@#$^&";

    private static readonly Dictionary<char, char> RuToEn =
        Enumerable.Zip(Ru, En)
            .ToDictionary(p => p.First, p => p.Second);

    public static string Normalize(string raw)
    {
        var s = raw.Trim();
        // Without Cyrillic, punctuation such as ";" or "." is left as typed.
        if (!Enumerable.Any(s, IsCyrillic))
        {
            return s;
        }

        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var c in s)
        {
            sb.Append(RuToEn.TryGetValue(c, out var latin) ? latin : c);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Ё and ё lie outside the А..я range and need separate checks.
    /// </summary>
    private static bool IsCyrillic(char c) =>
        (c >= 'А' && c <= 'я') || c == 'Ё' || c == 'ё';
}
