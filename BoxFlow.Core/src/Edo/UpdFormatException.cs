using System.IO.Compression;

namespace BoxFlow.Core.Edo;

/// <summary>Ошибка разбора или сборки XML УПД</summary>
public class UpdFormatException : Exception
{
    /// <summary>
    /// inner keeps the original parse error for diagnosis.
    /// </summary>
    public UpdFormatException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
