using System.Text.Json;
using System.Text.Json.Serialization;

namespace FAR.Core.Services;

/// <summary>
/// White-label configuration loaded from branding.json in the executable directory.
/// Defaults below are generic placeholders, used when no branding.json is present.
/// </summary>
public class BrandingConfig
{
    /// <summary>
    /// With no value in branding.json this stays the enum's default value.
    /// </summary>
    public AppEdition Edition { get; set; }

    // ---- Labels --------------------------------------------------------------
    public string AppTitle { get; set; } = "Just FAR";
    public string FirmName { get; set; } = "Just Consultants";

    // ---- Theme ---------------------------------------------------------------
    public string PrimaryColor { get; set; } = "#1F4E79";
    public string AccentColor { get; set; } = "#2E75B6";

    // ---- Logo ----------------------------------------------------------------
    public string? LogoPath { get; set; }

    /// <summary>Loads branding.json from the executable directory, falling back to defaults.</summary>
    public static BrandingConfig Load(string? baseDir = null)
    {
        // Tests pass a folder here so they need not depend on the real executable location.
        baseDir ??= ExeDirectory();
        try
        {
            var path = Path.Combine(baseDir, "branding.json");
            if (File.Exists(path))
            {
                // Case-insensitive names and enum names as strings let hand-edited files use
                // "appTitle" or "Edition": "..." forms.
                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                opts.Converters.Add(new JsonStringEnumConverter());
                var cfg = JsonSerializer.Deserialize<BrandingConfig>(File.ReadAllText(path), opts);
                // A file holding just "null" deserializes to null and so falls through to the
                // defaults.
                if (cfg is not null) return cfg;
            }
        }
        catch { /* malformed branding file — fall through to defaults rather than block startup */ }
        return new BrandingConfig();
    }

    public static string ExeDirectory()
    {
        // Prefer the executable's own directory.
        var path = Environment.ProcessPath;
        // ProcessPath can be null or empty in some hosts, which is why AppContext.BaseDirectory is
        // the fallback.
        if (!string.IsNullOrEmpty(path)) return Path.GetDirectoryName(path)!;
        return AppContext.BaseDirectory;
    }
}
