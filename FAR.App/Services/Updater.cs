using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using FAR.Core.Services;

namespace FAR.App.Services;

/// <summary>
/// AlneVik's own auto-update. There is a background check at
/// startup, done silently through System.Net.Http.
/// <para>Apply: Windows will not let the running exe be overwritten, so it
/// is moved aside, and the downloaded exe is moved into its place.</para>
/// </summary>
public static class Updater
{
    /// <summary>
    /// The manifest host is also the only host RequireTrusted accepts for the download URL, so
    /// moving the manifest moves where updates may come from.
    /// </summary>
    public const string ManifestUrl = "https://far-updates.example/updates/latest-client.json";
    /// <summary>
    /// One shared client for both the manifest and the full exe download; the long timeout is sized
    /// for the binary, not the small JSON.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(15) };
    private static readonly UpdateInstallation Installation = new();

    public sealed class Manifest
    {
        public string Version { get; set; } = "";
        public string Url { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public string Notes { get; set; } = "";
        public string Sig { get; set; } = "";
    }

    /// <summary>The release signing key's PUBLIC half.</summary>
    private const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEArqJ8oHnrE8mQ/xInmv8R
        WKliJ5co55QhzyRhp3dINWO6DNLYYauWYv772IlTvPwJEiOcrBJLLF2Y6Fh0WnHi
        oRl7Li8Y62FiwFAiXiAL4s1sYxw+c7ecbHBbKf81Ym3O+Dul0HUltkoCYWghT31L
        qg1Dl8T/4bhK7J219sG9FWrSvyufc2TyEdLb4lTK2I8+7bFr6syZ/Z7O1Qdvi0sc
        FnFgD27ELlkggzZiUSzOgUsLtIQUTyTalOM+6DCg8OKyjGLdJWrnuCTz/UPeX7pw
        fF928xkbPX8eVmWVbnnWn+u3wzW6dBtra+GgSVEAV1qVZPeTjxMOT6HffgHHkh01
        hQIDAQAB
        -----END PUBLIC KEY-----
        """;

    /// <summary>What the signature covers.</summary>
    private static byte[] SignedBytes(Manifest m) => Encoding.UTF8.GetBytes($"{m.Version}|{m.Url}|{m.Sha256}");

    /// <summary>
    /// Only install what the publisher signed for, from an https URL on the publisher's own host.
    /// Throws when the manifest is unsigned, forged, tampered with or pointing somewhere unexpected.
    /// </summary>
    private static void RequireTrusted(Manifest m)
    {
        // An empty signature is refused before any key work, so an unsigned manifest fails with
        // its own message instead of a verification error.
        if (m.Sig.Length == 0)
        {
            throw new InvalidOperationException("This update is not signed, so it cannot be trusted. Nothing was downloaded.");
        }
        byte[] sig;
        try { sig = Convert.FromBase64String(m.Sig); }
        catch (FormatException) { throw new InvalidOperationException("The update signature is malformed."); }
        using RSA key = RSA.Create();
        key.ImportFromPem(PublicKeyPem);
        // The signature covers only Version, Url and Sha256 joined by '|'; Notes is unsigned and
        // may change without breaking verification.
        if (!key.VerifyData(SignedBytes(m), sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            throw new InvalidOperationException($"This update was not published by {App.Branding.FirmName}. Nothing was downloaded.");
        }
        // Checked after the signature, so even a correctly signed manifest must point at https on
        // the manifest's own host.
        if (!Uri.TryCreate(m.Url, UriKind.Absolute, out Uri? uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            !string.Equals(uri.Host, new Uri(ManifestUrl).Host, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The update points somewhere unexpected. Nothing was downloaded.");
        }
    }

    public static Version Current => typeof(Updater).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);

    // ProcessPath is the .exe itself, also under single-file publish.
    private static string ExePath => Environment.ProcessPath ?? "";

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, char[]? packageFullName);

    private static bool HasPackageIdentity()
    {
        try
        {
            int size = 0;
            // APPMODEL_ERROR_NO_PACKAGE means a normal sideload EXE.
            return GetCurrentPackageFullName(ref size, null) != 15700;
        }
        catch (DllNotFoundException) { return false; }
        catch (EntryPointNotFoundException) { return false; }
    }

    public static bool IsPackaged { get; } = HasPackageIdentity();

    /// <summary>
    /// Self-update only runs for an unpackaged exe whose file name starts with AlneVik, so a
    /// renamed copy or a dotnet-hosted run is left alone.
    /// </summary>
    private static bool CanSelfUpdate =>
        !IsPackaged && ExePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
        Path.GetFileNameWithoutExtension(ExePath).StartsWith("AlneVik", StringComparison.OrdinalIgnoreCase);

    /// <summary>Best effort: remove the stale .old the previous run could not delete itself.</summary>
    public static void CleanupOldExe()
    {
        try
        {
            string old = ExePath + ".old";
            // The length test keeps an empty ExePath from turning into a bare ".old" relative to
            // the working directory.
            if (old.Length > 4 && File.Exists(old))
            {
                File.Delete(old);
            }
        }
        catch { /* still held by the old process — next run gets it */ }
    }

    /// <summary>Fetch, compare, return the manifest when newer (null when already up to date).</summary>
    public static async Task<Manifest?> CheckAsync(CancellationToken ct = default)
    {
        string json = await Http.GetStringAsync(ManifestUrl, ct).ConfigureAwait(false);
        Manifest? m = JsonSerializer.Deserialize<Manifest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        // A missing or unparsable version is treated as "nothing newer" rather than an error.
        if (m == null || !Version.TryParse(m.Version, out Version? v) || v <= Current)
        {
            return null;
        }
        // Only manifests newer than Current are verified, so an up-to-date result never throws on
        // a bad signature.
        RequireTrusted(m); // a bad signature never gets as far as the user's prompt, let alone the download
        return m;
    }

    /// <summary>Background startup check — silent unless an update is available.</summary>
    public static async void CheckAtStartup()
    {
        if (!CanSelfUpdate)
        {
            return;
        }
        if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
        {
            return;
        }
        try
        {
            using CancellationTokenSource cts = new(TimeSpan.FromSeconds(10));
            // The ten-second token bounds both the wait to start and the fetch itself, so a slow
            // server cannot hold up startup for the client's long timeout.
            Manifest? m = await Task.Run(() => CheckAsync(cts.Token), cts.Token);
            if (m != null)
            {
                // A null owner means the prompt is shown without an owning window, since the
                // startup check has none.
                Offer(m, null);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // No network at startup is normal
        }
        catch (Exception ex)
        {
            App.WriteCrashLog(ex);
        }
    }

    /// <summary>Interactive check — always reports the outcome.</summary>
    public static async void CheckInteractive(Window owner)
    {
        // The Store owns updates for a packaged install.
        if (IsPackaged)
        {
            MessageBox.Show(
                "This copy was installed from the Microsoft Store, which keeps it up to date for you. " +
                "Check the Store's Library page for pending updates.",
                Title("updates"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            // No token here: an interactive check waits up to the client's fifteen-minute timeout.
            Manifest? m = await Task.Run(() => CheckAsync());
            if (m == null)
            {
                MessageBox.Show($"You are up to date (version {Current}).", Title("updates"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The availability check still runs so the user learns a newer version exists even
            // when this copy cannot swap itself.
            if (!CanSelfUpdate)
            {
                MessageBox.Show(
                    $"Version {m.Version} is available, but this copy ({ExePath}) cannot update itself.\n" +
                    "Download the new exe from the website and replace it by hand.",
                    Title("updates"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            Offer(m, owner);
        }
        catch (Exception ex)
        {
            App.WriteCrashLog(ex);
            MessageBox.Show("Could not check for updates:\n\n" + ex.Message, Title("updates"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static string Title(string suffix) => $"{App.Branding.AppTitle} — {suffix}";

    private static void Offer(Manifest m, Window? owner)
    {
        string notes = m.Notes.Length > 0 ? "\n\n" + m.Notes : "";
        string text = $"Version {m.Version} is available (you have {Current}).{notes}\n\n" +
                      "Update now? The app will close and reopen.";
        MessageBoxResult r = owner == null
            ? MessageBox.Show(text, Title("update available"), MessageBoxButton.YesNo, MessageBoxImage.Information)
            : MessageBox.Show(owner, text, Title("update available"), MessageBoxButton.YesNo, MessageBoxImage.Information);
        if (r == MessageBoxResult.Yes)
        {
            // Fire-and-forget; InstallAsync reports its own failures, so nothing awaits it.
            _ = InstallAsync(m);
        }
    }

    private static async Task InstallAsync(Manifest m)
    {
        string exe = ExePath;
        string incoming = exe + ".new";
        bool done = false;
        bool replacementStarted = false;
        bool launched = false;
        System.Windows.Controls.ProgressBar bar = new() { IsIndeterminate = true, Height = 14, Width = 320 };
        Window wait = new()
        {
            Title = Title("downloading update…"),
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize,
            Content = new System.Windows.Controls.StackPanel
            {
                Margin = new Thickness(24),
                Children =
                {
                    new System.Windows.Controls.TextBlock { Text = "Downloading version " + m.Version + "…", Margin = new Thickness(0, 0, 0, 10) },
                    bar
                }
            }
        };
        // While done is false, every attempt to close the wait window is cancelled; the launch
        // step and finally set done before closing it.
        wait.Closing += (_, e) => e.Cancel = !done; // ignore the X while the swap is in progress

        try
        {
            await Installation.RunAsync(
                async () =>
                {
                    wait.Show();
                    // Checked again here because the manifest reaches this point from either check
                    // path.
                    RequireTrusted(m); // verify BEFORE downloading — a forged manifest never reaches the wire
                    byte[] data = await Task.Run(() => Http.GetByteArrayAsync(m.Url));
                    // Compared against the signed Sha256, so the hash check inherits the
                    // signature's trust; surrounding whitespace in the manifest value is ignored.
                    if (!Convert.ToHexString(SHA256.HashData(data)).Equals(m.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("The downloaded file failed its integrity check (SHA-256 mismatch). Nothing was changed.");
                    }
                    await File.WriteAllBytesAsync(incoming, data);
                },
                () =>
                {
                    // Set first so any failure from here on is reported as a possibly changed
                    // executable.
                    replacementStarted = true;
                    File.Move(exe, exe + ".old", overwrite: true); // running exe can be renamed, not overwritten
                    try
                    {
                        // Fails if a file already sits at exe, which the previous move should have
                        // cleared.
                        File.Move(incoming, exe);
                    }
                    catch
                    {
                        File.Move(exe + ".old", exe); // put the old one back before reporting
                        throw;
                    }
                },
                () =>
                {
                    System.Diagnostics.ProcessStartInfo psi = new(exe) { UseShellExecute = true };
                    using (System.Diagnostics.Process.Start(psi) ?? throw new InvalidOperationException("The updated app could not be started."))
                    {
                        launched = true;
                        done = true;
                        wait.Close();
                        Application.Current.Shutdown();
                    }
                });
        }
        catch (Exception ex)
        {
            App.WriteCrashLog(ex);
            // Once the new process has started, errors are only logged, since the app is already
            // shutting down.
            if (!launched)
            {
                MessageBox.Show((replacementStarted
                                     ? "Update could not finish. This app is still open; the executable may have changed. Save your work before closing, then retry or reinstall the update.\n\n"
                                     : "Update stopped — the current executable is untouched and this app is still open.\n\n") + ex.Message,
                    Title("update"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally
        {
            done = true;
            if (wait.IsLoaded)
            {
                wait.Close();
            }
        }
    }
}
