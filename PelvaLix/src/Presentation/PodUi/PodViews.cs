/*
 * Builds the WPF controls for a palette screen, a QR code preview and a slide record.
 * MoodBoardView.Show takes a picture path, a palette of swatches and, for each swatch, a list of
 * candidate materials with their ΔE. It draws the picture as a banner, a strip of colour bands
 * sized by each swatch's share, and one row per swatch with a checkbox for each material. Picks
 * reads those checkboxes back, so it is empty until Show has run. QrPreview encodes a URL, runs a
 * self-check on the result, and shows the code image next to a text summary or the error message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using PelvaLix.Presentation.PodCore;
using PelvaLix.UI;

namespace PelvaLix.Presentation.PodUi
{
    /// <summary>Палитра и материалы: картинка, полоса её цветов и подобранные к каждому цвету материалы.</summary>
    internal sealed class MoodBoardView : StackPanel
    {
        readonly Border _banner = new Border { Height = 120, CornerRadius = new CornerRadius(14, 14, 0, 0), Background = PrivavexForm.Light };
        readonly Border _strip = new Border { Height = 14, CornerRadius = new CornerRadius(0, 0, 14, 14), Background = PrivavexForm.Line };
        readonly StackPanel _rows = new StackPanel();
        /// <summary>
        /// One inner list per palette row, in palette order, so the outer index is the swatch index
        /// that Picks reports.
        /// </summary>
        readonly List<List<Tuple<CheckBox, PodMat>>> _checks = new List<List<Tuple<CheckBox, PodMat>>>();

        public MoodBoardView()
        {
            // This placeholder stays until a picture loads; if loading fails in Show, the banner
            // keeps it.
            _banner.Child = new TextBlock
            {
                Text = "Выберите картинку — здесь появятся палитра и материалы.",
                Foreground = PrivavexForm.Gray, FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            Children.Add(_banner);
            Children.Add(_strip);
            // The material rows scroll once they grow past 250 units of height, so a long palette
            // does not stretch the panel.
            var scroll = new ScrollViewer
            {
                Content = _rows, MaxHeight = 250,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 12, 0, 0)
            };
            Children.Add(scroll);
        }

        /// <summary>Заполняет экран: плашка-картинка, полоса цветов, по строке на цвет палитры с её материалами.</summary>
        public void Show(string path, IList<PodSwatch> pal, IList<List<(PodMat mat, double d)>> cands)
        {
            try
            {
                // If loading throws, neither line runs, so the banner keeps its previous
                // background and child.
                _banner.Background = new ImageBrush(PodPixels.Load(path, 900)) { Stretch = Stretch.UniformToFill };
                _banner.Child = null;
            }
            catch { /* картинка могла исчезнуть — палитра без плашки лучше, чем никакая */ }

            var strip = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            // Shares are divided by their sum, so they need not add up to 1, and the 1e-9 floor
            // avoids dividing by zero. Each swatch adds two stops of one colour, at the start and
            // end of its span, which gives solid bands with hard edges. For example, shares 0.5,
            // 0.3 and 0.2 give bands 0–0.5, 0.5–0.8 and 0.8–1.0. If every share is zero, all stops
            // sit at 0.
            double pos = 0, total = Math.Max(1e-9, pal.Sum(p => p.Share));
            foreach (var p in pal)
            {
                var c = Color.FromRgb(p.R, p.G, p.B);
                strip.GradientStops.Add(new GradientStop(c, pos));
                pos += p.Share / total;
                strip.GradientStops.Add(new GradientStop(c, pos));
            }
            _strip.Background = strip;

            // Both lists are cleared together so rows and checkbox groups stay aligned by index
            // when Show is called again.
            _rows.Children.Clear();
            _checks.Clear();
            var ci = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
            for (int i = 0; i < pal.Count; i++)
            {
                var p = pal[i];
                var dot = new Border
                {
                    Width = 44, Height = 44, CornerRadius = new CornerRadius(12),
                    Background = Ui.Brush(p.R, p.G, p.B), VerticalAlignment = VerticalAlignment.Top,
                    BorderBrush = PrivavexForm.Line, BorderThickness = new Thickness(p.Lab.L > 90 ? 1 : 0)
                };
                var who = new StackPanel { Width = 96, Margin = new Thickness(12, 2, 8, 0) };
                who.Children.Add(new TextBlock { Text = "#" + p.Hex, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = PrivavexForm.Ink });
                // Math.Round uses banker's rounding by default, so a share of 0.347 shows "35 %",
                // while 0.125 shows "12 %".
                who.Children.Add(new TextBlock { Text = Math.Round(p.Share * 100).ToString("0") + " % картинки", FontSize = 11, Foreground = PrivavexForm.Gray });

                var opts = new StackPanel();
                var checks = new List<Tuple<CheckBox, PodMat>>();
                // If there are fewer candidate lists than swatches, the extra rows get an empty
                // list and the "no materials" note. An empty checks list is still added so that
                // indices stay aligned.
                var list = i < cands.Count ? cands[i] : new List<(PodMat mat, double d)>();
                if (list.Count == 0)
                {
                    opts.Children.Add(new TextBlock { Text = "Нет материалов с заданным цветом", FontSize = 12, Foreground = PrivavexForm.Gray });
                }
                for (int j = 0; j < list.Count; j++)
                {
                    var m = list[j].mat;
                    var line = new StackPanel { Orientation = Orientation.Horizontal };
                    line.Children.Add(new Border
                    {
                        Width = 14, Height = 14, CornerRadius = new CornerRadius(4), Background = Ui.Brush(m.R, m.G, m.B),
                        BorderBrush = PrivavexForm.Line, BorderThickness = new Thickness(1),
                        Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center
                    });
                    line.Children.Add(new TextBlock { Text = m.Name, FontSize = 12, Foreground = PrivavexForm.Ink, MaxWidth = 330, TextTrimming = TextTrimming.CharacterEllipsis });
                    // The ru-RU culture gives a decimal comma, so 4.2 is shown as "ΔE 4,2". Values
                    // of 6 or less are green and larger ones gray.
                    line.Children.Add(new TextBlock
                    {
                        Text = "   ΔE " + list[j].d.ToString("0.0", ci), FontSize = 11,
                        Foreground = list[j].d <= 6 ? PrivavexForm.Hex("2E8B57") : PrivavexForm.Gray2
                    });
                    // Only the first candidate starts checked, so by default Picks returns one
                    // material for each swatch that has any. The tooltip adds the group only when
                    // it is non-empty.
                    var cb = new CheckBox
                    {
                        Content = line, IsChecked = j == 0,
                        Margin = new Thickness(0, 1, 0, 3),
                        ToolTip = m.Name + (string.IsNullOrEmpty(m.Group) ? "" : " · " + m.Group) + " · #" + m.Hex
                    };
                    opts.Children.Add(cb);
                    checks.Add(Tuple.Create(cb, m));
                }

                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
                // The dot and label dock left, and opts, the last child added, fills the remaining
                // width.
                DockPanel.SetDock(dot, Dock.Left);
                DockPanel.SetDock(who, Dock.Left);
                row.Children.Add(dot);
                row.Children.Add(who);
                row.Children.Add(opts);
                _rows.Children.Add(row);
                _checks.Add(checks);
            }
        }

        /// <summary>Сколько и какие материалы нужно создать: что отмечено галочкой.</summary>
        public List<(int idx, PodMat mat)> Picks()
        {
            var r = new List<(int, PodMat)>();
            for (int i = 0; i < _checks.Count; i++)
            {
                // IsChecked is a nullable bool; comparing it with true treats null as unchecked.
                // Several checked boxes in one row give several entries with the same idx.
                foreach (var t in _checks[i]) if (t.Item1.IsChecked == true) r.Add((i, t.Item2));
            }
            return r;
        }
    }

    /// <summary>Предпросмотр QR-кода. Масштабировать обязательно через NearestNeighbor: сглаженный QR — это уже не QR.</summary>
    internal sealed class QrPreview : Border
    {
        readonly Image _img = new Image { Width = 116, Height = 116, Stretch = Stretch.Uniform };
        readonly TextBlock _info = new TextBlock
        {
            FontSize = 12, Foreground = PrivavexForm.Gray, TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0)
        };

        public QrPreview()
        {
            Background = PrivavexForm.Light;
            CornerRadius = new CornerRadius(14);
            Padding = new Thickness(12);
            RenderOptions.SetBitmapScalingMode(_img, BitmapScalingMode.NearestNeighbor);
            // The image sits on a white rounded card with 4 units of padding, so the modules are
            // shown against white rather than the panel's Light background.
            var white = new Border { Background = Brushes.White, CornerRadius = new CornerRadius(10), Padding = new Thickness(4), Child = _img };
            var p = new DockPanel();
            DockPanel.SetDock(white, Dock.Left);
            p.Children.Add(white);
            p.Children.Add(_info);
            Child = p;
        }

        /// <summary>Обновляет код. Пустая или непроходимая ссылка даёт заметку, не пустой экран.</summary>
        public void Show(string url)
        {
            // Only null or empty skips encoding; a whitespace-only URL is passed to the encoder.
            if (string.IsNullOrEmpty(url))
            {
                _img.Source = null;
                _info.Text = "Впишите ссылку — здесь появится QR-код.";
                return;
            }
            try
            {
                var qrc = PodQr.Encode(url);
                // Verify returns null when the check passes, otherwise a message shown after
                // "ОШИБКА". The image is displayed in both cases.
                var check = PodQr.Verify(qrc, url);
                _img.Source = QrImage.Bitmap(qrc, 4);
                _info.Text = "Версия " + qrc.Version + " · " + qrc.Size + "×" + qrc.Size + " модулей · маска " + qrc.Mask
                    + (check == null ? " · самопроверка пройдена" : " · ОШИБКА: " + check)
                    + "\nКоррекция ошибок M — код читается, даже если до 15 % его закрыто или испорчено.\n" + url;
            }
            catch (Exception ex)
            {
                // Any exception from encoding, verifying or building the bitmap clears the image
                // and shows the exception text instead.
                _img.Source = null;
                _info.Text = ex.Message;
            }
        }
    }

    /// <summary>Слайд: файл, подпись под ним и вид записи.</summary>
    internal sealed class PodSlide
    {
        /// <summary>
        /// Plain public fields with no validation, so any of them may be null.
        /// </summary>
        public string Path;
        public string Title;
        public string Kind;
    }
}
