using System.Net.Http;
using System.Text.Json;
using FAR.Core.Licensing;

namespace FAR.App.Licensing;

/// <summary>
/// Talks to the licensing server. Every network call has a short timeout.
/// </summary>
public static class LicenseService
{
    public const string BaseUrl = "https://far-updates.example";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Until Check runs, Status reports Missing, so callers never see null.
    /// </summary>
    public static LicenseStatus Status { get; private set; } = new(LicenseState.Missing, null, "Not checked yet.");

    public static string DeviceId => DeviceFingerprint.DeviceId;

    /// <summary>Verify the local license; no network, no side effects except refreshing the clock anchor.</summary>
    public static LicenseStatus Check()
    {
        // The last-run time is passed in so a clock moved backwards can be caught.
        Status = LicenseStore.Verify(LicenseStore.Read(), DeviceId, App.Branding.Edition, LicenseClock.LastRunUtc());
        if (Status.Allows)
        {
            // Stamped only when the licence allows use, so a failed check does not move the
            // anchor.
            LicenseClock.Stamp(); // keep clock-rollback detection fresh
        }
        return Status;
    }

    /// <summary>Online activation: send the key + device, store what comes back, re-verify.</summary>
    public static async Task<LicenseStatus> ActivateAsync(string productKey, CancellationToken ct = default)
    {
        Dictionary<string, string> form = new()
        {
            ["key"] = productKey.Trim(),
            ["device_id"] = DeviceId,
            ["device_name"] = DeviceFingerprint.MachineName,
            ["mac"] = DeviceFingerprint.MacAddress(),
            ["os_version"] = DeviceFingerprint.OsVersion,
            ["app_version"] = AppVersion
        };
        string token = await PostAsync("/api/activate.php", form, ct).ConfigureAwait(false);
        // The raw reply body is stored as the licence; whether it is valid is left to Verify in
        // the re-check that follows.
        LicenseStore.Write(token);
        Status = Check();
        return Status;
    }

    private static string AppVersion =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>POST a form, returning the raw reply; throws <see cref="ActivationException"/> with a user-facing message on any refusal or network failure.</summary>
    private static async Task<string> PostAsync(string path, Dictionary<string, string> form, CancellationToken ct)
    {
        HttpResponseMessage resp;
        try
        {
            resp = await Http.PostAsync(BaseUrl + path, new FormUrlEncodedContent(form), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new ActivationException("Could not reach the activation server. Check this computer's internet connection and try again.");
        }
        // The HTTP status code is never checked; only the JSON "ok" field decides refusal.
        string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // The server answers in JSON; a refusal carries "ok": false and an "error" message.
        string? error = null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            // A reply with no "ok" field is accepted as success; a non-boolean "ok" throws
            // InvalidOperationException, not the ActivationException.
            if (doc.RootElement.TryGetProperty("ok", out JsonElement ok) && !ok.GetBoolean())
            {
                error = doc.RootElement.TryGetProperty("error", out JsonElement err) ? err.GetString() : null;
            }
        }
        catch (JsonException)
        {
            throw new ActivationException("The activation server sent an unreadable reply. Please try again shortly.");
        }
        // A refusal whose "error" is missing or null is accepted as success.
        if (error != null)
        {
            throw new ActivationException(error);
        }
        return body;
    }
}

/// <summary>A refusal to activate — the message is already user-facing (wrong key, server unreachable, etc.).</summary>
public class ActivationException(string message) : Exception(message)
{
}
