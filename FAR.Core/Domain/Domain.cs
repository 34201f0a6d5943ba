/*
 * Defines the records a FAR file stores, which FarFile creates, seeds and migrates through
 * FarDbContext. CompanyProfile carries the schema version that FarFile checks when opening.
 * AssetClass holds per-class depreciation defaults and ledger names. Each Asset points to one
 * class and, optionally, to a sub-class, location and custodian. Capital additions and stored
 * documents hang off an asset by AssetId, and AuditLog rows hold a timestamped action against an
 * entity id.
 */
namespace FAR.Core.Domain;

/// <summary>
/// Seeded SLM classes fill DefaultUsefulLifeYears and seeded WDV classes fill DefaultRatePct. For
/// example, Building is SLM over 60 years and Computers &amp; Peripherals is WDV at 40%.
/// </summary>
public enum DepreciationMethod
{
    SLM,
    WDV
}

public enum AssetStatus
{
    Active,
    Disposed
}

/// <summary>Asset nature, fixed at the class level: tangible (buildings, P&amp;M...) or
/// intangible (goodwill, software, patents, trademarks, copyrights).</summary>
public enum AssetNature
{
    /// <summary>
    /// Tangible is value 0. The migration adds AssetClasses.Kind with DEFAULT 0, so classes already
    /// in an upgraded file become tangible.
    /// </summary>
    Tangible,
    Intangible
}

/// <summary>The client's own details; a file holds exactly one row (Id 1).</summary>
public class CompanyProfile
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? LegalName { get; set; }
    public string? Pan { get; set; }
    public string? Gstin { get; set; }
    public string? AddressLine1 { get; set; }
    public string? AddressLine2 { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }
    public string? Pincode { get; set; }
    /// <summary>A new file starts its financial year in April.</summary>
    public int FinancialYearStartMonth { get; set; } = 4;
    /// <summary>Defaults are BrandingConfig's colours.</summary>
    public string BrandPrimaryColor { get; set; } = "#1F4E79";
    public string BrandAccentColor { get; set; } = "#2E75B6";
    /// <summary>
    /// Create writes the current version here. An editable open raises a lower value after
    /// migrating. A read-only open rejects any value above or below the current version.
    /// </summary>
    public int FileSchemaVersion { get; set; }
    public string? BankClearingLedger { get; set; }
    public string? ProfitOnSaleLedger { get; set; }
    public string? LossOnSaleLedger { get; set; }
}

public class AssetClass
{
    public int Id { get; set; }
    /// <summary>
    /// Default sub-classes and missing intangible classes are matched to classes by this name,
    /// ignoring case. A renamed built-in intangible class is therefore added again under its
    /// default name on the next editable open.
    /// </summary>
    public string Name { get; set; } = "";
    public AssetNature Kind { get; set; }
    public DepreciationMethod DefaultMethod { get; set; }
    public double? DefaultUsefulLifeYears { get; set; }
    public double? DefaultRatePct { get; set; }
    public double? DefaultResidualPct { get; set; }
    public string? AssetLedger { get; set; }
    public string? AccumDepLedger { get; set; }
    public string? DepExpenseLedger { get; set; }
    public List<Asset> Assets { get; set; } = new();
    /// <summary>
    /// The sub-class table's foreign key cascades, so deleting a class deletes its sub-classes.
    /// </summary>
    public List<AssetSubClass> SubClasses { get; set; } = new();
}

public class AssetSubClass
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int AssetClassId { get; set; }
    public AssetClass? AssetClass { get; set; }
}

public class Location
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

public class Custodian
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

public class Asset
{
    public int Id { get; set; }
    /// <summary>
    /// A unique index with NOCASE collation covers this column, so codes such as "A-1" and "a-1"
    /// clash within one file.
    /// </summary>
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public int AssetClassId { get; set; }
    public AssetClass? AssetClass { get; set; }
    /// <summary>
    /// This column is added to older files by the migration, so assets in those files keep null
    /// here.
    /// </summary>
    public int? AssetSubClassId { get; set; }
    public AssetSubClass? AssetSubClass { get; set; }
    public int? LocationId { get; set; }
    public Location? Location { get; set; }
    public int? CustodianId { get; set; }
    public Custodian? Custodian { get; set; }
    public string? Supplier { get; set; }
    public string? VendorGstin { get; set; }
    public string? VendorState { get; set; }
    public string? InvoiceNo { get; set; }
    public DateTime InvoiceDate { get; set; }
    public DateTime PutToUseDate { get; set; }
    public double Quantity { get; set; } = 1;
    public decimal GrossCost { get; set; }
    public decimal ResidualValue { get; set; }
    public DepreciationMethod Method { get; set; }
    public double? UsefulLifeYears { get; set; }
    public double? DepRatePct { get; set; }
    public decimal? OpeningWdv { get; set; }
    public decimal? OpeningAccumDep { get; set; }
    public DateTime? OpeningAsOnDate { get; set; }
    public AssetStatus Status { get; set; }
    public DateTime? DisposalDate { get; set; }
    public decimal? SaleProceeds { get; set; }
    public string? SoldToName { get; set; }
    public string? SoldToGstinPan { get; set; }
    public string? Notes { get; set; }
    public DateTime UpdatedUtc { get; set; }
    /// <summary>
    /// The additions table's foreign key is ON DELETE RESTRICT, so an asset cannot be deleted while
    /// it still has additions.
    /// </summary>
    public List<AssetAddition> Additions { get; set; } = new();
}

/// <summary>A capital addition to an asset after it was put to use.</summary>
public class AssetAddition
{
    public int Id { get; set; }
    public int AssetId { get; set; }
    public Asset? Asset { get; set; }
    public DateTime Date { get; set; }
    /// <summary>
    /// The migration-created table stores this value in a TEXT column.
    /// </summary>
    public decimal Amount { get; set; }
    public string? Description { get; set; }
    public string? Vendor { get; set; }
    public string? InvoiceNo { get; set; }
}

/// <summary>A PDF document stored inside the file against an asset.</summary>
public class AssetAttachment
{
    public int Id { get; set; }
    /// <summary>
    /// Unlike additions, attachments cascade-delete with their asset.
    /// </summary>
    public int AssetId { get; set; }
    public string FileName { get; set; } = "";
    public long SizeBytes { get; set; }
    /// <summary>
    /// Holds the whole document bytes in a NOT NULL BLOB column, with the size kept separately in
    /// SizeBytes.
    /// </summary>
    public byte[] Data { get; set; } = [];
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}

public class AuditLog
{
    public int Id { get; set; }
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
    public string Action { get; set; } = "";
    public string Entity { get; set; } = "";
    public string EntityId { get; set; } = "";
    public string? Details { get; set; }
    public string? User { get; set; }
}
