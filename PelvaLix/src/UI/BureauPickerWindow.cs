/*
 * Shows a window where the user picks bureau items of one kind from a grid of preview cards, with
 * search and group filters. The constructor pairs each item with whether it is already in the
 * project and builds the header and search bar. For copy-only kinds it also adds tick and load
 * buttons. Group pills and the first card render wait until Loaded. Search text, the selected pill
 * and the ticked set all feed Visible, which Refresh uses to rebuild every card. Clicking a card
 * either toggles its tick (copy-only) or sets Chosen to that item and closes; closing any other
 * way leaves Chosen null.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using PelvaLix.Tools;

namespace PelvaLix.UI
{
    // Окно "Архитектура бюро" — просмотр списка с картинками.
    internal sealed class BureauPickerWindow : Window
    {
        private static readonly Brush Ink = PrivavexForm.Ink, Gray = PrivavexForm.Gray,
            Light = PrivavexForm.Light, LineBrush = PrivavexForm.Line;
        private static readonly Brush Accent = PrivavexForm.Hex("B08D57"), NewBrush = PrivavexForm.Hex("1F7A3D");
        private readonly BureauKind _kind;
        /// <summary>
        /// Each item is paired with its in-project flag once, at construction, so the "уже в
        /// проекте" badge is not rechecked while the window is open.
        /// </summary>
        private readonly List<(BureauItem item, bool inProject)> _items;
        private readonly WrapPanel _cards = new WrapPanel { Margin = new Thickness(20, 6, 20, 20) };
        private readonly WrapPanel _groups = new WrapPanel { Margin = new Thickness(26, 8, 26, 0) };
        private readonly TextBox _search = new TextBox { Style = PrivavexForm.FieldStyle(), Width = 320 };
        /// <summary>
        /// Holds ticks across filter changes, because Refresh only reads it and never clears it; it
        /// is used only when the kind is copy-only.
        /// </summary>
        private readonly HashSet<BureauItem> _ticked = new HashSet<BureauItem>();
        private readonly TextBlock _count = new TextBlock { Foreground = PrivavexForm.Gray2, FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
        /// <summary>
        /// When _all is false, a null _group matches items whose Group is null, which is how the
        /// "Без семейства" pill filters.
        /// </summary>
        private string _group;
        private bool _all = true;

        public List<BureauItem> Chosen { get; private set; }

        public BureauPickerWindow(BureauKind kind, Document project, List<BureauItem> items)
        {
            _kind = kind;
            _items = items.Select(i => (i, BureauArch.InProject(project, i))).ToList();
            int fresh = items.Count(i => i.IsNew);
            Title = "PRIVAVEX · " + kind.Plural;
            Width = 1080;
            // Height is capped at 820 or at the work area minus 40; for example, a 780-high work
            // area gives 740.
            Height = Math.Min(820, SystemParameters.WorkArea.Height - 40);
            MinWidth = 720; MinHeight = 480;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Light;
            FontFamily = new FontFamily("SF Pro Display, Inter, Segoe UI Variable Display, Segoe UI");
            FontSize = 13;
            Icon = ImageHelper.Load("icon32.png");
            KeyDown += (s, e) => { if (e.Key == Key.Escape) Close(); };

            var head = new StackPanel();
            head.Children.Add(new TextBlock { Text = "PRIVAVEX · АРХИТЕКТУРА БЮРО", FontSize = 11, Foreground = PrivavexForm.Gray2 });
            head.Children.Add(new TextBlock { Text = kind.Plural, FontSize = 30, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, Margin = new Thickness(0, 8, 0, 0) });
            head.Children.Add(new TextBlock
            {
                Text = (kind.CopyOnly ? "Отметьте нужное и нажмите «Загрузить в проект»."
                    : "Щёлкните по варианту — он загрузится в проект и сразу начнётся постановка.")
                    + $"  Всего {items.Count}" + (fresh > 0 ? $", из них новых {fresh}." : "."),
                FontSize = 12.5, Foreground = PrivavexForm.Gray2, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0)
            });
            var banner = new Border { Background = Brushes.Black, Padding = new Thickness(30, 18, 30, 20), Child = head };

            var bar = new DockPanel { Margin = new Thickness(26, 14, 26, 0) };
            if (kind.CopyOnly)
            {
                var addBtn = new Button { Content = "Загрузить в проект", Padding = new Thickness(16, 7, 16, 7),
                    Background = Ink, Foreground = Brushes.White, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
                addBtn.Click += (s, e) =>
                {
                    // Returns without closing, so the window stays open and Chosen stays null.
                    if (_ticked.Count == 0) { MessageBox.Show(this, "Отметьте хотя бы один элемент.", "PRIVAVEX"); return; }
                    // The list follows the set's enumeration order, not the order shown on screen.
                    Chosen = _ticked.ToList();
                    Close();
                };
                var allBtn = new Button { Content = "Отметить всё", Padding = new Thickness(12, 7, 12, 7),
                    Margin = new Thickness(0, 0, 10, 0), Background = Brushes.White, BorderBrush = LineBrush, Cursor = Cursors.Hand };
                // Only ticks items that pass the current search and group filter, and only ever
                // adds, so earlier ticks stay.
                allBtn.Click += (s, e) => { foreach (var c in Visible()) _ticked.Add(c.item); Refresh(); };
                // Both buttons dock right in the order added, so the load button sits at the far
                // right; the search panel, added last, fills the remaining width.
                DockPanel.SetDock(addBtn, Dock.Right);
                DockPanel.SetDock(allBtn, Dock.Right);
                bar.Children.Add(addBtn);
                bar.Children.Add(allBtn);
            }
            var search = new StackPanel { Orientation = Orientation.Horizontal };
            search.Children.Add(new TextBlock { Text = "Поиск", Foreground = Gray, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
            search.Children.Add(_search);
            search.Children.Add(_count);
            _search.TextChanged += (s, e) => Refresh();
            bar.Children.Add(search);

            var top = new StackPanel();
            top.Children.Add(banner);
            top.Children.Add(bar);
            top.Children.Add(_groups);
            var root = new DockPanel();
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);
            root.Children.Add(new ScrollViewer { Content = _cards, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;

            // Pills and cards are built only after the window has loaded; until then the card
            // panel is empty.
            Loaded += (s, e) => { BuildGroups(); Refresh(); _search.Focus(); };
        }

        private IEnumerable<(BureauItem item, bool inProject)> Visible()
        {
            // A null or whitespace-only query trims to empty and matches every item in the group.
            string q = (_search.Text ?? "").Trim();
            // Matches the search case-insensitively as a substring of the item's Key or Group; the
            // Type shown on the card is not searched.
            return _items.Where(i => (_all || i.item.Group == _group) &&
                (q.Length == 0 || i.item.Key.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                 (i.item.Group ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0));
        }

        private void BuildGroups()
        {
            _groups.Children.Clear();
            // Groups whose name starts with "Новое" come first, the rest are ordered by
            // NaturalComparer; a null group name counts as empty for the prefix test.
            var groups = _items.GroupBy(i => i.item.Group)
                .OrderBy(g => (g.Key ?? "").StartsWith("Новое") ? 0 : 1).ThenBy(g => g.Key, new NaturalComparer()).ToList();
            // With fewer than two sections no pills are shown, and _all stays true, so every
            // item is listed.
            if (groups.Count < 2) return;            // один раздел — выбирать нечего
            // Each pill click rebuilds all pills, so the highlight moves to the clicked pill
            // before the cards refresh.
            _groups.Children.Add(Pill("Все · " + _items.Count, _all, () => { _all = true; _group = null; BuildGroups(); Refresh(); }));
            foreach (var g in groups)
            {
                string name = g.Key;
                // A group pill is highlighted only when the "all" filter is off and its name
                // equals _group; names starting with "Новое" get the green style.
                _groups.Children.Add(Pill((string.IsNullOrEmpty(name) ? "Без семейства" : name) + " · " + g.Count(), !_all && _group == name,
                    () => { _all = false; _group = name; BuildGroups(); Refresh(); }, (name ?? "").StartsWith("Новое")));
            }
        }

        /// <summary>
        /// Highlighted pills use Ink regardless of fresh, so the green colouring shows only on
        /// pills that are not selected.
        /// </summary>
        private Border Pill(string text, bool on, Action click, bool fresh = false)
        {
            var p = new Border { CornerRadius = new CornerRadius(14), Padding = new Thickness(12, 5, 12, 5),
                Margin = new Thickness(0, 0, 8, 8), Cursor = Cursors.Hand };
            p.Background = on ? Ink : Brushes.White;
            p.BorderBrush = on ? Ink : (fresh ? NewBrush : LineBrush);
            p.BorderThickness = new Thickness(1);
            p.Child = new TextBlock { Text = text, Foreground = on ? Brushes.White : (fresh ? NewBrush : Ink), FontSize = 12.5 };
            p.MouseLeftButtonUp += (s, e) => click();
            return p;
        }

        private void Refresh()
        {
            _cards.Children.Clear();
            var shown = Visible().ToList();
            // For example, 450 items with 320 visible and 3 ticked give "показано 320 из 450 ·
            // отмечено 3"; the tick count appears only for copy-only kinds.
            _count.Text = "показано " + shown.Count + " из " + _items.Count
                + (_kind.CopyOnly && _ticked.Count > 0 ? " · отмечено " + _ticked.Count : "");
            // At most 300 cards are built; with 320 matches, 300 cards appear, followed by a note
            // reading "…и ещё 20.", and ticks on the hidden 20 are kept.
            foreach (var c in shown.Take(300))
                _cards.Children.Add(Card(c.item, c.inProject));
            if (shown.Count > 300)
                _cards.Children.Add(new TextBlock { Text = "…и ещё " + (shown.Count - 300) + ". Уточните поиск или выберите раздел.",
                    Foreground = Gray, Margin = new Thickness(8) });
        }

        private static Border Badge(string text, Brush bg) => new Border
        {
            Background = bg, CornerRadius = new CornerRadius(6), Padding = new Thickness(6, 1, 6, 1),
            Margin = new Thickness(0, 6, 6, 0),
            Child = new TextBlock { Text = text, Foreground = Brushes.White, FontSize = 10.5 }
        };

        private FrameworkElement Card(BureauItem it, bool inProject)
        {
            var panel = new StackPanel();

            var imgBox = new Border { Height = 112, Background = Light, CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 0, 8) };
            // A null path means no preview, and the card falls back to a letter.
            string path = BureauArch.Preview(it, 128);
            if (path != null)
            {
                try
                {
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole image at EndInit, and DecodePixelWidth decodes it at
                    // a reduced width of 220 to limit memory.
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.DecodePixelWidth = 220;
                    bmp.UriSource = new Uri(path);
                    bmp.EndInit();
                    imgBox.Child = new Image { Source = bmp, Stretch = Stretch.Uniform, Margin = new Thickness(6) };
                }
                catch { }
            }
            // Reached both when there is no preview path and when loading the image threw, since
            // either case leaves Child unset.
            if (imgBox.Child == null)
                imgBox.Child = new TextBlock { Text = _kind.Title.Substring(0, 1), FontSize = 34, Foreground = PrivavexForm.Gray2,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(imgBox);

            panel.Children.Add(new TextBlock { Text = it.Type, FontWeight = FontWeights.SemiBold, Foreground = Ink,
                TextWrapping = TextWrapping.Wrap, MaxHeight = 38, TextTrimming = TextTrimming.CharacterEllipsis });
            panel.Children.Add(new TextBlock { Text = it.Group, Foreground = Gray, FontSize = 11.5,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) });
            var badges = new WrapPanel();
            if (it.IsNew) badges.Children.Add(Badge("новое", NewBrush));
            if (inProject) badges.Children.Add(Badge("уже в проекте", Accent));
            if (badges.Children.Count > 0) panel.Children.Add(badges);

            // A ticked card gets a 2-pixel accent border; unticked cards get a 1-pixel line
            // border.
            bool on = _ticked.Contains(it);
            var card = new Border
            {
                Width = 188, Margin = new Thickness(6), Padding = new Thickness(10),
                Background = Brushes.White, CornerRadius = new CornerRadius(12),
                BorderBrush = on ? Accent : LineBrush, BorderThickness = new Thickness(on ? 2 : 1),
                Cursor = Cursors.Hand, Child = panel,
                ToolTip = it.Key
            };
            // Hover changes the border only on unticked cards, so on MouseLeave a ticked card
            // keeps its accent border instead of being reset.
            card.MouseEnter += (s, e) => { card.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 16, ShadowDepth = 2, Opacity = .15 }; if (!_ticked.Contains(it)) card.BorderBrush = Accent; };
            card.MouseLeave += (s, e) => { card.Effect = null; if (!_ticked.Contains(it)) card.BorderBrush = LineBrush; };
            card.MouseLeftButtonUp += (s, e) =>
            {
                // Remove returns false when the item is absent, and then it is added, giving a
                // toggle. Refresh then rebuilds every card, so the clicked card is replaced by one
                // showing the new border.
                if (_kind.CopyOnly) { if (!_ticked.Remove(it)) _ticked.Add(it); Refresh(); return; }
                // For kinds that are not copy-only, a single click chooses exactly this item and
                // closes the window.
                Chosen = new List<BureauItem> { it };
                Close();
            };
            return card;
        }
    }
}
