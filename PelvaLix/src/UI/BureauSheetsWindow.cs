/*
 * A WPF dialog for picking sheet layouts from an album, shown as preview cards that can be
 * narrowed by a row of group pills and a search box. The constructor builds only the fixed frame;
 * OnLoaded fills in the group pills and the cards. Refresh rebuilds every card from the current
 * group, the search text and the _ticked set. Clicking a card toggles it and re-renders. A
 * double-click or "Create" goes through Finish, which sets Chosen and AutoPlace and closes the
 * window; closing any other way leaves Chosen null for the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using PelvaLix.Tools;

namespace PelvaLix.UI
{
    // Выбор листов-видов из большой библиотеки — кубики с превью, как в выборе комплектов.
    internal sealed class BureauSheetsWindow : Window
    {
        static readonly Brush Ink = PrivavexForm.Ink;
        static readonly Brush Gray = PrivavexForm.Gray;
        static readonly Brush Light = PrivavexForm.Light;
        static readonly Brush LineBrush = PrivavexForm.Line;
        /// <summary>
        /// Used for ticked and hovered card borders, the tick badge and the "already in project"
        /// chip.
        /// </summary>
        static readonly Brush Accent = PrivavexForm.Hex("B08D57");

        readonly IReadOnlyList<SheetLayout> _all;
        readonly ISet<string> _existing;
        readonly WrapPanel _cards;
        readonly WrapPanel _groups;
        readonly TextBox _search;
        readonly TextBlock _count, _picked;
        readonly CheckBox _auto;
        /// <summary>
        /// Ticks survive filtering, so hidden layouts stay chosen; their order doesn't matter
        /// because CreateClick reorders them by album order.
        /// </summary>
        readonly HashSet<SheetLayout> _ticked = new HashSet<SheetLayout>();
        /// <summary>
        /// Keyed by layout Id; a null result is stored as well, so a missing or broken preview is
        /// not looked up or decoded again.
        /// </summary>
        readonly Dictionary<string, ImageSource> _pics = new Dictionary<string, ImageSource>();
        readonly Button _create;
        /// <summary>
        /// Null means no group filter ("all" pill).
        /// </summary>
        string _group;
        /// <summary>
        /// Set by Finish just before Close so that Refresh and the card mouse-up handler stop
        /// rebuilding or toggling once a choice has been made.
        /// </summary>
        bool _done;
        public List<SheetLayout> Chosen { get; private set; }
        public bool AutoPlace { get; private set; }

        /// <summary>
        /// layouts — the album's sheets in album order; existing — the project's sheet names,
        /// normalised by BureauSheets.Norm, so a card can show that its sheet is already there.
        /// </summary>
        public BureauSheetsWindow(IReadOnlyList<SheetLayout> layouts, ISet<string> existing)
        {
            _all = layouts;
            _existing = existing;
            Title = "PRIVAVEX · Листы бюро";
            Width = 1140;
            // Caps the height at 860 or the work area minus 40, whichever is smaller, so the
            // buttons stay on screen on short displays.
            Height = Math.Min(860, SystemParameters.WorkArea.Height - 40);
            MinWidth = 760; MinHeight = 520;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Light;
            FontFamily = new FontFamily("SF Pro Display, Inter, Segoe UI Variable Display, Segoe UI");
            FontSize = 13;
            Icon = ImageHelper.Load("icon32.png");
            // Escape closes without a choice (see OnKeyPressed).
            KeyDown += OnKeyPressed;

            var head = new StackPanel();
            head.Children.Add(new TextBlock { Text = "PRIVAVEX · ОФОРМЛЕНИЕ БЮРО", FontSize = 11, Foreground = PrivavexForm.Gray2 });
            head.Children.Add(new TextBlock { Text = "Листы альбома", FontSize = 30, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, Margin = new Thickness(0, 8, 0, 0) });
            head.Children.Add(new TextBlock
            {
                Text = "Отметьте виды листов и нажмите «Создать листы». Двойной щелчок — сразу один лист. Всего " + _all.Count + ".",
                FontSize = 12.5, Foreground = PrivavexForm.Gray2, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0)
            });
            var banner = new Border { Background = Brushes.Black, Padding = new Thickness(30, 18, 30, 20), Child = head };

            _search = new TextBox { Style = PrivavexForm.FieldStyle(), Width = 320 };
            _search.TextChanged += SearchChanged;
            _count = new TextBlock { Foreground = PrivavexForm.Gray2, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(26, 14, 26, 0) };
            bar.Children.Add(new TextBlock { Text = "Поиск", Foreground = Gray, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
            bar.Children.Add(_search);
            bar.Children.Add(_count);
            _groups = new WrapPanel { Margin = new Thickness(26, 8, 26, 0) };

            var top = new StackPanel();
            top.Children.Add(banner);
            top.Children.Add(bar);
            top.Children.Add(_groups);

            // Низ окна: раскладка видов, счётчик отмеченного и кнопки.
            _auto = new CheckBox { Content = "Разложить существующие виды проекта по зонам", IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
            _picked = new TextBlock { Foreground = Gray, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
            // Starts enabled, but Refresh disables it whenever nothing is ticked.
            _create = new Button { Content = "Создать листы", Padding = new Thickness(16, 7, 16, 7), Margin = new Thickness(10, 0, 0, 0),
                Background = Ink, Foreground = Brushes.White, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
            _create.Click += CreateClick;
            var cancel = new Button { Content = "Отмена", Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(10, 0, 0, 0),
                Background = Brushes.White, BorderBrush = LineBrush, Cursor = Cursors.Hand };
            cancel.Click += CancelClick;
            var all = new Button { Content = "Отметить показанные", Padding = new Thickness(12, 7, 12, 7),
                Background = Brushes.White, BorderBrush = LineBrush, Cursor = Cursors.Hand };
            all.Click += SelectVisible;
            var clear = new Button { Content = "Снять отметки", Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(10, 0, 0, 0),
                Background = Brushes.White, BorderBrush = LineBrush, Cursor = Cursors.Hand };
            clear.Click += ClearTicks;
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            buttons.Children.Add(all);
            buttons.Children.Add(clear);
            buttons.Children.Add(cancel);
            buttons.Children.Add(_create);
            var bottom = new DockPanel { Margin = new Thickness(26, 10, 26, 14) };
            DockPanel.SetDock(buttons, Dock.Right);
            bottom.Children.Add(buttons);
            var left = new StackPanel { Orientation = Orientation.Horizontal };
            left.Children.Add(_auto);
            left.Children.Add(_picked);
            bottom.Children.Add(left);

            // Its children are thrown away and rebuilt on each Refresh.
            _cards = new WrapPanel { Margin = new Thickness(20, 6, 20, 20) };
            var root = new DockPanel();
            DockPanel.SetDock(top, Dock.Top);
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(top);
            root.Children.Add(bottom);
            // As the last child, the scroll area takes all the height between the header and the buttons.
            root.Children.Add(new ScrollViewer { Content = _cards, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;

            // The group pills and cards are built here on Loaded rather than in the constructor.
            Loaded += OnLoaded;
        }

        /// <summary>
        /// An empty list shows a message and keeps the window open. Otherwise it records the choice
        /// and reads the checkbox, where anything but a true check counts as false, then closes.
        /// Double-click passes just that one layout, ignoring other ticks.
        /// </summary>
        void Finish(List<SheetLayout> chosen)
        {
            if (chosen.Count == 0)
            {
                MessageBox.Show(this, "Отметьте хотя бы один вид листа.", "PRIVAVEX");
                return;
            }
            _done = true;
            Chosen = chosen;
            AutoPlace = _auto.IsChecked == true;
            Close();
        }

        /// <summary>
        /// Lazy filter that re-reads the search text and _group each time it is enumerated. A blank
        /// or whitespace-only query matches everything. Otherwise the query must appear, ignoring
        /// case, in Title, SheetName, Description, Group and ZonesText joined with spaces, so
        /// "план" matches a title containing "План".
        /// </summary>
        IEnumerable<SheetLayout> Visible()
        {
            string q = (_search.Text ?? "").Trim();
            return _all.Where(l => (_group == null || l.Group == _group)
                && (q.Length == 0 || (l.Title + " " + l.SheetName + " " + l.Description + " " + l.Group + " " + l.ZonesText)
                    .IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0));
        }

        // Группы — кнопками сверху (как регионы у комплектов).
        void BuildGroups()
        {
            // Pills are rebuilt on each group change so the highlighted pill follows _group.
            // GroupBy keeps the order in which groups first appear in the album. The counts are
            // per group and ignore the search text. Each pill's click sets _group, rebuilds the
            // pills and refreshes the cards; name is captured per iteration so each pill keeps its
            // own group.
            _groups.Children.Clear();
            _groups.Children.Add(Pill("Все · " + _all.Count, _group == null, () => { _group = null; BuildGroups(); Refresh(); }));
            foreach (var grp in _all.GroupBy(l => l.Group))
            {
                string name = grp.Key;
                _groups.Children.Add(Pill(name + " · " + grp.Count(), _group == name, () => { _group = name; BuildGroups(); Refresh(); }));
            }
        }

        /// <summary>
        /// Rounded clickable label; "on" draws it filled with Ink and white text. It reacts on
        /// mouse-up.
        /// </summary>
        Border Pill(string text, bool on, Action click)
        {
            var b = new Border
            {
                CornerRadius = new CornerRadius(14), Padding = new Thickness(12, 5, 12, 5),
                Margin = new Thickness(0, 0, 8, 8), Cursor = Cursors.Hand,
                Background = on ? Ink : Brushes.White,
                BorderBrush = on ? Ink : LineBrush, BorderThickness = new Thickness(1)
            };
            b.Child = new TextBlock { Text = text, Foreground = on ? Brushes.White : Ink, FontSize = 12.5 };
            b.MouseLeftButtonUp += (s, e) => click();
            return b;
        }

        /// <summary>
        /// The picked counter counts every ticked layout, including ones hidden by the current
        /// filter. When the filter matches nothing, a hint text takes the place of the cards.
        /// </summary>
        void Refresh()
        {
            if (_done) return;
            _cards.Children.Clear();
            var visible = Visible().ToList();
            _count.Text = "показано " + visible.Count + " из " + _all.Count;
            _picked.Text = _ticked.Count == 0 ? "ничего не отмечено" : "отмечено листов: " + _ticked.Count;
            _create.IsEnabled = _ticked.Count > 0;
            foreach (var l in visible) _cards.Children.Add(Card(l));
            if (visible.Count == 0)
                _cards.Children.Add(new TextBlock
                {
                    Text = "Ничего не найдено. Уточните поиск.", Foreground = Gray, Margin = new Thickness(8)
                });
        }

        /// <summary>
        /// SheetPreview.Get yields a file path or null. OnLoad caching reads the image fully at
        /// EndInit, and decoding at width 520 keeps memory small for a large album. Freezing makes
        /// the bitmap read-only. Any failure, including a path that new Uri rejects as not
        /// absolute, falls back to null, and the card then shows the "Лист" placeholder.
        /// </summary>
        ImageSource Picture(SheetLayout l)
        {
            ImageSource cached;
            if (_pics.TryGetValue(l.Id, out cached)) return cached;
            ImageSource source = null;
            string p = SheetPreview.Get(l);
            if (p != null)
            {
                try
                {
                    var bi = new BitmapImage();
                    bi.BeginInit();
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.DecodePixelWidth = 520;
                    bi.UriSource = new Uri(p);
                    bi.EndInit();
                    bi.Freeze();
                    source = bi;
                }
                catch { }
            }
            _pics[l.Id] = source;
            return source;
        }

        /// <summary>
        /// The card's look comes from _ticked at build time; it never restyles itself on toggle,
        /// because the mouse-up handler calls Refresh, which replaces every card.
        /// </summary>
        FrameworkElement Card(SheetLayout l)
        {
            bool on = _ticked.Contains(l);
            var stack = new StackPanel();

            // Превью листа — картинка на весь кубик.
            var thumb = new Grid { Height = 182, Margin = new Thickness(0, 0, 0, 10) };
            thumb.Children.Add(new Border { Background = Light, CornerRadius = new CornerRadius(10) });
            var pic = Picture(l);
            if (pic != null)
                thumb.Children.Add(new Image { Source = pic, Stretch = Stretch.Uniform, Margin = new Thickness(4) });
            else
                thumb.Children.Add(new TextBlock
                {
                    Text = "Лист", FontSize = 24, Foreground = PrivavexForm.Gray2,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                });
            // Album index badge padded to two digits: 3 shows as "03", 12 as "12", 123 as "123".
            thumb.Children.Add(new Border
            {
                Background = Ink, CornerRadius = new CornerRadius(6), Padding = new Thickness(6, 1, 6, 2),
                Margin = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock { Text = l.Index.ToString("00"), Foreground = Brushes.White, FontSize = 10.5, FontWeight = FontWeights.SemiBold }
            });
            if (on)
            {
                // Галочка поверх превью, а не сдвигая заголовок в сторону.
                thumb.Children.Add(new Border
                {
                    Width = 24, Height = 24, CornerRadius = new CornerRadius(12), Background = Accent,
                    Margin = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Child = new TextBlock
                    {
                        Text = "✓", Foreground = Brushes.White, FontSize = 13, FontWeight = FontWeights.SemiBold,
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                    }
                });
            }
            stack.Children.Add(thumb);

            stack.Children.Add(new TextBlock
            {
                Text = l.Title, FontWeight = FontWeights.SemiBold, FontSize = 14, Foreground = Ink,
                TextWrapping = TextWrapping.Wrap
            });
            stack.Children.Add(new TextBlock
            {
                Text = l.Description, Foreground = Gray, FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 0), Height = 32, TextTrimming = TextTrimming.CharacterEllipsis
            });
            var meta = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            meta.Children.Add(Chip(l.FrameText, Light, Gray));
            meta.Children.Add(Chip(Zones(l.Zones.Count), Light, Gray));
            // The sheet name goes through the same BureauSheets.Norm as the names in _existing, so
            // the two match as equal strings.
            if (_existing.Contains(BureauSheets.Norm(l.SheetName)))
                meta.Children.Add(Chip("уже есть в проекте", Accent, Brushes.White));
            stack.Children.Add(meta);

            var card = new Border
            {
                Width = 268, Margin = new Thickness(6), Padding = new Thickness(10),
                Background = Brushes.White, CornerRadius = new CornerRadius(14),
                BorderBrush = on ? Accent : LineBrush, BorderThickness = new Thickness(on ? 2 : 1),
                Cursor = Cursors.Hand,
                Child = stack,
                ToolTip = l.SheetName + "\n" + l.FrameText + "\n\nЗоны листа:\n" + l.ZonesText
            };
            // Hover adds a shadow, and recolours the border only for unticked cards, so a ticked
            // card keeps its thicker accent border after the mouse leaves.
            card.MouseEnter += (s, e) =>
            {
                card.Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 2, Opacity = 0.15 };
                if (!_ticked.Contains(l)) card.BorderBrush = Accent;
            };
            card.MouseLeave += (s, e) =>
            {
                card.Effect = null;
                if (!_ticked.Contains(l)) card.BorderBrush = LineBrush;
            };
            card.MouseLeftButtonDown += (s, e) =>
            {
                // The first click of a double-click has already toggled the card on mouse-up;
                // Finish ignores that and passes only this layout.
                if (e.ClickCount == 2)
                {
                    e.Handled = true;
                    Finish(new List<SheetLayout> { l });
                }
            };
            card.MouseLeftButtonUp += (s, e) =>
            {
                // Guards against the button-up that can follow the double-click after Finish has
                // run.
                if (_done) return;
                // Remove returns false when the layout wasn't ticked, in which case it is added: a
                // toggle.
                if (!_ticked.Remove(l)) _ticked.Add(l);
                Refresh();
            };
            return card;
        }

        /// <summary>
        /// Russian plural for "zone": 1 and 21 give "зона"; 2–4 and 22–24 give "зоны"; 0, 5–20, 25
        /// and 112 give "зон". The n % 100 checks send 11–14 to the "зон" form.
        /// </summary>
        static string Zones(int n)
        {
            return n + (n % 10 == 1 && n % 100 != 11 ? " зона"
                : n % 10 >= 2 && n % 10 <= 4 && (n % 100 < 12 || n % 100 > 14) ? " зоны" : " зон");
        }

        /// <summary>
        /// Small rounded label used for frame, zone count and the "already in project" mark.
        /// </summary>
        static Border Chip(string text, Brush bg, Brush fg)
        {
            return new Border
            {
                Background = bg, CornerRadius = new CornerRadius(6),
                Padding = new Thickness(7, 2, 7, 3), Margin = new Thickness(0, 0, 6, 4),
                Child = new TextBlock { Text = text, Foreground = fg, FontSize = 10.5 }
            };
        }

        /// <summary>
        /// Closing here doesn't go through Finish, so Chosen stays null.
        /// </summary>
        void OnKeyPressed(object s, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) Close();
        }

        /// <summary>
        /// Adds only what the current group and search show and keeps earlier ticks; the HashSet
        /// ignores layouts already ticked.
        /// </summary>
        void SelectVisible(object s, RoutedEventArgs e)
        {
            foreach (var l in Visible()) _ticked.Add(l);
            Refresh();
        }

        /// <summary>
        /// Clears ticks on hidden layouts too, not only the visible ones.
        /// </summary>
        void ClearTicks(object s, RoutedEventArgs e)
        {
            _ticked.Clear();
            Refresh();
        }

        /// <summary>
        /// Every keystroke re-filters and rebuilds all cards; previews come from _pics after their
        /// first load.
        /// </summary>
        void SearchChanged(object s, TextChangedEventArgs e)
        {
            Refresh();
        }

        void CreateClick(object s, RoutedEventArgs e)
        {
            // Filtering _all rather than copying _ticked returns the layouts in album order,
            // whatever order they were ticked in.
            Finish(_all.Where(_ticked.Contains).ToList());
        }

        void CancelClick(object s, RoutedEventArgs e)
        {
            // Like Escape, leaves Chosen null and AutoPlace false.
            Close();
        }

        /// <summary>
        /// Pills first, then cards, then focus on the search box so the user can start typing at
        /// once.
        /// </summary>
        void OnLoaded(object s, RoutedEventArgs e)
        {
            BuildGroups();
            Refresh();
            _search.Focus();
        }
    }
}
