/*
 * Edits the client profile held by a ClientSession and offers backup and restore of its file. The
 * constructor fills every box from the profile; Save writes the boxes back, persists through the
 * session's context, reapplies the brand colours and raises the session's notification before
 * closing. Backup copies the session's file to a chosen path, while Restore hands the chosen
 * backup to the owning MainWindow.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FAR.Core.Data;
using FAR.Core.Domain;

namespace FAR.App;

public partial class SettingsWindow : Window
{
    private readonly ClientSession _session;

    public SettingsWindow(ClientSession session)
    {
        InitializeComponent();
        _session = session;
        LoadData();
    }

    private void LoadData()
    {
        var profile = _session.Svc.Profile();
        NameBox.Text = profile.Name;
        // Null optional fields show as empty text and Save writes the text back, so after any save
        // such a field holds an empty string rather than null.
        LegalNameBox.Text = profile.LegalName ?? "";
        PanBox.Text = profile.Pan ?? "";
        GstinBox.Text = profile.Gstin ?? "";
        Address1Box.Text = profile.AddressLine1 ?? "";
        Address2Box.Text = profile.AddressLine2 ?? "";
        CityBox.Text = profile.City ?? "";
        StateBox.Text = profile.State ?? "";
        PincodeBox.Text = profile.Pincode ?? "";
        // Months 1 to 12 map to indices 0 to 11, so a start month of 4 selects the fourth entry;
        // Save reverses this with SelectedIndex + 1.
        FyMonthBox.SelectedIndex = profile.FinancialYearStartMonth - 1;
        PrimaryColorBox.Text = profile.BrandPrimaryColor;
        AccentColorBox.Text = profile.BrandAccentColor;
        FileMsg.Text = "";
    }

    private void Save_Click(object s, RoutedEventArgs e)
    {
        try
        {
            _session.RevertTrackedAssets();
            var profile = _session.Svc.Profile();
            int newMonth = FyMonthBox.SelectedIndex + 1;

            // The warning appears only when the month actually changes and the file holds at least
            // one asset; with no assets the change goes through silently. Declining returns before
            // any profile field is written.
            if (newMonth != profile.FinancialYearStartMonth && _session.Ctx.Assets.Any())
            {
                if (MessageBox.Show(this,
                    "Changing the financial-year start month recalculates depreciation "
                    + "for every past year.\n\nOnly change this if the previous setting "
                    + "was wrong. Continue?",
                    "FY start month", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
            }

            profile.Name = NameBox.Text;
            profile.LegalName = LegalNameBox.Text;
            profile.Pan = PanBox.Text;
            profile.Gstin = GstinBox.Text;
            profile.AddressLine1 = Address1Box.Text;
            profile.AddressLine2 = Address2Box.Text;
            profile.City = CityBox.Text;
            profile.State = StateBox.Text;
            profile.Pincode = PincodeBox.Text;
            profile.FinancialYearStartMonth = newMonth;
            // Only the colour strings are trimmed; the other fields are stored exactly as typed.
            profile.BrandPrimaryColor = PrimaryColorBox.Text.Trim();
            profile.BrandAccentColor = AccentColorBox.Text.Trim();

            // Saved before the brand is applied and the window closed, so a failed save lands in
            // the catch with the window still open and the new colours not applied.
            _session.Ctx.SaveChanges();
            // Applies the colours to the owning window when there is one, otherwise to this
            // window.
            App.ApplyBrandTo(Owner ?? this, profile.BrandPrimaryColor, profile.BrandAccentColor);
            _session.Raise();
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Save failed",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Backup_Click(object s, RoutedEventArgs e)
    {
        // Suggests a copy beside the current file: a session file named client.fardb gives
        // client_backup.fardb in the same folder.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save backup",
            FileName = Path.GetFileNameWithoutExtension(_session.Path) + "_backup.fardb",
            Filter = "FAR file (*.fardb)|*.fardb",
            InitialDirectory = Path.GetDirectoryName(_session.Path)
        };
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            // Success and failure both go to the window's message line rather than a dialog, and
            // the window stays open either way.
            FarFile.Backup(_session.Path, dlg.FileName);
            SetFileMsg($"Backup saved: {Path.GetFileName(dlg.FileName)}", true);
        }
        catch (Exception ex)
        {
            SetFileMsg($"Backup failed: {ex.Message}", false);
        }
    }

    private void Restore_Click(object s, RoutedEventArgs e)
    {
        // Restore swaps the shell's file in place, so Settings must be MainWindow's
        // owned child.
        if (Owner is not MainWindow shell) return;

        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Restore from backup",
            Filter = "FAR file (*.fardb)|*.fardb|Backup (*.fardb.bak)|*.fardb.bak",
            InitialDirectory = Path.GetDirectoryName(_session.Path)
        };
        if (dlg.ShowDialog(this) != true) return;

        if (MessageBox.Show(this,
            "This will replace the current client file with the selected backup.\n\n"
            + $"Current file:  {Path.GetFileName(_session.Path)}\n"
            + $"Backup:  {dlg.FileName}\n\nContinue?",
            "Confirm restore", MessageBoxButton.YesNo,
            MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            // Settings closes only after the shell's restore returns without throwing; a failure
            // leaves it open with the message below.
            shell.RestoreFile(dlg.FileName);
            Close();
        }
        catch (Exception ex)
        {
            SetFileMsg($"Restore failed: {ex.Message}", false);
        }
    }

    private void SetFileMsg(string text, bool ok)
    {
        FileMsg.Text = text;
        FileMsg.Foreground = ok ? Brushes.SeaGreen : Brushes.Crimson;
    }

    private void Cancel_Click(object s, RoutedEventArgs e) => Close();
}
