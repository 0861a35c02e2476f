/*
 * Drives the three ЧЗ services over one CzClient, whose HTTP goes to an in-process CzStub and
 * whose signing uses SignerStub. The services order codes, introduce codes into circulation, and
 * keep the journal. Each test gets a fresh TestDb with one cabinet and one product FT-1 of size M
 * under Barcode. The stub holds the code statuses and product cards that the services query. A
 * test usually sets stub state first (pending reads, rejections, cards), runs place or prepare,
 * then submit and poll, and afterwards reads the database.
 */
using BoxFlow.Core.ChestnyZnak;
using BoxFlow.Core.Models;
using BoxFlow.Data;
using BoxFlow.Stubs;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;

namespace BoxFlow.Tests;

/// <summary>The ЧЗ jobs: code orders in СУЗ, putting codes into circulation, the marking journal.</summary>
public sealed class MarkingJobsTests : IDisposable
{
    /// <summary>
    /// Gtin is the default GTIN of the codes made by Code(); ShoeGtin is the one Product() files
    /// under the shoes group.
    /// </summary>
    private const string Barcode = "2000000000015", Gtin = "04600000000008", ShoeGtin = "04600000000015";
    /// <summary>
    /// Codes and cards registered with this INN count as the cabinet's own, because the connection
    /// below carries the same INN.
    /// </summary>
    private static readonly string Inn = SignerStub.Certificate.Inn;

    private readonly TestDb _db = new();
    private readonly CzStub _stub = new();
    /// <summary>
    /// With Sandbox on, the journal adds "(песочница)" to the order and document statuses.
    /// </summary>
    private readonly CzConnection _c = new()
    {
        CertThumbprint = SignerStub.Certificate.Thumbprint, OmsId = "oms-1", OmsConnection = "conn-1", Inn = Inn, Sandbox = true,
    };
    private readonly int _cab;
    private readonly MarkingOrderService _orders;
    private readonly MarkingIntroduceService _introduce;
    private readonly MarkingJournalService _journal;

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own database, stub and
    /// services.
    /// </summary>
    public MarkingJobsTests()
    {
        var cz = new CzClient(new HttpClient(_stub), new SignerStub());
        _cab = _db.AddCabinet();
        _db.AddProduct(_cab, 1, "FT-1", (Barcode, "M"));
        _orders = new MarkingOrderService(_db.Factory, cz);
        // The introduce service also gets a GtinService over the same database, and
        // DetectGtinsAsync writes kinds through it.
        _introduce = new MarkingIntroduceService(_db.Factory, cz, new GtinService(_db.Factory));
        _journal = new MarkingJournalService(_db.Factory, cz);
    }

    public void Dispose() => _db.Dispose();

    /// <summary>A printed code of the pool that ЧЗ holds in this status; returns its id.</summary>
    private int Code(string status, string gtin = Gtin, string group = "lp")
    {
        // Thirteen hex characters of a new GUID give each call a distinct serial.
        var serial = Guid.NewGuid().ToString("N")[..13];
        // The code text is "01" + GTIN + "21" + serial followed by fields split by group
        // separators. The export later shows those separators as spaces.
        var code = new MarkingCode
        {
            CabinetId = _cab, Barcode = Barcode, Gtin = gtin, Serial = serial, Code = $"01{gtin}21{serial}\u001D91EE10\u001D92sig",
            ImportedAt = DateTime.Now, PrintedAt = DateTime.Now,
        };
        // The stub learns the status under the same code text, so later status reads for this row
        // return it.
        _stub.AddCode(code.Code, status, Inn, group);
        _db.Add(code);
        return code.Id;
    }

    /// <summary>
    /// Registers a card owned by the cabinet's INN, with group shoes for ShoeGtin and lp for any
    /// other GTIN.
    /// </summary>
    private void Product(string gtin, string? tnVed, params CzCertDoc[] docs) =>
        _stub.AddProduct(new CzProductInfo(gtin, "Футболка", Inn, gtin == ShoeGtin ? "shoes" : "lp", tnVed, docs, true, true));

    /// <summary>
    /// Runs one full introduce cycle: prepare drafts, submit them dated today, then poll once.
    /// </summary>
    private async Task<IntroducePollResult> IntroduceAsync(params int[] ids)
    {
        var drafts = await _introduce.PrepareAsync(_cab, _c, ids);
        await _introduce.SubmitAsync(_cab, _c, drafts, DateTime.Today);
        return await _introduce.PollAsync(_cab, _c);
    }

    [Fact]
    public async Task Order_PolledUntilItsCodesAreInThePool()
    {
        // The stub answers one read as still pending, so the first poll receives no codes and the
        // order stays listed.
        _stub.PendingReads = 1;
        var order = await _orders.PlaceAsync(_cab, _c, Barcode, Gtin, CzProductGroup.Clothes, CzReleaseMethod.Production, 3);

        Assert.Equal((0, 1), ((await _orders.PollAsync(_cab, _c)).CodesReceived, (await _orders.ListPendingAsync(_cab)).Count));
        var result = await _orders.PollAsync(_cab, _c);

        Assert.Equal((3, 0), (result.CodesReceived, result.StillPending));
        Assert.Equal(MarkingOrderStatus.Done, Assert.Single(result.Finished).Status);
        using var db = _db.Open();
        // Received codes are tied to the order and carry its GTIN and barcode.
        Assert.Equal(3, db.MarkingCodes.Count(m => m.MarkingOrderId == order.Id && m.Gtin == Gtin && m.Barcode == Barcode));
    }

    [Fact]
    public async Task Codes_PreparedSubmittedAndPolledUntilIntroduced()
    {
        // Gives the card a TN VED code and one conformity declaration for the draft to pick up.
        Product(Gtin, "6109100000", new CzCertDoc("CONFORMITY_DECLARATION", "ЕАЭС RU Д-1", new DateTime(2024, 1, 10), null, true));
        int[] ids = [Code(CzCisStatus.Applied), Code(CzCisStatus.Applied)];

        var drafts = await _introduce.PrepareAsync(_cab, _c, ids);
        // Both codes share one GTIN, so they form a single draft.
        var draft = Assert.Single(drafts);
        Assert.Equal(ids, draft.Codes.Select(x => x.Id).Order());
        // Caption joins the vendor code and size. IsOwn holds because the card's owner INN matches
        // the connection.
        Assert.Equal(("FT-1 M", "Футболка", "6109100000", "lp", true), (draft.Caption, draft.Name, draft.TnVed, draft.ProductGroup, draft.IsOwn));
        await _introduce.SubmitAsync(_cab, _c, drafts, DateTime.Today);
        Assert.Single(await _introduce.ListPendingAsync(_cab));
        var result = await _introduce.PollAsync(_cab, _c);

        Assert.Equal((2, 0, 0), (result.Introduced, result.Failed.Count, result.StillPending));
        using var db = _db.Open();
        var doc = db.MarkingDocuments.Single();
        Assert.Equal(("LP_INTRODUCE_GOODS", MarkingDocumentStatus.Done, 2, "lp", true), (doc.Type, doc.Status, doc.CodesCount, doc.ProductGroup, doc.Sandbox));
        // Every code is linked to the document and stamped as introduced, and the stub now reports
        // it as Introduced.
        Assert.All(db.MarkingCodes, m => Assert.Equal((doc.DocId, true, CzCisStatus.Introduced), (m.IntroduceDocId, m.IntroducedAt != null, _stub.StatusOf(m.Code))));
    }

    [Fact]
    public async Task RejectedDocument_ReportedWithItsErrorsAndItsCodesFreed()
    {
        Product(Gtin, "6109100000");
        // The stub rejects the next document it receives with this error text.
        _stub.RejectNextDocument("Неверный код ТН ВЭД");

        var result = await IntroduceAsync(Code(CzCisStatus.Applied));

        Assert.Equal((0, "Неверный код ТН ВЭД", 0), (result.Introduced, Assert.Single(result.Failed).Errors, result.StillPending));
        using var db = _db.Open();
        Assert.Equal(MarkingDocumentStatus.Failed, db.MarkingDocuments.Single().Status);
        // The codes of the failed document lose their link to it.
        Assert.Null(db.MarkingCodes.Single().IntroduceDocId);
        var row = Assert.Single(await _journal.ListDocumentsAsync(_cab));
        // The journal shows the failure with the sandbox mark and the ЧЗ error text.
        Assert.Equal(("Ошибка (песочница)", "Неверный код ТН ВЭД"), (row.Status, row.Errors));
    }

    [Fact]
    public async Task Journal_StatusesRefreshedFromCzAndExported()
    {
        // One code is ordered and received as the free one; the second code is made already
        // Introduced in the stub.
        await _orders.PlaceAsync(_cab, _c, Barcode, Gtin, CzProductGroup.Clothes, CzReleaseMethod.Production, 1);
        await _orders.PollAsync(_cab, _c);
        var free = Assert.Single(await _journal.ListCodesAsync(_cab));
        int[] ids = [free.Id, Code(CzCisStatus.Introduced)];

        // Refreshing both ids reports two updated rows.
        Assert.Equal(2, await _journal.RefreshStatusesAsync(_cab, _c, ids));

        var rows = await _journal.ListCodesAsync(_cab);
        // The expected order puts the later-added introduced code first.
        Assert.Equal([(true, "В обороте"), (false, "Эмитирован")], rows.Select(r => (r.IsIntroduced, r.CzStatusText)));
        // The ordered code's source names the order and the text of its release method.
        Assert.Equal(("FT-1", "Заказ ЧЗ · Произведено в РФ"), (rows[1].VendorCode, rows[1].Source));
        Assert.Equal("Получен (песочница)", Assert.Single(await _journal.ListOrdersAsync(_cab)).Status);
        // The export goes to a temp file, which the finally block deletes.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        try
        {
            MarkingJournalService.Export(path, rows);
            using var book = new XLWorkbook(path);
            var sheet = book.Worksheet("Коды ЧЗ");
            // rows[1] sits on sheet row 3, behind row 2 for rows[0]. Column 5 holds the GTIN, 10
            // the status text, and 12 the code with its group separators replaced by spaces.
            Assert.Equal((rows[1].Gtin, "Эмитирован", rows[1].Code.Replace('\u001D', ' ')),
                (sheet.Cell(3, 5).GetString(), sheet.Cell(3, 10).GetString(), sheet.Cell(3, 12).GetString()));
        }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// Only REMAINS and REMARK send the producer INN. The value is trimmed both in the request and
    /// on the saved order, and the other methods store an empty string.
    /// </summary>
    [Theory]
    [InlineData("PRODUCTION", null)]
    [InlineData("IMPORT", null)]
    [InlineData("REMAINS", "7700000001")]
    [InlineData("REMARK", "7700000001")]
    public async Task Order_SendsProducerInnOnlyWhenTheMethodAsksForIt(string method, string? sent)
    {
        // The last body Spy saw is the order request, which is parsed as JSON below.
        var spy = new Spy(_stub);
        var orders = new MarkingOrderService(_db.Factory, new CzClient(new HttpClient(spy), new SignerStub()));

        // The INN is passed with surrounding spaces to check the trimming.
        var order = await orders.PlaceAsync(_cab, _c, Barcode, Gtin, CzProductGroup.Clothes, CzReleaseMethod.Find(method)!, 1, " 7700000001 ");

        var body = System.Text.Json.Nodes.JsonNode.Parse(spy.Bodies.Last())!;
        Assert.Equal((sent, sent ?? ""), ((string?)body["producerInn"], order.ProducerInn));
    }

    [Fact]
    public async Task Order_RejectedByCz_FinishedWithItsReason()
    {
        // The stub rejects the next order with this reason, so one poll finishes it as Rejected
        // with no codes.
        _stub.RejectNextOrder("GTIN не найден в каталоге");
        await _orders.PlaceAsync(_cab, _c, Barcode, Gtin, CzProductGroup.Clothes, CzReleaseMethod.Production, 2);

        var result = await _orders.PollAsync(_cab, _c);

        var order = Assert.Single(result.Finished);
        Assert.Equal((MarkingOrderStatus.Rejected, "GTIN не найден в каталоге", 0), (order.Status, order.Message, result.CodesReceived));
        Assert.Equal("Отклонён (песочница)", Assert.Single(await _journal.ListOrdersAsync(_cab)).Status);
    }

    [Fact]
    public async Task Prepare_SendsAppliedCodesOnly_CountsTheRestAndNotesIntroducedOnes()
    {
        Product(Gtin, null);
        // One code of each status: only the Applied one goes into the draft, Emitted is counted as
        // not applied, and Introduced is counted and gets IntroducedAt set locally.
        int applied = Code(CzCisStatus.Applied), emitted = Code(CzCisStatus.Emitted), introduced = Code(CzCisStatus.Introduced);

        var draft = Assert.Single(await _introduce.PrepareAsync(_cab, _c, [applied, emitted, introduced]));

        Assert.Equal((applied, 1, 1), (Assert.Single(draft.Codes).Id, draft.NotApplied, draft.AlreadyIntroduced));
        using var db = _db.Open();
        Assert.NotNull(db.MarkingCodes.Single(m => m.Id == introduced).IntroducedAt);
        // When no applied code is left, Prepare returns no drafts at all.
        Assert.Empty(await _introduce.PrepareAsync(_cab, _c, [emitted, introduced]));
    }

    [Fact]
    public async Task Drafts_OnePerGtin_DocumentsOnePerProductGroup()
    {
        // Two GTINs in two product groups; the group argument of Code() sets the group the stub
        // holds for each code.
        Product(Gtin, "6109100000");
        Product(ShoeGtin, "6403990000");
        Code(CzCisStatus.Applied);
        Code(CzCisStatus.Applied, ShoeGtin, "shoes");
        // The ids come from the journal, so both codes are included.
        var ids = (await _journal.ListCodesAsync(_cab)).Select(r => r.Id).ToList();

        var drafts = await _introduce.PrepareAsync(_cab, _c, ids);
        Assert.Equal([(Gtin, "lp"), (ShoeGtin, "shoes")], drafts.Select(d => (d.Gtin, d.ProductGroup)).Order());
        await _introduce.SubmitAsync(_cab, _c, drafts, DateTime.Today);

        // Both codes are introduced, each through its own document, one document per group.
        Assert.Equal(2, (await _introduce.PollAsync(_cab, _c)).Introduced);
        using var db = _db.Open();
        Assert.Equal(["lp", "shoes"], db.MarkingDocuments.Select(d => d.ProductGroup).OrderBy(g => g).ToList());
        Assert.Equal(2, db.MarkingCodes.Select(m => m.IntroduceDocId).Distinct().Count());
    }

    /// <summary>
    /// When the ЧЗ card has a TN VED and a permit, they come from there. Otherwise they come from
    /// the WB card characteristics, whose spaced "6109 20 0000" comes out as digits only.
    /// </summary>
    [Theory]
    [InlineData(true, "6109100000", "ЕАЭС RU Д-ЧЗ", "Честный знак")]
    [InlineData(false, "6109200000", "ЕАЭС RU Д-КАРТ", "карточка WB")]
    public async Task TnVedAndPermit_FromCzElseFromTheCard(bool inCz, string tnVed, string number, string source)
    {
        Product(Gtin, inCz ? "6109100000" : null, inCz ? new[] { new CzCertDoc("CONFORMITY_DECLARATION", "ЕАЭС RU Д-ЧЗ", new DateTime(2024, 1, 10), null, true) } : []);
        using (var db = _db.Open())
        {
            // Card characteristics with the TN VED, declaration number and date; the draft uses
            // them only when the ЧЗ card lacks them.
            db.Products.Single().CharacteristicsJson = """{"ТНВЭД":"6109 20 0000","Номер декларации соответствия":"ЕАЭС RU Д-КАРТ","Дата регистрации сертификата/декларации":"10.01.2024"}""";
            db.SaveChanges();
        }

        var d = Assert.Single(await _introduce.PrepareAsync(_cab, _c, [Code(CzCisStatus.Applied)]));

        Assert.Equal((tnVed, source, number, "CONFORMITY_DECLARATION", source),
            (d.TnVed, d.TnVedSource, d.Permit?.Number, d.Permit?.Type, d.PermitSource));
    }

    [Fact]
    public async Task Draft_OfSomeoneElsesGtin_CarriesAProblem()
    {
        // The card belongs to an INN other than the connection's.
        _stub.AddProduct(new CzProductInfo(Gtin, "Футболка", "7799999999", "lp", "6109100000", [], true, true));

        var d = Assert.Single(await _introduce.PrepareAsync(_cab, _c, [Code(CzCisStatus.Applied)]));

        Assert.False(d.IsOwn);
        // The draft's single problem names the owning INN.
        Assert.Contains("7799999999", Assert.Single(d.Problems));
    }

    /// <summary>
    /// A card owned by the cabinet's INN turns Unknown and NotOurs into Our but keeps Import. A
    /// card with another owner turns Our into NotOurs.
    /// </summary>
    [Theory]
    [InlineData(GtinKind.Unknown, true, GtinKind.Our)]
    [InlineData(GtinKind.NotOurs, true, GtinKind.Our)]
    [InlineData(GtinKind.Import, true, GtinKind.Import)]
    [InlineData(GtinKind.Our, false, GtinKind.NotOurs)]
    public async Task DetectGtins_KindFromTheOwnerInCz(GtinKind kind, bool ours, GtinKind detected)
    {
        var gtins = new GtinService(_db.Factory);
        await gtins.AddManualAsync(_cab, Barcode, Gtin, kind);
        _stub.AddProduct(new CzProductInfo(Gtin, "Футболка", ours ? Inn : "7799999999", "lp", null, [], true, true));

        // Detection compares the barcode's current GTIN list with the owner of each card in the
        // stub and saves the new kind.
        await _introduce.DetectGtinsAsync(_cab, _c, Barcode, (await gtins.GetAllAsync(_cab))[Barcode]);

        Assert.Equal(detected, Assert.Single((await gtins.GetAllAsync(_cab))[Barcode]).Kind);
    }
}
