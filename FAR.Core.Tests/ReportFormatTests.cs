/*
 * Checks ReportFormat's amount units: the divisor for each AmountUnit in enum order, the rounding
 * that Scale applies and the caption text. Also checks that Finish rescales only cells carrying
 * MoneyFormat and writes the caption and page setup.
 */
using ClosedXML.Excel;
using FAR.Core.Services;

namespace FAR.Core.Tests;

/// <summary>The amount unit every report is written in.</summary>
public class ReportFormatTests
{
    [Fact]
    public void UnitsDivideRoundAndCaption()
    {
        // The expected list follows the enum's declaration order, so adding or reordering
        // AmountUnit values changes this assertion.
        Assert.Equal([1m, 1m, 100m, 1_000m, 100_000m, 1_000_000m, 10_000_000m], Enum.GetValues<AmountUnit>().Select(ReportFormat.Divisor));
        // Traced: 1,234,567.89 / 100,000 = 12.3456789, which comes back as 12.35. For crores,
        // dividing by 10,000,000 gives 0.123…, which comes back as 0.12.
        Assert.Equal(12.35m, ReportFormat.Scale(1_234_567.89m, AmountUnit.Lakhs));
        // With a divisor of 1, the half is rounded up, giving 1,234,568.
        Assert.Equal(1_234_568m, ReportFormat.Scale(1_234_567.5m, AmountUnit.RupeesRounded));
        Assert.Equal(0.12m, ReportFormat.Scale(1_234_567.89m, AmountUnit.Crores));
        Assert.Equal("(Amount in ₹ crores)", ReportFormat.Caption(AmountUnit.Crores));
    }

    [Fact]
    public void FinishRescalesOnlyMoneyCells()
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("S");
        ws.Cell(5, 1).Value = "Qty";
        // Column 1 holds the same number but has no money format, so Finish leaves it at 250,000;
        // only column 2 becomes 2.5 lakhs.
        ws.Cell(6, 1).Value = 250_000;
        ws.Cell(6, 2).Value = 250_000;
        ws.Cell(6, 2).Style.NumberFormat.Format = ReportFormat.MoneyFormat;

        // The caption lands in column 1 of captionRow, as the assertion on cell (3, 1) shows.
        ReportFormat.Finish(ws, AmountUnit.Lakhs, captionRow: 3, headerRow: 5);

        Assert.Equal((250_000d, 2.5d), (ws.Cell(6, 1).Value.GetNumber(), ws.Cell(6, 2).Value.GetNumber()));
        Assert.Equal("(Amount in ₹ lakhs)", ws.Cell(3, 1).GetString());
        Assert.Equal(XLPaperSize.A4Paper, ws.PageSetup.PaperSize);
    }
}
