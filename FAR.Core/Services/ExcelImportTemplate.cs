using ClosedXML.Excel;

namespace FAR.Core.Services;

/// <summary>
/// Produces the official client import template — a ready-to-fill workbook with the exact
/// column headers the importer recognises (the wizard then auto-maps by header alias), plus a
/// sample row.
/// </summary>
public static class ExcelImportTemplate
{
    public const string FileName = "JustFAR_Import_Template.xlsx";

    public static void Write(string path)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Assets");

        // Official import contract (documented below, headers auto-map even if reordered):
        //   Code                   Unique asset code (blank = auto-assigned on import).
        //   Asset Name             Required. Free text.
        //   Class / Sub Class      Free text; matched to masters by name (found or created).
        //   Location / Custodian   Free text; matched to masters by name (found or created).
        //   Vendor Name            Free text; e.g. Dell, Honda.
        //   Vendor GSTIN/State     Optional; used for the GST ITC ledger.
        //   Invoice No / Date      Date accepts dd/mm/yyyy, yyyy-mm-dd, etc.
        //   Put to Use Date        REQUIRED — drives proration and eligibility.
        //   Qty                    Whole number; default 1.
        //   Gross Cost             REQUIRED — > 0. Total incl. GST.
        //   Residual Value         Optional; defaults to 0.
        //   Method                 SLM or WDV; blank = class default.
        //   Useful Life (yrs)      SLM only; blank = class default.
        //   Dep Rate %             Optional WDV/SLM rate override.
        //   Opening WDV            Transition cases: book WDV as on opening date.
        //   Accumulated Dep        Transition cases: total depreciation so far.
        //   Opening As On          The date the two figures above are as of.

        var headers = new[]
        {
            "Code", "Asset Name", "Class", "Sub Class", "Location", "Custodian",
            "Vendor Name", "Vendor GSTIN", "Vendor State", "Invoice No", "Invoice Date",
            "Put to Use Date", "Qty", "Gross Cost", "Residual Value", "Method",
            "Useful Life (yrs)", "Dep Rate %", "Opening WDV", "Accumulated Dep", "Opening As On"
        };
        // Headers must stay within the importer's aliases; "Asset Name" matches Name only through
        // its "name" alias, since the longer headers claim their columns first.
        for (int i = 0; i < headers.Length; i++) ws.Cell(1, i + 1).Value = headers[i];

        ws.Row(1).Style.Font.Bold = true;
        ws.Row(1).Style.Fill.BackgroundColor = XLColor.FromHtml("#ECF0F1");

        // Sample row (delete before import or use it as a guide)
        ws.Cell(2, 1).Value = "FA-0001";
        ws.Cell(2, 2).Value = "Sample laptop";
        ws.Cell(2, 3).Value = "Computers & Peripherals";
        ws.Cell(2, 4).Value = "Laptops";
        ws.Cell(2, 5).Value = "Head Office";
        ws.Cell(2, 6).Value = "IT Manager";
        ws.Cell(2, 7).Value = "Acme Suppliers";
        // The sample GSTIN is only a filler value for the layout.
        ws.Cell(2, 8).Value = "27AABCU9603R1ZM";
        ws.Cell(2, 9).Value = "Maharashtra";
        ws.Cell(2, 10).Value = "INV-1001";
        // Real DateTime values are stored so the importer reads them as dates and never parses
        // them as culture-dependent text.
        ws.Cell(2, 11).Value = new DateTime(2025, 4, 15);
        ws.Cell(2, 12).Value = new DateTime(2025, 4, 20);
        ws.Cell(2, 13).Value = 1;
        // A number, not text, so the importer parses it directly; the row must stay above 0 or the
        // gross-cost check rejects it.
        ws.Cell(2, 14).Value = 75000;
        ws.Cell(2, 15).Value = 0;
        ws.Cell(2, 16).Value = "WDV";
        // Left blank so the class default useful life is used.
        ws.Cell(2, 17).Value = "";
        ws.Cell(2, 18).Value = 40;
        ws.Range(2, 11, 2, 12).Style.DateFormat.Format = "dd-MMM-yyyy";
        // Lakh-style grouping affects display only; the stored value stays a plain number.
        ws.Range(2, 14, 2, 15).Style.NumberFormat.Format = ReportFormat.MoneyFormat;

        ws.Columns().AdjustToContents();
        // The header row stays frozen in view because the mapping reads headers from row 1.
        ws.SheetView.FreezeRows(1);
        wb.SaveAs(path);
    }
}
