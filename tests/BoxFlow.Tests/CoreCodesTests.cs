/*
 * Unit tests for the core code helpers. DataMatrix and QR matrices are drawn to a grayscale bitmap
 * and read back with ZXing. Other tests cover label layout JSON round trips, parsing marking code
 * files, normalizing marking codes, GTINs and scanner input, address codes and their route order,
 * and reading the expiry from a WB token. Decode is the shared helper that turns a module matrix
 * into pixels for the ZXing readers.
 */
using BoxFlow.Core.ChestnyZnak;
using BoxFlow.Core.Fbo;
using BoxFlow.Core.Fbs;
using BoxFlow.Core.Labels;
using BoxFlow.Core.Storage;
using BoxFlow.Core.Wb;
using BinaryBitmap = ZXing.BinaryBitmap;
using Reader = ZXing.Reader;
using RGBLuminanceSource = ZXing.RGBLuminanceSource;
using ZXing.Common;

namespace BoxFlow.Tests;

public class CoreCodesTests
{
    /// <summary>
    /// A marking code: AI 01 with GTIN 04600000000008, AI 21 with serial 5AbCdE, then GS before the
    /// AI 93 group.
    /// </summary>
    private const string Code = "0104600000000008215AbCdE\u001D93dGVz";

    [Theory]
    [InlineData(DataMatrixCode.Sample)]
    [InlineData(DataMatrixCode.Sample + DataMatrixCode.Sample)]
    [InlineData(Code)]
    [InlineData("Hello, 12345")]
    public void DataMatrixCodeDecodesBackToInput(string text)
        // The symbol opens with FNC1 (GS1 DataMatrix), which the reader gives as GS.
        => Assert.Equal("\u001D" + text, Decode(DataMatrixCode.Encode(text)!, new ZXing.Datamatrix.DataMatrixReader()));

    /// <summary>
    /// Both an empty string and Cyrillic text give null rather than a symbol.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("Код")]
    public void DataMatrixCodeRefusesWhatAsciiCannotHold(string text) => Assert.Null(DataMatrixCode.Encode(text));

    /// <summary>
    /// QR has no FNC1 prefix, so the decoded text must equal the input exactly, Cyrillic and spaces
    /// included.
    /// </summary>
    [Theory]
    [InlineData("BFL12")]
    [InlineData("WB-MX-1234567 Короб 3 из 10")]
    public void QrMatrixDecodesBackToInput(string text)
        => Assert.Equal(text, Decode(QrMatrix.Create(text), new ZXing.QrCode.QRCodeReader()));

    [Fact]
    public void LabelLayoutSavedAndLoaded()
    {
        // The standard 58×40 layout plus one marking element. HasMarking must be true only after
        // that element is added, since the standard layout alone gives false.
        var elements = LabelLayout.Standard(58, 40);
        elements.Add(new LabelElement { Kind = LabelElementKind.Marking, Format = BarcodeFormat.Code128, Align = LabelAlign.Right });
        var json = LabelLayout.Serialize(elements);
        Assert.Contains("\"Format\":\"Code128\"", json);
        Assert.Contains("\"Kind\":\"Marking\"", json);

        // Parse followed by Serialize must reproduce the same JSON, with enums written by name.
        Assert.Equal(json, LabelLayout.Serialize(LabelLayout.Parse(json)));
        Assert.True(LabelLayout.HasMarking(json));
        Assert.False(LabelLayout.HasMarking(LabelLayout.Serialize(LabelLayout.Standard(58, 40))));
    }

    /// <summary>
    /// Null, blank, the JSON literal null, broken JSON and an unknown Kind all give an empty list
    /// rather than an exception.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData(" ")]
    [InlineData("null")]
    [InlineData("{broken")]
    [InlineData("[{\"Kind\":\"Circle\"}]")]
    public void LabelLayoutParseGivesEmptyOnBadPayload(string? json) => Assert.Empty(LabelLayout.Parse(json));

    [Fact]
    public void MarkingFileParse()
    {
        // The first code comes with a BOM and quotes, lines end in CRLF or LF, and there is a
        // blank line, a short code, a line of text, a space-padded repeat of the first code and a
        // code with another serial. Only the two distinct full codes come out, in first-seen
        // order.
        var text = "\uFEFF\"" + Code + "\"\r\n\n0104600000000008215AbCdE\r\nnot a code\n  " + Code + "  \n" + Code.Replace("AbCdE", "xyz") + "\n";
        var r = MarkingFile.Parse(text);
        Assert.Equal(2, r.Invalid);
        Assert.Equal(1, r.DuplicatesInFile);
        Assert.Equal([Code, Code.Replace("AbCdE", "xyz")], r.Codes.Select(c => c.Code));
        Assert.Equal(("04600000000008", "5AbCdE"), (r.Codes[0].Gtin, r.Codes[0].Serial));
    }

    /// <summary>
    /// A leading GS is dropped. The text token &lt;gs&gt; and the symbol U+241D both become a real
    /// GS. Cyrillic letters in the same key positions on a Russian layout become the Latin ones,
    /// case kept (Ф→A, и→b, в→d). A bare GTIN, 11 instead of 21 before the serial, and an empty
    /// string all give null.
    /// </summary>
    [Theory]
    [InlineData(Code, Code)]
    [InlineData("\u001D" + Code, Code)]
    [InlineData(" 0104600000000008215AbCdE<gs>93dGVz ", Code)]
    [InlineData("0104600000000008215AbCdE\u241D93dGVz", Code)]
    [InlineData("0104600000000008215ФиСвУ\u001D93вПМя", Code)]
    [InlineData("0104600000000008215AbCdE", "0104600000000008215AbCdE")]
    [InlineData("4600000000008", null)]
    [InlineData("0104600000000008115AbCdE", null)]
    [InlineData("", null)]
    public void KizNormalize(string raw, string? expected)
    {
        Assert.Equal(expected, Kiz.Normalize(raw));
        // HasSeparators must match whether the normalized code holds a GS.
        if (expected != null) Assert.Equal(expected.Contains('\u001D'), Kiz.HasSeparators(expected));
    }

    /// <summary>
    /// 4600000000008 is padded to 14 digits. Its check digit is 8: 4×1 + 6×3 = 22, and (10 − 2) %
    /// 10 = 8. Spaces, hyphens and no-break spaces are ignored. A wrong check digit, 12 digits
    /// here, or the letter O give null.
    /// </summary>
    [Theory]
    [InlineData("4600000000008", "04600000000008")]
    [InlineData("460 0000-000\u00a0008", "04600000000008")]
    [InlineData("4600000000009", null)]
    [InlineData("460000000008", null)]
    [InlineData("46000000000O8", null)]
    public void GtinNormalize(string text, string? expected) => Assert.Equal(expected, Gtin.Normalize(text));

    /// <summary>
    /// A right check digit alone is not enough. 2500000000003 checks out (2×1 + 5×3 = 17, check 3)
    /// yet is neither kind. The EAN-8 96385074 checks out (weighted sum 86, check 4) and is a card
    /// GTIN, while 96385075 is not. The 14-digit code is neither.
    /// </summary>
    [Theory]
    [InlineData("4600000000008", true, true)]
    [InlineData("2500000000003", false, false)]
    [InlineData("250000000009", false, true)]
    [InlineData("14600000000005", false, false)]
    [InlineData("96385074", false, true)]
    [InlineData("96385075", false, false)]
    public void GtinKinds(string barcode, bool likely, bool card)
    {
        Assert.Equal(likely, Gtin.IsLikelyGtin(barcode));
        Assert.Equal(card, Gtin.IsCardGtin(barcode));
    }

    [Fact]
    public void AddressCodeMakesParsesAndOrders()
    {
        // Parts are trimmed and upper-cased, and the empty last part is dropped before joining
        // with hyphens.
        Assert.Equal("A-1", AddressCode.Make(" a ", "1", " "));
        Assert.Equal(12, AddressCode.TryParseScan(AddressCode.ScanPayload(12)));
        Assert.Equal(12, AddressCode.TryParseScan("bfl12"));
        // ИАД are the keys B, F, L on a Russian layout, so this reads as BFL7.
        Assert.Equal(7, AddressCode.TryParseScan("ИАД7"));
        Assert.Null(AddressCode.TryParseScan("4600000000008"));
        Assert.Null(AddressCode.TryParseScan("BFLx"));
        var sorted = new[] { "A-10", "", "B-1", "A-9", "A-1-3", "a-1", "A2-1", "A10-1" }.Order(AddressCode.RouteOrder);
        // Parts compare as numbers where they are numeric (A-9 before A-10), a-1 sorts before
        // A-1-3 as its shorter prefix, and the empty address goes last.
        Assert.Equal(["a-1", "A-1-3", "A-9", "A-10", "A2-1", "A10-1", "B-1", ""], sorted);
    }

    /// <summary>
    /// Cyrillic typed in the Russian layout becomes the Latin key in the same position, shifted
    /// keys included (Ж→:, №→#, .→/ and ё→` in the upper-case case), and surrounding spaces are
    /// trimmed. Latin input passes unchanged.
    /// </summary>
    [Theory]
    [InlineData(" йцук ", "qwer")]
    [InlineData("ЙЦУК.ё", "QWER/`")]
    [InlineData("abc;.", "abc;.")]
    [InlineData("Ж№1", ":#1")]
    public void ScanInputNormalize(string raw, string expected) => Assert.Equal(expected, ScanInput.Normalize(raw));

    /// <summary>
    /// The first six payloads are wrapped as JWTs; exp must be a number in an object, or the result
    /// is null. The last three are used as raw tokens: empty, with no dots, and with a middle part
    /// that is not valid base64.
    /// </summary>
    [Theory]
    [InlineData("{\"exp\":1767225600}", 1767225600L)]
    [InlineData("{\"sub\":\"ü?>\",\"exp\":1767225601}", 1767225601L)]
    [InlineData("{\"sub\":\"x\"}", null)]
    [InlineData("{\"exp\":\"soon\"}", null)]
    [InlineData("[1]", null)]
    [InlineData("not json", null)]
    [InlineData("", null, false)]
    [InlineData("plain-token", null, false)]
    [InlineData("a.%%%.b", null, false)]
    public void WbTokenExpiry(string payload, long? exp, bool jwt = true)
    {
        Assert.Equal(exp is { } s ? DateTimeOffset.FromUnixTimeSeconds(s).LocalDateTime : null, WbToken.GetExpiry(jwt ? TestSupport.Jwt(payload) : payload));
    }

    /// <summary>Draws the modules 4 px each with a 4-module quiet zone and reads them back.</summary>
    private static string Decode(bool[,] m, Reader reader)
    {
        const int px = 4, quiet = 4;
        // Size of the image: a 10×10 matrix gives (10 + 2×4) × 4 = 72 px per side.
        int h = (m.GetLength(0) + 2 * quiet) * px, w = (m.GetLength(1) + 2 * quiet) * px;
        var gray = new byte[w * h];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                // Pixel row 16 maps to module row 0. Rows above it give a negative index and stay
                // light as quiet zone.
                int r = y / px - quiet, c = x / px - quiet;
                var dark = r >= 0 && c >= 0 && r < m.GetLength(0) && c < m.GetLength(1) && m[r, c];
                gray[y * w + x] = dark ? (byte)0 : (byte)255;
            }
        var source = new RGBLuminanceSource(gray, w, h, RGBLuminanceSource.BitmapFormat.Gray8);
        // A null result throws, so a symbol that cannot be read fails with a message instead of
        // comparing null.
        return reader.decode(new BinaryBitmap(new HybridBinarizer(source)))?.Text ?? throw new Xunit.Sdk.XunitException("not decoded");
    }
}
