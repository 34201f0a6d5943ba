/*
 * Opens one client FAR database at a time into a ClientSession and drives the dashboard, asset
 * register and report pages from the ribbon. OpenFile claims the path in OpenFileRegistry, tears
 * down any previous session, takes a file lock unless opening read-only, opens the context, and
 * wires the session's Changed event to RefreshHeader. RestoreFile and OnClosed release a session
 * in the same order: unsubscribe, PrepareClose, ReleaseFileLock, FarFile.Close, then Unregister.
 * The financial-year combo holds items of the form label plus "|" plus start year, and its
 * selection is pushed into the session's FyStartYear. Most commands return early while no file is
 * open.
 */
using System.Windows;
using System.Windows.Input;
using FAR.Core.Data;
using FAR.Core.Depreciation;

namespace FAR.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Null while the welcome screen shows; OpenFile replaces it and RestoreFile clears it while
    /// the file on disk is swapped.
    /// </summary>
    private ClientSession? _session;
    /// <summary>
    /// True only while BuildFyList rewrites the combo, so Fy_Changed ignores the selection events
    /// raised by Items.Clear and SelectedIndex writes; BuildFyList sets FyStartYear itself once at
    /// the end.
    /// </summary>
    private bool _loadingFy;
    /// <summary>
    /// Stays null until AddFy_Click, can only go down from there, and is not reset when another
    /// file is opened in this window.
    /// </summary>
    private int? _fyLo;        // smallest start year shown (grows when user adds an older FY)
    /// <summary>
    /// Pages are recreated by BuildPages for each opened file and stay null before the first open.
    /// </summary>
    private DashboardPage? _dash;
    private AssetsPage? _assets;
    private ReportsPage? _reports;
    private bool _ribbonExpanded = true;
    /// <summary>
    /// Always true, so SetRibbonExpanded ignores every request to collapse the ribbon body.
    /// </summary>
    private readonly bool _ribbonPinned = true;

    /// <summary>
    /// Applies the default App.Branding colours and titles, then starts with the ribbon tabs
    /// disabled until a file is opened.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        App.ApplyBrandTo(this, App.Branding.PrimaryColor, App.Branding.AccentColor);
        AppTitleTxt.Text = Title = WelcomeTitle.Text = App.Branding.AppTitle;
        FirmTag.Text = $"by {App.Branding.FirmName}";
        SetRibbonEnabled(false);
        UpdateRibbonPanel();
        SetRibbonExpanded(true);
    }

    /// <summary>
    /// Returns true only when the file is open and the dashboard is showing; a duplicate open, a
    /// lock conflict or any exception shows a message box and returns false.
    /// </summary>
    public bool OpenFile(string path, bool readOnly = false)
    {
        try
        {
            // The registry is checked before the current session is touched, so a refused
            // duplicate leaves this window's file open and brings the owning window forward.
            if (!OpenFileRegistry.TryRegister(path, this, out var other, out var err))
            {
                other?.Activate();
                MessageBox.Show(this, err, "Already open",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            if (_session != null)
            {
                // Unsubscribing first keeps RefreshHeader from running against a context that is
                // about to be closed.
                _session.Changed -= OnSessionChanged;
                _session.PrepareClose();
                _session.ReleaseFileLock();
                FarFile.Close(_session.Ctx);
                // Until the new file is open the window holds no file, so a failure below leaves
                // the welcome screen rather than a session on the closed context.
                _session = null;
                SetRibbonEnabled(false);
                Welcome.Visibility = Visibility.Visible;
            }
            FarFileLock? fileLock = null;
            string? lockErr = null;
            // A read-only open skips the lock, so fileLock stays null and the session is created
            // without one; on a lock conflict the registry entry from TryRegister is removed so
            // the path is free again.
            if (!readOnly && !FarFileLock.TryAcquire(path, out fileLock, out lockErr))
            {
                OpenFileRegistry.Unregister(this);
                MessageBox.Show(this, lockErr, "File in use", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            FarDbContext ctx;
            // If the context cannot be opened, the lock is released here and the exception goes on
            // to the outer catch, which unregisters the window.
            try { ctx = readOnly ? FarFile.OpenReadOnly(path) : FarFile.Open(path); }
            catch { fileLock?.Dispose(); throw; }
            _session = new ClientSession(ctx, path, readOnly, fileLock);
            _session.Changed += OnSessionChanged;
            // Colours stored in the client profile override the App.Branding defaults applied in
            // the constructor.
            var profile = _session.Svc.Profile();
            App.ApplyBrandTo(this, profile.BrandPrimaryColor, profile.BrandAccentColor);
            // Must follow the _session assignment, because each page's Init receives _session!.
            BuildPages();
            RefreshHeader();
            // Runs before ShowDashboard, so FyStartYear is set before the page header reads
            // _session.Fy.Label.
            BuildFyList();
            SetRibbonEnabled(true);
            RoBadge.Visibility = readOnly ? Visibility.Visible : Visibility.Collapsed;
            Welcome.Visibility = Visibility.Collapsed;
            // Add, edit, dispose and delete stay disabled for a read-only file.
            SetEntryEnabled(!readOnly);
            TabHome.IsChecked = true;
            ShowDashboard();
            App.State.RememberFile(path);
            Status($"Opened {System.IO.Path.GetFileName(path)}");
            Util.MaybeWarnCloudPath(this, path);
            return true;
        }
        catch (Exception ex)
        {
            // Undoes the registration so a failed open does not leave this window claiming the
            // path.
            OpenFileRegistry.Unregister(this);
            MessageBox.Show(this, ex.Message, "Open failed", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Fresh page instances on each open, so pages bound to a previous session are dropped.
    /// </summary>
    private void BuildPages()
    {
        _dash    = new DashboardPage();  _dash.Init(_session!);
        _assets  = new AssetsPage(this); _assets.Init(_session!);
        _reports = new ReportsPage(this); _reports.Init(_session!);
    }

    private void OnSessionChanged() => RefreshHeader();

    /// <summary>
    /// For example, a profile named "Client A" with city "X" shows "Client A · X"; a blank city
    /// shows only the name, and a read-only session adds "[read-only]" to the window title.
    /// </summary>
    private void RefreshHeader()
    {
        if (_session == null) return;
        var p = _session.Svc.Profile();
        ClientIdentity.Text = p.Name + (string.IsNullOrWhiteSpace(p.City) ? "" : " · " + p.City);
        App.ApplyBrandTo(this, p.BrandPrimaryColor, p.BrandAccentColor);
        Title = $"{p.Name} — {App.Branding.AppTitle}" + (_session.ReadOnly ? "  [read-only]" : "");
    }

    private void SetRibbonEnabled(bool on)
    {
        // All five ribbon tabs and the refresh button are switched together.
        foreach (var t in new[] { TabHome, TabAssets, TabReports, TabSetup, TabFile }) t.IsEnabled = on;
        BtnRefresh.IsEnabled = on;
    }

    /// <summary>
    /// The chained assignment gives all four entry buttons the same value.
    /// </summary>
    private void SetEntryEnabled(bool on) => BtnAdd.IsEnabled = BtnEdit.IsEnabled = BtnDispose.IsEnabled = BtnDelete.IsEnabled = on;

    private void RibbonTab_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while InitializeComponent is still building the window; the constructor
        // calls UpdateRibbonPanel itself once the parts exist.
        if (!IsLoaded) return;
        SetRibbonExpanded(true);
        UpdateRibbonPanel();
    }

    private void SetRibbonExpanded(bool expanded)
    {
        // Because _ribbonPinned is always true, only expand requests get through and the body
        // stays visible.
        if (!expanded && _ribbonPinned) return;
        _ribbonExpanded = expanded;
        RibbonBody.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Each ribbon panel is visible only while its own tab is checked.
    /// </summary>
    private void UpdateRibbonPanel()
    {
        RibbonHome.Visibility = TabHome.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        RibbonAssets.Visibility = TabAssets.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        RibbonReports.Visibility = TabReports.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        RibbonSetup.Visibility = TabSetup.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        RibbonFile.Visibility = TabFile.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowDashboard()
    {
        if (_session == null || _dash == null) return;
        PageHeader.Visibility = Visibility.Visible;
        PageTitle.Text = "Dashboard"; PageSub.Text = "Snapshot for " + _session.Fy.Label;
        Host.Content = _dash; Status("Dashboard · " + _session.Fy.Label);
    }

    public void GoToAssets() => ShowAssets();

    private void ShowAssets()
    {
        if (_session == null || _assets == null) return;
        // The register page hides the page header, but the title and subtitle are still set for
        // the pages that show it.
        PageHeader.Visibility = Visibility.Collapsed;
        PageTitle.Text = "Asset Register"; PageSub.Text = "Search, filter and manage every fixed asset";
        Host.Content = _assets; Status("Asset Register · " + _session.Fy.Label);
    }

    private void ShowReports()
    {
        if (_session == null || _reports == null) return;
        PageHeader.Visibility = Visibility.Visible;
        PageTitle.Text = "Reports"; PageSub.Text = "Export schedules and registers to Excel";
        Host.Content = _reports; Status("Reports · " + _session.Fy.Label);
    }

    private void GoDashboard_Click(object s, RoutedEventArgs e) => ShowDashboard();
    private void GoAssets_Click(object s, RoutedEventArgs e) => ShowAssets();
    private void GoReports_Click(object s, RoutedEventArgs e) => ShowReports();

    private void Refresh_Click(object s, RoutedEventArgs e)
    {
        if (_session == null) return;
        // The cache is cleared before Raise, so listeners that recompute on the change read the
        // database afresh.
        _session.InvalidateCache();
        _session.Raise();
        Status("Refreshed.");
    }

    /// <summary>
    /// Lists every financial year from lo to hi, as returned by FyListHelper.Range over all
    /// put-to-use dates, all opening-as-on dates and the user-added _fyLo, and tries to keep the
    /// selected year across the rebuild.
    /// </summary>
    private void BuildFyList(int? selectYear = null)
    {
        _loadingFy = true;
        var startMonth = _session!.Svc.FyStartMonth();
        var current = FinancialYear.StartYearOf(DateTime.Today, startMonth);
        var dates = _session.Ctx.Assets.Select(a => a.PutToUseDate).ToList();
        dates.AddRange(_session.Ctx.Assets.Where(a => a.OpeningAsOnDate != null).Select(a => a.OpeningAsOnDate!.Value));
        var (lo, hi) = FyListHelper.Range(startMonth, dates, _fyLo);

        // remember the selected year across rebuild
        int want;
        // The year to select comes from selectYear if given, else the year after the last "|" of
        // the current item, else the current FY, and it is then capped at hi; for example, a
        // selected 2025 with hi 2024 becomes 2024.
        if (selectYear != null) want = selectYear.Value;
        else if (FyCombo.SelectedItem is string s && int.TryParse(s.Split('|').Last(), out var sel)) want = sel;
        else want = current;
        if (want > hi) want = hi;

        FyCombo.Items.Clear();
        // Newest year first, so index 0 holds hi.
        for (int y = hi; y >= lo; y--)
            FyCombo.Items.Add(new FinancialYear(y, startMonth).Label + "|" + y);

        // There is no lower cap on want, so a year below lo finds no item and the fallback selects
        // the current FY instead.
        FyCombo.SelectedIndex = FyCombo.Items.Cast<string>().ToList()
            .FindIndex(s => s.EndsWith("|" + want));
        if (FyCombo.SelectedIndex < 0)
            FyCombo.SelectedIndex = FyCombo.Items.Cast<string>().ToList()
                .FindIndex(s => s.EndsWith("|" + current));
        // When neither want nor the current FY is listed, the newest listed year is selected.
        if (FyCombo.SelectedIndex < 0 && FyCombo.Items.Count > 0)
            FyCombo.SelectedIndex = 0;
        _loadingFy = false;
        if (_session != null) _session.FyStartYear = SelectedFy();
    }

    /// <summary>
    /// Falls back to the current FY by today's date when nothing is selected, for example when the
    /// combo is empty.
    /// </summary>
    private int SelectedFy()
    {
        if (FyCombo.SelectedItem is string s && int.TryParse(s.Split('|').Last(), out var n)) return n;
        return FinancialYear.StartYearOf(DateTime.Today, _session!.Svc.FyStartMonth());
    }

    private void Fy_Changed(object s, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loadingFy || _session == null) return;
        _session.FyStartYear = SelectedFy();
    }

    /// <summary>
    /// Takes a start year between 1900 and the current FY; a cancelled prompt returns null and does
    /// nothing.
    /// </summary>
    private void AddFy_Click(object s, RoutedEventArgs e)
    {
        if (_session == null) return;
        var sm = _session.Svc.FyStartMonth();
        var current = FinancialYear.StartYearOf(DateTime.Today, sm);
        var year = Util.Prompt(this,
            "Start year of an earlier financial year\n(e.g. 2018 means FY 2018-19):",
            "Add earlier financial year", (current - 1).ToString());
        if (year == null) return;
        if (!int.TryParse(year.Trim(), out var y) || y < 1900 || y > 2200)
        { Status("Invalid year."); return; }
        // Years after the current FY are refused, since BuildFyList already lists years up to hi.
        if (y > current) { Status("Future years appear automatically when the calendar advances."); return; }
        // The first addition sets _fyLo to y and later ones can only lower it; adding 2018 and
        // then 2020 keeps _fyLo at 2018 but selects 2020.
        _fyLo = Math.Min(_fyLo ?? y, y);
        BuildFyList(y);
        Status("Added " + new FinancialYear(y, sm).Label);
    }

    private void Open_Click(object s, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        { Filter = "FAR file (*.fardb)|*.fardb", InitialDirectory = App.State.LastFolder, Title = "Open client FAR file" };
        if (dlg.ShowDialog(this) == true) OpenFile(dlg.FileName);
    }

    private void New_Click(object s, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        { Filter = "FAR file (*.fardb)|*.fardb", InitialDirectory = App.State.LastFolder, FileName = "Client.fardb", Title = "Create new client FAR file" };
        if (dlg.ShowDialog(this) != true) return;
        var name = Util.Prompt(this, "Client name:", "New FAR file", "New Client");
        // A blank client name falls back to the chosen file name without its extension.
        if (string.IsNullOrWhiteSpace(name)) name = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName);
        bool replace = System.IO.File.Exists(dlg.FileName);
        // Overwriting is requested only when the file exists and the user has confirmed the
        // replacement.
        if (replace && !Util.ConfirmReplaceFardb(this, dlg.FileName)) return;
        // The context returned by Create is closed at once so that OpenFile reopens the file under
        // its own lock and registry entry.
        FarFile.Close(FarFile.Create(dlg.FileName, name, overwriteExisting: replace));
        OpenFile(dlg.FileName);
        // The settings dialog opens on whichever session is current after OpenFile and returns
        // early when there is none.
        Settings_Click(s, e); // first run: set the FY start month
    }

    private void Exit_Click(object s, RoutedEventArgs e) => Close();

    // Masters
    private void Masters_AssetClasses(object s, RoutedEventArgs e) => OpenMasters(MastersWindow.MasterTab.AssetClass);
    private void Masters_Locations(object s, RoutedEventArgs e) => OpenMasters(MastersWindow.MasterTab.Location);
    private void Masters_Custodians(object s, RoutedEventArgs e) => OpenMasters(MastersWindow.MasterTab.Custodian);
    private void Masters_Ledgers(object s, RoutedEventArgs e) => OpenMasters(MastersWindow.MasterTab.Ledgers);

    private void OpenMasters(MastersWindow.MasterTab tab)
    {
        // A read-only session is refused here; the dialog works on the live session, so caches are
        // cleared and listeners notified after it closes.
        if (_session?.ReadOnly == true) { Status("Read-only — masters cannot be edited."); return; }
        new MastersWindow(_session!, tab) { Owner = this }.ShowDialog();
        _session?.InvalidateCache(); _session?.Raise();
    }

    private void Settings_Click(object s, RoutedEventArgs e)
    {
        if (_session == null) return;
        if (_session.ReadOnly) { Status("Read-only — settings cannot be saved."); return; }
        new SettingsWindow(_session) { Owner = this }.ShowDialog();
        // Settings can change the profile and the FY start month, so the header and the FY list
        // are rebuilt; BuildFyList keeps the selected start year where it is still listed.
        RefreshHeader(); BuildFyList(); _session.InvalidateCache(); _session.Raise();
    }

    // Assets
    private void AssetEntry_New(object s, RoutedEventArgs e)      { ShowAssets(); _assets?.AddAsset(); }
    /// <summary>
    /// Each asset action first switches to the register, so it acts on the visible page.
    /// </summary>
    private void AssetEntry_Import(object s, RoutedEventArgs e)   { ShowAssets(); _assets?.ImportExcel(); }
    private void AssetEntry_Template(object s, RoutedEventArgs e) => ImportTemplateHelper.Open(this);
    /// <summary>
    /// The Try methods return a bool that is null when no pages exist; "!= true" treats null and
    /// false alike as "nothing selected".
    /// </summary>
    private void Asset_Edit(object s, RoutedEventArgs e)    { ShowAssets(); if (_assets?.TryEditSelected()    != true) Status("Select an asset in the register first."); }
    private void Asset_Dispose(object s, RoutedEventArgs e) { ShowAssets(); if (_assets?.TryDisposeSelected() != true) Status("Select an asset in the register first."); }
    private void Asset_Delete(object s, RoutedEventArgs e)  { ShowAssets(); if (_assets?.TryDeleteSelected()  != true) Status("Select an asset in the register first."); }

    // Reports
    private void Reports_Far(object s, RoutedEventArgs e)        => _reports?.RunFarExport();
    /// <summary>
    /// Report handlers do nothing while _reports is null, that is, before a file is opened.
    /// </summary>
    private void Reports_Reg(object s, RoutedEventArgs e)        => _reports?.RunRegisterExport();
    private void Reports_Sch3(object s, RoutedEventArgs e)       => _reports?.RunScheduleIiiExport();
    private void Reports_Sch3Vertical(object s, RoutedEventArgs e) => _reports?.RunScheduleIiiVerticalExport();
    private void Reports_Sch3Items(object s, RoutedEventArgs e)  => _reports?.RunScheduleIiiItemwiseExport();
    private void Reports_Add(object s, RoutedEventArgs e)        => _reports?.RunAdditionsExport();
    private void Reports_Disp(object s, RoutedEventArgs e)       => _reports?.RunDisposalsExport();
    private void Reports_Journal(object s, RoutedEventArgs e)    => OpenJournal();

    public void OpenJournal()
    {
        if (_session == null) return;
        new JournalWindow(_session) { Owner = this }.ShowDialog();
    }

    // File Tools (on the File tab of the ribbon)
    private void Tools_Backup(object s, RoutedEventArgs e)
    {
        if (_session == null) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        { Filter = "Backup (*.fardb.bak)|*.fardb.bak", FileName = System.IO.Path.GetFileNameWithoutExtension(_session.Path) + ".fardb.bak", Title = "Backup FAR file" };
        if (dlg.ShowDialog(this) != true) return;
        try { FarFile.Backup(_session.Path, dlg.FileName); Status("Backup created: " + System.IO.Path.GetFileName(dlg.FileName)); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Backup failed", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void Tools_Restore(object s, RoutedEventArgs e)
    {
        if (_session == null) return;
        var dlg = new Microsoft.Win32.OpenFileDialog
        { Title = "Restore from backup", Filter = "FAR file (*.fardb)|*.fardb|Backup (*.fardb.bak)|*.fardb.bak", InitialDirectory = System.IO.Path.GetDirectoryName(_session.Path) };
        if (dlg.ShowDialog(this) != true) return;
        // Only an explicit Yes continues to RestoreFile.
        if (MessageBox.Show(this, $"This will replace the current client file with the selected backup.\n\n" +
            $"Current file:  {System.IO.Path.GetFileName(_session.Path)}\nBackup:  {dlg.FileName}\n\nContinue?",
            "Confirm restore", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        RestoreFile(dlg.FileName);
    }

    private void Tools_AuditLog(object s, RoutedEventArgs e)
    {
        if (_session == null) return;
        new AuditWindow(_session) { Owner = this }.ShowDialog();
    }

    private void Tools_IntegrityCheck(object s, RoutedEventArgs e)
    {
        if (_session == null) return;
        try
        {
            var result = FarFile.IntegrityCheck(_session.Path);
            // The check's text result counts as clean only when, after trimming, it is exactly
            // "ok"; anything else is shown as the list of issues.
            var ok = result.Trim() == "ok";
            MessageBox.Show(this, ok ? "Database integrity check: OK ✓" : "Issues found:\n" + result,
                "Integrity Check", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Integrity check failed", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void About_Click(object s, RoutedEventArgs e) =>
        new AboutWindow { Owner = this }.ShowDialog();

    private void Licence_Click(object s, RoutedEventArgs e)
    {
        var st = Licensing.LicenseService.Status;
        // Builds the summary from the active payload; the firm appears only when it is non-empty,
        // and days left appear only in the Trial or Grace state.
        var current = st.Payload is { } p
            ? $"Licensed to: {p.Customer}{(p.Firm != "" ? " (" + p.Firm + ")" : "")}\n" +
              $"Edition: {(p.IsFirmEdition ? "Firm" : "Client")}\nStatus: {st.State}" +
              (st.State is FAR.Core.Licensing.LicenseState.Trial or FAR.Core.Licensing.LicenseState.Grace
                  ? $" ({st.DaysLeft} days left)" : "") + $"\nProduct key: {p.Key}"
            : "No product key is active on this PC.";
        if (new ActivationWindow(current) { Owner = this }.ShowDialog() == true)
            MessageBox.Show(this, "Product key activated.",
                "Licence", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public void Status(string m) => StatusTxt.Text = m;

    /// <summary>
    /// Restore a FAR file from a backup location chosen by the user.
    /// Closes the current file, replaces it with the backup, and reopens.
    /// </summary>
    public void RestoreFile(string backupPath)
    {
        if (_session == null) return;

        // The path to overwrite is taken from the context, before the session that holds it is
        // released.
        var currentPath = _session.Ctx.FilePath;

        // Validate the backup is a real, readable FAR database
        try
        {
            // The backup is validated before the current file is touched; any exception from the
            // check, such as an unreadable file, lands in the same "Cannot restore" message.
            var check = FarFile.IntegrityCheck(backupPath);
            if (!check.Equals("ok", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Backup file is corrupted:\n" + check);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Cannot restore: " + ex.Message,
                "Invalid Backup", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Restore stops if another window has the file open, because the copy would overwrite a
        // database that window is still using.
        if (OpenFileRegistry.IsOpenElsewhere(currentPath, this))
        { MessageBox.Show(this, "Another window still has this client file open. Close all other windows for this file before restoring.", "Restore blocked", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        // Unsubscribe and close current file
        _session.Changed -= OnSessionChanged;
        _session.PrepareClose();
        _session.ReleaseFileLock();
        FarFile.Close(_session.Ctx);
        // This window also leaves the registry here, because OpenFile registers it again on
        // reopen.
        OpenFileRegistry.Unregister(this);
        _session = null;
        // From here until OpenFile succeeds, the window holds no session, so the ribbon is
        // disabled.
        SetRibbonEnabled(false);

        // Replace current file with the selected backup
        try
        {
            // Keep a safety copy of the current (possibly damaged) file before overwriting
            var safetyPath = currentPath + ".restore-safety-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // The safety copy name carries a local time stamp down to the second, so repeated
            // restores do not overwrite each other's copies.
            try { FarFile.Backup(currentPath, safetyPath); }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not create safety backup: " + ex.Message + "\nRestore cancelled.",
                    "Safety Backup Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                // If the safety copy cannot be made, the untouched current file is reopened and
                // the restore stops.
                OpenFile(currentPath);
                return;
            }

            // The current file is overwritten in place, so the reopened file keeps its path and
            // its recent-file entry.
            System.IO.File.Copy(backupPath, currentPath, overwrite: true);
            Status($"Restored from backup. Safety backup saved to: {System.IO.Path.GetFileName(safetyPath)}");
            OpenFile(currentPath);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Restore failed: " + ex.Message,
                "Restore Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            // Reopen whatever is at currentPath after restore attempt
            try { OpenFile(currentPath); } catch { }
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Every step tolerates a window with no open file: FarFile.Close then receives null, and
        // Unregister still runs.
        if (_session != null) _session.Changed -= OnSessionChanged;
        _session?.PrepareClose();
        _session?.ReleaseFileLock();
        FarFile.Close(_session?.Ctx);
        OpenFileRegistry.Unregister(this);
        base.OnClosed(e);
    }
}
