/*
 * Modal dialog that collects disposal details for one asset. It pre-fills the date (today when
 * none is given), the proceeds, the buyer's name and the buyer's tax ID. Ok_Click checks them in
 * order and stops at the first failure with a message. The public properties are set only once
 * every check passes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace FAR.App;

public partial class DisposeWindow : Window
{
    /// <summary>
    /// Earliest allowed disposal date; Ok_Click rejects any earlier pick.
    /// </summary>
    private readonly DateTime _minDate;
    public DateTime DisposalDate { get; private set; }
    public decimal SaleProceeds { get; private set; }
    public string? SoldToName { get; private set; }
    public string? SoldToGstinPan { get; private set; }

    public DisposeWindow(string code, string name, DateTime minDate,
                         DateTime? date = null, decimal? proceeds = null,
                         string? soldTo = null, string? soldToGstPan = null)
    {
        InitializeComponent();
        _minDate = minDate;

        HeadTxt.Text = "Disposing: " + code + " — " + name;
        DateBox.SelectedDate = date ?? DateTime.Today;
        if (proceeds.HasValue)
            ProceedsBox.Text = proceeds.Value.ToString(CultureInfo.InvariantCulture);
        SoldToBox.Text = soldTo;
        SoldToGstPanBox.Text = soldToGstPan;
    }

    private void Ok_Click(object s, System.Windows.RoutedEventArgs e)
    {
        if (DateBox.SelectedDate is not { } d) { ErrTxt.Text = "Disposal date required"; return; }
        if (d < _minDate) { ErrTxt.Text = "Disposal date cannot precede put-to-use or the latest capital addition."; return; }
        if (string.IsNullOrWhiteSpace(ProceedsBox.Text)) { ErrTxt.Text = "Sale proceeds required"; return; }
        // NumberStyles.Any also accepts group separators, so "1,250.50" parses as 1250.50.
        if (!decimal.TryParse(ProceedsBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var proceeds))
        { ErrTxt.Text = "Enter a valid sale proceeds amount"; return; }
        if (proceeds < 0) { ErrTxt.Text = "Sale proceeds cannot be negative"; return; }

        DisposalDate = d;
        SaleProceeds = proceeds;
        // Blank or whitespace-only entries are stored as null rather than as empty strings.
        SoldToName = string.IsNullOrWhiteSpace(SoldToBox.Text) ? null : SoldToBox.Text.Trim();
        SoldToGstinPan = string.IsNullOrWhiteSpace(SoldToGstPanBox.Text) ? null : SoldToGstPanBox.Text.Trim();
        // Setting DialogResult to true closes the dialog; every failed check above returns early
        // and leaves it open.
        DialogResult = true;
    }
}
