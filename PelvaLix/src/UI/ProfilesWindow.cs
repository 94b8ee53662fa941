/*
 * Shows a WPF window with the finishing-profile catalog as selectable cards grouped by category,
 * with filter pills per group, and hands the user's choice back through Request. The selection is
 * kept in _selected and edited copies in _editedFrom. Each change to either is followed by
 * Refresh, which rebuilds the filters and cards from scratch and restores check states from
 * _selected. Accept packs the selected profiles and two option flags into a ProfilesRequest and
 * closes. Any other way of closing leaves Request null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using PelvaLix.Tools;

namespace PelvaLix.UI {
    /// <summary>Профили из библиотеки отделки: выбираете — плагин создаёт семейства и типы</summary>
    internal sealed class ProfilesWindow : Window {
        /// <summary>Выбор пользователя — после закрытия</summary>
        public ProfilesRequest Request { get; private set; }

        /// <summary>
        /// Survives every Refresh, since cards are recreated and read their IsChecked from here;
        /// cards add and remove entries directly as they are toggled.
        /// </summary>
        readonly HashSet<ProfileDef> _selected = new HashSet<ProfileDef>();
        /// <summary>Правленые копии — и исходные профили, от которых они отредактированы</summary>
        readonly Dictionary<ProfileDef, ProfileDef> _editedFrom = new Dictionary<ProfileDef, ProfileDef>();
        /// <summary>Список с правлеными копиями: каждая идёт сразу после своего исходного профиля</summary>
        List<ProfileDef> WithEdited(IEnumerable<ProfileDef> list) {
            // Copies are looked up by scanning every entry for each source profile, so order among
            // several copies of one source follows the dictionary's enumeration.
            var r = new List<ProfileDef>();
            foreach (var p in list) { r.Add(p); r.AddRange(_editedFrom.Where(kv => kv.Value == p).Select(kv => kv.Key)); }
            return r;
        }

        /// <summary>
        /// A null result from the editor leaves selection and copies untouched. Otherwise the copy
        /// takes the place of the card it was made from in the selection, even when that card was
        /// not selected.
        /// </summary>
        void EditSize(ProfileDef def) {
            var edited = ProfileEditor.Edit(def, this);
            if (edited == null) return;
            // Editing an edited copy maps the new copy to the first copy's source, so all copies
            // group under the catalog profile and not under each other.
            _editedFrom[edited] = _editedFrom.TryGetValue(def, out var source) ? source : def;
            _selected.Remove(def);
            _selected.Add(edited);
            // Rebuilds the cards so the new copy appears right after its source.
            Refresh();
        }

        readonly WrapPanel _cards = new WrapPanel();
        readonly WrapPanel _filters = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        /// <summary>
        /// Footer label with the selection total, kept current by Count.
        /// </summary>
        readonly TextBlock _count = new TextBlock { FontSize = 13, Foreground = PrivavexForm.Gray,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 16, 0) };
        readonly CheckBox _types = new CheckBox { Content = "Сразу создать готовые типы", ToolTip =
            "Типы выступающих и врезанных профилей стен, поручней, импостов, кромок плит, лобовых досок и желобов с уже назначенным профилем",
            IsChecked = true, FontSize = 13, Foreground = PrivavexForm.Ink, VerticalAlignment = VerticalAlignment.Center };
        /// <summary>
        /// Only meaningful together with _types: the handlers in the constructor uncheck and
        /// disable it whenever _types is unchecked.
        /// </summary>
        readonly CheckBox _place = new CheckBox { Content = "Сразу поставить на стены", ToolTip =
            "Плинтусы, карнизы, молдинги, наличники и русты: после загрузки щёлкайте по стороне стены — профиль встанет по всей её длине",
            IsChecked = true, FontSize = 13, Foreground = PrivavexForm.Ink, VerticalAlignment = VerticalAlignment.Center };
        Button _load;
        /// <summary>
        /// Current group filter; null means all groups, with section headers between groups.
        /// </summary>
        string _group;

        public ProfilesWindow() {
            Title = "PelvaLix · Библиотека профилей";
            Width = 1010; Height = 760; MinWidth = 720; MinHeight = 520; WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = PrivavexForm.Light;
            FontFamily = new FontFamily("SF Pro Display, Inter, Segoe UI Variable Display, Segoe UI");
            Icon = ImageHelper.Load("icon32.png");
            // Escape closes without calling Accept, so Request stays null, the same as closing with
            // the button.
            KeyDown += (s, e) => { if (e.Key == Key.Escape) Close(); };

            var head = new StackPanel();
            head.Children.Add(new TextBlock { Text = "PELVALIX · ОТДЕЛКА", FontSize = 11, Foreground = PrivavexForm.Gray2 });
            head.Children.Add(new TextBlock { Text = "Библиотека профилей", FontSize = 26, FontWeight = FontWeights.SemiBold,
                Foreground = PrivavexForm.Light, Margin = new Thickness(0, 12, 0, 0) });
            head.Children.Add(new TextBlock { Text = "Плинтусы, карнизы, молдинги, русты, поручни, импосты, кромки плит, кровля и ступени. Отметьте нужные — плагин создаст семейства и типы.", FontSize = 13,
                Foreground = PrivavexForm.Hex("A1A1A6"), Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap });
            var dark = new Border { Background = Brushes.Black, Padding = new Thickness(28, 18, 28, 22), Child = head };

            // _load must exist before the Refresh at the end of the constructor, because Count
            // enables or disables it.
            _load = Pill("Загрузить в проект", true, Accept);
            _types.Checked += (s, e) => _place.IsEnabled = true;
            // Unchecking types forces placement off; checking again only re-enables the box and
            // leaves it unchecked.
            _types.Unchecked += (s, e) => { _place.IsChecked = false; _place.IsEnabled = false; };
            var footer = new DockPanel { Margin = new Thickness(24, 12, 24, 18), LastChildFill = true };
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            // Close is passed as the action, so this button closes without setting Request.
            actions.Children.Add(_count); actions.Children.Add(Pill("Закрыть", false, Close)); actions.Children.Add(_load);
            DockPanel.SetDock(actions, Dock.Right);
            footer.Children.Add(actions);
            var opts = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _types.Margin = new Thickness(0, 0, 18, 0);
            opts.Children.Add(_types); opts.Children.Add(_place);
            footer.Children.Add(opts);

            var body = new DockPanel { Margin = new Thickness(24, 16, 24, 0) };
            DockPanel.SetDock(_filters, Dock.Top);
            body.Children.Add(_filters);
            // The card panel goes last so it fills the space between the filter row and the
            // footer.
            body.Children.Add(new ScrollViewer { Content = _cards, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

            var root = new DockPanel();
            DockPanel.SetDock(dark, Dock.Top);
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(dark); root.Children.Add(footer); root.Children.Add(body);
            Content = root;
            // Builds the initial filters and cards with no group filter.
            Refresh();
        }

        /// <summary>
        /// Filter pills and the section toggle are rebuilt on every call, since pill counts and the
        /// highlighted pill depend on _group and the edited copies.
        /// </summary>
        void Refresh() {
            _filters.Children.Clear();
            // The total counts edited copies as well, so editing a profile raises both "All" and
            // its group count by one.
            var all = WithEdited(ProfileCatalog.Available());
            _filters.Children.Add(Pill("Все · " + all.Count, _group == null, () => { _group = null; Refresh(); }));
            // Distinct keeps first-appearance order, so the pills follow catalog order. The local
            // copy gives each click handler its own group value.
            foreach (var g in all.Select(p => p.Group).Distinct()) { var group = g;
                var n = all.Count(p => p.Group == group);
                _filters.Children.Add(Pill(group + " · " + n, _group == group, () => { _group = group; Refresh(); })); }
            var shown = all.Where(p => _group == null || p.Group == _group).ToList();

            _cards.Children.Clear();
            string lastGroup = null;
            foreach (var def in shown) {
                // A header is emitted whenever the group changes from the previous card, so a
                // group whose profiles are not contiguous gets a header at each run.
                if (_group == null && def.Group != lastGroup) {
                    lastGroup = def.Group;
                    // Width 930 makes the header take a whole row in the WrapPanel, pushing the
                    // following cards onto a new line.
                    _cards.Children.Add(new TextBlock { Text = def.Group, FontSize = 16, FontWeight = FontWeights.SemiBold,
                        Foreground = PrivavexForm.Ink, Width = 930, Margin = new Thickness(6, 10, 0, 4) });
                }
                _cards.Children.Add(Card(def));
            }
            // All returns true for an empty list, so a section with no cards offers "clear" rather
            // than "select all".
            var toggleSection = new Button { Content = shown.All(_selected.Contains) ? "Снять выбор в разделе" : "Выбрать весь раздел",
                Style = PrivavexForm.PillStyle("FFFFFF", "E8E8ED", "1D1D1F", 0, false), Margin = new Thickness(0, 0, 8, 8) };
            toggleSection.Click += (s, e) => {
                // Works on the visible cards only, so the selection in other groups is kept.
                // Refresh afterwards redraws check marks and flips the label.
                if (shown.All(_selected.Contains)) foreach (var p in shown) _selected.Remove(p);
                else foreach (var p in shown) _selected.Add(p);
                Refresh();
            };
            _filters.Children.Add(toggleSection);
            Count();
        }

        void Count() {
            // Loading is allowed only with at least one profile selected.
            _count.Text = _selected.Count == 0 ? "Ничего не выбрано" : "Выбрано: " + _selected.Count;
            _load.IsEnabled = _selected.Count > 0;
        }

        void Accept() {
            Request = new ProfilesRequest {
                Profiles = WithEdited(ProfileCatalog.All).Where(p => _selected.Contains(p)).ToList(),
                CreateTypes = _types.IsChecked == true,
                PlaceOnWalls = _place.IsChecked == true
            };
            Close();
        }

        ToggleButton Card(ProfileDef def) {
            var label = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            label.Children.Add(new TextBlock { Text = def.Name, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                Foreground = PrivavexForm.Ink, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
            // For example, a composite of three parts shows its size followed by "· 3 дет.".
            label.Children.Add(new TextBlock { Text = def.Size + " мм" + (def.IsComposite ? " · " + def.Parts.Count + " дет." : ""), FontSize = 11.5,
                Foreground = PrivavexForm.Gray, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 2, 0, 0) });

            var col = new StackPanel();
            col.Children.Add(Preview(def, 126, 84));
            col.Children.Add(label);
            var edit = new Button { Content = "✎", ToolTip = "Изменить размеры…",
                Style = PrivavexForm.PillStyle("F5F5F7", "E8E8ED", "1D1D1F", 24, true),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
            // Marking the click handled keeps it from bubbling further to the card, so the pencil
            // edits without toggling the card.
            edit.Click += (s, e) => { e.Handled = true; EditSize(def); };
            var inner = new Grid();
            inner.Children.Add(col); inner.Children.Add(edit);
            var item = new ToggleButton {
                Content = inner, Style = CardStyle(),
                IsChecked = _selected.Contains(def),
                Width = 148, Height = 168, Margin = new Thickness(4),
                ToolTip = def.Title + " мм · " + def.Group + Parts(def)
            };
            // Only Count runs here, not Refresh, so the section toggle label keeps its text until
            // the next rebuild.
            item.Checked += (s, e) => { _selected.Add(def); Count(); };
            item.Unchecked += (s, e) => { _selected.Remove(def); Count(); };
            var editItem = new MenuItem { Header = "Изменить размеры…" };
            editItem.Click += (s, e) => EditSize(def);
            item.ContextMenu = new ContextMenu();
            item.ContextMenu.Items.Add(editItem);
            return item;
        }

        /// <summary>
        /// Tooltip tail for composites: the optional About text, then each part's role. A Reveal
        /// part is tagged as an inset, and other parts get a material name unless Mat is 0. Simple
        /// profiles add nothing.
        /// </summary>
        static string Parts(ProfileDef def) => def.IsComposite
            ? (def.About != null ? "\n" + def.About : "") + "\nДетали: " + string.Join(", ", def.Parts.Select(p =>
                p.Role + (p.Kind == ProfileKind.Reveal ? " (врезка)" : p.Mat == 0 ? "" : " — " + ProfileComposites.MatName(p.Mat))))
            : "";

        /// <summary>Разрез профиля, отмасштабированный в превью (ось Y вверх).
        /// Сложный профиль — несколько контуров: детали в разном цвете — наглядно, из чего он собран</summary>
        internal static FrameworkElement Preview(ProfileDef def, double width, double height) {
            // Each piece's outline is sampled into a point loop, keeping kind and material for
            // colouring. The bounds use every point of every piece, so a composite is scaled as
            // one drawing.
            var parts = ProfileComposites.Pieces(def).Select(p => (p.Shape.Sample(), p.Kind, p.Mat)).ToList();
            var all = parts.SelectMany(p => p.Item1).ToList();
            // Including 0 in the bounds keeps the symmetry axis x = 0 inside the frame even when
            // the whole profile lies to one side.
            double minX = Math.Min(0, all.Min(p => p.Item1)), maxX = Math.Max(0, all.Max(p => p.Item1));
            double minY = Math.Min(0, all.Min(p => p.Item2)), maxY = Math.Max(0, all.Max(p => p.Item2));
            // Leaves 8 px horizontal and 6 px vertical margin per side, and Max(1, …) guards
            // against a zero extent. Example: width 126, height 84, x in 0..20 and y in 0..40
            // gives scale = min(110/20, 72/40) = 1.8.
            double scale = Math.Min((width - 16) / Math.Max(1, maxX - minX), (height - 12) / Math.Max(1, maxY - minY));
            // Centres the drawing. In that example ox = (126 − 36)/2 − 0 = 45 and oy = (84 − 72)/2
            // + 40·1.8 = 78, so P(0,40) = (45, 6) and P(0,0) = (45, 78). The minus sign in P flips
            // Y so it points up.
            double ox = (width - (maxX - minX) * scale) / 2 - minX * scale;
            double oy = (height - (maxY - minY) * scale) / 2 + maxY * scale;
            Point P(double x, double y) => new Point(ox + x * scale, oy - y * scale);

            var canvas = new Canvas { Width = width, Height = height, ClipToBounds = true };
            var axis0 = P(0, maxY); var axis1 = P(0, minY);     // ось симметрии
            // The axis takes only its X from the transform; its Y runs almost the full canvas
            // height regardless of the profile's extent.
            canvas.Children.Add(new Line { X1 = axis0.X, X2 = axis1.X, Y1 = 2, Y2 = height - 2,
                Stroke = PrivavexForm.Hex("C9C9CF"), StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 3, 3 } });
            foreach (var (loop, kind, mat) in parts) {
                var fig = new PathFigure { StartPoint = P(loop[0].Item1, loop[0].Item2), IsClosed = true, IsFilled = true };
                foreach (var pt in loop.Skip(1)) fig.Segments.Add(new LineSegment(P(pt.Item1, pt.Item2), true));
                var geo = new PathGeometry(); geo.Figures.Add(fig);
                // Reveal pieces are cut out of the wall, so they are drawn white with a dark
                // outline over the other pieces.
                bool cut = kind == ProfileKind.Reveal;
                var fill = cut ? Brushes.White : PrivavexForm.Hex(ProfileComposites.Hex(mat));
                var stroke = cut ? PrivavexForm.Hex("1D1D1F")
                    : mat == PartMat.Diffuser ? PrivavexForm.Hex("9A9AA0")            // рассеиватель — светло-серый контур
                    : mat == PartMat.Led ? PrivavexForm.Hex("C98F12")
                    : mat == PartMat.Metal ? PrivavexForm.Hex("5A5D63") : fill;       // алюминий — серый контур
                // The glow is added before the LED path, so it is drawn underneath it.
                if (mat == PartMat.Led) canvas.Children.Add(ProfileSizeDialog.Glow(loop, (a, b) => P(a, b), 24));
                canvas.Children.Add(new System.Windows.Shapes.Path {
                    Data = geo, Fill = fill, Stroke = stroke,
                    StrokeThickness = cut ? 0.9 : mat == 0 ? 1 : 0.7,
                    StrokeLineJoin = PenLineJoin.Round
                });
            }
            return new Border { Background = PrivavexForm.Light, CornerRadius = new CornerRadius(10), Child = canvas,
                HorizontalAlignment = HorizontalAlignment.Center };
        }

        static Style _card;
        /// <summary>
        /// Parsed once and then shared by every card in every window. When checked, the template
        /// draws a blue border and shows the round check mark in the top right corner.
        /// </summary>
        static Style CardStyle() => _card ?? (_card = (Style)XamlReader.Parse(@"<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
            xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ToggleButton'>
            <Setter Property='Cursor' Value='Hand'/>
            <Setter Property='Template'><Setter.Value>
              <ControlTemplate TargetType='ToggleButton'>
                <Grid>
                  <Border x:Name='Bd' Background='White' CornerRadius='14' BorderBrush='Transparent'
                          BorderThickness='2' Padding='9,9,9,8'><ContentPresenter/></Border>
                  <Border x:Name='Mark' Width='20' Height='20' CornerRadius='10' Background='#0071E3'
                          HorizontalAlignment='Right' VerticalAlignment='Top' Margin='0,8,8,0' Visibility='Collapsed'>
                    <Path Data='M5,10.5 L8.5,14 L15,6.5' Stroke='White' StrokeThickness='2'
                          StrokeStartLineCap='Round' StrokeEndLineCap='Round' StrokeLineJoin='Round'/>
                  </Border>
                </Grid>
                <ControlTemplate.Triggers>
                  <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Bd' Property='BorderBrush' Value='#D2D2D7'/></Trigger>
                  <Trigger Property='IsChecked' Value='True'><Setter TargetName='Bd' Property='BorderBrush' Value='#0071E3'/>
                    <Setter TargetName='Mark' Property='Visibility' Value='Visible'/></Trigger>
                </ControlTemplate.Triggers>
              </ControlTemplate>
            </Setter.Value></Setter>
          </Style>"));

        /// <summary>
        /// Primary pills are blue with white text, the rest are white. The right and bottom margins
        /// space them out when they wrap in a WrapPanel.
        /// </summary>
        static Button Pill(string text, bool primary, Action action) {
            var b = new Button { Content = text,
                Style = primary ? PrivavexForm.PillStyle("0071E3", "0077ED", "FFFFFF", 0, false)
                                : PrivavexForm.PillStyle("FFFFFF", "E8E8ED", "1D1D1F", 0, false),
                Margin = new Thickness(0, 0, 8, 8) };
            b.Click += (s, e) => action();
            return b;
        }
    }
}
