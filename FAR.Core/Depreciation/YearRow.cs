namespace FAR.Core.Depreciation;

/// <summary>One financial year of an asset's schedule, as DepreciationCalculator fills it.</summary>
public class YearRow
{
    public string FyLabel { get; set; } = "";
    public int FyStartYear { get; set; }
    public decimal OpeningGross { get; set; }
    public decimal Additions { get; set; }
    public decimal ClosingGross { get; set; }
    public decimal OpeningWdv { get; set; }
    public decimal DepForYear { get; set; }
    public decimal ClosingWdv { get; set; }
    public decimal ClosingAccumDep { get; set; }
    /// <summary>True in the year the asset is disposed; the schedule ends there.</summary>
    public bool Disposed { get; set; }
    public decimal SaleProceeds { get; set; }
    public decimal ProfitLossOnSale { get; set; }
}
