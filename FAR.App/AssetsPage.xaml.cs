/*
 * Shows the session's asset projections in a grid with a class dropdown and free-text search, and
 * starts add, edit, delete, dispose or undo-disposal, and Excel import. Init must run before the
 * page is loaded: on Loaded the page subscribes Reload to the session's Changed event and loads,
 * and on Unloaded it unsubscribes. Reload fetches the views asynchronously, builds one searchable
 * string per asset, and rebuilds the class list. ApplyFilter then narrows that cached list and
 * writes the totals into the footer. Every action that changes data finishes by calling the
 * session's InvalidateCache and Raise.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using FAR.Core.Domain;
using FAR.Core.Services;

namespace FAR.App
{
    public partial class AssetsPage : UserControl, IClientPage
    {
        /// <summary>
        /// Null until Init runs; every action and the reload path check it first.
        /// </summary>
        private ClientSession _s;
        private readonly MainWindow _shell;
        /// <summary>
        /// The unfiltered result of the last Reload, each view paired with its search string, so
        /// typing or picking a class filters in memory without fetching again.
        /// </summary>
        private List<(AssetView View, string Hay)> _all = new();

        public AssetsPage(MainWindow shell)
        {
            InitializeComponent();
            _shell = shell;
        }

        public void Init(ClientSession s)
        {
            _s = s;
            // Subscribed while shown, so returning to the page follows session changes again.
            Loaded += (_, _) => { s.Changed += Reload; Reload(); };
            Unloaded += (_, _) => { if (_s != null) _s.Changed -= Reload; };
        }

        /// <summary>
        /// Read-only mode is enforced in each action by checking _s.ReadOnly, so nothing is toggled
        /// here.
        /// </summary>
        public void SetReadOnly(bool ro) { }

        private async void Reload()
        {
            if (_s == null || !IsLoaded) return;
            // Snapshot taken before the await; if either value changes while GetViewsAsync runs,
            // the result is dropped below, so an older fetch cannot overwrite a newer one.
            int gen = _s.ViewGeneration, fy = _s.FyStartYear;

            FootTxt.Text = "Loading…";
            // Clears the grid so old rows are not shown while the fetch is pending.
            Grid.ItemsSource = null;

            // Built once per reload and passed to BuildHaystack, so an asset's custodian name can
            // be searched through its id.
            var cust = _s.Svc.Custodians().ToDictionary(c => c.Id, c => c.Name);
            List<AssetView> raw;
            try
            {
                raw = await _s.GetViewsAsync();
            }
            catch (Exception ex)
            {
                FootTxt.Text = "Error: " + ex.Message;
                return;
            }
            if (_s == null || gen != _s.ViewGeneration || fy != _s.FyStartYear) return; // stale load

            _all = raw.Select(v => (v, BuildHaystack(v, cust))).ToList();

            // Non-empty class names, de-duplicated and sorted, which fill the dropdown after the
            // fixed "All classes" entry.
            var classes = _all.Select(r => r.View.ClassName).Where(c => !string.IsNullOrEmpty(c)).Distinct().OrderBy(c => c).ToList();
            var prev = ClassFilter.SelectedItem as string;
            // Detached so that clearing and refilling the items, and restoring the selection, do
            // not run ApplyFilter on each change; it is reattached once the list is rebuilt.
            ClassFilter.SelectionChanged -= Filter_Changed;
            ClassFilter.Items.Clear();
            ClassFilter.Items.Add("All classes");
            foreach (var c in classes) ClassFilter.Items.Add(c);
            // Keeps the previous class if it still exists; for example, a previous "Vehicles" with
            // no vehicles left after a reload falls back to "All classes".
            ClassFilter.SelectedItem = prev != null && ClassFilter.Items.Contains(prev) ? prev : "All classes";
            ClassFilter.SelectionChanged += Filter_Changed;

            ApplyFilter();
        }

        private void ApplyFilter()
        {
            if (_s == null) return;

            IEnumerable<(AssetView View, string Hay)> q = _all;

            // "All classes" is the sentinel entry added in Reload and means no class filter.
            if (ClassFilter.SelectedItem is string cls && cls != "All classes")
                q = q.Where(r => r.View.ClassName == cls);

            var text = SearchBox.Text?.Trim();
            if (!string.IsNullOrEmpty(text))
            {
                // Splitting with a null separator splits on whitespace, and every token must
                // appear as a case-insensitive substring: "dell 2023" matches only assets whose
                // search string contains both "dell" and "2023".
                var tokens = text.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);
                q = q.Where(r => tokens.All(t =>
                    r.Hay.Contains(t, StringComparison.OrdinalIgnoreCase)));
            }

            var list = q.Select(r => r.View).ToList();
            Grid.ItemsSource = list;

            // Totals cover only the filtered list, so the footer matches the visible rows.
            var tot = _s.Svc.Totals(list);
            var line = $"Showing {list.Count} asset(s)   |   Gross ₹ {Fmt.Money(tot.ClosingGross)}   |   Dep/Amort ₹ {Fmt.Money(tot.DepForYear)}   |   Net WDV ₹ {Fmt.Money(tot.ClosingWdv)}";
            
            // The intangible subtotal is added only when at least one visible asset is intangible.
            var intangible = list.Where(v => v.IsIntangible).ToList();
            if (intangible.Count > 0)
            {
                var itot = _s.Svc.Totals(intangible);
                line += $"   |   Intangible: {intangible.Count}, Amort ₹ {Fmt.Money(itot.DepForYear)}, Net ₹ {Fmt.Money(itot.ClosingWdv)}";
            }

            FootTxt.Text = line;
            // Shows "40 asset(s)" when nothing is filtered out and "12 of 40" otherwise.
            FilterHint.Text = list.Count == _all.Count ? $"{list.Count} asset(s)" : $"{list.Count} of {_all.Count}";
        }

        private void Filter_Changed(object s, RoutedEventArgs e) => ApplyFilter();

        /// <summary>
        /// Null when no row is selected; the Try methods return false in that case.
        /// </summary>
        public AssetView SelectedView => Grid.SelectedItem as AssetView;

        // Builds one string per asset holding every value shown in the grid (formatted + raw), so a
        // typed search token can match any of them. Kept separate from ApplyFilter so the filter
        // is a simple All-tokens-contained scan against an already-built string, re-built only when fresh
        // projections arrive.
        private static string BuildHaystack(AssetView v, IReadOnlyDictionary<int, string> cust)
        {
            var a = v.Asset; var y = v.Year;
            var sb = new System.Text.StringBuilder(320);
            // Skips null and empty values and separates entries with one space, so missing fields
            // add nothing.
            static void Add(object x, System.Text.StringBuilder sb) { if (x == null) return; var s = x.ToString(); if (string.IsNullOrEmpty(s)) return; if (sb.Length > 0) sb.Append(' '); sb.Append(s); }
            // Adds the raw decimal and its Fmt.Money form, so a search matches either the plain or
            // the formatted amount.
            static void AddAmt(decimal d, System.Text.StringBuilder sb) { Add(d, sb); Add(Fmt.Money(d), sb); }
            // Three forms of each date, such as 05-Mar-2022, 05/03/2022 and 2022 in an English
            // culture, so the year alone also matches.
            static void AddDate(DateTime dt, System.Text.StringBuilder sb) { Add(dt.ToString("dd-MMM-yyyy"), sb); Add(dt.ToString("dd/MM/yyyy"), sb); Add(dt.Year, sb); }

            Add(v.ClassName, sb); Add(v.SubClassName, sb); Add(v.LocationName, sb); Add(v.CustodianName, sb); Add(v.NatureLabel, sb);
            Add(v.Code, sb); Add(v.Name, sb); Add(v.SupplierName, sb); Add(v.InvoiceNo, sb);
            Add(a.VendorGstin, sb); Add(a.VendorState, sb); Add(a.Notes, sb); Add(a.SoldToName, sb); Add(a.SoldToGstinPan, sb);

            // A custodian id that is not in the dictionary yields null, which Add skips.
            if (a.CustodianId is int cid) Add(cust.GetValueOrDefault(cid), sb);

            Add(a.Method, sb); Add(a.Status, sb); Add(a.UsefulLifeYears, sb); Add(a.DepRatePct, sb); Add(a.Quantity, sb);
            AddAmt(a.GrossCost, sb);
            AddAmt(a.ResidualValue, sb);
            if (a.OpeningWdv is decimal owdv) AddAmt(owdv, sb);
            if (a.OpeningAccumDep is decimal oAcc) AddAmt(oAcc, sb);
            if (a.SaleProceeds is decimal sale) AddAmt(sale, sb);
            AddDate(a.InvoiceDate, sb); AddDate(a.PutToUseDate, sb);
            if (a.OpeningAsOnDate is DateTime oa) AddDate(oa, sb);
            if (a.DisposalDate is DateTime dd) AddDate(dd, sb);

            AddAmt(y.OpeningGross, sb); AddAmt(y.Additions, sb); AddAmt(y.ClosingGross, sb);
            AddAmt(y.OpeningWdv, sb); AddAmt(y.DepForYear, sb); AddAmt(y.ClosingWdv, sb); AddAmt(y.ClosingAccumDep, sb);
            // A zero profit or loss on sale is left out of the search string.
            if (y.ProfitLossOnSale != 0m) AddAmt(y.ProfitLossOnSale, sb);
            Add(y.FyLabel, sb);
            return sb.ToString();
        }

        public void AddAsset()
        {
            // Does nothing when there is no session or the session is read-only.
            if (_s == null || _s.ReadOnly) return;
            var dlg = new AssetEntryWindow(_s) { Owner = _shell };
            // The cache is invalidated only when the dialog reports success.
            if (dlg.ShowDialog() == true) { _s.InvalidateCache(); _s.Raise(); }
        }

        /// <summary>
        /// Returns false only when there is no session or no selection; true means the request was
        /// handled, even when read-only mode blocks it.
        /// </summary>
        public bool TryEditSelected()
        {
            if (_s == null || SelectedView == null) return false;
            if (_s.ReadOnly) return true;

            // A disposed asset still opens in the dialog, but its result is ignored and nothing is
            // refreshed.
            if (SelectedView.Asset.Status == AssetStatus.Disposed)
            {
                new AssetEntryWindow(_s, SelectedView.Asset) { Owner = _shell }.ShowDialog();
                return true;
            }

            var dlg = new AssetEntryWindow(_s, SelectedView.Asset) { Owner = _shell };
            if (dlg.ShowDialog() == true) { _s.InvalidateCache(); _s.Raise(); }
            return true;
        }

        public bool TryDeleteSelected()
        {
            if (_s == null || SelectedView == null) return false;
            if (_s.ReadOnly) return true;
            
            if (MessageBox.Show(_shell, $"Delete asset {SelectedView.Asset.Code} — {SelectedView.Asset.Name}?",
                    "Confirm delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                Asset? asset;
                // The entity is fetched again by Id under CtxLock, as all access to the context
                // here is done under that lock.
                lock (_s.CtxLock) asset = _s.Ctx.Assets.Find(SelectedView.Asset.Id);
                // Null if the asset no longer exists, in which case nothing happens.
                if (asset != null)
                {
                    try
                    {
                        // Only a DbUpdateException whose inner message mentions FOREIGN KEY is
                        // caught and shown as a warning; any other exception propagates.
                        _s.Svc.Delete(asset, _s.CtxLock);
                        _s.InvalidateCache(); _s.Raise();
                    }
                    catch (DbUpdateException ex) when (ex.InnerException?.Message.Contains("FOREIGN KEY") == true)
                    {
                        MessageBox.Show(_shell, "Cannot delete " + asset.Code + ": " + ex.InnerException.Message, "Cannot delete", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            return true;
        }

        public bool TryDisposeSelected()
        {
            // The same command disposes an active asset or undoes a disposed one, depending on its
            // stored status.
            if (_s == null || SelectedView == null) return false;
            if (_s.ReadOnly) return true;

            Asset asset;
            lock (_s.CtxLock)
            {
                // Additions are included to work out the last addition date below; First throws if
                // the asset is gone.
                asset = _s.Ctx.Assets.Include(x => x.Additions).First(x => x.Id == SelectedView.Asset.Id);
            }

            if (asset.Status == AssetStatus.Disposed)
            {
                if (MessageBox.Show(_shell, $"Undo disposal for {asset.Code} — {asset.Name}?\n\nThe asset will return to Active status.",
                        "Undo disposal", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    try
                    {
                        _s.Svc.UndoDisposal(asset, _s.CtxLock);
                        _s.InvalidateCache(); _s.Raise();
                    }
                    catch (InvalidOperationException ex)
                    {
                        MessageBox.Show(_shell, ex.Message, "Cannot undo", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                return true;
            }

            // The latest of the put-to-use date and all addition dates. For example, put to use
            // 1-Apr-2020 with additions on 10-Jun-2021 and 3-Jan-2022 gives 3-Jan-2022, which is
            // passed to the dispose dialog.
            var lastAddition = asset.PutToUseDate;
            if (asset.Additions.Count > 0)
                lastAddition = new[] { lastAddition }.Concat(asset.Additions.Select(x => x.Date)).Max();

            var dlg = new DisposeWindow(asset.Code, asset.Name, lastAddition,
                                        asset.DisposalDate, asset.SaleProceeds, asset.SoldToName, asset.SoldToGstinPan) { Owner = _shell };
            if (dlg.ShowDialog() != true) return true;

            // The tracked entity is changed in place before Save, so a failed save leaves these
            // values in memory.
            asset.Status = AssetStatus.Disposed;
            asset.DisposalDate = dlg.DisposalDate;
            asset.SaleProceeds = dlg.SaleProceeds;
            asset.SoldToName = dlg.SoldToName;
            asset.SoldToGstinPan = dlg.SoldToGstinPan;

            
            try { _s.Svc.Save(asset, false, _s.CtxLock); }
            catch (InvalidOperationException ex)
            {
                // Reloading the entry throws away the in-memory status and sale fields, so the
                // context does not keep a disposal that Save rejected.
                lock (_s.CtxLock) { _s.Ctx.Entry(asset).Reload(); }
                MessageBox.Show(_shell, ex.Message, "Cannot dispose", MessageBoxButton.OK, MessageBoxImage.Warning);
                return true;
            }
            _s.InvalidateCache(); _s.Raise();
            return true;
        }

        public void ImportExcel()
        {
            if (_s == null || _s.ReadOnly) return;
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", Title = "Import FAR from Excel" };
            if (dlg.ShowDialog(_shell) != true) return;
            var win = new ImportWindow(_s.Ctx, dlg.FileName) { Owner = _shell };
            // The status bar reports the count that the import window exposes.
            if (win.ShowDialog() == true) { _s.InvalidateCache(); _s.Raise(); _shell.Status($"Imported {win.ImportedCount} assets"); }
        }

        private void Grid_DoubleClick(object s, MouseButtonEventArgs e)
        {
            // Editing by double-click happens only when a session is present and not read-only.
            if (_s?.ReadOnly == false) TryEditSelected();
        }
    }
}
