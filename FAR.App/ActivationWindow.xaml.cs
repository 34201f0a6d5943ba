/*
 * Takes a product key, passes it to the licence service asynchronously, and closes with a true
 * dialog result only when the returned status allows use. A shared busy flag disables input during
 * the request, ignores repeated clicks or Enter presses, and stops the window from closing.
 * Refusals and exceptions are shown inline, so the user can try again.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using FAR.App.Licensing;
using FAR.Core.Services;

namespace FAR.App;

/// <summary>
/// First-run gate for the Client / Firm editions: asks for a product key.
/// Shown modally before the main window; closing it without activating exits the app.
/// </summary>
public partial class ActivationWindow : Window
{
    bool _busy;

    /// <summary>
    /// A non-null reason replaces the default subtitle, which names the Firm or Client edition.
    /// </summary>
    public ActivationWindow(string? reason = null)
    {
        InitializeComponent();
        App.ApplyBrandTo(this, App.Branding.PrimaryColor, App.Branding.AccentColor);

        var edition = App.Branding.Edition == AppEdition.Firm ? "Firm" : "Client";
        SubTxt.Text = reason
            ?? $"This is the {edition} edition of AlneVik. Enter the product key you received to unlock it on this PC.";

        KeyBox.Focus();
        // Puts the caret after any text already in the box.
        KeyBox.CaretIndex = KeyBox.Text.Length;
    }

    void KeyBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter goes through the same handler, so it gets the same busy check and length check.
        if (e.Key == Key.Enter)
            Activate_Click(sender, e);
    }

    async void Activate_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var key = KeyBox.Text.Trim();
        // Keys shorter than 10 characters after trimming are rejected without calling the service.
        if (key.Length < 10)
        {
            ShowMessage("Enter the product key exactly as you received it.");
            return;
        }

        SetBusy(true);
        try
        {
            var status = await LicenseService.ActivateAsync(key);
            if (status.Allows)
            {
                // DialogResult true makes ShowDialog return true in EnsureLicensed, which lets
                // startup continue. The busy flag is cleared first, or Window_Closing would refuse.
                SetBusy(false);
                DialogResult = true;
                Close();
                return;
            }
            // A refused key leaves the window open, and an empty status message is replaced with
            // generic text.
            ShowMessage(status.Message == "" ? "That key could not be activated." : status.Message);
        }
        catch (ActivationException ex)
        {
            ShowMessage(ex.Message);
        }
        catch (System.Exception ex)
        {
            ShowMessage("Something went wrong: " + ex.Message);
        }
        finally
        {
            // Re-enables input after a refusal or an exception so the user can try another key.
            SetBusy(false);
        }
    }

    void SetBusy(bool busy)
    {
        _busy = busy;
        ActivateBtn.IsEnabled = !busy;
        KeyBox.IsEnabled = !busy;
        BusyTxt.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    void ShowMessage(string text)
    {
        MessageTxt.Text = text;
        MessageTxt.Visibility = Visibility.Visible;
    }

    void GetKey_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Failures to open the browser are ignored silently.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "https://licence.example/get-license.php") { UseShellExecute = true });
        }
        catch { }
    }

    void Exit_Click(object sender, RoutedEventArgs e)
    {
        // A false result makes the caller treat the app as unlicensed.
        DialogResult = false;
        Close();
    }

    void Window_Closing(object sender, CancelEventArgs e)
    {
        // Don't let the window vanish mid-request.
        if (_busy) e.Cancel = true;
    }
}
