using FAR.Core.Data;
using FAR.Core.Domain;
using FAR.Core.Services;

namespace FAR.Core.Tests;

public class AssetJobTests : IDisposable
{
    private readonly TempFolder _tmp = new();
    public void Dispose() => _tmp.Dispose();

    [Fact]
    public void SavedAssetIsDepreciatedForItsYear()
    {
        var path = _tmp.File("client.fardb");
        var db = FarFile.Create(path, "Acme");
        var svc = new AssetService(db);
        var building = svc.Classes().Single(c => c.Name == "Building");
        svc.Save(new Asset
        {
            Code = svc.NextAssetCode(building.Id), Name = "Office", AssetClassId = building.Id,
            InvoiceDate = new DateTime(2024, 4, 1), PutToUseDate = new DateTime(2024, 4, 1),
            GrossCost = 600_000m, Method = DepreciationMethod.SLM, UsefulLifeYears = 60,
        }, isNew: true);

        var view = Assert.Single(svc.ComputeForFy(2024));
        Assert.Equal(10_000m, view.Year.DepForYear);
        Assert.Equal("FY 2024-25", view.Year.FyLabel);
        FarFile.Close(db);
        Assert.False(File.Exists(path + "-wal"));
    }
}
