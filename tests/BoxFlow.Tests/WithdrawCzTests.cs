/*
 * Tests the ЧЗ side of WithdrawService. Sold registers a code in CzStub under a status, owner and
 * group, and saves a matching FBS SoldCode row. CheckInCzAsync reads the ЧЗ statuses that decide
 * each row's state. SubmitAsync sends LK_RECEIPT documents, which Spy records so their JSON can be
 * decoded. PollAsync reads the documents back until ЧЗ reports them done or rejected.
 */
using System.Text.Json.Nodes;
using BoxFlow.Core.ChestnyZnak;
using BoxFlow.Core.Models;
using BoxFlow.Core.Wb;
using BoxFlow.Data;
using BoxFlow.Stubs;

namespace BoxFlow.Tests;

/// <summary>The ЧЗ side of withdrawal: sold codes checked, МОДs, LK_RECEIPT documents sent and polled.</summary>
public sealed class WithdrawCzTests : IDisposable
{
    /// <summary>
    /// An owner INN other than the certificate's, which makes a code not ours.
    /// </summary>
    private const string Other = "7799999999";
    private static readonly string Inn = SignerStub.Certificate.Inn;
    /// <summary>
    /// Both days fall inside the Day1..today range StatesAsync lists.
    /// </summary>
    private static readonly DateTime Day1 = DateTime.Today.AddDays(-3), Day2 = DateTime.Today.AddDays(-2);

    private readonly TestDb _db = new();
    private readonly CzStub _cz = new();
    private readonly Spy _spy;
    /// <summary>
    /// The INN matches SignerStub's certificate, and Sandbox marks the documents saved below.
    /// </summary>
    private readonly CzConnection _c = new() { CertThumbprint = SignerStub.Certificate.Thumbprint, Inn = Inn, Sandbox = true };
    /// <summary>
    /// The place of activity is FiasStub's second address with no KPP, and it serves groups lp and
    /// shoes.
    /// </summary>
    private readonly CzMod _mod = new(FiasStub.Addresses[1].Guid, null, FiasStub.Addresses[1].FullName, ["lp", "shoes"]);
    private readonly WithdrawService _withdraw;
    private readonly int _cab;
    private long _orderId;

    public WithdrawCzTests()
    {
        _spy = new Spy(_cz);
        _withdraw = new WithdrawService(_db.Factory, new WbMarketplaceClient(new HttpClient(new WbStub())),
            new CzClient(new HttpClient(_spy), new SignerStub()));
        _cab = _db.AddCabinet();
    }

    public void Dispose() => _db.Dispose();

    /// <summary>An FBS sale of a code ЧЗ holds in this status; returns its id.</summary>
    private int Sold(string status, DateTime day, string? owner = null, string group = "lp", long? receipt = null)
    {
        // The CIS is 31 characters: 01, a 14-digit GTIN, 21 and a 13-character serial from a new
        // GUID, so each sale has its own code.
        var cis = _cz.AddCode($"010460000000000821{Guid.NewGuid():N}"[..31], status, owner ?? Inn, group);
        var row = new SoldCode
        {
            CabinetId = _cab, Source = SoldCodeSource.FbsApi, OrderId = ++_orderId, Cis = cis,
            OrderDate = day, SaleDate = day, Price = 1500m, FiscalDocNumber = receipt, LoadedAt = DateTime.Now,
        };
        _db.Add(row);
        return row.Id;
    }

    /// <summary>
    /// States come in row-id order, which is the order Sold was called.
    /// </summary>
    private async Task<List<SoldCodeState>> StatesAsync() =>
        (await _withdraw.ListAsync(_cab, Day1, DateTime.Today, Inn)).OrderBy(r => r.Id).Select(r => r.State).ToList();

    [Fact]
    public async Task SoldCodes_CheckedInCz_NamedByTheirState()
    {
        Sold(CzCisStatus.Introduced, Day1);
        Sold(CzCisStatus.Introduced, Day1, Other);
        Sold("RETIRED", Day1);
        Sold(CzCisStatus.Emitted, Day1);

        // All four rows get a ЧЗ status.
        Assert.Equal(4, await _withdraw.CheckInCzAsync(_cab, _c, Day1, DateTime.Today));

        // Our introduced code is to be withdrawn, another owner's is not ours, RETIRED counts as
        // withdrawn by the seller, and EMITTED is not in circulation.
        Assert.Equal([SoldCodeState.ToWithdraw, SoldCodeState.NotOurs, SoldCodeState.WithdrawnSelf, SoldCodeState.NotInCirculation],
            await StatesAsync());
    }

    [Fact]
    public async Task Codes_WithdrawnOneDocumentPerSaleDayAndGroup_PolledUntilWithdrawn()
    {
        // Presumably makes the stub report documents still pending on the first read: the first
        // poll below withdraws nothing.
        _cz.PendingReads = 1;
        int[] ids =
        [
            Sold(CzCisStatus.Introduced, Day1, receipt: 41), Sold(CzCisStatus.Introduced, Day1), Sold(CzCisStatus.Introduced, Day2),
            Sold(CzCisStatus.Introduced, Day2, group: "shoes"), Sold(CzCisStatus.Introduced, Day2, Other),
        ];

        // The Other-owned code is left out. Day1 lp has 2 codes, Day2 lp has 1 and Day2 shoes has
        // 1, so three documents.
        var docs = await _withdraw.SubmitAsync(_cab, _c, Inn, ids, _mod);

        Assert.Equal([("lp", 1), ("lp", 2), ("shoes", 1)], docs.Select(d => (d.ProductGroup, d.CodesCount)).Order());
        // The document travels base64-encoded in product_document inside the request JSON.
        var doc = JsonNode.Parse(Convert.FromBase64String((string)JsonNode.Parse(_spy.Bodies.First(b => b.Contains("LK_RECEIPT")))!["product_document"]!))!;
        var sold = doc["products"]!.AsArray();
        // The 1500 price is sent as 150000 kopecks. A sale with fiscal receipt 41 cites it as
        // RECEIPT, one without cites OTHER, and kpp is absent since the place has none.
        Assert.Equal((Day1.ToString("yyyy-MM-dd"), _mod.FiasId, null, 150000L, "RECEIPT", "41", "OTHER"),
            ((string?)doc["action_date"], (string?)doc["fias_id"], (string?)doc["kpp"], (long)sold[0]!["product_cost"]!,
             (string?)sold[0]!["primary_document_type"], (string?)sold[0]!["primary_document_number"], (string?)sold[1]!["primary_document_type"]));
        Assert.Equal(SoldCodeState.Submitted, (await StatesAsync())[0]);

        // On the first poll all 3 documents are still pending.
        Assert.Equal((0, 3), ((await _withdraw.PollAsync(_cab, _c)).Withdrawn, (await _withdraw.ListPendingAsync(_cab)).Count));
        var result = await _withdraw.PollAsync(_cab, _c);

        // The second poll withdraws all 4 codes and leaves nothing pending or failed.
        Assert.Equal((4, 0, 0), (result.Withdrawn, result.Failed.Count, result.StillPending));
        Assert.Equal([.. Enumerable.Repeat(SoldCodeState.Withdrawn, 4), SoldCodeState.NotOurs], await StatesAsync());
        using var db = _db.Open();
        Assert.All(db.MarkingDocuments, d => Assert.Equal((MarkingDocumentStatus.Done, "LK_RECEIPT", true), (d.Status, d.Type, d.Sandbox)));
        // The stub itself now holds those four codes as RETIRED.
        Assert.Equal(4, db.SoldCodes.AsEnumerable().Count(s => _cz.StatusOf(s.Cis) == "RETIRED"));
    }

    [Fact]
    public async Task RejectedDocument_ReportedWithItsErrors_CodesBackToWithdraw()
    {
        // The next document is rejected with this text, which PollAsync reports as the failure's
        // errors.
        _cz.RejectNextDocument("Место деятельности не найдено");

        Assert.Single(await _withdraw.SubmitAsync(_cab, _c, Inn, [Sold(CzCisStatus.Introduced, Day1)], _mod));
        var result = await _withdraw.PollAsync(_cab, _c);

        Assert.Equal((0, "Место деятельности не найдено", 0), (result.Withdrawn, Assert.Single(result.Failed).Errors, result.StillPending));
        // After the rejection the code is back to be withdrawn, so it can be sent again.
        Assert.Equal([SoldCodeState.ToWithdraw], await StatesAsync());
    }
}
