/*
 * Turns the current client session into Excel exports on demand and reports progress through the
 * shell's status bar. Init stores the session and ties the intro text to the page's Loaded and
 * Unloaded events, while the unit combo writes a static _unit shared by every instance of the
 * page. Each export handler runs one sequence: return without a session, ask for a path, fetch the
 * computed asset views from the session, run the matching FarExporter call on a worker thread,
 * then offer to open the file. The public Run methods start the same sequences without a click.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using FAR.Core.Services;
using Microsoft.Win32;

namespace FAR.App;

/// <summary>
/// Every report export — FAR, Schedule III (horizontal, vertical, item-wise), the additions and
/// disposals schedules, the asset register — each a ClosedXML workbook, written on a background
/// thread and opened on request. Each handler asks the user where to save first, so a cancelled
/// prompt cancels the export.
/// </summary>
public partial class ReportsPage : UserControl, IClientPage
{
    /// <summary>
    /// Null until Init runs; every export handler returns at once while it is null, so a click
    /// before Init does nothing.
    /// </summary>
    private ClientSession? _s;
    private readonly MainWindow _shell;

    /// <summary>Remembered across page visits: the unit the client prefers tends not to change.</summary>
    private static AmountUnit _unit;

    /// <summary>
    /// The shell passed here shows the status text and owns every dialog the page opens.
    /// </summary>
    public ReportsPage(MainWindow shell)
    {
        InitializeComponent();
        _shell = shell;
        foreach (AmountUnit unit in Enum.GetValues<AmountUnit>())
            UnitBox.Items.Add(new ComboBoxItem { Content = ReportFormat.DisplayName(unit), Tag = unit });
        // Items are added in Enum.GetValues order, which is ascending value, so this index selects
        // the remembered unit only while AmountUnit values run 0, 1, 2 and so on without gaps.
        UnitBox.SelectedIndex = (int)_unit;
    }

    /// <summary>
    /// A selection that isn't a tagged ComboBoxItem, such as a cleared selection, leaves the
    /// previous unit in place.
    /// </summary>
    private void UnitBox_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        if (UnitBox.SelectedItem is ComboBoxItem { Tag: AmountUnit unit })
            _unit = unit;
    }

    public void Init(ClientSession s)
    {
        _s = s;
        // Subscribed on Loaded and unsubscribed on Unloaded; Loaded also refreshes the text when
        // the page is shown again.
        Loaded += (_, _) => { s.Changed += UpdateIntro; UpdateIntro(); };
        // Guarded on _s so an Unloaded with no session set does nothing; after a single Init, _s
        // is the same session the Loaded handler subscribed to.
        Unloaded += (_, _) => { if (_s != null) _s.Changed -= UpdateIntro; };
    }

    private void UpdateIntro()
    {
        // Rebuilt from _s.Fy on each call, so the year shown is whichever is current when Changed
        // fires or the page loads.
        if (_s != null)
            Intro.Text = $"Reports for {_s.Fy.Label}. Change the financial year from the title bar.";
    }

    /// <summary>Asks for a save path; null if the user cancels.</summary>
    private string? Ask(string suffix)
    {
        // The profile is read on every prompt, so a renamed client shows up in the suggested name
        // without revisiting the page.
        var profile = _s!.Svc.Profile();
        // The suggested name joins suffix, client name and year label with underscores, then turns
        // every space into an underscore too: suffix "FAR" and name "Main Unit" give
        // "FAR_Main_Unit_" followed by the label with its spaces replaced.
        var dlg = new SaveFileDialog
        {
            Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = $"{suffix}_{profile.Name}_{_s.Fy.Label}.xlsx".Replace(' ', '_'),
        };
        // ShowDialog returns bool?, so anything but true, including null, counts as a cancel.
        if (dlg.ShowDialog(_shell) != true) return null;
        return dlg.FileName;
    }

    private void Done(string path)
    {
        // The status is set before the prompt, so it already reads as exported while the user
        // decides; Yes hands the path to the shell, which opens it in the program registered for
        // .xlsx.
        _shell.Status("Exported " + Path.GetFileName(path));
        if (MessageBox.Show(_shell, "Open exported file?", "Done",
            MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>
    /// Async void so it can serve as a Click handler; nothing awaits it, so the catch below is
    /// where any failure in computing the views or writing the workbook ends up, shown as a message
    /// box.
    /// </summary>
    private async void Far_Click(object s, RoutedEventArgs e)
    {
        if (_s == null) return;
        string? path = Ask("FAR");
        if (path == null) return;
        try
        {
            _shell.Status("Computing…");
            // Captured on the UI thread before the first await, so changing the unit combo while
            // the views compute or the file is written doesn't change this export.
            var unit = _unit;
            var views = await _s.GetViewsAsync();
            string name = _s.Svc.Profile().Name;
            _shell.Status("Exporting…");
            // Svc.Totals(views) is evaluated inside the worker lambda, so the FAR totals are
            // computed off the UI thread along with the workbook.
            await Task.Run(() => FarExporter.ExportFar(path, name, _s.FyStartYear,
                _s.Svc.FyStartMonth(), views, _s.Svc.Totals(views), unit));
            Done(path);
        }
        catch (Exception ex)
        {
            MessageBox.Show(_shell, ex.Message, "Export failed",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Same sequence as Far_Click with its own suffix and exporter; here the client name is read
    /// inside the worker lambda.
    /// </summary>
    private async void ScheduleIiiPpe_Click(object s, RoutedEventArgs e)
    {
        if (_s == null) return;
        string? path = Ask("Sch3_Horizontal");
        if (path == null) return;
        try
        {
            _shell.Status("Computing…");
            var unit = _unit;
            var views = await _s.GetViewsAsync();
            _shell.Status("Exporting…");
            await Task.Run(() =>
                FarExporter.ExportScheduleIiiPpe(path, _s.Svc.Profile().Name, _s.Fy.Label, views, unit));
            Done(path);
        }
        catch (Exception ex)
        {
            MessageBox.Show(_shell, ex.Message, "Export failed",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void ScheduleIiiPpeVertical_Click(object s, RoutedEventArgs e)
    {
        if (_s == null) return;
        string? path = Ask("Sch3_Vertical");
        if (path == null) return;
        try
        {
            _shell.Status("Computing…");
            var unit = _unit;
            var views = await _s.GetViewsAsync();
            _shell.Status("Exporting…");
            await Task.Run(() =>
                FarExporter.ExportScheduleIiiPpeVertical(path, _s.Svc.Profile().Name, _s.Fy.Label, views, unit));
            Done(path);
        }
        catch (Exception ex)
        {
            MessageBox.Show(_shell, ex.Message, "Export failed",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void ScheduleIiiPpeItemwise_Click(object s, RoutedEventArgs e)
    {
        if (_s == null) return;
        string? path = Ask("ScheduleIII_PPE_Items");
        if (path == null) return;
        try
        {
            _shell.Status("Computing…");
            var unit = _unit;
            var views = await _s.GetViewsAsync();
            _shell.Status("Exporting…");
            await Task.Run(() =>
                FarExporter.ExportScheduleIiiPpeItemwise(path, _s.Svc.Profile().Name, _s.Fy.Label, views, unit));
            Done(path);
        }
        catch (Exception ex)
        {
            MessageBox.Show(_shell, ex.Message, "Export failed",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Reg_Click(object s, RoutedEventArgs e)
    {
        if (_s == null) return;
        string? path = Ask("AssetRegister");
        if (path == null) return;
        try
        {
            _shell.Status("Computing…");
            var unit = _unit;
            var views = await _s.GetViewsAsync();
            _shell.Status("Exporting…");
            await Task.Run(() =>
                FarExporter.ExportAssetRegister(path, _s.Svc.Profile().Name, _s.Fy.Label, views, unit));
            Done(path);
        }
        catch (Exception ex)
        {
            MessageBox.Show(_shell, ex.Message, "Export failed",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Add_Click(object s, RoutedEventArgs e)
    {
        if (_s == null) return;
        string? path = Ask("Additions");
        if (path == null) return;
        try
        {
            _shell.Status("Computing…");
            var unit = _unit;
            var views = await _s.GetViewsAsync();
            _shell.Status("Exporting…");
            // Besides the views and unit, the additions schedule takes the year's start year and
            // start month.
            await Task.Run(() =>
                FarExporter.ExportAdditions(path, _s.Svc.Profile().Name, _s.Fy.Label,
                    _s.FyStartYear, _s.Fy.StartMonth, views, unit));
            Done(path);
        }
        catch (Exception ex)
        {
            MessageBox.Show(_shell, ex.Message, "Export failed",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Disp_Click(object s, RoutedEventArgs e)
    {
        if (_s == null) return;
        string? path = Ask("Disposals");
        if (path == null) return;
        try
        {
            _shell.Status("Computing…");
            var unit = _unit;
            var views = await _s.GetViewsAsync();
            _shell.Status("Exporting…");
            await Task.Run(() =>
                FarExporter.ExportDisposals(path, _s.Svc.Profile().Name, _s.Fy.Label, views, unit));
            Done(path);
        }
        catch (Exception ex)
        {
            MessageBox.Show(_shell, ex.Message, "Export failed",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Not an export: the journal is opened by the shell.
    /// </summary>
    private void Journal_Click(object s, RoutedEventArgs e) => _shell.OpenJournal();

    /// <summary>Runs an export as if its button had been clicked.</summary>
    public void RunFarExport() => Far_Click(this, new RoutedEventArgs());
    /// <summary>
    /// Each Run method calls an async void handler, so it blocks while the modal save prompt is
    /// open and then returns at the first await that doesn't finish at once; the caller can't wait
    /// for the export or see its failure, which the handler reports itself.
    /// </summary>
    public void RunScheduleIiiExport() => ScheduleIiiPpe_Click(this, new RoutedEventArgs());
    public void RunScheduleIiiVerticalExport() => ScheduleIiiPpeVertical_Click(this, new RoutedEventArgs());
    public void RunScheduleIiiItemwiseExport() => ScheduleIiiPpeItemwise_Click(this, new RoutedEventArgs());
    public void RunRegisterExport() => Reg_Click(this, new RoutedEventArgs());
    public void RunAdditionsExport() => Add_Click(this, new RoutedEventArgs());
    public void RunDisposalsExport() => Disp_Click(this, new RoutedEventArgs());
}
