/*
 * Plain data holders for showing fixed assets: AssetView pairs an Asset with its YearRow figures
 * and display names, AssetAttachmentMeta describes a stored file, and FarTotals carries summed
 * register columns.
 */
using System;
using FAR.Core.Depreciation;
using FAR.Core.Domain;

namespace FAR.Core.Services
{
    public class AssetView
    {
        /// <summary>
        /// The null! default silences the nullable warning only, so callers must set Asset in the
        /// object initializer.
        /// </summary>
        public Asset Asset { get; init; } = null!;
        /// <summary>
        /// Defaults to an empty row, so Year is not null when unset.
        /// </summary>
        public YearRow Year { get; init; } = new YearRow();
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string ClassName { get; set; } = "";
        public string? SubClassName { get; set; }
        public string? LocationName { get; set; }
        public string? CustodianName { get; set; }
        public string? SupplierName { get; set; }
        public string? InvoiceNo { get; set; }
        /// <summary>Tangible vs Intangible.</summary>
        public AssetNature Nature { get; set; }
        public bool IsIntangible => Nature == AssetNature.Intangible;
        /// <summary>
        /// Any Nature other than Intangible reads as "Tangible".
        /// </summary>
        public string NatureLabel => IsIntangible ? "Intangible" : "Tangible";
    }

    public class AssetAttachmentMeta
    {
        public int Id { get; set; }
        public string FileName { get; set; } = "";
        public long SizeBytes { get; set; }
        public DateTime CreatedUtc { get; set; }
    }

    public class FarTotals
    {
        /// <summary>
        /// Public decimal fields start at zero, so they can be added to directly as totals.
        /// </summary>
        public decimal OpeningGross, Additions, ClosingGross;
        public decimal OpeningWdv, DepForYear, ClosingWdv;
        public decimal ClosingAccumDep;
        public decimal ProfitLossOnSale;
        public int Count;
    }
}
