using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace FAR.App.Licensing;

/// <summary>
/// A stable per-machine identifier: SHA-256 of the OS install GUID
/// (HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid). Survives
/// reboots, user changes and app updates; only a reinstall changes it.
/// </summary>
public static class DeviceFingerprint
{
    private static string? _id;

    public static string DeviceId => _id ?? (_id = Compute());

    private static string Compute()
    {
        // A fixed prefix keeps the id specific to this application.
        string raw = "AlneVik " + MachineGuid();
        // Example: "AlneVik " plus the registry GUID, hashed, gives 64 lowercase hex characters;
        // the raw GUID is never sent.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
    }

    private static string MachineGuid()
    {
        try
        {
            using RegistryKey? root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? k = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // The 64-bit view is opened explicitly so a 32-bit process reads the real value
            // instead of the redirected one.
            if (k?.GetValue("MachineGuid") is string g and { Length: > 0 })
            {
                return g;
            }
        }
        catch { /* fall through */ }

        // Deterministic fallback so the id never changes between runs.
        return "fallback:" + Environment.MachineName + ":" + Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    }

    /// <summary>
    /// A physical network adapter's MAC, colon-separated uppercase; adapters that are up
    /// and not virtual are preferred. Sent along on activation — NOT part of the
    /// fingerprint above. Empty when unavailable.
    /// </summary>
    public static string MacAddress()
    {
        try
        {
            // Only six-byte addresses are kept, so adapters without a standard MAC never win.
            NetworkInterface? nic = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .Where(n => n.GetPhysicalAddress().GetAddressBytes().Length == 6)
                .OrderByDescending(n => n.OperationalStatus == OperationalStatus.Up)
                .ThenBy(n => n.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                .FirstOrDefault();
            return nic == null ? "" : string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
        }
        catch { return ""; }
    }

    public static string MachineName => Environment.MachineName;
    public static string OsVersion => Environment.OSVersion.VersionString;
}
