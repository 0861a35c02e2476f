/*
 * Runs CzClient against CzStub, which acts as the HttpClient's message handler, with SignerStub
 * doing the signing. _c holds the connection settings passed to every call, and some tests change
 * them before calling. OrderAsync follows the order flow in the sequence the tests use: create an
 * order, read its buffer, then take codes. The remaining tests cover the token check, error
 * propagation, code info, mod registration and the stages of a UPD upload.
 */
using System.Net;
using System.Text;
using BoxFlow.Core.ChestnyZnak;
using BoxFlow.Core.Edo;
using BoxFlow.Core.Labels;
using BoxFlow.Stubs;

namespace BoxFlow.Tests;

public class CzClientTests
{
    private const string Gtin = "04600000000008";
    /// <summary>
    /// A fresh stub per test instance, so orders, uploads and failures queued with FailNext do not
    /// carry over between tests.
    /// </summary>
    private readonly CzStub _cz = new();
    private readonly CzClient _client;
    private readonly CzConnection _c = new()
    {
        CertThumbprint = SignerStub.Certificate.Thumbprint, OmsId = "oms-1", OmsConnection = "conn-1",
        Inn = SignerStub.Certificate.Inn, Sandbox = true,
    };

    public CzClientTests() => _client = new CzClient(new HttpClient(_cz), new SignerStub());

    private async Task<IReadOnlyList<string>> OrderAsync(int quantity)
    {
        var id = await _client.CreateOrderAsync(_c, CzProductGroup.Clothes, CzReleaseMethod.Production, Gtin, quantity, null);
        // Reads the buffer before taking codes, as OrderFillsBufferThatTakingCodesDrains does. The
        // result is not used here.
        await _client.GetBufferAsync(_c, id, Gtin);
        return await _client.GetCodesAsync(_c, id, Gtin, quantity);
    }

    [Fact]
    public async Task CheckGivesTokenExpiryAndSuzVersions()
    {
        var result = await _client.CheckAsync(_c);

        // Expects the token to expire about ten hours ahead, allowing 0.1 hour for the time the
        // call takes.
        Assert.InRange(result.TokenExpiresAt, DateTime.Now.AddHours(9.9), DateTime.Now.AddHours(10));
        Assert.Equal((CzStub.ApiVersion, CzStub.OmsVersion), (result.SuzApiVersion, result.SuzVersion));
    }

    [Fact]
    public async Task CheckFailsWithItsReasonWhenSuzConnectionIdOrOmsIdIsBlank()
    {
        // A blank connection id is expected to leave no token at all, and the client reports that
        // in its own message.
        _c.OmsConnection = "";
        Assert.Equal("Честный знак не выдал токен.", (await Assert.ThrowsAsync<CzApiException>(() => _client.CheckAsync(_c))).Message);

        (_c.OmsConnection, _c.OmsId) = ("conn-1", "");
        // A blank OmsId instead reaches the server, and the exception carries its BadRequest
        // status.
        Assert.Equal(HttpStatusCode.BadRequest, (await Assert.ThrowsAsync<CzApiException>(() => _client.CheckAsync(_c))).Status);
    }

    [Fact]
    public async Task OrderFillsBufferThatTakingCodesDrains()
    {
        var id = await _client.CreateOrderAsync(_c, CzProductGroup.Clothes, CzReleaseMethod.Production, Gtin, 3, null);
        var before = await _client.GetBufferAsync(_c, id, Gtin);
        Assert.Equal(("ACTIVE", 3), (before.Status, before.AvailableCodes));

        var codes = await _client.GetCodesAsync(_c, id, Gtin, 3);

        // Every code taken must parse and carry the ordered GTIN.
        Assert.All(codes, code => Assert.Equal(Gtin, MarkingFile.ParseCode(code)?.Gtin));
        var after = await _client.GetBufferAsync(_c, id, Gtin);
        // Taking all 3 codes is expected to drain the buffer, giving EXHAUSTED, 0 available and 3
        // passed.
        Assert.Equal(("EXHAUSTED", 0, 3), (after.Status, after.AvailableCodes, after.TotalPassed));
    }

    [Fact]
    public async Task CisInfoAnswersKnownCodesOnly()
    {
        var ki = IntroduceDocument.Ki((await OrderAsync(1))[0]);

        // The unknown code is expected to be absent from the answer rather than reported, which
        // leaves a single entry.
        var info = await _client.GetCisInfoAsync(_c, [ki, "010460000000000821UNKNOWN000001"]);

        Assert.Equal(new CzCisInfo(ki, CzCisStatus.Emitted, _c.Inn, "lp"), Assert.Single(info));
    }

    [Fact]
    public async Task AddedModIsListedWithItsAddress()
    {
        var house = FiasStub.Addresses[1];

        await _client.AddModAsync(_c, house.Guid, null, ["lp", "shoes"]);

        var mod = Assert.Single(await _client.GetModsAsync(_c));
        Assert.Equal((house.Guid, house.FullName, "lp,shoes"), (mod.FiasId, mod.Address, string.Join(",", mod.ProductGroups)));
    }

    [Fact]
    public async Task ServerErrorReachesCallerWithItsMessage()
    {
        await _client.CheckAsync(_c);
        // The queued failure applies to the next request the stub receives. Its text must reach
        // the caller along with the 500 status.
        _cz.FailNext("Сервис временно недоступен");

        var e = await Assert.ThrowsAsync<CzApiException>(() => _client.GetProductInfoAsync(_c, [Gtin]));

        Assert.Equal(HttpStatusCode.InternalServerError, e.Status);
        Assert.Contains("Сервис временно недоступен", e.Message);
    }

    [Fact]
    public async Task SigningFailureStaysCzSignException()
    {
        // A thumbprint that SignerStub has no certificate for must fail as CzSignException, not as
        // an API error.
        _c.CertThumbprint = "00FF";

        await Assert.ThrowsAsync<CzSignException>(() => _client.CheckAsync(_c));
    }

    [Fact]
    public async Task UpdUploadGivesDocumentId()
    {
        // A minimal UPD with an empty table is enough for uploading.
        var upd = UpdFile.Load(Encoding.UTF8.GetBytes("<Файл ИдФайл=\"\" ВерсФорм=\"5.03\"><Документ КНД=\"1115131\" Функция=\"СЧФДОП\">"
            + "<СвСчФакт НомерДок=\"7\" ДатаДок=\"05.03.2024\"/><ТаблСчФакт/></Документ></Файл>"));
        var fileId = upd.MakeFileId("2BM-7721546864-772101001", "2LT-7701234567", Guid.NewGuid());
        var stages = new Reports<EdoSendStage>();

        // The progress stages are collected into the list in the order they are reported.
        var id = await _client.SendUpdAsync(_c, fileId, upd.Build(fileId, new UpdSigner("Иванов", "Иван", null, "Директор")), stages);

        var upload = Assert.Single(_cz.Uploads);
        // The stub is expected to receive the file under fileId plus ".xml", with the first
        // MakeFileId argument as the receiver.
        Assert.Equal((id, fileId + ".xml", "2BM-7721546864-772101001"), (upload.Id, upload.FileName, upload.Receiver));
        Assert.Equal([EdoSendStage.Authenticating, EdoSendStage.Signing, EdoSendStage.Uploading], stages);
    }
}
