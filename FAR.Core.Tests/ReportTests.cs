/*
 * Exercises each Excel export against one client that the ReportClient fixture builds once for the
 * whole class. The fixture saves three assets through AssetService, closes the file, then computes
 * the FY 2024 views from a read-only reopen. Each test writes its workbook into the fixture's temp
 * folder and reopens it with ClosedXML. It then finds rows by the text in a key column and
 * compares cells with figures recomputed from the same views. The journal test builds its plan
 * from the file and checks both the plan's balance and the exported sheets.
 */
using ClosedXML.Excel;
using FAR.Core.Data;
using FAR.Core.Domain;
using FAR.Core.Services;

namespace FAR.Core.Tests;

/// <summary>A client with a plant asset and a later addition, a software licence (intangible) and a
/// vehicle sold in FY 2024-25; the views are what ClientSession.GetViewsAsync hands ReportsPage.</summary>
public sealed class ReportClient : IDisposable
{
    /// <summary>
    /// Owns the scratch folder; Dispose deletes it, together with every workbook the tests wrote
    /// into it.
    /// </summary>
    public TempFolder Tmp { get; } = new();
    public string Path { get; }
    public List<AssetView> Views { get; }
    public const int Fy = 2024;

    public ReportClient()
    {
        Path = Tmp.File("client.fardb");
        var db = FarFile.Create(Path, "Acme");
        var svc = new AssetService(db);
        // Looks up a class id by name among the classes a new file starts with. Single throws if
        // the name is absent or appears twice.
        int Cls(string n) => svc.Classes().Single(c => c.Name == n).Id;
        // Cost of 100,000 plus the 10,000 addition gives the plant a closing gross of 110,000 in
        // the schedules.
        var plant = new Asset { Code = "PM-0001", Name = "Lathe", AssetClassId = Cls("Plant & Machinery"), PutToUseDate = new(2024, 4, 1), InvoiceDate = new(2024, 4, 1), GrossCost = 100_000m, Method = DepreciationMethod.WDV, DepRatePct = 15 };
        plant.Additions.Add(new AssetAddition { Date = new(2024, 10, 1), Amount = 10_000m, Description = "Motor" });
        svc.Save(plant, true);
        svc.Save(new Asset { Code = "SL-0001", Name = "ERP licence", AssetClassId = Cls("Software & Licenses"), PutToUseDate = new(2024, 4, 1), InvoiceDate = new(2024, 4, 1), GrossCost = 90_000m, Method = DepreciationMethod.SLM, UsefulLifeYears = 3 }, true);
        // The van was put to use in the previous year and disposed of within FY 2024 for 350,000.
        // It therefore carries depreciation up to disposal, a profit or loss, and nothing in
        // closing gross.
        svc.Save(new Asset { Code = "VEHI-0001", Name = "Van", AssetClassId = Cls("Vehicles"), PutToUseDate = new(2023, 4, 1), InvoiceDate = new(2023, 4, 1), GrossCost = 500_000m, Method = DepreciationMethod.WDV, DepRatePct = 15,
            Status = AssetStatus.Disposed, DisposalDate = new(2024, 9, 30), SaleProceeds = 350_000m, SoldToName = "Dealer" }, true);
        // The writable context is closed before the read-only open, so the views reflect what
        // reached the file rather than objects tracked in memory.
        FarFile.Close(db);
        using var ro = FarFile.OpenReadOnly(Path);
        Views = new AssetService(ro).ComputeForFy(Fy);
    }

    /// <summary>
    /// Throws unless exactly one view has the code.
    /// </summary>
    public AssetView View(string code) => Views.Single(v => v.Code == code);

    public void Dispose() => Tmp.Dispose();
}

/// <summary>Job 14: every export ReportsPage offers, opened again to check a figure.</summary>
public class ReportTests(ReportClient c) : IClassFixture<ReportClient>
{
    private const string Label = "FY 2024-25";

    /// <summary>
    /// Reads only the first worksheet; the workbook object is not disposed here.
    /// </summary>
    private static IXLWorksheet Open(string path) => new XLWorkbook(path).Worksheet(1);

    /// <summary>
    /// Returns the first used row whose cell in col holds exactly this text. First throws if no row
    /// matches, which fails the test without an assertion message.
    /// </summary>
    private static IXLRow Row(IXLWorksheet ws, string text, int col = 1) =>
        ws.RowsUsed().First(r => r.Cell(col).GetString() == text);

    private static double Num(IXLCell cell) => cell.Value.GetNumber();

    private string Out(string name) => c.Tmp.File(name + ".xlsx");

    [Fact]
    public void DashboardAndRegisterTotalsAddUpTheShownViews()
    {
        // Totals is given a null context, so this test relies on it summing only the views passed
        // in.
        var svc = new AssetService(null!);
        var t = svc.Totals(c.Views);
        // 110,000 (plant with addition) + 90,000 (licence) + 500,000 (van) = 700,000.
        Assert.Equal((3, 700_000m), (t.Count, t.ClosingGross));   // a sale year's row still carries the gross it removes
        Assert.Equal(c.Views.Sum(v => v.Year.ClosingWdv), t.ClosingWdv);
        var intangible = svc.Totals(c.Views.Where(v => v.IsIntangible));
        // The licence is 90,000 straight line over 3 years: 30,000 for a full year, leaving
        // 60,000.
        Assert.Equal((1, 30_000m, 60_000m), (intangible.Count, intangible.DepForYear, intangible.ClosingWdv));
        using var ro = FarFile.OpenReadOnly(c.Path);
        var rollUp = new AssetService(ro).ComputeTotalsForFy(ReportClient.Fy);
        // Only count, depreciation and sale profit are compared with the roll-up computed straight
        // from the file.
        Assert.Equal((t.Count, t.DepForYear, t.ProfitLossOnSale), (rollUp.Count, rollUp.DepForYear, rollUp.ProfitLossOnSale));
    }

    [Fact]
    public void FarScheduleInLakhsEndsWithAGrandTotal()
    {
        var path = Out("far");
        FarExporter.ExportFar(path, "Acme", ReportClient.Fy, 4, c.Views, new AssetService(null!).Totals(c.Views), AmountUnit.Lakhs);
        var ws = Open(path);
        Assert.Equal("(Amount in ₹ lakhs)", ws.Cell(4, 1).GetString());
        // The grand total label is looked up in column 9. Its depreciation in column 15 must equal
        // the views' total scaled to lakhs and use the Indian-grouped two-decimal format.
        var total = Row(ws, "GRAND TOTAL", 9);
        var dep = c.Views.Sum(v => v.Year.DepForYear);
        Assert.Equal((double)ReportFormat.Scale(dep, AmountUnit.Lakhs), Num(total.Cell(15)));
        Assert.Equal("#,##,##0.00", total.Cell(15).Style.NumberFormat.Format);
        Assert.Equal(0d, Num(Row(ws, "VEHI-0001").Cell(13)));   // sold: nothing left in closing gross
    }

    [Fact]
    public void AssetRegisterListsEveryAsset()
    {
        var path = Out("register");
        FarExporter.ExportAssetRegister(path, "Acme", Label, c.Views, AmountUnit.Thousands);
        var ws = Open(path);
        var van = Row(ws, "VEHI-0001");
        Assert.Equal(("Van", "Vehicles", "Disposed"), (van.Cell(2).GetString(), van.Cell(3).GetString(), van.Cell(20).GetString()));
        // In thousands, the van's 500,000 gross appears as 500.
        Assert.Equal(500d, Num(van.Cell(18)));
        Assert.Equal("Intangible", Row(ws, "SL-0001").Cell(4).GetString());
    }

    [Fact]
    public void ScheduleIiiHorizontalHasOneRowPerClass()
    {
        var path = Out("sch3h");
        FarExporter.ExportScheduleIiiPpe(path, "Acme", Label, c.Views);
        var ws = Open(path);
        var plant = Row(ws, "Plant & Machinery");
        // This export takes no unit argument, so the figure is compared to two decimals.
        Assert.Equal((double)Math.Round(c.View("PM-0001").Year.DepForYear, 2), Num(plant.Cell(7)), 2);
        // The plant's cost with its addition is read from column 5; the van, acquired in an
        // earlier year, is read from column 4.
        Assert.Equal(110_000d, Num(plant.Cell(5)));
        Assert.Equal(500_000d, Num(Row(ws, "Vehicles").Cell(4)));
        Assert.Equal(30_000d, Num(Row(ws, "Software & Licenses").Cell(7)));
    }

    [Fact]
    public void ScheduleIiiVerticalHasOneColumnPerClass()
    {
        var path = Out("sch3v");
        FarExporter.ExportScheduleIiiPpeVertical(path, "Acme", Label, c.Views, AmountUnit.RupeesRounded);
        var ws = Open(path);
        var header = Row(ws, "Particulars");
        // The class column is located from the header row by its text, so the test does not depend
        // on the order of class columns.
        int col = header.CellsUsed().First(x => x.GetString() == "Vehicles").Address.ColumnNumber;
        var dep = Row(ws, "Depreciation for the year");
        // RupeesRounded, so the cell is compared with the view's depreciation rounded to whole
        // rupees.
        Assert.Equal((double)Math.Round(c.View("VEHI-0001").Year.DepForYear, 0), Num(dep.Cell(col)));
    }

    [Fact]
    public void ScheduleIiiItemwiseHasOneRowPerAsset()
    {
        var path = Out("sch3i");
        FarExporter.ExportScheduleIiiPpeItemwise(path, "Acme", Label, c.Views);
        // In this layout asset codes sit in column 3.
        var van = Row(Open(path), "VEHI-0001", 3);
        var y = c.View("VEHI-0001").Year;
        Assert.Equal((double)y.ClosingGross, Num(van.Cell(6)));
        Assert.Equal((double)Math.Round(y.ClosingAccumDep, 2), Num(van.Cell(10)), 2);
        // Nothing is left in column 13 for the sold van.
        Assert.Equal(0d, Num(van.Cell(13)), 2);
    }

    [Fact]
    public void AdditionsListNewAssetsAndCapitalAdditionsOfTheYear()
    {
        var path = Out("additions");
        FarExporter.ExportAdditions(path, "Acme", Label, ReportClient.Fy, 4, c.Views);
        var ws = Open(path);
        // Skips the first two rows and blank cells; the first remaining value is a header, which
        // Skip(1) below drops.
        var kinds = ws.RowsUsed().Skip(2).Select(r => r.Cell(4).GetString()).Where(k => k.Length > 0).ToList();
        // Plant and licence are new this year and the plant's motor is a capital addition; the van
        // came in an earlier year, so it is absent.
        Assert.Equal(["New asset", "New asset", "Capital addition"], kinds.Skip(1));
        // 100,000 + 90,000 + 10,000 = 200,000.
        Assert.Equal(200_000d, Num(Row(ws, "TOTAL", 11).Cell(12)));
    }

    [Fact]
    public void DisposalsShowWdvAtSaleAndProfit()
    {
        var path = Out("disposals");
        FarExporter.ExportDisposals(path, "Acme", Label, c.Views);
        var van = Row(Open(path), "VEHI-0001");
        var y = c.View("VEHI-0001").Year;
        Assert.Equal(("Dealer", 350_000d), (van.Cell(6).GetString(), Num(van.Cell(9))));
        Assert.Equal((double)Math.Round(y.ProfitLossOnSale, 2), Num(van.Cell(10)), 2);
        // Column 8 plus the profit in column 10 must equal the 350,000 proceeds, to two decimals.
        Assert.Equal(350_000d - Num(van.Cell(10)), Num(van.Cell(8)), 2);
    }

    [Fact]
    public void JournalPlanIsBalancedAndExported()
    {
        JournalPlan plan;
        using (var ro = FarFile.OpenReadOnly(c.Path))
            plan = new AssetService(ro).BuildJournalForFy(ReportClient.Fy);

        Assert.Equal(12, plan.MonthEndDepreciation.Count);
        var all = plan.MonthEndDepreciation.Append(plan.YearEndDepreciation!).Concat(plan.Disposals).Concat(plan.Additions).ToList();
        Assert.All(all, e => Assert.True(e.IsBalanced, e.Title));
        // The year-end debit may differ from the views' depreciation by at most 0.05, leaving room
        // for rounding of posted amounts.
        Assert.InRange(plan.YearEndDepreciation!.TotalDebit - c.Views.Sum(v => v.Year.DepForYear), -0.05m, 0.05m);
        // The twelve month-end entries must add up to the year-end debit exactly.
        Assert.Equal(plan.YearEndDepreciation.TotalDebit, plan.MonthEndDepreciation.Sum(e => e.TotalDebit));
        Assert.Equal(350_000m, Assert.Single(plan.Disposals).Lines.Single(l => l.Ledger == "Bank / Clearing A/c").Debit);
        // Order expected: plant cost, its addition, then the licence.
        Assert.Equal([100_000m, 10_000m, 90_000m], plan.Additions.Select(e => e.TotalDebit));

        var path = Out("journal");
        JournalExporter.Export(path, "Acme", ReportClient.Fy, 4, plan);
        using var wb = new XLWorkbook(path);
        Assert.Equal(["Monthly Postings", "Year-end & Events"], wb.Worksheets.Select(w => w.Name));
        // Rows after row 4 hold the entry lines; columns 5 and 6, with blanks counted as zero,
        // must sum to the same total.
        var events = wb.Worksheet(2).RowsUsed().Where(r => r.RowNumber() > 4).ToList();
        Assert.Equal(events.Sum(r => r.Cell(5).IsEmpty() ? 0 : Num(r.Cell(5))), events.Sum(r => r.Cell(6).IsEmpty() ? 0 : Num(r.Cell(6))), 2);
        // Expects some bank ledger row with a value in column 6 whose ledger cell is indented one
        // level.
        Assert.Contains(events, r => !r.Cell(6).IsEmpty() && r.Cell(4).GetString() == "Bank / Clearing A/c" && r.Cell(4).Style.Alignment.Indent == 1);
    }
}
