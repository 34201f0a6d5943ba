using ClosedXML.Excel;

namespace FAR.Core.Services;

/// <summary>
/// One place that decides how amounts are shown on every report — the whole-money unit and decimals —
/// and the worksheet setup that makes an A4 printout look right. Exports carry a plain number, never a
/// "₹2,00,000.00L" string (Excel can't sum those), so the unit travels as a caption on the sheet.
/// </summary>
public static class ReportFormat
{
    /// <summary>Display format on money columns — Indian digit grouping.</summary>
    public const string MoneyFormat = "#,##,##0.00";

    /// <summary>
    /// Unknown units divide by 1, the same as exact rupees.
    /// </summary>
    public static decimal Divisor(AmountUnit u) => u switch
    {
        AmountUnit.Hundreds => 100m,
        AmountUnit.Thousands => 1_000m,
        AmountUnit.Lakhs => 100_000m,
        AmountUnit.Millions => 1_000_000m,
        AmountUnit.Crores => 10_000_000m,
        _ => 1m,
    };

    /// <summary>
    /// Only RupeesRounded drops the decimals; every scaled unit keeps two places.
    /// </summary>
    public static int Decimals(AmountUnit u) => u == AmountUnit.RupeesRounded ? 0 : 2;

    /// <summary>Label for the amount columns / caption line. Empty for an unknown unit.</summary>
    public static string Caption(AmountUnit u) => u switch
    {
        AmountUnit.Rupees => "(Amount in ₹)",
        AmountUnit.RupeesRounded => "(Amount in ₹, rounded off)",
        AmountUnit.Hundreds => "(Amount in ₹ hundreds)",
        AmountUnit.Thousands => "(Amount in ₹ thousands)",
        AmountUnit.Lakhs => "(Amount in ₹ lakhs)",
        AmountUnit.Millions => "(Amount in ₹ millions)",
        AmountUnit.Crores => "(Amount in ₹ crores)",
        _ => "",
    };

    public static string DisplayName(AmountUnit u) => u switch
    {
        AmountUnit.Rupees => "₹ (exact, with paise)",
        AmountUnit.RupeesRounded => "₹ (rounded to rupee)",
        AmountUnit.Hundreds => "₹ in hundreds",
        AmountUnit.Thousands => "₹ in thousands",
        AmountUnit.Lakhs => "₹ in lakhs",
        AmountUnit.Millions => "₹ in millions",
        AmountUnit.Crores => "₹ in crores",
        _ => u.ToString(),
    };

    /// <summary>Apply a unit to one figure.</summary>
    public static decimal Scale(decimal amount, AmountUnit u) =>
        Math.Round(amount / Divisor(u), Decimals(u), MidpointRounding.AwayFromZero);

    /// <summary>
    /// Rescales every numeric cell formatted with <see cref="MoneyFormat"/> (formula cells keep their
    /// value but take the new format), writes the unit caption, caps column widths and sets up the page.
    /// </summary>
    public static void Finish(IXLWorksheet ws, AmountUnit unit, int captionRow, int headerRow)
    {
        // This is the new display format. Cells are still found by the old MoneyFormat string, so
        // running Finish a second time would find nothing to rescale.
        var format = Decimals(unit) == 0 ? "#,##,##0" : MoneyFormat;
        var used = ws.RangeUsed();
        if (used != null)
            foreach (var c in used.CellsUsed(c => c.Style.NumberFormat.Format == MoneyFormat))
            {
                // Formulas keep their own value, so any that point at rescaled cells follow them.
                if (!c.HasFormula && c.Value.IsNumber)
                    c.Value = Scale((decimal)c.Value.GetNumber(), unit);
                c.Style.NumberFormat.Format = format;
            }

        var cap = ws.Cell(captionRow, 1);
        cap.Value = Caption(unit);
        cap.Style.Font.Italic = true;

        // Cap very wide columns so the sheet stays printable.
        ws.ColumnsUsed(XLCellsUsedOptions.AllContents)
            .Where(c => c.Width > 40).ToList().ForEach(c => c.Width = 40);

        SetupA4(ws, headerRow);
    }

    /// <summary>A4 page setup: landscape when there are more than seven columns or they are too wide
    /// for portrait, fitted one page wide, header rows repeated on every page, page numbers in the
    /// footer.</summary>
    public static void SetupA4(IXLWorksheet ws, int headerRow)
    {
        var p = ws.PageSetup;
        p.PaperSize = XLPaperSize.A4Paper;

        int cols = ws.LastColumnUsed()?.ColumnNumber() ?? 1;
        double widthSum = 0; for (int c = 1; c <= cols; c++) widthSum += ws.Column(c).Width;
        // Widths are Excel character units, and 95 is used as the portrait limit.
        p.PageOrientation = cols > 7 || widthSum > 95
            ? XLPageOrientation.Landscape : XLPageOrientation.Portrait;

        // A height of 0 leaves the page count free, so only the width is squeezed.
        p.FitToPages(1, 0);                           // wide, not tall — paging goes downward
        p.Margins.Left = p.Margins.Right = 0.4;
        p.Margins.Top = p.Margins.Bottom = 0.6;
        p.Margins.Header = p.Margins.Footer = 0.3;
        p.CenterHorizontally = true;
        // Title and column headers repeat on every printed page.
        p.SetRowsToRepeatAtTop(1, Math.Max(1, headerRow));

        var last = ws.LastRowUsed()?.RowNumber() ?? 1;
        p.PrintAreas.Clear();
        p.PrintAreas.Add(1, 1, last, cols);

        // &P, &N and &A are Excel header codes for the page number, page count and sheet name.
        p.Footer.Right.AddText("Page &P of &N");
        p.Footer.Left.AddText("&A");
    }
}
