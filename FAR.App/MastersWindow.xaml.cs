/*
 * Builds an editable WPF view of asset classes (with their sub-classes and ERP ledger fields),
 * locations, custodians and the profile's sale and clearing ledgers, all backed by the session's
 * shared context. Adding or deleting a record saves at once, then either appends a row or rebuilds
 * every panel through LoadData. Sub-class renames are written one row at a time when the box loses
 * focus. Every other edit stays in its control until the window closes. On closing, PersistEdits
 * copies each registered control back into its entity, validates each class and saves once; a
 * failure shows the message and keeps the window open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FAR.Core.Domain;
using FAR.Core.Services;
using Microsoft.EntityFrameworkCore;

namespace FAR.App
{
    /// <summary>Custodians / Locations / Classes masters with embedded inline sub-class management.</summary>
    public partial class MastersWindow : Window
    {
        // ----- UI for one Class card, kept so Save doesn't need to walk the entity list -----
        private sealed class ClassUi
        {
            /// <summary>
            /// Holds the editor controls of one class card, so PersistEdits can read them straight
            /// from the class entity.
            /// </summary>
            public ClassUi(AssetClass cls, TextBox nameBox, ComboBox kindCombo, ComboBox methodCombo,
                TextBox lifeBox, TextBox rateBox, WrapPanel subWrap, StackPanel lifePanel, StackPanel ratePanel,
                TextBox assetLedgerBox, TextBox expenseBox, TextBox accumBox)
            {
                Class = cls; NameBox = nameBox; KindCombo = kindCombo; MethodCombo = methodCombo;
                LifeBox = lifeBox; RateBox = rateBox; SubWrap = subWrap; LifePanel = lifePanel; RatePanel = ratePanel;
                AssetLedgerBox = assetLedgerBox; ExpenseBox = expenseBox; AccumBox = accumBox;
            }
            public AssetClass Class { get; }
            public TextBox NameBox { get; }
            public ComboBox KindCombo { get; }
            public ComboBox MethodCombo { get; }
            public TextBox LifeBox { get; }
            public TextBox RateBox { get; }
            public WrapPanel SubWrap { get; }
            public StackPanel LifePanel { get; }
            public StackPanel RatePanel { get; }
            public TextBox AssetLedgerBox { get; }
            public TextBox ExpenseBox { get; }
            public TextBox AccumBox { get; }
        }

        private readonly ClientSession _session;
        /// <summary>
        /// Filled by BuildClassCard and cleared by LoadData; every class in here has its controls
        /// written back at close.
        /// </summary>
        private readonly Dictionary<AssetClass, ClassUi> _classUi = new();
        /// <summary>
        /// Location and custodian name boxes, keyed by entity, read by PersistEdits to rename each
        /// one.
        /// </summary>
        private readonly Dictionary<Location, TextBox> _locationBoxes = new();
        private readonly Dictionary<Custodian, TextBox> _custodianBoxes = new();

        /// <summary>
        /// The order matches the tab indices 0 to 3 that the constructor selects.
        /// </summary>
        public enum MasterTab { AssetClass, Location, Custodian, Ledgers }

        public MastersWindow(ClientSession session, MasterTab tab = MasterTab.AssetClass)
        {
            InitializeComponent();
            _session = session;
            // Any value not listed falls to index 0, the class tab.
            Tabs.SelectedIndex = tab switch
            {
                MasterTab.Location => 1,
                MasterTab.Custodian => 2,
                MasterTab.Ledgers => 3,
                _ => 0,
            };
            // Runs after InitializeComponent because it fills the named panels and boxes that call
            // creates.
            LoadData();
        }

        /// <summary>
        /// Rebuilds all three panels and the profile ledger boxes from the entities, discarding the
        /// previous controls.
        /// </summary>
        private void LoadData()
        {
            // The maps are cleared together with the panels; otherwise entities of rows that are
            // no longer shown would still be written back at close.
            _classUi.Clear(); _locationBoxes.Clear(); _custodianBoxes.Clear();
            ClassPanel.Children.Clear(); LocationPanel.Children.Clear(); CustodianPanel.Children.Clear();

            var classes = _session.Svc.Classes();
            // Sub-classes are read once, sorted by name, and split per class below instead of
            // querying once per class.
            var allSubs = _session.Ctx.AssetSubClasses.OrderBy(s => s.Name).ToList();

            foreach (var cls in classes)
                ClassPanel.Children.Add(BuildClassCard(cls, allSubs.Where(s => s.AssetClassId == cls.Id).ToList()));

            foreach (var loc in _session.Svc.Locations())
                LocationPanel.Children.Add(BuildSimpleRow(loc.Name, loc, DeleteLocation, _locationBoxes));
            foreach (var c in _session.Svc.Custodians())
                CustodianPanel.Children.Add(BuildSimpleRow(c.Name, c, DeleteCustodian, _custodianBoxes));

            var prof = _session.Svc.Profile();
            // A null ledger is shown as an empty box, and NullIfBlank turns it back into null on
            // save.
            BankClearingBox.Text = prof.BankClearingLedger ?? "";
            ProfitOnSaleBox.Text = prof.ProfitOnSaleLedger ?? "";
            LossOnSaleBox.Text = prof.LossOnSaleLedger ?? "";
            // Shown only when there are no classes, after the profile boxes are filled.
            if (classes.Count == 0)
                ClassPanel.Children.Add(new TextBlock
                { Text = "No classes yet.", FontSize = 12, Foreground = (System.Windows.Media.Brush)FindResource("Ink.Soft") });
        }

        /// <summary>
        /// Builds one class card (name, type, method, life or rate, ledgers, sub-class chips) and
        /// registers its controls in _classUi.
        /// </summary>
        private Border BuildClassCard(AssetClass cls, List<AssetSubClass> subs)
        {
            var border = new Border { Style = (Style)FindResource("Card"), Margin = new Thickness(0, 0, 0, 10), Padding = new Thickness(12, 10, 12, 10) };
            var stack = new StackPanel();

            // Header row: name + delete.
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            // The button's Tag carries the class, and DeleteClass_Click reads it back from the
            // sender.
            var del = MkBtn("Delete", (Style)FindResource("Tool"), cls, DeleteClass_Click);
            DockPanel.SetDock(del, Dock.Right);
            head.Children.Add(del);
            var nameBox = new TextBox { Text = cls.Name, FontWeight = FontWeights.SemiBold, FontSize = 13 };
            head.Children.Add(nameBox);
            stack.Children.Add(head);

            // Method/Life/Rate + ERP ledgers
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            // Four equal star columns: Type, Method, Life and Rate.
            for (int i = 0; i < 4; i++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var kindCombo = new ComboBox { FontSize = 12 };
            kindCombo.Items.Add("Tangible"); kindCombo.Items.Add("Intangible");
            // Index 1 means Intangible and anything else Tangible; PersistEdits applies the same
            // mapping in reverse.
            kindCombo.SelectedIndex = cls.Kind == AssetNature.Intangible ? 1 : 0;
            AddField(grid, 0, "Type", kindCombo);

            var methodCombo = new ComboBox { FontSize = 12 };
            methodCombo.Items.Add("SLM"); methodCombo.Items.Add("WDV");
            // Any method other than SLM is shown as WDV (index 1). Index 0 means
            // SLM, matching the mapping in PersistEdits.
            methodCombo.SelectedIndex = cls.DefaultMethod != DepreciationMethod.SLM ? 1 : 0;
            AddField(grid, 1, "Method", methodCombo);

            // A null life shows as an empty box; on save, an empty or unparseable box becomes null
            // again.
            var lifeBox = new TextBox { FontSize = 12, Text = cls.DefaultUsefulLifeYears?.ToString() ?? "" };
            var lifePanel = MakeLabeledField("Life (yrs)", lifeBox, new Thickness(8, 0, 0, 0));
            var rateBox = new TextBox { FontSize = 12, Text = cls.DefaultRatePct?.ToString() ?? "" };
            var ratePanel = MakeLabeledField("Rate %", rateBox, new Thickness(8, 0, 0, 0));
            // Life and Rate share the row but updateLifeRate keeps only one of them visible.
            Grid.SetColumn(lifePanel, 2); Grid.SetColumn(ratePanel, 3);
            grid.Children.Add(lifePanel); grid.Children.Add(ratePanel);
            stack.Children.Add(grid);

            // Intangible forces SLM and locks the method combo; SLM shows Life and hides Rate, and
            // WDV does the reverse. For example, Tangible with WDV shows Rate, and switching Type
            // to Intangible resets Method to SLM and shows Life.
            Action updateLifeRate = () =>
            {
                bool intang = kindCombo.SelectedIndex == 1;
                // Computed before the combo is forced, so an intangible class counts as SLM even
                // while the combo still shows WDV.
                bool isSLM = intang || methodCombo.SelectedIndex == 0;
                // Changing SelectedIndex here raises methodCombo.SelectionChanged and re-runs this
                // action once; the second run sees index 0 and makes no further change.
                if (intang) { methodCombo.SelectedIndex = 0; methodCombo.IsEnabled = false; }
                else { methodCombo.IsEnabled = true; }
                lifePanel.Visibility = isSLM ? Visibility.Visible : Visibility.Collapsed;
                ratePanel.Visibility = isSLM ? Visibility.Collapsed : Visibility.Visible;
            };
            methodCombo.SelectionChanged += (_, _) => updateLifeRate();
            kindCombo.SelectionChanged += (_, _) => updateLifeRate();
            // One direct call sets the starting visibility from the loaded values, before the user
            // changes anything.
            updateLifeRate();

            var erp = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            for (int i = 0; i < 3; i++) erp.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var assetLedgerBox = new TextBox { FontSize = 12, Text = cls.AssetLedger ?? "" };
            var expenseBox = new TextBox { FontSize = 12, Text = cls.DepExpenseLedger ?? "" };
            var accumBox = new TextBox { FontSize = 12, Text = cls.AccumDepLedger ?? "" };
            AddField(erp, 0, "Asset ledger", assetLedgerBox);
            // The label is chosen from the stored Kind when the card is built and stays the same
            // when the Type combo changes, until LoadData rebuilds the card.
            var expensePanel = MakeLabeledField(cls.Kind == AssetNature.Intangible ? "Amortisation ledger" : "Depreciation ledger",
                expenseBox, new Thickness(8, 0, 0, 0));
            var accumPanel = MakeLabeledField("Accum. dep ledger (optional)",
                accumBox, new Thickness(8, 0, 0, 0));
            Grid.SetColumn(expensePanel, 1); Grid.SetColumn(accumPanel, 2);
            erp.Children.Add(expensePanel); erp.Children.Add(accumPanel);
            stack.Children.Add(new TextBlock { Text = "ERP ledgers", FontSize = 10, FontWeight = FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)FindResource("Ink.Soft"), Margin = new Thickness(0, 0, 0, 3) });
            stack.Children.Add(erp);

            // Sub-classes section
            var subHead = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            // The Tag carries the class, so the handler knows which class gets the new sub-class.
            var addSub = MkBtn("+ Sub-class", (Style)FindResource("Tool"), cls, AddSubClassForClass_Click);
            DockPanel.SetDock(addSub, Dock.Right);
            subHead.Children.Add(addSub);
            subHead.Children.Add(new TextBlock { Text = "Sub-classes", FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)FindResource("Ink.Soft"), VerticalAlignment = VerticalAlignment.Center });
            stack.Children.Add(subHead);

            var subWrap = new WrapPanel();
            // Chips appear in the name order set by LoadData.
            foreach (var s in subs) subWrap.Children.Add(BuildSubChip(s));
            stack.Children.Add(subWrap);

            border.Child = stack;

            // Belongs in the Save-all.
            _classUi[cls] = new ClassUi(cls, nameBox, kindCombo, methodCombo, lifeBox, rateBox, subWrap, lifePanel, ratePanel,
                assetLedgerBox, expenseBox, accumBox);
            // The card is registered in _classUi before it is returned, so a card built here is
            // always included in the close-time save.
            return border;
        }

        /// <summary>
        /// Puts a small grey label above a control and leaves its placement to the caller, which
        /// sets the grid column itself.
        /// </summary>
        private static StackPanel MakeLabeledField(string label, Control field, Thickness margin)
        {
            var p = new StackPanel { Margin = margin };
            p.Children.Add(new TextBlock { Text = label, FontSize = 10, FontWeight = FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.Gray, Margin = new Thickness(0, 0, 0, 2) });
            p.Children.Add(field);
            return p;
        }

        private static void AddField(Grid grid, int col, string label, Control field)
        {
            // The first column gets no left margin and later columns get 8, so the fields line up
            // with the card's edge.
            var p = new StackPanel { Margin = new Thickness(col == 0 ? 0 : 8, 0, 0, 0) };
            p.Children.Add(new TextBlock { Text = label, FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.Gray, Margin = new Thickness(0, 0, 0, 2) });
            p.Children.Add(field);
            Grid.SetColumn(p, col);
            grid.Children.Add(p);
        }

        /// <summary>
        /// Handlers recover the entity from the sender's Tag, so one handler serves every row.
        /// </summary>
        private static Button MkBtn(string text, Style style, object tag, RoutedEventHandler click)
        {
            var b = new Button { Content = text, Style = style, Tag = tag, Height = 28, FontSize = 11, Padding = new Thickness(8, 2, 8, 2) };
            b.Click += click; return b;
        }

        /// <summary>
        /// Builds a sub-class chip with an inline rename box and a delete button tagged with the
        /// sub-class.
        /// </summary>
        private Border BuildSubChip(AssetSubClass sub)
        {
            var chip = new Border
            {
                Background = (System.Windows.Media.Brush)FindResource("Color.SurfaceAlt"),
                BorderBrush = (System.Windows.Media.Brush)FindResource("Color.Border"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 3, 4, 3),
                Margin = new Thickness(0, 0, 6, 6),
            };
            var row = new DockPanel();
            var del = MkBtn("x", (Style)FindResource("Tool"), sub, DeleteSubClass_Click);
            del.Width = 22; DockPanel.SetDock(del, Dock.Right);
            row.Children.Add(del);
            var tb = new TextBox { Text = sub.Name, FontSize = 12, BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent, MinWidth = 60 };
            tb.LostFocus += (_, _) =>
            {
                // The name is trimmed; a blank or unchanged name puts the stored name back in the
                // box and writes nothing. For example, "  Laptops " is written as "Laptops".
                var n = tb.Text.Trim();
                // Only this row is written, so other pending changes in the shared context wait for
                // the validated close-time save.
                if (n.Length > 0 && n != sub.Name)
                { _session.Ctx.AssetSubClasses.Where(x => x.Id == sub.Id).ExecuteUpdate(u => u.SetProperty(x => x.Name, n)); sub.Name = n; }
                else tb.Text = sub.Name;
            };
            // The box sits after the docked delete button, so it fills the rest of the chip.
            row.Children.Add(tb);
            chip.Child = row;
            return chip;
        }

        /// <summary>
        /// Shared row builder for locations and custodians; the name box is registered in the map
        /// so its text is written back at close.
        /// </summary>
        private Border BuildSimpleRow<T>(string name, T entity, RoutedEventHandler deleteHandler, Dictionary<T, TextBox> map) where T : class
        {
            var border = new Border { Style = (Style)FindResource("Card"), Margin = new Thickness(0, 0, 0, 6), Padding = new Thickness(10, 6, 10, 6) };
            var dock = new DockPanel();
            var del = MkBtn("Delete", (Style)FindResource("Tool"), entity, deleteHandler);
            DockPanel.SetDock(del, Dock.Right); dock.Children.Add(del);
            var box = new TextBox { Text = name, FontSize = 13 };
            map[entity] = box;
            dock.Children.Add(box);
            border.Child = dock;
            return border;
        }

        // ---- Add ----

        private void NewClass_Click(object? s, RoutedEventArgs e)
        {
            // A null or whitespace answer adds nothing.
            var name = Util.Prompt(this, "Class name:", "New class", "");
            if (string.IsNullOrWhiteSpace(name)) return;
            _session.Ctx.AssetClasses.Add(new AssetClass { Name = name.Trim() });
            // SaveChanges writes every pending change in the shared context, not only the new
            // class. LoadData then rebuilds all panels so a card exists for the new class.
            _session.Ctx.SaveChanges();
            LoadData();
        }

        private void AddSubClassForClass_Click(object? s, RoutedEventArgs e)
        {
            // Only a sender whose Tag holds a class is handled; anything else returns without
            // effect.
            if (s is not FrameworkElement fe || fe.Tag is not AssetClass cls) return;
            var name = Util.Prompt(this, "Sub-class name:", "New sub-class", "");
            if (string.IsNullOrWhiteSpace(name)) return;
            var sub = new AssetSubClass { Name = name.Trim(), AssetClassId = cls.Id };
            _session.Ctx.AssetSubClasses.Add(sub);
            _session.Ctx.SaveChanges();
            // When the class card exists, the chip is appended and the other cards are left as
            // they are; otherwise the whole window is reloaded.
            if (_classUi.TryGetValue(cls, out var ui))
                ui.SubWrap.Children.Add(BuildSubChip(sub));
            else
                LoadData();
        }

        private void DeleteSubClass_Click(object? s, RoutedEventArgs e)
        {
            if (s is not FrameworkElement fe || fe.Tag is not AssetSubClass sub) return;
            // The check queries the database. Deletion is refused while any asset references this
            // sub-class.
            if (_session.Ctx.Assets.Any(a => a.AssetSubClassId == sub.Id))
            { MessageBox.Show(this, "Assets use this sub-class.", "Sub-classes", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            _session.Ctx.AssetSubClasses.Remove(sub);
            _session.Ctx.SaveChanges();
            LoadData();
        }

        private void DeleteClass_Click(object? s, RoutedEventArgs e)
        {
            if (s is not FrameworkElement fe || fe.Tag is not AssetClass cls) return;
            if (_session.Ctx.Assets.Any(a => a.AssetClassId == cls.Id))
            { MessageBox.Show(this, "Assets belong to this class.", "Classes", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // Drop the class's sub-classes along with it.
            foreach (var sub in _session.Ctx.AssetSubClasses.Where(sc => sc.AssetClassId == cls.Id).ToList())
                _session.Ctx.AssetSubClasses.Remove(sub);
            _session.Ctx.AssetClasses.Remove(cls);
            _session.Ctx.SaveChanges();
            LoadData();
        }

        private void NewLocation_Click(object? s, RoutedEventArgs e)
        {
            var name = Util.Prompt(this, "Location name:", "New location", "");
            if (string.IsNullOrWhiteSpace(name)) return;
            var l = new Location { Name = name.Trim() };
            _session.Ctx.Locations.Add(l);
            _session.Ctx.SaveChanges();
            // The row is appended instead of reloading, and the new entity is registered in
            // _locationBoxes so its name is saved at close.
            LocationPanel.Children.Add(BuildSimpleRow(l.Name, l, DeleteLocation, _locationBoxes));
        }

        private void NewCustodian_Click(object? s, RoutedEventArgs e)
        {
            var name = Util.Prompt(this, "Custodian name:", "New custodian", "");
            if (string.IsNullOrWhiteSpace(name)) return;
            var c = new Custodian { Name = name.Trim() };
            _session.Ctx.Custodians.Add(c);
            _session.Ctx.SaveChanges();
            // Same pattern as locations: the row is appended and its box is registered for the
            // close-time save.
            CustodianPanel.Children.Add(BuildSimpleRow(c.Name, c, DeleteCustodian, _custodianBoxes));
        }

        private void DeleteLocation(object? s, RoutedEventArgs e)
        {
            if (s is not FrameworkElement fe || fe.Tag is not Location loc) return;
            // Deletion is refused while any asset points at this location.
            if (_session.Ctx.Assets.Any(a => a.LocationId == loc.Id))
            { MessageBox.Show(this, "Assets use this location.", "Locations", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            _session.Ctx.Locations.Remove(loc);
            _session.Ctx.SaveChanges();
            LoadData();
        }

        private void DeleteCustodian(object? s, RoutedEventArgs e)
        {
            if (s is not FrameworkElement fe || fe.Tag is not Custodian cust) return;
            // Deletion is refused while any asset points at this custodian.
            if (_session.Ctx.Assets.Any(a => a.CustodianId == cust.Id))
            { MessageBox.Show(this, "Assets use this custodian.", "Custodians", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            _session.Ctx.Custodians.Remove(cust);
            _session.Ctx.SaveChanges();
            LoadData();
        }

        /// <summary>
        /// Copies every registered control into its entity and saves once. The first class that
        /// fails validation throws before SaveChanges, so the database stays unchanged, but classes
        /// already processed in this loop keep their new values in memory.
        /// </summary>
        private void PersistEdits()
        {
            // Runs before any master values are copied or saved, ahead of this method's single
            // SaveChanges.
            _session.RevertTrackedAssets();

            foreach (var (cls, ui) in _classUi)
            {
                var newName = ui.NameBox.Text.Trim();
                // A blank name keeps the current name instead of clearing it.
                if (newName.Length > 0) cls.Name = newName;
                cls.Kind = ui.KindCombo.SelectedIndex == 1 ? AssetNature.Intangible : AssetNature.Tangible;
                // Index 0 maps to SLM and anything else to WDV, matching how BuildClassCard
                // selects the combo.
                cls.DefaultMethod = ui.MethodCombo.SelectedIndex == 0 ? DepreciationMethod.SLM : DepreciationMethod.WDV;
                // Only the field for the chosen method is kept and the other is cleared. For
                // example, WDV with life "5" and rate "15" stores rate 15 and life null.
                if (cls.DefaultMethod == DepreciationMethod.SLM)
                {
                    // double.TryParse uses the current culture; an empty or unparseable box stores
                    // null.
                    cls.DefaultUsefulLifeYears = double.TryParse(ui.LifeBox.Text, out var life) ? life : null;
                    cls.DefaultRatePct = null;
                }
                else
                {
                    cls.DefaultRatePct = double.TryParse(ui.RateBox.Text, out var rate) ? rate : null;
                    cls.DefaultUsefulLifeYears = null;
                }
                cls.AssetLedger = NullIfBlank(ui.AssetLedgerBox.Text);
                cls.DepExpenseLedger = NullIfBlank(ui.ExpenseBox.Text);
                cls.AccumDepLedger = NullIfBlank(ui.AccumBox.Text);
                // ValidateClass returns an error message or null. The class name is put in front
                // of the message so the user can see which card failed.
                var err = AssetService.ValidateClass(cls);
                if (err != null) throw new InvalidOperationException(cls.Name + ": " + err);
            }

            var prof = _session.Svc.Profile();
            // Profile ledgers follow the same blank-to-null rule as the class ledgers.
            prof.BankClearingLedger = NullIfBlank(BankClearingBox.Text);
            prof.ProfitOnSaleLedger = NullIfBlank(ProfitOnSaleBox.Text);
            prof.LossOnSaleLedger = NullIfBlank(LossOnSaleBox.Text);

            // A blank box leaves the location's name unchanged; custodians below follow the same
            // rule.
            foreach (var (loc, box) in _locationBoxes)
            { var n = box.Text.Trim(); if (n.Length > 0) loc.Name = n; }
            foreach (var (cust, box) in _custodianBoxes)
            { var n = box.Text.Trim(); if (n.Length > 0) cust.Name = n; }

            // One save writes every class, profile, location and custodian change together.
            _session.Ctx.SaveChanges();
        }

        /// <summary>
        /// Blank or whitespace-only text becomes null, and other text is trimmed; for example "
        /// 1200 " becomes "1200".
        /// </summary>
        private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Any exception from validation or saving cancels the close and skips base.OnClosing,
            // so the window stays open with the user's edits intact.
            try { PersistEdits(); }
            catch (Exception ex)
            { MessageBox.Show(this, ex.Message, "Masters not saved", MessageBoxButton.OK, MessageBoxImage.Warning); e.Cancel = true; return; }
            base.OnClosing(e);
        }

        /// <summary>
        /// Close goes through OnClosing, so this button saves the same way as closing the window
        /// directly.
        /// </summary>
        private void Close_Click(object? s, RoutedEventArgs e) { Close(); }
    }
}
