/*
 * Builds journal plans from two in-memory classes and two disposed assets and checks that the
 * vouchers balance. Vehicles has asset, accumulated-depreciation and expense ledgers set.
 * Furniture has none, so its lines fall back to the class name and general ledgers, and the plan
 * notes it. Both assets cost 100,000 on 1 April 2023 at 15 % WDV and are sold on 30 September
 * 2024, so each carries 6,392.47 of depreciation in FY 2024.
 */
using FAR.Core.Domain;
using FAR.Core.Services;

namespace FAR.Core.Tests;

/// <summary>The voucher rules behind the journal job.</summary>
public class JournalBuilderTests
{
    private static readonly CompanyProfile Profile = new() { Name = "Acme", FinancialYearStartMonth = 4 };
    private static readonly AssetClass Vehicles = new()
    {
        Id = 1, Name = "Vehicles", AssetLedger = "Vehicles A/c", AccumDepLedger = "Acc Dep - Vehicles", DepExpenseLedger = "Dep on Vehicles",
    };
    private static readonly AssetClass Furniture = new() { Id = 2, Name = "Furniture" };

    private static Asset Sold(int id, AssetClass cls, decimal proceeds) => new()
    {
        Id = id, Code = "A" + id, Name = cls.Name, AssetClassId = cls.Id, PutToUseDate = new(2023, 4, 1),
        GrossCost = 100_000m, Method = DepreciationMethod.WDV, DepRatePct = 15,
        Status = AssetStatus.Disposed, DisposalDate = new(2024, 9, 30), SaleProceeds = proceeds,
    };

    private static JournalPlan Plan() => JournalBuilder.Build(Profile, [Vehicles, Furniture],
        [Sold(1, Vehicles, 90_000m), Sold(2, Furniture, 50_000m)], 2024);

    private static decimal Line(JournalEntry e, string ledger, bool debit) =>
        e.Lines.Where(l => l.Ledger == ledger).Sum(l => debit ? l.Debit : l.Credit);

    [Fact]
    public void DisposalWithAnAccumulatedDepreciationLedgerReversesBoth()
    {
        var van = Plan().Disposals.Single(e => e.Title.Contains("A1"));
        Assert.True(van.IsBalanced);
        // The gross cost is reversed in full. 90,000 proceeds plus 21,392.47 debited equals
        // 100,000 plus the 11,392.47 profit credited.
        Assert.Equal(100_000m, Line(van, "Vehicles A/c", debit: false));
        Assert.Equal(21_392.47m, Line(van, "Acc Dep - Vehicles", debit: true));   // 15,000 + 6,392.47
        Assert.Equal(11_392.47m, Line(van, "Profit on Sale of Asset", debit: false));
    }

    [Fact]
    public void DisposalWithoutOneCreditsTheAssetAtWdv()
    {
        var chair = Plan().Disposals.Single(e => e.Title.Contains("A2"));
        Assert.True(chair.IsBalanced);
        // Carrying amount is 100,000 − 15,000 − 6,392.47 = 78,607.53; against 50,000 proceeds that
        // is a 28,607.53 loss.
        Assert.Equal(78_607.53m, Line(chair, "Furniture", debit: false));
        Assert.Equal(28_607.53m, Line(chair, "Loss on Sale of Asset", debit: true));
        Assert.Equal(50_000m, Line(chair, "Bank / Clearing A/c", debit: true));
    }

    [Fact]
    public void DepreciationVouchersBalanceAndUnmappedClassesAreNoted()
    {
        var plan = Plan();
        Assert.Equal(6, plan.MonthEndDepreciation.Count);                           // April to September
        var year = plan.YearEndDepreciation!;
        Assert.True(year.IsBalanced);
        Assert.Equal(6_392.47m, Line(year, "Dep on Vehicles", debit: true));
        Assert.Equal(6_392.47m, Line(year, "Depreciation A/c", debit: true));
        // With no accumulated-depreciation ledger, Furniture's depreciation is credited to its
        // asset ledger, named after the class.
        Assert.Equal(6_392.47m, Line(year, "Furniture", debit: false));
        Assert.Equal(plan.MonthEndDepreciation.Sum(e => e.TotalDebit), year.TotalDebit);
        Assert.Contains("No ERP asset ledger set for: Furniture", Assert.Single(plan.Notes));
        // Both assets left in FY 2024, so a plan for FY 2025 has no disposal voucher.
        Assert.Empty(JournalBuilder.Build(Profile, [Vehicles, Furniture], [Sold(1, Vehicles, 1m)], 2025).Disposals);
    }
}
