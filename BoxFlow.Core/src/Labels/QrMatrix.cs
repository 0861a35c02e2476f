using QRCoder;

namespace BoxFlow.Core.Labels;

/// <summary>Матрица модулей QR-кода для печати без картинки: рендерер
/// печатает матрицу векторами — без PNG и с любым разрешением принтера.</summary>
public static class QrMatrix
{
    /// <summary>Матрица модулей без тихой зоны; true — чёрный модуль.</summary>
    public static bool[,] Create(string text)
    {
        // ECC level M is fixed here; raising it makes the matrix larger for the same text.
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(
            text, QRCodeGenerator.ECCLevel.M);
        var rows = data.ModuleMatrix;
        // The quiet zone of 4 modules on each side is cut off here so the renderer adds margins
        // itself; for a version 1 code 29 rows give size 21.
        var size = rows.Count - 2 * QuietZone;
        var matrix = new bool[size, size];
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
                matrix[y, x] = rows[y + QuietZone][x + QuietZone];
        return matrix;
    }

    /// <summary>Тихая зона QR-кода, модули.</summary>
    private const int QuietZone = 4;
}
