/*
 * Tests how WithdrawService gathers sold FBS codes and names their state. One source is WbStub's
 * orders, both archived and recent. The other is an Excel archive written with TestSupport.Sheet.
 * Loading twice adds nothing the second time. Classify is checked case by case on bare SoldCode
 * rows.
 */
using BoxFlow.Core.ChestnyZnak;
using BoxFlow.Core.Models;
using BoxFlow.Core.Wb;
using BoxFlow.Data;
using BoxFlow.Stubs;

namespace BoxFlow.Tests;

public class WithdrawServiceTests : IDisposable
{
    private const string S = "2000000000011";
    /// <summary>
    /// KiA and KiB are 31-character codes. Tail is the GS-separated 91 and 92 groups, which the
    /// stored Cis is expected to lose.
    /// </summary>
    private const string KiA = "010460000000000821AAAAAAAAAAAAA", KiB = "010460000000000821BBBBBBBBBBBBB";
    private const string Tail = "\u001D91EE11\u001D92tail";

    private readonly TestDb _t = new();
    private readonly WbStub _wb = new();
    private readonly WithdrawService _withdraw;
    private readonly int _cab;

    public WithdrawServiceTests()
    {
        _withdraw = new WithdrawService(_t.Factory, new WbMarketplaceClient(new HttpClient(_wb)),
            new CzClient(new HttpClient(new CzStub()), new SignerStub()));
        _cab = _t.AddCabinet();
        _t.AddProduct(_cab, 1, "ART-1", (S, "S"));
    }

    public void Dispose() => _t.Dispose();

    /// <summary>
    /// Projects the fields the tests compare, with no ЧЗ owner INN given.
    /// </summary>
    private async Task<List<(long?, string, string, string, decimal, SoldCodeState)>> ListAsync(DateTime from, DateTime to) =>
        (await _withdraw.ListAsync(_cab, from, to, null)).Select(r => (r.OrderId, r.Cis, r.Article, r.Size, r.Price, r.State)).ToList();

    [Fact]
    public async Task LoadFromWb_TakesSoldOrdersWithKiz_FromTheArchiveAndRecentOrders()
    {
        var now = DateTimeOffset.Now;
        // Order a is archived 10 days ago and b is recent. The unmarked order is sold without a
        // code, and a fourth is never sold: 2 total, 2 added, 1 without a code.
        long a = _wb.AddOrder("ART-1", 1, S, createdAt: now.AddDays(-10)), b = _wb.AddOrder("ART-1", 1, S, createdAt: now.AddDays(-5));
        var unmarked = _wb.AddOrder("ART-1", 1, S, createdAt: now.AddDays(-3));
        _wb.AddOrder("ART-1", 1, S, createdAt: now.AddDays(-2));
        _wb.Sell(a, KiA + Tail);
        _wb.Sell(b, KiB + Tail, archived: false);
        _wb.Sell(unmarked, null, archived: false);
        var from = DateTime.Today.AddDays(-30);

        var result = await _withdraw.LoadFbsFromWbAsync(_cab, _wb.Token, from, DateTime.Today);

        Assert.Equal((2, 2, 1), (result.Total, result.Added, result.WithoutCode));
        Assert.Equal(0, (await _withdraw.LoadFbsFromWbAsync(_cab, _wb.Token, from, DateTime.Today)).Added);
        // Rows come newest sale first: b before a. Both are unchecked because nothing has asked ЧЗ
        // yet.
        Assert.Equal([((long?)b, KiB, "ART-1", "S", 1500m, SoldCodeState.NotChecked), ((long?)a, KiA, "ART-1", "S", 1500m, SoldCodeState.NotChecked)],
            await ListAsync(from, DateTime.Today));
    }

    [Fact]
    public async Task ImportExcel_AddsTheArchiveFileSales_Once()
    {
        // The header row names the columns. Row 778 gives the price as text with a decimal comma,
        // plus a receipt number and date.
        var path = TestSupport.Sheet(Path.Combine(Path.GetTempPath(), $"fbs-archive-{Guid.NewGuid():N}.xlsx"),
            ["Номер задания", "КИЗ", "Цена", "Дата заказа", "Номер чека", "Дата чека", "Баркод", "Артикул WB"],
            [777.0, KiA + Tail, 1500.0, new DateTime(2025, 3, 3, 10, 0, 0), "", "", S, 1.0],
            [778.0, KiB, "990,50", new DateTime(2025, 3, 9, 12, 0, 0), 41.0, new DateTime(2025, 3, 10, 9, 0, 0), S, 1.0]);

        var result = await _withdraw.ImportFbsExcelAsync(_cab, path);

        // From and To are the order dates with the time dropped.
        Assert.Equal((2, 2, new DateTime(2025, 3, 3), new DateTime(2025, 3, 9)), (result.Total, result.Added, result.From, result.To));
        Assert.Equal(0, (await _withdraw.ImportFbsExcelAsync(_cab, path)).Added);
        // "990,50" becomes 990.5. The March range covers both rows, with 778 first as the newer
        // sale.
        Assert.Equal([((long?)778, KiB, "ART-1", "S", 990.5m, SoldCodeState.NotChecked), ((long?)777, KiA, "ART-1", "S", 1500m, SoldCodeState.NotChecked)],
            await ListAsync(new DateTime(2025, 3, 1), new DateTime(2025, 3, 31)));
        var receipt = (await _withdraw.ListAsync(_cab, new DateTime(2025, 3, 1), new DateTime(2025, 3, 31), null))[0];
        // Row 778's receipt date replaces the order date as its sale date.
        Assert.Equal((41L, new DateTime(2025, 3, 10, 9, 0, 0)), (receipt.FiscalDocNumber, receipt.SaleDate));
        File.Delete(path);
    }

    // ---- the rule the list rests on

    [Theory]
    [InlineData(true, null, false, "INTRODUCED", "7700000000", SoldCodeState.Returned)]
    [InlineData(false, null, true, "RETIRED", "7700000000", SoldCodeState.Withdrawn)]
    [InlineData(false, "doc-1", false, "INTRODUCED", "7700000000", SoldCodeState.Submitted)]
    [InlineData(false, null, false, null, null, SoldCodeState.NotChecked)]
    [InlineData(false, null, false, "RETIRED", "7700000000", SoldCodeState.WithdrawnSelf)]
    [InlineData(false, null, false, "EMITTED", "7700000000", SoldCodeState.NotInCirculation)]
    [InlineData(false, null, false, "INTRODUCED", "5000000000", SoldCodeState.NotOurs)]
    [InlineData(false, null, false, "INTRODUCED", "7700000000", SoldCodeState.ToWithdraw)]
    public void Classify_NamesTheStateOfASoldCode(bool isReturn, string? docId, bool withdrawn, string? cz, string? owner, SoldCodeState state)
    {
        // The first three rows carry an INTRODUCED or RETIRED status, yet the return, withdrawal
        // time or document id decides their state. With no ЧЗ status the code is unchecked. The
        // rest follow status and owner against 7700000000, the INN passed as ours.
        var code = new SoldCode
        {
            IsReturn = isReturn, WithdrawDocId = docId, WithdrawnAt = withdrawn ? DateTime.Today : null, SaleDate = DateTime.Today,
            CzStatus = cz, CzOwnerInn = owner, CzProductGroup = "lp",
        };
        Assert.Equal(state, WithdrawService.Classify(code, "7700000000"));
    }
}
