using FAR.Core.Domain;

namespace FAR.Core.Depreciation;

/// <summary>
/// Depreciation engine for an asset, computed per financial year.
///
/// Models:
///   • SLM (with useful life)     — each value block (put-to-use cost less residual; additions with no
///     residual) is written off evenly over the useful life, pro‑rata by days held in the FY.
///
///   • SLM (rate only, no useful life) — same blocks, written off at rate% a year, pro‑rata by days held.
///
///   • WDV                        — Dep = OpeningWDV × rate × DaysHeld/DaysInFY; each value-adding event
///     within the FY is charged pro‑rata from its own date.
///
/// Total depreciation caps at cost plus additions less residual; never goes negative. If OpeningAsOnDate
/// is set (data migrated from the spreadsheet), the math starts there with OpeningWDV/OpeningAccumDep as the seed.
/// </summary>
public static class DepreciationCalculator
{
    /// <summary>Builds the year-by-year schedule from the asset's put-to-use year through
    /// <paramref name="throughFyStartYear"/> (inclusive). If the asset is Disposed, stops at the
    /// disposal year and reports proceeds + profit/loss.</summary>
    public static List<YearRow> BuildSchedule(Asset a, IReadOnlyList<AssetAddition> additions,
                                              int fyStartMonth, int throughFyStartYear)
    {
        var rows = new List<YearRow>();

        // Opening state: migrated WDV (if known) or full cost.
        decimal openGross, accumDep, openWdv;
        int firstFy;
        // Seeding needs a cut-off date and at least one of the two figures; a date alone falls
        // back to building from put-to-use as a brand-new asset.
        bool seededMidLife = a.OpeningAsOnDate != null && (a.OpeningWdv != null || a.OpeningAccumDep != null);
        if (seededMidLife)
        {
            openGross = a.GrossCost;
            // Whichever figure is missing is derived from the other against gross cost, e.g. cost
            // 100000 with OpeningWdv 60000 gives accumulated dep 40000.
            accumDep = a.OpeningAccumDep ?? (a.GrossCost - (a.OpeningWdv ?? a.GrossCost));
            openWdv = a.OpeningWdv ?? (openGross - accumDep);
            // If OpeningAsOnDate falls exactly on a FY start date, the seed is that FY's opening —
            // start there; otherwise that FY was already charged by the spreadsheet — start at the next.
            int containingFy = FinancialYear.StartYearOf(a.OpeningAsOnDate!.Value, fyStartMonth);
            var containingFyObj = new FinancialYear(containingFy, fyStartMonth);
            // With an April year start, 1 Apr 2023 starts at FY 2023, while 31 Mar 2024 belongs to
            // FY 2023 and so starts at FY 2024.
            firstFy = (a.OpeningAsOnDate.Value == containingFyObj.Start) ? containingFy : containingFy + 1;
        }
        else
        {
            openGross = 0m; accumDep = 0m; openWdv = 0m;
            firstFy = FinancialYear.StartYearOf(a.PutToUseDate, fyStartMonth);
        }

        if (throughFyStartYear < firstFy) return rows;   // not yet in service

        decimal residual = a.ResidualValue;
        bool isSlm = a.Method == DepreciationMethod.SLM;

        double usefulLife = a.UsefulLifeYears ?? 0.0;
        double ratePct    = a.DepRatePct       ?? 0.0;

        // value-adding events only (additions, not disposal adjust)
        var events = new List<(DateTime Date, decimal Amount)>();
        // A seeded asset's own cost is already inside the opening WDV, so only its additions count
        // as events; adding the cost again would double it.
        if (!seededMidLife)
            events.Add((a.PutToUseDate, a.GrossCost));
        foreach (var x in additions) events.Add((x.Date, x.Amount));

        // Max accumulated dep = gross cost + all additions − residual (clamped to ≥ 0). Each year
        // is held to the gross reached so far less residual, so a later addition lifts the
        // ceiling only from its own year.
        decimal maxAccumDep = a.GrossCost + additions.Sum(x => x.Amount) - residual;
        if (maxAccumDep < 0m) maxAccumDep = 0m;

        for (int fy = firstFy; fy <= throughFyStartYear; fy++)
        {
            var fyObj = new FinancialYear(fy, fyStartMonth);
            DateTime fyStart = fyObj.Start, fyEnd = fyObj.End;
            int daysInYear = fyObj.Days;

            bool disposedThisFy = a.Status == AssetStatus.Disposed
                                  && a.DisposalDate != null
                                  && FinancialYear.StartYearOf(a.DisposalDate.Value, fyStartMonth) == fy;
            DateTime depHorizon = disposedThisFy ? a.DisposalDate!.Value : fyEnd;

            // These copies keep the opening figures for the row before this year's events raise
            // gross and WDV.
            decimal openGrossThisYear = openGross;
            decimal openWdvThisYear   = openWdv;

            // apply value-adding events that land in this FY — these BUMP both gross
            // and WDV from the event date forward (prior-year charges untouched)
            decimal additionsTotal = 0m;
            foreach (var e in events.Where(e => FinancialYear.StartYearOf(e.Date, fyStartMonth) == fy))
            {
                additionsTotal += e.Amount;
                openGross += e.Amount; openWdv += e.Amount;
            }

            // ── Depreciation for the year ──
            decimal dep;
            // WDV charges the opening WDV taken before this year's additions, then charges those
            // additions separately from their own dates; passing the bumped WDV would charge them
            // twice.
            if (isSlm) dep = SlmDep(a, events, residual, usefulLife, ratePct, fyStart, fyEnd, depHorizon, daysInYear, seededMidLife, accumDep);
            else       dep = WdvDep(openWdvThisYear, events, ratePct, fy, fyStart, fyEnd, depHorizon, daysInYear, fyStartMonth);

            // Cap at the ceiling (stops charging entirely once fully depreciated);
            // also cap so closing WDV never goes negative during mid-year reductions.
            decimal maxDepThisYear = Math.Min(maxAccumDep, openGross - residual) - accumDep;
            // Can go below zero if the seeded accumulated dep already exceeds the ceiling;
            // clamping stops the charge from going negative.
            if (maxDepThisYear < 0m) maxDepThisYear = 0m;

            if (dep > maxDepThisYear) dep = maxDepThisYear;
            if (dep < 0m) dep = 0m;

            accumDep += dep;
            // WDV is always rebuilt from gross less accumulated dep, so additions and the cap stay
            // consistent from year to year.
            openWdv   = openGross - accumDep;     // recompute

            var row = new YearRow
            {
                FyLabel = fyObj.Label, FyStartYear = fy,
                OpeningGross = openGrossThisYear, Additions = additionsTotal, ClosingGross = openGross,
                OpeningWdv = openWdvThisYear, DepForYear = dep, ClosingWdv = openWdv, ClosingAccumDep = accumDep
            };

            if (disposedThisFy)
            {
                row.Disposed = true;
                row.SaleProceeds = a.SaleProceeds ?? 0m;
                // Profit or loss is measured against the WDV after depreciation up to the disposal
                // date; missing proceeds count as zero, which gives a loss equal to that WDV.
                row.ProfitLossOnSale = (a.SaleProceeds ?? 0m) - openWdv;
                row.ClosingWdv = 0m;   // asset removed from block

                rows.Add(row);
                // A disposal ends the schedule, so later years never appear even if the requested
                // year is later.
                break;                 // no further years after disposal
            }

            rows.Add(row);
        }
        return rows;
    }

    /// <summary>Convenience: just the snapshot for a single FY (walks the whole schedule up to it).</summary>
    public static YearRow? SnapshotForYear(Asset a, IReadOnlyList<AssetAddition> additions, int fyStartMonth, int fyStartYear)
        => BuildSchedule(a, additions, fyStartMonth, fyStartYear).FirstOrDefault(r => r.FyStartYear == fyStartYear);

    /// <summary>Per-month depreciation (in FY month order, starting with the FY's first month)
    /// for the given FY, apportioned by days in each month so they always sum back to the FY
    /// total. Handles the same seeded-mid-life back-calc as <see cref="BuildSchedule"/>.</summary>
    public static decimal[] MonthlyDepForFy(Asset a, IReadOnlyList<AssetAddition> additions,
                                            int fyStartMonth, int fyStartYear, YearRow yr)
    {
        var monthly = new decimal[12];
        var fyObj = new FinancialYear(fyStartYear, fyStartMonth);
        bool seededMidLife = a.OpeningAsOnDate != null && (a.OpeningWdv != null || a.OpeningAccumDep != null);
        decimal residual = a.ResidualValue;
        bool isSlm = a.Method == DepreciationMethod.SLM;
        double usefulLife = a.UsefulLifeYears ?? 0.0;
        double ratePct = a.DepRatePct ?? 0.0;
        decimal wdvStart = yr.OpeningWdv;
        // For a seeded asset this equals accumulated dep at the FY start, and SlmDep only uses it
        // in the seeded case.
        decimal cumDepStart = yr.OpeningGross - yr.OpeningWdv;

        var events = new List<(DateTime Date, decimal Amount)>();
        if (!seededMidLife) events.Add((a.PutToUseDate, a.GrossCost));
        foreach (var x in additions) events.Add((x.Date, x.Amount));

        DateTime horizon = fyObj.End;
        if (a.Status == AssetStatus.Disposed && a.DisposalDate != null)
        {
            var disposalDate = a.DisposalDate.Value;
            if (FinancialYear.StartYearOf(disposalDate, fyStartMonth) == fyStartYear)
                horizon = disposalDate;   // disposed during this FY — nothing after the disposal date
        }

        decimal prevCum = 0m;
        decimal sum = 0m;
        var rawPerMonth = new decimal[12];
        for (int i = 0; i < 12; i++)
        {
            DateTime monthStart = fyObj.Start.AddMonths(i);
            DateTime monthEnd = monthStart.AddMonths(1).AddDays(-1);
            if (monthEnd > horizon) monthEnd = horizon;   // clip past disposal

            // Each call returns depreciation from the FY start through monthEnd, so the difference
            // from the previous month is that month's charge.
            decimal cumDep = isSlm
                ? SlmDep(a, events, residual, usefulLife, ratePct, fyObj.Start, fyObj.End, monthEnd, fyObj.Days, seededMidLife, cumDepStart)
                : WdvDep(wdvStart, events, ratePct, fyStartYear, fyObj.Start, fyObj.End, monthEnd, fyObj.Days, fyStartMonth);
            rawPerMonth[i] = cumDep - prevCum;
            if (rawPerMonth[i] < 0) rawPerMonth[i] = 0;   // defensive — cumulative should never dip
            sum += rawPerMonth[i];
            prevCum = cumDep;
        }

        // Rescale so monthly sums exactly to the FY depreciation charged, rounded to 2dp. This only
        // redistributes the FY total across months. Last active month absorbs any rounding
        // remainder so the column still adds up exactly.
        decimal target = Math.Round(yr.DepForYear, 2, MidpointRounding.AwayFromZero);
        if (sum > 0m && target != 0m)
        {
            decimal assigned = 0m;
            int lastNonZero = -1;
            for (int i = 0; i < 12; i++)
            {
                // Scaling to the capped and rounded year figure makes months follow the schedule's
                // cap even when the raw pro-rata total is larger.
                monthly[i] = Math.Round(target * rawPerMonth[i] / sum, 2, MidpointRounding.AwayFromZero);
                assigned += monthly[i];
                if (rawPerMonth[i] > 0) lastNonZero = i;
            }
            // Example: 100.00 split into three equal parts rounds to 33.33 each; the last month
            // with a charge takes the 0.01 remainder.
            if (lastNonZero >= 0) monthly[lastNonZero] += (target - assigned);   // absorb rounding remainder
        }
        return monthly;
    }

    private static decimal SlmDep(Asset a, List<(DateTime Date, decimal Amount)> events, decimal residual,
                                  double life, double ratePct,
                                  DateTime fyStart, DateTime fyEnd, DateTime depHorizon, int daysInYear,
                                  bool seededMidLife, decimal accumDep)
    {
        decimal dep = 0m, seeded = 0m, charged = 0m;
        // A block is written off once it has been held for its life (100/rate years without one).
        decimal lifeYears = life > 0 ? Convert.ToDecimal(life) : ratePct > 0 ? 100m / Convert.ToDecimal(ratePct) : 0m;

        if (seededMidLife)
        {
            // asset already carries accum dep — charge on the migrated gross from the FY start.
            decimal annual = AnnualSlm(a.GrossCost, residual, life, ratePct);
            // The migrated block is held from the FY start, so it is charged for every day up to
            // the horizon.
            decimal factor = DayFactor(fyStart, fyStart, fyEnd, depHorizon, daysInYear);
            seeded = annual * factor;
        }

        foreach (var e in events)
        {
            // Only the put-to-use event is recognised by matching both date and amount; an
            // addition with the same date and amount would also have residual deducted.
            decimal annual = (!seededMidLife && e.Date == a.PutToUseDate && e.Amount == a.GrossCost)
                ? AnnualSlm(a.GrossCost, residual, life, ratePct)
                : AnnualSlm(e.Amount, 0m, life, ratePct);   // additions not reduced by residual
            decimal factor = DayFactor(e.Date, fyStart, fyEnd, depHorizon, daysInYear);
            // Past its life a block charges nothing, so an older block leaves a later addition
            // only its own charge.
            decimal held = YearsHeldBefore(e.Date, fyStart);
            charged += annual * Math.Min(held, lifeYears);
            dep += annual * Math.Max(0m, Math.Min(factor, lifeYears - held));
        }
        // The migrated block stops at what its basis has left once the additions' share of the
        // accumulated dep is taken out.
        dep += Math.Min(seeded, Math.Max(0m, a.GrossCost - residual - (accumDep - charged)));
        return dep;
    }

    /// <summary>Annual SLM depreciation for one value block (cost minus residual) over
    /// <paramref name="life"/> years. If life is unknown/zero, falls back to the given rate%.</summary>
    private static decimal AnnualSlm(decimal cost, decimal residual, double life, double ratePct)
    {
        decimal basis = cost - residual;                           // negative if residual > cost
        // A residual of at least cost gives no charge instead of a negative one.
        if (basis <= 0m) return 0m;
        // Useful life takes priority over the rate when both are set, e.g. basis 90000 over 5
        // years gives 18000 a year.
        if (life > 0) return basis / Convert.ToDecimal(life);
        if (ratePct > 0) return basis * Convert.ToDecimal(ratePct) / 100m;
        return 0m;
    }

    /// <summary>WDV block depreciation for this FY. The opening WDV is one block (rate applies over
    /// the whole period); each value-adding event within the FY starts a new sub-block at the day
    /// it lands, charged pro-rata for the remaining days of that event → FY end (or disposal).</summary>
    private static decimal WdvDep(decimal openingWdv, List<(DateTime Date, decimal Amount)> events,
                                  double ratePct, int fyStartYear,
                                  DateTime fyStart, DateTime fyEnd, DateTime depHorizon, int daysInYear, int fyStartMonth)
    {
        decimal rate = Convert.ToDecimal(ratePct) / 100m;
        if (rate <= 0m) return 0m;
        // The opening block runs from the FY start; only events dated within this FY are added,
        // because earlier ones are already in the opening WDV.
        decimal dep = openingWdv * rate * DayFactor(fyStart, fyStart, fyEnd, depHorizon, daysInYear);
        foreach (var e in events.Where(e => FinancialYear.StartYearOf(e.Date, fyStartMonth) == fyStartYear))
            dep += e.Amount * rate * DayFactor(e.Date, fyStart, fyEnd, depHorizon, daysInYear);
        return dep;
    }

    /// <summary>Years a block starting on <paramref name="start"/> was held before the FY starting
    /// on <paramref name="fyStart"/>, each earlier FY counted by its <see cref="DayFactor"/>.</summary>
    private static decimal YearsHeldBefore(DateTime start, DateTime fyStart)
    {
        decimal years = 0m;
        for (var fy = new FinancialYear(fyStart.Year - 1, fyStart.Month); fy.End >= start; fy = new FinancialYear(fy.StartYear - 1, fy.StartMonth))
            years += DayFactor(start, fy.Start, fy.End, fy.End, fy.Days);
        return years;
    }

    /// <summary>Fraction of the FY a value block is held: from the later of its start date and the
    /// FY start through the earlier of the horizon and the FY end, both days inclusive, over the
    /// days in the FY. Zero if the block is not held in the FY.</summary>
    private static decimal DayFactor(DateTime startDate, DateTime fyStart, DateTime fyEnd, DateTime depHorizon, int daysInYear)
    {
        var s = startDate < fyStart ? fyStart : startDate;
        var e = depHorizon < fyEnd ? depHorizon : fyEnd;
        if (e < s) return 0m;
        // Both ends count, so a block bought on the last day of the FY gets one day.
        int days = (e - s).Days + 1;
        // Keeps the factor from going above 1.
        if (days > daysInYear) days = daysInYear;
        return (decimal)days / daysInYear;
    }
}
