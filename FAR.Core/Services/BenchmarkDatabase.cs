/*
 * Builds a new asset database of the requested size, filled with generated assets for load
 * testing. Seed deletes any file at the path, creates a new database there and reads its asset
 * classes. It then draws each asset's class, dates, cost and disposal from one fixed-seed random
 * generator. Some active assets also get a capital addition, and rows are saved in batches so the
 * change tracker never holds the whole set.
 */
using FAR.Core.Data;
using FAR.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace FAR.Core.Services;

/// <summary>
/// Creates a synthetic stress-test database: N assets with a realistic mix of disposals and
/// capital additions. Seeded so runs are comparable across builds.
/// </summary>
public static class BenchmarkDatabase
{
    public static void Seed(string path, int count, string? clientName = null)
    {
        if (count < 1) throw new ArgumentOutOfRangeException(nameof(count));
        if (File.Exists(path)) File.Delete(path);

        using var db = FarFile.Create(path, clientName ?? $"Stress Test ({count:N0} assets)");
        db.ChangeTracker.AutoDetectChangesEnabled = false;

        var classes = db.AssetClasses.AsNoTracking().ToList();
        var tangible = classes.Where(c => c.Kind == AssetNature.Tangible).ToList();
        var intangible = classes.Where(c => c.Kind == AssetNature.Intangible).ToList();

        // Every value comes from this one generator in a fixed order, so adding or reordering a
        // draw changes every later asset.
        var rng = new Random(42);
        var today = DateTime.Today;

        for (int i = 1; i <= count; i++)
        {
            // Rolls 0-84 pick a tangible class, so both class lists must be non-empty.
            var cls = rng.Next(100) < 85 ? tangible[rng.Next(tangible.Count)] : intangible[rng.Next(intangible.Count)];

            // The upper bound is exclusive, so assets go 365 to 5474 days back.
            var put = today.AddDays(-rng.Next(365, 5475));                       // 1-15 years old
            var gross = Math.Round(rng.Next(5000, 5_000_000) + (decimal)rng.NextDouble(), 2);
            // A null default percent gives zero; e.g. gross 200000.00 at 5 gives 10000.00.
            var residual = Math.Round(gross * (decimal)((cls.DefaultResidualPct ?? 0) / 100.0), 2);
            var slm = cls.DefaultMethod == DepreciationMethod.SLM;
            var disposal = put.AddDays(rng.Next(365, 3650));
            // Disposal needs a 10% roll and a date not after today, so at most about one in ten is
            // disposed.
            var disposed = rng.Next(100) < 10 && disposal <= today;

            var asset = new Asset
            {
                Code = $"BM-{i:000000}",
                Name = $"Asset {i:000000}",
                AssetClassId = cls.Id,
                InvoiceDate = put,
                PutToUseDate = put,
                GrossCost = gross,
                ResidualValue = residual,
                Method = cls.DefaultMethod,
                DepRatePct = slm ? null : (cls.DefaultRatePct ?? 15),
                UsefulLifeYears = slm ? (cls.DefaultUsefulLifeYears ?? 5) : null,
                Status = disposed ? AssetStatus.Disposed : AssetStatus.Active,
                DisposalDate = disposed ? disposal : null,
                SaleProceeds = disposed ? Math.Round(gross * (decimal)(rng.NextDouble() * 0.8), 2) : null,
            };
            db.Assets.Add(asset);

            // 5% get a capital addition on an active asset
            if (!disposed && rng.Next(100) < 5)
            {
                var addDate = put.AddDays(rng.Next(365, 1825));
                // An addition dated after today is dropped, so the real share can fall below 5%.
                if (addDate <= today)
                    db.AssetAdditions.Add(new AssetAddition
                    {
                        Asset = asset, Date = addDate,
                        Amount = Math.Round(gross * (decimal)(rng.NextDouble() * 0.3 + 0.05), 2),
                        Description = "Capital improvement"
                    });
            }

            if (i % 2000 == 0)
            {
                db.SaveChanges();
                db.ChangeTracker.Clear();          // keep memory flat for very large seeds
            }
        }
        // Saves what is left after the last full batch; e.g. with 4500 assets, 500 remain after
        // the saves at 2000 and 4000.
        db.SaveChanges();
    }
}
