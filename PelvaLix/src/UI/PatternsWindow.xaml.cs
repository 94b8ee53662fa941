/*
 * Shows a gallery of pattern tiles and two rows of colour swatches, then turns the user's picks
 * into a PatternRequest and closes. Clicking a tile records the chosen PatternDef, and clicking a
 * swatch writes its hex code into _fg or _bg. Each of the four action buttons passes its own
 * PatternMode to TryBuild, which checks the size box and converts the hex codes to Revit colours
 * before it sets Request and closes. Request stays null when the window is closed with Escape or
 * the close button.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Linq;
using PelvaLix.Tools;
using Color = Autodesk.Revit.DB.Color;

namespace PelvaLix.UI
{
    public partial class PatternsWindow : Window
    {
        /// <summary>
        /// Six-digit RRGGBB hex strings: ToWpf parses them for the swatch fill and ToRevit parses
        /// them for the request.
        /// </summary>
        private static readonly string[] FgColors = { "1D1D1F", "310F10", "6D001A", "C73A28", "0D3D3A", "46462A", "D29F22", "5A0060", "FFFFFF" };
        /// <summary>
        /// The null entry becomes the "no background" swatch and makes ToRevit return null.
        /// </summary>
        private static readonly string[] BgColors = { null, "FFFFFF", "F5F5F7", "F3E3B2", "F4DABF", "E6D29C", "252628", "1F0035", "0B0B0B" };

        public PatternRequest Request { get; private set; }

        /// <summary>
        /// Null until a tile is clicked, and TryBuild refuses the Faces and Elements modes while it
        /// is null.
        /// </summary>
        private PatternDef _selected;
        private Border _selectedTile;
        /// <summary>
        /// _fg starts on the first foreground entry, so that swatch is ringed at start. _bg starts
        /// null, so the no-background swatch is ringed.
        /// </summary>
        private string _fg = "1D1D1F";
        private string _bg;

        public PatternsWindow()
        {
            InitializeComponent();
            KeyDown += (s, e) => { if (e.Key == Key.Escape) Close(); };

            var list = PatternLibrary.All();
            SubtitleText.Text = $"{list.Count} штриховок-узоров: видны на планах, разрезах и в «Скрытых линиях».";

            foreach (var def in list) Gallery.Children.Add(CreateTile(def));
            BuildSwatches(FgSwatches, FgColors, c => _fg = c, _fg);
            BuildSwatches(BgSwatches, BgColors, c => _bg = c, _bg);
        }

        /// <summary>
        /// One card of the gallery: the pattern's thumbnail with rounded corners and its name below.
        /// </summary>
        private Border CreateTile(PatternDef def)
        {
            // The image name is built from the pattern Id, so each PatternDef needs a matching
            // Patterns.<Id>.png.
            var image = new Image
            {
                Source = ImageHelper.Load($"Patterns.{def.Id}.png"),
                Width = 112,
                Height = 112,
                Stretch = Stretch.UniformToFill
            };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);

            var card = new Border
            {
                CornerRadius = new CornerRadius(12),
                ClipToBounds = true,
                Child = image
            };

            var label = new TextBlock
            {
                Text = def.Name,
                FontSize = 11,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1D, 0x1D, 0x1F)),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(2, 6, 2, 0),
                Width = 112
            };

            var stack = new StackPanel();
            stack.Children.Add(card);
            stack.Children.Add(label);

            // The transparent 2-pixel border reserves its space from the start, so recolouring it
            // on selection highlights the tile without shifting the layout.
            var tile = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(8),
                Margin = new Thickness(5),
                BorderThickness = new Thickness(2),
                BorderBrush = Brushes.Transparent,
                Cursor = Cursors.Hand,
                Child = stack,
                ToolTip = def.Name
            };

            // The handler captures both def and this tile, so Select knows which border to
            // highlight and which one to clear later.
            tile.MouseLeftButtonUp += (s, e) => Select(def, tile);
            return tile;
        }

        private void Select(PatternDef def, Border tile)
        {
            // Clearing the previous tile first keeps exactly one tile highlighted. Clicking the
            // same tile again just re-highlights it.
            if (_selectedTile != null) _selectedTile.BorderBrush = Brushes.Transparent;
            _selected = def;
            _selectedTile = tile;
            tile.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0x71, 0xE3));
            StatusText.Text = $"Выбран узор «{def.Name}».";
        }

        /// <summary>
        /// Builds one round swatch per entry and gives the blue ring to the entry equal to initial.
        /// A click moves the blue ring to the clicked swatch and reports its hex code, or null,
        /// through onPick.
        /// </summary>
        private void BuildSwatches(WrapPanel panel, string[] colors, Action<string> onPick, string initial)
        {
            var blue = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0x71, 0xE3));
            var ring = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD2, 0xD2, 0xD7));
            // Filled during the loop and read by the click handlers, so by the time any swatch is
            // clicked it holds every swatch in this panel.
            var borders = new List<Border>();

            foreach (var c in colors)
            {
                var dot = new Border
                {
                    Width = 24,
                    Height = 24,
                    CornerRadius = new CornerRadius(12),
                    Margin = new Thickness(0, 0, 6, 6),
                    BorderThickness = new Thickness(2),
                    BorderBrush = c == initial ? blue : ring,
                    Cursor = Cursors.Hand,
                    ToolTip = c == null ? "Без фона" : "#" + c,
                    Background = c == null ? Brushes.White : new SolidColorBrush(ToWpf(c))
                };

                if (c == null)
                {
                    // "No background" is a thin red diagonal.
                    dot.Child = new Line
                    {
                        X1 = 4,
                        Y1 = 16,
                        X2 = 16,
                        Y2 = 4,
                        Stroke = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC7, 0x3A, 0x28)),
                        StrokeThickness = 1.5
                    };
                }

                string captured = c;
                dot.MouseLeftButtonUp += (s, e) =>
                {
                    foreach (var b in borders) b.BorderBrush = ring;
                    dot.BorderBrush = blue;
                    onPick(captured);
                };
                borders.Add(dot);
                panel.Children.Add(dot);
            }
        }

        /// <summary>
        /// Reads characters 0-1, 2-3 and 4-5 as red, green and blue, so "C73A28" gives 199, 58, 40.
        /// It needs a non-null string of at least six hex digits.
        /// </summary>
        private static System.Windows.Media.Color ToWpf(string hex) => System.Windows.Media.Color.FromRgb(
            Convert.ToByte(hex.Substring(0, 2), 16),
            Convert.ToByte(hex.Substring(2, 2), 16),
            Convert.ToByte(hex.Substring(4, 2), 16));

        /// <summary>
        /// Uses the same parsing as ToWpf but builds a Revit colour. A null code gives null, which
        /// is how "no background" reaches the request.
        /// </summary>
        private static Color ToRevit(string hex)
        {
            if (hex == null) return null;
            return new Color(
                Convert.ToByte(hex.Substring(0, 2), 16),
                Convert.ToByte(hex.Substring(2, 2), 16),
                Convert.ToByte(hex.Substring(4, 2), 16));
        }


        /// <summary>
        /// needPattern is false for ClearElements and LoadAll. These modes still pass the size
        /// check and carry whatever pattern is selected, possibly null.
        /// </summary>
        private bool TryBuild(PatternMode mode, bool needPattern)
        {
            if (needPattern && _selected == null)
            {
                StatusText.Text = "Сначала выберите узор в галерее.";
                return false;
            }

            // Commas become dots and the invariant culture is used, so "300,7" and "300.7" both
            // give 300.7. The bounds are checked before rounding, so 19.6 is rejected and 20000 is
            // accepted.
            if (!double.TryParse(SizeBox.Text.Replace(',', '.').Trim(),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var size)
                || size < 20 || size > 20000)
            {
                StatusText.Text = "Размер узора — число в миллиметрах от 20 до 20000, например 300.";
                return false;
            }

            // SizeMm is rounded to whole millimetres, so 300.7 becomes 301.
            Request = new PatternRequest
            {
                Pattern = _selected,
                SizeMm = Math.Round(size),
                Foreground = ToRevit(_fg),
                Background = ToRevit(_bg),
                Mode = mode
            };
            Close();
            return true;
        }

        private void Faces_Click(object sender, RoutedEventArgs e) => TryBuild(PatternMode.Faces, true);
        private void Elements_Click(object sender, RoutedEventArgs e) => TryBuild(PatternMode.Elements, true);
        private void Clear_Click(object sender, RoutedEventArgs e) => TryBuild(PatternMode.ClearElements, false);
        private void LoadAll_Click(object sender, RoutedEventArgs e) => TryBuild(PatternMode.LoadAll, false);

        /// <summary>
        /// Lets the window be dragged by its header area.
        /// </summary>
        private void Header_MouseDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
