using ClosedXML.Excel;

namespace FAR.Core.Services;

/// <summary>
/// Renders a <see cref="JournalPlan"/> as a day-book layout for ERP import: one row per ledger line,
/// with Date / Voucher / Type / Ledger / Debit / Credit / Narration. Voucher numbers run 1..n inside
/// each sheet and are repeated on every line of a voucher, which is how importers group the lines
/// back together.
/// </summary>
public static class JournalExporter
{
    public static void Export(string outPath, string clientName, int fyStartYear, int fyStartMonth,
        JournalPlan plan, AmountUnit unit = AmountUnit.Rupees)
    {
        var fy = new Depreciation.FinancialYear(fyStartYear, fyStartMonth);

        using var wb = new XLWorkbook();
        WriteSheet(wb, "Monthly Postings", clientName,
            "Month-end depreciation journal — " + fy.Label, plan.MonthEndDepreciation, unit);
        // The year-end voucher comes first, then disposals, then additions; each list keeps the
        // order the builder gave it.
        var events = new List<JournalEntry>();
        if (plan.YearEndDepreciation != null) events.Add(plan.YearEndDepreciation);
        events.AddRange(plan.Disposals);
        events.AddRange(plan.Additions);
        WriteSheet(wb, "Year-end & Events", clientName,
            "Year-end depreciation, disposals & additions — " + fy.Label, events, unit);
        wb.SaveAs(outPath);
    }

    private static void WriteSheet(XLWorkbook wb, string sheetName, string clientName, string subtitle,
        IReadOnlyList<JournalEntry> entries, AmountUnit unit)
    {
        var ws = wb.AddWorksheet(sheetName);
        ws.Cell(1, 1).Value = clientName; ws.Cell(1, 1).Style.Font.Bold = true; ws.Cell(1, 1).Style.Font.FontSize = 14;
        ws.Cell(2, 1).Value = subtitle;

        string[] heads = { "Date", "Voucher", "Type", "Ledger", "Debit", "Credit", "Narration" };
        for (int c = 0; c < heads.Length; c++)
        {
            var h = ws.Cell(4, c + 1); h.Value = heads[c]; h.Style.Font.Bold = true;
            h.Style.Fill.BackgroundColor = XLColor.FromHtml("#1F4E79"); h.Style.Font.FontColor = XLColor.White;
        }

        // Data starts under the header in row 4. Voucher numbers restart at 1 on each sheet.
        int row = 5, voNo = 0;
        foreach (var e in entries)
        {
            voNo++;
            bool first = true;
            foreach (var l in e.Lines)
            {
                ws.Cell(row, 1).Value = e.Date;
                ws.Cell(row, 2).Value = voNo;
                ws.Cell(row, 3).Value = e.Kind;
                // Credit lines are indented one level by the cell style, so the ledger name stays
                // exact for importers; grouping is by voucher number.
                ws.Cell(row, 4).Value = l.Ledger;
                if (l.Credit != 0m) ws.Cell(row, 4).Style.Alignment.Indent = 1;
                if (l.Debit != 0m) ws.Cell(row, 5).Value = l.Debit;
                if (l.Credit != 0m) ws.Cell(row, 6).Value = l.Credit;
                // The narration goes only on a voucher's first line; the others are grouped by
                // voucher number.
                if (first) { ws.Cell(row, 7).Value = e.Narration ?? e.Title; first = false; }
                row++;
            }
            // After the loop, row is one past the blank line, so the format ranges below also
            // cover a trailing empty row.
            row++;                                     // blank line between vouchers
        }

        // Formats are applied only when at least one line was written.
        if (row > 5)
        {
            ws.Range(5, 1, row, 1).Style.DateFormat.Format = "dd-MMM-yyyy";
            // Finish rescales only cells carrying exactly this format, so Debit and Credit are
            // tagged here before the call.
            ws.Range(5, 5, row, 6).Style.NumberFormat.Format = ReportFormat.MoneyFormat;
        }
        // Widths are set before Finish, which caps them at 40 and uses them to pick the page
        // orientation.
        ws.Columns().AdjustToContents();
        ws.SheetView.FreezeRows(4);
        // Row 3 was left empty so the unit caption goes there.
        ReportFormat.Finish(ws, unit, captionRow: 3, headerRow: 4);
    }
}
