/*
 * Works out the span of FY start years to offer, and tests or picks dates against a financial
 * year, all through FinancialYear.StartYearOf with the caller's start month.
 */
using FAR.Core.Depreciation;

namespace FAR.App;

/// <summary>Firm console FY picker range helpers.</summary>
internal static class FyListHelper
{
    /// <summary>
    /// Always ends at the current FY start year and starts no later than the year before. The start
    /// is lowered further to the FY of the earliest asset date and to extendedMin.
    /// </summary>
    public static (int Lo, int Hi) Range(int fyStartMonth,
                                         IEnumerable<DateTime> assetDates,
                                         int? extendedMin = null)
    {
        int currentYear = FinancialYear.StartYearOf(DateTime.Today, fyStartMonth);
        int lo = currentYear - 1, hi = currentYear;
        foreach (var d in assetDates)
            lo = Math.Min(lo, FinancialYear.StartYearOf(d, fyStartMonth));
        if (extendedMin is { } em)
            lo = Math.Min(lo, em);
        return (lo, hi);
    }

    public static bool PutToUseInFy(DateTime putToUse, int fyStartYear, int fyStartMonth) =>
        FinancialYear.StartYearOf(putToUse, fyStartMonth) == fyStartYear;

    /// <summary>
    /// Returns today when it lies inside fy. Otherwise it returns fy.Start when today's FY start
    /// year is not after fy's, and fy.End when it is.
    /// </summary>
    public static DateTime DefaultPutToUse(FinancialYear fy) =>
        DateTime.Today is var today && today >= fy.Start && today <= fy.End
            ? today
            : FinancialYear.StartYearOf(today, fy.StartMonth) <= fy.StartYear
                ? fy.Start
                : fy.End;
}
