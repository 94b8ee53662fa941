/*
 * Shows a catalog of library items as selectable cards, filtered by kind, group and name search,
 * and hands the user's choice back through Request (load into the project) or Paint (paint faces
 * with one material). Every filter change calls Refresh, which rebuilds the kind pills, the group
 * pills and the cards from _all. The Checked and Unchecked handlers on each card keep _selected in
 * step and call Count, which updates the status text and enables the main button. In paint mode no
 * kind pills are built, so only materials are listed, and at most one can be chosen. Static fields
 * carry the last material, the whole-element flag and the placement option over to later windows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using PelvaLix.Tools;

namespace PelvaLix.UI;

/// <summary>
/// Библиотека Privavex: стили, материалы, семейства и знаки бюро.
/// В режиме покраски выбирается один материал, которым затем красятся грани.
/// </summary>
internal sealed class LibraryWindow : Window
{
    /// <summary>
    /// The caller's full item list; it is only read, and every view is filtered from it.
    /// </summary>
    private readonly List<LibItem> _all;
    private readonly bool _paint;                                  // режим покраски материалом
    /// <summary>
    /// Chosen items; the set outlives Refresh, so a selection is kept while its card is filtered
    /// out of view.
    /// </summary>
    private readonly HashSet<LibItem> _selected = [];
    /// <summary>
    /// Maps each item now on screen to its card; rebuilt on every Refresh, and used in paint mode
    /// to uncheck the card of the material being replaced.
    /// </summary>
    private readonly Dictionary<LibItem, ToggleButton> _shownCards = [];
    private readonly WrapPanel _cards = new();
    private readonly WrapPanel _kinds = new();
    private readonly WrapPanel _groups = new() { Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBox _search = new()
    {
        Width = 260, FontSize = 14, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(10, 6, 10, 6)
    };
    private readonly TextBlock _count = new()
    {
        FontSize = 13, Foreground = PrivavexForm.Gray, VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(4, 0, 16, 0)
    };
    private readonly CheckBox _option = new()
    {
        FontSize = 13, Foreground = PrivavexForm.Ink, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 8)
    };
    /// <summary>
    /// Set in both constructor branches before the first Refresh, which Count relies on when it
    /// writes IsEnabled.
    /// </summary>
    private Button? _load;                                         // создаётся целиком в ветке действия
    /// <summary>
    /// "Стили" is a virtual kind that no item carries; Refresh treats it separately.
    /// </summary>
    private string _kind = "Материалы";
    /// <summary>
    /// Null means all groups; on the styles tab it holds a style name.
    /// </summary>
    private string? _group;

    /// <summary>
    /// Parsed card style, shared by all windows once built.
    /// </summary>
    private static Style? _card;

    /// <summary>
    /// Request and Paint are set only just before Close; closing with Escape or «Закрыть» leaves
    /// both null.
    /// </summary>
    public LibraryRequest? Request { get; private set; }
    public PaintRequest? Paint { get; private set; }

    public LibraryWindow(List<LibItem> items, bool paint = false)
    {
        _all = items;
        _paint = paint;
        Title = paint ? "PelvaLix · Покраска материалом" : "PelvaLix · Библиотека PRIVAVEX";
        Width = 1120;
        Height = 800;
        MinWidth = 760;
        MinHeight = 520;
        Background = PrivavexForm.Light;
        FontFamily = new System.Windows.Media.FontFamily("SF Pro Display, Inter, Segoe UI Variable Display, Segoe UI");
        Icon = ImageHelper.Load("icon32.png");
        KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };

        Border hero = new()
        {
            Background = System.Windows.Media.Brushes.Black,
            Padding = new Thickness(28, 18, 28, 22),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = paint ? "PELVALIX · ОТДЕЛКА" : "PELVALIX · БИБЛИОТЕКА",
                        FontSize = 11, Foreground = PrivavexForm.Gray2
                    },
                    new TextBlock
                    {
                        Text = paint ? "Покраска материалом" : "Библиотека PRIVAVEX",
                        FontSize = 26, FontWeight = System.Windows.FontWeights.SemiBold,
                        Foreground = PrivavexForm.Light, Margin = new Thickness(0, 12, 0, 0)
                    },
                    new TextBlock
                    {
                        Text = paint
                            ? "Выберите материал и нажмите «Красить» (или дважды щёлкните по нему). "
                              + "Затем щёлкайте по граням стен, полов, потолков — материал ложится сразу. Esc — закончить."
                            : $"Стили, материалы, семейства и знаки бюро. В разделе «Стили» выберите стиль, нажмите «Выбрать показанные» "
                              + $"и «Загрузить в проект» — придёт весь набор. Отметьте нужное и нажмите «Загрузить в проект». "
                              + $"Двойной щелчок по семейству — сразу поставить. Всего: {_all.Count}.",
                        FontSize = 13,
                        Foreground = PrivavexForm.Hex("A1A1A6"),
                        Margin = new Thickness(0, 4, 0, 0),
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            }
        };

        DockPanel actions = new() { Margin = new Thickness(24, 12, 24, 18) };
        StackPanel right = new() { Orientation = Orientation.Horizontal };
        right.Children.Add(_count);
        right.Children.Add(Pill("Закрыть", false, Close));
        if (paint)
        {
            _option.Content = "Элемент целиком (вся стена или пол одним щелчком)";
            // Restores the whole-element choice from the previous paint session.
            _option.IsChecked = _lastWhole;
            right.Children.Add(Pill("Снять покраску", false, () => StartPaint(remove: true)));
            _load = Pill("Красить", true, () => StartPaint(remove: false));
        }
        else
        {
            _option.Content = "Сразу поставить семейства в проект";
            _option.ToolTip = "После загрузки Revit предложит поставить каждое выбранное семейство. Esc — перейти к следующему.";
            _option.IsChecked = _lastPlace;
            _load = Pill("Загрузить в проект", true, Accept);
        }
        right.Children.Add(_load);
        DockPanel.SetDock(right, Dock.Right);
        actions.Children.Add(right);
        actions.Children.Add(_option);

        _search.TextChanged += (_, _) => Refresh();
        StackPanel filters = new();
        DockPanel row = new();
        DockPanel.SetDock(_search, Dock.Right);
        row.Children.Add(_search);
        row.Children.Add(_kinds);
        filters.Children.Add(row);
        filters.Children.Add(_groups);

        DockPanel content = new() { Margin = new Thickness(24, 16, 24, 0) };
        DockPanel.SetDock(filters, Dock.Top);
        content.Children.Add(filters);
        content.Children.Add(new ScrollViewer { Content = _cards, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        DockPanel root = new();
        DockPanel.SetDock(hero, Dock.Top);
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(hero);
        root.Children.Add(actions);
        root.Children.Add(content);
        Content = root;

        // Preselects the last painted material by name, taking the first item with that name, or
        // nothing if none matches; this must come before Refresh so the card starts checked and
        // the button starts enabled.
        if (paint && _lastPaint is not null)
        {
            LibItem? last = _all.FirstOrDefault(i => i.Name == _lastPaint);
            if (last is not null) _selected.Add(last);
        }

        Refresh();
    }

    /// <summary>
    /// Rebuilds the kind pills, the group pills and the cards from the current _kind, _group and
    /// search text, then updates the status through Count.
    /// </summary>
    private void Refresh()
    {
        _kinds.Children.Clear();
        if (!_paint)
        {
            foreach (string kind in new[] { Styles, "Материалы", "Семейства", "Знаки" })
            {
                string k = kind;
                // The styles pill counts catalog styles, not items.
                int n = k == Styles ? StyleCatalog.All.Count : _all.Count(i => i.Kind == k);
                _kinds.Children.Add(Pill($"{k} · {n}", _kind == k, () =>
                {
                    _kind = k;
                    // Entering the styles tab opens the first catalog style; any other kind starts
                    // on all groups.
                    _group = k == Styles ? StyleCatalog.All[0].Name : null;
                    Refresh();
                }));
            }
        }

        bool styles = _kind == Styles;
        // Styles view: every item tagged with at least one style, ranked materials 0, profiles 1,
        // others 2; OrderBy is stable, so items keep their list order within a rank.
        List<LibItem> forKind = styles
            ? _all.Where(i => i.Styles.Count > 0).OrderBy(i => i.Kind == "Материалы" ? 0 : i.Kind == "Профили" ? 1 : 2).ToList()
            : _all.Where(i => i.Kind == _kind).ToList();
        // Group membership means carrying that style on the styles tab, and having that Group on
        // other tabs.
        Func<LibItem, string, bool> inGroup = styles
            ? (i, g) => i.Styles.Contains(g)
            : (i, g) => i.Group == g;

        _groups.Children.Clear();
        _groups.Children.Add(Pill("Все", _group is null, () => { _group = null; Refresh(); }, true));
        // Style pills come from the catalog, so a style with no items still gets a pill with count
        // 0; other kinds list distinct groups in first-seen order.
        foreach (string g in styles ? StyleCatalog.All.Select(s => s.Name) : forKind.Select(i => i.Group).Distinct())
        {
            string gg = g;
            Button button = Pill($"{g} · {forKind.Count(i => inGroup(i, g))}", _group == g, () => { _group = gg; Refresh(); }, true);
            if (styles) button.ToolTip = StyleCatalog.All.First(s => s.Name == g).About;
            _groups.Children.Add(button);
        }

        // Case-insensitive substring match on the full name, after trimming; an empty query
        // matches all.
        string q = (_search.Text ?? "").Trim();
        // At most 400 cards are built; with 650 matches only the first 400 are shown, and «Выбрать
        // показанные» affects only those.
        var shown = forKind
            .Where(i => (_group is null || inGroup(i, _group))
                        && (q.Length == 0 || i.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0))
            .Take(400).ToList();
        if (!_paint)
        {
            // The label reads «Снять выбор» only when something is shown and all of it is
            // selected; clicking then deselects the shown items, otherwise it adds them all. With
            // nothing shown, All is true and the click changes nothing.
            _groups.Children.Add(Pill(shown.Count > 0 && shown.All(_selected.Contains) ? "Снять выбор" : "Выбрать показанные", false, () =>
            {
                if (shown.All(_selected.Contains)) foreach (LibItem i in shown) _selected.Remove(i);
                else foreach (LibItem i in shown) _selected.Add(i);
                Refresh();
            }, true));
        }
        // Cards are recreated, and each takes its checked state from _selected.
        _cards.Children.Clear();
        _shownCards.Clear();
        foreach (LibItem i in shown) _cards.Children.Add(_shownCards[i] = Card(i));

        Count();
    }

    private void Count()
    {
        // Paint mode shows the single material's short name; load mode shows how many items are
        // selected.
        _count.Text = _paint
            ? (_selected.Count == 0 ? "Выберите материал" : "Материал: " + Short(_selected.First().Name))
            : (_selected.Count == 0 ? "Ничего не выбрано" : "Выбрано: " + _selected.Count.ToString());
        // Only the main button is gated; «Снять покраску» and «Закрыть» stay enabled.
        _load!.IsEnabled = _selected.Count > 0;
    }

    private void Accept()
    {
        // Remembered for the next window, whichever tab is open.
        _lastPlace = _option.IsChecked == true;
        // Items is a snapshot of the set; families are never placed when the load is made from the
        // styles tab.
        Request = new LibraryRequest
        {
            Items = [.. _selected],
            PlaceFamilies = _lastPlace && _kind != Styles
        };
        Close();
    }

    /// <summary>Покраска: выбранный материал наносится на грани по щелчку.</summary>
    private void StartPaint(bool remove)
    {
        // Painting needs a material, but removal does not, in which case Material is null.
        if (!remove && _selected.Count == 0) return;
        _lastWhole = _option.IsChecked == true;
        // The name is remembered only when a material is chosen, so a removal with no selection
        // keeps the earlier one.
        if (_selected.Count > 0) _lastPaint = _selected.First().Name;
        Paint = new PaintRequest
        {
            Material = _selected.FirstOrDefault()?.Name,
            WholeElement = _lastWhole,
            Remove = remove
        };
        Close();
    }

    /// <summary>
    /// Double-click action on a card.
    /// </summary>
    private void Quick(LibItem i)
    {
        // In paint mode the clicked material replaces the selection and painting starts at once.
        if (_paint)
        {
            _selected.Clear();
            _selected.Add(i);
            StartPaint(false);
            return;
        }
        // Outside paint mode only families react, and the window closes with that one family set
        // to be placed; the clicks still toggle the card as usual.
        if (i.Kind != "Семейства") return;
        Request = new LibraryRequest { Items = new List<LibItem> { i }, PlaceFamilies = true };
        Close();
    }

    private ToggleButton Card(LibItem i)
    {
        StackPanel box = new();
        FrameworkElement pic;
        // The swatch uses the material's own colour, with mid-grey 128 for any missing channel.
        if (i.Kind == "Материалы")
        {
            // Начальный цвет самого материала

            Border b = new()
            {
                Width = 126, Height = 84, CornerRadius = new CornerRadius(10),
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(i.Swatch?.Red ?? 128, i.Swatch?.Green ?? 128, i.Swatch?.Blue ?? 128))
            };
            pic = b;
        }
        else if (i.Tag is ProfileDef pdef)
        {
            pic = ProfilePic(pdef);
        }
        else if (i.Preview is not null)
        {
            System.Windows.Controls.Image im = new()
            {
                Width = 126, Height = 84, Stretch = System.Windows.Media.Stretch.Uniform
            };
            // The preview is decoded at a width of 200 px; OnLoad reads the whole file during
            // EndInit. Any failure leaves the image empty instead of stopping the card.
            try
            {
                System.Windows.Media.Imaging.BitmapImage bmp = new();
                bmp.BeginInit();
                bmp.UriSource = new Uri(i.Preview);
                bmp.DecodePixelWidth = 200;
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.EndInit();
                im.Source = bmp;
            }
            catch { }
            pic = im;
        }
        else
        {
            // Cards with no picture get a grey tile with a letter.
            Border placeholder = new() { Width = 126, Height = 84, CornerRadius = new CornerRadius(10), Background = PrivavexForm.Hex("E8E8ED") };
            placeholder.Child = new TextBlock
            {
                Text = "N", FontSize = 30, FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = PrivavexForm.Gray2, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            pic = placeholder;
        }
        box.Children.Add(pic);
        // MaxHeight 48 cuts long names off after a few wrapped lines.
        box.Children.Add(new TextBlock
        {
            Text = Short(i.Name), FontSize = 12, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = PrivavexForm.Ink,
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 8, 0, 0), MaxHeight = 48
        });

        // IsChecked is set before the handlers are attached, so building a card does not fire
        // Checked or call Count.
        ToggleButton button = new()
        {
            Content = box,
            Style = CardStyle(),
            IsChecked = _selected.Contains(i),
            Width = 148,
            Height = 172,
            Margin = new Thickness(4),
            ToolTip = $"{i.Name} · {i.Group}"
        };
        // In paint mode, unchecking a visible earlier card runs its Unchecked handler, which
        // removes it; the Clear then drops any selected item that has no card on screen.
        button.Checked += (_, _) =>
        {
            if (_paint)
            {
                // В покраске выбор всегда заменяет предыдущий материал

                foreach (LibItem x in _selected.ToList())
                    if (!ReferenceEquals(x, i) && _shownCards.TryGetValue(x, out ToggleButton? o))
                        o.IsChecked = false;

                _selected.Clear();
            }
            _selected.Add(i);
            Count();
        };
        // The card reacts to a double-click too, calling Quick.
        button.Unchecked += (_, _) => { _selected.Remove(i); Count(); };
        // Двойной щелчок: сразу поставить семейство или начать покраску
        button.MouseDoubleClick += (_, _) => Quick(i);
        return button;
    }

    /// <summary>Сечение профиля: проёмы белые, остальные части — цветом своего материала.</summary>
    private static FrameworkElement ProfilePic(Tools.ProfileDef d)
    {
        // Each piece's outline is sampled to points, and the whole set is scaled to fit 106×68 px,
        // centred on (63,42) in the 126×84 canvas, with y flipped. For a section 200 wide and 100
        // tall, s = min(106/200, 68/100) = 0.53, so it is drawn 106×53. Math.Max(1, …) keeps a
        // flat extent from dividing by zero.
        List<(List<(double z, double y)> pts, PartMat mat, ProfileKind kind)> parts = [.. Tools.ProfileComposites.Pieces(d)
            .Select(p => (p.Shape.Sample(), p.Mat, p.Kind))];
        List<(double z, double y)> all = [.. parts.SelectMany(p => p.pts)];
        double zMin = all.Min(p => p.z), zMax = all.Max(p => p.z);
        double yMin = all.Min(p => p.y), yMax = all.Max(p => p.y);
        double s = Math.Min(106d / Math.Max(1, zMax - zMin), 68d / Math.Max(1, yMax - yMin));

        Canvas canvas = new() { Width = 126, Height = 84 };
        foreach ((List<(double z, double y)> pts, PartMat mat, ProfileKind kind) in parts)
        {
            // Reveals are white, unpainted or banded parts are beige, and others take their
            // material's colour.
            System.Windows.Media.SolidColorBrush fill = kind == ProfileKind.Reveal ? System.Windows.Media.Brushes.White
                : mat == PartMat.None || mat == PartMat.Band ? PrivavexForm.Hex("E8E2D6")
                : PrivavexForm.Hex(Tools.ProfileComposites.Hex(mat));
            Polygon poly = new()
            {
                Fill = fill,
                Stroke = PrivavexForm.Ink,
                StrokeThickness = parts.Count > 1 ? 0.8 : 1.2
            };
            foreach ((double z, double yy) in pts)
                poly.Points.Add(new System.Windows.Point(63 + (z - (zMin + zMax) / 2) * s, 42 - (yy - (yMin + yMax) / 2) * s));
            canvas.Children.Add(poly);
        }
        return canvas;
    }

    /// <summary>Имя без префикса «NY ».</summary>
    private static string Short(string name) => name.StartsWith("NY ") ? name[3..] : name;

    /// <summary>
    /// Built from XAML on first use, then cached: a white rounded card, a grey border on hover, and
    /// an accent border plus a check-mark badge when checked.
    /// </summary>
    private static Style CardStyle() => _card ??= (Style)System.Windows.Markup.XamlReader.Parse(
        "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' "
        + "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ToggleButton'>"
        + "<Setter Property='Cursor' Value='Hand'/>"
        + "<Setter Property='Template'><Setter.Value>"
        + "<ControlTemplate TargetType='ToggleButton'>"
        + "<Grid>"
        + "<Border x:Name='Bd' Background='White' CornerRadius='14' BorderBrush='Transparent' BorderThickness='2' Padding='9,9,9,8'>"
        + "<ContentPresenter/>"
        + "</Border>"
        + "<Border x:Name='Mark' Width='20' Height='20' CornerRadius='10' Background='#9E5840' "
        + "HorizontalAlignment='Right' VerticalAlignment='Top' Margin='0,8,8,0' Visibility='Collapsed'>"
        + "<Path Data='M5,10.5 L8.5,14 L15,6.5' Stroke='White' StrokeThickness='2' StrokeStartLineCap='Round' "
        + "StrokeEndLineCap='Round' StrokeLineJoin='Round'/>"
        + "</Border>"
        + "</Grid>"
        + "<ControlTemplate.Triggers>"
        + "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Bd' Property='BorderBrush' Value='#D2D2D7'/></Trigger>"
        + "<Trigger Property='IsChecked' Value='True'>"
        + "<Setter TargetName='Bd' Property='BorderBrush' Value='#9E5840'/>"
        + "<Setter TargetName='Mark' Property='Visibility' Value='Visible'/>"
        + "</Trigger>"
        + "</ControlTemplate.Triggers>"
        + "</ControlTemplate></Setter.Value></Setter></Style>");

    /// <summary>
    /// Primary pills are dark with white text and others light; small pills use a 12 pt font.
    /// </summary>
    private static Button Pill(string text, bool primary, System.Action action, bool small = false)
    {
        Button button = new() { Content = text, Style = primary ? PrivavexForm.PillStyle("1D1D1F", "333336", "FFFFFF", 0) : PrivavexForm.PillStyle("FFFFFF", "E8E8ED", "1D1D1F", 0), Margin = new Thickness(0, 0, 8, 8) };
        if (small) button.FontSize = 12;
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Doubles as the styles tab label and the value _kind takes on that tab.
    /// </summary>
    private const string Styles = "Стили";
    /// <summary>
    /// These statics live for the process, so the next window reopens with the last choices;
    /// placement defaults to on.
    /// </summary>
    private static string? _lastPaint;                // запомнить выбранный в прошлый раз материал
    private static bool _lastWhole;
    private static bool _lastPlace = true;
}
