using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using FAR.Core.Depreciation;
using FAR.Core.Domain;
using FAR.Core.Services;

namespace FAR.App;

public partial class DashboardPage : UserControl, IClientPage
{
    public DashboardPage() => InitializeComponent();
    private ClientSession? _s;

    // Palette cycled per KPI card: (bg hex, accent hex, glyph code)
    private static readonly (string Bg, string Accent, string Icon)[] CardPalette =
    {
        ("#E3F2FD", "#1565C0", "\uE8D7"),   // total assets
        ("#E8F5E9", "#2E7D32", "\uE8C8"),   // gross block
        ("#FFF3E0", "#EF6C00", "\uE710"),   // additions
        ("#FFEBEE", "#C62828", "\uE9D9"),   // depreciation
        ("#E8EAF6", "#3949AB", "\uE8D4"),   // net block
        ("#F3E5F5", "#6A1B9A", "\uE9D2"),   // P/L on sale
        ("#E0F7FA", "#00838F", "\uE8A5"),   // intangibles net
        ("#FCE4EC", "#AD1457", "\uE9D9"),   // amortisation
    };

    private class ClassRow
    {
        public string ClassName { get; set; } = "";
        public string Type { get; set; } = "";
        public int Count { get; set; }
        public decimal Gross { get; set; }
        public decimal Dep { get; set; }
        public decimal Wdv { get; set; }
    }

    public void Init(ClientSession s)
    {
        _s = s;
        // Loaded = "user sees it now", not "wired in": each entry follows edits made in
        // Assets/Events pages again and refreshes.
        Loaded += (_, _) => { s.Changed += Reload; Reload(); };
        Unloaded += (_, _) => { if (_s != null) _s.Changed -= Reload; }; // navigating away stops reacting
    }

    private async void Reload()
    {
        // Changed can fire while the page is unloaded; the IsLoaded check defers the work to the
        // next Loaded.
        if (_s == null || !IsLoaded) return;   // skip work for a hidden page; refresh when re-entered
        int gen = _s.ViewGeneration;   // a save may land while GetViewsAsync is awaited — don't clobber it
        int fy = _s.FyStartYear;
        // Old cards and rows are cleared before the await so a slow load never shows the previous
        // FY's figures under the new header.
        Cards.Children.Clear();
        ClassGrid.ItemsSource = null;     // drop old data so old & new can't overlap while loading
        LoadingTxt.Text = "Loading…";
        LoadingTxt.Visibility = Visibility.Visible;
        List<AssetView> views;
        try { views = await _s.GetViewsAsync(); }
        catch (Exception ex) { LoadingTxt.Text = "Error: " + ex.Message; return; }
        // a save landed (or the FY switched) while we awaited — that edit triggered its own
        // InvalidateCache→Changed→Reload, so this is the stale pass: painting it would leave the dashboard
        // one edit behind until the next switch/save.
        if (_s is null || gen != _s.ViewGeneration || fy != _s.FyStartYear) return;
        LoadingTxt.Visibility = Visibility.Collapsed;

        var t = _s.Svc.Totals(views);
        var heroBrush = (Brush)FindResource("Brand.Primary");
        HeroBanner.Background    = heroBrush;
        FyBadge.Text             = _s.Fy.Label;
        HeroSub.Text             = $"{t.Count} active asset(s) in register  ·  Gross Rs {Fmt.Compact(t.ClosingGross)}  ·  Net Rs {Fmt.Compact(t.ClosingWdv)}";
        int p = 0;
        AddCard(ref p, "Total Assets",       t.Count.ToString(), false);
        AddCard(ref p, "Gross Block",        Fmt.Compact(t.ClosingGross), true);
        AddCard(ref p, "Additions (FY)",     Fmt.Compact(t.Additions), true);
        AddCard(ref p, "Depreciation (FY)",  Fmt.Compact(t.DepForYear), true);
        AddCard(ref p, "Net Block (WDV)",    Fmt.Compact(t.ClosingWdv), true);
        AddCard(ref p, "P/L on Sale (FY)",   Fmt.Compact(t.ProfitLossOnSale), true,
                t.ProfitLossOnSale < 0 ? ("#FFEBEE", "#C62828") : ("#E8F5E9", "#2E7D32"));

        // The intangible cards appear only when at least one intangible asset exists, so the grid
        // can hold six or eight cards.
        var intang = views.Where(v => v.IsIntangible).ToList();   // computed once
        if (intang.Count > 0)
        {
            var ti = _s.Svc.Totals(intang);
            AddCard(ref p, "Intangibles — Net", Fmt.Compact(ti.ClosingWdv), true);
            AddCard(ref p, "Amortisation (FY)", Fmt.Compact(ti.DepForYear), true);
        }

        ClassSub.Text = "Breakdown for " + _s.Fy.Label;
        // A class counts as Intangible if any one of its assets is intangible; rows are ordered by
        // closing WDV, largest first.
        ClassGrid.ItemsSource = views.GroupBy(v => v.ClassName).Select(g => new ClassRow
        {
            ClassName = string.IsNullOrEmpty(g.Key) ? "(unclassified)" : g.Key,
            Type = g.Any(x => x.IsIntangible) ? "Intangible" : "Tangible",
            Count = g.Count(),
            Gross = g.Sum(x => x.Year.ClosingGross),
            Dep = g.Sum(x => x.Year.DepForYear),
            Wdv = g.Sum(x => x.Year.ClosingWdv),
        }).OrderByDescending(x => x.Wdv).ToList();
    }

    /// <summary>colors=null cycles the palette. Supply a pair to override per-card (KPI highlight).</summary>
    private void AddCard(ref int paletteIndex, string label, string value, bool money,
                         (string Bg, string Fg)? overrideColors = null)
    {
        // The override replaces only the colours; the glyph still comes from the palette slot, so
        // a highlighted card keeps the icon of its position.
        var (bg, fg) = overrideColors
            ?? (CardPalette[paletteIndex % CardPalette.Length].Bg,
                CardPalette[paletteIndex % CardPalette.Length].Accent);
        // The index wraps with modulo, so a ninth card would reuse the first slot's colours and
        // icon.
        var glyph    = CardPalette[paletteIndex % CardPalette.Length].Icon;
        paletteIndex++;
        var fgBrush  = (Brush)new BrushConverter().ConvertFromString(fg)!;
        var bgBrush  = (Brush)new BrushConverter().ConvertFromString(bg)!;

        var b = new Border
        {
            MinHeight         = 108,
            Margin            = new Thickness(0, 0, 14, 14),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background        = bgBrush,
            BorderBrush       = fgBrush,
            BorderThickness   = new Thickness(0, 0, 0, 4),
            CornerRadius      = new CornerRadius(10),
            Padding           = new Thickness(16, 14, 16, 14),
        };
        var stack = new StackPanel();
        // Icon + label row
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var icon   = new TextBlock
        {
            Text       = glyph,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize   = 18,
            Foreground = fgBrush,
            VerticalAlignment = VerticalAlignment.Top,
        };
        DockPanel.SetDock(icon, Dock.Right);
        header.Children.Add(icon);
        header.Children.Add(new TextBlock
        {
            Text       = label.ToUpperInvariant(),
            FontSize   = 11,
            FontWeight = FontWeights.Bold,
            Foreground = fgBrush,
            TextWrapping = TextWrapping.Wrap,
        });
        stack.Children.Add(header);
        // Value
        stack.Children.Add(new TextBlock
        {
            Text       = (money ? "Rs " : "") + value,
            FontSize   = 24,
            FontWeight = FontWeights.Bold,
            Foreground = (Brush)FindResource("Ink"),
        });
        b.Child = stack;
        Cards.Children.Add(b);
    }
}
