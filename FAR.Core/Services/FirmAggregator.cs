using System.Collections.Concurrent;
using System.IO;
using FAR.Core.Data;
using FAR.Core.Depreciation;
using FAR.Core.Domain;

namespace FAR.Core.Services;

/// <summary>One client's numbers for the firm roll-up.</summary>
public class ClientSummary
{
    public string FilePath { get; set; } = "";
    public string FileName => Path.GetFileName(FilePath);
    public string ClientName { get; set; } = "";
    public string? Pan { get; set; }
    public string? FyLabel { get; set; }     // the chosen FY, with that file's own FY start month
    public int AssetCount { get; set; }
    public decimal ClosingGross { get; set; }
    public decimal DepForYear { get; set; }
    public decimal ClosingWdv { get; set; }
    /// <summary>Filled when the file couldn't be opened or summarised.</summary>
    public string? Error { get; set; }
}

public static class FirmAggregator
{
    /// <summary>Summarises every .fardb under <paramref name="folder"/> for the chosen FY. Files are
    /// opened read-only, and each is disposed straight after, even on failure.</summary>
    public static List<ClientSummary> ScanFolder(string folder, int fyStartYear, bool recursive = true)
    {
        var opt = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        var paths = Directory.EnumerateFiles(folder, "*" + FarFile.Extension, opt).ToList();
        var bag = new ConcurrentBag<ClientSummary>();

        Parallel.ForEach(paths, path =>
        {
            var s = new ClientSummary { FilePath = path };
            try
            {
                // Retried on IO errors (re-opens the handle) — a client's folder might still be syncing.
                for (int attempt = 4; attempt >= 0; attempt--)
                {
                    try
                    {
                        // Each attempt opens a fresh handle, and the using disposes it before any
                        // retry or failure report.
                        using var db = FarFile.OpenReadOnly(path);
                        var svc = new AssetService(db);
                        var profile = svc.Profile();
                        int fm = svc.FyStartMonth();
                        s.ClientName = profile.Name; s.Pan = profile.Pan;
                        // The label uses the chosen start year with this file's own start month,
                        // so labels can differ between clients.
                        s.FyLabel = new FinancialYear(fyStartYear, fm).Label;
                        var t = svc.ComputeTotalsForFy(fyStartYear);
                        s.AssetCount = t.Count; s.ClosingGross = t.ClosingGross;
                        s.DepForYear = t.DepForYear; s.ClosingWdv = t.ClosingWdv;
                        // The break runs only after every field is filled, so a successful attempt
                        // is never repeated.
                        break;
                    }
                    catch (IOException) when (attempt > 0) { Thread.Sleep(250); }
                }
            }
            catch (Exception ex)
            {
                // Schema errors are matched by message text, so wording changes in the data layer
                // would send the raw message through instead.
                s.Error = ex is InvalidOperationException && ex.Message.Contains("schema",
                              StringComparison.OrdinalIgnoreCase)
                    ? "Schema upgrade needed — open this file once in the Client edition, then rescan."
                    : ex.Message;
                // A failed file still gets a row, named by its file name so it sorts among the
                // others.
                if (string.IsNullOrEmpty(s.ClientName)) s.ClientName = s.FileName;
            }
            bag.Add(s);
        });

        // Parallel.ForEach adds to the bag in no fixed order; sorting by name makes the list
        // repeatable.
        return bag.OrderBy(x => x.ClientName).ToList();
    }
}
