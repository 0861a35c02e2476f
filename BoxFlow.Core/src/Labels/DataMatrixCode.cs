using System.Linq;
using System.Text;
using ZXing.Datamatrix.Encoder;

namespace BoxFlow.Core.Labels;

/// <summary>Сборка Data Matrix с явно заданным кодированием и размером.</summary>
public static class DataMatrixCode
{
    /// <summary>Тестовый код маркировки.</summary>
    public const string Sample = "0104600000000008215AbCdEfGhIjKl\u001D91EE11\u001D92SampleSampleSampleSampleSampleSampleSampleSampleSampleSampleSampleSampleSampleSampleSa==";

    private const char Fnc1 = (char)232;  // FNC1 в ASCII-кодировании Data Matrix
    private const char Pad = (char)129;   // первый заполнитель

    /// <summary>
    /// Модули Data Matrix: <c>true</c> = чёрный. Ряды сверху вниз, индекс —
    /// <c>[ряд, столбец]</c>. Неподходящий код (не ASCII) → <c>null</c>.
    /// </summary>
    public static bool[,]? Encode(string code)
    {
        // EncodeAscii emits one codeword per char and adds 1 to non-digits, so only chars up to
        // 127 fit. An empty code is rejected too.
        if (string.IsNullOrEmpty(code) || code.Any(c => c > 127))
            return null;

        // SymbolInfo — компоновка символа, DefaultPlacement — размещение кодовых слов,
        // ErrorCorrection — коды Рида–Соломона ECC 200. Высокоуровневое кодирование ZXing
        // не используется: данные кодируются в ASCII здесь же.
        var ascii = EncodeAscii(code);
        // The symbol size is picked from the encoded codeword count, not from the raw text length.
        // A null result means no square symbol is large enough.
        var symbol = SymbolInfo.lookup(ascii.Length, SymbolShapeHint.FORCE_SQUARE, null, null, false);
        if (symbol == null)
            return null;
        var capacity = 0;
        // Ёмкость данных — сумма getDataLengthForInterleavedBlock(k) по всем блокам.
        for (var i = 1; i <= symbol.getInterleavedBlockCount(); i++)
            capacity += symbol.getDataLengthForInterleavedBlock(i);

        // PadTo must fill the data to exactly the symbol capacity before error correction is
        // appended.
        var placement = new DefaultPlacement(
            ErrorCorrection.encodeECC200(PadTo(ascii, capacity), symbol),
            symbol.getSymbolDataWidth(), symbol.getSymbolDataHeight());
        placement.place();
        return Layout(placement, symbol);
    }

    /// <summary>
    /// ASCII-кодирование Data Matrix без режимов C40/Text/X12/EDIFACT: в начале FNC1,
    /// пара цифр → код 130 + значение, прочие символы → код символа + 1.
    /// </summary>
    private static string EncodeAscii(string code)
    {
        var sb = new StringBuilder(code.Length + 1);
        sb.Append(Fnc1);
        for (var i = 0; i < code.Length; i++)
        {
            // Digits are paired only when the next char is also a digit. A trailing lone digit
            // falls through to the single-char branch below.
            if (char.IsAsciiDigit(code[i]) && i + 1 < code.Length && char.IsAsciiDigit(code[i + 1]))
            {
                // For example, "04" gives 130 + 4 = 134, and "99" gives 229.
                sb.Append((char)(130 + (code[i] - '0') * 10 + (code[i + 1] - '0')));
                i++;
            }
            else
                sb.Append((char)(code[i] + 1));
        }
        return sb.ToString();
    }

    /// <summary>Заполнение до ёмкости: первый заполнитель — 129, остальные — по формуле рандомизации 253.</summary>
    private static string PadTo(string data, int capacity)
    {
        var sb = new StringBuilder(data, capacity);
        if (sb.Length < capacity)
            sb.Append(Pad);
        while (sb.Length < capacity)
        {
            // Pad codewords after the first depend on their 1-based position in the whole codeword
            // stream.
            var pos = sb.Length + 1; // 1-based, как у encodeHighLevel
            // For example, at pos 10: 129 + 1490 % 253 + 1 = 129 + 225 + 1 = 355. This exceeds
            // 254, so 101 is stored.
            var padded = Pad + 149 * pos % 253 + 1;
            sb.Append((char)(padded <= 254 ? padded : padded - 254));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Растр без квантовой зоны по краю (индекс модуля → цвет DefaultPlacement),
    /// отдельно по секциям матриц data-регионов.
    /// </summary>
    private static bool[,] Layout(DefaultPlacement placement, SymbolInfo symbol)
    {
        var cols = symbol.getSymbolWidth();
        var rows = symbol.getSymbolHeight();
        var bits = new bool[rows, cols];
        var y = 0;

        for (var dataRow = 0; dataRow < symbol.getSymbolDataHeight(); dataRow++)
        {
            // Each data region starts with an alternating timing row: even columns are dark.
            if (dataRow % symbol.matrixHeight == 0)
            {
                for (var x = 0; x < cols; x++)
                    bits[y, x] = x % 2 == 0;
                y++;
            }
            var column = 0;
            for (var dataColumn = 0; dataColumn < symbol.getSymbolDataWidth(); dataColumn++)
            {
                // Every region column begins with a solid dark finder module.
                if (dataColumn % symbol.matrixWidth == 0)
                    bits[y, column++] = true;
                bits[y, column++] = placement.getBit(dataColumn, dataRow);
                // The right edge of each region alternates dark and light by data row.
                if (dataColumn % symbol.matrixWidth == symbol.matrixWidth - 1)
                    bits[y, column++] = dataRow % 2 == 0;
            }
            y++;
            // Each region ends with a solid dark bottom row, so the total row count matches
            // getSymbolHeight.
            if (dataRow % symbol.matrixHeight == symbol.matrixHeight - 1)
            {
                for (var x = 0; x < cols; x++)
                    bits[y, x] = true;
                y++;
            }
        }
        return bits;
    }
}
