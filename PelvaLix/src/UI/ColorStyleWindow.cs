/*
 * A Revit WPF window lets the user pick a coloring action and records it as a ColorStyleRequest
 * without touching the model itself. The window has two cards. One sets material tones and a
 * display style. The other browses the preset and saved palettes, edits a working copy of one
 * palette, and saves or deletes custom palettes. Every apply or reset button fills Request and
 * closes the window, so the caller reads Request after the window closes and treats null as
 * cancelled. Selecting a palette always goes through Select, which rebuilds both the card strip
 * and the editor from _current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelvaLix.Tools;
using Color = Autodesk.Revit.DB.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;

namespace PelvaLix.UI;

/// <summary>Окно «Цвет и стилистика»: стилистика квартиры и цвет квартиры.</summary>
internal sealed class ColorStyleWindow : Window
{
    /// <summary>
    /// Shared brushes come from PrivavexForm so this window matches the other forms. Accent is the
    /// only local color, used for the selected-card border and the custom badge.
    /// </summary>
    private static readonly Brush Ink = PrivavexForm.Ink, Gray = PrivavexForm.Gray, Light = PrivavexForm.Light, Line = PrivavexForm.Line,
        Accent = PrivavexForm.Hex("B08D57");

    /// <summary>
    /// Presets come first and saved custom palettes follow, so index 0 is the first preset whenever
    /// any presets exist. SaveCustom is handed this whole list.
    /// </summary>
    private readonly List<ColorPalette> _palettes;
    /// <summary>
    /// A working clone of the chosen palette, never the list entry itself. Color edits therefore
    /// change only this copy until it is applied or saved.
    /// </summary>
    private ColorPalette _current;
    private readonly WrapPanel _cards;
    private readonly StackPanel _editor;
    private readonly TextBlock _editorTitle;
    private readonly CheckBox _newView;
    private readonly ComboBox _paletteStyle;
    private readonly ComboBox _materialStyle;
    private readonly RadioButton _toneOnly;
    private readonly RadioButton _toneHidden;

    /// <summary>
    /// Stays null when the window is closed by Escape or the title-bar button, so the caller can
    /// treat null as cancelled.
    /// </summary>
    public ColorStyleRequest Request { get; private set; }

    public ColorStyleWindow()
    {
        Title = "PelvaLix · Цвет и стилистика";
        Width = 1080;
        // Caps the height at 900 but keeps 40 pixels of margin on small screens. For example, a
        // 768-pixel work area gives a height of 728.
        Height = Math.Min(900, SystemParameters.WorkArea.Height - 40);
        MinWidth = 760;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Light;
        FontFamily = new FontFamily("SF Pro Display, Inter, Segoe UI Variable Display, Segoe UI");
        FontSize = 13;
        Icon = ImageHelper.Load("icon32.png");
        KeyDown += (s, e) => { if (e.Key == Key.Escape) Close(); };

        // The palette list has to be loaded before the layout is built, because the constructor
        // ends by selecting its first entry.
        _palettes = ColorStyleTool.Presets().Concat(ColorStyleTool.LoadCustom()).ToList();

        _cards = new WrapPanel();
        _editor = new StackPanel();
        _editorTitle = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Ink };
        _newView = new CheckBox { Content = "На копии вида (исходный вид не меняется)", IsChecked = true, Margin = new Thickness(0, 10, 0, 0) };
        _paletteStyle = StyleCombo(DisplayStyle.HLR);
        _materialStyle = StyleCombo(DisplayStyle.Shading);
        _toneOnly = new RadioButton { Content = "В «Тонировании» и «Заливке» — объём с тенями сохраняется", IsChecked = true, GroupName = "where", Margin = new Thickness(0, 6, 0, 0) };
        _toneHidden = new RadioButton { Content = "Везде, и в «Скрытых линиях» — поверхности заливаются цветом материала", GroupName = "where", Margin = new Thickness(0, 6, 0, 0) };

        var hero = new StackPanel();
        hero.Children.Add(new TextBlock { Text = "PELVALIX · ГРАФИКА", FontSize = 11, Foreground = PrivavexForm.Gray2 });
        var title = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var logo = new Image { Source = ImageHelper.LogoOnDark(), Height = 30, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(logo, Dock.Left);
        title.Children.Add(logo);
        title.Children.Add(new TextBlock { Text = "Цвет и стилистика", FontSize = 34, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White });
        hero.Children.Add(title);
        hero.Children.Add(new TextBlock { Text = "Мебель, двери и отделка в цвете материалов в любом режиме вида — и стилистика квартиры: выберите палитру, и стены, пол, мебель, кухня и двери сразу окрасятся на виде.", FontSize = 13, Foreground = PrivavexForm.Gray2, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });

        var heroBorder = new Border { Background = Brushes.Black, Padding = new Thickness(32, 20, 32, 24), Child = hero };

        var body = new StackPanel { Margin = new Thickness(26, 6, 26, 26) };
        body.Children.Add(Section("ЦВЕТ ПО МАТЕРИАЛАМ"));
        body.Children.Add(MaterialCard());
        body.Children.Add(Section("СТИЛИСТИКА КВАРТИРЫ"));
        body.Children.Add(_cards);
        body.Children.Add(EditorCard());

        var root = new DockPanel();
        DockPanel.SetDock(heroBorder, Dock.Top);
        root.Children.Add(heroBorder);
        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;

        // This call must come last. It fills _cards and _editor, which only exist once the layout
        // above has been built.
        Select(_palettes[0]);
    }

    /// <summary>Карточка цвета по материалу: тон материалов в активном виде.</summary>
    private FrameworkElement MaterialCard()
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = "Цвет материалов в режимах вида", FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Ink });
        stack.Children.Add(new TextBlock { Text = "Каждому материалу проекта ставится его настоящий тон — средний цвет текстуры дерева, камня, ткани или цвет краски. Семейства перестают быть белыми. Реалистичный режим и визуализация не меняются.", Foreground = Gray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 6) });

        stack.Children.Add(new TextBlock { Text = "Где показывать цвет", FontWeight = FontWeights.SemiBold, Foreground = Ink, Margin = new Thickness(0, 6, 0, 0) });
        stack.Children.Add(_toneOnly);
        stack.Children.Add(_toneHidden);
        stack.Children.Add(Row("Режим активного вида", _materialStyle));

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
        actions.Children.Add(Primary("Применить цвет материалов", () =>
        {
            // The tone scope depends only on the second radio button: FillHidden is true when
            // "everywhere including hidden lines" is checked. Style is null when "Не менять" is
            // selected.
            Request = new ColorStyleRequest { Mode = "material", FillHidden = _toneHidden.IsChecked == true, Style = StyleOf(_materialStyle) };
            Close();
        }));
        // The unfill request carries no style or palette; only Mode matters.
        actions.Children.Add(Secondary("Убрать заливку материалов", () => { Request = new ColorStyleRequest { Mode = "unfill" }; Close(); }));
        stack.Children.Add(actions);

        return Card(stack);
    }

    /// <summary>
    /// Discards and recreates every card, so the selection border is recomputed from _current on
    /// each call.
    /// </summary>
    private void RebuildCards()
    {
        _cards.Children.Clear();
        foreach (var p in _palettes) _cards.Children.Add(PaletteCard(p));
    }

    /// <summary>
    /// Builds one clickable card: the palette name, a custom badge, the note, and a round swatch
    /// for each role the palette defines. Clicking the card routes to Select.
    /// </summary>
    private FrameworkElement PaletteCard(ColorPalette pal)
    {
        // Полоска образцов цвета
        var swatches = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        foreach (var role in ColorStyleTool.Roles)
        {
            // Roles missing from the palette get no swatch, so cards can show fewer dots than
            // there are roles.
            if (!pal.Colors.TryGetValue(role.Role, out var col)) continue;
            swatches.Children.Add(new Border
            {
                Width = 18,
                Height = 18,
                CornerRadius = new CornerRadius(9),
                Margin = new Thickness(0, 0, 4, 4),
                Background = Brush(col),
                BorderBrush = Line,
                BorderThickness = new Thickness(1),
                ToolTip = role.Role
            });
        }

        var inner = new StackPanel();
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
        titleRow.Children.Add(new TextBlock { Text = pal.Name, FontSize = 14.5, FontWeight = FontWeights.SemiBold, Foreground = Ink });
        if (pal.Custom)
            titleRow.Children.Add(new Border { Background = Accent, CornerRadius = new CornerRadius(6), Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(8, 2, 0, 0), Child = new TextBlock { Text = "своя", Foreground = Brushes.White, FontSize = 10 } });
        inner.Children.Add(titleRow);
        inner.Children.Add(new TextBlock { Text = pal.Note ?? "", FontSize = 12, Foreground = Gray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });
        inner.Children.Add(swatches);

        // Reference equality alone never matches, because _current is a clone. The card is
        // therefore also matched by Name plus Custom, which lets a preset and a custom palette
        // with the same name stay distinct.
        var selected = ReferenceEquals(pal, _current) || (_current != null && pal.Name == _current.Name && pal.Custom == _current.Custom);
        var card = new Border
        {
            Width = 240,
            Margin = new Thickness(6),
            Padding = new Thickness(14, 12, 14, 10),
            Background = Brushes.White,
            CornerRadius = new CornerRadius(14),
            BorderBrush = selected ? Accent : Line,
            BorderThickness = new Thickness(selected ? 2 : 1),
            Cursor = Cursors.Hand,
            Child = inner
        };
        // A drop shadow on hover gives feedback; leaving the card clears it.
        card.MouseEnter += (s, e) => card.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 16, ShadowDepth = 2, Opacity = 0.14 };
        card.MouseLeave += (s, e) => card.Effect = null;
        card.MouseLeftButtonUp += (s, e) => Select(pal);
        return card;
    }

    /// <summary>
    /// This is the single entry point for changing the selection, used for clicks, after saving and
    /// after deleting.
    /// </summary>
    private void Select(ColorPalette pal)
    {
        // Cloning means later PickColor edits never alter the entry in _palettes. The Custom flag
        // is then copied across explicitly.
        _current = pal.Clone();
        _current.Custom = pal.Custom;
        RebuildCards();
        RebuildEditor();
    }

    /// <summary>
    /// The editor card holds the palette editor, the copy-of-view option and the palette display
    /// style. Its buttons produce the "palette" and "reset" requests or manage custom palettes.
    /// </summary>
    private FrameworkElement EditorCard()
    {
        var stack = new StackPanel();
        stack.Children.Add(_editorTitle);
        stack.Children.Add(new TextBlock { Text = "Щёлкните по цвету, чтобы изменить его. Изменённую палитру можно сохранить как свою.", Foreground = Gray, Margin = new Thickness(0, 4, 0, 10) });
        stack.Children.Add(_editor);
        stack.Children.Add(_newView);
        stack.Children.Add(Row("Режим вида", _paletteStyle));

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
        actions.Children.Add(Primary("Применить к виду", () =>
        {
            // The request holds the edited working copy, including any unsaved color changes.
            Request = new ColorStyleRequest
            {
                Mode = "palette",
                Palette = _current,
                NewView = _newView.IsChecked == true,
                Style = StyleOf(_paletteStyle)
            };
            Close();
        }));
        actions.Children.Add(Secondary("Сохранить как свою…", SaveAsCustom));
        actions.Children.Add(Secondary("Удалить свою", DeleteCustom));
        // Reset, like unfill, sends only the mode.
        actions.Children.Add(Secondary("Сбросить цвета на виде", () => { Request = new ColorStyleRequest { Mode = "reset" }; Close(); }));
        stack.Children.Add(actions);

        var card = Card(stack);
        card.Margin = new Thickness(6, 14, 6, 6);
        return card;
    }

    /// <summary>
    /// Redraws the title and one clickable row per role from _current. It runs after every color
    /// pick, but the cards are not rebuilt here.
    /// </summary>
    private void RebuildEditor()
    {
        _editorTitle.Text = "Палитра «" + _current.Name + "»";
        _editor.Children.Clear();
        var grid = new WrapPanel();
        foreach (var role in ColorStyleTool.Roles)
        {
            string name = role.Role;
            // A role missing from the palette is shown in neutral gray (200,200,200). That gray is
            // written into Colors only if the user picks a color for the role.
            if (!_current.Colors.TryGetValue(name, out var col)) col = new Color(200, 200, 200);
            var sw = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(8), Background = Brush(col), BorderBrush = Line, BorderThickness = new Thickness(1) };
            var label = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            label.Children.Add(new TextBlock { Text = name, Foreground = Ink, FontWeight = FontWeights.SemiBold });
            label.Children.Add(new TextBlock { Text = "#" + ColorStyleTool.ToHex(col), Foreground = Gray, FontSize = 11.5 });
            var row = new StackPanel { Orientation = Orientation.Horizontal, Width = 238, Margin = new Thickness(0, 0, 8, 10), Cursor = Cursors.Hand, Background = Brushes.Transparent, ToolTip = "Изменить цвет: " + name };
            row.Children.Add(sw);
            row.Children.Add(label);
            // The per-iteration local name is captured, so each row edits its own role.
            row.MouseLeftButtonUp += (s, e) => PickColor(name);
            grid.Children.Add(row);
        }
        _editor.Children.Add(grid);
    }

    /// <summary>
    /// Opens Revit's color dialog for one role and writes the confirmed color into _current. A
    /// cancelled dialog leaves everything unchanged.
    /// </summary>
    private void PickColor(string role)
    {
        try
        {
            using var dialog = new ColorSelectionDialog();
            // Preselects the role's current color when the role has one; otherwise the dialog
            // keeps its own default.
            if (_current.Colors.TryGetValue(role, out var current)) dialog.OriginalColor = current;
            if (dialog.Show() != ItemSelectionDialogResult.Confirmed) return;
            var chosen = dialog.SelectedColor;
            // Only the RGB channels are taken from the dialog into a new Revit Color.
            _current.Colors[role] = new Color(chosen.Red, chosen.Green, chosen.Blue);
            // The "(изменена)" suffix is added at most once, and never to custom palettes, whose
            // names stay as saved.
            if (!_current.Name.EndsWith(" (изменена)") && !_current.Custom) _current.Name += " (изменена)";
            RebuildEditor();
        }
        catch (Exception ex)
        {
            // Any failure opening or reading the dialog is reported here instead of escaping the
            // click handler.
            MessageBox.Show(this, "Не удалось открыть выбор цвета: " + ex.Message, "PelvaLix");
        }
    }

    /// <summary>
    /// Saves the working copy as a custom palette under a name the user confirms. A blank or
    /// cancelled name aborts the save.
    /// </summary>
    private void SaveAsCustom()
    {
        // Strips the edit suffix and prefixes non-custom names. For example, "Loft (изменена)" is
        // suggested as "Моя — Loft".
        string suggested = _current.Name.Replace(" (изменена)", "");
        if (!_current.Custom) suggested = "Моя — " + suggested;
        string name = Ask("Название палитры", suggested);
        if (string.IsNullOrWhiteSpace(name)) return;
        name = name.Trim();
        // Saving under an existing custom name replaces that palette. Presets with the same name
        // are never removed.
        _palettes.RemoveAll(p => p.Custom && p.Name == name);
        var toSave = _current.Clone();
        toSave.Name = name;
        toSave.Custom = true;
        toSave.Note = "своя палитра";
        _palettes.Add(toSave);
        // The list is persisted before reselecting, so the new palette is stored even though
        // Select clones it again.
        ColorStyleTool.SaveCustom(_palettes);
        // Selecting the saved entry highlights its card and clears the edit suffix from the editor
        // title.
        Select(toSave);
    }

    /// <summary>
    /// Only custom palettes can be deleted, and only after a Yes in the confirmation box.
    /// </summary>
    private void DeleteCustom()
    {
        if (!_current.Custom)
        {
            MessageBox.Show(this, "Удалять можно только свои палитры. Готовые палитры PRIVAVEX остаются.", "PelvaLix");
            return;
        }
        if (MessageBox.Show(this, "Удалить свою палитру «" + _current.Name + "»?", "PelvaLix",
            MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // Matching uses name and the Custom flag, so a preset with the same name survives.
        _palettes.RemoveAll(p => p.Custom && p.Name == _current.Name);
        ColorStyleTool.SaveCustom(_palettes);
        // After deletion the selection falls back to the first palette in the list.
        Select(_palettes[0]);
    }

    /// <summary>
    /// A small modal prompt owned by this window. It returns the typed text on Save and null if the
    /// prompt is closed any other way.
    /// </summary>
    private string Ask(string prompt, string value)
    {
        var input = new TextBox { Text = value, Margin = new Thickness(0, 8, 0, 12), Padding = new Thickness(6, 4, 6, 4) };
        var ok = new Button { Content = "Сохранить", IsDefault = true, Padding = new Thickness(14, 5, 14, 5), HorizontalAlignment = HorizontalAlignment.Right };
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock { Text = prompt, Foreground = Ink });
        panel.Children.Add(input);
        panel.Children.Add(ok);
        var dlg = new Window { Title = "PelvaLix", Content = panel, Width = 380, SizeToContent = SizeToContent.Height, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, FontFamily = FontFamily };
        // Setting DialogResult closes the modal and makes ShowDialog return true. IsDefault lets
        // Enter do the same.
        ok.Click += (s, e) => { dlg.DialogResult = true; };
        input.SelectAll();
        input.Focus();
        // The text is returned untrimmed; SaveAsCustom trims it.
        return dlg.ShowDialog() == true ? input.Text : null;
    }

    /// <summary>
    /// The order here is the order of the combo items. The null entry means the view's display
    /// style is left as it is.
    /// </summary>
    private static readonly (string Name, DisplayStyle? Style)[] Styles =
    {
        ("Не менять", null),
        ("Скрытые линии", DisplayStyle.HLR),
        ("Тонирование", DisplayStyle.Shading),
        ("Тонирование с кромками", DisplayStyle.ShadingWithEdges),
        ("Заливка (одинаковые цвета)", DisplayStyle.FlatColors),
        ("Реалистичный", DisplayStyle.Realistic)
    };

    /// <summary>
    /// Each item's Tag holds the nullable style, and the initial selection is the entry whose style
    /// equals def.
    /// </summary>
    private static ComboBox StyleCombo(DisplayStyle def)
    {
        var cb = new ComboBox { Width = 260, Margin = new Thickness(12, 0, 0, 0) };
        foreach (var it in Styles) cb.Items.Add(new ComboBoxItem { Content = it.Name, Tag = it.Style });
        cb.SelectedIndex = Array.FindIndex(Styles, s => s.Style == def);
        return cb;
    }

    /// <summary>
    /// Unboxes the Tag back to a nullable style. "Не менять" or no selection yields null.
    /// </summary>
    private static DisplayStyle? StyleOf(ComboBox cb) => (cb.SelectedItem as ComboBoxItem)?.Tag as DisplayStyle?;

    private static FrameworkElement Row(string label, FrameworkElement control)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        row.Children.Add(new TextBlock { Text = label, Foreground = Ink, VerticalAlignment = VerticalAlignment.Center, Width = 160 });
        row.Children.Add(control);
        return row;
    }

    private static TextBlock Section(string text) => new()
    {
        Text = text,
        FontSize = 11,
        FontWeight = FontWeights.SemiBold,
        Foreground = Gray,
        Margin = new Thickness(6, 22, 0, 8)
    };

    private static Border Card(UIElement child) => new()
    {
        Margin = new Thickness(6),
        Padding = new Thickness(20, 16, 20, 18),
        Background = Brushes.White,
        CornerRadius = new CornerRadius(14),
        BorderBrush = Line,
        BorderThickness = new Thickness(1),
        Child = child
    };

    private static Button Primary(string text, Action click)
    {
        var b = new Button { Content = text, Padding = new Thickness(16, 7, 16, 7), Background = Ink, Foreground = Brushes.White, BorderBrush = Ink, Cursor = Cursors.Hand, FontWeight = FontWeights.SemiBold };
        b.Click += (s, e) => click();
        return b;
    }

    private static Button Secondary(string text, Action click)
    {
        var b = new Button { Content = text, Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(10, 0, 0, 0), Background = Brushes.White, Foreground = Ink, BorderBrush = Line, Cursor = Cursors.Hand };
        b.Click += (s, e) => click();
        return b;
    }

    /// <summary>
    /// Converts the Revit Color byte channels into an opaque WPF brush for swatches.
    /// </summary>
    private static SolidColorBrush Brush(Color c) => new(System.Windows.Media.Color.FromRgb(c.Red, c.Green, c.Blue));
}
