namespace FAR.Core.Domain;

/// <summary>
/// SLM classes are seeded with a useful life in years, WDV classes with a percentage rate.
/// </summary>
public enum DepreciationMethod
{
    SLM,
    WDV
}

public enum AssetStatus
{
    Active,
    Disposed
}

/// <summary>Asset nature, fixed at the class level: tangible (buildings, P&amp;M...) or
/// intangible (goodwill, software, patents, trademarks, copyrights).</summary>
public enum AssetNature
{
    /// <summary>
    /// Tangible is 0, which is also the default of the Kind column. Classes that predate v7
    /// therefore read back as tangible.
    /// </summary>
    Tangible,
    Intangible
}
