/*
 * Shows the depreciation and event vouchers that AssetService builds for the session's financial
 * year, and exports them to Excel. The plan is built on a background thread from a separate
 * read-only context on the session's file. It is then flattened into one grid row per ledger line:
 * month-end depreciation in one grid, and year-end depreciation, disposals and additions in the
 * other. Export passes the same plan to JournalExporter and is enabled only once loading has found
 * at least one voucher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using FAR.Core.Data;
using FAR.Core.Services;
using Microsoft.Win32;

namespace FAR.App;

public partial class JournalWindow : Window
{
    private readonly ClientSession _s;
    private JournalPlan? _plan;

    public JournalWindow(ClientSession s)
    {
        InitializeComponent();
        _s = s;
        var profile = _s.Svc.Profile();
        App.ApplyBrandTo(this, profile.BrandPrimaryColor, profile.BrandAccentColor);
        HeaderTxt.Text = "ERP Journal — " + profile.Name;
        FyBadge.Text = _s.Fy.Label;
        SubTxt.Text = "Balanced vouchers ready to post in Tally, Busy, or your accounting software.";

        // The plan is built once the window has loaded, not in the constructor.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        ExportBtn.IsEnabled = false;
        // Session values are read on the UI thread first; the background task then opens its own
        // read-only context instead of using the session's service.
        int fyYear = _s.FyStartYear;
        string path = _s.Path;

        try
        {
            _plan = await Task.Run(() =>
            {
                using var ctx = FarFile.OpenReadOnly(path);
                var svc = new AssetService(ctx);
                return svc.BuildJournalForFy(fyYear);
            });
        }
        catch (Exception ex)
        {
            FootTxt.Text = "Error: " + ex.Message;
            return;
        }

        // Notes from the plan are joined onto one line and the panel is shown only when there are
        // any.
        if (_plan.Notes.Count > 0)
        {
            NoteTxt.Text = string.Join("  •  ", _plan.Notes);
            NotePanel.Visibility = Visibility.Visible;
        }

        var monthRows = Flatten(_plan.MonthEndDepreciation);
        MonthGrid.ItemsSource = monthRows;

        var yearEvents = new List<JournalEntry>();
        // Year grid order: year-end depreciation first (when present), then disposals, then
        // additions.
        if (_plan.YearEndDepreciation != null) yearEvents.Add(_plan.YearEndDepreciation);
        yearEvents.AddRange(_plan.Disposals);
        yearEvents.AddRange(_plan.Additions);
        var yearRows = Flatten(yearEvents);
        YearGrid.ItemsSource = yearRows;

        int monthVouchers = _plan.MonthEndDepreciation.Count;
        int yearVouchers = yearEvents.Count;
        if (monthVouchers == 0 && yearVouchers == 0)
        {
            FootTxt.Text = "No journal entries for this financial year — check assets, depreciation, and ERP ledger mapping.";
            // With no vouchers at all, the second tab is selected.
            Tabs.SelectedIndex = 1;
        }
        else
        {
            FootTxt.Text = $"{monthVouchers} month-end voucher(s), {monthRows.Count} line(s)" +
                $"   |   {yearVouchers} year-end / event voucher(s), {yearRows.Count} line(s)";
            // Selects the second tab when only year-end or event vouchers exist.
            if (monthVouchers == 0) Tabs.SelectedIndex = 1;
        }
        ExportBtn.IsEnabled = monthVouchers > 0 || yearVouchers > 0;
    }

    /// <summary>
    /// Voucher numbers start at 1 for each list passed in, so the two grids number their vouchers
    /// independently.
    /// </summary>
    private static List<JournalLineRow> Flatten(IReadOnlyList<JournalEntry> entries)
    {
        var rows = new List<JournalLineRow>();
        int voucherNo = 0;
        foreach (var e in entries)
        {
            voucherNo++;
            bool first = true;
            foreach (var l in e.Lines)
            {
                rows.Add(new JournalLineRow
                {
                    Date = e.Date,
                    VoucherNo = voucherNo,
                    Kind = e.Kind,
                    Ledger = l.Credit != 0 ? "To " + l.Ledger : l.Ledger,
                    Debit = l.Debit == 0 ? null : l.Debit,
                    Credit = l.Credit == 0 ? null : l.Credit,
                    Narration = first ? e.Narration ?? e.Title : null,
                });
                first = false;
            }
        }
        return rows;
    }

    private sealed class JournalLineRow
    {
        public DateTime Date { get; init; }
        public int VoucherNo { get; init; }
        public string Kind { get; init; } = "";
        public string Ledger { get; init; } = "";
        public decimal? Debit { get; init; }
        public decimal? Credit { get; init; }
        public string? Narration { get; init; }
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // _plan stays null when loading failed.
        if (_plan == null) return;
        var profile = _s.Svc.Profile();
        var dlg = new SaveFileDialog
        {
            Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = $"JournalEntries_{profile.Name}_{_s.Fy.Label}.xlsx".Replace(' ', '_'),
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            JournalExporter.Export(dlg.FileName, profile.Name, _s.FyStartYear, _s.Svc.FyStartMonth(), _plan);
            FootTxt.Text = "Exported " + Path.GetFileName(dlg.FileName);
            var open = MessageBox.Show(this, "Open exported file?", "Done",
                MessageBoxButton.YesNo);
            if (open == MessageBoxResult.Yes)
                Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Export failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
