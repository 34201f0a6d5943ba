using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using FAR.Core.Data;
using FAR.Core.Depreciation;
using FAR.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace FAR.Core.Services;

public class AssetService
{
    private static readonly object _getOrCreateLock = new();
    private readonly FarDbContext _db;
    public const long MaxAttachmentBytes = 25L * 1024 * 1024; // 25 MB cap.

    public AssetService(FarDbContext db) => _db = db;

    /// <summary>
    /// First throws if no company profile row exists, and every financial-year computation depends
    /// on it.
    /// </summary>
    public CompanyProfile Profile() => _db.CompanyProfile.First();
    public int FyStartMonth() => Profile().FinancialYearStartMonth;

    public List<AssetClass> Classes() => _db.AssetClasses.OrderBy(c => c.Name).ToList();
    public List<AssetSubClass> SubClasses(int assetClassId) =>
        _db.AssetSubClasses.Where(s => s.AssetClassId == assetClassId).OrderBy(s => s.Name).ToList();
    public List<Location> Locations() => _db.Locations.OrderBy(c => c.Name).ToList();
    public List<Custodian> Custodians() => _db.Custodians.OrderBy(c => c.Name).ToList();

    // --- Asset code helpers ---

    // Without a class, codes use the FA- prefix.
    public string NextAssetCode() => NextAssetCode("FA-", null);

    public string NextAssetCode(int assetClassId)
    {
        // An unknown class id gives a null name, so the FA- prefix is used, but the numbering is
        // still scoped to that id.
        var cls = _db.AssetClasses.AsNoTracking().FirstOrDefault(c => c.Id == assetClassId);
        return NextAssetCode(AssetCodePrefix(cls?.Name), assetClassId);
    }

    private string NextAssetCode(string prefix, int? assetClassId)
    {
        // Read all codes once; pull the code+classId only (not full assets) to keep this fast on large registers.
        var rows = _db.Assets.AsNoTracking()
            .Where(a => EF.Functions.Like(a.Code, prefix + "%"))
            .Select(a => new { a.Code, a.AssetClassId })
            .ToList();

        // One set of existing codes ACROSS ALL CLASSES: asset codes are unique application-wide.
        var allCodes = rows.Select(x => x.Code).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The sequence continues per class, but we never reuse a number that's already taken by *any* class.
        IEnumerable<string> scoped = assetClassId is { } id
            ? rows.Where(x => x.AssetClassId == id).Select(x => x.Code)
            : rows.Select(x => x.Code);
        int n = 0;
        foreach (var code in scoped)
        {
            var m = Regex.Match(code, "^" + Regex.Escape(prefix) + @"(\d+)$", RegexOptions.IgnoreCase);
            // Codes whose suffix is not all digits, or too large for an int, are ignored when
            // finding the highest number.
            if (m.Success && int.TryParse(m.Groups[1].Value, out var k) && k > n) n = k;
        }
        string candidate;
        // Taken numbers are skipped across every class. Example: if this class's highest is
        // LB-0003 and another class already holds LB-0004, the result is LB-0005. The 0000 format
        // pads to four digits, and larger numbers simply grow (LB-10000).
        do { candidate = $"{prefix}{++n:0000}"; } while (allCodes.Contains(candidate));
        return candidate;
    }

    // Class initials: first letter of each word in the class name, uppercase, hyphen suffix
    // (e.g. Land & Building -> "LB-"). A single-word class uses its first four letters; FA is the fallback.
    private static string AssetCodePrefix(string? className)
    {
        // Only ASCII letters and digits form words, so other characters split or vanish. Examples:
        // "Plant and Machinery" gives "PAM-", "Vehicles" gives "VEHI-", five or more words keep
        // the first four initials, and null or blank gives "FA-".
        var words = Regex.Matches(className ?? "", @"[A-Za-z0-9]+")
            .Cast<Match>().Select(m => m.Value.ToUpperInvariant()).ToList();
        var letters = words.Count > 1
            ? string.Concat(words.Select(w => w[0]))
            : words.FirstOrDefault() ?? "FA";
        letters = Regex.Replace(letters, "[^A-Z0-9]", "");
        if (letters.Length == 0) letters = "FA";
        if (letters.Length > 4) letters = letters[..4];
        return letters + "-";
    }

    // --- Core computation ---

    public List<AssetView> ComputeForFy(int fyStartYear)
    {
        int fyStartMonth = FyStartMonth();
        var classes = _db.AssetClasses.AsNoTracking().ToList();
        var classNames = classes.ToDictionary(c => c.Id, c => c.Name);
        // The asset's nature comes from its Class's Kind.
        var classKinds = classes.ToDictionary(c => c.Id, c => c.Kind);
        var subClassNames = _db.AssetSubClasses.AsNoTracking().ToDictionary(c => c.Id, c => c.Name);
        var locationNames = _db.Locations.AsNoTracking().ToDictionary(c => c.Id, c => c.Name);
        var custodianNames = _db.Custodians.AsNoTracking().ToDictionary(c => c.Id, c => c.Name);
        // Ordering by code gives a stable row order in the register.
        var assets = _db.Assets.AsNoTracking().Include(a => a.Additions).OrderBy(a => a.Code).ToList();
        var views = new List<AssetView>(assets.Count);
        foreach (var a in assets)
        {
            // A null snapshot leaves the asset out of the list for that year.
            var row = DepreciationCalculator.SnapshotForYear(a, a.Additions, fyStartMonth, fyStartYear);
            if (row == null) continue;
            views.Add(new AssetView
            {
                Asset = a,
                Code = a.Code,
                Name = a.Name,
                ClassName = classNames.GetValueOrDefault(a.AssetClassId, ""),
                SubClassName = a.AssetSubClassId is { } sc ? subClassNames.GetValueOrDefault(sc) : null,
                LocationName = a.LocationId is { } lc ? locationNames.GetValueOrDefault(lc) : null,
                CustodianName = a.CustodianId is { } cu ? custodianNames.GetValueOrDefault(cu) : null,
                SupplierName = a.Supplier,
                InvoiceNo = a.InvoiceNo,
                Nature = classKinds.GetValueOrDefault(a.AssetClassId, AssetNature.Tangible),
                Year = row,
            });
        }
        return views;
    }

    // --- Journal entries ---

    public JournalPlan BuildJournalForFy(int fyStartYear)
    {
        var p = Profile();
        var classes = _db.AssetClasses.AsNoTracking().ToList();
        var assets = _db.Assets.AsNoTracking().Include(a => a.Additions).ToList();
        return JournalBuilder.Build(p, classes, assets, fyStartYear);
    }

    /// <summary>
    /// Gives the same sums as Totals over ComputeForFy for that year, without building the views.
    /// </summary>
    public FarTotals ComputeTotalsForFy(int fyStartYear)
    {
        int fyStartMonth = FyStartMonth();
        var assets = _db.Assets.AsNoTracking().Include(a => a.Additions).ToList();
        var t = new FarTotals();
        foreach (var a in assets)
        {
            var row = DepreciationCalculator.SnapshotForYear(a, a.Additions, fyStartMonth, fyStartYear);
            if (row != null) AddYear(t, row);
        }
        return t;
    }

    /// <summary>
    /// Sums only the views passed in, so a filtered list gives filtered totals.
    /// </summary>
    public FarTotals Totals(IEnumerable<AssetView> views)
    {
        var t = new FarTotals();
        foreach (var v in views) AddYear(t, v.Year);
        return t;
    }

    private static void AddYear(FarTotals t, YearRow row)
    {
        t.OpeningGross += row.OpeningGross; t.Additions += row.Additions; t.ClosingGross += row.ClosingGross;
        t.OpeningWdv += row.OpeningWdv; t.DepForYear += row.DepForYear; t.ClosingWdv += row.ClosingWdv;
        t.ClosingAccumDep += row.ClosingAccumDep; t.ProfitLossOnSale += row.ProfitLossOnSale; t.Count++;
    }

    /// <summary>
    /// Returns the first failing rule's message, or null when all pass. Checks run in order, so the
    /// user only sees one problem at a time.
    /// </summary>
    public string? Validate(Asset a, bool isNew)
    {
        if (string.IsNullOrWhiteSpace(a.Code)) return "Asset code is required";
        if (a.GrossCost <= 0) return "Gross cost must be positive";
        if (a.ResidualValue < 0) return "Residual value cannot be negative";
        // Residual is compared with cost plus all additions. Example: cost 100000 with an addition
        // of 20000 allows a residual of up to 120000.
        decimal totalGross = a.GrossCost + a.Additions.Sum(ad => ad.Amount);
        if (a.ResidualValue > totalGross) return "Residual value cannot exceed gross cost plus additions";
        if (a.OpeningWdv != null && a.OpeningWdv < 0) return "Opening WDV cannot be negative";
        if (a.OpeningAccumDep != null && a.OpeningAccumDep < 0) return "Opening accumulated depreciation cannot be negative";
        if (a.DepRatePct != null && (a.DepRatePct < 0 || a.DepRatePct > 100)) return "Depreciation rate must be between 0% and 100%";
        if (a.UsefulLifeYears != null && a.UsefulLifeYears <= 0) return "Useful life must be positive";
        if (a.Quantity <= 0) return "Quantity must be positive";
        if (a.Method == DepreciationMethod.SLM && a.UsefulLifeYears == null) return "SLM requires useful life (years)";
        if (a.Method == DepreciationMethod.WDV && a.DepRatePct == null) return "WDV requires depreciation rate %";
        if (a.DisposalDate != null && a.DisposalDate < a.PutToUseDate) return "Disposal date cannot be before put-to-use date";
        if (a.Status != AssetStatus.Disposed && (a.DisposalDate != null || a.SaleProceeds != null))
            return "Disposal details require the asset status to be Disposed";
        if (a.Additions.Count > 0 && a.DisposalDate != null && a.DisposalDate < a.Additions.Max(ad => ad.Date))
            return "Disposal date cannot be before the latest capital addition";
        if (a.Additions.Any(ad => ad.Date < a.PutToUseDate)) return "Capital addition cannot be dated before the put-to-use date";
        if (a.OpeningWdv != null && a.OpeningWdv > (a.GrossCost + a.Additions.Sum(ad => ad.Amount)))
            return "Opening WDV cannot exceed gross cost plus all additions";

        // Mid-life opening (existing asset captured mid-way through its schedule)
        if (a.OpeningAsOnDate != null)
        {
            if (a.OpeningWdv == null && a.OpeningAccumDep == null)
                return "Mid-life opening date requires either Opening WDV or Accumulated Depreciation";
            if (a.OpeningAsOnDate < a.PutToUseDate)
                return "Opening as-on date cannot be before put-to-use date";
            if (a.DisposalDate != null && a.DisposalDate < a.OpeningAsOnDate)
                return "Disposal date cannot be before the opening as-on date";
        }
        // If both are supplied, WDV must equal gross cost less accumulated depreciation. Refuse rather
        // than silently picking one, so the user knows which number drives the schedule.
        if (a.OpeningWdv != null && a.OpeningAccumDep != null &&
            Math.Abs(a.OpeningWdv.Value - (a.GrossCost - a.OpeningAccumDep.Value)) > 0.01m)
            return "Opening WDV must equal gross cost minus accumulated depreciation";
        if (a.OpeningAsOnDate != null && a.Additions.Count > 0 && a.Additions.Any(ad => ad.Date < a.OpeningAsOnDate))
            return "Capital addition cannot be dated before the opening as-on date";

        // Proceeds required when disposed
        if (a.Status == AssetStatus.Disposed && a.SaleProceeds == null)
            return "Disposal requires sale proceeds amount";

        if (a.SaleProceeds != null && a.SaleProceeds < 0) return "Sale proceeds cannot be negative";

        // Unique code check
        bool codeTaken = _db.Assets.AsNoTracking().Any(x => x.Id != a.Id && x.Code == a.Code);
        // Excluding the asset's own Id lets an edit keep its code. A new asset has Id 0, so every
        // existing asset with the same code counts.
        if (codeTaken) return "Asset code '" + a.Code + "' is already in use";

        return null;
    }

    // Residual helpers ---------------------------------------------------
    public static decimal ResidualFromPercent(decimal grossCost, double percent) =>
        Math.Round(grossCost * (decimal)percent / 100m, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// A cost of zero or less gives 0 instead of dividing by zero. Example: residual 1000 on cost
    /// 3000 gives 33.33.
    /// </summary>
    public static double ResidualPercent(decimal grossCost, decimal residualValue) =>
        grossCost <= 0 ? 0 : (double)Math.Round(residualValue / grossCost * 100m, 2);

    /// <summary>
    /// Null defaults are allowed; only the values that are present are range-checked.
    /// </summary>
    public static string? ValidateClass(AssetClass cls)
    {
        if (string.IsNullOrWhiteSpace(cls.Name)) return "Class name is required";
        if (cls.DefaultRatePct != null && (cls.DefaultRatePct < 0 || cls.DefaultRatePct > 100))
            return "Default depreciation rate must be between 0% and 100%";
        if (cls.DefaultUsefulLifeYears != null && cls.DefaultUsefulLifeYears <= 0)
            return "Default useful life must be positive";
        if (cls.DefaultResidualPct != null && (cls.DefaultResidualPct < 0 || cls.DefaultResidualPct > 100))
            return "Default residual % must be between 0 and 100";
        return null;
    }

    // --- Asset CRUD ---

    public void Save(Asset a, bool isNew, object? lockObj = null) => SaveWithAdditions(a, a.Additions, isNew, lockObj);

    /// <summary>
    /// Save an asset and its capital additions atomically. Replaces the additions rows with the
    /// supplied list (used by the edit dialog which round-trips additions through an editor).
    /// </summary>
    public void SaveWithAdditions(Asset a, IReadOnlyList<AssetAddition> additions, bool isNew, object? lockObj = null)
    {
        // Validate against the proposed additions list (so unsaved additions count) without
        // attaching them to the working Asset before we decide to save - we attach below.
        a.Additions = additions.ToList();
        // Validate sees the proposed additions, so unsaved additions count towards the residual,
        // date and opening-WDV checks. If validation fails, nothing is written.
        var error = Validate(a, isNew);
        if (error != null) throw new InvalidOperationException(error);
        // Clear the navigation before saving so that Update does not attach the supplied additions
        // as part of the asset's graph. They are inserted separately at the step below, once the
        // asset has its key.
        a.Additions = new List<AssetAddition>();

        Action action = () =>
        {
            // On any failure mid-save, roll the transaction back and clear the context so the next
            // operation re-reads fresh data rather than receiving a stale view.
            using var tx = _db.Database.BeginTransaction();
            try
            {
                a.UpdatedUtc = DateTime.UtcNow;
                // The old rows are marked for removal before the first save, so additions still
                // tracked from an edit or dispose load are deleted rather than left severed.
                if (!isNew)
                {
                    var existing = _db.AssetAdditions.Where(x => x.AssetId == a.Id).ToList();
                    _db.AssetAdditions.RemoveRange(existing);
                }
                if (isNew) _db.Assets.Add(a); else _db.Assets.Update(a);
                // This first save is needed for new assets: it assigns a.Id, which the addition
                // rows then point to. Both saves share one transaction, so a failure in either
                // leaves nothing behind.
                _db.SaveChanges();
                // Setting Id to 0 makes every addition insert as a new row, even ones that came
                // back from the editor with their old keys. Their old rows were just removed, so
                // the list fully replaces them.
                foreach (var ad in additions) { ad.Id = 0; ad.AssetId = a.Id; _db.AssetAdditions.Add(ad); }
                WriteAudit(isNew ? "AssetCreated" : "AssetUpdated", nameof(Asset), a.Id.ToString(), a.Code);
                _db.SaveChanges();
                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                _db.ChangeTracker.Clear();
                throw;
            }
        };
        // The caller may pass a shared lock object so that saves from several threads run one at a
        // time. With null, no lock is taken.
        if (lockObj != null) lock (lockObj) action(); else action();
    }

    /// <summary>Undo a disposal: pull the asset out of Disposed status, clear the disposal-only fields.</summary>
    public void UndoDisposal(Asset a, object? lockObj = null)
    {
        // Checked before anything is changed, so calling this on an asset that is not disposed
        // leaves it untouched.
        if (a.Status != AssetStatus.Disposed) throw new InvalidOperationException("Asset is not disposed.");
        // The asset is changed in memory before the transaction starts. If the save fails, the
        // object keeps the cleared values even though the change tracker is reset.
        a.Status = AssetStatus.Active;
        a.DisposalDate = null;
        a.SaleProceeds = null;
        a.SoldToName = null;
        a.SoldToGstinPan = null;
        Action action = () =>
        {
            using var tx = _db.Database.BeginTransaction();
            try
            {
                a.UpdatedUtc = DateTime.UtcNow;
                _db.Assets.Update(a);
                WriteAudit("DisposalUndone", nameof(Asset), a.Id.ToString(), a.Code);
                _db.SaveChanges();
                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                _db.ChangeTracker.Clear();
                throw;
            }
        };
        if (lockObj != null) lock (lockObj) action(); else action();
    }

    public void Delete(Asset a, object? lockObj = null)
    {
        Action action = () =>
        {
            // Additions and the audit row go in the same SaveChanges as the asset. A failed save
            // clears the tracker so its removals are not replayed by a later save.
            var additions = _db.AssetAdditions.Where(x => x.AssetId == a.Id).ToList();
            _db.AssetAdditions.RemoveRange(additions);
            _db.Assets.Remove(a);
            WriteAudit("AssetDeleted", nameof(Asset), a.Id.ToString(), a.Code);
            try { _db.SaveChanges(); }
            catch { _db.ChangeTracker.Clear(); throw; }
        };
        if (lockObj != null) lock (lockObj) action(); else action();
    }

    // --- Attachments (PDF documents per asset) ---

    /// <summary>List attachments for an asset (metadata only; bytes are loaded on demand to keep list queries fast).</summary>
    public List<AssetAttachmentMeta> AttachmentsFor(int assetId) =>
        _db.AssetAttachments.AsNoTracking()
            .Where(a => a.AssetId == assetId)
            .OrderBy(a => a.CreatedUtc)
            .Select(a => new AssetAttachmentMeta { Id = a.Id, FileName = a.FileName, SizeBytes = a.SizeBytes, CreatedUtc = a.CreatedUtc })
            .ToList();

    public byte[] AttachmentData(int attachmentId) =>
        _db.AssetAttachments.AsNoTracking().Where(a => a.Id == attachmentId).Select(a => a.Data).First();

    public void AddAttachment(int assetId, string fileName, byte[] data, object? lockObj = null)
    {
        // Reject empty files with a friendly message.
        if (data.Length == 0) throw new InvalidOperationException("File is empty.");
        // With the 25 MB cap, the message reads "25 MB". Size is checked before the signature, so
        // a large non-PDF file gets the size message.
        if (data.Length > MaxAttachmentBytes) throw new InvalidOperationException($"File exceeds the {MaxAttachmentBytes / (1024 * 1024)} MB attachment limit.");
        // Only files starting with the %PDF signature are accepted.
        if (data.Length < 4 || data[0] != (byte)'%' || data[1] != (byte)'P' || data[2] != (byte)'D' || data[3] != (byte)'F')
            throw new InvalidOperationException("Only PDF files can be attached.");

        Action action = () =>
        {
            _db.AssetAttachments.Add(new AssetAttachment
            {
                AssetId = assetId,
                FileName = Path.GetFileName(fileName),
                SizeBytes = data.Length,
                Data = data
            });
            // The audit row is queued here and saved in the same SaveChanges as the attachment.
            WriteAudit("AttachmentAdded", nameof(Asset), assetId.ToString(), Path.GetFileName(fileName));
            _db.SaveChanges();
        };
        if (lockObj != null) lock (lockObj) action(); else action();
    }

    public void RemoveAttachment(int attachmentId, object? lockObj = null)
    {
        Action action = () =>
        {
            var att = _db.AssetAttachments.First(a => a.Id == attachmentId);
            _db.AssetAttachments.Remove(att);
            // FileName and AssetId are read from the tracked row before the save, so the audit row
            // records them.
            WriteAudit("AttachmentRemoved", nameof(Asset), att.AssetId.ToString(), att.FileName);
            _db.SaveChanges();
        };
        if (lockObj != null) lock (lockObj) action(); else action();
    }

    // --- Lookup helpers ---

    public Custodian GetOrCreateCustodian(string name) => GetOrCreate(_db.Custodians, x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase), () => new Custodian { Name = name });
    public AssetClass GetOrCreateClass(string name) => GetOrCreate(_db.AssetClasses, x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase), () => new AssetClass { Name = name, DefaultMethod = DepreciationMethod.WDV });
    public AssetSubClass GetOrCreateSubClass(int assetClassId, string name) =>
        GetOrCreate(_db.AssetSubClasses, x => x.AssetClassId == assetClassId && x.Name.Equals(name, StringComparison.OrdinalIgnoreCase), () => new AssetSubClass { AssetClassId = assetClassId, Name = name });
    public Location GetOrCreateLocation(string name) => GetOrCreate(_db.Locations, x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase), () => new Location { Name = name });

    // Serialise lookup creation across threads: find-then-add is racy otherwise and two callers could
    // insert the same name at once.
    private T GetOrCreate<T>(DbSet<T> set, Func<T, bool> match, Func<T> factory) where T : class
    {
        lock (_getOrCreateLock)
        {
            // AsEnumerable loads the whole table and matches in memory, so the case-insensitive
            // comparison runs in .NET rather than in SQL. The lock is static, so it covers every
            // AssetService instance in this process.
            var existing = set.AsEnumerable().FirstOrDefault(match);
            if (existing != null) return existing;
            var created = factory();
            set.Add(created);
            _db.SaveChanges();
            return created;
        }
    }

    // --- Audit ---
    public void Audit(string action, string entity, string id, string? details = null)
    {
        WriteAudit(action, entity, id, details);
        _db.SaveChanges();
    }

    // Add to the change tracker only; the caller's SaveChanges flushes the row together with the real change.
    private void WriteAudit(string action, string entity, string id, string? details = null)
    {
        // The user recorded is the OS login name of the process, not an application account.
        _db.AuditLogs.Add(new AuditLog
        {
            Action = action,
            Entity = entity,
            EntityId = id,
            Details = details,
            User = Environment.UserName,
        });
    }

    // --- Financial-year helpers for existing assets ---

    public int SuggestLatestFy() => FinancialYear.StartYearOf(DateTime.Today, FyStartMonth());
}
