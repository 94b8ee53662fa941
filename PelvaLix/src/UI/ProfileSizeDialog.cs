/*
 * Runs a modal WPF dialog that rescales a profile cross-section, either a single profile or a
 * multi-part set, and returns a new ProfileDef when the user presses Apply. The constructor
 * measures the source and builds one slider-and-text-box row per size through DimRow. Each row
 * calls SetH, SetW, SetKey or the recess setter, which update the size fields and then call Sync.
 * Sync writes the values back into the controls while _busy is set, rebuilds the geometry with
 * Current, redraws it with Render, and refreshes the info text and the Apply button. Show returns
 * _result, which stays null unless Apply built a profile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using PelvaLix.Tools;

namespace PelvaLix.UI
{
    // Диалог изменения размеров профиля. Рисует его сечение и даёт менять размеры слайдерами
    // и полями ввода. Пунктиром — исходное сечение, тёмным — каким оно станет после «Применить».
    // Высоту и вынос от стены можно связать пропорцией.
    internal sealed class ProfileSizeDialog
    {
        /// <summary>
        /// Render fits the section into a 374×308 area offset by 16 and 46, which leaves room on
        /// the right and top of this canvas for dimension lines and labels.
        /// </summary>
        private const double CW = 470, CH = 400;     // размер рисунка

        private readonly ProfileDef _src;
        /// <summary>
        /// Both values are at least 0.5, so _ratio and the scale factors in Current never divide by
        /// zero.
        /// </summary>
        private readonly double _h0, _w0;            // габариты сечения на входе, мм
        private readonly bool _wall;                 // у профиля есть сторона «от стены» — плинтус и подобные
        private readonly bool _multi;                // комплект из нескольких деталей
        private readonly List<List<(double U, double V)>> _ghost;   // исходные контуры — пунктиром поверх
        /// <summary>
        /// _k0 and _k have the same length. That length is zero for a single profile and Keys.Count
        /// for a set.
        /// </summary>
        private readonly double[] _k0, _k;           // ключевые размеры комплекта: на входе и сейчас
        private readonly List<(Slider S, TextBox B)> _keyRows;      // по одному слайдеру на ключ

        private readonly PrivavexForm _form;
        private readonly Canvas _canvas;
        private Slider _hs, _ws, _rs;
        private TextBox _hb, _wb, _rb;
        private readonly CheckBox _lock;
        private readonly TextBlock _info;
        private readonly Button _apply;
        /// <summary>
        /// _ratio is width divided by height. SetH and SetW use it while proportions are locked.
        /// </summary>
        private double _h, _w, _rec, _ratio;         // вынос _rec — на сколько утоплено в стену (только плинтус)
        /// <summary>
        /// Setting a slider's Value or a box's Text fires its change handler; this flag stops those
        /// handlers from calling the setters again while Sync is writing.
        /// </summary>
        private bool _busy;                          // идёт программная синхронизация — обработчики молчат
        /// <summary>
        /// While this box holds the user's text, Put does not overwrite it, so partial input is not
        /// reformatted mid-typing.
        /// </summary>
        private TextBox _editing;                    // поле, в котором печатают: его значение не перерисовывается
        /// <summary>
        /// Current can set this even when it returns parts; Sync then shows it as a warning line
        /// instead of a failure.
        /// </summary>
        private string _problem;                     // почему комплект нельзя подогнать, если нельзя
        /// <summary>
        /// Assigned only in Apply after a successful build, so closing through Cancel or the window
        /// frame returns null from Show.
        /// </summary>
        private ProfileDef _result;

        private static readonly Brush Dark = PrivavexForm.Hex("2A2C30");
        private static readonly Brush Brass = PrivavexForm.Hex("B08D57");
        private static readonly Brush DimLine = PrivavexForm.Hex("86868B");
        private static readonly Brush Fill = PrivavexForm.Hex("E9E9EE");
        private static readonly Brush Face = PrivavexForm.Hex("8E8E93");
        /// <summary>
        /// Clamp keeps height and width within this range; text boxes also reject values above
        /// MaxSize.
        /// </summary>
        private const double MinSize = 2, MaxSize = 3000;    // мм

        public ProfileSizeDialog(ProfileDef src)
        {
            _keyRows = new List<(Slider, TextBox)>();
            _canvas = new Canvas { Width = CW, Height = CH, ClipToBounds = true };
            _info = new TextBlock
            {
                FontSize = 12,
                Foreground = PrivavexForm.Gray,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 6, 0, 0),
            };
            _src = src;
            _multi = src.IsComposite;
            // Утопить в стену можно только одиночный плинтус.
            _wall = src.Kind == ProfileKind.Base && !_multi;

            // Габарит: у комплекта — по всем его деталям, у одиночного профиля — по его сечению.
            (double X0, double X1, double Y0, double Y1) size = _multi ? ProfileComposites.Bounds(src)
                              : ProfileEditor.Measure(src.Shape, src.Kind);
            // A flat section with Y1 equal to Y0 gets a height of 0.5 instead of 0, which keeps
            // _ratio finite.
            _h0 = Math.Max(0.5, size.Y1 - size.Y0);
            _w0 = Math.Max(0.5, size.X1 - size.X0);
            _h = _h0; _w = _w0; _ratio = _w0 / _h0;

            // Sampled once from the untouched source, so the dashed overlay stays fixed while the
            // sizes change.
            _ghost = ProfileComposites.Pieces(src).Select(p => p.Shape.Sample()).ToList();
            // Ключевые размеры есть только у комплекта.
            int nk = _multi && src.Keys != null ? src.Keys.Count : 0;
            // For a single profile nk is 0, so Take(0) leaves _k0 empty even when Keys exist.
            _k0 = src.Keys == null ? new double[0]
                : src.Keys.Take(nk).Select(k => k.Size).ToArray();
            // The clone lets edits change _k without touching _k0; Reset copies _k0 back into it.
            _k = (double[])_k0.Clone();

            string h = src.Kind == ProfileKind.Mullion ? "Глубина" : "Высота";
            string w = src.Kind == ProfileKind.Base ? "Вынос от стены"
                     : src.Kind == ProfileKind.Reveal ? "Глубина в стене" : "Ширина";

            _form = new PrivavexForm("Профили", "Размеры профиля",
                src.Name + " · " + src.Size + " мм · " + src.Group, 960);

            // Левая колонка: рисунок и под ним легенда. Правая: размеры и пояснения.
            var left = new StackPanel();
            var frame = new Border
            {
                Background = PrivavexForm.Light,
                CornerRadius = new CornerRadius(16),
                Child = _canvas,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            };
            left.Children.Add(frame);
            left.Children.Add(Legend());
            if (_multi) left.Children.Add(PartsLegend(src));

            var right = new StackPanel();
            // With no explicit range, DimRow derives the slider limits from the value; for
            // example, an 80 mm height gives a slider from 20 to 240.
            var hh = DimRow(right, _multi ? "Общая высота" : h, _h0, v => SetH(v));
            _hs = hh.S; _hb = hh.B;
            var ww = DimRow(right, _multi ? "Общий вынос от стены" : w, _w0, v => SetW(v));
            _ws = ww.S; _wb = ww.B;
            _lock = new CheckBox
            {
                Content = "Сохранять пропорции",
                IsChecked = true,
                FontSize = 13,
                Foreground = PrivavexForm.Ink,
                Margin = new Thickness(2, 0, 0, 16),
                ToolTip = "Меняете высоту — вынос меняется в той же пропорции, и наоборот. Дуги остаются дугами.",
            };
            // Re-checking the box captures the current proportion, not the original one.
            _lock.Checked += (s, e) => _ratio = _w / _h;
            right.Children.Add(_lock);
            if (_wall)
            {
                // For example, _w0 = 18 gives a 30 mm limit and _w0 = 45.2 gives 46. The last
                // argument of 0 lets 0 be typed, and the setter itself clamps to 0–1000.
                double recMax = Math.Ceiling(Math.Max(30, _w0));     // утопить можно хотя бы на 3 см
                var rr = DimRow(right, "Утопить в стену", 0, v => { _rec = Math.Max(0, Math.Min(v, 1000)); Sync(); }, 0, recMax, 0);
                _rs = rr.S; _rb = rr.B;
            }
            // Каждый ключевой размер — своим слайдером: от четверти до четырёх исходных.
            for (int i = 0; i < _k0.Length; i++)
            {
                int ki = i;
                double o = _k0[i];
                // For example, a 12 mm key gets a slider from 3 to 52, and a 100 mm key gets one
                // from 25 to 400. Text input for keys is accepted from 1 up.
                _keyRows.Add(DimRow(right, src.Keys[i].Label, o,
                    v => SetKey(ki, v),
                    Math.Max(1, Math.Floor(o * 0.25)),
                    Math.Ceiling(Math.Max(o * 4, o + 40)), 1));
            }
            right.Children.Add(new TextBlock
            {
                Text = (_multi
                    ? "Все детали комплекта меняются вместе, от точки привязки (латунная точка). Ключевые размеры — ниша, швы, отступы — при изменении габарита сохраняются; меняете ключевой размер — на столько же меняется габарит. "
                    : "Профиль растягивается от точки привязки (латунная точка): у плинтуса — от пола у стены, у карниза — от потолка, у молдинга — от оси. ")
                    + "Пунктир — исходное сечение.",
                FontSize = 12,
                Foreground = PrivavexForm.Gray,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 0, 0, 8),
            });
            right.Children.Add(_info);

            // Три столбца: рисунок, промежуток, размеры.
            var mid = new Grid();
            mid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(CW) });
            mid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            mid.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(right, 2);
            mid.Children.Add(left);
            mid.Children.Add(right);
            _form.AddCustom(null, mid);
            // The button is kept so Sync can enable it only when there is a buildable change.
            _apply = _form.AddPrimary("Применить", Apply);
            _form.AddSecondary("Сбросить", Reset);
            _form.AddSecondary("Отмена", _form.Close);

            // The first Sync draws the original section; Apply starts disabled because nothing has
            // changed yet.
            Sync();
        }

        public ProfileDef Show(Window owner)
        {
            // Any exception from setting Owner is swallowed, so the dialog still opens, only
            // without centring on the owner.
            if (owner != null) { try { _form.Owner = owner; _form.WindowStartupLocation = WindowStartupLocation.CenterOwner; } catch { } }
            _form.ShowDialog();
            return _result;
        }

        private static double Clamp(double v) { return Math.Max(MinSize, Math.Min(MaxSize, v)); }

        private void SetH(double v)
        {
            // When the lock is on, width follows height through the ratio. For example, ratio 0.5
            // and height 100 give width 50. Clamping either value can break the exact proportion:
            // ratio 2 with height 2000 gives 3000, not 4000.
            _h = Clamp(v);
            if (_lock.IsChecked == true) _w = Clamp(_h * _ratio);
            Sync();
        }

        private void SetW(double v)
        {
            _w = Clamp(v);
            // This is the inverse of SetH; the height is recomputed as width divided by the ratio.
            if (_lock.IsChecked == true) _h = Clamp(_w / _ratio);
            Sync();
        }

        // Ключевой размер меняет и габарит — на ту долю изменения, что приходится
        // на перекрытие размера с габаритом комплекта.
        private void SetKey(int i, double v)
        {
            // The key is clamped to 1–1000 whatever the slider range is.
            v = Math.Max(1.0, Math.Min(v, 1000));
            var key = _src.Keys[i];
            (double X0, double X1, double Y0, double Y1) b = ProfileComposites.Bounds(_src);
            double lo = Math.Min(key.A, key.B), hi = Math.Max(key.A, key.B);
            double over = key.AlongX
                ? Math.Max(0, Math.Min(hi, b.X1) - Math.Max(lo, b.X0))
                : Math.Max(0, Math.Min(hi, b.Y1) - Math.Max(lo, b.Y0));
            // For example, a key spanning Y 10–30 with bounds Y 0–20 overlaps by 10, so share is
            // 0.5. Raising the key from 20 to 26 then adds 3 mm to _h. A zero-length key has a
            // share of 0 and leaves the overall size unchanged.
            double share = hi - lo > 1e-9 ? over / (hi - lo) : 0;
            double delta = (v - _k[i]) * share;
            _k[i] = v;
            if (key.AlongX) _w = Clamp(_w + delta); else _h = Clamp(_h + delta);
            // The ratio is recaptured so a later locked height or width change keeps the new
            // proportion.
            _ratio = _w / _h;
            Sync();
        }

        // Возвращает все размеры, пропорцию и отметку к исходным.
        private void Reset()
        {
            // Sizes are restored before the check box is set. If that fires the Checked handler,
            // it recomputes the ratio from values that are already back to the originals.
            _h = _h0; _w = _w0; _rec = 0; _ratio = _w0 / _h0;
            Array.Copy(_k0, _k, _k0.Length);
            // Clearing _editing makes Sync rewrite every box, including one that had focus.
            _editing = null;
            _lock.IsChecked = true;
            Sync();
            // Clears any message left by an earlier Apply attempt.
            _form.SetStatus(null);
        }

        private bool Changed
        {
            // The tolerance is 0.05 mm. The recess is compared with 0, its fixed starting value,
            // and the keys are compared by index with _k0.
            get { return Math.Abs(_h - _h0) > 0.05 || Math.Abs(_w - _w0) > 0.05 || _rec > 0.05 || _k.Where((v, i) => Math.Abs(v - _k0[i]) > 0.05).Any(); }
        }

        private void Apply()
        {
            // With nothing changed, the dialog stays open and shows a hint instead of building a
            // copy.
            if (!Changed)
            {
                _form.SetStatus("Размеры не изменены — можно закрыть окно или задать новые.");
                return;
            }
            try
            {
                // A set is rebuilt from the overall sizes and the current keys. A single profile
                // gets both the original and the new sizes plus the recess.
                _result = _multi
                    ? ProfileEditor.MakeComposite(_src, _h, _w, _k)
                    : ProfileEditor.Make(_src, _h0, _w0, _h, _w, _rec);
            }
            catch (Exception ex) { _form.SetStatus("Не получилось: " + ex.Message); return; }
            _form.Close();
        }

        // Текущее сечение: по контуру на деталь, с её видом и материалом; null — если построить не удалось.
        private List<(List<(double U, double V)>, ProfileKind Kind, PartMat Mat)> Current()
        {
            // Cleared on every call, so a message from an earlier size does not linger.
            _problem = null;
            if (_multi)
            {
                List<ProfilePart> parts = null;
                // Resize can return null with a reason in _problem; an exception becomes the
                // reason instead.
                try { parts = ProfileComposites.Resize(_src, _h, _w, _k, out _problem, out _); }
                catch (Exception ex) { _problem = ex.Message; }
                if (parts == null) return null;
                return parts.Select(p => (p.Shape.Sample(), p.Kind, p.Mat)).ToList();
            }
            Outline o = null;
            // The outline is scaled by the new-to-original ratios. A failure here is swallowed and
            // sets no _problem, so for a single profile Sync leaves the previous drawing in place
            // and does not report it as broken.
            try { o = ProfileEditor.Build(_src.Shape, _w / _w0, _h / _h0, _rec); } catch { }
            // An outline with fewer than two segments is treated as unbuildable.
            if (o == null || o.Segments.Count < 2) return null;
            return new List<(List<(double, double)>, ProfileKind, PartMat)>
            {
                (o.Sample(), _src.Kind, PartMat.Body),
            };
        }

        // Переносит размеры в слайдеры и поля, перерисовывает сечение и пояснение.
        private void Sync()
        {
            // All Put calls, including the key rows after Current, run under _busy so none of them
            // re-enter a setter.
            _busy = true;
            Put(_hs, _hb, _h);
            Put(_ws, _wb, _w);
            if (_wall) Put(_rs, _rb, _rec);
            var parts = Current();
            for (int i = 0; i < _keyRows.Count; i++) Put(_keyRows[i].S, _keyRows[i].B, _k[i]);
            _busy = false;
            // When the geometry could not be built, the canvas keeps its previous drawing.
            if (parts != null) Render(parts);
            string size = _multi ? ProfileEditor.Num(_h) + "×" + ProfileEditor.Num(_w)
                                 : ProfileEditor.SizeText(_src, _h0, _w0, _h, _w);
            // Only a set reports failure; a single profile that fails simply keeps its last
            // picture.
            bool broken = _multi && parts == null;
            if (broken) _info.Text = "Так не получится: " + (_problem ?? "измените размеры.");
            else if (!Changed) _info.Text = _multi
                ? "Измените габарит или ключевые размеры — сечение всего комплекта перестроится сразу."
                : "Измените высоту или вынос — сечение перестроится сразу.";
            else
            {
                var name = ProfileEditor.BaseName(_src.Name) + " · изм." + (_rec > 0.01 ? ", утоплен " + ProfileEditor.Num(_rec) + " мм" : "");
                // This temporary ProfileDef exists only to produce FamilyName for the message; it
                // is not returned.
                var nd = new ProfileDef { Name = name, Size = size };
                _info.Text = "Было " + _src.Size + " мм → станет " + size + " мм."
                    + (_rec > 0.01 ? " Снаружи остаётся " + ProfileEditor.Num(Math.Max(0, _w - _rec)) + " мм." : "")
                    + (_multi ? "\nБудут созданы новые семейства «" + nd.FamilyName + " · …» — по одному на деталь (" + _src.Parts.Count + "), исходный комплект не меняется."
                              : "\nБудет создано новое семейство «" + nd.FamilyName + "», исходный профиль не меняется.")
                    + (_problem != null ? "\n⚠ " + _problem : "");
            }
            // Apply is enabled only when something changed and the set could be built.
            if (_apply != null) _apply.IsEnabled = Changed && !broken;
        }

        private void Put(Slider s, TextBox b, double v)
        {
            // The recess row exists only for wall profiles, so its slider may be null.
            if (s == null) return;
            // A WPF Slider coerces Value into its range. Widening the range first lets, say, a
            // locked width of 500 show on a slider whose maximum was 240.
            if (v > s.Maximum) s.Maximum = v;       // граничный размер не обрезается диапазоном слайдера
            if (v < s.Minimum) s.Minimum = v;
            s.Value = v;
            if (!ReferenceEquals(b, _editing)) b.Text = ProfileEditor.Num(v);
        }

        // lo — наименьшее значение, которое принимается из поля ввода и стрелками.
        private (Slider S, TextBox B) DimRow(StackPanel host, string label, double value,
            Action<double> set, double? min = null, double? max = null, double lo = MinSize)
        {
            // Without explicit limits, the slider runs from a quarter of the value (at least
            // MinSize) to the larger of three times the value or value plus 60. A value of 10
            // gives 2.5 rounded down to 2, and an upper limit of 70.
            double floor = min ?? Math.Max(MinSize, Math.Floor(value * 0.25));
            double ceil = max ?? Math.Ceiling(Math.Max(value * 3, value + 60));

            host.Children.Add(new TextBlock
            {
                Text = label + ", мм",
                FontSize = 12,
                Foreground = PrivavexForm.Gray,
                Margin = new Thickness(2, 0, 0, 6),
            });
            var slider = new Slider
            {
                Minimum = floor,
                Maximum = ceil,
                Value = value,
                IsMoveToPointEnabled = true,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                SmallChange = 0.5,
                LargeChange = 5,
            };
            var box = new TextBox
            {
                Text = ProfileEditor.Num(value),
                Style = PrivavexForm.FieldStyle(),
                Width = 96,
                VerticalAlignment = VerticalAlignment.Center,
            };

            // Slider positions are rounded to 0.5 mm: 37.26 doubles to 74.52, rounds to 75 and
            // halves to 37.5. Clearing _editing lets the box show the slider's value.
            slider.ValueChanged += (s, e) => { if (!_busy) { _editing = null; set(Math.Round(e.NewValue * 2) / 2); } };
            box.TextChanged += (s, e) =>
            {
                if (_busy) return;
                double n;
                // Text that does not parse or is out of range is ignored and the state stays as it
                // was. The box is marked as being edited before set, so Sync leaves its text
                // alone.
                if (ProfileEditor.TryNum(box.Text, out n) && n >= lo && n <= MaxSize) { _editing = box; set(n); }
            };
            // Ушли с поля — в нём снова показывается принятое значение.
            box.LostKeyboardFocus += (s, e) => { _editing = null; Sync(); };
            box.PreviewKeyDown += (s, e) =>
            {
                // Arrow keys step by 1 mm, or by 10 mm with Shift held.
                double big = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 10 : 1;
                // Enter rewrites the box with the accepted value and selects it, ready for the
                // next input.
                if (e.Key == Key.Enter) { _editing = null; Sync(); box.SelectAll(); e.Handled = true; }
                else if (e.Key == Key.Up || e.Key == Key.Down)
                {
                    double n;
                    // The step starts from the box's current text and is floored at lo; the upper
                    // limit is left to the setter's clamp.
                    if (ProfileEditor.TryNum(box.Text, out n)) { _editing = null; set(Math.Max(lo, n + (e.Key == Key.Up ? big : -big))); e.Handled = true; }
                }
            };

            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
            DockPanel.SetDock(box, Dock.Right);
            row.Children.Add(box);
            row.Children.Add(slider);
            host.Children.Add(row);
            return (slider, box);
        }

        /// <summary>
        /// Fits the current and original outlines together onto the canvas, with V pointing up and
        /// canvas Y flipped. The anchor point (0, 0) is always kept inside the bounds.
        /// </summary>
        private void Render(List<(List<(double U, double V)> Pts, ProfileKind Kind, PartMat Mat)> parts)
        {
            _canvas.Children.Clear();
            var all = parts.SelectMany(p => p.Pts).ToList();
            var both = all.Concat(_ghost.SelectMany(g => g)).ToList();
            double u0 = Math.Min(0, both.Min(p => p.U)), u1 = Math.Max(0, both.Max(p => p.U));
            double v0 = Math.Min(0, both.Min(p => p.V)), v1 = Math.Max(0, both.Max(p => p.V));
            double au1 = all.Max(p => p.U);
            double av0 = all.Min(p => p.V), av1 = all.Max(p => p.V);
            // Плинтус и врезка рисуются у стены: слева от точки привязки — стена, а снизу пол
            // или сверху потолок — смотря по какую сторону от неё лежит сечение.
            double span = Math.Max(Math.Max(u1 - u0, v1 - v0), 1);
            bool split = _src.Kind == ProfileKind.Base || _src.Kind == ProfileKind.Reveal;
            // The 0.5 mm tolerance lets a point slightly below zero still count as resting on the
            // floor; a section crossing the anchor level on both sides gets an axis line instead.
            bool floorLike = split && av0 >= -0.5;     // сечение целиком над полом
            bool ceilingLike = split && !floorLike && av1 <= 0.5;   // сечение целиком под потолком
            // A wall-side profile reserves 22% of the span left of the anchor for the wall strip.
            // Other kinds get 8% padding on every side.
            if (split) u0 = Math.Min(u0, -span * 0.22);
            else
            {
                u0 -= span * 0.08;
                u1 += span * 0.08;
                v0 -= span * 0.08;
                v1 += span * 0.08;
            }
            if (floorLike) v0 = Math.Min(v0, -span * 0.07);
            if (ceilingLike) v1 = Math.Max(v1, span * 0.07);
            // The smaller of the two scales makes the drawing fit both ways. For example, a U
            // range of 100 and a V range of 50 give min(3.74, 6.16) = 3.74 px per mm.
            double scale = Math.Min(374 / Math.Max(1e-6, u1 - u0), 308 / Math.Max(1e-6, v1 - v0));
            // The drawing is centred in the unused width; oy is measured from v1 because canvas Y
            // grows downward.
            double ox = 16 + (374 - (u1 - u0) * scale) / 2 - u0 * scale;
            double oy = 46 + (308 - (v1 - v0) * scale) / 2 + v1 * scale;
            Func<double, double, Point> map = (x, y) => new Point(ox + x * scale, oy - y * scale);

            // Стена — слева от точки привязки; пол или потолок — на её уровне.
            var orig = map(0, 0);
            if (split)
            {
                // The fill goes down first and the shared hatch over it. AddRect skips the strip
                // if the anchor maps onto the left edge.
                AddRect(0, 0, orig.X, CH, Fill);
                AddRect(0, 0, orig.X, CH, Hatch());
                if (floorLike)
                {
                    AddRect(orig.X, orig.Y, CW - orig.X, CH - orig.Y, Fill);
                    AddRect(orig.X, orig.Y, CW - orig.X, CH - orig.Y, Hatch());
                }
                if (ceilingLike)
                {
                    AddRect(orig.X, 0, CW - orig.X, orig.Y, Fill);
                    AddRect(orig.X, 0, CW - orig.X, orig.Y, Hatch());
                }
                AddLine(orig.X, 0, orig.X, CH, Face, 1.2);
                Label("стена", 8, 14, PrivavexForm.Gray, 11, System.Windows.HorizontalAlignment.Left);
                if (floorLike)
                {
                    AddLine(orig.X, orig.Y, CW, orig.Y, Face, 1.2);
                    Label("пол", 462, orig.Y + 12, PrivavexForm.Gray, 11, System.Windows.HorizontalAlignment.Right);
                }
                else if (ceilingLike)
                {
                    AddLine(orig.X, orig.Y, CW, orig.Y, Face, 1.2);
                    Label("потолок", 462, orig.Y - 12, PrivavexForm.Gray, 11, System.Windows.HorizontalAlignment.Right);
                }
                else
                {
                    AddLine(orig.X, orig.Y, CW, orig.Y, DimLine, 1, new DoubleCollection { 6, 3, 1, 3 });
                    Label("ось привязки", 462, orig.Y - 11, PrivavexForm.Gray, 11, System.Windows.HorizontalAlignment.Right);
                }
            }
            else
            {
                AddLine(0, orig.Y, CW, orig.Y, DimLine, 1, new DoubleCollection { 6, 3, 1, 3 });
                AddLine(orig.X, 0, orig.X, CH, DimLine, 1, new DoubleCollection { 6, 3, 1, 3 });
                Label("точка привязки", orig.X + 8, orig.Y + 12, PrivavexForm.Gray, 11, System.Windows.HorizontalAlignment.Left);
            }

            // Детали — каждая цветом своего материала; у светодиодной ленты под контуром свечение.
            foreach (var part in parts)
            {
                var pts = part.Pts;
                var kind = part.Kind;
                // Wall inserts are drawn white with a dark outline to read as cut into the wall.
                bool wall = kind == ProfileKind.Reveal;
                var fill = wall ? Brushes.White
                    : part.Mat == PartMat.Body ? Dark : PrivavexForm.Hex(ProfileComposites.Hex(part.Mat));
                var stroke = wall ? PrivavexForm.Ink
                    : part.Mat == PartMat.Diffuser || part.Mat == PartMat.Led ? PrivavexForm.Hex("8A6A1F")
                    : fill;
                // These overrides replace the stroke chosen just above for diffuser and metal
                // parts.
                if (part.Mat == PartMat.Diffuser) stroke = PrivavexForm.Hex("9A9AA0");
                if (part.Mat == PartMat.Metal) stroke = PrivavexForm.Hex("6B6E75");
                // The glow is added before the part's path, so the part draws on top of it.
                if (part.Mat == PartMat.Led) AddGlow(pts, map);
                _canvas.Children.Add(new Path
                {
                    Data = Outline2D(pts, map),
                    Fill = fill,
                    Stroke = stroke,
                    StrokeThickness = wall ? 1.2 : 1,
                    StrokeLineJoin = PenLineJoin.Round,
                });
            }

            // The ghost is drawn only after a change; otherwise it would lie exactly on the
            // current outline.
            if (Changed) foreach (var g in _ghost)
                _canvas.Children.Add(new Path
                {
                    Data = Outline2D(g, map),
                    Stroke = Brass,
                    StrokeThickness = 1.3,
                    StrokeDashArray = new DoubleCollection { 4, 3 },
                    StrokeLineJoin = PenLineJoin.Round,
                });

            // Dimension numbers come from the current points only, not the ghost.
            var bounds = ProfileEditor.Measure(all, _src.Kind);

            double x0 = map(bounds.X0, 0).X, x1 = map(bounds.X1, 0).X;
            // Under a ceiling, the width dimension sits below the section and is clamped to 386 to
            // stay on the 400 px canvas. Otherwise it sits above and is clamped to at least 14.
            if (ceilingLike)
            {
                // Под потолком ширина подписывается снизу сечения.
                double by0 = map(0, av0).Y;
                double hy = Math.Min(386, by0 + 22);
                AddLine(x0, by0 + 3, x0, hy + 5, DimLine, 0.8);
                AddLine(x1, by0 + 3, x1, hy + 5, DimLine, 0.8);
                Dim(x0, hy, x1, hy);
                Label(ProfileEditor.Num(bounds.X1 - bounds.X0), (x0 + x1) / 2, hy + 11, PrivavexForm.Ink, 12, System.Windows.HorizontalAlignment.Center);
            }
            else
            {
                double by0 = map(0, av1).Y;
                double hy = Math.Max(14, by0 - 22);
                AddLine(x0, by0 - 3, x0, hy - 5, DimLine, 0.8);
                AddLine(x1, by0 - 3, x1, hy - 5, DimLine, 0.8);
                Dim(x0, hy, x1, hy);
                Label(ProfileEditor.Num(bounds.X1 - bounds.X0), (x0 + x1) / 2, hy - 11, PrivavexForm.Ink, 12, System.Windows.HorizontalAlignment.Center);
            }

            double wx = map(au1, 0).X;
            {
                // Высота — справа от сечения.
                double dx = Math.Min(420, wx + 22);
                double wy0 = map(0, bounds.Y0).Y, wy1 = map(0, bounds.Y1).Y;
                AddLine(wx + 3, wy0, dx + 5, wy0, DimLine, 0.8);
                AddLine(wx + 3, wy1, dx + 5, wy1, DimLine, 0.8);
                Dim(dx, wy0, dx, wy1);
                Label(ProfileEditor.Num(bounds.Y1 - bounds.Y0), dx + 8, (wy0 + wy1) / 2, PrivavexForm.Ink, 12, System.Windows.HorizontalAlignment.Left);
            }
            // The 7 px dot is shifted by its radius so it is centred on the anchor.
            var pin = new Ellipse { Width = 7, Height = 7, Fill = Brass };
            Canvas.SetLeft(pin, orig.X - 3.5);
            Canvas.SetTop(pin, orig.Y - 3.5);
            _canvas.Children.Add(pin);
        }

        // Свечение светодиодной ленты: радиальный градиент в габарите её контура.
        private void AddGlow(List<(double U, double V)> led, Func<double, double, Point> map)
        {
            _canvas.Children.Add(Glow(led, map));
        }

        // Диаметр пятна — втрое больше габарита ленты на рисунке, но не меньше 12 и не больше cap.
        internal static FrameworkElement Glow(List<(double U, double V)> led,
            Func<double, double, Point> map, double cap = 60)
        {
            var a = map(led.Min(p => p.U), led.Max(p => p.V));       // верх-лево (V — вверх)
            var b = map(led.Max(p => p.U), led.Min(p => p.V));       // низ-право
            double dia = Math.Min(cap, Math.Max(12, Math.Max(Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y)) * 3));
            var gradient = new RadialGradientBrush();        // из центра к краям гаснет до прозрачного
            gradient.GradientStops.Add(new GradientStop(Color.FromArgb(0xB0, 0xFF, 0xD3, 0x6B), 0));
            gradient.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0xFF, 0xD3, 0x6B), 1));
            var e = new Ellipse { Width = dia, Height = dia, Fill = gradient, IsHitTestVisible = false };
            Canvas.SetLeft(e, (a.X + b.X) / 2 - dia / 2);
            Canvas.SetTop(e, (a.Y + b.Y) / 2 - dia / 2);
            return e;
        }

        // Легенда деталей комплекта — каждой по краске: так видно, из каких кусочков он собран.
        private static FrameworkElement PartsLegend(ProfileDef def)
        {
            var row = new WrapPanel { Margin = new Thickness(4, 8, 0, 0), MaxWidth = CW };
            foreach (var part in def.Parts)
            {
                bool wall = part.Kind == ProfileKind.Reveal;
                var fill = wall ? Brushes.White
                    : part.Mat == PartMat.Body ? Dark : PrivavexForm.Hex(ProfileComposites.Hex(part.Mat));
                var cell = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 2, 14, 2) };
                cell.Children.Add(new Rectangle
                {
                    Width = 12,
                    Height = 10,
                    Fill = fill,
                    Stroke = wall || part.Mat == PartMat.Diffuser ? PrivavexForm.Ink : null,
                    StrokeThickness = 0.8,
                    RadiusX = 2,
                    RadiusY = 2,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                cell.Children.Add(new TextBlock
                {
                    Text = part.Role + (wall ? " (врезка в стену)" : part.Mat == PartMat.Body ? "" : " · " + ProfileComposites.MatName(part.Mat)),
                    FontSize = 12,
                    Foreground = PrivavexForm.Gray,
                    Margin = new Thickness(6, 0, 0, 0),
                });
                row.Children.Add(cell);
            }
            return row;
        }

        /// <summary>
        /// Builds a closed, filled polygon starting at the first point, so the list needs at least
        /// one point; pts[0] throws on an empty list.
        /// </summary>
        private static PathGeometry Outline2D(List<(double U, double V)> pts, Func<double, double, Point> map)
        {
            var fig = new PathFigure { StartPoint = map(pts[0].U, pts[0].V), IsClosed = true, IsFilled = true };
            foreach (var p in pts.Skip(1)) fig.Segments.Add(new LineSegment(map(p.U, p.V), true));
            var g = new PathGeometry();
            g.Figures.Add(fig);
            return g;
        }

        /// <summary>
        /// Draws the dimension line plus a 45° tick at each end, 8 px across.
        /// </summary>
        private void Dim(double x1, double y1, double x2, double y2)
        {
            AddLine(x1, y1, x2, y2, DimLine, 1);
            AddLine(x1 - 4, y1 + 4, x1 + 4, y1 - 4, PrivavexForm.Ink, 1.2);
            AddLine(x2 - 4, y2 + 4, x2 + 4, y2 - 4, PrivavexForm.Ink, 1.2);
        }

        private void AddLine(double x1, double y1, double x2, double y2, Brush stroke, double thickness, DoubleCollection dash = null)
        {
            var l = new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = stroke, StrokeThickness = thickness };
            if (dash != null) l.StrokeDashArray = dash;
            _canvas.Children.Add(l);
        }

        private void AddRect(double x, double y, double w, double h, Brush fill)
        {
            // Zero or negative sizes are skipped, for example when the anchor lies on the canvas
            // edge.
            if (w <= 0 || h <= 0) return;
            var r = new Rectangle { Width = w, Height = h, Fill = fill };
            Canvas.SetLeft(r, x);
            Canvas.SetTop(r, y);
            _canvas.Children.Add(r);
        }

        // Подпись прижимается к краям рисунка, чтобы не вылезать за окно.
        private void Label(string text, double x, double y, Brush fg, double size, System.Windows.HorizontalAlignment align)
        {
            var tb = new TextBlock { Text = text, FontSize = size, Foreground = fg };
            // Measuring with unlimited space gives the text's natural size. Right alignment then
            // places the text's right edge at x, and Center centres it on x.
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double w = tb.DesiredSize.Width, h = tb.DesiredSize.Height;
            double left = align == System.Windows.HorizontalAlignment.Right ? x - w
                        : align == System.Windows.HorizontalAlignment.Center ? x - w / 2 : x;
            Canvas.SetLeft(tb, Math.Max(2, Math.Min(CW - w - 2, left)));
            Canvas.SetTop(tb, Math.Max(1, Math.Min(CH - h - 1, y - h / 2)));
            _canvas.Children.Add(tb);
        }

        /// <summary>
        /// Created once and reused by every hatched rectangle.
        /// </summary>
        private static Brush _hatch;

        private static Brush Hatch()
        {
            if (_hatch != null) return _hatch;
            // One 9×9 px tile with a diagonal line, repeated across the rectangle. Freezing makes
            // the brush read-only and shareable.
            var h = new DrawingBrush(new GeometryDrawing(null, new Pen(PrivavexForm.Hex("C7C7CC"), 1),
                new LineGeometry(new Point(0, 9), new Point(9, 0))))
            {
                TileMode = TileMode.Tile,
                Stretch = Stretch.None,
                Viewport = new Rect(0, 0, 9, 9),
                ViewportUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, 9, 9),
                ViewboxUnits = BrushMappingMode.Absolute,
            };
            h.Freeze();
            return _hatch = h;
        }

        private static FrameworkElement Legend()
        {
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(4, 10, 0, 0) };
            row.Children.Add(new Rectangle { Width = 14, Height = 10, Fill = Dark, RadiusX = 2, RadiusY = 2, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(new TextBlock { Text = "новое сечение", FontSize = 12, Foreground = PrivavexForm.Gray, Margin = new Thickness(6, 0, 18, 0) });
            row.Children.Add(new Line { X1 = 0, Y1 = 6, X2 = 18, Y2 = 6, Stroke = Brass, StrokeThickness = 1.5, StrokeDashArray = new DoubleCollection { 3, 2 }, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(new TextBlock { Text = "исходное", FontSize = 12, Foreground = PrivavexForm.Gray, Margin = new Thickness(6, 0, 18, 0) });
            var pin = new Ellipse { Width = 7, Height = 7, Fill = Brass, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(pin);
            row.Children.Add(new TextBlock { Text = "точка привязки", FontSize = 12, Foreground = PrivavexForm.Gray, Margin = new Thickness(6, 0, 0, 0) });
            return row;
        }
    }
}
