using FAR.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace FAR.Core.Data;

/// <summary>
/// EF Core context for a .far file (SQLite). One context = one open .far file.
/// </summary>
public class FarDbContext : DbContext
{
    private readonly bool _readOnly;

    public string FilePath { get; }
    public bool ReadOnly => _readOnly;

    /// <param name="filePath">Open an existing .far file, or create a new one at this path if it doesn't exist.</param>
    public FarDbContext(string filePath, bool readOnly = false)
    {
        FilePath = filePath;
        _readOnly = readOnly;
    }

    public DbSet<CompanyProfile>  CompanyProfile  => Set<CompanyProfile>();
    public DbSet<AssetClass>      AssetClasses    => Set<AssetClass>();
    public DbSet<AssetSubClass>   AssetSubClasses => Set<AssetSubClass>();
    public DbSet<Location>        Locations       => Set<Location>();
    public DbSet<Custodian>       Custodians      => Set<Custodian>();
    public DbSet<Asset>           Assets          => Set<Asset>();
    public DbSet<AssetAddition>   AssetAdditions  => Set<AssetAddition>();
    public DbSet<AssetAttachment> AssetAttachments => Set<AssetAttachment>();
    public DbSet<AuditLog>        AuditLogs       => Set<AuditLog>();

    protected override void OnConfiguring(DbContextOptionsBuilder options)
    {
        // Pooling=False → each context gets its own connection; ReadOnly when opened read-only,
        // otherwise ReadWriteCreate.
        options.UseSqlite($"Data Source={FilePath};Pooling=False;Mode={(_readOnly ? "ReadOnly" : "ReadWriteCreate")}");
    }

    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<CompanyProfile>().HasKey(x => x.Id);

        b.Entity<Asset>(e =>
        {
            // The unique index uses the NOCASE collation on Code, so inserting codes that differ
            // only by case fails.
            e.HasIndex(x => x.Code).IsUnique();                   // codes are unique per file (NOCASE)
            e.HasIndex(x => x.AssetClassId);
            e.HasIndex(x => x.Status);
            e.HasIndex(x => x.PutToUseDate);
            // case-insensitive codes, so "RS001" and "rs001" are the same code
            e.Property(x => x.Code).UseCollation("NOCASE");
            // InvoiceDate is stored in the legacy PurchaseDate column
            e.Property(x => x.InvoiceDate).HasColumnName("PurchaseDate");

            // Restrict blocks deleting a class that still has assets; deleting a sub-class,
            // location or custodian instead sets the link to null on its assets.
            e.HasOne(x => x.AssetClass).WithMany(c => c.Assets).HasForeignKey(x => x.AssetClassId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.AssetSubClass).WithMany().HasForeignKey(x => x.AssetSubClassId).OnDelete(DeleteBehavior.SetNull);
            e.HasOne(x => x.Location).WithMany().HasForeignKey(x => x.LocationId).OnDelete(DeleteBehavior.SetNull);
            e.HasOne(x => x.Custodian).WithMany().HasForeignKey(x => x.CustodianId).OnDelete(DeleteBehavior.SetNull);
        });

        b.Entity<AssetSubClass>(e =>
        {
            e.HasIndex(x => x.AssetClassId);
            e.HasOne(x => x.AssetClass).WithMany(c => c.SubClasses).HasForeignKey(x => x.AssetClassId).OnDelete(DeleteBehavior.Cascade);
        });

        b.Entity<AssetAddition>(e =>
        {
            e.HasIndex(x => x.AssetId);
            // Restrict means an asset cannot be deleted while it still has additions, although its
            // attachments are deleted along with it.
            e.HasOne(x => x.Asset).WithMany(a => a.Additions).HasForeignKey(x => x.AssetId).OnDelete(DeleteBehavior.Restrict);
        });

        b.Entity<AssetAttachment>(e =>
        {
            e.HasIndex(x => x.AssetId);
            e.HasOne<Asset>().WithMany().HasForeignKey(x => x.AssetId).OnDelete(DeleteBehavior.Cascade);
        });

        b.Entity<AuditLog>().HasIndex(x => x.TimestampUtc);

        // SQLite has no native decimal storage; keep as TEXT to be safe & simple.
        foreach (var p in b.Model.GetEntityTypes().SelectMany(t => t.GetProperties())
                                    .Where(p => p.ClrType == typeof(decimal) || p.ClrType == typeof(decimal?)))
            p.SetColumnType("TEXT");
    }
}
