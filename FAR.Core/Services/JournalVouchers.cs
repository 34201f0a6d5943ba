using ClosedXML.Excel;
using FAR.Core.Depreciation;
using FAR.Core.Domain;

namespace FAR.Core.Services;

/// <summary>One ledger line of a voucher. Exactly one of Debit/Credit is non-zero.</summary>
public class JournalLine
{
    public string Ledger { get; init; } = "";
    public decimal Debit { get; init; }
    public decimal Credit { get; init; }
}

/// <summary>One balanced journal voucher. <see cref="Title"/> and <see cref="Kind"/> drive how it is
/// shown and entered; <see cref="Narration"/> carries detail such as who an asset was sold to.</summary>
public class JournalEntry
{
    public DateTime Date { get; init; }
    public string Title { get; init; } = "";
    public string Kind { get; init; } = "";
    public string? Narration { get; init; }
    public List<JournalLine> Lines { get; init; } = new();

    public decimal TotalDebit => Lines.Sum(l => l.Debit);
    public decimal TotalCredit => Lines.Sum(l => l.Credit);
    /// <summary>
    /// A tolerance of one paisa absorbs rounding on lines that were rounded one by one.
    /// </summary>
    public bool IsBalanced => Math.Abs(TotalDebit - TotalCredit) < 0.01m;
}

/// <summary>All vouchers for one financial year, plus notes about missing ledger mappings.</summary>
public class JournalPlan
{
    public JournalEntry? YearEndDepreciation { get; set; }
    public List<JournalEntry> MonthEndDepreciation { get; } = new();
    public List<JournalEntry> Disposals { get; } = new();
    public List<JournalEntry> Additions { get; } = new();
    public List<string> Notes { get; } = new();
}

/// <summary>
/// Builds ERP-ready day-book vouchers for one financial year: the year's depreciation / amortisation
/// (one voucher per month-end and one for the whole year), plus the disposals and additions that fall
/// in the year.
///
/// Ledger names come from the class master ("ERP Ledgers") so they match whatever the ERP already has;
/// blanks fall back to sensible defaults. Nothing here touches the register.
/// </summary>
public static class JournalBuilder
{
    /// <param name="profile">Supplies the financial-year start month and the sale ledgers.</param>
    /// <param name="classes">Supplies the per-class asset / expense / accum-dep ledger names.</param>
    /// <param name="assets">All assets, any status — disposals in the year are journalised too.</param>
    /// <param name="fyStartYear">Start year of the year being booked.</param>
    public static JournalPlan Build(CompanyProfile profile, IReadOnlyList<AssetClass> classes,
        IReadOnlyList<Asset> assets, int fyStartYear)
    {
        int fm = profile.FinancialYearStartMonth;
        var fy = new FinancialYear(fyStartYear, fm);
        var byId = classes.ToDictionary(c => c.Id);
        var plan = new JournalPlan();

        // Classes with no id match are left out here; the loops below skip those assets entirely.
        var unmapped = assets.Select(a => a.AssetClassId).Distinct()
            .Where(id => byId.TryGetValue(id, out var c) && string.IsNullOrWhiteSpace(c.AssetLedger))
            .Select(id => byId[id].Name).OrderBy(n => n).ToList();
        if (unmapped.Count > 0)
            plan.Notes.Add("No ERP asset ledger set for: " + string.Join(", ", unmapped) +
                           " — using the class name. Set ledgers under Setup ▸ ERP Ledgers.");

        // --- Depreciation by class, booked on each month's last day ---------------------------------
        var monthsByClass = new Dictionary<int, decimal[]>();
        foreach (var a in assets)
        {
            // A null row or zero depreciation drops the asset before it creates a class bucket, so
            // a class with no charge gets no voucher lines.
            var row = DepreciationCalculator.SnapshotForYear(a, a.Additions, fm, fyStartYear);
            if (row == null || row.DepForYear == 0m) continue;
            var months = DepreciationCalculator.MonthlyDepForFy(a, a.Additions, fm, fyStartYear, row);
            // One 12-slot array per class id, indexed by month from the start of the FY, built up
            // unrounded across assets.
            if (!monthsByClass.TryGetValue(a.AssetClassId, out var tot)) monthsByClass[a.AssetClassId] = tot = new decimal[12];
            // This assumes MonthlyDepForFy returns at least 12 values.
            for (int i = 0; i < 12; i++) tot[i] += months[i];
        }

        for (int i = 0; i < 12; i++)
        {
            // For example, an April start with i = 0 gives 1 May less one day, so 30 April.
            var lastDay = fy.Start.AddMonths(i + 1).AddDays(-1);
            // The filter and the value both round to 2 places, away from zero. A class whose month
            // rounds to zero is left out, which is also how a month with nothing to post returns null.
            var entry = DepreciationVoucher(
                monthsByClass.Where(kv => byId.ContainsKey(kv.Key) && Math.Round(kv.Value[i], 2, MidpointRounding.AwayFromZero) != 0m)
                      .ToDictionary(kv => byId[kv.Key], kv => Math.Round(kv.Value[i], 2, MidpointRounding.AwayFromZero)),
                lastDay, $"Depreciation / amortisation for {lastDay:MMM yyyy}");
            if (entry != null) plan.MonthEndDepreciation.Add(entry);
        }

        // --- The year's depreciation, one voucher at year end (the same period totals) --------------
        var yearly = monthsByClass
            .Where(kv => byId.ContainsKey(kv.Key))
            .ToDictionary(kv => byId[kv.Key], kv => Math.Round(kv.Value.Sum(), 2, MidpointRounding.AwayFromZero));
        plan.YearEndDepreciation = DepreciationVoucher(yearly, fy.End,
            "Depreciation / amortisation for the year " + fy.Label);

        // --- Disposals ------------------------------------------------------------------------------
        string bank = Or(profile.BankClearingLedger, "Bank / Clearing A/c");
        string profitLed = Or(profile.ProfitOnSaleLedger, "Profit on Sale of Asset");
        string lossLed = Or(profile.LossOnSaleLedger, "Loss on Sale of Asset");

        var disposals = assets
            .Where(a => a.Status == AssetStatus.Disposed && a.DisposalDate.HasValue)
            .OrderBy(a => a.DisposalDate);
        foreach (var a in disposals)
        {
            // Only disposals dated inside this FY are kept, so earlier sales in the register are
            // ignored.
            if (FinancialYear.StartYearOf(a.DisposalDate!.Value, fm) != fyStartYear) continue;
            var y = DepreciationCalculator.SnapshotForYear(a, a.Additions, fm, fyStartYear);
            // The snapshot must itself show the disposal; otherwise there are no sale figures to
            // post.
            if (y == null || !y.Disposed || !byId.TryGetValue(a.AssetClassId, out var cls)) continue;
            plan.Disposals.Add(DisposalVoucher(a, y, cls, bank, profitLed, lossLed));
        }

        // --- Additions (capital work) ---------------------------------------------------------------
        foreach (var a in assets.OrderBy(a => a.PutToUseDate))
        {
            if (!byId.TryGetValue(a.AssetClassId, out var cls)) continue;
            string ledger = Or(cls.AssetLedger, cls.Name);

            // A purchase first brought into use this year. An opening register balance is carried
            // forward, not a purchase — guard against posting stock that was already in the books.
            bool carriedForward = a.OpeningAsOnDate != null && (a.OpeningWdv != null || a.OpeningAccumDep != null);
            // A zero or negative cost gives no addition voucher.
            if (!carriedForward
                && FinancialYear.StartYearOf(a.PutToUseDate, fm) == fyStartYear
                && a.GrossCost > 0m)
                plan.Additions.Add(AdditionVoucher(ledger, bank, a.PutToUseDate,
                    Math.Round(a.GrossCost, 2, MidpointRounding.AwayFromZero),
                    "Capitalised " + a.Code + " — " + a.Name));

            // Later capital additions are still posted for carried-forward assets; only the
            // original cost is held back.
            foreach (var x in a.Additions.Where(x => FinancialYear.StartYearOf(x.Date, fm) == fyStartYear)
                                          .OrderBy(x => x.Date))
                plan.Additions.Add(AdditionVoucher(ledger, bank, x.Date,
                    Math.Round(x.Amount, 2, MidpointRounding.AwayFromZero),
                    "Capital addition to " + a.Code + " — " + a.Name));
        }

        return plan;
    }

    // ---------------------------------------------------------------- vouchers

    /// <summary>Debit Depreciation/Amortisation per expense ledger; Credit the asset and its accumulated
    /// depreciation. Returns null when there is nothing to post (a straight-line class already fully
    /// depreciated, for example).</summary>
    private static JournalEntry? DepreciationVoucher(Dictionary<AssetClass, decimal> byClass,
        DateTime date, string title)
    {
        // A null return means no voucher; callers skip it or store null as the year-end voucher.
        if (byClass.Count == 0) return null;

        // Several classes can share one expense ledger — fold them up; lines are ordered by ledger name.
        var expense = new Dictionary<string, decimal>();
        var accum = new Dictionary<string, decimal>();
        foreach (var (cls, amt) in byClass)
        {
            if (amt == 0m) continue;
            Add(expense, ExpenseLedger(cls), amt);
            // The credit falls back from the accum-dep ledger to the asset ledger, then to the
            // class name. It is keyed by the trimmed name, so classes sharing a ledger merge into
            // one line.
            Add(accum, Or(cls.AccumDepLedger, Or(cls.AssetLedger, cls.Name)), amt);
        }
        // This catches a map whose amounts are all zero.
        if (expense.Count == 0) return null;

        var entry = new JournalEntry { Date = date, Title = title, Kind = "Depreciation", Narration = title };
        foreach (var (ledger, amt) in expense.OrderBy(x => x.Key))
            entry.Lines.Add(new JournalLine { Ledger = ledger, Debit = amt });
        foreach (var (ledger, amt) in accum.OrderBy(x => x.Key))
            entry.Lines.Add(new JournalLine { Ledger = ledger, Credit = amt });
        return entry;
    }

    /// <summary>Cost and accumulated depreciation both come out; proceeds in; the difference goes to
    /// Profit or Loss on Sale as one or other side. With no separate accum-dep ledger the class's asset
    /// ledger is credited with <i>cost less accumulated depreciation</i> (WDV), so the voucher still
    /// balances.</summary>
    private static JournalEntry DisposalVoucher(Asset a, YearRow y, AssetClass cls,
        string bank, string profitLed, string lossLed)
    {
        // Each figure is rounded on its own before posting. Balance then depends on the snapshot's
        // profit or loss equalling proceeds less WDV.
        decimal cost = Math.Round(y.ClosingGross, 2, MidpointRounding.AwayFromZero);
        decimal accum = Math.Round(y.ClosingAccumDep, 2, MidpointRounding.AwayFromZero);
        decimal proceeds = Math.Round(y.SaleProceeds, 2, MidpointRounding.AwayFromZero);
        decimal result = Math.Round(y.ProfitLossOnSale, 2, MidpointRounding.AwayFromZero);
        string assetLedger = Or(cls.AssetLedger, cls.Name);

        var entry = new JournalEntry
        {
            Date = a.DisposalDate!.Value,
            Title = "Disposal of " + a.Code + " — " + a.Name,
            Kind = "Disposal",
            Narration = $"Sold to {a.SoldToName ?? "buyer"} for {proceeds:#,##0.00}",
        };

        // For example, cost 1,000, accum 600 and proceeds 500: Dr Bank 500, Dr Accum 600 against
        // Cr Asset 1,000 and Cr Profit 100.
        if (!string.IsNullOrWhiteSpace(cls.AccumDepLedger))
        {
            // Full entry: Bank + Accum Dep reversed ⇒ Asset + P/L.
            if (proceeds != 0m) entry.Lines.Add(new JournalLine { Ledger = bank, Debit = proceeds });
            if (accum != 0m) entry.Lines.Add(new JournalLine { Ledger = cls.AccumDepLedger.Trim(), Debit = accum });
            // A loss is stored negative and posted as a positive debit, so no line ever carries a
            // negative amount.
            if (result < 0m) entry.Lines.Add(new JournalLine { Ledger = lossLed, Debit = -result });

            entry.Lines.Add(new JournalLine { Ledger = assetLedger, Credit = cost });
            if (result > 0m) entry.Lines.Add(new JournalLine { Ledger = profitLed, Credit = result });
        }
        else
        {
            // Asset carried net of accumulated depreciation: credit its WDV.
            decimal wdv = cost - accum;
            if (proceeds != 0m) entry.Lines.Add(new JournalLine { Ledger = bank, Debit = proceeds });
            if (result < 0m) entry.Lines.Add(new JournalLine { Ledger = lossLed, Debit = -result });

            entry.Lines.Add(new JournalLine { Ledger = assetLedger, Credit = wdv });
            if (result > 0m) entry.Lines.Add(new JournalLine { Ledger = profitLed, Credit = result });
        }

        return entry;
    }

    private static JournalEntry AdditionVoucher(string assetLedger, string bank, DateTime date,
        decimal amount, string narration) =>
        new()
        {
            Date = date,
            Title = narration,
            Kind = "Addition",
            Narration = narration,
            Lines =
            {
                new JournalLine { Ledger = assetLedger, Debit = amount },
                new JournalLine { Ledger = bank, Credit = amount },
            },
        };

    /// <summary>
    /// Intangible classes default to an amortisation ledger and all others to depreciation, unless
    /// a ledger is set.
    /// </summary>
    private static string ExpenseLedger(AssetClass cls) =>
        Or(cls.DepExpenseLedger,
            cls.Kind == AssetNature.Intangible ? "Amortisation A/c" : "Depreciation A/c");

    private static void Add(Dictionary<string, decimal> map, string key, decimal amt) =>
        map[key] = map.TryGetValue(key, out var cur) ? cur + amt : amt;

    /// <summary>
    /// A blank or whitespace value falls back. Set values are trimmed so that ledger keys match.
    /// </summary>
    private static string Or(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
}
