/*
 * Checks the depreciation calculator directly on in-memory assets, with no database and with an
 * April year start. Slm and Wdv build minimal assets. Year takes one year's snapshot and assumes
 * it exists; Dep rounds that year's charge to two places for comparison with hand-worked figures.
 * The cases cover straight-line by life or by rate, written-down value with additions, seeded
 * opening balances, the cap at cost less residual, the disposal year, the monthly split, and
 * financial-year arithmetic.
 */
using FAR.Core.Depreciation;
using FAR.Core.Domain;

namespace FAR.Core.Tests;

/// <summary>The engine every job's figures come from (April year start throughout).</summary>
public class DepreciationTests
{
    private static Asset Slm(DateTime put, decimal cost, double? life, double? rate = null, decimal residual = 0m) =>
        new() { PutToUseDate = put, GrossCost = cost, ResidualValue = residual, Method = DepreciationMethod.SLM, UsefulLifeYears = life, DepRatePct = rate };

    private static Asset Wdv(DateTime put, decimal cost, double rate) =>
        new() { PutToUseDate = put, GrossCost = cost, Method = DepreciationMethod.WDV, DepRatePct = rate };

    /// <summary>
    /// The null-forgiving operator only silences the compiler; a year with no snapshot comes back
    /// null, and Dep then throws on it.
    /// </summary>
    private static YearRow Year(Asset a, int fy) => DepreciationCalculator.SnapshotForYear(a, a.Additions, 4, fy)!;

    private static decimal Dep(Asset a, int fy) => Math.Round(Year(a, fy).DepForYear, 2);

    [Fact]
    public void StraightLineByLifeOrByRateIsProRataByDays()
    {
        // Cost less residual over the life; a full year even in a 366-day year.
        var byLife = Slm(new(2023, 4, 1), 100_000m, life: 5, residual: 10_000m);
        // (100,000 − 10,000) / 5 = 18,000, both in FY 2023, which includes February 2024 and has
        // 366 days, and in FY 2024.
        Assert.Equal(18_000m, Dep(byLife, 2023));
        // In the next two cases, 100,000 × 10 % × 182/365 = 4,986.30, and a 5-year life gives
        // 100,000 / 5 = 20,000 where a 50 % rate would give 50,000.
        Assert.Equal(18_000m, Dep(byLife, 2024));
        // No life: the rate applies, for the 182 days from 1 October.
        Assert.Equal(4_986.30m, Dep(Slm(new(2024, 10, 1), 100_000m, life: null, rate: 10), 2024));
        // Both set: the life wins.
        Assert.Equal(20_000m, Dep(Slm(new(2024, 4, 1), 100_000m, life: 5, rate: 50), 2024));
    }

    [Fact]
    public void WrittenDownValueChargesTheOpeningWdvAndEachAdditionFromItsDate()
    {
        var a = Wdv(new(2024, 10, 1), 100_000m, 15);
        Assert.Equal(7_479.45m, Dep(a, 2024));                      // 15,000 x 182/365
        var next = Year(a, 2025);
        // The FY 2025 opening is 100,000 less the first year's 7,479.45.
        Assert.Equal(92_520.55m, Math.Round(next.OpeningWdv, 2));
        Assert.Equal(13_878.08m, Math.Round(next.DepForYear, 2));   // opening WDV x 15 %, full year

        var b = Wdv(new(2024, 4, 1), 100_000m, 15);
        b.Additions.Add(new AssetAddition { Date = new(2024, 10, 1), Amount = 10_000m });
        var y = Year(b, 2024);
        Assert.Equal(15_747.95m, Math.Round(y.DepForYear, 2));      // 15,000 + 1,500 x 182/365
        // Opening gross is 0 in the purchase year, so cost and addition both count as additions:
        // 100,000 + 10,000 = 110,000.
        Assert.Equal((0m, 110_000m, 110_000m), (y.OpeningGross, y.Additions, y.ClosingGross));
        Assert.Equal(110_000m - y.DepForYear, y.ClosingWdv);
    }

    [Fact]
    public void SeededOpeningsStartAfterTheYearTheSpreadsheetAlreadyCharged()
    {
        var a = Slm(new(2020, 4, 1), 100_000m, life: 10);
        a.OpeningAsOnDate = new(2024, 3, 31);
        a.OpeningWdv = 60_000m;
        // The opening is dated 31 March 2024, the last day of FY 2023, so FY 2023 has no row.
        Assert.Null(DepreciationCalculator.SnapshotForYear(a, a.Additions, 4, 2023));
        var y = Year(a, 2024);
        // SLM on cost gives 100,000 / 10 = 10,000, so WDV falls from 60,000 to 50,000 and
        // accumulated depreciation is 100,000 − 50,000.
        Assert.Equal((100_000m, 60_000m, 10_000m, 50_000m, 50_000m),
            (y.OpeningGross, y.OpeningWdv, y.DepForYear, y.ClosingWdv, y.ClosingAccumDep));

        // Seeded on a year's first day: that year is charged, from the accumulated figure.
        a.OpeningAsOnDate = new(2024, 4, 1);
        a.OpeningWdv = null;
        a.OpeningAccumDep = 40_000m;
        // With no opening WDV, it is derived as 100,000 − 40,000 = 60,000.
        Assert.Equal(60_000m, Year(a, 2024).OpeningWdv);

        // Seeded mid-year: that year is the spreadsheet's.
        a.OpeningAsOnDate = new(2024, 6, 15);
        Assert.Null(DepreciationCalculator.SnapshotForYear(a, a.Additions, 4, 2024));
        // The schedule then starts at FY 2025.
        Assert.Equal(2025, Year(a, 2025).FyStartYear);
    }

    [Fact]
    public void DepreciationStopsAtCostLessResidual()
    {
        var a = Slm(new(2020, 10, 1), 100_000m, life: 5, residual: 5_000m);
        Assert.Equal(9_473.97m, Dep(a, 2020));                      // 19,000 x 182/365
        // Four full years from FY 2021 to FY 2024 at 19,000 use 76,000, so 95,000 − 9,473.97 −
        // 76,000 = 9,526.03 is left.
        Assert.Equal(9_526.03m, Dep(a, 2025));                      // only what is left
        var last = Year(a, 2026);
        // Once 95,000 has been charged, the asset stays at its 5,000 residual.
        Assert.Equal((0m, 5_000m, 95_000m), (last.DepForYear, last.ClosingWdv, last.ClosingAccumDep));

        // Each block stops at the end of its own life; a later addition is then charged alone.
        var b = Slm(new(2020, 4, 1), 100_000m, life: 5);
        b.Additions.Add(new AssetAddition { Date = new(2022, 4, 1), Amount = 50_000m });
        // FY 2024 is the cost's last year at 20,000, plus 10,000 on the 50,000 addition; after
        // that the addition's 10,000 is charged alone.
        Assert.Equal((30_000m, 10_000m, 10_000m), (Dep(b, 2024), Dep(b, 2025), Dep(b, 2026)));

        // Written off before an addition years later: nothing until then, and only the addition after.
        var c = Slm(new(2015, 4, 1), 100_000m, life: 10);
        c.OpeningAsOnDate = new(2024, 3, 31);
        c.OpeningWdv = 10_000m;
        c.Additions.Add(new AssetAddition { Date = new(2027, 4, 1), Amount = 50_000m });
        // The 10,000 opening WDV is used up in FY 2024, the cost's last year. The 2027 addition
        // over 10 years gives 50,000 / 10 = 5,000.
        Assert.Equal((10_000m, 0m, 0m, 5_000m), (Dep(c, 2024), Dep(c, 2025), Year(c, 2026).ClosingWdv, Dep(c, 2027)));
    }

    [Fact]
    public void DisposalYearChargesToTheSaleDateAndEndsTheSchedule()
    {
        var a = Wdv(new(2023, 4, 1), 100_000m, 15);
        a.Status = AssetStatus.Disposed;
        a.DisposalDate = new(2024, 9, 30);
        a.SaleProceeds = 90_000m;

        // The schedule is requested up to FY 2026 but ends with the disposal year.
        var rows = DepreciationCalculator.BuildSchedule(a, a.Additions, 4, 2026);
        Assert.Equal([2023, 2024], rows.Select(r => r.FyStartYear));
        var sold = rows[1];
        Assert.True(sold.Disposed);
        Assert.Equal(6_392.47m, Math.Round(sold.DepForYear, 2));    // 85,000 x 15 % x 183/365
        // 90,000 − (85,000 − 6,392.47) = 11,392.47.
        Assert.Equal(11_392.47m, Math.Round(sold.ProfitLossOnSale, 2));
        Assert.Equal((0m, 90_000m), (sold.ClosingWdv, sold.SaleProceeds));

        a.SaleProceeds = null;                                       // no proceeds: the WDV is lost
        // Without proceeds, the loss is the whole carrying amount: 85,000 − 6,392.47.
        Assert.Equal(-78_607.53m, Math.Round(Year(a, 2024).ProfitLossOnSale, 2));
    }

    [Fact]
    public void MonthlySplitSumsToTheYearAndSkipsMonthsNotHeld()
    {
        var bought = Wdv(new(2024, 10, 1), 100_000m, 15);
        var sold = Wdv(new(2023, 4, 1), 100_000m, 15);
        sold.Status = AssetStatus.Disposed; sold.DisposalDate = new(2024, 9, 30); sold.SaleProceeds = 1m;
        // Month indexes count from April as 0. An asset bought on 1 October holds indexes 6 to 11,
        // and one sold on 30 September holds 0 to 5; each range's end is exclusive.
        foreach (var (a, held) in new[] { (bought, 6..12), (sold, 0..6) })
        {
            var y = Year(a, 2024);
            var months = DepreciationCalculator.MonthlyDepForFy(a, a.Additions, 4, 2024, y);
            // The twelve months add up exactly to the year's charge rounded to two places.
            Assert.Equal(Math.Round(y.DepForYear, 2), months.Sum());
            Assert.All(months[held], m => Assert.True(m > 0));
            Assert.All(months.Where((_, i) => i < held.Start.Value || i >= held.End.Value), m => Assert.Equal(0m, m));
        }
    }

    [Fact]
    public void FinancialYearsFollowTheStartMonth()
    {
        // 15 January 2024 falls in the year that began in April 2023.
        Assert.Equal(2023, FinancialYear.StartYearOf(new(2024, 1, 15), 4));
        Assert.Equal(2024, FinancialYear.StartYearOf(new(2024, 4, 15), 4));
        // FY 2023 includes February 2024, so it has 366 days.
        Assert.Equal((366, 365), (new FinancialYear(2023, 4).Days, new FinancialYear(2024, 4).Days));
        Assert.Equal("FY 2023-24", new FinancialYear(2023, 4).Label);
        // The label's second year keeps two digits, so 2100 shows as 00.
        Assert.Equal("FY 2099-00", new FinancialYear(2099, 4).Label);
        var calendar = new FinancialYear(2024, 1);
        Assert.Equal((new DateTime(2024, 12, 31), 366), (calendar.End, calendar.Days));
        // With a January start, the label begins with the start date instead of the FY pattern.
        Assert.StartsWith("01 Jan 2024", calendar.Label);
    }
}
