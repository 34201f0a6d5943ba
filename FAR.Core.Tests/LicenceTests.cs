/*
 * Checks that LicenseStore.Verify closes the gate in four cases: a missing token, a clock behind
 * the given reference time, unparsable text, and a token signed with a key other than the
 * publisher's. Each case yields a state whose Allows is false.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FAR.Core.Licensing;
using FAR.Core.Services;

namespace FAR.Core.Tests;

/// <summary>The licence gate: LicenseStore.Verify decides what App.EnsureLicensed lets through.</summary>
public class LicenceTests
{
    private const string Device = "device-1";

    [Fact]
    public void NoTokenIsMissingAndClosesTheGate()
    {
        var st = LicenseStore.Verify(null, Device, AppEdition.Client, null);
        Assert.Equal(LicenseState.Missing, st.State);
        Assert.False(st.Allows);
        Assert.Equal(0, st.DaysLeft);
    }

    [Fact]
    public void ClockMovedBackIsCaughtBeforeTheTokenIsRead()
    {
        // The reference time is two days ahead of now, so the clock looks moved back; the empty
        // JSON object is never examined.
        var st = LicenseStore.Verify("{}", Device, AppEdition.Client, DateTime.UtcNow.AddDays(2));
        Assert.Equal(LicenseState.ClockTampered, st.State);
        Assert.False(st.Allows);
    }

    [Fact]
    public void TokenNotSignedByThePublisherIsInvalid()
    {
        var payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            key = "AAAA-BBBB-CCCC", customer = "Acme", firm = "", edition = "Firm",
            device_id = Device, expires = DateTime.Today.AddYears(1).ToString("yyyy-MM-dd"), trial = false,
        }));
        // A freshly generated key signs a well-formed payload, so only the signature is wrong.
        using var forger = RSA.Create(2048);
        var token = JsonSerializer.Serialize(new
        {
            ok = true,
            license = Convert.ToBase64String(payload),
            sig = Convert.ToBase64String(forger.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
        });

        var st = LicenseStore.Verify(token, Device, AppEdition.Firm, DateTime.UtcNow);
        Assert.Equal(LicenseState.Invalid, st.State);
        Assert.False(st.Allows);
        // A token that fails verification exposes no payload.
        Assert.Null(st.Payload);

        Assert.Equal(LicenseState.Invalid, LicenseStore.Verify("not json", Device, AppEdition.Client, null).State);
    }
}
