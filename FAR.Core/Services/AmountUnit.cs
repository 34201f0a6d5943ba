namespace FAR.Core.Services;

/// <summary>Display divisor for all monetary amounts. Tally stores exact rupees; we
/// divide at the DISPLAY/EXPORT layer only, never in the engine.</summary>
public enum AmountUnit
{
    /// <summary>
    /// Each comment gives the divisor for that unit.
    /// </summary>
    Rupees,          // 1
    RupeesRounded,   // 1 - practical equivalent of actual rupees, no decimals
    Hundreds,        // 100
    Thousands,       // 1,000
    Lakhs,           // 1,00,000
    /// <summary>
    /// 1 million = 10 lakh, which is why the divisor is written as 10,00,000.
    /// </summary>
    Millions,        // 10,00,000 (Indian numbering)
    Crores           // 1,00,00,000
}
