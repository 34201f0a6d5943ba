/*
 * Drives a firm-level console over a folder of client .fardb files. The user picks a folder and a
 * financial year. FirmAggregator.ScanFolder then summarises the files on a worker thread, and its
 * rows fill the data grid, a strip of portfolio KPI cards and one card per client. Choosing a
 * folder, changing the FY, adding an earlier FY and Refresh all lead to ScanAsync, which drops the
 * results of any scan a newer one has replaced. FY combo items carry their year after a '|' and
 * are read back by splitting on it. Each opened client gets a MainWindow that stays in
 * _openClients until it closes.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FAR.App.Licensing;
using FAR.Core.Data;
using FAR.Core.Depreciation;
using FAR.Core.Licensing;
using FAR.Core.Services;
using Microsoft.Win32;

namespace FAR.App;

public partial class FirmWindow : Window
{
    /// <summary>
    /// Folder being scanned. It is null until the user chooses one or it is restored from
    /// App.State, and ScanAsync refuses to run while it is null.
    /// </summary>
    private string? _folder;
    /// <summary>
    /// Results of the latest finished scan, shared by the grid, the cards and the status text.
    /// </summary>
    private List<ClientSummary> _rows = [];
    /// <summary>
    /// True while BuildFyList rewrites FyCombo, so the selection changes it raises don't each start
    /// a scan.
    /// </summary>
    private bool _loadingFy;
    /// <summary>
    /// Earliest FY start year the user has added by hand. It only ever moves down, and it widens
    /// the combo's range.
    /// </summary>
    private int? _fyLo;
    /// <summary>
    /// Source for the current scan. It is replaced for every scan so that an earlier, still-running
    /// scan can be recognised as stale.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    /// <summary>
    /// Client windows opened from this console; each one removes itself when closed.
    /// </summary>
    private readonly List<MainWindow> _openClients = [];

    public FirmWindow()
    {
        InitializeComponent();
        Title = App.Branding.AppTitle;
        App.ApplyBrandTo(this, App.Branding.PrimaryColor, App.Branding.AccentColor);
        FirmNameTxt.Text = App.Branding.FirmName + " - Firm Console";
        BuildFyList();
        // Restoring the last folder waits for Loaded. The "?? \"\"" turns a missing setting into
        // an empty path, which Directory.Exists reports as absent.
        Loaded += (_, _) =>
        {
            if (Directory.Exists(App.State.LastFolder ?? ""))
            {
                _folder = App.State.LastFolder;
                ScanAsync();
            }
        };
    }

    /// <summary>
    /// Refills FyCombo from FyListHelper.Range with no asset dates. The range is therefore the
    /// current FY start year and the year before, stretched down to _fyLo. For example, current
    /// 2024 with _fyLo 2020 gives items 2024 down to 2020, newest first.
    /// </summary>
    private void BuildFyList(int? selectYear = null)
    {
        _loadingFy = true;
        // 4 is the FY start month passed to FinancialYear here, the same value SelectedFy and
        // AddFy_Click use.
        int fyStart = 4;
        int currentYear = FinancialYear.StartYearOf(DateTime.Today, fyStart);
        var (lo, hi) = FyListHelper.Range(fyStart, [], _fyLo);
        // Picks the year to select: the explicit argument, else the year after the '|' of the
        // current selection, else the current FY start year. Anything above hi is clamped to hi.
        int want = selectYear
            ?? (FyCombo.SelectedItem is string cur
                && int.TryParse(cur.Split('|').Last(), out int parsed)
                    ? parsed
                    : currentYear);
        if (want > hi)
            want = hi;
        FyCombo.Items.Clear();
        for (int y = hi; y >= lo; y--)
            FyCombo.Items.Add($"FY start year {y}|{y}");
        FyCombo.SelectedIndex = FyCombo.Items.Cast<string>().ToList()
            .FindIndex(x => x.EndsWith("|" + want));
        // FindIndex returns -1 when want isn't in the list (for instance a year below lo), so the
        // selection falls back to the current FY start year.
        if (FyCombo.SelectedIndex < 0)
            FyCombo.SelectedIndex = FyCombo.Items.Cast<string>().ToList()
                .FindIndex(x => x.EndsWith("|" + currentYear));
        // The flag is cleared only after the selection is set, so the SelectionChanged events
        // raised by Clear and SelectedIndex are all ignored.
        _loadingFy = false;
    }

    private void AddFy_Click(object s, RoutedEventArgs e)
    {
        int currentYear = FinancialYear.StartYearOf(DateTime.Today, 4);
        string? input = Util.Prompt(this,
            "Start year of an earlier financial year:",
            "Add earlier financial year",
            (currentYear - 1).ToString());
        if (input == null)
            return;
        // Accepts only whole years from 1900 to 2200. A cancelled prompt returns null and changes
        // nothing.
        if (!int.TryParse(input.Trim(), out int y) || y < 1900 || y > 2200)
        {
            StatusTxt.Text = "Invalid year.";
            return;
        }
        // Years after the current FY start year are refused because the range's top is always the
        // current year.
        if (y > currentYear)
        {
            StatusTxt.Text = "Future years appear automatically when the calendar advances.";
            return;
        }
        // Keeps the lowest year ever added: with _fyLo at 2019, adding 2022 leaves 2019, while
        // adding 2017 sets 2017.
        _fyLo = Math.Min(_fyLo ?? y, y);
        // The rebuild itself starts no scan because its selection events are suppressed, so the
        // scan is started here instead.
        BuildFyList(y);
        if (_folder != null)
            ScanAsync();
    }

    /// <summary>
    /// Reads the year after the '|' of the selected item, or the current FY start year when nothing
    /// parsable is selected.
    /// </summary>
    private int SelectedFy()
    {
        if (FyCombo.SelectedItem is string s &&
            int.TryParse(s.Split('|').Last(), out int y))
            return y;
        return FinancialYear.StartYearOf(DateTime.Today, 4);
    }

    private void Folder_Click(object s, RoutedEventArgs e)
    {
        var d = new OpenFolderDialog { Title = "Select folder containing client .fardb files", InitialDirectory = _folder ?? "" };
        if (d.ShowDialog(this) == true)
        {
            _folder = d.FolderName;
            // Saved so the next launch rescans this folder once the window has loaded.
            App.State.LastFolder = _folder;
            App.State.Save();
            ScanAsync();
        }
    }

    private void Refresh_Click(object s, RoutedEventArgs e) => ScanAsync();
    private void Fy_Changed(object s, SelectionChangedEventArgs e)
    {
        // Skips selection changes raised by BuildFyList and any raised before the window has
        // loaded.
        if (!_loadingFy && IsLoaded)
            ScanAsync();
    }

    /// <summary>
    /// Scans for the current folder, FY and recurse setting. Callers don't await the returned Task,
    /// so every failure is reported in StatusTxt here.
    /// </summary>
    private async Task ScanAsync()
    {
        if (_folder == null)
        {
            StatusTxt.Text = "Choose a folder first.";
            return;
        }

        // Cancelling the previous source marks any scan still running as stale.
        _scanCts?.Cancel();
        _scanCts = new CancellationTokenSource();
        var ct = _scanCts.Token;

        // Old results are cleared at once so outdated figures aren't shown while the scan runs.
        StatusTxt.Text = "Scanning…";
        Grid.ItemsSource = null;
        ClientCards.Children.Clear();
        KpiCards.Children.Clear();

        // Values are captured on the UI thread because the worker lambda must not read controls,
        // or fields that may change meanwhile.
        string folder = _folder;
        int fy = SelectedFy();
        bool recurse = RecurseChk.IsChecked == true;

        try
        {
            // The token only stops the task from starting if it is already cancelled; ScanFolder
            // itself doesn't receive it.
            var rows = await Task.Run(() =>
                FirmAggregator.ScanFolder(folder, fy, recurse), ct);

            // A newer scan has replaced this one, so its rows are discarded and only the latest
            // scan's results are shown.
            if (ct.IsCancellationRequested)
                return;

            ApplyScanResults(rows);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            StatusTxt.Text = "Error: " + ex.Message;
        }
    }

    /// <summary>
    /// Publishes a finished scan to the grid, the subtitle, the KPI cards, the client cards and the
    /// status bar.
    /// </summary>
    private void ApplyScanResults(List<ClientSummary> rows)
    {
        _rows = rows;
        Grid.ItemsSource = _rows;
        int fy = SelectedFy();
        DashSub.Text = $"{_rows.Count} client(s) · FY start year {fy} (each client uses its own FY month)";

        BuildPortfolioKpis(_rows);
        BuildClientCards(_rows);

        // Rows with Error set are counted as issues. The status-bar total sums ClosingWdv over
        // every row, whereas the KPI cards sum only rows without an error.
        int errs = _rows.Count(r => r.Error != null);
        decimal totWdv = _rows.Sum(r => r.ClosingWdv);
        StatusTxt.Text = $"{_rows.Count} client file(s) in {_folder}"
            + (errs > 0 ? $"  ({errs} with issues)" : "")
            + $"   •   Portfolio net WDV Rs {Fmt.Money(totWdv)}   •   FY start year {fy}";
    }

    /// <summary>
    /// Builds four summary cards from the rows that loaded without error. Amounts pass through
    /// Fmt.Compact, so a gross total of 2,50,00,000 shows as "Rs 2.5 Cr".
    /// </summary>
    private void BuildPortfolioKpis(IReadOnlyList<ClientSummary> rows)
    {
        KpiCards.Children.Clear();
        var ok = rows.Where(r => r.Error == null).ToList();
        AddKpi("Clients", ok.Count.ToString(), money: false);
        AddKpi("Portfolio gross", Fmt.Compact(ok.Sum(r => r.ClosingGross)), money: true);
        AddKpi("Depreciation (FY)", Fmt.Compact(ok.Sum(r => r.DepForYear)), money: true,
               valueColor: "#B00020");
        AddKpi("Portfolio net WDV", Fmt.Compact(ok.Sum(r => r.ClosingWdv)), money: true, bold: true);
    }

    /// <summary>
    /// Adds one fixed-width card. When money is set the value gets an "Rs " prefix. A valueColor
    /// string is parsed by BrushConverter; without one, the "Ink" brush is used.
    /// </summary>
    private void AddKpi(string label, string value, bool money,
                        string? valueColor = null, bool bold = false)
    {
        var ink = (Brush)FindResource("Ink");
        var soft = (Brush)FindResource("Ink.Soft");
        var vBrush = valueColor != null
            ? (Brush)new BrushConverter().ConvertFromString(valueColor)!
            : ink;

        var card = new Border
        {
            Style = (Style)FindResource("DashCard"),
            Width = 200,
            Margin = new Thickness(0, 0, 12, 0),
            Padding = new Thickness(14, 10, 14, 10)
        };
        var sp = new StackPanel();
        sp.Children.Add(new TextBlock
        {
            Text = label.ToUpperInvariant(),
            FontSize = 9,
            FontWeight = FontWeights.SemiBold,
            Foreground = soft
        });
        sp.Children.Add(new TextBlock
        {
            Text = (money ? "Rs " : "") + value,
            FontSize = 18,
            FontWeight = bold ? FontWeights.Bold : FontWeights.SemiBold,
            Foreground = vBrush,
            Margin = new Thickness(0, 4, 0, 0)
        });
        card.Child = sp;
        KpiCards.Children.Add(card);
    }

    /// <summary>
    /// Adds one card per client, highest closing WDV first. Cards for rows with an Error show the
    /// message in red, keep an arrow cursor and get no double-click handler. The other cards open
    /// the client on double-click and show a 2x2 grid of metrics.
    /// </summary>
    private void BuildClientCards(IReadOnlyList<ClientSummary> rows)
    {
        ClientCards.Children.Clear();
        var ink = (Brush)FindResource("Ink");
        var soft = (Brush)FindResource("Ink.Soft");
        var accent = (Brush)FindResource("Brand.Accent");
        var errBrush = (Brush)new BrushConverter().ConvertFromString("#B00020")!;

        foreach (var c in rows.OrderByDescending(r => r.ClosingWdv))
        {
            bool failed = c.Error != null;
            var card = new Border
            {
                Style = (Style)FindResource("DashCard"),
                Width = 272,
                Margin = new Thickness(0, 0, 12, 12),
                Padding = new Thickness(14, 12, 14, 12),
                Cursor = failed ? Cursors.Arrow : Cursors.Hand,
                Tag = c
            };
            if (!failed)
                card.MouseLeftButtonDown += (_, e) =>
                {
                    // MouseLeftButtonDown fires on every click; only the second click of a
                    // double-click opens the client.
                    if (e.ClickCount == 2)
                        OpenClients([c]);
                };

            var sp = new StackPanel();
            sp.Children.Add(new TextBlock
            {
                Text = c.ClientName,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = ink,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            // The PAN is put before the file name only when it isn't blank.
            string sub = string.IsNullOrWhiteSpace(c.Pan) ? c.FileName : $"{c.Pan}  ·  {c.FileName}";
            sp.Children.Add(new TextBlock
            {
                Text = sub,
                FontSize = 10,
                Foreground = soft,
                Margin = new Thickness(0, 2, 0, 4),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            if (!string.IsNullOrEmpty(c.FyLabel))
                sp.Children.Add(new TextBlock
                {
                    Text = c.FyLabel,
                    FontSize = 9,
                    Foreground = soft,
                    Margin = new Thickness(0, 0, 0, 8)
                });

            if (failed)
            {
                sp.Children.Add(new TextBlock
                {
                    Text = c.Error,
                    FontSize = 11,
                    Foreground = errBrush,
                    TextWrapping = TextWrapping.Wrap
                });
            }
            else
            {
                // Two columns by two rows, placed by AddMetric's col and row arguments: assets and
                // gross block on top, depreciation and net WDV beneath.
                var metrics = new Grid { Margin = new Thickness(0, 0, 0, 2) };
                metrics.ColumnDefinitions.Add(new ColumnDefinition());
                metrics.ColumnDefinitions.Add(new ColumnDefinition());
                metrics.RowDefinitions.Add(new RowDefinition());
                metrics.RowDefinitions.Add(new RowDefinition());

                AddMetric(metrics, 0, 0, "Assets", c.AssetCount.ToString(), ink, money: false);
                // These values already carry "Rs "; AddMetric's money flag only chooses the font
                // size.
                AddMetric(metrics, 1, 0, "Gross block", "Rs " + Fmt.Compact(c.ClosingGross), ink, money: true);
                AddMetric(metrics, 0, 1, "Dep (FY)", "Rs " + Fmt.Compact(c.DepForYear), errBrush, money: true);
                AddMetric(metrics, 1, 1, "Net WDV", "Rs " + Fmt.Compact(c.ClosingWdv), accent, money: true, bold: true);
                sp.Children.Add(metrics);
            }

            card.Child = sp;
            ClientCards.Children.Add(card);
        }
    }

    /// <summary>
    /// Places a label/value pair in one cell of host. An 8-unit left or top margin on the second
    /// column or row spaces the cells apart.
    /// </summary>
    private static void AddMetric(Grid host, int col, int row, string label, string value,
                                  Brush valueBrush, bool money, bool bold = false)
    {
        var cell = new StackPanel { Margin = new Thickness(col == 0 ? 0 : 8, row == 0 ? 0 : 8, 0, 0) };
        // Fully qualified because this window has its own member named Grid.
        System.Windows.Controls.Grid.SetColumn(cell, col);
        System.Windows.Controls.Grid.SetRow(cell, row);
        cell.Children.Add(new TextBlock
        {
            Text = label.ToUpperInvariant(),
            FontSize = 9,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.Gray
        });
        cell.Children.Add(new TextBlock
        {
            Text = value,
            FontSize = money ? 13 : 14,
            FontWeight = bold ? FontWeights.Bold : FontWeights.SemiBold,
            Foreground = valueBrush,
            Margin = new Thickness(0, 2, 0, 0)
        });
        host.Children.Add(cell);
    }

    private void Grid_DoubleClick(object s, MouseButtonEventArgs e)
    {
        if (Grid.SelectedItem is ClientSummary c)
            OpenClients([c]);
    }

    private void Open_Click(object s, RoutedEventArgs e)
    {
        // Every selected item must be a ClientSummary for the Cast to succeed.
        var selected = Grid.SelectedItems.Cast<ClientSummary>().ToList();
        OpenClients(selected);
    }

    /// <summary>
    /// Opens each row without an error in its own MainWindow. The window is shown before OpenFile
    /// runs; if OpenFile returns false, the window is closed, dropped from _openClients and the
    /// loop moves on. The status line reports how many clients opened and how many client windows
    /// are open.
    /// </summary>
    private void OpenClients(IList<ClientSummary> clients)
    {
        if (clients.Count == 0)
        {
            StatusTxt.Text = "Select one or more client rows first.";
            return;
        }

        int opened = 0;
        foreach (var c in clients)
        {
            if (c.Error != null)
                continue;

            var win = new MainWindow();
            App.ApplyEditionIcon(win, AppEdition.Client);
            // Removing on Closed keeps _openClients matching the open windows; a second Remove of
            // the same window just returns false.
            win.Closed += (_, _) => _openClients.Remove(win);
            _openClients.Add(win);
            win.Show();
            if (!win.OpenFile(c.FilePath))
            {
                win.Close();
                _openClients.Remove(win);
                continue;
            }
            BringClientToFront(win);
            opened++;
        }

        StatusTxt.Text = opened == 0
            ? "Nothing opened (selected files had errors)."
            : $"Opened {opened} client(s) - {_openClients.Count} window(s) now open.";
    }

    /// <summary>
    /// Restores and activates the window, then repeats at ApplicationIdle priority after pending
    /// dispatcher work. Setting Topmost and clearing it straight away raises the window above
    /// others without leaving it pinned on top.
    /// </summary>
    private static void BringClientToFront(Window w)
    {
        if (w.WindowState == WindowState.Minimized)
            w.WindowState = WindowState.Normal;
        w.Activate();
        w.Focus();
        w.Dispatcher.BeginInvoke(() =>
        {
            w.Topmost = true;
            w.Topmost = false;
            w.Activate();
            w.Focus();
        }, DispatcherPriority.ApplicationIdle);
    }

    private void About_Click(object s, MouseButtonEventArgs e)
    {
        new AboutWindow { Owner = this }.ShowDialog();
    }

    private void Licence_Click(object s, MouseButtonEventArgs e)
    {
        // Shows the holder, the firm in brackets when not empty, the edition, the state, the days
        // left (for Trial or Grace only) and the key. Without a payload, a single line says no key
        // is active.
        var st = LicenseService.Status;
        var info = st.Payload is { } lic
            ? $"Licensed to: {lic.Customer}{(lic.Firm != "" ? " (" + lic.Firm + ")" : "")}\nEdition: {(lic.IsFirmEdition ? "Firm" : "Client")}\nStatus: {st.State}{(st.State is LicenseState.Trial or LicenseState.Grace ? $" ({st.DaysLeft} days left)" : "")}\nProduct key: {lic.Key}"
            : "No product key is active on this PC.";
        if (new ActivationWindow(info) { Owner = this }.ShowDialog() == true)
            MessageBox.Show(this, "Product key activated.", "Licence", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Creates a client file at a chosen path, rescans the folder if one is set, and opens the new
    /// file in a client window.
    /// </summary>
    private void NewClient_Click(object s, RoutedEventArgs e)
    {
        var d = new SaveFileDialog
        {
            Filter = "FAR file (*.fardb)|*.fardb",
            InitialDirectory = _folder,
            FileName = "Client.fardb"
        };
        if (d.ShowDialog(this) != true)
            return;
        // Cancelling the name prompt still creates the file, with the name "New Client".
        string name = Util.Prompt(this, "Client name:", "New client file", "New Client") ?? "New Client";
        bool exists = File.Exists(d.FileName);
        if (exists && !Util.ConfirmReplaceFardb(this, d.FileName))
            return;
        // exists is true here only after the user has agreed to replace the file. The handle from
        // Create is closed straight away, and the file is reopened by the MainWindow below.
        FarFile.Close(FarFile.Create(d.FileName, name, exists));
        if (_folder != null) ScanAsync();
        var win = new MainWindow();
        App.ApplyEditionIcon(win, AppEdition.Client);
        win.Closed += (_, _) => _openClients.Remove(win);
        _openClients.Add(win);
        win.Show();
        win.OpenFile(d.FileName);
    }

}
