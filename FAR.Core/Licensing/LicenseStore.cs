using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FAR.Core.Services;

namespace FAR.Core.Licensing;

/// <summary>What a licence says, as signed by the activation server.</summary>
public sealed record LicensePayload(string Key, string Customer, string Firm, bool IsFirmEdition,
    string DeviceId, DateTime Expires, bool IsTrial);

/// <summary>The outcome of <see cref="LicenseStore.Verify"/>; <see cref="Message"/> is user-facing.</summary>
public sealed record LicenseStatus(LicenseState State, LicensePayload? Payload, string Message)
{
    public bool Allows => State is LicenseState.Valid or LicenseState.Trial or LicenseState.ExpiringSoon or LicenseState.Grace;

    /// <summary>Whole days until the licence expires; 0 without a licence.</summary>
    public int DaysLeft => Payload == null ? 0 : Math.Max(0, (Payload.Expires.Date - DateTime.Today).Days);
}

/// <summary>
/// The licence as stored on this PC: the activation server's reply body, kept raw in the same
/// LocalApplicationData folder the app uses for its state.
/// </summary>
public static class LicenseStore
{
    /// <summary>Licences with this many days or fewer left are reported as expiring soon.</summary>
    private const int ExpiringSoonDays = 15;

    /// <summary>The publisher's PUBLIC key (the same one that signs releases).</summary>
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

    internal static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlneVik");

    private static string FilePath => Path.Combine(Dir, "license.json");

    /// <summary>The stored token, or null when this PC has none.</summary>
    public static string? Read() => File.Exists(FilePath) ? File.ReadAllText(FilePath) : null;

    public static void Write(string token)
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(FilePath, token);
    }

    /// <summary>
    /// Checks, in order: a token is present; the clock has not gone back more than an hour before
    /// the last run; the signature is the publisher's; the licence is for this PC and edition; it
    /// has not expired.
    /// </summary>
    public static LicenseStatus Verify(string? token, string deviceId, AppEdition edition, DateTime? lastRunUtc)
    {
        if (string.IsNullOrWhiteSpace(token))
            return new(LicenseState.Missing, null, "No product key has been activated on this PC.");
        if (lastRunUtc is { } last && DateTime.UtcNow < last.AddHours(-1))
            return new(LicenseState.ClockTampered, null,
                "This PC's date is earlier than when the app last ran. Correct the date and time, then start again.");

        LicensePayload payload;
        try
        {
            using var reply = JsonDocument.Parse(token);
            byte[] body = Convert.FromBase64String(reply.RootElement.GetProperty("license").GetString()!);
            byte[] sig = Convert.FromBase64String(reply.RootElement.GetProperty("sig").GetString()!);
            using var key = RSA.Create();
            key.ImportFromPem(PublicKeyPem);
            if (!key.VerifyData(body, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return Altered();

            using var doc = JsonDocument.Parse(body);
            var p = doc.RootElement;
            string Text(string name) => p.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
            payload = new LicensePayload(
                Text("key"), Text("customer"), Text("firm"),
                string.Equals(Text("edition"), nameof(AppEdition.Firm), StringComparison.OrdinalIgnoreCase),
                Text("device_id"),
                DateTime.ParseExact(Text("expires"), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                p.TryGetProperty("trial", out var t) && t.ValueKind == JsonValueKind.True);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or KeyNotFoundException
                                       or InvalidOperationException or CryptographicException)
        {
            return Altered();
        }

        if (!string.Equals(payload.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
            return new(LicenseState.Invalid, payload, "This licence belongs to another PC. Activate your product key on this PC.");
        if (edition == AppEdition.Firm && !payload.IsFirmEdition)
            return new(LicenseState.Invalid, payload, "This is a Client edition licence; the Firm edition needs a Firm product key.");
        if (DateTime.Today > payload.Expires.Date)
            return new(LicenseState.Expired, payload, $"Your licence expired on {payload.Expires:dd-MMM-yyyy}. Enter a new product key to continue.");
        var status = new LicenseStatus(LicenseState.Valid, payload, "Licence active.");
        if (payload.IsTrial)
            return status with { State = LicenseState.Trial, Message = $"Trial licence: {status.DaysLeft} day(s) left." };
        if (status.DaysLeft <= ExpiringSoonDays)
            return status with { State = LicenseState.ExpiringSoon, Message = $"Your licence expires in {status.DaysLeft} day(s), on {payload.Expires:dd-MMM-yyyy}. Renew it to keep working." };
        return status;
    }

    private static LicenseStatus Altered() =>
        new(LicenseState.Invalid, null, "The licence file on this PC has been altered or is damaged. Activate your product key again.");
}

/// <summary>
/// Remembers when the app last ran under a valid licence, so a clock turned back can be caught.
/// </summary>
public static class LicenseClock
{
    private static string FilePath => Path.Combine(LicenseStore.Dir, "clock.dat");

    /// <summary>The last stamped time (UTC), or null before the first stamp.</summary>
    public static DateTime? LastRunUtc()
    {
        try
        {
            return File.Exists(FilePath) && long.TryParse(File.ReadAllText(FilePath), out var ticks)
                ? new DateTime(ticks, DateTimeKind.Utc) : null;
        }
        catch (IOException) { return null; }
    }

    /// <summary>Records now; never moves the stored time back.</summary>
    public static void Stamp()
    {
        var now = DateTime.UtcNow;
        if (LastRunUtc() is { } last && last > now) return;
        Directory.CreateDirectory(LicenseStore.Dir);
        File.WriteAllText(FilePath, now.Ticks.ToString(CultureInfo.InvariantCulture));
    }
}
