/*
 * Builds a borderless, rounded WPF dialog in code. The constructor lays out a black title bar, a
 * white body card and a status line. The Add* methods then append labelled inputs to the body in
 * call order and return each control, so the caller can read its value later. Action buttons go
 * into a separate wrap panel below the inputs. Any exception thrown by their handlers is caught
 * and shown in the status line instead of escaping the click. Colours come from six-digit hex
 * strings, and button and text-box looks come from XAML styles that are parsed once and cached in
 * static fields shared by every form.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;


namespace PelvaLix.UI;

/// <summary>
/// Window whose whole visual tree is built in the constructor. Callers keep the controls returned
/// by the Add* methods and read their values inside the button actions.
/// </summary>
public class PrivavexForm : Window
{
    // Apple‑минимализм.
    public static readonly Brush Ink = Hex("1D1D1F"), Gray = Hex("6E6E73"), Gray2 = Hex("86868B"),
                                 Light = Hex("F5F5F7"), Line = Hex("D2D2D7"), Blue = Hex("0071E3");

    // Стили кнопок кешируются по (фон+ховер+текст+размер+форма) — без этого на окне
    // с длинным списком (элементы panels = сотни) Parse и аллокация идут на каждую строку.
    private static readonly Dictionary<string, Style> _pills = new();

    /// <summary>
    /// Receives every input row (notes, fields, sliders, lists), so rows appear top to bottom in
    /// the order the Add* methods are called.
    /// </summary>
    private readonly StackPanel _body;
    /// <summary>
    /// Holds only the buttons from AddPrimary and AddSecondary. It sits after _body, so buttons
    /// stay below every input whenever they are added.
    /// </summary>
    private readonly WrapPanel _buttons;
    /// <summary>
    /// Status line under the white card, written only through SetStatus and by the button error
    /// handler.
    /// </summary>
    private readonly TextBlock _status;

    public PrivavexForm(string kicker, string title, string subtitle, double width = 560)
    {
        // The title passed in also becomes the large heading below, so the same text appears in
        // both places.
        Title = title + " — PelvaLix";
        Width = width;
        // Width is fixed by the caller and height follows the content, so each added row grows the
        // window downward.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStyle = WindowStyle.None;                // без штатной рамки: иначе слева и справа двойные углы
                                                       // (стекло округлено оконным регионом, рамка — прямая)
        AllowsTransparency = true;
        // With AllowsTransparency on, this transparent background lets the rounded outer Border
        // set the visible shape. WPF accepts AllowsTransparency only together with
        // WindowStyle.None, which is why that line comes first.
        Background = Brushes.Transparent;
        FontFamily = new FontFamily("SF Pro Display, Inter, Segoe UI Variable Display, Segoe UI");
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        // Escape closes the window the same way the ✕ button does, and neither path runs any
        // caller action.
        KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };

        // Round 28-pixel pill, so its template gets CornerRadius 14 and a font size of 11.
        var close = new Button { Style = PillStyle("1F1F21", "333336", "A1A1A6", 28, round: true), Content = "✕",
                                 ToolTip = "Закрыть" };
        close.Click += (s, e) => Close();
        close.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        close.VerticalAlignment = System.Windows.VerticalAlignment.Top;

        var head = new StackPanel();
        // kicker must not be null, because ToUpperInvariant is called on it unconditionally.
        head.Children.Add(new TextBlock { Text = "PELVALIX · " + kicker.ToUpperInvariant(),
                                          FontSize = 11, Foreground = Gray2 });
        // The right margin of 40 keeps wrapped title text clear of the close button, which shares
        // the same grid cell.
        head.Children.Add(new TextBlock { Text = title, FontSize = 26, FontWeight = FontWeights.SemiBold,
                                          Foreground = Light, Margin = new Thickness(0, 14, 40, 0), TextWrapping = TextWrapping.Wrap });
        // Subtitle is optional. A null or empty value adds no row, so the title bar stays shorter.
        if (!string.IsNullOrEmpty(subtitle))
            head.Children.Add(new TextBlock { Text = subtitle, FontSize = 13, Foreground = Hex("A1A1A6"),
                                              Margin = new Thickness(0, 4, 40, 0), TextWrapping = TextWrapping.Wrap });
        var top = new Grid();
        // Both children sit in the single default cell of the Grid. The close button overlays the
        // heading, pinned top-right by its alignment.
        top.Children.Add(head); top.Children.Add(close);
        // Only the top corners are rounded, at 26, to match the outer Border. The lower edge meets
        // the light background flat.
        var titlebar = new Border { Background = Brushes.Black,
                                    CornerRadius = new CornerRadius(26, 26, 0, 0),
                                    Padding = new Thickness(32, 20, 20, 26), Child = top };
        // DragMove is called only while the left button is actually pressed, since WPF throws if
        // it is called otherwise. Dragging the title bar is the only way to move this frameless
        // window.
        titlebar.MouseLeftButtonDown += (s, e) => { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); };

        // _body and _buttons are created here and fixed for the window's life. Every Add* call
        // appends to these two panels.
        _body = new StackPanel();
        _buttons = new WrapPanel { Margin = new Thickness(0, 20, 0, 0) };
        var body = new StackPanel();
        body.Children.Add(_body);
        body.Children.Add(_buttons);

        var content = new Border { Background = Brushes.White, CornerRadius = new CornerRadius(22),
                                   Margin = new Thickness(22, 22, 22, 0), Padding = new Thickness(22), Child = body };

        // Starts as a single space, not empty, so the line keeps one line of height before any
        // message arrives.
        _status = new TextBlock { FontSize = 12, Foreground = Blue, TextWrapping = TextWrapping.Wrap,
                                  Margin = new Thickness(30, 12, 30, 22), Text = " " };

        var stack = new StackPanel();
        stack.Children.Add(titlebar);
        stack.Children.Add(content);
        stack.Children.Add(_status);

        // Мягкая тень — отделить окно от рабочей области Revit; поля под тень.
        Content = new Border { Margin = new Thickness(16), CornerRadius = new CornerRadius(26),
                               Background = Light, ClipToBounds = true,
                               Effect = new DropShadowEffect { BlurRadius = 28, ShadowDepth = 6, Opacity = 0.28,
                                                               Color = Colors.Black },
                               Child = stack };
    }

    // ------------------- построение формы

    public void AddNote(string text) =>
        _body.Children.Add(new TextBlock { Text = text, FontSize = 12, Foreground = Gray, TextWrapping = TextWrapping.Wrap,
                                           Margin = new Thickness(2, 0, 0, 14) });

    public TextBox AddText(string label, string value = "")
    {
        var box = new TextBox { Text = value, Style = FieldStyle() };
        AddLabeled(label, box);
        return box;
    }

    public ComboBox AddCombo(string label, IEnumerable<string> items, int selected = 0)
    {
        var box = new ComboBox { FontSize = 14, Height = 34, Padding = new Thickness(10, 6, 10, 6) };
        foreach (var i in items) box.Items.Add(i);
        // An index past the end is clamped to the last item: selected 5 with 3 items selects index
        // 2. An empty list leaves nothing selected.
        if (box.Items.Count > 0) box.SelectedIndex = Math.Min(selected, box.Items.Count - 1);
        AddLabeled(label, box);
        return box;
    }

    public Slider AddSlider(string label, double min, double max, double value, Func<double, string> format)
    {
        var slider = new Slider { Minimum = min, Maximum = max, Value = value, IsMoveToPointEnabled = true,
                                  Margin = new Thickness(0, 4, 0, 0) };
        // format is called once now for the initial caption and again on every ValueChanged. For
        // example, label "Ширина" and value 3 show as "Ширина  ·  " followed by format(3).
        var caption = new TextBlock { FontSize = 12, Foreground = Gray, Text = label + "  ·  " + format(value) };
        // The lambda captures caption and label, so each slider updates only its own caption.
        slider.ValueChanged += (s, e) => caption.Text = label + "  ·  " + format(e.NewValue);
        var box = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        box.Children.Add(caption); box.Children.Add(slider);
        _body.Children.Add(box);
        return slider;
    }

    public void AddCustom(string label, FrameworkElement control) => AddLabeled(label, control);

    public CheckBox AddCheck(string text, bool value = false)
    {
        var check = new CheckBox { Content = text, IsChecked = value, FontSize = 13, Foreground = Ink,
                                   Margin = new Thickness(2, 0, 0, 12) };
        _body.Children.Add(check);
        return check;
    }

    public (TextBox, TextBox) AddTextPair(string label1, string value1, string label2, string value2)
    {
        var a = new TextBox { Text = value1, Style = FieldStyle() };
        var b = new TextBox { Text = value2, Style = FieldStyle() };
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 14) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // Both halves use the same Labeled helper as single fields. The right half goes to column
        // 2, past the fixed 16-pixel gap, and the left half stays in column 0 by default.
        var left = Labeled(label1, a); var right = Labeled(label2, b);
        Grid.SetColumn(right, 2);
        grid.Children.Add(left); grid.Children.Add(right);
        _body.Children.Add(grid);
        return (a, b);
    }

    public ListBox AddPreview(string label, double height = 180)
    {
        var list = new ListBox { Height = height, FontSize = 12, Foreground = Ink, Background = Light,
                                 BorderThickness = new Thickness(0), Padding = new Thickness(6) };
        AddLabeled(label, list);
        return list;
    }

    // Круглые цветовые кружки для выбора палитры — только цвет, без надписей. null = «не менять».
    public Func<string> AddSwatches(string label, string[] colors, string initial = null)
    {
        // current lives in the closure shared by the click handlers and the returned Func. The
        // caller reads the latest choice by invoking that Func at any later time.
        string current = initial;
        var wrap = new WrapPanel();
        var dots = new List<Border>();
        foreach (var hex in colors)
        {
            var dot = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                                   Margin = new Thickness(0, 0, 8, 6), BorderThickness = new Thickness(2),
                                   Cursor = System.Windows.Input.Cursors.Hand,
                                   BorderBrush = hex == initial ? Blue : Line,
                                   Background = hex == null ? Brushes.White : Hex(hex),
                                   ToolTip = hex == null ? "Не менять" : "#" + hex };
            // A null entry in colors is a valid swatch. It returns null when chosen, which ToRevit
            // also maps to null.
            if (hex == null)                                  // «Не менять» — белый кружок с красным слэшем
                dot.Child = new System.Windows.Shapes.Line { X1 = 5, Y1 = 17, X2 = 17, Y2 = 5,
                                                              Stroke = Hex("C73A28"), StrokeThickness = 1.5 };
            // Copies the loop value for the handler, so each dot reports its own colour.
            var captured = hex;
            dot.MouseLeftButtonUp += (s, e) =>
            {
                // Clears the highlight from every dot before marking the clicked one, so exactly
                // one blue ring shows after any click.
                foreach (var d in dots) d.BorderBrush = Line;
                dot.BorderBrush = Blue;
                current = captured;
            };
            dots.Add(dot);
            wrap.Children.Add(dot);
        }
        AddLabeled(label, wrap);
        // Returns a reader, not a value: the result is initial until a dot is clicked.
        return () => current;
    }

    // Мультилайн-поле: скрипты, списки путей — одной строкой в TextBox не влезает.
    public TextBox AddMemo(string label, string value = "", double height = 170)
    {
        // No wrapping, with both scroll bars on Auto, so long script lines or paths keep their
        // line breaks and scroll sideways.
        var box = new TextBox { Text = value, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap,
                                Height = height, FontSize = 13, Foreground = Ink, Background = Light,
                                BorderThickness = new Thickness(0), Padding = new Thickness(10, 8, 10, 8),
                                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto };
        AddLabeled(label, box);
        return box;
    }

    // Список флажков внутри компактной, прокручиваемой области — для длинных списков
    // (15+ панелей и т.п.): выделяешь нужные, а не перебираешь кнопками.
    public List<CheckBox> AddChecks(string label, IEnumerable<string> items, bool isChecked = true,
                                    double listHeight = 150)
    {
        var stack = new StackPanel { Margin = new Thickness(8, 6, 8, 6) };
        var result = new List<CheckBox>();
        foreach (var item in items)
        {
            var check = new CheckBox { Content = item, IsChecked = isChecked, FontSize = 13,
                                       Foreground = Ink, Margin = new Thickness(0, 3, 0, 3),
                                       Tag = result.Count };
            result.Add(check);
            stack.Children.Add(check);
        }
        // MaxHeight, not Height, lets a short list shrink to fit, while a longer list stops at
        // listHeight and scrolls.
        var scroll = new ScrollViewer { Content = stack, MaxHeight = listHeight,
                                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                        Background = Light };
        AddLabeled(label, scroll);
        return result;
    }

    public TextBox AddFolder(string label, string value)
    {
        var box = new TextBox { Text = value, Style = FieldStyle() };
        var browse = new Button { Content = "Обзор…", Style = PillStyle("F5F5F7", "E8E8ED", "1D1D1F", 0, false),
                                  Margin = new Thickness(8, 0, 0, 0) };
        browse.Click += (s, e) =>
        {
            // Выбор папки через SaveFileDialog.
            // Путь берём из имени файла, которое диалог подставляет из текущей папки.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Выберите папку и нажмите «Сохранить»",
                FileName = "Папка выбрана",
                CheckPathExists = true,
                OverwritePrompt = false,
            };
            // A folder is preset only if the current text names one that exists. Any exception
            // from the check is swallowed, so the dialog still opens.
            try { if (System.IO.Directory.Exists(box.Text)) dlg.InitialDirectory = box.Text; } catch { }
            // Keeps only the folder part of the returned path and drops the placeholder file name.
            // Cancel or close leaves the text unchanged.
            if (dlg.ShowDialog(this) ?? false)
                box.Text = System.IO.Path.GetDirectoryName(dlg.FileName);
        };
        AddLabeled(label, WithButton(box, browse));
        return box;
    }

    public TextBox AddFile(string label, string value, string filter)
    {
        var box = new TextBox { Text = value, Style = FieldStyle() };
        var browse = new Button { Content = "Обзор…", Style = PillStyle("F5F5F7", "E8E8ED", "1D1D1F", 0, false),
                                  Margin = new Thickness(8, 0, 0, 0) };
        browse.Click += (s, e) =>
        {
            // CheckFileExists makes the dialog reject names that do not exist. Cancel leaves the
            // box text as it was.
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = filter, CheckFileExists = true };
            if (dlg.ShowDialog(this) ?? false) box.Text = dlg.FileName;
        };
        AddLabeled(label, WithButton(box, browse));
        return box;
    }

    private static DockPanel WithButton(TextBox box, Button button)
    {
        // DockPanel gives its last child the remaining space. The button is docked right and added
        // first, so the text box, added last, fills the rest of the row.
        DockPanel.SetDock(button, Dock.Right);
        var row = new DockPanel();
        row.Children.Add(button);
        row.Children.Add(box);
        return row;
    }

    public static void Fill(ListBox list, IEnumerable<string> rows)
    {
        // Replaces the rows rather than appending, so repeated calls show only the latest set.
        list.Items.Clear();
        foreach (var row in rows) list.Items.Add(row);
    }

    public Button AddPrimary(string text, Action onClick) => AddButton(text, onClick, true);
    public Button AddSecondary(string text, Action onClick) => AddButton(text, onClick, false);

    private Button AddButton(string text, Action onClick, bool primary)
    {
        var b = new Button { Content = text,
                             Style = primary ? PillStyle("0071E3", "0077ED", "FFFFFF", 0, false)
                                             : PillStyle("F5F5F7", "E8E8ED", "1D1D1F", 0, false),
                             Margin = new Thickness(0, 0, 10, 8) };
        b.Click += (s, e) =>
        {
            // An exception from the action becomes a status message and the window stays open. The
            // action can close the window itself when it succeeds.
            try { onClick(); }
            catch (Exception exception) { SetStatus("Ошибка: " + exception.Message); }
        };
        _buttons.Children.Add(b);
        return b;
    }

    /// <summary>
    /// Null or empty becomes a single space, like the initial text, so clearing the status does not
    /// collapse the line.
    /// </summary>
    public void SetStatus(string text) => _status.Text = string.IsNullOrEmpty(text) ? " " : text;

    // ------------------- цвета (построчный парсинг, без цветовых библиотек)

    public static SolidColorBrush Hex(string hex) =>
        new(System.Windows.Media.Color.FromRgb(Convert.ToByte(hex.TrimStart('#').Substring(0,2),16),
                   Convert.ToByte(hex.TrimStart('#').Substring(2,2),16), Convert.ToByte(hex.TrimStart('#').Substring(4,2),16)));

    /// <summary>
    /// Null maps to null, the «не менять» (no change) swatch value. Otherwise the same six-digit
    /// hex as Hex is expected, with or without a leading '#': "0071E3" becomes 0, 113, 227.
    /// </summary>
    public static Autodesk.Revit.DB.Color ToRevit(string? hex) =>
        hex == null ? null : new Autodesk.Revit.DB.Color(Convert.ToByte(hex.TrimStart('#').Substring(0,2),16),
                                           Convert.ToByte(hex.TrimStart('#').Substring(2,2),16), Convert.ToByte(hex.TrimStart('#').Substring(4,2),16));

    // ------------------- внутреннее

    private void AddLabeled(string? label, FrameworkElement control)
    {
        // Each labelled row gets the same 14-pixel bottom gap, while AddTextPair sets that gap on
        // its own grid instead.
        var stack = Labeled(label, control);
        stack.Margin = new Thickness(0, 0, 0, 14);
        _body.Children.Add(stack);
    }

    private static StackPanel Labeled(string? label, FrameworkElement control)
    {
        var stack = new StackPanel();
        // A null or empty label adds no caption, and the control becomes the only child.
        if (!string.IsNullOrEmpty(label))
            stack.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = Gray,
                                               Margin = new Thickness(2, 0, 0, 6) });
        stack.Children.Add(control);
        return stack;
    }

    private static Style? _field;

    // Стили общие для всех форм — задаются один раз.
    internal static Style FieldStyle() => _field ??= (Style)System.Windows.Markup.XamlReader.Parse(
        "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='TextBox'>" +
        "<Setter Property='FontSize' Value='14'/><Setter Property='Foreground' Value='#1D1D1F'/>" +
        "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='TextBox'>" +
        "<Border Background='#F5F5F7' CornerRadius='12' Padding='12,8'>" +
        "<ScrollViewer x:Name='PART_ContentHost' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'/>" +
        "</Border></ControlTemplate></Setter.Value></Setter></Style>");

    // Кнопки иначе: штатный вид Revit ломает макет. round=true — круглая (кнопка закрытия).
    internal static Style PillStyle(string bg, string hover, string fg, int size = 0, bool round = false)
    {
        // The key joins all five arguments. For example, "F5F5F7", "E8E8ED", "1D1D1F", 0, false
        // gives "F5F5F7E8E8ED1D1D1F0False", so every secondary and browse button reuses one parsed
        // Style.
        var key = bg + hover + fg + size + round;
        if (_pills.TryGetValue(key, out var cached)) return cached;

        // A round style uses size for both sides and size/2 for the radius, so 28 becomes a 14
        // radius, a circle. Non-round styles ignore size and pad to fit the text.
        var shape = round
            ? $"<Border x:Name='Bd' Width='{size}' Height='{size}' CornerRadius='{size/2}' Background='#{bg}'>"
            : "<Border x:Name='Bd' Background='#" + bg + "' CornerRadius='10' Padding='18,9'>";
        // Hover and disabled states are triggers inside the template. They change only the named
        // Border 'Bd': its background on mouse-over, or its opacity to 0.45 when disabled.
        var style = (Style)System.Windows.Markup.XamlReader.Parse(
            "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
            "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
            "<Setter Property='Cursor' Value='Hand'/><Setter Property='Template'><Setter.Value>" +
            "<ControlTemplate TargetType='Button'>" + shape +
            $"<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center' " +
            $"TextElement.Foreground='#{fg}' TextElement.FontSize='{(round ? 11 : 13)}'/>" +
            "</Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'>" +
            "<Setter TargetName='Bd' Property='Background' Value='#" + hover + "'/></Trigger>" +
            "<Trigger Property='IsEnabled' Value='False'><Setter TargetName='Bd' Property='Opacity' Value='0.45'/></Trigger>" +
            "</ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");
        // The style is stored only after a successful parse, so a markup error throws every time
        // and leaves nothing cached.
        _pills[key] = style;
        return style;
    }
}
