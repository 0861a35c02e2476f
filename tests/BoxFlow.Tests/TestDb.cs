using BoxFlow.Core.Models;
using BoxFlow.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace BoxFlow.Tests;

/// <summary>
/// A SQLite database of the test's own: an in-memory connection held open for the test's life,
/// the schema made by <c>EnsureCreated()</c>, one pooled context factory as the App's start builds.
/// </summary>
public sealed class TestDb : IDisposable
{
    private readonly SqliteConnection _connection = new("Data Source=:memory:");

    public IDbContextFactory<BoxFlowDbContext> Factory { get; }

    public TestDb()
    {
        _connection.Open();
        Factory = new PooledDbContextFactory<BoxFlowDbContext>(
            new DbContextOptionsBuilder<BoxFlowDbContext>().UseSqlite(_connection).Options);
        using var db = Factory.CreateDbContext();
        db.Database.EnsureCreated();
    }

    public BoxFlowDbContext Open() => Factory.CreateDbContext();

    /// <summary>Saves the given rows in one context.</summary>
    public void Add(params object[] rows)
    {
        using var db = Open();
        db.AddRange(rows);
        db.SaveChanges();
    }

    /// <summary>A cabinet row (its token is not needed by local jobs); returns its id.</summary>
    public int AddCabinet(string name = "Кабинет")
    {
        var cabinet = new Cabinet { Name = name, TokenHash = Guid.NewGuid().ToString("N"), CreatedAt = DateTime.Now };
        Add(cabinet);
        return cabinet.Id;
    }

    /// <summary>A catalogue card with its sizes (barcode, size).</summary>
    public void AddProduct(int cabinetId, long nmId, string vendorCode, params (string Barcode, string Size)[] sizes) =>
        Add(new Product
        {
            CabinetId = cabinetId, NmId = nmId, VendorCode = vendorCode, Title = "Товар " + vendorCode, SubjectName = "Футболки",
            Barcodes = sizes.Select(s => new ProductBarcode { Barcode = s.Barcode, TechSize = s.Size }).ToList(),
        });

    public void Dispose() => _connection.Dispose();
}
