/*
 * Tests StorageService, which keeps warehouse addresses in the form rack-shelf-cell and binds
 * product sizes or whole articles to them. Addresses are generated from ranges and found by text
 * or scan payload. A size has one primary place and may have extra ones. ResolveAsync turns
 * barcodes into places, and deleting an address removes what was bound there. Each test builds its
 * own TestDb with ART-1 in sizes S and M.
 */
using BoxFlow.Core.Storage;
using BoxFlow.Data;
using Microsoft.EntityFrameworkCore;

namespace BoxFlow.Tests;

public class StorageServiceTests
{
    private const string S = "2000000000011", M = "2000000000028";

    private static (TestDb, StorageService, int) Setup()
    {
        var t = new TestDb();
        var cab = t.AddCabinet();
        t.AddProduct(cab, 1, "ART-1", (S, "S"), (M, "M"));
        return (t, new StorageService(t.Factory), cab);
    }

    [Fact]
    public async Task Addresses_FoundProductsBoundResolvedAndDeleted()
    {
        var (t, storage, cab) = Setup();
        using var _ = t;
        // " a " is trimmed and upper-cased, and shelves 1–2 by cells 1–2 give four addresses,
        // A-1-1 to A-2-2.
        Assert.Equal(4, await storage.AddAddressesAsync(" a ", 1, 2, 1, 2));
        // Only A-1-3 is new, so the result counts created addresses, not requested ones.
        Assert.Equal(1, await storage.AddAddressesAsync("A", 1, 1, 1, 3));   // only A-1-3 is new
        Assert.Equal(["A-1-1", "A-1-2", "A-1-3", "A-2-1", "A-2-2"], (await storage.ListAddressesAsync()).Select(a => a.Code));

        // Lookup ignores case.
        var a1 = (await storage.FindAddressAsync("a-1-1"))!;
        // A scan payload built from an address id resolves back to that address.
        var a2 = (await storage.FindAddressAsync(AddressCode.ScanPayload((await storage.FindAddressAsync("A-2-1"))!.Id)))!;
        Assert.Equal("A-2-1", a2.Code);
        Assert.Null(await storage.FindAddressAsync("B-1"));

        // The first binding of S becomes its primary place.
        Assert.Equal("ART-1, размер S → A-1-1.", (await storage.BindBarcodeAsync(cab, a1.Id, S, wholeArticle: false)).Message);
        Assert.Equal("ART-1 (все размеры) → A-2-1.", (await storage.BindArticleAsync(cab, a2.Id, 1)).Message);
        // S already has A-1-1, so A-2-1 is added as an extra place and the message names the
        // primary.
        Assert.Equal("ART-1, размер S → A-2-1 (дополнительное место; основное — A-1-1).",
            (await storage.BindBarcodeAsync(cab, a2.Id, S, wholeArticle: false)).Message);
        // Binding S again to where it already is gives Ok false rather than an exception.
        Assert.False((await storage.BindBarcodeAsync(cab, a1.Id, S, wholeArticle: false)).Ok);
        // A-2-1 now holds two items: the whole article and size S.
        Assert.Equal(2, (await storage.FindAddressAsync("A-2-1"))!.Items);

        await using (var db = t.Open())
        {
            // S resolves to its primary with the extra listed. M has no binding of its own and is
            // expected at A-1-1.
            var places = await StorageService.ResolveAsync(db, cab, [(1L, (IReadOnlyList<string>)[S, M])]);
            Assert.Equal(("A-1-1", "A-2-1"), (places[S].Address, places[S].OtherAddresses));
            Assert.Equal("A-1-1", places[M].Address);
        }

        var here = await storage.GetAddressItemsAsync(cab, a2.Id);
        // The whole-article line is the one with an empty barcode.
        var (article, size) = (here.Single(l => l.Barcode == ""), here.Single(l => l.Barcode == S));
        Assert.Equal(("ART-1", "все размеры", true, ""), (article.Article, article.SizeText, article.IsPrimary, article.AlsoAt));
        Assert.Equal(("S", false, "A-1-1, A-2-1"), (size.SizeText, size.IsPrimary, size.AlsoAt));
        // Making S's binding at A-2-1 primary moves the resolved address for S there.
        await storage.MakePrimaryAsync(size.Id);
        Assert.True((await storage.GetAddressItemsAsync(cab, a2.Id)).Single(l => l.Id == size.Id).IsPrimary);
        await using (var db = t.Open())
            Assert.Equal("A-2-1", (await StorageService.ResolveAsync(db, cab, [(1L, (IReadOnlyList<string>)[S])]))[S].Address);

        // Unbinding the article leaves only S at A-2-1.
        await storage.UnbindAsync(article.Id);
        Assert.Equal(1, (await storage.FindAddressAsync("A-2-1"))!.Items);
        // Deleting A-1-1 also removes S's binding there, so the only location row left points at
        // A-2-1.
        await storage.DeleteAddressAsync(a1.Id);
        Assert.Null(await storage.FindAddressAsync("A-1-1"));
        await using (var db = t.Open())
            Assert.Equal(a2.Id, (await db.ProductLocations.SingleAsync()).AddressId);
    }

    /// <summary>
    /// Each row breaks one rule: a blank rack, a dash in the rack, shelves running backwards, a
    /// cell start without an end, and 100 shelves by 30 cells, which is 3000 addresses.
    /// </summary>
    [Theory]
    [InlineData(" ", 1, 1, null, null, "Укажите стеллаж")]
    [InlineData("A-B", 1, 1, null, null, "В названии стеллажа не должно быть «-»")]
    [InlineData("A", 2, 1, null, null, "Полки: укажите диапазон")]
    [InlineData("A", 1, 1, 3, null, "Ячейки: укажите диапазон")]
    [InlineData("A", 1, 100, 1, 30, "Слишком много адресов")]
    public async Task AddAddressesAsync_RefusesWrongRanges(string rack, int from, int to, int? cellFrom, int? cellTo, string message)
    {
        var (t, storage, _) = Setup();
        using var __ = t;
        var ex = await Assert.ThrowsAsync<StorageException>(() => storage.AddAddressesAsync(rack, from, to, cellFrom, cellTo));
        Assert.StartsWith(message, ex.Message);
    }

    [Theory]
    [InlineData("2999999999999", true, "Штрихкод 2999999999999 не найден")]
    [InlineData(S, false, "Адрес не найден")]
    public async Task BindBarcodeAsync_RefusesUnknownBarcodeOrAddress(string barcode, bool addressExists, string message)
    {
        var (t, storage, cab) = Setup();
        using var _ = t;
        await storage.AddAddressesAsync("A", 1, 1);
        var id = addressExists ? (await storage.FindAddressAsync("A-1"))!.Id : 999;
        var ex = await Assert.ThrowsAsync<StorageException>(() => storage.BindBarcodeAsync(cab, id, barcode, wholeArticle: false));
        Assert.StartsWith(message, ex.Message);
    }

    [Fact]
    public async Task ReadsOnlyTheCabinetsOwnCards()
    {
        var (t, storage, cab) = Setup();
        using var _ = t;
        // Another cabinet has a card with the same nmId 1, but binding and listing see only this
        // cabinet's ART-1.
        t.AddProduct(t.AddCabinet("Другой"), 1, "ЧУЖОЙ", ("2000000000099", "S"));
        await storage.AddAddressesAsync("A", 1, 1);
        var address = (await storage.FindAddressAsync("A-1"))!;
        Assert.Equal("ART-1 (все размеры) → A-1.", (await storage.BindArticleAsync(cab, address.Id, 1)).Message);
        Assert.Equal("ART-1", Assert.Single(await storage.GetAddressItemsAsync(cab, address.Id)).Article);
    }
}
