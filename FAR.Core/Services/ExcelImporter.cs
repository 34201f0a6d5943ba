using ClosedXML.Excel;
using FAR.Core.Data;
using FAR.Core.Domain;

namespace FAR.Core.Services;

public class ImportResult
{
    /// <summary>
    /// Imported counts staged rows; when any row is skipped the whole import throws, so a returned
    /// result always has Skipped equal to 0.
    /// </summary>
    public int Imported;
    public int Skipped;
    public List<string> Errors { get; } = new();
}

/// <summary>One row of the dry-run preview shown before an import is committed.</summary>
public class AssetPreviewRow
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Class { get; set; } = "";
    public string PutToUseDate { get; set; } = "";
    public decimal GrossCost { get; set; }
    public string? ValidationError { get; set; }     // null = row will import cleanly
}

/// <summary>
/// Imports assets & openings from .xlsx. Column auto-detection is alias-based (handles the
/// client's "Name of the asset", "Put to Use", "Gross Cost", "opening wdv"); masters (classes /
/// sub-classes stored as text) and locations / custodians are find-or-created by name, so the
/// client never has to keep ID lists in sync. I/O is confined here — FAR.Core stays headless.
/// </summary>
public class ExcelImporter
{
    private readonly FarDbContext _db;
    private readonly AssetService _svc;
    /// <summary>
    /// The AssetService shares this context, so masters it creates and assets staged here go into
    /// one SaveChanges and one transaction.
    /// </summary>
    public ExcelImporter(FarDbContext db) { _db = db; _svc = new AssetService(db); }

    // Canonical field -> header aliases (lower-case). First EXACT match, then longest loose match wins.
    private static readonly Dictionary<string, string[]> FieldAliases = new()
    {
        ["Code"] = new[] { "code", "asset id", "asset no", "tag", "sl no", "sr no", "s.no" },
        ["Name"] = new[] { "name", "description", "particulars", "asset" },
        ["Class"] = new[] { "class", "group", "category", "block", "head" },
        ["SubClass"] = new[] { "sub class", "subclass", "sub-class", "sub category" },
        ["Location"] = new[] { "location", "site", "branch" },
        ["Custodian"] = new[] { "custodian", "user", "employee", "incharge" },
        ["Supplier"] = new[] { "supplier", "vendor", "party", "vendor name" },
        ["VendorGstin"] = new[] { "vendor gst", "gstin", "gst no", "supplier gst" },
        ["VendorState"] = new[] { "vendor state", "supplier state", "vendor's state" },
        ["InvoiceNo"] = new[] { "invoice", "bill no", "bill" },
        ["PurchaseDate"] = new[] { "purchase date", "invoice date", "date of purchase", "purchase" },
        ["PutToUseDate"] = new[] { "put to use", "in use", "capitalit", "capitalis", "capitaliz", "date of use", "installation" },
        ["Quantity"] = new[] { "qty", "quantity", "units", "nos" },
        ["GrossCost"] = new[] { "gross cost", "gross", "opening gross", "original cost", "capitalised" },
        ["ResidualValue"] = new[] { "residual", "salvage", "scrap" },
        ["Method"] = new[] { "method", "slm", "wdv", "basis" },
        ["UsefulLifeYears"] = new[] { "life", "useful" },
        ["DepRatePct"] = new[] { "dep rate", "dep %", "dep%", "depreciation rate", "depreciation %" },
        ["OpeningWdv"] = new[] { "opening wdv", "wdv", "written down" },
        ["OpeningAccumDep"] = new[] { "accumulated", "accum dep", "total dep" },
        ["OpeningAsOnDate"] = new[] { "as on", "as at", "wdv as on" },
    };

    public IReadOnlyDictionary<string, string[]> Aliases => FieldAliases;

    /// <summary>
    /// Proposes a header→field mapping from the file's header row. Each header is tested against
    /// every alias; an exact match wins outright, otherwise the longest loose (containing) match
    /// wins — so "Dep %" never grabs the "Method" column. Returned for user confirmation.
    /// </summary>
    public Dictionary<string, int> DetectMapping(string xlsxPath, int headerRow = 1, string? sheet = null)
    {
        using var wb = new XLWorkbook(xlsxPath);
        var ws = sheet != null ? wb.Worksheet(sheet) : wb.Worksheet(1);
        var map = FieldAliases.Keys.ToDictionary(k => k, _ => 0);
        var headers = ws.Row(headerRow).CellsUsed().ToList();
        var taken = new HashSet<int>();

        foreach (var field in FieldAliases.Keys)
        {
            int bestCol = 0, bestScore = 0;
            foreach (var cell in headers)
            {
                // A column claimed by an earlier field is never offered to later ones, so
                // dictionary order decides ties between fields: Code and Name are tried before
                // Class or GrossCost.
                if (taken.Contains(cell.Address.ColumnNumber)) continue;
                var h = cell.GetString().Trim().ToLowerInvariant();
                if (h.Length == 0) continue;
                // Longest alias first, so the first hit on a header is also its best score for
                // this field.
                foreach (var alias in FieldAliases[field].OrderByDescending(x => x.Length))
                {
                    // Aliases under 4 characters match only exactly; otherwise "tag" would match
                    // "vintage" and "qty" almost any header with that run of letters.
                    if (h == alias || (alias.Length >= 4 && h.Contains(alias)))
                    {
                        // An exact match wins outright; otherwise the score is the alias length, so
                        // "gross cost" (10) beats "gross" (5) across headers. An equal score keeps
                        // the earlier column.
                        int score = h == alias ? int.MaxValue : alias.Length;
                        if (score > bestScore) { bestScore = score; bestCol = cell.Address.ColumnNumber; }
                        break;
                    }
                }
            }
            // A field left at 0 means unmapped, and the parsing helpers read 0 as "no column".
            if (bestCol > 0) { map[field] = bestCol; taken.Add(bestCol); }
        }
        return map;
    }

    public List<string> SheetNames(string xlsxPath)
    {
        using var wb = new XLWorkbook(xlsxPath);
        return wb.Worksheets.Select(w => w.Name).ToList();
    }

    /// <summary>Dry run: parses every data row and reports what would import, without writing anything.</summary>
    public List<AssetPreviewRow> Preview(string xlsxPath, Dictionary<string, int> map, int headerRow = 1, string? sheet = null)
    {
        var rows = new List<AssetPreviewRow>();
        using var wb = new XLWorkbook(xlsxPath);
        var ws = sheet != null ? wb.Worksheet(sheet) : wb.Worksheet(1);
        // An empty sheet yields headerRow, so the loop never runs.
        int lastRow = ws.LastRowUsed()?.RowNumber() ?? headerRow;
        int autoCode = 1;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (int r = headerRow + 1; r <= lastRow; r++)
        {
            // createMasters false means nothing is added to the database; unknown locations,
            // custodians and sub-classes resolve to null, and an unknown class falls back to an
            // existing one.
            if (!TryParseRow(ws, r, map, ref autoCode, seen, createMasters: false, out var asset, out var reason, out var code, out var cls))
            {
                if (reason != null)   // blank rows are skipped silently, not previewed
                    rows.Add(new AssetPreviewRow { Code = code, ValidationError = reason });
                continue;
            }
            // Validation runs only after parsing succeeds; rows rejected during parsing carry only
            // their code.
            var err = _svc.Validate(asset!, isNew: true);
            rows.Add(new AssetPreviewRow
            {
                Code = asset!.Code, Name = asset.Name, Class = cls,
                GrossCost = asset.GrossCost,
                PutToUseDate = asset.PutToUseDate.ToString("dd-MM-yyyy"),
                ValidationError = err
            });
        }
        return rows;
    }

    /// <summary>
    /// Commits an import atomically: if ANY row fails validation, nothing is written
    /// (resolve the preview errors and retry).
    /// </summary>
    public ImportResult Import(string xlsxPath, Dictionary<string, int> map, int headerRow = 1,
        string? sheet = null)
    {
        var result = new ImportResult();
        using var wb = new XLWorkbook(xlsxPath);
        var ws = sheet != null ? wb.Worksheet(sheet) : wb.Worksheet(1);
        int lastRow = ws.LastRowUsed()?.RowNumber() ?? headerRow;
        int autoCode = 1;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Masters created while parsing are part of this transaction, so a rollback removes them
        // together with the assets.
        using var tx = _db.Database.BeginTransaction();
        try
        {
            for (int r = headerRow + 1; r <= lastRow; r++)
            {
                try
                {
                    if (!TryParseRow(ws, r, map, ref autoCode, seen, createMasters: true, out var a, out var reason, out _, out _))
                    {
                        if (reason != null) { result.Errors.Add($"Row {r}: {reason}"); result.Skipped++; }
                        continue;
                    }
                    var err = _svc.Validate(a!, isNew: true);
                    // Failures are counted and the loop keeps going so that every bad row is
                    // reported before the abort.
                    if (err != null) { result.Errors.Add($"Row {r}: {err}"); result.Skipped++; continue; }
                    _db.Assets.Add(a!);
                    result.Imported++;
                }
                catch (Exception ex) { result.Errors.Add($"Row {r}: {ex.Message}"); result.Skipped++; }
            }

            // All-or-nothing: one bad row throws here, and the catch below rolls back everything,
            // including masters already created.
            if (result.Skipped > 0)
                throw new InvalidOperationException(
                    $"Import aborted: {result.Skipped} row(s) had errors. No assets were imported.");

            _svc.Audit("ExcelImport", "Asset", "-",
                $"{result.Imported} imported from {Path.GetFileName(xlsxPath)}");
            // Assets and the audit entry reach the database only here, inside the open
            // transaction.
            _db.SaveChanges();
            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            _db.ChangeTracker.Clear();   // drop the staged-but-unsaved rows so a retry starts clean
            throw;
        }
        return result;
    }

    /// <returns>
    /// true + a built Asset on success; false + a reason when the row is skipped. A false return
    /// with a NULL reason means "blank row — ignore silently"; with a REASON it is a real problem
    /// that must be reported. This distinction is what keeps a single mis-detected date from being
    /// hidden among blank-row skips.
    /// </returns>
    private bool TryParseRow(IXLWorksheet ws, int r, Dictionary<string, int> map, ref int autoCode,
        HashSet<string> seenCodes, bool createMasters, out Asset? asset, out string? error, out string code, out string className)
    {
        asset = null; error = null; code = ""; className = "";

        // An unmapped field reads as "", which the callers treat as blank.
        string Text(string f) => map.TryGetValue(f, out var c) && c > 0 ? ws.Cell(r, c).GetString().Trim() : "";
        // Unparseable or missing money reads as 0, so a bad gross cost fails the positive check
        // below.
        decimal Money(string f) => TryMoney(Text(f), out var v) ? v : 0m;
        double? Num(string f) => double.TryParse(Clean(Text(f)), out var v) ? v : null;

        // A genuine Excel date is taken as is; text is parsed in the current culture.
        // Returns null when unmapped or unparseable.
        DateTime? Date(string f)
        {
            if (!map.TryGetValue(f, out var c) || c <= 0) return null;
            var cell = ws.Cell(r, c);
            if (cell.DataType == XLDataType.DateTime) return cell.GetDateTime();
            // Text dates follow the current culture, so "03/04/2025" may read as 3 April or 4
            // March depending on the machine.
            return DateTime.TryParse(cell.GetString().Trim(), out var dt) ? dt : null;
        }

        // Optional amount: null when unmapped, empty or unparseable.
        decimal? OptMoney(string f)
        {
            if (!map.TryGetValue(f, out var c) || c <= 0) return null;
            var cell = ws.Cell(r, c);
            if (cell.IsEmpty()) return null;
            var s = cell.GetString().Trim();
            if (s.Length == 0) return null;
            return TryMoney(s, out var v) ? v : null;
        }

        var name = Text("Name");
        code = Text("Code");
        if (name.Length == 0 && code.Length == 0) return false;   // genuinely blank row — skip silently
        // Auto codes count only rows with a blank code, e.g. IMP-0001, IMP-0002; they can collide
        // with a real code later in the file, and that later row is then reported as a duplicate.
        if (code.Length == 0) code = $"IMP-{autoCode++:D4}";
        // Codes are compared without regard to case, so "fa-1" and "FA-1" count as duplicates.
        if (!seenCodes.Add(code)) { error = $"Duplicate code '{code}' in this file"; return false; }

        // Purchase date stands in when put-to-use is missing or unparseable.
        var putToUse = Date("PutToUseDate") ?? Date("PurchaseDate");
        if (putToUse == null) { error = "Missing or invalid put-to-use / purchase date"; return false; }

        var gross = Money("GrossCost");
        if (gross <= 0m) { error = "Gross cost must be positive"; return false; }

        className = Text("Class");
        var clsName = className.Length > 0 ? className : "Uncategorised";
        // The fallback name "Uncategorised" is created on import, but in preview it is only looked
        // up.
        var cls = createMasters ? _svc.GetOrCreateClass(clsName) : ResolveExistingClass(clsName);

        var a = new Asset { Code = code };
        a.Name = name.Length > 0 ? name : code;
        a.AssetClassId = cls!.Id;
        a.Supplier = NullIfEmpty(Text("Supplier"));
        a.VendorGstin = NullIfEmpty(Text("VendorGstin"));
        a.VendorState = NullIfEmpty(Text("VendorState"));
        a.InvoiceNo = NullIfEmpty(Text("InvoiceNo"));
        // With no purchase date the invoice date equals put-to-use.
        a.InvoiceDate = Date("PurchaseDate") ?? putToUse.Value;
        a.PutToUseDate = putToUse.Value;
        a.Quantity = Num("Quantity") ?? 1;
        a.GrossCost = gross;
        a.ResidualValue = Money("ResidualValue");
        // Matching is by substring: "WDV (reducing)" gives WDV, and anything unrecognised gives
        // the class default.
        a.Method = ParseMethod(Text("Method"), cls.DefaultMethod);
        a.UsefulLifeYears = Num("UsefulLifeYears") ?? cls.DefaultUsefulLifeYears;
        a.DepRatePct = Num("DepRatePct") ?? cls.DefaultRatePct;
        // Opening figures stay null when absent, unlike ResidualValue, which becomes 0.
        a.OpeningWdv = OptMoney("OpeningWdv");
        a.OpeningAccumDep = OptMoney("OpeningAccumDep");
        a.OpeningAsOnDate = Date("OpeningAsOnDate");
        asset = a;

        var locName = Text("Location");
        if (locName.Length > 0)
            asset.LocationId = createMasters
                ? _svc.GetOrCreateLocation(locName).Id
                : _db.Locations.AsEnumerable().FirstOrDefault(l => l.Name.Equals(locName, StringComparison.OrdinalIgnoreCase))?.Id;
        var custName = Text("Custodian");
        if (custName.Length > 0)
            asset.CustodianId = createMasters
                ? _svc.GetOrCreateCustodian(custName).Id
                : _db.Custodians.AsEnumerable().FirstOrDefault(c => c.Name.Equals(custName, StringComparison.OrdinalIgnoreCase))?.Id;

        var subName = Text("SubClass");
        if (subName.Length > 0)
        {
            // Sub-classes are looked up within the resolved class, so one name can exist under
            // several classes.
            if (createMasters) asset.AssetSubClassId = _svc.GetOrCreateSubClass(cls.Id, subName).Id;
            else asset.AssetSubClassId = _db.AssetSubClasses.AsEnumerable()
                .FirstOrDefault(s => s.AssetClassId == cls.Id && s.Name.Equals(subName, StringComparison.OrdinalIgnoreCase))?.Id;
        }
        return true;
    }

    /// <summary>
    /// Dry-run path: the workbook's classes are treated as class NAMES only, never as Id keys.
    /// An unknown class falls back to the default instead of being auto-created.
    /// </summary>
    private AssetClass ResolveExistingClass(string name)
        => _db.AssetClasses.AsEnumerable().FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
           ?? _db.AssetClasses.AsEnumerable().FirstOrDefault(c => c.Name.Equals("Uncategorised", StringComparison.OrdinalIgnoreCase))
           ?? _db.AssetClasses.AsEnumerable().First();

    private static DepreciationMethod ParseMethod(string s, DepreciationMethod fallback)
    {
        s = s.ToLowerInvariant();
        if (s.Contains("slm") || s.Contains("straight")) return DepreciationMethod.SLM;
        if (s.Contains("wdv") || s.Contains("written") || s.Contains("reduc")) return DepreciationMethod.WDV;
        return fallback;
    }

    private static string Clean(string s) =>
        s.Replace(",", "").Replace("%", "").Replace("₹", "").Replace("Rs", "",
         StringComparison.OrdinalIgnoreCase).Trim();

    private static bool TryMoney(string s, out decimal v)
        => decimal.TryParse(Clean(s), out v);

    private static string? NullIfEmpty(string s) => s.Length == 0 ? null : s;
}
