/*
 * Represents a twelve-month financial year by its start year and month, with its bounds, length in
 * days and a display label.
 */
namespace FAR.Core.Depreciation
{
    public readonly record struct FinancialYear(int StartYear, int StartMonth)
    {
        public DateTime Start => new DateTime(StartYear, StartMonth, 1);
        public DateTime End => Start.AddYears(1).AddDays(-1);
        public int Days => (End - Start).Days + 1; // 365 or 366
        public string Label => StartMonth == 4 ? $"FY {StartYear}-{(StartYear + 1) % 100:D2}" : $"{Start:dd MMM yyyy} – {End:dd MMM yyyy}";
        /// <summary>
        /// Dates before the start month belong to the previous year: with start month 4, a date in
        /// month 2 of 2024 gives 2023.
        /// </summary>
        public static int StartYearOf(DateTime date, int fyStartMonth) => date.Month < fyStartMonth ? date.Year - 1 : date.Year;
        public static FinancialYear Containing(DateTime date, int fyStartMonth) => new(StartYearOf(date, fyStartMonth), fyStartMonth);
    }
}
