/*
 * Describes the SQLite database model to EF Core. It exposes one set per entity, declares the
 * composite keys EF cannot infer, and wires the relations. Every cabinet-owned table cascades from
 * Cabinet, and unique indexes back up checks the code already makes. The whole model is built once
 * in OnModelCreating, so any new entity or key must be declared here before the schema is created.
 */
using BoxFlow.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace BoxFlow.Data;

/// <summary>
/// База программы (SQLite). Схему создаёт запуск через <c>Database.EnsureCreated()</c>;
/// перечисления хранятся числами (по умолчанию EF).
/// </summary>
public class BoxFlowDbContext(DbContextOptions<BoxFlowDbContext> options) : DbContext(options)
{
    /// <summary>
    /// Each property calls Set&lt;T&gt;() on access and returns the context's single set for that
    /// type, so the properties keep no state of their own.
    /// </summary>
    public DbSet<Cabinet> Cabinets => Set<Cabinet>();
    public DbSet<Shipment> Shipments => Set<Shipment>();
    public DbSet<Box> Boxes => Set<Box>();
    public DbSet<BoxItem> BoxItems => Set<BoxItem>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<ProductBarcode> ProductBarcodes => Set<ProductBarcode>();
    public DbSet<FbsOrder> FbsOrders => Set<FbsOrder>();
    public DbSet<FbsSupply> FbsSupplies => Set<FbsSupply>();
    public DbSet<FbsMissingOrder> FbsMissingOrders => Set<FbsMissingOrder>();
    public DbSet<LabelTemplate> LabelTemplates => Set<LabelTemplate>();
    public DbSet<LabelTemplateSubject> LabelTemplateSubjects => Set<LabelTemplateSubject>();
    public DbSet<MarkingCode> MarkingCodes => Set<MarkingCode>();
    public DbSet<MarkingOrder> MarkingOrders => Set<MarkingOrder>();
    public DbSet<MarkingDocument> MarkingDocuments => Set<MarkingDocument>();
    public DbSet<SoldCode> SoldCodes => Set<SoldCode>();
    public DbSet<StorageAddress> StorageAddresses => Set<StorageAddress>();
    public DbSet<ProductLocation> ProductLocations => Set<ProductLocation>();
    public DbSet<BarcodeGtin> BarcodeGtins => Set<BarcodeGtin>();
    public DbSet<LabelCounterReset> LabelCounterResets => Set<LabelCounterReset>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        // Ключи, которые EF сам не находит.
        b.Entity<Product>().HasKey(p => new { p.CabinetId, p.NmId });
        // The same barcode may exist in different cabinets, but only once within a cabinet.
        b.Entity<ProductBarcode>().HasKey(x => new { x.CabinetId, x.Barcode });
        // The database never generates this key, so the caller must set Id before inserting, and a
        // repeated Id fails as a key conflict.
        b.Entity<FbsOrder>().Property(o => o.Id).ValueGeneratedNever();   // id заказа WB
        b.Entity<FbsMissingOrder>().HasKey(x => new { x.CabinetId, x.OrderId });
        b.Entity<LabelTemplateSubject>().HasKey(x => new { x.TemplateId, x.Subject });
        // Gtin is part of the key, so one barcode can carry several GTINs, one row each;
        // GtinService looks rows up by exactly these three fields.
        b.Entity<BarcodeGtin>().HasKey(x => new { x.CabinetId, x.Barcode, x.Gtin });
        b.Entity<LabelCounterReset>().HasKey(x => new { x.CabinetId, x.Key });

        // Связи; удаления через ExecuteDelete полагаются на каскады в самой базе.
        b.Entity<Product>().HasMany(p => p.Barcodes).WithOne(x => x.Product)
            .HasForeignKey(x => new { x.CabinetId, x.NmId });
        // Deleting a supply clears SupplyId on its orders and keeps the orders.
        b.Entity<FbsOrder>().HasOne(o => o.Supply).WithMany(s => s.Orders)
            .HasForeignKey(o => o.SupplyId).OnDelete(DeleteBehavior.SetNull);
        // The relation has no navigation on either side and only ties TemplateId to a template.
        b.Entity<LabelTemplateSubject>().HasOne<LabelTemplate>().WithMany().HasForeignKey(x => x.TemplateId);
        // Кабинет уносит с собой все свои строки.
        foreach (var owned in new[] { typeof(Shipment), typeof(Product), typeof(FbsSupply), typeof(FbsOrder),
                     typeof(FbsMissingOrder), typeof(MarkingCode), typeof(MarkingOrder), typeof(MarkingDocument),
                     typeof(SoldCode), typeof(ProductLocation), typeof(BarcodeGtin), typeof(LabelCounterReset) })
            b.Entity(owned).HasOne(typeof(Cabinet)).WithMany().HasForeignKey("CabinetId").OnDelete(DeleteBehavior.Cascade);

        // Уникальность, которую код проверяет сам; индекс — страховка.
        b.Entity<Cabinet>().HasIndex(c => c.TokenHash).IsUnique();
        b.Entity<LabelTemplate>().HasIndex(t => t.Name).IsUnique();
        b.Entity<MarkingCode>().HasIndex(m => m.Code).IsUnique();
        b.Entity<MarkingCode>().HasIndex(m => new { m.CabinetId, m.Barcode });
        // IsReturn is in the key, so within one order a code can be recorded once as a sale and
        // once as a return.
        b.Entity<SoldCode>().HasIndex(s => new { s.CabinetId, s.OrderId, s.Cis, s.IsReturn }).IsUnique();
        b.Entity<StorageAddress>().HasIndex(a => a.Code).IsUnique();
        b.Entity<ProductLocation>().HasIndex(l => new { l.CabinetId, l.AddressId, l.NmId, l.Barcode }).IsUnique();
        // A box holds at most one item row per barcode.
        b.Entity<BoxItem>().HasIndex(i => new { i.BoxId, i.Barcode }).IsUnique();
        // This index is not unique; it only speeds lookups, and several boxes may share a value.
        b.Entity<Box>().HasIndex(x => x.WbBoxBarcode);
    }
}
