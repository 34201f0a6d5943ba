/*
 * Lets the user map the columns of one worksheet in an Excel file onto asset fields, then imports
 * the rows through ExcelImporter. Picking a sheet or changing the header row rereads the header
 * cells into _columns. It then asks the importer for a detected mapping and rebuilds one combo box
 * per importer alias key. On import, the combo choices become a field-to-column map, and the rows
 * are previewed, validated and confirmed before the importer writes them; ImportedCount and a true
 * DialogResult report the outcome to the caller. A small static helper saves and opens the import
 * template.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ClosedXML.Excel;
using FAR.Core.Data;
using FAR.Core.Services;
using Microsoft.Win32;

namespace FAR.App;

internal static class ImportTemplateHelper
{
    /// <summary>
    /// Writes the import template to a path the user picks and opens it with the shell's default
    /// handler for .xlsx; cancelling the dialog writes nothing.
    /// </summary>
    public static void Open(Window owner)
    {
        var dlg = new SaveFileDialog
        {
            Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = ExcelImportTemplate.FileName,
            Title = "Save import template",
        };
        if (dlg.ShowDialog(owner) != true) return;
        ExcelImportTemplate.Write(dlg.FileName);
        Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
    }
}

public partial class ImportWindow : Window
{
    private readonly FarDbContext _ctx;
    private readonly string _path;
    private readonly ExcelImporter _imp;
    /// <summary>
    /// One combo per alias key, filled by BuildMapUi and read back by BuildMap.
    /// </summary>
    private readonly Dictionary<string, ComboBox> _fieldCombos = new();

    /// <summary>
    /// Header cells of the current sheet as (1-based column number, trimmed text). Combo item i+1
    /// stands for entry i, so this list must stay the same between building the combos and reading
    /// them.
    /// </summary>
    private List<(int Col, string Header)> _columns = new();
    public int ImportedCount { get; private set; }

    public ImportWindow(FarDbContext ctx, string xlsxPath)
    {
        InitializeComponent();
        _ctx = ctx;
        _path = xlsxPath;
        _imp = new ExcelImporter(ctx);

        FileTxt.Text = "File: " + System.IO.Path.GetFileName(xlsxPath);

        foreach (var sheet in _imp.SheetNames(xlsxPath))
            SheetCombo.Items.Add(sheet);
        SheetCombo.SelectedIndex = 0;
    }

    private int HeaderRow
    {
        // Falls back to row 1 when the box is blank, not a number, or zero or negative.
        get { return int.TryParse(HeaderRowBox.Text, out int r) && r > 0 ? r : 1; }
    }

    private string? Sheet => SheetCombo.SelectedItem as string;

    private void Sheet_Changed(object s, SelectionChangedEventArgs e) => ReloadColumns();
    private void Header_Changed(object s, RoutedEventArgs e) => ReloadColumns();

    /// <summary>
    /// _columns is filled before BuildMapUi because the combo items and their preselection index
    /// into it; a failure while reading shows its message in the status line.
    /// </summary>
    private void ReloadColumns()
    {
        if (Sheet == null) return;
        try
        {
            _columns = ReadHeaders();
            var detected = _imp.DetectMapping(_path, HeaderRow, Sheet);
            BuildMapUi(detected);
            StatusTxt.Text = $"{_columns.Count} columns found in '{Sheet}'.";
        }
        catch (Exception ex)
        {
            StatusTxt.Text = "Error: " + ex.Message;
        }
    }

    private List<(int Col, string Header)> ReadHeaders()
    {
        var result = new List<(int, string)>();
        using var wb = new XLWorkbook(_path);
        var ws = wb.Worksheet(Sheet!);
        var row = ws.Row(HeaderRow);
        // CellsUsed skips empty cells and blank headers are dropped, so column numbers can have
        // gaps; for example, headers in A, B and D give 1, 2 and 4.
        foreach (var cell in row.CellsUsed())
        {
            var s = cell.GetString().Trim();
            if (s.Length > 0)
                result.Add((cell.Address.ColumnNumber, s));
        }
        return result;
    }

    private void BuildMapUi(Dictionary<string, int> detected)
    {
        MapPanel.Children.Clear();
        _fieldCombos.Clear();

        foreach (string field in _imp.Aliases.Keys)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            var label = new TextBlock
            {
                Text = Pretty(field),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brushes.DimGray,
            };
            Grid.SetColumn(label, 0);

            var combo = new ComboBox();
            combo.Items.Add("(none)");
            foreach ((int col, string header) in _columns)
                combo.Items.Add($"{ColLetter(col)}: {header}");

            // Item 0 is (none), and a detected column is matched by its column number. For
            // example, a detected column 4 that is the third header found selects item 3.
            // Undetected fields, or a detected column that is not among the headers, stay on
            // (none).
            int preselect = 0;
            if (detected.TryGetValue(field, out int dcol) && dcol > 0)
            {
                int idx = _columns.FindIndex(c => c.Col == dcol);
                if (idx >= 0) preselect = idx + 1;
            }
            combo.SelectedIndex = preselect;
            Grid.SetColumn(combo, 1);

            grid.Children.Add(label);
            grid.Children.Add(combo);
            MapPanel.Children.Add(grid);
            _fieldCombos[field] = combo;
        }
    }

    private void Import_Click(object s, RoutedEventArgs e)
    {
        var map = BuildMap();
        if (map == null) return;

        List<AssetPreviewRow> preview;
        try
        {
            preview = _imp.Preview(_path, map, HeaderRow, Sheet);
        }
        catch (Exception ex)
        {
            StatusTxt.Text = "Preview failed: " + ex.Message;
            return;
        }

        if (preview.Count == 0)
        {
            StatusTxt.Text = "No importable rows found.";
            return;
        }

        // Any row with a validation error blocks the whole import; up to six are listed and the
        // rest are only counted.
        var invalid = preview.Where(p => p.ValidationError != null).ToList();
        if (invalid.Count > 0)
        {
            string sample = string.Join("\n", invalid.Take(6).Select(p => $"  {p.Code}: {p.ValidationError}"));
            string more = invalid.Count > 6 ? $"\n  … and {invalid.Count - 6} more" : "";
            MessageBox.Show(this,
                $"{invalid.Count} row(s) have errors and cannot be imported:\n\n{sample}{more}\n\nFix the Excel file and try again.",
                "Import blocked", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        string preview5 = string.Join("\n", preview.Take(5).Select(p =>
            $"  {p.Code}: {p.Name} ({p.Class})  ₹{p.GrossCost:N0}  {p.PutToUseDate}"));
        string more5 = preview.Count > 5 ? $"\n  … and {preview.Count - 5} more" : "";

        var confirm = MessageBox.Show(this,
            $"{preview.Count} asset(s) will be imported:\n\n{preview5}{more5}\n\nProceed?",
            "Confirm import", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            // Rows can still be skipped at this stage; the window closes with success even then,
            // after listing the first eight errors.
            var result = _imp.Import(_path, map, HeaderRow, Sheet);
            ImportedCount = result.Imported;

            if (result.Errors.Count > 0)
                MessageBox.Show(this,
                    $"Imported {result.Imported}, skipped {result.Skipped}.\n\nFirst issues:\n" +
                        string.Join("\n", result.Errors.Take(8)),
                    "Import finished", MessageBoxButton.OK, MessageBoxImage.Information);

            DialogResult = true;
        }
        catch (Exception ex)
        {
            StatusTxt.Text = "Import failed: " + ex.Message;
            MessageBox.Show(this, ex.Message, "Import failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private Dictionary<string, int>? BuildMap()
    {
        var map = new Dictionary<string, int>();
        foreach ((string field, ComboBox combo) in _fieldCombos)
        {
            int idx = combo.SelectedIndex;
            // Turns the combo index back into a column number, with 0 meaning unmapped; for
            // example, index 3 gives _columns[2].Col.
            map[field] = idx <= 0 ? 0 : _columns[idx - 1].Col;
        }

        // A map with neither a name nor a code column is rejected before any preview runs.
        if (map["Name"] == 0 && map["Code"] == 0)
        {
            StatusTxt.Text = "Map at least an Asset Name or Code column.";
            return null;
        }

        return map;
    }

    /// <summary>
    /// Inserts a space before every capital except the first character, so GrossCost becomes Gross
    /// Cost.
    /// </summary>
    private static string Pretty(string f) =>
        System.Text.RegularExpressions.Regex.Replace(f, "(?<=.)([A-Z])", " $1");

    /// <summary>
    /// Converts a 1-based column number to letters in base 26 with no zero digit. For 28: r = 1
    /// gives B, then col = 1 gives A, so AB; 26 gives Z in one step.
    /// </summary>
    private static string ColLetter(int col)
    {
        string letter = "";
        while (col > 0)
        {
            int r = (col - 1) % 26;
            letter = (char)('A' + r) + letter;
            col = (col - 1) / 26;
        }
        return letter;
    }
}
