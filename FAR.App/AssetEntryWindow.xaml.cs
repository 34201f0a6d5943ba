/*
 * Add and edit form for one fixed asset, with its capital additions and PDF attachments. The
 * constructor reloads the asset through LoadForEdit and fills the form in LoadData. If the asset
 * is disposed, it then makes the form read-only. Choosing a class sets the nature, subclasses,
 * code and depreciation defaults, and UpdateMethodLabels shows the rate or life inputs to match.
 * Save_Click checks the form, writes the values onto the tracked entity or a new one, and saves it
 * with its additions through the session service. Every call that uses the shared session context
 * runs inside the CtxLock lock.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using FAR.Core.Depreciation;
using FAR.Core.Domain;
using FAR.Core.Services;

namespace FAR.App;

/// <summary>Add / edit asset: one window with the full register form and the supporting-document uploads.</summary>
public partial class AssetEntryWindow : Window
{
    /// <summary>
    /// Shared session: the service, the active FY, the read-only flag, and the long-lived EF
    /// context with its lock CtxLock.
    /// </summary>
    private readonly ClientSession _session;
    /// <summary>
    /// For an edit this is the tracked entity that LoadForEdit returns, not the caller's object, so
    /// Save_Click changes the context's own instance.
    /// </summary>
    private readonly Asset? _asset;                       // null = new asset
    /// <summary>
    /// Grid rows hold amounts as text, and Save_Click parses them only when saving.
    /// </summary>
    private readonly ObservableCollection<AdditionRow> _additions = new();
    /// <summary>
    /// LoadData sets this while it fills the controls. Setting ClassBox.SelectedValue raises
    /// Class_Changed, which returns early instead of rebinding the form and overwriting the values
    /// just loaded.
    /// </summary>
    private bool _loading;
    /// <summary>Thousands separators with every stored decimal kept, so an amount shown and saved
    /// back is unchanged.</summary>
    private const string AmountFormat = "#,##0.############################";

    /// <summary>
    /// InitializeComponent must run first because the later steps use the named controls. _asset
    /// must be set before the title and subtitle read it.
    /// </summary>
    public AssetEntryWindow(ClientSession session, Asset? asset = null)
    {
        InitializeComponent();
        _session = session;
        // Only the caller's Id is used; the fields shown come from the fresh read.
        _asset = asset is null ? null : LoadForEdit(session, asset.Id);

        var b = session.Svc.Profile();
        App.ApplyBrandTo(this, b.BrandPrimaryColor, b.BrandAccentColor);

        bool isNew = _asset is null;
        Title = isNew ? "Add New Asset" : $"Edit Asset: {_asset!.Code}";
        TitleTxt.Text = isNew ? "New asset" : "Edit asset";
        var fy = session.Fy;
        SubtitleTxt.Text = isNew
            ? $"Capitalise in {fy.Label} — put-to-use date must fall in this financial year."
            : $"{_asset!.Name}  -  update details and save.";
        // This placeholder is replaced by LoadData, which sets the real code for both new and
        // existing assets.
        CodeBadge.Text = isNew ? "Code: (assigning…)" : _asset!.Code;

        // The disposed check runs last, after LoadData has filled the controls it then disables.
        LoadData();
        UpdateMethodLabels();
        LoadAttachments();
        if (_asset?.Status == AssetStatus.Disposed)
            ApplyDisposedReadOnly();
    }

    /// <summary>Disposed assets are view-only until Undo Disposal is used.</summary>
    private void ApplyDisposedReadOnly()
    {
        // Hides Save and disables the listed inputs. The attachment buttons are not in the list,
        // so they keep the state LoadAttachments gave them.
        Title += " (disposed)";
        SubtitleTxt.Text = _asset!.Name + " — disposed. Use Undo Disposal to correct a mistake.";
        SaveBtn.Visibility = Visibility.Collapsed;
        // Undo is offered only when the session can write.
        UndoDisposalBtn.Visibility = _session.ReadOnly ? Visibility.Collapsed : Visibility.Visible;
        foreach (var el in new UIElement[] { NameBox, ClassBox, SubClassBox, SupplierBox, VendorGstBox, VendorStateBox,
            InvoiceNoBox, InvoiceDate, PutToUseDate, QuantityBox, CostBox, ResidualBox, LocationBox, CustodianBox,
            NotesBox, MethodWdv, MethodSlm, RateBox, LifeBox, OpenWdvBox, OpenAccumBox, OpenAsOnDate, AdditionsGrid })
            el.IsEnabled = false;
    }

    private void UndoDisposal_Click(object s, RoutedEventArgs e)
    {
        // Nothing happens for a new asset or a read-only session. The user must answer Yes before
        // the service call.
        if (_asset is null || _session.ReadOnly) return;
        if (MessageBox.Show(this, $"Undo disposal for {_asset.Code}? The asset will return to Active status.",
                "Undo disposal", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            // The service runs under CtxLock. After it, the cache is invalidated and Raise is
            // called, the same sequence Save_Click uses.
            lock (_session.CtxLock) { _session.Svc.UndoDisposal(_asset); }
            _session.InvalidateCache(); _session.Raise();
            // DialogResult true tells the opener that the asset changed. On an exception the
            // window stays open and shows the message.
            DialogResult = true; Close();
        }
        catch (Exception ex) { Err(ex.Message); }
    }

    // ---------------------------------------------------------------- data
    private void LoadData()
    {
        // The item sources and paths are set before any SelectedValue, because a selection is
        // matched against the items by their Id.
        _loading = true;
        ClassBox.ItemsSource = _session.Svc.Classes();
        ClassBox.DisplayMemberPath = "Name";
        ClassBox.SelectedValuePath = "Id";
        LocationBox.ItemsSource = _session.Svc.Locations();
        LocationBox.DisplayMemberPath = "Name";
        LocationBox.SelectedValuePath = "Id";
        CustodianBox.ItemsSource = _session.Svc.Custodians();
        CustodianBox.DisplayMemberPath = "Name";
        CustodianBox.SelectedValuePath = "Id";
        AdditionsGrid.ItemsSource = _additions;

        // Edit path: copies each stored field into its control, with a null text field shown as an
        // empty box.
        if (_asset is not null)
        {
            CodeBadge.Text = _asset.Code;
            NameBox.Text = _asset.Name;
            ClassBox.SelectedValue = _asset.AssetClassId;
            SupplierBox.Text = _asset.Supplier ?? "";
            VendorGstBox.Text = _asset.VendorGstin ?? "";
            VendorStateBox.Text = _asset.VendorState ?? "";
            InvoiceNoBox.Text = _asset.InvoiceNo ?? "";
            InvoiceDate.SelectedDate = _asset.InvoiceDate;
            PutToUseDate.SelectedDate = _asset.PutToUseDate;
            // A quantity of 1 shows as "1.00".
            QuantityBox.Text = _asset.Quantity.ToString("F2", CultureInfo.InvariantCulture);
            // A cost of 125000.5 shows as "125,000.5", and no stored decimal is lost.
            CostBox.Text = _asset.GrossCost.ToString(AmountFormat, CultureInfo.InvariantCulture);
            // The residual is shown as a percent of cost. When the cost is 0 or less, the box
            // shows "0" and ResidualPercent is not called.
            ResidualBox.Text = _asset.GrossCost <= 0 ? "0"
                : AssetService.ResidualPercent(_asset.GrossCost, _asset.ResidualValue).ToString("0.##", CultureInfo.InvariantCulture);
            LocationBox.SelectedValue = _asset.LocationId;
            CustodianBox.SelectedValue = _asset.CustodianId;
            NotesBox.Text = _asset.Notes ?? "";
            OpenWdvBox.Text = _asset.OpeningWdv?.ToString(CultureInfo.InvariantCulture) ?? "";
            OpenAccumBox.Text = _asset.OpeningAccumDep?.ToString(CultureInfo.InvariantCulture) ?? "";
            OpenAsOnDate.SelectedDate = _asset.OpeningAsOnDate;
            if (_asset.Method == DepreciationMethod.WDV) MethodWdv.IsChecked = true;
            else MethodSlm.IsChecked = true;
            RateBox.Text = _asset.DepRatePct?.ToString(CultureInfo.InvariantCulture) ?? "";
            LifeBox.Text = _asset.UsefulLifeYears?.ToString(CultureInfo.InvariantCulture) ?? "";
            // Additions are listed by date, oldest first.
            foreach (var a in _asset.Additions.OrderBy(x => x.Date))
                _additions.Add(new AdditionRow { Date = a.Date, AmountText = a.Amount.ToString(AmountFormat, CultureInfo.InvariantCulture),
                    Vendor = a.Vendor, InvoiceNo = a.InvoiceNo, Details = a.Description });
        }
        else
        {
            // New asset: do NOT preselect a class — defaults (rate / life / method / residual %)
            // apply only once the user explicitly selects a class.
            var code = _session.Svc.NextAssetCode();
            // This code is fetched without a class. Class_Changed replaces it once the user picks
            // a class.
            CodeBadge.Text = code;
            QuantityBox.Text = "1";
            MethodWdv.IsChecked = true;
            // Bound the pickers to the active FY so the calendar opens on it and only offers in-FY days.
            var fy = _session.Fy;
            PutToUseDate.DisplayDateStart = fy.Start; PutToUseDate.DisplayDateEnd = fy.End;
            // The same default date fills both pickers, so the invoice date starts equal to the
            // put-to-use date.
            var put = FyListHelper.DefaultPutToUse(fy);
            PutToUseDate.SelectedDate = put;
            InvoiceDate.SelectedDate = put;
            // With no class selected, the class binding at the end of LoadData is skipped for a
            // new asset.
            ClassBox.SelectedIndex = -1;
            NatureBox.Text = "";
        }
        // _loading is cleared before the class binding, which does not check the flag. For an
        // edit, defaults fill only the rate and life boxes left blank.
        _loading = false;
        if (ClassBox.SelectedItem is AssetClass cls) { BindClass(cls, _asset?.AssetSubClassId); ApplyClassDefaults(cls, onlyIfBlank: _asset is not null); }
        UpdateMethodLabels();
    }

    /// <summary>
    /// Sets the nature text that UpdateMethodLabels and Save_Click read, then loads the subclasses
    /// of this class. A subclass is chosen only when an Id is passed, as LoadData does;
    /// Class_Changed passes none, so the subclass resets.
    /// </summary>
    private void BindClass(AssetClass cls, int? subClassId = null)
    {
        NatureBox.Text = cls.Kind == AssetNature.Intangible ? "Intangible" : "Tangible";
        SubClassBox.ItemsSource = _session.Svc.SubClasses(cls.Id);
        SubClassBox.DisplayMemberPath = "Name";
        SubClassBox.SelectedValuePath = "Id";
        if (subClassId.HasValue) SubClassBox.SelectedValue = subClassId.Value;
    }

    /// <summary>
    /// Ignored while LoadData runs. When the class is cleared, the nature is blanked, so the labels
    /// revert to tangible behaviour.
    /// </summary>
    private void Class_Changed(object s, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        if (ClassBox.SelectedItem is not AssetClass cls) { NatureBox.Text = ""; SubClassBox.ItemsSource = null; UpdateMethodLabels(); return; }
        BindClass(cls);
        // Only a new asset gets a fresh code. Its prefix can depend on the class, so the code
        // shown follows the selection.
        if (_asset is null) CodeBadge.Text = _session.Svc.NextAssetCode(cls.Id);
        ApplyClassDefaults(cls, onlyIfBlank: _asset is not null);
        UpdateMethodLabels();
    }

    /// <summary>Pre-fill rate / life / method / residual % from the class — whenever a class is selected.</summary>
    private void ApplyClassDefaults(AssetClass cls, bool onlyIfBlank)
    {
        // For a new asset (onlyIfBlank false), the class default replaces whatever is in the life
        // and rate boxes. For an edit, only a blank box is filled. A class with no default leaves
        // the box as it is.
        if (!onlyIfBlank || string.IsNullOrWhiteSpace(LifeBox.Text))
            if (cls.DefaultUsefulLifeYears is { } life) LifeBox.Text = life.ToString(CultureInfo.InvariantCulture);
        if (!onlyIfBlank || string.IsNullOrWhiteSpace(RateBox.Text))
            if (cls.DefaultRatePct is { } rate) RateBox.Text = rate.ToString(CultureInfo.InvariantCulture);
        // The method radio is set only for a new asset, so an edit keeps its saved method. The
        // intangible line runs after the class default, so it wins.
        if (_asset is null)
        {
            (cls.DefaultMethod == DepreciationMethod.WDV ? MethodWdv : MethodSlm).IsChecked = true;
            if (cls.Kind == AssetNature.Intangible) MethodSlm.IsChecked = true;   // intangibles: SLM only
        }
        // The residual default fills only an empty or "0" box. A value the user typed, such as
        // "5", stays when the class changes; an existing asset's saved "0" stays too.
        if (ResidualBox.Text is "" || (!onlyIfBlank && ResidualBox.Text is "0"))
            if (cls.DefaultResidualPct is { } resPct)
                ResidualBox.Text = resPct.ToString("0.##", CultureInfo.InvariantCulture);
        UpdateMethodLabels();
    }

    /// <summary>
    /// Either radio toggling refreshes which input panel is visible.
    /// </summary>
    private void Method_Changed(object? s, RoutedEventArgs e) => UpdateMethodLabels();

    /// <summary>
    /// The nature text is the only intangible signal. For an intangible asset, WDV is disabled and
    /// SLM is forced on. A WDV asset shows the rate panel, and an SLM asset shows the life panel.
    /// </summary>
    private void UpdateMethodLabels()
    {
        var intangible = NatureBox.Text == "Intangible";
        var slm = intangible || (MethodSlm.IsChecked == true);   // intangibles amortise on SLM regardless of the toggle
        MethodSectionTitle.Text = intangible ? "Amortisation" : "Depreciation";
        IntangibleNote.Visibility = intangible ? Visibility.Visible : Visibility.Collapsed;
        MethodWdv.IsEnabled = !intangible;
        if (intangible) MethodSlm.IsChecked = true;
        RatePanel.Visibility = slm ? Visibility.Collapsed : Visibility.Visible;
        LifePanel.Visibility = slm ? Visibility.Visible : Visibility.Collapsed;
        RateLbl.Content = "Depreciation rate % *";
        LifeLbl.Content = "Useful life (years) *";
    }

    /// <summary>
    /// A new row gets today's date and no amount. Save_Click skips rows whose amount is still
    /// blank.
    /// </summary>
    private void AddAddition_Click(object s, RoutedEventArgs e)
        => _additions.Add(new AdditionRow { Date = DateTime.Today });
    private void RemoveAddition_Click(object s, RoutedEventArgs e)
    { if (AdditionsGrid.SelectedItem is AdditionRow r) _additions.Remove(r); }

    // ---------------------------------------------------------------- save
    private void Save_Click(object s, RoutedEventArgs e)
    {
        // Nothing is saved for a disposed asset or a read-only session.
        if (_asset?.Status == AssetStatus.Disposed || _session.ReadOnly) return;
        ErrTxt.Text = "";
        try
        {
            AdditionsGrid.CommitEdit(DataGridEditingUnit.Row, true);   // flush in-progress cell/row edits into the list
            // The first missing required field shows its message and stops the save.
            if (string.IsNullOrWhiteSpace(NameBox.Text)) { Err("Asset name is required."); return; }
            if (ClassBox.SelectedValue is not int classId) { Err("Asset class is required."); return; }
            if (PutToUseDate.SelectedDate is null) { Err("Put-to-use date is required."); return; }
            var putToUse = PutToUseDate.SelectedDate.Value;
            // For a new asset, a put-to-use date outside the active FY blocks the save. For an
            // edit, it only asks for confirmation.
            if (_asset is null)
            {
                // New asset: put-to-use must be in the active FY (the one selected in the title bar).
                var startMonth = _session.Svc.FyStartMonth();
                if (!FyListHelper.PutToUseInFy(putToUse, _session.FyStartYear, startMonth))
                { Err($"Put-to-use must fall in {_session.Fy.Label} (capitalisation year). Change FY in the title bar or pick a date within that year."); return; }
            }
            else
            {
                var startMonth = _session.Svc.FyStartMonth();
                if (!FyListHelper.PutToUseInFy(putToUse, _session.FyStartYear, startMonth))
                {
                    if (MessageBox.Show(this,
                            $"Put-to-use ({putToUse:dd-MMM-yyyy}) is outside the selected FY ({_session.Fy.Label}).\n\nSave anyway?",
                            "Outside selected FY", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                        return;
                }
            }
            // Commas are stripped so "1,25,000" and "125,000" both parse under the invariant
            // culture, matching the AmountFormat text LoadData writes.
            if (!decimal.TryParse(CostBox.Text.Replace(",", ""), NumberStyles.Any, CultureInfo.InvariantCulture, out var cost))
            { Err("Enter a valid gross cost."); return; }
            // SLM is worked out the same way UpdateMethodLabels works it out, so the intangible
            // rule holds even if the radio state differs.
            var slm = MethodSlm.IsChecked == true || NatureBox.Text == "Intangible";
            // Only the input the method uses is kept; the other is stored as null. For example,
            // SLM with life "5" stores rate null and years 5.
            var rate = slm ? null : ParseDbl(RateBox.Text);
            var years = slm ? ParseDbl(LifeBox.Text) : null;
            if (slm && years is null) { Err("SLM needs useful life (years)."); return; }
            if (!slm && rate is null) { Err("WDV needs a depreciation rate %."); return; }
            // A blank or unreadable residual counts as 0%, and the 0–100 range is checked before
            // any field is written.
            var residualPct = ParseDbl(ResidualBox.Text) ?? 0;
            if (residualPct < 0 || residualPct > 100) { Err("Residual value % must be between 0 and 100."); return; }

            // For an edit, the assignments below change the tracked entity at once. If the save
            // then fails, the finally block clears the tracker.
            var a = _asset ?? new Asset();
            a.Name = NameBox.Text.Trim();
            a.AssetClassId = classId;
            a.AssetSubClassId = SubClassBox.SelectedValue as int?;
            a.Supplier = Empty(SupplierBox.Text);
            a.VendorGstin = Empty(VendorGstBox.Text);
            a.VendorState = Empty(VendorStateBox.Text);
            a.InvoiceNo = Empty(InvoiceNoBox.Text);
            // With no invoice date, the put-to-use date is used.
            a.InvoiceDate = InvoiceDate.SelectedDate ?? PutToUseDate.SelectedDate!.Value;
            a.PutToUseDate = putToUse;
            // A blank or unreadable quantity becomes 1.
            a.Quantity = ParseDbl(QuantityBox.Text) ?? 1;
            a.GrossCost = cost;
            // The residual is stored as an amount worked out from the cost and the percent.
            a.ResidualValue = AssetService.ResidualFromPercent(cost, residualPct);
            a.LocationId = LocationBox.SelectedValue as int?;
            a.CustodianId = CustodianBox.SelectedValue as int?;
            a.Notes = Empty(NotesBox.Text);
            a.Method = slm ? DepreciationMethod.SLM : DepreciationMethod.WDV;
            a.DepRatePct = rate;
            a.UsefulLifeYears = years;
            // A blank or unreadable opening value is stored as null.
            a.OpeningWdv = ParseDec(OpenWdvBox.Text);
            a.OpeningAccumDep = ParseDec(OpenAccumBox.Text);
            a.OpeningAsOnDate = OpenAsOnDate.SelectedDate;
            a.UpdatedUtc = DateTime.UtcNow;

            // Rows with a blank amount are skipped. Any other row must have a positive amount and
            // a date no earlier than the put-to-use date and the opening as-on date. The first bad
            // row stops the save.
            var adds = new List<AssetAddition>();
            foreach (var r in _additions)
            {
                if (string.IsNullOrWhiteSpace(r.AmountText)) continue;
                if (!decimal.TryParse(r.AmountText.Replace(",", ""), NumberStyles.Any, CultureInfo.InvariantCulture, out var amt) || amt <= 0)
                { Err("Each capital addition row needs a valid positive amount."); return; }
                if (r.Date is null) { Err("Each capital addition needs a date."); return; }
                // With a put-to-use date of 1 April, an addition dated 15 March is rejected.
                if (r.Date.Value < a.PutToUseDate)
                { Err("Capital addition date cannot precede put-to-use date."); return; }
                if (a.OpeningAsOnDate.HasValue && r.Date.Value < a.OpeningAsOnDate.Value)
                { Err("Capital addition date cannot precede opening as-on date."); return; }
                adds.Add(new AssetAddition { Date = r.Date.Value, Amount = amt, Vendor = Empty(r.Vendor), InvoiceNo = Empty(r.InvoiceNo), Description = Empty(r.Details) });
            }
            a.Additions = adds;
            if (_asset is null) a.Code = CodeBadge.Text.Trim();    // class/nature can change the prefix until save

            // The service's own checks run after the form checks, and the message it returns is
            // shown as it is.
            var err = _session.Svc.Validate(a, isNew: _asset is null);
            if (err is not null) { Err(err); return; }

            // The save runs under CtxLock. It is followed by the same cache invalidation and Raise
            // call as Undo.
            lock (_session.CtxLock) _session.Svc.SaveWithAdditions(a, adds, isNew: _asset is null);
            _session.InvalidateCache(); _session.Raise();
            DialogResult = true; Close();
        }
        catch (Exception ex) { Err(ex.Message); }
        // An edit that did not save leaves no half-edited asset or additions tracked on the shared
        // context, where a later save would write them.
        finally { if (_asset is not null && DialogResult != true) lock (_session.CtxLock) _session.Ctx.ChangeTracker.Clear(); }
    }

    // ---------------------------------------------------------------- supporting documents (PDFs)
    private void LoadAttachments()
    {
        // Attachments are keyed by the asset Id, so a new asset must be saved first, and the note
        // says so. Opening an attachment stays available to read-only sessions.
        AttachBtn.IsEnabled = _asset is not null && !_session.ReadOnly;
        OpenAttachmentBtn.IsEnabled = _asset is not null;
        RemoveAttachmentBtn.IsEnabled = _asset is not null && !_session.ReadOnly;
        AttachmentsNote.Visibility = _asset is null ? Visibility.Visible : Visibility.Collapsed;
        if (_asset is null) { AttachmentsList.ItemsSource = null; return; }
        List<AssetAttachmentMeta> atts;
        // The metadata is read under the lock and wrapped in rows for the list.
        lock (_session.CtxLock) atts = _session.Svc.AttachmentsFor(_asset.Id);
        AttachmentsList.ItemsSource = atts.Select(m => new AttachmentRow(m)).ToList();
    }

    /// <summary>
    /// Each chosen file is read and stored on its own. A failure on one records an error and moves
    /// to the next, and ErrTxt keeps only the last message.
    /// </summary>
    private void Attach_Click(object s, RoutedEventArgs e)
    {
        if (_asset is null || _session.ReadOnly) return;
        var dlg = new OpenFileDialog { Filter = "PDF files (*.pdf)|*.pdf", Multiselect = true, Title = "Attach invoice PDF" };
        if (dlg.ShowDialog(this) != true) return;
        foreach (var path in dlg.FileNames)
        {
            try
            {
                var bytes = File.ReadAllBytes(path);
                lock (_session.CtxLock) _session.Svc.AddAttachment(_asset.Id, Path.GetFileName(path), bytes);
            }
            catch (Exception ex) { Err($"{Path.GetFileName(path)}: {ex.Message}"); }
        }
        // The list is reloaded once after all files are processed.
        LoadAttachments();
    }

    private void OpenAttachment_Click(object s, RoutedEventArgs e)
    {
        if (AttachmentsList.SelectedItem is not AttachmentRow row) return;
        try
        {
            byte[] data;
            lock (_session.CtxLock) data = _session.Svc.AttachmentData(row.Id);
            // The attachment Id in the temp file name keeps files with the same name apart.
            // UseShellExecute opens the file with the shell's default handler.
            var path = Path.Combine(Path.GetTempPath(), $"JustFAR_{row.Id}_{row.FileName}");
            File.WriteAllBytes(path, data);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) { Err(ex.Message); }
    }

    private void RemoveAttachment_Click(object s, RoutedEventArgs e)
    {
        // Removing needs a writable session, a selected row and the user's confirmation, and the
        // list then reloads.
        if (_session.ReadOnly) return;
        if (AttachmentsList.SelectedItem is not AttachmentRow row) return;
        if (MessageBox.Show(this, $"Remove attachment '{row.FileName}'?", "Remove attachment",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            lock (_session.CtxLock) _session.Svc.RemoveAttachment(row.Id);
            LoadAttachments();
        }
        catch (Exception ex) { Err(ex.Message); }
    }

    /// <summary>
    /// Each call replaces the single error line and does not add to it.
    /// </summary>
    private void Err(string m) => ErrTxt.Text = m;
    /// <summary>
    /// Whitespace-only text becomes null; other text is trimmed.
    /// </summary>
    private static string? Empty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    /// <summary>
    /// Returns null for blank or unreadable text, and callers treat null as "not entered".
    /// </summary>
    private static double? ParseDbl(string? s) => double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : null;
    /// <summary>
    /// Commas are stripped before parsing. Null or unreadable input gives null.
    /// </summary>
    private static decimal? ParseDec(string? s) => decimal.TryParse(s?.Replace(",", ""), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>
    /// Closes without saving; the entity is changed only inside Save_Click.
    /// </summary>
    private void Cancel_Click(object s, RoutedEventArgs e) => Close();

    /// <summary>Loads an asset for editing with a guaranteed <b>fresh</b> read of its scalar columns.
    /// The session context is long-lived, so a normal query returns the tracked CLR object unchanged
    /// and the edit form would display a stale value, while saving would write that stale value back
    /// over the real data.</summary>
    private static Asset LoadForEdit(ClientSession session, int id)
    {
        // The lock is needed because the context is shared with other session users.
        lock (session.CtxLock)
        {
            // Only entities the context already tracks are searched, with no query. Reload
            // overwrites that object's scalar values from the database.
            var tracked = session.Ctx.Assets.Local.FirstOrDefault(a => a.Id == id);
            if (tracked is not null) session.Ctx.Entry(tracked).Reload();
            // The additions are loaded too, for the grid. First throws if no asset with this Id
            // exists, so the window then fails to open.
            return session.Ctx.Assets.Include(a => a.Additions).First(a => a.Id == id);
        }
    }
}
