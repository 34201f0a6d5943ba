using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using FAR.Core.Data;
using FAR.Core.Services;

namespace FAR.App;

public partial class App : Application
{
    /// <summary>
    /// Build-specific edition lockdown: any edition other than
    /// <see cref="AppEdition.Firm"/> is forced to Client.
    /// </summary>
    static void ApplyBuildEdition(BrandingConfig cfg)
    {
        // Any edition other than Firm, including an unrecognised value, becomes Client.
        if (cfg.Edition != AppEdition.Firm)
            cfg.Edition = AppEdition.Client;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Marking the exception handled keeps the app running after it has been logged and shown.
        DispatcherUnhandledException += (_, ex) =>
        {
            WriteCrashLog(ex.Exception);
            ShowCrashDialog(ex.Exception);
            ex.Handled = true;
        };

        // Exceptions here can't be handled, only logged, and can come from non-UI threads, so no
        // dialog is shown.
        AppDomain.CurrentDomain.UnhandledException += (_, ex) =>
        {
            if (ex.ExceptionObject is Exception exc)
                WriteCrashLog(exc);
        };

        Branding = BrandingConfig.Load();
        // This must run before the licence check and the window choice, because both read
        // Branding.Edition.
        ApplyBuildEdition(Branding);

        State = AppState.Load();
        // This covers App.Resources only; child windows call ApplyBrandTo themselves.
        SetBrand(Resources, Branding.PrimaryColor, Branding.AccentColor);

        // Licensing gate: Client / Firm need a valid product key. Shows the
        // activation dialog on first run / after expiry; the app exits if the
        // user cancels.
        if (!EnsureLicensed())
        {
            // The app exits before the update check or any main window.
            Shutdown();
            return;
        }

        // Tidy up after a previous update, then check for a new one.
        FAR.App.Services.Updater.CleanupOldExe();
        FAR.App.Services.Updater.CheckAtStartup();

        // Only the first argument that ends in .fardb and exists on disk is taken, and only the
        // Client branch below uses it.
        var launchFile = e.Args.FirstOrDefault(a =>
            a.EndsWith(FarFile.Extension, StringComparison.OrdinalIgnoreCase) && File.Exists(a));

        if (Branding.Edition == AppEdition.Firm)
        {
            var fwin = new FirmWindow();
            ApplyEditionIcon(fwin, AppEdition.Firm);
            fwin.Show();
            return;
        }

        var win = new MainWindow();
        ApplyEditionIcon(win, AppEdition.Client);
        win.Show();

        // A file from the command line wins over the remembered one; a remembered path that no
        // longer exists is skipped.
        var target = launchFile
                  ?? (File.Exists(State.LastFilePath ?? "") ? State.LastFilePath : null);
        if (target != null)
            win.OpenFile(target);
    }

    /// <summary>
    /// Licensing gate. Returns true when the app may run (shows any expiry
    /// warning); otherwise shows the activation dialog modally and returns
    /// its result.
    /// </summary>
    static bool EnsureLicensed()
    {
        var status = FAR.App.Licensing.LicenseService.Check();
        if (status.Allows)
        {
            // ExpiringSoon still runs, after a warning.
            if (status.State == FAR.Core.Licensing.LicenseState.ExpiringSoon)
                MessageBox.Show(status.Message, "AlneVik — licence expiring",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            return true;
        }

        // Missing / Expired → ask for a key.
        var dlg = new ActivationWindow(status.State == FAR.Core.Licensing.LicenseState.Missing
            ? null : status.Message);
        ApplyEditionIcon(dlg, Branding.Edition);
        // Anything but true, such as Exit or closing the window, stops startup.
        return dlg.ShowDialog() == true;
    }

    // ── Branding helpers ───────────────────────────────────────────────────
    /// <summary>
    /// Applies the current firm's brand brushes to any element's resources, so
    /// modal/child windows (which sit outside App.Resources) follow the branding
    /// at runtime — not just standalone brand builds.
    /// </summary>
    public static void ApplyBrandTo(FrameworkElement target, string? primary, string? accent)
        => SetBrand(target.Resources, primary, accent);

    /// <summary>
    /// Gives a window its edition icon (Firm or Client) from the embedded assets.
    /// </summary>
    public static void ApplyEditionIcon(Window window, AppEdition edition)
    {
        var file = edition == AppEdition.Firm ? "AppIconFirm.ico" : "AppIconClient.ico";
        window.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(
            new Uri($"pack://application:,,,/Assets/{file}", UriKind.Absolute));
    }

    /// <summary>
    /// Both colours are converted before any brush is written, so a null or malformed value throws
    /// first and leaves every existing brush unchanged.
    /// </summary>
    static void SetBrand(ResourceDictionary res, string? primary, string? accent)
    {
        try
        {
            var p = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(primary!);
            var a = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(accent!);
            res["Brand.Primary"]     = new System.Windows.Media.SolidColorBrush(p);
            res["Brand.Accent"]      = new System.Windows.Media.SolidColorBrush(a);
            // Each channel is scaled by .78 and truncated; for example, R 200 becomes 156.
            res["Brand.PrimaryDark"] = new System.Windows.Media.SolidColorBrush(Darken(p, .78));
            // Alpha 28 out of 255, about 11%, gives a faint wash of the accent colour.
            res["Brand.Tint"]        = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(28, a.R, a.G, a.B));
        }
        catch { /* malformed colour — keep defaults */ }
    }

    static System.Windows.Media.Color Darken(System.Windows.Media.Color c, double f)
        => System.Windows.Media.Color.FromRgb(
            (byte)(c.R * f), (byte)(c.G * f), (byte)(c.B * f));

    // ── Crash logging ──────────────────────────────────────────────────────
    // Written to LocalAppData — never next to the exe (no admin). One file,
    // append-per-crash; a user account can always write here, so fieldwork
    // still leaves evidence of what threw.
    internal static string CrashLogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AlneVik", "crash.log");

    internal static void WriteCrashLog(Exception ex)
    {
        try
        {
            // CrashLogPath is always combined from a folder, so GetDirectoryName is not null here.
            Directory.CreateDirectory(Path.GetDirectoryName(CrashLogPath)!);
            File.AppendAllText(CrashLogPath,
                $"\n=== {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===\n{ex}\n");
        }
        catch { /* logging must never throw */ }
    }

    static void ShowCrashDialog(Exception ex)
    {
        MessageBox.Show(
            $"An unexpected error occurred:\n\n{ex.Message}\n\n" +
            $"Details written to:\n{CrashLogPath}\n\n" +
            "Please share this file when reporting the issue.",
            "AlneVik — Unexpected Error",
            MessageBoxButton.OK, MessageBoxImage.Error);
    }

    public static BrandingConfig Branding { get; private set; } = new();
    public static AppState State { get; private set; } = new();
}

// ── App state persistence (last opened file) ──────────────────────────────

public class AppState
{
    public string? LastFilePath { get; set; }
    public string? LastFolder   { get; set; }
    /// <summary>
    /// "Don't show this again" for the cloud-sync warning. Default false (warning on).
    /// </summary>
    public bool SuppressCloudSyncWarning { get; set; } = false;

    static string Dir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "AlneVik");

    static string FilePath => Path.Combine(Dir, "state.json");

    // Older builds kept settings in %LocalAppData%\PNA FAR (the product codename).
    // Read-only fallback so existing users keep their state across the rename —
    // the next Save() writes to the new Dir, so the copy happens once.
    static string LegacyFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TELVONOR FAR", "state.json");

    public static AppState Load()
    {
        try
        {
            // The current file takes precedence; the legacy one is read only when the current one
            // is absent.
            var path = File.Exists(FilePath) ? FilePath
                     : File.Exists(LegacyFilePath) ? LegacyFilePath : null;
            return path != null
                ? JsonSerializer.Deserialize<AppState>(File.ReadAllText(path)) ?? new()
                : new();
        }
        catch { }
        return new();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // This rewrites the whole file. Failures are swallowed, so a failed save never
            // interrupts the user.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    public void RememberFile(string path)
    {
        LastFilePath = path;
        // GetDirectoryName can throw on a malformed path; LastFilePath is still kept and saved.
        try { LastFolder = Path.GetDirectoryName(path); } catch { }
        Save();
    }
}
