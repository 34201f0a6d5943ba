/*
 * Tests the Excel importer on a fresh client file per test. It covers the generated template,
 * header mapping, preview and import, and the rule that an import is all or nothing. DetectMapping
 * maps each recognised field to a 1-based column number. Preview validates rows without writing.
 * Import either writes every row and an audit entry, or throws and leaves the file as it was.
 */
using ClosedXML.Excel;
using FAR.Core.Data;
using FAR.Core.Services;
using Microsoft.EntityFrameworkCore;

namespace FAR.Core.Tests;

/// <summary>Job 13: template, mapping, preview and import, as ImportWindow runs them on the session's context.</summary>
public class ImportTests : IDisposable
{
    private readonly TempFolder _tmp = new();
    private readonly FarDbContext _db;
    private readonly ExcelImporter _imp;

    public ImportTests()
    {
        _db = FarFile.Create(_tmp.File("client.fardb"), "Acme");
        _imp = new ExcelImporter(_db);
    }

    public void Dispose()
    {
        FarFile.Close(_db);
        _tmp.Dispose();
    }

    private string Template()
    {
        var path = _tmp.File(ExcelImportTemplate.FileName);
        ExcelImportTemplate.Write(path);
        return path;
    }

    [Fact]
    public void TemplateIsMappedPreviewedAndImported()
    {
        var path = Template();
        var sheet = Assert.Single(_imp.SheetNames(path));
        var map = _imp.DetectMapping(path, 1, sheet);
        // Every field the template's header row carries must map to a column.
        Assert.All(map, kv => Assert.True(kv.Value > 0, kv.Key + " is unmapped"));

        var row = Assert.Single(_imp.Preview(path, map, 1, sheet));
        Assert.Equal(("FA-0001", "Sample laptop", 75_000m, null), (row.Code, row.Name, row.GrossCost, row.ValidationError));
        // Preview writes nothing, so the location named in the sample row does not exist yet.
        Assert.Empty(_db.Locations);

        Assert.Equal(1, _imp.Import(path, map, 1, sheet).Imported);
        var a = _db.Assets.AsNoTracking().Include(x => x.AssetSubClass).Single();
        Assert.Equal(("Laptops", 40d, new DateTime(2025, 4, 20)), (a.AssetSubClass!.Name, a.DepRatePct!.Value, a.PutToUseDate));
        // The import created that location and linked the asset to it.
        Assert.Equal("Head Office", _db.Locations.Single(l => l.Id == a.LocationId).Name);
        Assert.Contains(_db.AuditLogs, l => l.Action == "ExcelImport");
    }

    [Fact]
    public void OneBadRowImportsNothing()
    {
        var path = Template();
        using (var wb = new XLWorkbook(path))
        {
            var ws = wb.Worksheet(1);
            // Row 3 adds a second data row below the template's sample row; the zero written in
            // column 14 is what fails validation.
            ws.Cell(3, 2).Value = "Broken chair";
            ws.Cell(3, 12).Value = new DateTime(2025, 5, 1);
            ws.Cell(3, 14).Value = 0;
            wb.Save();
        }
        var map = _imp.DetectMapping(path);

        var preview = _imp.Preview(path, map);
        // The sample row passes and only the added row fails.
        Assert.Equal([null, "Gross cost must be positive"], preview.Select(p => p.ValidationError));
        var ex = Assert.Throws<InvalidOperationException>(() => _imp.Import(path, map));
        Assert.StartsWith("Import aborted: 1 row(s)", ex.Message);
        Assert.Empty(_db.Assets.AsNoTracking());
        // No location is left either, so nothing from the valid row survives the aborted import.
        Assert.Empty(_db.Locations.AsNoTracking());
    }

    [Fact]
    public void HeadersAreMappedByAliasLongestMatchFirst()
    {
        Dictionary<string, int> Map(params string[] heads)
        {
            // Each call rewrites the same file, so a map reflects only the latest headers.
            var path = _tmp.File("client-sheet.xlsx");
            using (var wb = new XLWorkbook())
            {
                var ws = wb.AddWorksheet("FAR");
                for (int i = 0; i < heads.Length; i++) ws.Cell(1, i + 1).Value = heads[i];
                wb.SaveAs(path);
            }
            return _imp.DetectMapping(path);
        }
        var map = Map("Sr No", "Particulars", "Block", "Date of Purchase", "Put to use date", "Original Cost", "Dep %", "Method", "Vintage", "Qty");
        Assert.Equal((1, 2, 3, 4, 5, 6, 7, 8, 10),
            (map["Code"], map["Name"], map["Class"], map["PurchaseDate"], map["PutToUseDate"], map["GrossCost"], map["DepRatePct"], map["Method"], map["Quantity"]));
        // Column 9, Vintage, matches no field.
        Assert.DoesNotContain(9, map.Values);

        // An exact header beats a longer alias found inside another one.
        map = Map("Asset Class", "Name");
        Assert.Equal((2, 1), (map["Name"], map["Class"]));
    }
}
