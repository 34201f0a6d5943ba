/*
 * Builds Excel workbooks with ClosedXML for a fixed asset register: the FAR depreciation schedule,
 * a master asset listing, additions and disposals registers, and Schedule III PPE schedules in
 * horizontal, vertical and asset-wise layouts. Each public Export method takes precomputed
 * AssetView rows and writes title rows, a styled header row and data rows. It then sets number and
 * date formats, autosizes columns, freezes the top rows, passes the sheet to ReportFormat.Finish
 * and saves to outPath. When intangible assets exist, the FAR and Schedule III sheets split into a
 * tangible block A and an intangible block B, each with its own total. The FAR and Schedule III
 * figures are rederived from each asset's YearRow by the same rules: gross removed on disposal is
 * the year's closing gross, opening accumulated depreciation is opening gross less opening WDV,
 * and closing amounts roll forward from those.
 */
using ClosedXML.Excel;
using FAR.Core.Depreciation;

namespace FAR.Core.Services;

/// <summary>
/// Writes the FAR (Register) schedule + small supporting registers to .xlsx.
/// </summary>
public static class FarExporter
{
    /// <summary>
    /// Column count of the FAR grid. It bounds the section-heading merge, the total-row styling and
    /// the money-format range in ExportFar, and ExportAssetRegister also uses it as the last money
    /// column.
    /// </summary>
    private const int FarCols = 19; // A..S

    /// <param name="fyStartYear">Calendar year the financial year starts (e.g. 2025 for FY 2025-26).</param>
    /// <param name="fyStartMonth">1–12, first month of the financial period (April → 4).</param>
    /// <param name="unit">Amount unit for every money cell.</param>
    public static void ExportFar(
        string outPath,
        string clientName,
        int fyStartYear,
        int fyStartMonth,
        IReadOnlyList<AssetView> views,
        FarTotals totals,
        AmountUnit unit = AmountUnit.Rupees)
    {
        // Label names the worksheet and appears in the heading on row 2, while Start and End fill
        // the period line on row 3.
        var fy = new FinancialYear(fyStartYear, fyStartMonth);

        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("FAR " + fy.Label);

        ws.Cell(1, 1).Value = clientName;
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 1).Style.Font.FontSize = 14;
        ws.Cell(2, 1).Value = "Fixed Asset Register, Depreciation & Amortisation Schedule — " + fy.Label;
        ws.Cell(3, 1).Value = $"(Period {fy.Start:dd-MMM-yyyy} to {fy.End:dd-MMM-yyyy})";

        // The tangible and intangible sections are kept separate (intangibles aren't
        // depreciated, they're amortised). If there are no intangibles, the intangible
        // block is omitted entirely.
        var tangible = views.Where(v => !v.IsIntangible).ToList();
        // The two lists split views on IsIntangible, and each keeps the incoming order of views
        // because nothing here sorts.
        var intangible = views.Where(v => v.IsIntangible).ToList();

        // totalRow tracks the last row written and ends as the final total row. firstDataRow is
        // the first asset row of the tangible block, so the format ranges below start there and
        // also run over any intangible block.
        int totalRow, firstDataRow;
        if (intangible.Count == 0)
        {
            // Single-block layout: there is no heading band, the header is on row 5, assets start
            // on row 6, and the closing row is labelled TOTAL. With no views at all, a TOTAL row
            // of zeros sits directly under the header.
            totalRow = WriteFarSection(ws, 5, null, "Dep for Year", tangible, out firstDataRow, out _);
        }
        else
        {
            // Block A has a heading band on row 5, so its header lands on row 6 and its assets
            // start on row 7. If there are intangibles but no tangibles, block A still prints with
            // a zero Sub-total.
            totalRow = WriteFarSection(ws, 5, "A. Tangible Assets — Depreciation", "Dep for Year",
                tangible, out firstDataRow, out var tSub);

            // Block B starts on the row right after A's Sub-total, with no blank separator row.
            int cursor = totalRow + 1;
            totalRow = WriteFarSection(ws, cursor, "B. Intangible Assets — Amortisation", "Amortisation",
                intangible, out _, out var iSub);

            // Combined footer: tangible + intangible over the whole FAR block.
            totalRow++;
            // The grand total adds the two subtotals field by field instead of reading the sheet,
            // so, like the subtotals, it is a fixed value rather than a formula.
            WriteFarTotalRow(ws, totalRow, "GRAND TOTAL", tSub.Add(iSub));
        }

        // Columns E and F hold the invoice and put-to-use dates. The range also spans the total,
        // heading and header rows, which have no dates in those columns.
        ws.Range(firstDataRow, 5, totalRow, 6).Style.DateFormat.Format = "dd-MMM-yyyy";
        // The money format covers Opening Gross in column J through P/L on Sale in column S.
        ws.Range(firstDataRow, 10, totalRow, FarCols).Style.NumberFormat.Format = ReportFormat.MoneyFormat;
        ws.Columns().AdjustToContents();
        // Only the title rows 1–3 and the blank row 4 stay frozen. The grid headers scroll with
        // the data, and the two-block layout has two of them.
        ws.SheetView.FreezeRows(4);
        // The last argument is the first grid header's row: 5 with no heading band, and 6 when
        // block A's band occupies row 5.
        ReportFormat.Finish(ws, unit, 4, intangible.Count == 0 ? 5 : 6);

        // The using declaration disposes the workbook when the method returns, after this save.
        wb.SaveAs(outPath);
    }

    /// <summary>Writes one horizontal FAR block. <paramref name="sectionTitle"/> is null for the
    /// no-intangible layout, which has no heading band and starts the grid directly
    /// under the title rows.</summary>
    private static int WriteFarSection(
        IXLWorksheet ws,
        int startRow,
        string? sectionTitle,
        string depHeader,
        IReadOnlyList<AssetView> rows,
        out int firstDataRow,
        out FarRow subtotal)
    {
        // row is the cursor for the next row to write. It moves past the optional heading, the
        // header and each asset, and ends on the subtotal row that is returned.
        int row = startRow;

        if (sectionTitle is not null)
        {
            ws.Cell(row, 1).Value = sectionTitle;
            // The heading is merged across all FarCols columns so it reads as one band over the
            // grid.
            ws.Range(row, 1, row, FarCols).Merge();
            ws.Cell(row, 1).Style.Font.Bold = true;
            ws.Cell(row, 1).Style.Font.FontSize = 12;
            row++;
        }

        // depHeader switches the wording between depreciation and amortisation, and column P
        // reuses it, e.g. "Amortisation on Deductions". The array has exactly FarCols entries, and
        // the data and total writers below assume this column order.
        var headers = new[]
        {
            "Code", "Asset", "Class", "Location", "Invoice Date", "Put-to-Use Date", "Method",
            "Life(yrs)", "Rate%", "Opening Gross", "Additions", "Deductions", "Closing Gross",
            "Opening WDV", depHeader, depHeader + " on Deductions", "Closing WDV", "Accum. Dep", "P/L on Sale"
        };
        // This loop gives the header the same styling as Head.
        for (int i = 0; i < headers.Length; i++)
        {
            var c = ws.Cell(row, i + 1);
            c.Value = headers[i];
            c.Style.Font.Bold = true;
            c.Style.Fill.BackgroundColor = XLColor.FromHtml("#1F4E79");
            c.Style.Font.FontColor = XLColor.White;
            c.Style.Alignment.WrapText = true;
        }
        row++;
        // When rows is empty, no asset row is written, so firstDataRow equals the subtotal row.
        firstDataRow = row;

        // There is one running total per money column. Each starts at zero, so an empty section
        // yields an all-zero subtotal.
        decimal tOpenGross = 0, tAdd = 0, tDeductGross = 0, tCloseGross = 0,
                tOpenWdv = 0, tDep = 0, tDepDed = 0, tCloseWdv = 0, tAccum = 0, tPl = 0;

        foreach (var v in rows)
        {
            // All ten money figures come from FarRow.From rather than straight from the YearRow,
            // so columns M, P, Q and R show the rolled-forward values.
            var y = FarRow.From(v.Year);

            ws.Cell(row, 1).Value = v.Asset.Code;
            ws.Cell(row, 2).Value = v.Asset.Name;
            ws.Cell(row, 3).Value = v.ClassName;
            // A null location is written as an empty string.
            ws.Cell(row, 4).Value = v.LocationName ?? "";
            ws.Cell(row, 5).Value = v.Asset.InvoiceDate;
            ws.Cell(row, 6).Value = v.Asset.PutToUseDate;
            ws.Cell(row, 7).Value = v.Asset.Method.ToString();
            // Blank() gives the conditional a common XLCellValue type, so an asset with no life or
            // rate gets an empty cell instead of a number.
            ws.Cell(row, 8).Value = v.Asset.UsefulLifeYears.HasValue ? v.Asset.UsefulLifeYears.Value : Blank();
            ws.Cell(row, 9).Value = v.Asset.DepRatePct.HasValue ? v.Asset.DepRatePct.Value : Blank();
            ws.Cell(row, 10).Value = y.OpeningGross;
            ws.Cell(row, 11).Value = y.Additions;
            ws.Cell(row, 12).Value = y.DeductionsGross;
            ws.Cell(row, 13).Value = y.ClosingGross;
            ws.Cell(row, 14).Value = y.OpeningWdv;
            ws.Cell(row, 15).Value = y.DepForYear;
            ws.Cell(row, 16).Value = y.DepOnDeductions;
            ws.Cell(row, 17).Value = y.ClosingWdv;
            ws.Cell(row, 18).Value = y.ClosingAccumDep;
            ws.Cell(row, 19).Value = y.ProfitLoss;

            tOpenGross += y.OpeningGross;
            tAdd += y.Additions;
            tDeductGross += y.DeductionsGross;
            tCloseGross += y.ClosingGross;
            tOpenWdv += y.OpeningWdv;
            tDep += y.DepForYear;
            tDepDed += y.DepOnDeductions;
            tCloseWdv += y.ClosingWdv;
            tAccum += y.ClosingAccumDep;
            tPl += y.ProfitLoss;
            row++;
        }
        // The subtotal is built from the accumulated sums. It is a plain number, not a SUM
        // formula, so editing an asset cell in Excel does not change it.
        subtotal = new FarRow(tOpenGross, tAdd, tDeductGross, tCloseGross, tOpenWdv, tDep, tDepDed, tCloseWdv, tAccum, tPl);

        // Each block carries its own subtotal; the combined grand total (when intangibles exist)
        // is the caller's to print.
        WriteFarTotalRow(ws, row, sectionTitle is null ? "TOTAL" : "Sub-total", subtotal);
        // Returns the subtotal row's index, which the caller uses to place the next block or the
        // grand total.
        return row;
    }

    /// <summary>
    /// Writes a total row as plain values, with the label in column I (Rate%) just left of the
    /// first money column. It then bolds the whole row from A to S and draws a thin top border.
    /// </summary>
    private static void WriteFarTotalRow(IXLWorksheet ws, int row, string label, FarRow t)
    {
        ws.Cell(row, 9).Value = label;
        ws.Cell(row, 10).Value = t.OpeningGross;
        ws.Cell(row, 11).Value = t.Additions;
        ws.Cell(row, 12).Value = t.DeductionsGross;
        ws.Cell(row, 13).Value = t.ClosingGross;
        ws.Cell(row, 14).Value = t.OpeningWdv;
        ws.Cell(row, 15).Value = t.DepForYear;
        ws.Cell(row, 16).Value = t.DepOnDeductions;
        ws.Cell(row, 17).Value = t.ClosingWdv;
        ws.Cell(row, 18).Value = t.ClosingAccumDep;
        ws.Cell(row, FarCols).Value = t.ProfitLoss;
        ws.Range(row, 1, row, FarCols).Style.Font.Bold = true;
        ws.Range(row, 1, row, FarCols).Style.Border.TopBorder = XLBorderStyleValues.Thin;
    }

    /// <summary>
    /// Returns an empty string as an XLCellValue so it can share a conditional expression with a
    /// number or a date.
    /// </summary>
    private static XLCellValue Blank() => "";

    /// <summary>
    /// One FAR row's worth of figures.
    /// </summary>
    private readonly record struct FarRow(
        decimal OpeningGross,
        decimal Additions,
        decimal DeductionsGross,
        decimal ClosingGross,
        decimal OpeningWdv,
        decimal DepForYear,
        decimal DepOnDeductions,
        decimal ClosingWdv,
        decimal ClosingAccumDep,
        decimal ProfitLoss)
    {
        /// <summary>
        /// Builds the FAR figures for one asset from its computed year row.
        /// </summary>
        public static FarRow From(YearRow y)
        {
            // A disposed asset removes the YearRow's closing gross in full; otherwise nothing is
            // deducted. Example: opening 100,000, additions 20,000 and y.ClosingGross 120,000. If
            // disposed, the deduction is 120,000 and closing gross is 0; if not, the deduction is
            // 0 and closing gross is 120,000.
            decimal deductGross = y.Disposed ? y.ClosingGross : 0m;
            decimal closeGross = y.OpeningGross + y.Additions - deductGross;
            // Opening accumulated depreciation is not stored and is derived as gross less WDV,
            // e.g. 100,000 − 70,000 = 30,000.
            decimal openAccum = y.OpeningGross - y.OpeningWdv;
            decimal deductAccum = y.Disposed ? y.ClosingAccumDep : 0m;
            // Accumulated depreciation rolls forward: 30,000 + 10,500 for the year − 0 deducted =
            // 40,500 for a held asset. For a disposed asset the deduction is y.ClosingAccumDep, so
            // closing accumulated depreciation is zero exactly when that equals openAccum +
            // DepForYear.
            decimal closeAccum = openAccum + y.DepForYear - deductAccum;
            // Closing WDV is recomputed as closing gross less closing accumulated depreciation
            // (120,000 − 40,500 = 79,500) rather than taken from the YearRow. The DepOnDeductions
            // slot receives the accumulated depreciation removed on disposal.
            return new FarRow(
                y.OpeningGross, y.Additions, deductGross, closeGross,
                y.OpeningWdv, y.DepForYear, deductAccum, closeGross - closeAccum, closeAccum, y.ProfitLossOnSale);
        }

        /// <summary>
        /// Sums the two rows field by field. ExportFar uses it to combine the tangible and
        /// intangible subtotals into the grand total.
        /// </summary>
        public FarRow Add(FarRow o) => new(
            OpeningGross + o.OpeningGross,
            Additions + o.Additions,
            DeductionsGross + o.DeductionsGross,
            ClosingGross + o.ClosingGross,
            OpeningWdv + o.OpeningWdv,
            DepForYear + o.DepForYear,
            DepOnDeductions + o.DepOnDeductions,
            ClosingWdv + o.ClosingWdv,
            ClosingAccumDep + o.ClosingAccumDep,
            ProfitLoss + o.ProfitLoss);
    }

    /// <summary>
    /// Row labels for the vertical Schedule III layout. Entry i pairs with
    /// Sch3VertMetricSelectors[i], so both arrays must keep the same length and order.
    /// </summary>
    private static readonly string[] Sch3VertMetricLabels =
    {
        "Gross carrying amount - Opening",
        "Additions",
        "Disposals / Adjustments",
        "Gross carrying amount - Closing",
        "Accumulated depreciation - Opening",
        "Depreciation for the year",
        "Deduction on disposals / adjustments",
        "Accumulated depreciation - Closing",
        "Net carrying amount - Opening",
        "Net carrying amount - Closing",
    };

    /// <summary>
    /// Each selector picks from a class line the figure named by the matching label above, and the
    /// vertical writer indexes both arrays with the same i.
    /// </summary>
    private static readonly Func<Sch3PpeLine, decimal>[] Sch3VertMetricSelectors =
    {
        r => r.OpeningGross,
        r => r.Additions,
        r => r.DisposalsGross,
        r => r.ClosingGross,
        r => r.OpeningAccum,
        r => r.DepForYear,
        r => r.DisposalsAccum,
        r => r.ClosingAccum,
        r => r.OpeningNet,
        r => r.ClosingNet,
    };

    /// <summary>The ten Schedule III figures for one asset or class; the short constructor
    /// derives the net amounts as gross less accumulated depreciation.</summary>
    private readonly record struct Sch3PpeMetrics(
        decimal OpeningGross,
        decimal Additions,
        decimal DisposalsGross,
        decimal ClosingGross,
        decimal OpeningAccum,
        decimal DepForYear,
        decimal DisposalsAccum,
        decimal ClosingAccum,
        decimal OpeningNet,
        decimal ClosingNet)
    {
        /// <summary>
        /// Derives the net amounts, e.g. opening gross 500,000 less opening accumulated 200,000
        /// gives opening net 300,000. Every construction of this type in the file goes through this
        /// eight-figure form.
        /// </summary>
        public Sch3PpeMetrics(
            decimal openingGross,
            decimal additions,
            decimal disposalsGross,
            decimal closingGross,
            decimal openingAccum,
            decimal depForYear,
            decimal disposalsAccum,
            decimal closingAccum)
            : this(openingGross, additions, disposalsGross, closingGross, openingAccum, depForYear, disposalsAccum, closingAccum,
                openingGross - openingAccum,
                closingGross - closingAccum)
        {
        }
    }

    /// <summary>
    /// One asset's row in the asset-wise schedule. ClassName has already been replaced with
    /// "(unclassified)" when it is blank.
    /// </summary>
    private readonly record struct Sch3PpeItemLine(
        string ClassName,
        string AssetName,
        string Code,
        Sch3PpeMetrics Metrics);

    /// <summary>
    /// One class's row in the horizontal and vertical schedules. It holds the same ten figures as
    /// Sch3PpeMetrics, laid flat next to the Particulars label.
    /// </summary>
    private readonly record struct Sch3PpeLine(
        string Particulars,
        decimal OpeningGross,
        decimal Additions,
        decimal DisposalsGross,
        decimal ClosingGross,
        decimal OpeningAccum,
        decimal DepForYear,
        decimal DisposalsAccum,
        decimal ClosingAccum,
        decimal OpeningNet,
        decimal ClosingNet);

    /// <summary>
    /// One line of the additions register, either a newly put-to-use asset or a capital addition.
    /// Fields that a line's kind lacks stay null and are written as blank cells.
    /// </summary>
    private readonly record struct AdditionExportLine(
        string Code,
        string Name,
        string ClassName,
        string Kind,
        DateTime Date,
        string? Vendor,
        string? VendorGstin,
        string? VendorState,
        string? InvoiceNo,
        DateTime? InvoiceDate,
        string? Description,
        decimal Amount);

    /// <summary>
    /// Lists every view as one row of master data taken from the asset record, with no year
    /// figures. Title rows are 1–2, the header is on row 5 and data starts on row 6.
    /// </summary>
    public static void ExportAssetRegister(
        string outPath,
        string clientName,
        string fyLabel,
        IReadOnlyList<AssetView> views,
        AmountUnit unit = AmountUnit.Rupees)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Asset Register");
        Title(ws, clientName, "Fixed Asset Register (master) — " + fyLabel);
        var headers = new[]
        {
            "Code", "Asset", "Class", "Type", "Sub-Class", "Location", "Custodian", "Vendor Name",
            "Vendor GSTIN", "Vendor State", "Invoice No", "Invoice Date",
            "Put-to-Use Date", "Qty", "Method", "Life(yrs)", "Rate%", "Gross Cost", "Residual", "Status"
        };
        Head(ws, headers, 5);

        int r = 6;
        foreach (var v in views)
        {
            var a = v.Asset;
            ws.Cell(r, 1).Value = v.Code;
            ws.Cell(r, 2).Value = v.Name;
            ws.Cell(r, 3).Value = v.ClassName;
            ws.Cell(r, 4).Value = v.NatureLabel;
            ws.Cell(r, 5).Value = v.SubClassName ?? "";
            ws.Cell(r, 6).Value = v.LocationName ?? "";
            ws.Cell(r, 7).Value = v.CustodianName ?? "";
            ws.Cell(r, 8).Value = v.SupplierName ?? "";
            ws.Cell(r, 9).Value = a.VendorGstin ?? "";
            ws.Cell(r, 10).Value = a.VendorState ?? "";
            ws.Cell(r, 11).Value = a.InvoiceNo ?? "";
            ws.Cell(r, 12).Value = a.InvoiceDate;
            ws.Cell(r, 13).Value = a.PutToUseDate;
            ws.Cell(r, 14).Value = a.Quantity;
            ws.Cell(r, 15).Value = a.Method.ToString();
            ws.Cell(r, 16).Value = a.UsefulLifeYears.HasValue ? a.UsefulLifeYears.Value : Blank();
            ws.Cell(r, 17).Value = a.DepRatePct.HasValue ? a.DepRatePct.Value : Blank();
            ws.Cell(r, 18).Value = a.GrossCost;
            ws.Cell(r, 19).Value = a.ResidualValue;
            ws.Cell(r, 20).Value = a.Status.ToString();
            r++;
        }
        // These ranges run to r, one past the last data row, so with no views they still cover row
        // 6.
        ws.Range(6, 12, r, 13).Style.DateFormat.Format = "dd-MMM-yyyy";
        // FarCols is 19, so this formats columns R and S (Gross Cost and Residual); Status in
        // column T is text.
        ws.Range(6, 18, r, FarCols).Style.NumberFormat.Format = ReportFormat.MoneyFormat;
        ws.Columns().AdjustToContents();
        ws.SheetView.FreezeRows(5);
        ReportFormat.Finish(ws, unit, 3, headerRow: 5);
        wb.SaveAs(outPath);
    }

    /// <summary>
    /// Flattens every view into addition lines for the requested financial year, lists them by date
    /// and then code, and puts a TOTAL under the Amount column.
    /// </summary>
    public static void ExportAdditions(
        string outPath,
        string clientName,
        string fyLabel,
        int fyStartYear,
        int fyStartMonth,
        IReadOnlyList<AssetView> views,
        AmountUnit unit = AmountUnit.Rupees)
    {
        // CollectAdditionLines is lazy, and ToList runs it once for each view so the lines can be
        // sorted and summed. Sorting by date then code interleaves new assets and capital
        // additions from all assets.
        var rows = views.SelectMany(v => CollectAdditionLines(v, fyStartYear, fyStartMonth))
            .OrderBy(l => l.Date)
            .ThenBy(l => l.Code)
            .ToList();

        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Additions");
        Title(ws, clientName, "Additions during " + fyLabel);
        var headers = new[] { "Code", "Asset", "Class", "Type", "Date", "Vendor Name", "Vendor GSTIN", "Vendor State", "Invoice No", "Invoice Date", "Description", "Amount" };
        Head(ws, headers, 5);

        int r = 6;
        foreach (var line in rows)
        {
            ws.Cell(r, 1).Value = line.Code;
            ws.Cell(r, 2).Value = line.Name;
            ws.Cell(r, 3).Value = line.ClassName;
            ws.Cell(r, 4).Value = line.Kind;
            ws.Cell(r, 5).Value = line.Date;
            ws.Cell(r, 6).Value = line.Vendor ?? "";
            ws.Cell(r, 7).Value = line.VendorGstin ?? "";
            ws.Cell(r, 8).Value = line.VendorState ?? "";
            ws.Cell(r, 9).Value = line.InvoiceNo ?? "";
            ws.Cell(r, 10).Value = line.InvoiceDate.HasValue ? line.InvoiceDate.Value : Blank();
            ws.Cell(r, 11).Value = line.Description ?? "";
            ws.Cell(r, 12).Value = line.Amount;
            r++;
        }
        // The total goes in row r, right after the last line; with no lines it lands on row 6 and
        // reads 0.
        ws.Cell(r, 11).Value = "TOTAL";
        ws.Cell(r, 11).Style.Font.Bold = true;
        ws.Cell(r, 12).Value = rows.Sum(x => x.Amount);
        ws.Cell(r, 12).Style.Font.Bold = true;
        // r > 6 means at least one line was written. The date ranges stop at r - 1, so the TOTAL
        // row is left out of them.
        if (r > 6)
        {
            ws.Range(6, 5, r - 1, 5).Style.DateFormat.Format = "dd-MMM-yyyy";
            ws.Range(6, 10, r - 1, 10).Style.DateFormat.Format = "dd-MMM-yyyy";
        }
        // Unlike the date ranges, this money range includes the TOTAL row.
        ws.Range(6, 12, r, 12).Style.NumberFormat.Format = ReportFormat.MoneyFormat;
        ws.Columns().AdjustToContents();
        ws.SheetView.FreezeRows(5);
        ReportFormat.Finish(ws, unit, 3, headerRow: 5);
        wb.SaveAs(outPath);
    }

    public static void ExportDisposals(
        string outPath,
        string clientName,
        string fyLabel,
        IReadOnlyList<AssetView> views,
        AmountUnit unit = AmountUnit.Rupees)
    {
        // Only views whose year row is flagged Disposed are listed, in disposal-date order, and
        // LINQ ordering puts assets with no disposal date first.
        var sold = views.Where(v => v.Year.Disposed).OrderBy(v => v.Asset.DisposalDate).ToList();
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Disposals");
        Title(ws, clientName, "Disposals / Sales during " + fyLabel);
        var headers = new[]
        {
            "Code", "Asset", "Class", "Location", "Disposal Date", "Buyer Name",
            "Buyer GSTIN/PAN", "WDV at Sale", "Sale Value", "Profit/(Loss)", "Notes"
        };
        Head(ws, headers, 5);
        int r = 6;
        foreach (var v in sold)
        {
            // WDV at sale is backed out of proceeds and profit. Proceeds of 50,000 with a profit
            // of 5,000 give 45,000; with a loss of 3,000 (−3,000) they give 53,000.
            decimal wdvAtSale = v.Year.SaleProceeds - v.Year.ProfitLossOnSale;
            ws.Cell(r, 1).Value = v.Asset.Code;
            ws.Cell(r, 2).Value = v.Asset.Name;
            ws.Cell(r, 3).Value = v.ClassName;
            ws.Cell(r, 4).Value = v.LocationName ?? "";
            ws.Cell(r, 5).Value = v.Asset.DisposalDate.HasValue ? v.Asset.DisposalDate.Value : Blank();
            ws.Cell(r, 6).Value = v.Asset.SoldToName ?? "";
            ws.Cell(r, 7).Value = v.Asset.SoldToGstinPan ?? "";
            ws.Cell(r, 8).Value = wdvAtSale;
            ws.Cell(r, 9).Value = v.Year.SaleProceeds;
            ws.Cell(r, 10).Value = v.Year.ProfitLossOnSale;
            ws.Cell(r, 11).Value = v.Asset.Notes ?? "";
            r++;
        }
        // The date format is applied only when at least one disposal row was written.
        if (r > 6) ws.Range(6, 5, r - 1, 5).Style.DateFormat.Format = "dd-MMM-yyyy";
        ws.Range(6, 8, r - 1, 10).Style.NumberFormat.Format = ReportFormat.MoneyFormat;
        ws.Columns().AdjustToContents();
        ws.SheetView.FreezeRows(5);
        ReportFormat.Finish(ws, unit, 3, headerRow: 5);
        wb.SaveAs(outPath);
    }

    /// <summary>
    /// Horizontal Schedule III PPE schedule: one row per asset class, the ten metrics across.
    /// The tangible and intangible blocks are kept separate, and each carries its own TOTAL row.
    /// </summary>
    public static void ExportScheduleIiiPpe(
        string outPath,
        string clientName,
        string fyLabel,
        IReadOnlyList<AssetView> views,
        AmountUnit unit = AmountUnit.Rupees)
    {
        // Both blocks are built from the same views, split on IsIntangible. An empty intangible
        // list later selects the single-block layout.
        var tangibleRows = BuildScheduleIiiPpeClassRows(views, intangible: false);
        var intangibleRows = BuildScheduleIiiPpeClassRows(views, intangible: true);
        WriteScheduleIiiPpeWorkbook(
            outPath,
            clientName,
            "Schedule III - Property, Plant and Equipment & Intangible Assets (Horizontal) - " + fyLabel,
            "Sch 3 Horizontal",
            tangibleRows,
            intangibleRows,
            unit);
    }

    /// <summary>
    /// Vertical layout: asset classes across the top, the ten metrics down the rows,
    /// ending in a TOTAL column.
    /// </summary>
    public static void ExportScheduleIiiPpeVertical(
        string outPath,
        string clientName,
        string fyLabel,
        IReadOnlyList<AssetView> views,
        AmountUnit unit = AmountUnit.Rupees)
    {
        // Uses the same class rows as the horizontal layout; only the writer differs.
        var tangibleRows = BuildScheduleIiiPpeClassRows(views, intangible: false);
        var intangibleRows = BuildScheduleIiiPpeClassRows(views, intangible: true);
        WriteScheduleIiiPpeVerticalWorkbook(
            outPath,
            clientName,
            "Schedule III - Property, Plant and Equipment & Intangible Assets (Vertical) - " + fyLabel,
            "Sch 3 Vertical",
            tangibleRows,
            intangibleRows,
            unit);
    }

    /// <summary>
    /// Aggregates one Sch3PpeLine per asset class by summing per-asset YearRow figures. Classes are
    /// ordered by the default string comparer on the raw class name.
    /// </summary>
    private static List<Sch3PpeLine> BuildScheduleIiiPpeClassRows(
        IReadOnlyList<AssetView> views,
        bool intangible)
    {
        return views
            .Where(v => v.IsIntangible == intangible)
            .GroupBy(v => v.ClassName)
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                decimal openingGross = g.Sum(v => v.Year.OpeningGross);
                decimal additions = g.Sum(v => v.Year.Additions);
                // Gross removed for a class counts only disposed assets, each at its year's
                // closing gross.
                decimal disposalsGross = g.Sum(v => v.Year.Disposed ? v.Year.ClosingGross : 0m);
                // Closing gross is derived from the class sums rather than summed from the
                // YearRow, e.g. 1,000,000 + 200,000 − 150,000 = 1,050,000.
                decimal closingGross = openingGross + additions - disposalsGross;
                // Each asset's opening accumulated depreciation is its opening gross less opening
                // WDV, summed over the class.
                decimal openingAccum = g.Sum(v => v.Year.OpeningGross - v.Year.OpeningWdv);
                decimal depForYear = g.Sum(v => v.Year.DepForYear);
                decimal disposalsAccum = g.Sum(v => v.Year.Disposed ? v.Year.ClosingAccumDep : 0m);
                decimal closingAccum = openingAccum + depForYear - disposalsAccum;
                // A null or blank class name is labelled "(unclassified)". The builder derives the
                // net amounts.
                return BuildSch3PpeLine(
                    string.IsNullOrWhiteSpace(g.Key) ? "(unclassified)" : g.Key,
                    openingGross, additions, disposalsGross, closingGross,
                    openingAccum, depForYear, disposalsAccum, closingAccum);
            })
            .ToList();
    }

    /// <summary>
    /// Produces the same Schedule III figures as the class-wise exports, but with one row per
    /// asset.
    /// </summary>
    public static void ExportScheduleIiiPpeItemwise(
        string outPath,
        string clientName,
        string fyLabel,
        IReadOnlyList<AssetView> views,
        AmountUnit unit = AmountUnit.Rupees)
    {
        var tangibleRows = BuildScheduleIiiPpeItemRows(views, intangible: false);
        var intangibleRows = BuildScheduleIiiPpeItemRows(views, intangible: true);
        WriteScheduleIiiPpeItemwiseWorkbook(
            outPath,
            clientName,
            "Schedule III - Property, Plant and Equipment & Intangible Assets (Asset-wise) - " + fyLabel,
            "Schedule III PPE Items",
            tangibleRows,
            intangibleRows,
            unit);
    }

    /// <summary>
    /// Sorts by class and then asset code, both case-insensitive, so the rows of one class stay
    /// together.
    /// </summary>
    private static List<Sch3PpeItemLine> BuildScheduleIiiPpeItemRows(
        IReadOnlyList<AssetView> views,
        bool intangible)
    {
        return views
            .Where(v => v.IsIntangible == intangible)
            .OrderBy(v => v.ClassName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(v => v.Asset.Code, StringComparer.OrdinalIgnoreCase)
            .Select(v => new Sch3PpeItemLine(
                ClassName: string.IsNullOrWhiteSpace(v.ClassName) ? "(unclassified)" : v.ClassName,
                AssetName: v.Name,
                Code: v.Code,
                Metrics: Sch3MetricsFromView(v)))
            .ToList();
    }

    /// <summary>
    /// Derives one asset's ten figures by the same rules as FarRow.From and the class aggregation.
    /// Because every step is a sum or difference, adding up a class's asset rows gives that class's
    /// figures in the class-wise schedules.
    /// </summary>
    private static Sch3PpeMetrics Sch3MetricsFromView(AssetView v)
    {
        var y = v.Year;
        decimal openingGross = y.OpeningGross;
        decimal additions = y.Additions;
        decimal disposalsGross = y.Disposed ? y.ClosingGross : 0m;
        decimal closingGross = openingGross + additions - disposalsGross;
        decimal openingAccum = y.OpeningGross - y.OpeningWdv;
        decimal depForYear = y.DepForYear;
        decimal disposalsAccum = y.Disposed ? y.ClosingAccumDep : 0m;
        decimal closingAccum = openingAccum + depForYear - disposalsAccum;
        return new Sch3PpeMetrics(
            openingGross, additions, disposalsGross, closingGross,
            openingAccum, depForYear, disposalsAccum, closingAccum);
    }

    /// <summary>
    /// Recomputes the net amounts from the gross and accumulated figures instead of copying
    /// m.OpeningNet and m.ClosingNet. Since the short constructor derives those the same way, the
    /// results agree.
    /// </summary>
    private static Sch3PpeLine BuildSch3PpeLine(string particulars, Sch3PpeMetrics m) => new(
        particulars,
        m.OpeningGross, m.Additions, m.DisposalsGross, m.ClosingGross,
        m.OpeningAccum, m.DepForYear, m.DisposalsAccum, m.ClosingAccum,
        m.OpeningGross - m.OpeningAccum,
        m.ClosingGross - m.ClosingAccum);

    /// <summary>
    /// Overload used by the class aggregation: it wraps the eight figures in Sch3PpeMetrics and
    /// delegates to the overload above.
    /// </summary>
    private static Sch3PpeLine BuildSch3PpeLine(
        string particulars,
        decimal openingGross,
        decimal additions,
        decimal disposalsGross,
        decimal closingGross,
        decimal openingAccum,
        decimal depForYear,
        decimal disposalsAccum,
        decimal closingAccum)
        => BuildSch3PpeLine(particulars, new Sch3PpeMetrics(
            openingGross, additions, disposalsGross, closingGross,
            openingAccum, depForYear, disposalsAccum, closingAccum));

    /// <summary>
    /// Lays out the horizontal sheet: title rows 1–2, then either one block or blocks A and B, each
    /// ending in a TOTAL row of SUM formulas.
    /// </summary>
    private static void WriteScheduleIiiPpeWorkbook(
        string outPath,
        string clientName,
        string title,
        string sheetName,
        IReadOnlyList<Sch3PpeLine> tangibleRows,
        IReadOnlyList<Sch3PpeLine> intangibleRows,
        AmountUnit unit)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet(sheetName);
        Title(ws, clientName, title);
        var headers = new[]
        {
            "Particulars",
            "Gross carrying amount - Opening",
            "Additions",
            "Disposals / Adjustments",
            "Gross carrying amount - Closing",
            "Accumulated depreciation - Opening",
            "Depreciation for the year",
            "Deduction on disposals / adjustments",
            "Accumulated depreciation - Closing",
            "Net carrying amount - Opening",
            "Net carrying amount - Closing",
        };

        int totalRow;
        if (intangibleRows.Count == 0)
        {
            totalRow = WriteSch3HorizSection(ws, 5, null, headers, tangibleRows);
        }
        else
        {
            totalRow = WriteSch3HorizSection(ws, 5, "A. Property, Plant and Equipment", headers, tangibleRows);
            // Adding 2 leaves one blank row between block A's TOTAL and block B's heading.
            int cursor = totalRow + 2;
            totalRow = WriteSch3HorizSection(ws, cursor, "B. Intangible Assets", headers, intangibleRows);
        }

        // Formats every cell from row 6 through the last TOTAL in columns B to K. Heading and
        // header cells inside that range hold text, which a number format does not change.
        ws.Range(6, 2, totalRow, headers.Length).Style.NumberFormat.Format = ReportFormat.MoneyFormat;
        ws.Columns().AdjustToContents();
        // Freezing rows 1–5 holds the header in place only in the single-block layout; with two
        // blocks, row 5 is block A's heading.
        ws.SheetView.FreezeRows(5);
        ReportFormat.Finish(ws, unit, 3, intangibleRows.Count == 0 ? 5 : 6);
        wb.SaveAs(outPath);
    }

    /// <summary>Writes one horizontal Schedule III block: section heading, header row, asset rows,
    /// and a TOTAL row of SUM() formulas. Returns the TOTAL row's index.</summary>
    private static int WriteSch3HorizSection(
        IXLWorksheet ws,
        int startRow,
        string? sectionTitle,
        string[] headers,
        IReadOnlyList<Sch3PpeLine> rows)
    {
        int row = startRow;

        if (sectionTitle is not null)
        {
            ws.Cell(row, 1).Value = sectionTitle;
            ws.Range(row, 1, row, headers.Length).Merge();
            ws.Cell(row, 1).Style.Font.Bold = true;
            ws.Cell(row, 1).Style.Font.FontSize = 12;
            row++;
        }

        // Head writes the eleven headers across columns A to K.
        Head(ws, headers, row);
        row++;
        // dataStart is fixed before the loop so the TOTAL formulas cover exactly this block's data
        // rows.
        int dataStart = row;
        foreach (var line in rows)
        {
            int c = 1;
            ws.Cell(row, c++).Value = line.Particulars;
            // c is passed by ref and advances from 2 to 12 across the ten metric columns.
            WriteSch3MetricsCells(ws, row, ref c, line);
            row++;
        }

        // Column A holds the label, so sums start in column B. An empty block gets a literal 0
        // formula in each sum cell.
        WriteSch3TotalRow(ws, row, colCount: headers.Length, firstSumCol: 2, dataStartRow: dataStart);
        return row;
    }

    /// <summary>
    /// Lays out the vertical sheet. Block B starts one row after the row returned for block A,
    /// which is already one past A's last metric row, so a blank row separates them. Each section
    /// applies its own money format.
    /// </summary>
    private static void WriteScheduleIiiPpeVerticalWorkbook(
        string outPath,
        string clientName,
        string title,
        string sheetName,
        IReadOnlyList<Sch3PpeLine> tangibleRows,
        IReadOnlyList<Sch3PpeLine> intangibleRows,
        AmountUnit unit)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet(sheetName);
        Title(ws, clientName, title);

        int totalRow;
        if (intangibleRows.Count == 0)
        {
            totalRow = WriteSch3VertSection(ws, 5, null, tangibleRows);
        }
        else
        {
            totalRow = WriteSch3VertSection(ws, 5, "A. Property, Plant and Equipment", tangibleRows);
            int cursor = totalRow + 1;
            totalRow = WriteSch3VertSection(ws, cursor, "B. Intangible Assets", intangibleRows);
        }

        ws.Columns().AdjustToContents();
        ws.SheetView.FreezeRows(5);
        // Column A holds the metric labels, so freezing it keeps them visible while the class
        // columns scroll.
        ws.SheetView.FreezeColumns(1);
        ReportFormat.Finish(ws, unit, 3, headerRow: intangibleRows.Count == 0 ? 5 : 6);
        wb.SaveAs(outPath);
    }

    /// <summary>Writes one vertical-layout Schedule III block: optional section heading, asset
    /// classes across the top as columns, the ten metrics down the rows, and a TOTAL column of
    /// SUM() formulas. Returns the row after the last metric row.</summary>
    private static int WriteSch3VertSection(
        IXLWorksheet ws,
        int startRow,
        string? sectionTitle,
        IReadOnlyList<Sch3PpeLine> rows)
    {
        int row = startRow;

        // The column headers are Particulars, one column per class in list order, then TOTAL, so
        // headers.Length is the class count plus two.
        var headers = new[] { "Particulars" }
            .Concat(rows.Select(r => r.Particulars))
            .Append("TOTAL")
            .ToArray();

        if (sectionTitle is not null)
        {
            ws.Cell(row, 1).Value = sectionTitle;
            ws.Range(row, 1, row, headers.Length).Merge();
            ws.Cell(row, 1).Style.Font.Bold = true;
            ws.Cell(row, 1).Style.Font.FontSize = 12;
            row++;
        }

        Head(ws, headers, row);
        row++;
        int firstMetricRow = row;

        // Each pass writes one metric across all classes. Label i and selector i must describe the
        // same figure.
        for (int i = 0; i < Sch3VertMetricLabels.Length; i++)
        {
            ws.Cell(row, 1).Value = Sch3VertMetricLabels[i];

            int col = 2;
            foreach (var line in rows)
            {
                // After this loop, col is one past the last class column, which is where TOTAL
                // goes.
                ws.Cell(row, col++).Value = Sch3VertMetricSelectors[i](line);
            }

            // With three classes in B to D on row 7, this writes SUM(B7:D7) into E7. With no
            // classes, the TOTAL column is B and holds the literal formula 0.
            ws.Cell(row, col).FormulaA1 = rows.Count == 0 ? "0" : $"SUM({ws.Cell(row, 2).Address}:{ws.Cell(row, col - 1).Address})";
            row++;
        }

        // Formats only this block's metric rows, from column B through the TOTAL column.
        ws.Range(firstMetricRow, 2, row - 1, headers.Length).Style.NumberFormat.Format = ReportFormat.MoneyFormat;

        // Returns the row after the last metric row, not a total row, and the caller adds one more
        // to leave a blank gap.
        return row;
    }

    /// <summary>
    /// Lays out the asset-wise sheet like the horizontal one, with blocks separated by one blank
    /// row. Unlike the horizontal sheet, money formatting is done inside each section.
    /// </summary>
    private static void WriteScheduleIiiPpeItemwiseWorkbook(
        string outPath,
        string clientName,
        string title,
        string sheetName,
        IReadOnlyList<Sch3PpeItemLine> tangibleRows,
        IReadOnlyList<Sch3PpeItemLine> intangibleRows,
        AmountUnit unit)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet(sheetName);
        Title(ws, clientName, title);
        var headers = new[]
        {
            "Class",
            "Asset Name",
            "Code",
            "Gross carrying amount - Opening",
            "Additions",
            "Disposals / Adjustments",
            "Gross carrying amount - Closing",
            "Accumulated depreciation - Opening",
            "Depreciation for the year",
            "Deduction on disposals / adjustments",
            "Accumulated depreciation - Closing",
            "Net carrying amount - Opening",
            "Net carrying amount - Closing",
        };
        int totalRow;
        if (intangibleRows.Count == 0)
        {
            totalRow = WriteSch3ItemSection(ws, 5, null, headers, tangibleRows);
        }
        else
        {
            totalRow = WriteSch3ItemSection(ws, 5, "A. Property, Plant and Equipment", headers, tangibleRows);
            // Adding 2 leaves one blank row after block A's TOTAL.
            int cursor = totalRow + 2;
            totalRow = WriteSch3ItemSection(ws, cursor, "B. Intangible Assets", headers, intangibleRows);
        }

        ws.Columns().AdjustToContents();
        ws.SheetView.FreezeRows(5);
        ReportFormat.Finish(ws, unit, 3, intangibleRows.Count == 0 ? 5 : 6);
        wb.SaveAs(outPath);
    }

    /// <summary>Writes one asset-wise Schedule III block: section heading, header row, one row
    /// per asset (class, name, code and the ten metrics), and a TOTAL row of SUM() formulas.
    /// Returns the TOTAL row's index.</summary>
    private static int WriteSch3ItemSection(
        IXLWorksheet ws,
        int startRow,
        string? sectionTitle,
        string[] headers,
        IReadOnlyList<Sch3PpeItemLine> rows)
    {
        int row = startRow;

        if (sectionTitle is not null)
        {
            ws.Cell(row, 1).Value = sectionTitle;
            ws.Range(row, 1, row, headers.Length).Merge();
            ws.Cell(row, 1).Style.Font.Bold = true;
            ws.Cell(row, 1).Style.Font.FontSize = 12;
            row++;
        }

        Head(ws, headers, row);
        row++;
        int dataStart = row;

        foreach (var r in rows)
        {
            int c = 1;
            // Class, name and code fill columns A to C, so the metrics start at column D.
            ws.Cell(row, c++).Value = r.ClassName;
            ws.Cell(row, c++).Value = r.AssetName;
            ws.Cell(row, c++).Value = r.Code;
            WriteSch3MetricsCells(ws, row, ref c, r.Metrics);
            row++;
        }

        // Sums start at column 4 (D), the first metric column, because columns A to C hold text.
        WriteSch3TotalRow(ws, row, colCount: headers.Length, firstSumCol: 4, dataStartRow: dataStart);
        // The money range starts at the first data row, so it leaves out this block's heading and
        // header, and it ends on the TOTAL row.
        ws.Range(dataStart, 4, row, headers.Length).Style.NumberFormat.Format = ReportFormat.MoneyFormat;
        return row;
    }

    /// <summary>
    /// Writes the ten metrics into consecutive columns from c and leaves c one past the last. This
    /// order must match the metric headers of both the horizontal and the asset-wise layouts.
    /// </summary>
    private static void WriteSch3MetricsCells(IXLWorksheet ws, int r, ref int c, Sch3PpeMetrics m)
    {
        ws.Cell(r, c++).Value = m.OpeningGross;
        ws.Cell(r, c++).Value = m.Additions;
        ws.Cell(r, c++).Value = m.DisposalsGross;
        ws.Cell(r, c++).Value = m.ClosingGross;
        ws.Cell(r, c++).Value = m.OpeningAccum;
        ws.Cell(r, c++).Value = m.DepForYear;
        ws.Cell(r, c++).Value = m.DisposalsAccum;
        ws.Cell(r, c++).Value = m.ClosingAccum;
        ws.Cell(r, c++).Value = m.OpeningNet;
        ws.Cell(r, c++).Value = m.ClosingNet;
    }

    /// <summary>
    /// Rebuilds metrics from a class line through the short constructor, so the net columns are
    /// recomputed from the gross and accumulated figures rather than copied from the line.
    /// </summary>
    private static void WriteSch3MetricsCells(IXLWorksheet ws, int r, ref int c, Sch3PpeLine row)
    {
        WriteSch3MetricsCells(ws, r, ref c, new Sch3PpeMetrics(
            row.OpeningGross, row.Additions, row.DisposalsGross, row.ClosingGross,
            row.OpeningAccum, row.DepForYear, row.DisposalsAccum, row.ClosingAccum));
    }

    /// <summary>
    /// Writes a TOTAL row of SUM formulas, so the totals follow any later edit to the data cells.
    /// lastRow &lt; dataStartRow means the block has no data rows, and each sum cell then gets 0.
    /// For example, data on rows 7–9 with TOTAL on row 10 gives SUM(B7:B9) in column B.
    /// </summary>
    private static void WriteSch3TotalRow(IXLWorksheet ws, int r, int colCount, int firstSumCol, int dataStartRow)
    {
        ws.Cell(r, 1).Value = "TOTAL";
        ws.Range(r, 1, r, colCount).Style.Font.Bold = true;
        ws.Range(r, 1, r, colCount).Style.Border.TopBorder = XLBorderStyleValues.Thin;
        int lastRow = r - 1;
        for (int col = firstSumCol; col <= colCount; col++)
        {
            ws.Cell(r, col).FormulaA1 = lastRow < dataStartRow
                ? "0"
                : $"SUM({ws.Cell(dataStartRow, col).Address}:{ws.Cell(lastRow, col).Address})";
        }
    }

    /// <summary>
    /// Lazily yields an asset's addition lines: at most one "New asset" line, then capital
    /// additions in date order. Each line is kept only when its own date maps to the requested
    /// financial year.
    /// </summary>
    private static IEnumerable<AdditionExportLine> CollectAdditionLines(AssetView v, int fyStartYear, int fyStartMonth)
    {
        var a = v.Asset;
        // An asset that has an opening-as-on date plus an opening WDV or opening accumulated
        // depreciation counts as brought forward with balances. It is then never reported as a new
        // asset, even if its put-to-use date falls in this year.
        bool openedAsBalanceSheet =
            a.OpeningAsOnDate.HasValue &&
            (a.OpeningWdv.HasValue || a.OpeningAccumDep.HasValue);

        if (!openedAsBalanceSheet &&
            FinancialYear.StartYearOf(a.PutToUseDate, fyStartMonth) == fyStartYear)
        {
            // A new-asset line uses the put-to-use date, the asset's vendor and invoice details,
            // no description, and the full gross cost as the amount.
            yield return new AdditionExportLine(
                v.Code, v.Name, v.ClassName, "New asset", a.PutToUseDate,
                a.Supplier, a.VendorGstin, a.VendorState, a.InvoiceNo, a.InvoiceDate, null, a.GrossCost);
        }

        // Capital additions from another financial year are skipped. Kept additions carry no
        // vendor GSTIN, vendor state or invoice date, and those become blank cells.
        foreach (var add in a.Additions.OrderBy(x => x.Date))
        {
            if (FinancialYear.StartYearOf(add.Date, fyStartMonth) != fyStartYear)
                continue;
            yield return new AdditionExportLine(
                v.Code, v.Name, v.ClassName, "Capital addition", add.Date,
                add.Vendor, null, null, add.InvoiceNo, null, add.Description, add.Amount);
        }
    }

    /// <summary>
    /// Writes the client name in bold 14pt on row 1 and the subtitle on row 2, leaving rows 3–4 for
    /// the caller.
    /// </summary>
    private static void Title(IXLWorksheet ws, string client, string subtitle)
    {
        ws.Cell(1, 1).Value = client;
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 1).Style.Font.FontSize = 14;
        ws.Cell(2, 1).Value = subtitle;
    }

    /// <summary>
    /// Writes one header row starting at column A, in bold white wrapped text on a dark blue fill.
    /// </summary>
    private static void Head(IXLWorksheet ws, string[] headers, int row)
    {
        for (int i = 0; i < headers.Length; i++)
        {
            var c = ws.Cell(row, i + 1);
            c.Value = headers[i];
            c.Style.Font.Bold = true;
            c.Style.Fill.BackgroundColor = XLColor.FromHtml("#1F4E79");
            c.Style.Font.FontColor = XLColor.White;
            c.Style.Alignment.WrapText = true;
        }
    }

}
