/*
 * Gives each test its own client file, created in the constructor and closed in Dispose. Masters,
 * class defaults and profile fields are saved through that writable context, then reread from a
 * read-only open of the same file. Also checks the messages from ValidateClass, and that changing
 * the year start month moves assets into different year windows.
 */
using FAR.Core.Data;
using FAR.Core.Domain;
using FAR.Core.Services;

namespace FAR.Core.Tests;

/// <summary>Jobs 16 and 17: masters and settings, saved the way MastersWindow and SettingsWindow save
/// them on the session's context.</summary>
public class SetupTests : IDisposable
{
    private readonly TempFolder _tmp = new();
    private readonly string _path;
    private readonly FarDbContext _db;
    private readonly AssetService _svc;

    public SetupTests()
    {
        _path = _tmp.File("client.fardb");
        // xUnit constructs the class anew for each test, so every test gets a fresh file.
        _db = FarFile.Create(_path, "Acme");
        _svc = new AssetService(_db);
    }

    public void Dispose()
    {
        FarFile.Close(_db);
        _tmp.Dispose();
    }

    [Fact]
    public void MastersAreSavedOnTheSessionContext()
    {
        _db.AssetClasses.Add(new AssetClass { Name = "Land" });
        // Saved first so Land receives its generated Id before the sub-class refers to it.
        _db.SaveChanges();
        var land = _svc.Classes().Single(c => c.Name == "Land");
        _db.AssetSubClasses.Add(new AssetSubClass { Name = "Freehold", AssetClassId = land.Id });
        _db.Locations.Add(new Location { Name = "Pune" });
        _db.SaveChanges();

        // These edits are on tracked entities and are not written until the SaveChanges below,
        // which also saves the profile's ledger.
        land.DefaultMethod = DepreciationMethod.WDV; land.DefaultRatePct = 5; land.AssetLedger = "Land A/c";
        Assert.Null(AssetService.ValidateClass(land));
        var p = _svc.Profile();
        p.BankClearingLedger = "HDFC Bank";
        _db.SaveChanges();
        Assert.Equal("Freehold", Assert.Single(_svc.SubClasses(land.Id)).Name);
        Assert.Equal("Pune", Assert.Single(_svc.Locations()).Name);

        // Opened while the writable context is still open; the values must come back from the file
        // itself.
        using var ro = FarFile.OpenReadOnly(_path);
        Assert.Equal(("Land A/c", 5d), ro.AssetClasses.Where(c => c.Name == "Land").Select(c => ValueTuple.Create(c.AssetLedger, c.DefaultRatePct!.Value)).Single());
        Assert.Equal("HDFC Bank", ro.CompanyProfile.Single().BankClearingLedger);
    }

    [Theory]
    [InlineData("", null, null, "Class name is required")]
    [InlineData("X", 101d, null, "Default depreciation rate must be between 0% and 100%")]
    [InlineData("X", null, 0d, "Default useful life must be positive")]
    public void ClassRulesAreCheckedBeforeMastersAreSaved(string name, double? rate, double? life, string message) =>
        Assert.Equal(message, AssetService.ValidateClass(new AssetClass { Name = name, DefaultRatePct = rate, DefaultUsefulLifeYears = life }));

    [Fact]
    public void ProfileChangesAndTheYearStartMonthReshapeTheYears()
    {
        _svc.Save(new Asset { Code = "FA-0001", Name = "Desk", AssetClassId = _svc.Classes()[0].Id, PutToUseDate = new(2024, 1, 10), InvoiceDate = new(2024, 1, 10), GrossCost = 12_000m, Method = DepreciationMethod.SLM, UsefulLifeYears = 1 }, true);
        // With the file's starting year settings, the desk falls in FY 2023-24.
        Assert.Equal("FY 2023-24", Assert.Single(_svc.ComputeForFy(2023)).Year.FyLabel);

        var p = _svc.Profile();
        // A start month of 1 turns each financial year into a calendar year.
        p.City = "Nagpur"; p.FinancialYearStartMonth = 1; p.BrandPrimaryColor = "#000000";
        _db.SaveChanges();

        using var ro = FarFile.OpenReadOnly(_path);
        var svc = new AssetService(ro);
        Assert.Equal(("Nagpur", "#000000"), (svc.Profile().City, svc.Profile().BrandPrimaryColor));
        // Under calendar years nothing falls in 2023 any more; the asset moves to the 2024 year.
        Assert.Empty(svc.ComputeForFy(2023));
        var y = Assert.Single(svc.ComputeForFy(2024)).Year;
        Assert.Equal(("01 Jan 2024 – 31 Dec 2024", 11_704.92m), (y.FyLabel, Math.Round(y.DepForYear, 2)));   // 12,000 x 357/366
    }
}
