/*
 * Builds a borderless dialog with rounded corners. The constructor lays out a black banner that
 * also serves as the drag area and holds a close button, a white body, a button row and a status
 * line, all inside a shadowed card. Callers then add fields through the public Add methods, which
 * place labelled controls into the body in call order and return the control, or a getter for
 * swatches, so values can be read later. Button and text-box styles are parsed from XAML strings
 * and cached in static fields shared by every instance. The colour helpers turn six-hex-digit
 * strings into WPF brushes or Revit colours.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace PelvaLix.UI
{
    /// <summary>Native Mac-style dialog. Build it with Add* helpers, then Show().</summary>
    public class PrivavexForm : Window
    {
        /// <summary>
        /// Shared static brushes, built once per process through Hex, so each string must be six
        /// bare hex digits with no '#'.
        /// </summary>
        public static readonly Brush Ink = Hex("1D1D1F");
        public static readonly Brush Gray = Hex("6E6E73");
        public static readonly Brush Gray2 = Hex("86868B");
        public static readonly Brush Light = Hex("F5F5F7");
        public static readonly Brush Line = Hex("D2D2D7");
        public static readonly Brush Blue = Hex("0071E3");

        private readonly StackPanel _body;
        private readonly WrapPanel _buttons;
        private readonly TextBlock _status;
        /// <summary>
        /// TextBox style parsed lazily on the first FieldStyle call, then reused by every text box
        /// in every instance.
        /// </summary>
        private static Style _field;
        /// <summary>
        /// Parsed button styles keyed by the concatenated PillStyle arguments, so a repeated
        /// parameter set reuses one Style.
        /// </summary>
        private static readonly Dictionary<string, Style> _pills = new Dictionary<string, Style>();

        /// <summary>
        /// The width covers the whole window, including the 16-unit transparent margin on each side
        /// of the card; SizeToContent sets the height from the content.
        /// </summary>
        public PrivavexForm(string kicker, string title, string subtitle, double width = 560)
        {
            Title = title + " — PelvaLix";
            Width = width;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStyle = WindowStyle.None;
            // WPF allows AllowsTransparency only with WindowStyle.None. The transparent background
            // lets the rounded card and its shadow show with no rectangle behind them.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            FontFamily = new FontFamily("SF Pro Display, Inter, Segoe UI Variable Display, Segoe UI");
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            // With no native title bar, Escape and the banner's close button are the built-in ways
            // to close.
            KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };

            // A round pill of size 28 gets CornerRadius 14, which makes a 28x28 circle.
            var closeStyle = PillStyle("1F1F21", "333336", "A1A1A6", 28, round: true);
            var closeBtn = new Button { Style = closeStyle, Content = "✕", ToolTip = "Закрыть" };
            closeBtn.Click += (s, e) => Close();
            closeBtn.HorizontalAlignment = HorizontalAlignment.Right;
            closeBtn.VerticalAlignment = VerticalAlignment.Top;

            // The dark banner is the title bar: dragging it moves the window,
            // because the borderless window has no native title bar at all.
            var banner = new StackPanel();
            banner.Children.Add(new TextBlock
            {
                Text = "PELVALIX · " + kicker.ToUpperInvariant(),
                FontSize = 11, Foreground = Gray2
            });
            // The right margin of 40 keeps wrapped title text clear of the 28-wide close button in
            // the same grid cell.
            banner.Children.Add(new TextBlock
            {
                Text = title, FontSize = 26, FontWeight = FontWeights.SemiBold, Foreground = Light,
                Margin = new Thickness(0, 14, 40, 0), TextWrapping = TextWrapping.Wrap
            });
            // The subtitle row is added only when text is given, so the banner is shorter without
            // it.
            if (!string.IsNullOrEmpty(subtitle))
                banner.Children.Add(new TextBlock
                {
                    Text = subtitle, FontSize = 13, Foreground = Hex("A1A1A6"),
                    Margin = new Thickness(0, 4, 40, 0), TextWrapping = TextWrapping.Wrap
                });
            var bannerGrid = new Grid();
            bannerGrid.Children.Add(banner);
            // Both children share the single cell; the close button is added last, so it draws on
            // top and sits top-right over the text.
            bannerGrid.Children.Add(closeBtn);
            var top = new Border
            {
                Background = Brushes.Black, CornerRadius = new CornerRadius(26, 26, 0, 0),
                Padding = new Thickness(32, 20, 20, 26), Child = bannerGrid
            };
            // DragMove throws unless the left button is down, so the check guards it.
            top.MouseLeftButtonDown += (s, e) => { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); };

            // _body receives the Add* fields in call order, and _buttons sits below it, so buttons
            // always appear under all fields whatever the call order.
            _body = new StackPanel();
            _buttons = new WrapPanel { Margin = new Thickness(0, 20, 0, 0) };
            var light = new StackPanel();
            light.Children.Add(_body);
            light.Children.Add(_buttons);
            var bottom = new Border
            {
                Background = Brushes.White, CornerRadius = new CornerRadius(22), Margin = new Thickness(22, 22, 22, 0),
                Padding = new Thickness(22), Child = light
            };

            // The status starts as a single space so the line keeps its height before any message
            // is set.
            _status = new TextBlock
            {
                FontSize = 12, Foreground = Blue, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(30, 12, 30, 22), Text = " "
            };

            var inner = new StackPanel();
            inner.Children.Add(top);
            inner.Children.Add(bottom);
            inner.Children.Add(_status);

            // A little margin around the card leaves room for the shadow
            // inside the transparent window.
            var card = new Border
            {
                Margin = new Thickness(16), CornerRadius = new CornerRadius(26), Background = Light,
                ClipToBounds = true,
                Effect = new DropShadowEffect { BlurRadius = 28, ShadowDepth = 6, Opacity = 0.28, Color = Colors.Black },
                Child = inner
            };
            Content = card;
        }

        /// <summary>Gray explanatory paragraph shown at the top of the body.</summary>
        public void AddNote(string text)
        {
            _body.Children.Add(new TextBlock
            {
                Text = text, FontSize = 12, Foreground = Gray, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 0, 0, 14)
            });
        }

        public TextBox AddText(string label, string value = "")
        {
            // Every text box shares the one cached field style.
            var box = new TextBox { Style = FieldStyle(), Text = value };
            AddLabeled(label, box);
            return box;
        }

        public ComboBox AddCombo(string label, IEnumerable<string> items, int selected = 0)
        {
            var combo = new ComboBox { FontSize = 14, Height = 34, Padding = new Thickness(10, 6, 10, 6) };
            foreach (var item in items) combo.Items.Add(item);
            // The requested index is clamped to the last item: selected 5 with 3 items selects
            // index 2. With no items nothing is selected.
            if (combo.Items.Count > 0) combo.SelectedIndex = System.Math.Min(selected, combo.Items.Count - 1);
            AddLabeled(label, combo);
            return combo;
        }

        public CheckBox AddCheck(string text, bool value = false)
        {
            var check = new CheckBox
            {
                Content = text, IsChecked = value, FontSize = 13, Foreground = Ink,
                Margin = new Thickness(2, 0, 0, 12)
            };
            // The check box goes straight into the body with no label panel; its own Content
            // carries the text.
            _body.Children.Add(check);
            return check;
        }

        /// <summary>
        /// Places two labelled boxes side by side, left then right, in the returned tuple. The
        /// columns are star, fixed 16, star, so each box gets half of the width that remains after
        /// the gap.
        /// </summary>
        public (TextBox, TextBox) AddTextPair(string label1, string value1, string label2, string value2)
        {
            var t1 = new TextBox { Style = FieldStyle(), Text = value1 };
            var t2 = new TextBox { Style = FieldStyle(), Text = value2 };
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var left = Labeled(label1, t1);
            var right = Labeled(label2, t2);
            // The left panel stays in the default column 0, and the 16-unit column between them is
            // the gap.
            Grid.SetColumn(right, 2);
            grid.Children.Add(left);
            grid.Children.Add(right);
            _body.Children.Add(grid);
            return (t1, t2);
        }

        /// <summary>
        /// The list is returned empty for the caller to fill.
        /// </summary>
        public ListBox AddPreview(string label, double height = 180)
        {
            var list = new ListBox
            {
                Height = height, FontSize = 12, Foreground = Ink, Background = Light,
                BorderThickness = new Thickness(0), Padding = new Thickness(6)
            };
            AddLabeled(label, list);
            return list;
        }

        /// <summary>Row of colour dots; a null entry is "don't change" (struck through).</summary>
        public System.Func<string> AddSwatches(string label, string[] colors, string initial)
        {
            // current is shared by the click handlers and the returned getter, so the getter
            // always sees the latest click.
            string current = initial;
            var row = new WrapPanel();
            var dots = new List<Border>();
            foreach (var c in colors)
            {
                // Only the dot equal to initial gets the blue border; a null initial matches the
                // null entry. If initial matches no entry, no dot is highlighted, but the getter
                // still returns initial until a click.
                var dot = new Border
                {
                    Width = 26, Height = 26, CornerRadius = new CornerRadius(13), Margin = new Thickness(0, 0, 8, 6),
                    BorderThickness = new Thickness(2), Cursor = System.Windows.Input.Cursors.Hand,
                    BorderBrush = c == initial ? Blue : Line,
                    Background = c == null ? Brushes.White : Hex(c),
                    ToolTip = c == null ? "Не менять" : "#" + c
                };
                if (c == null)
                {
                    // The diagonal from (5,17) to (17,5) crosses the dot's inner area, about 22
                    // wide inside the 2-unit border, as a strike mark.
                    var line = new System.Windows.Shapes.Line
                    {
                        X1 = 5, Y1 = 17, X2 = 17, Y2 = 5,
                        Stroke = Hex("C73A28"), StrokeThickness = 1.5
                    };
                    dot.Child = line;
                }
                string captured = c;
                dot.MouseLeftButtonUp += (s, e) =>
                {
                    // dots is complete by the time any click happens, so every border is reset
                    // before the clicked one turns blue.
                    foreach (var d in dots) d.BorderBrush = Line;
                    dot.BorderBrush = Blue;
                    current = captured;
                };
                dots.Add(dot);
                row.Children.Add(dot);
            }
            AddLabeled(label, row);
            // The getter can return null when the struck-through dot is chosen.
            return () => current;
        }

        public Button AddPrimary(string text, System.Action onClick) => AddButton(text, onClick, true);
        public Button AddSecondary(string text, System.Action onClick) => AddButton(text, onClick, false);

        /// <summary>
        /// Primary and secondary buttons each resolve to one cached non-round style; size 0 is
        /// ignored when round is false.
        /// </summary>
        private Button AddButton(string text, System.Action onClick, bool primary)
        {
            var btn = new Button
            {
                Content = text, Style = primary
                    ? PillStyle("0071E3", "0077ED", "FFFFFF", 0, false)
                    : PillStyle("F5F5F7", "E8E8ED", "1D1D1F", 0, false),
                Margin = new Thickness(0, 0, 10, 8)
            };
            btn.Click += (s, e) =>
            {
                // An exception from the caller's action is caught and shown on the status line, so
                // it does not leave the handler and the window stays open.
                try { onClick(); }
                catch (System.Exception ex) { SetStatus("Ошибка: " + ex.Message); }
            };
            _buttons.Children.Add(btn);
            return btn;
        }

        /// <summary>Updates the result line at the bottom.</summary>
        public void SetStatus(string text)
        {
            // Null or empty text falls back to a single space, which keeps the status line's
            // height.
            _status.Text = string.IsNullOrEmpty(text) ? " " : text;
        }

        // ---- internals --------------------------------------------------

        private void AddLabeled(string label, FrameworkElement control)
        {
            var panel = Labeled(label, control);
            // Each labelled block gets 14 units below it; AddTextPair puts that margin on its grid
            // instead.
            panel.Margin = new Thickness(0, 0, 0, 14);
            _body.Children.Add(panel);
        }

        private static StackPanel Labeled(string label, FrameworkElement control)
        {
            var panel = new StackPanel();
            // A null or empty label leaves the control alone in the panel.
            if (!string.IsNullOrEmpty(label))
                panel.Children.Add(new TextBlock
                {
                    Text = label, FontSize = 12, Foreground = Gray, Margin = new Thickness(2, 0, 0, 6)
                });
            panel.Children.Add(control);
            return panel;
        }

        private static Style FieldStyle()
        {
            if (_field != null) return _field;
            // The ScrollViewer named PART_ContentHost is the template part a TextBox uses to host
            // its editable text; the Border around it gives the rounded, filled look.
            _field = (Style)XamlReader.Parse(
                "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='TextBox'>" +
                "<Setter Property='FontSize' Value='14'/><Setter Property='Foreground' Value='#1D1D1F'/>" +
                "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='TextBox'>" +
                "<Border Background='#F5F5F7' CornerRadius='12' Padding='12,8'>" +
                "<ScrollViewer x:Name='PART_ContentHost' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'/></Border>" +
                "</ControlTemplate></Setter.Value></Setter></Style>");
            return _field;
        }

        private static Style PillStyle(string bg, string hover, string fg, int size, bool round)
        {
            // Builds a button Style from XAML markup and caches it by its parameters.
            string key = bg + hover + fg + size + round;
            // The key concatenates the raw arguments: blue primary gives
            // "0071E30077EDFFFFFF0False".
            if (_pills.TryGetValue(key, out Style cached)) return cached;

            // A round style uses a fixed square with CornerRadius size/2, using integer division,
            // so 28 gives 14 and a circle. Otherwise the border sizes to its content with 18,9
            // padding.
            string padding = round
                ? $"<Border x:Name='Bd' Width='{size}' Height='{size}' CornerRadius='{size / 2}' Background='#{bg}'>"
                : "<Border x:Name='Bd' Background='#" + bg + "' CornerRadius='10' Padding='18,9'>";
            // The trigger switches the Border named Bd to the hover colour while the mouse is over
            // it. The font size is 11 for round buttons and 13 otherwise.
            var style = (Style)XamlReader.Parse(
                "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
                "<Setter Property='Cursor' Value='Hand'/><Setter Property='Template'><Setter.Value>" +
                "<ControlTemplate TargetType='Button'>" +
                padding +
                $"<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center' " +
                $"TextElement.Foreground='#{fg}' TextElement.FontSize='{(round ? 11 : 13)}'/>" +
                "</Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'>" +
                "<Setter TargetName='Bd' Property='Background' Value='#" + hover + "'/></Trigger>" +
                "</ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");
            _pills[key] = style;
            return style;
        }

        /// <summary>
        /// Reads the first six characters as red, green and blue pairs in base 16 and ignores any
        /// characters after them; "A1A1A6" gives bytes 0xA1, 0xA1, 0xA6 with full opacity.
        /// </summary>
        public static SolidColorBrush Hex(string hex)
        {
            return new SolidColorBrush(Color.FromRgb(
                System.Convert.ToByte(hex.Substring(0, 2), 16),
                System.Convert.ToByte(hex.Substring(2, 2), 16),
                System.Convert.ToByte(hex.Substring(4, 2), 16)));
        }

        /// <summary>"1d1d1f" → Revit colour; a null string returns null.</summary>
        public static Autodesk.Revit.DB.Color ToRevit(string hex)
        {
            // Null passes through as null, so a null swatch result can be converted without a
            // check; other input parses the same way as Hex.
            if (hex == null) return null;
            return new Autodesk.Revit.DB.Color(
                System.Convert.ToByte(hex.Substring(0, 2), 16),
                System.Convert.ToByte(hex.Substring(2, 2), 16),
                System.Convert.ToByte(hex.Substring(4, 2), 16));
        }
    }
}
