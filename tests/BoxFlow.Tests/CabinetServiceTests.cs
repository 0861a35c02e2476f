/*
 * Tests CabinetService against a throwaway database from TestDb. They cover adding, renaming,
 * activating, replacing tokens and deleting WB cabinets, the errors it raises for duplicate or
 * empty input, and that deleting a cabinet also deletes its rows in other tables. The last test
 * runs the Marketplace and Content token checks against WbStub. Each test builds its own TestDb
 * and service, so no state carries over between them.
 */
using System.Text;
using BoxFlow.Core.Models;
using BoxFlow.Core.Wb;
using BoxFlow.Data;
using BoxFlow.Stubs;
using Microsoft.EntityFrameworkCore;

namespace BoxFlow.Tests;

public class CabinetServiceTests
{
    /// <summary>A WB token shaped as a JWT whose payload carries exp (Unix seconds).</summary>
    private static string Token(DateTime expUtc, string id) =>
        TestSupport.Jwt($"{{\"id\":\"{id}\",\"exp\":{new DateTimeOffset(expUtc).ToUnixTimeSeconds()}}}");

    [Fact]
    public async Task Cabinets_AddedRenamedActivatedTokenReplacedAndDeleted()
    {
        using var t = new TestDb();
        // The same protector goes to the second service below. Each ProtectorStub holds its own
        // key, so tokens protected here would read back as null through a new instance.
        var protector = new ProtectorStub();
        var cabinets = new CabinetService(t.Factory, protector);
        await cabinets.InitializeAsync();
        Assert.Null(cabinets.Active);
        var changes = 0;
        // Counts ActiveChanged events; the total is checked at the end against the four changes of
        // the active cabinet.
        cabinets.ActiveChanged += (_, _) => changes++;

        var exp = new DateTime(2030, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        // The name is given with spaces around it and read back as "Первый", so AddAsync trims it.
        // The first cabinet added becomes active; adding the second does not switch to it.
        var first = await cabinets.AddAsync(" Первый ", Token(exp, "a"));
        var second = await cabinets.AddAsync("Второй", Token(exp, "b"));
        Assert.Equal("Первый", cabinets.Active!.Name);
        Assert.Equal(Token(exp, "a"), cabinets.ActiveToken);
        // The expiry comes from the token's exp claim and is given in local time, so 12:00 UTC is
        // compared after ToLocalTime.
        Assert.Equal(exp.ToLocalTime(), first.TokenExpiresAt);
        // The token is kept only through the protector: the stored bytes are not the text.
        Assert.DoesNotContain(Token(exp, "a"), Encoding.UTF8.GetString(first.TokenEncrypted));
        Assert.Equal(Token(exp, "b"), cabinets.GetToken(second.Id));

        await cabinets.RenameAsync(second.Id, "Склад");
        await cabinets.SetActiveAsync(second.Id);
        Assert.Equal(["Первый", "Склад"], (await cabinets.ListAsync()).Select(c => c.Name));
        Assert.Equal("Склад", cabinets.Active!.Name);

        var later = exp.AddYears(1);
        // Replacing the token of the active cabinet changes ActiveToken at once and raises
        // ActiveChanged.
        await cabinets.ReplaceTokenAsync(second.Id, Token(later, "c"));
        Assert.Equal(Token(later, "c"), cabinets.ActiveToken);
        Assert.Equal(later.ToLocalTime(), (await cabinets.ListAsync()).Single(c => c.Id == second.Id).TokenExpiresAt);

        // Deleting the active cabinet makes the remaining one active; this is the fourth event.
        await cabinets.DeleteAsync(second.Id);
        Assert.Equal(first.Id, cabinets.Active!.Id);
        Assert.Equal(4, changes);   // first add, activate, replace, delete of the active one

        // Another start reads the active cabinet from the database.
        var again = new CabinetService(t.Factory, protector);
        await again.InitializeAsync();
        Assert.Equal(first.Id, again.Active!.Id);
    }

    /// <summary>
    /// Four refusals after "Первый" is added. Token "a" is already stored. "первый" differs only in
    /// case, so names are compared ignoring case. The name is blank. The token is empty. The
    /// message is matched by its start only.
    /// </summary>
    [Theory]
    [InlineData("Новый", "a", "Этот токен уже сохранён в кабинете «Первый»")]
    [InlineData("первый", "z", "Кабинет «первый» уже есть")]
    [InlineData(" ", "z", "Укажите название")]
    [InlineData("Новый", "", "Вставьте токен")]
    public async Task AddAsync_RefusesDuplicatesAndEmptyInput(string name, string id, string message)
    {
        using var t = new TestDb();
        var cabinets = new CabinetService(t.Factory, new ProtectorStub());
        var exp = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        await cabinets.AddAsync("Первый", Token(exp, "a"));
        // An empty id stands for an empty token, not for a JWT with an empty id.
        var ex = await Assert.ThrowsAsync<CabinetException>(() => cabinets.AddAsync(name, id.Length == 0 ? "" : Token(exp, id)));
        Assert.StartsWith(message, ex.Message);
    }

    [Fact]
    public async Task ReplaceTokenAsync_RefusesTheTokenOfAnotherCabinet()
    {
        using var t = new TestDb();
        var cabinets = new CabinetService(t.Factory, new ProtectorStub());
        var exp = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        await cabinets.AddAsync("Первый", Token(exp, "a"));
        var second = await cabinets.AddAsync("Второй", Token(exp, "b"));
        // Replacing a token with the cabinet's own token passes; only another cabinet's token is
        // refused, and the error names that cabinet.
        await cabinets.ReplaceTokenAsync(second.Id, Token(exp, "b"));   // its own token again is fine
        var ex = await Assert.ThrowsAsync<CabinetException>(() => cabinets.ReplaceTokenAsync(second.Id, Token(exp, "a")));
        Assert.Contains("«Первый»", ex.Message);
    }

    [Fact]
    public async Task DeleteAsync_TakesTheCabinetsShipmentsCatalogueAndCodesWithIt()
    {
        using var t = new TestDb();
        var cabinets = new CabinetService(t.Factory, new ProtectorStub());
        // Plain strings, not JWTs, are accepted as tokens here.
        var keep = await cabinets.AddAsync("Первый", "token-a");
        var gone = await cabinets.AddAsync("Второй", "token-b");
        // Both cabinets get the same set of rows, so after one is deleted exactly one of each kind
        // must remain.
        foreach (var id in new[] { keep.Id, gone.Id })
        {
            t.AddProduct(id, 10, "ART", ("2000000000011", "M"));
            t.Add(new Shipment { CabinetId = id, Name = "П", Boxes = { new Box { Position = 1, Items = { new BoxItem { Barcode = "2000000000011", Quantity = 1 } } } } },
                new FbsSupply { CabinetId = id, Orders = { new FbsOrder { Id = 100 + id, CabinetId = id } } },
                new MarkingCode { CabinetId = id, Code = "code" + id });
        }

        await cabinets.DeleteAsync(gone.Id);

        await using var db = t.Open();
        Assert.All(await db.Products.ToListAsync(), p => Assert.Equal(keep.Id, p.CabinetId));
        // Each product was given one barcode, so a single barcode row means the deleted cabinet's
        // barcodes went with its product.
        Assert.Single(await db.ProductBarcodes.ToListAsync());
        Assert.Single(await db.Shipments.ToListAsync());
        Assert.Single(await db.BoxItems.ToListAsync());
        Assert.Single(await db.FbsSupplies.ToListAsync());
        Assert.Single(await db.FbsOrders.ToListAsync());
        Assert.Single(await db.MarkingCodes.ToListAsync());
    }

    [Fact]
    public async Task WbToken_PassesMarketplaceAndContentChecks_WrongOneRefused()
    {
        // WbStub is an HttpMessageHandler, so both clients share one in-memory WB and its fixed
        // token.
        var wb = new WbStub();
        var marketplace = new WbMarketplaceClient(new HttpClient(wb));
        var content = new WbContentClient(new HttpClient(wb));

        await marketplace.CheckTokenAsync(wb.Token);
        await content.CheckTokenAsync(wb.Token);

        // For a wrong token the stub answers 401, and both clients turn this into a WbApiException
        // saying the token was not accepted.
        foreach (var check in new Func<Task>[] { () => marketplace.CheckTokenAsync("wrong"), () => content.CheckTokenAsync("wrong") })
            Assert.Contains("не принял токен", (await Assert.ThrowsAsync<WbApiException>(check)).Message);
    }
}
