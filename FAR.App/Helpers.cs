/*
 * Formats rupee amounts with Indian digit grouping and converts money and dates between bound
 * values and grid text.
 */
using System.Windows.Data;

namespace FAR.App;

public static class Fmt
{
    /// <summary>
    /// Invariant format with groups of 3 then 2, so 12345678.5 prints as "1,23,45,678.50".
    /// </summary>
    public static readonly System.Globalization.NumberFormatInfo Inr = BuildInr();

    private static System.Globalization.NumberFormatInfo BuildInr()
    {
        var n = (System.Globalization.NumberFormatInfo)System.Globalization.CultureInfo.InvariantCulture.NumberFormat.Clone();
        n.NumberGroupSizes = new[] { 3, 2 };
        n.NumberDecimalDigits = 2;
        return n;
    }

    public static string Money(decimal v) => v.ToString("#,##0.00", Inr);
    public static string Money0(decimal v) => v.ToString("#,##0", Inr);
    /// <summary>
    /// From one crore (1,00,00,000) it divides by a crore and appends " Cr"; from one lakh it
    /// divides by a lakh and appends " L"; below that it shows grouped whole rupees. Abs puts
    /// negatives on the same scale, so -1,50,000 gives "-1.5 L".
    /// </summary>
    public static string Compact(decimal v)
    {
        decimal a = Math.Abs(v);
        if (a >= 10000000) return (v / 10000000).ToString("0.##", Inr) + " Cr";
        if (a >= 100000)   return (v / 100000).ToString("0.##", Inr) + " L";
        return v.ToString("#,##0", Inr);
    }
}

/// <summary>Shows decimals in the grid; accepts commas when typing back.</summary>
public class RupeeConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c) =>
        value == null ? "" : Fmt.Money(System.Convert.ToDecimal(value));
    /// <summary>
    /// NumberStyles.Any with Inr accepts text like "1,23,456.50"; text that doesn't parse becomes
    /// 0.
    /// </summary>
    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) =>
        decimal.TryParse(value?.ToString(), System.Globalization.NumberStyles.Any, Fmt.Inr, out var d) ? d : 0m;
}
public class DateConverter : IValueConverter
{
    /// <summary>
    /// The month abbreviation and the parsing back both follow the current culture; text that
    /// doesn't parse returns null.
    /// </summary>
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c) =>
        value is DateTime d ? d.ToString("dd-MMM-yyyy") : "";
    public object? ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) =>
        DateTime.TryParse(value?.ToString(), out var d) ? (object)d : null;
}
