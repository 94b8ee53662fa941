/*
 * Borderless maximized slideshow window over a list of slides, each with an image path and a
 * title. Two Image layers take turns as front and incoming so that Go can crossfade, while decoded
 * bitmaps sit in a small cache around the current index and background tasks decode nearby slides
 * ahead of time. Keyboard, wheel and mouse handlers route into Next, Prev and Go, into the
 * black-screen and windowed toggles, and, in laser mode, into a red dot shown while the left
 * button is held. Any activity shows a HUD with progress bar, counter, title and hint, and an idle
 * timer fades it again. The first Go runs only on Loaded, after the decode width is known.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace PelvaLix.Presentation.PodUi
{
    // ── Окно кабины ────────────────────────────────────────────────────────────
    internal sealed class PodSlideWindow : Window
    {
        /// <summary>
        /// Accent brush for the progress bar, built once and shared by every window.
        /// </summary>
        private static readonly Brush Brass = PelvaLix.UI.PrivavexForm.Hex("B08D57");

        /// <summary>
        /// Never null after construction; an empty list makes Go and UpdateBar return at once.
        /// </summary>
        private readonly IList<PodSlide> _slides;
        /// <summary>
        /// Fixed for the window's lifetime: holding the left button shows the dot instead of a
        /// click advancing, and it also picks the hint text.
        /// </summary>
        private readonly bool _laser;

        /// <summary>
        /// Both start transparent; Go always loads into whichever layer is not _front and fades it
        /// in, so the two swap roles on every slide change.
        /// </summary>
        private readonly Image _a = NewImage(), _b = NewImage();   // два слоя для FLIP
        /// <summary>
        /// Null until the first Go, then the layer currently showing a slide.
        /// </summary>
        private Image _front;

        private readonly Grid _hud = new Grid { IsHitTestVisible = false };
        /// <summary>
        /// Its width is set by UpdateBar to the share of slides reached times the window width.
        /// </summary>
        private readonly Border _bar = new Border { HorizontalAlignment = HorizontalAlignment.Left, Height = 3, Width = 0 };
        private readonly TextBlock _counter = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White };
        private readonly TextBlock _title = new TextBlock { FontSize = 13, Foreground = Ui.Argb(230, 255, 255, 255), TextTrimming = TextTrimming.CharacterEllipsis };
        /// <summary>
        /// Assigned in BuildHud; ShowHud collapses it for good once the HUD has faded the first
        /// time.
        /// </summary>
        private Border _hintPill;
        /// <summary>
        /// Assigned in the constructor from the static EndCard builder.
        /// </summary>
        private readonly Grid _end;
        /// <summary>
        /// Toggled by B; not hit-testable, so clicks and the wheel still reach the window while it
        /// is dark.
        /// </summary>
        private readonly Border _black = new Border { Background = Brushes.Black, Opacity = 0, IsHitTestVisible = false };

        /// <summary>
        /// Holds only the laser dot, placed in window coordinates by MoveDot.
        /// </summary>
        private readonly Canvas _canvas = new Canvas { IsHitTestVisible = false };
        private readonly FrameworkElement _dot;

        /// <summary>
        /// ShowHud restarts it on every activity; after 2.4 s without one, its Tick stops it and
        /// fades the HUD.
        /// </summary>
        private readonly DispatcherTimer _idle = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.4) };
        /// <summary>
        /// Decoded bitmaps by slide index; Go drops entries more than 2 away from the current
        /// slide.
        /// </summary>
        private readonly Dictionary<int, BitmapSource> _cache = new Dictionary<int, BitmapSource>();
        /// <summary>
        /// Background decodes started by Preload; Get takes an entry out and waits on its Result.
        /// </summary>
        private readonly Dictionary<int, Task<BitmapSource>> _pending = new Dictionary<int, Task<BitmapSource>>();

        /// <summary>
        /// -1 means no slide yet, so Next from the start asks for Go(0).
        /// </summary>
        private int _index = -1;
        /// <summary>
        /// Pixel width passed to PodPixels.Load; 1920 until the Loaded handler replaces it.
        /// </summary>
        private int _decode = 1920;
        private bool _atEnd;
        /// <summary>
        /// True while borderless and maximized; FadeHud hides the cursor only in this state.
        /// </summary>
        private bool _full = true;
        private bool _blackOn;
        private bool _laserOn;
        /// <summary>
        /// True until the first FadeHud, so the key hint appears only during the first active
        /// period.
        /// </summary>
        private bool _hintFresh = true;
        /// <summary>
        /// Starts off-window so the first real move passes the 3-pixel threshold in OnMove.
        /// </summary>
        private Point _lastMouse = new Point(-100, -100);
        /// <summary>
        /// MinValue lets the first wheel notch pass the 220 ms debounce.
        /// </summary>
        private DateTime _lastWheel = DateTime.MinValue;

        public PodSlideWindow(IList<PodSlide> slides, bool laser)
        {
            _slides = slides ?? new List<PodSlide>();
            _laser = laser;

            Title = "Privavex · Презентация";
            Background = Brushes.Black;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Width = 1280; Height = 800;
            ShowInTaskbar = false;
            // The 1280×800 size only matters when ToggleFull switches to a normal window.
            WindowState = WindowState.Maximized;
            FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI");
            Focusable = true;
            UseLayoutRounding = true;

            _bar.Background = Brass;
            _end = EndCard();
            // BuildHud reads _laser for the hint text, so _laser must be assigned before this
            // call.
            BuildHud();

            _dot = Dot();
            _dot.Visibility = System.Windows.Visibility.Collapsed;
            _canvas.Children.Add(_dot);

            var root = new Grid { Background = Brushes.Black };
            // The two slide layers share the same cell; Go orders them with ZIndex rather than by
            // the order they are added.
            root.Children.Add(_a); root.Children.Add(_b);
            root.Children.Add(_end); root.Children.Add(_hud);
            root.Children.Add(_black); root.Children.Add(_canvas);
            Content = root;

            // One-shot: the timer stops itself, and only ShowHud starts it again.
            _idle.Tick += (s, e) => { _idle.Stop(); FadeHud(); };
            // Go(0) runs here and not in the constructor because the decode width needs the
            // presentation source and the actual window width.
            Loaded += (s, e) =>
            {
                // В пикселы экрана, а не в виртуальные: при масштабировании Windows (150 %) иначе
                // декодировали бы слайды в полтора раза жирнее родного разрешения — напрасная память.
                double dpi = 1;
                try
                {
                    var src = PresentationSource.FromVisual(this);
                    // M11 is the horizontal device scale, for example 1.5 at 150 %.
                    if (src?.CompositionTarget != null) dpi = src.CompositionTarget.TransformToDevice.M11;
                }
                catch { }
                // Worked example: a 1920-wide screen at 1.5 gives 2880, inside the 1280..4096
                // clamp; the larger of window and primary screen width is used in case the window
                // is still smaller than the screen.
                _decode = (int)Math.Max(1280, Math.Min(4096,
                          Math.Max(ActualWidth, SystemParameters.PrimaryScreenWidth) * dpi));

                // Focus is taken at once so the first key press reaches PreviewKeyDown.
                Activate(); Focus(); Keyboard.Focus(this);
                Go(0);
            };
            // On resize the bar jumps to its new width with no animation.
            SizeChanged += (s, e) => UpdateBar(false);
            PreviewKeyDown += OnKey;
            MouseWheel += OnWheel;
            MouseMove += OnMove;
            MouseLeftButtonDown += OnDown;
            MouseLeftButtonUp += OnUp;
            // Detaches both image sources and empties both caches; tasks still running are not
            // awaited.
            Closed += (s, e) => { _idle.Stop(); _a.Source = null; _b.Source = null; _cache.Clear(); _pending.Clear(); };
        }

        // ── Сборка ────────────────────────────────────────────────────────────
        private static Image NewImage()
        {
            // Uniform keeps the aspect ratio; opacity 0 lets Fade reveal the layer.
            var img = new Image { Stretch = Stretch.Uniform, Opacity = 0 };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            return img;
        }

        /// <summary>
        /// Rounded translucent backing for HUD text, placed by alignment and margin inside the HUD
        /// grid.
        /// </summary>
        private static Border Pill(UIElement child, HorizontalAlignment h, VerticalAlignment v, Thickness margin)
        {
            var b = new Border
            {
                Background = Ui.Argb(150, 0, 0, 0),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14, 6, 14, 7),
                HorizontalAlignment = h, VerticalAlignment = v, Margin = margin
            };
            b.Child = child;
            return b;
        }

        private void BuildHud()
        {
            // A 3-pixel strip along the bottom: a faint full-width track with _bar drawn over it
            // from the left.
            var footer = new Grid { VerticalAlignment = VerticalAlignment.Bottom, Height = 3 };
            footer.Children.Add(new Border { Background = Ui.Argb(46, 255, 255, 255) });
            footer.Children.Add(_bar);
            _hud.Children.Add(footer);

            _hud.Children.Add(Pill(_counter, HorizontalAlignment.Right, VerticalAlignment.Bottom, new Thickness(0, 0, 26, 20)));
            var tb = Pill(_title, HorizontalAlignment.Left, VerticalAlignment.Bottom, new Thickness(26, 0, 0, 20));
            // Together with CharacterEllipsis on _title, long titles are cut with an ellipsis at
            // this width.
            tb.MaxWidth = 900;
            _hud.Children.Add(tb);

            var hint = new TextBlock
            {
                FontSize = 13,
                Foreground = Ui.Argb(230, 255, 255, 255),
                Text = "→  дальше     ←  назад     F  окно     B  тёмный экран     Esc  выход" +
                       (_laser ? "     зажмите мышь — указка" : "     щелчок — дальше")
            };
            // Kept in a field so ShowHud can collapse it later.
            _hintPill = Pill(hint, HorizontalAlignment.Center, VerticalAlignment.Top, new Thickness(0, 22, 0, 0));
            _hud.Children.Add(_hintPill);
        }

        private static Grid EndCard()
        {
            // Starts collapsed and transparent; ShowEnd makes it visible before fading it in.
            var g = new Grid { Opacity = 0, IsHitTestVisible = false, Visibility = System.Windows.Visibility.Collapsed };
            var sp = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            sp.Children.Add(new TextBlock
            {
                Text = "N Y O R A", FontSize = 13,
                Foreground = Ui.Argb(110, 255, 255, 255), HorizontalAlignment = HorizontalAlignment.Center
            });
            sp.Children.Add(new TextBlock
            {
                Text = "Спасибо за внимание", FontSize = 40, FontWeight = FontWeights.Light,
                Foreground = Brushes.White, Margin = new Thickness(0, 12, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center
            });
            sp.Children.Add(new TextBlock
            {
                Text = "Esc — выход   ·   ← — вернуться к слайдам", FontSize = 13,
                Foreground = Ui.Argb(140, 255, 255, 255), Margin = new Thickness(0, 18, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center
            });
            g.Children.Add(sp);
            return g;
        }

        private static FrameworkElement Dot()
        {
            // 18×18 host, so MoveDot's 9-pixel offset centers it on the pointer.
            var host = new Grid { Width = 18, Height = 18, IsHitTestVisible = false };
            host.Children.Add(new Ellipse
            {
                Fill = Ui.Brush(255, 45, 45),
                // Свечение не добавляет размер: фигура остаётся 18-пиксельной, слой из Canvas не режется
                Effect = new DropShadowEffect { Color = System.Windows.Media.Color.FromRgb(255, 30, 30), BlurRadius = 26, ShadowDepth = 0, Opacity = 1 }
            });
            // Small pale core drawn over the red disc.
            host.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = Ui.Brush(255, 228, 228) });
            return host;
        }

        // ── Анимации ──────────────────────────────────────────────────────────
        private static void Fade(UIElement e, double to, double ms, double delayMs = 0)
        {
            // BeginTime delays the start; starting a new animation on the same property replaces
            // any fade still running, and the end value is held afterwards.
            var a = new DoubleAnimation(to, TimeSpan.FromMilliseconds(ms))
            {
                BeginTime = TimeSpan.FromMilliseconds(delayMs),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };
            e.BeginAnimation(UIElement.OpacityProperty, a);
        }

        /// <summary>
        /// Any load exception turns into null, both on the UI thread and inside Preload's task, so
        /// a bad file leaves an empty layer.
        /// </summary>
        private static BitmapSource LoadSafe(string path, int width)
        {
            try { return PodPixels.Load(path, width); } catch { return null; }
        }

        private BitmapSource Get(int i)
        {
            // Lookup order is cache, then a pending preload, then a synchronous load; null results
            // are never cached, so a failing slide is tried again on each visit.
            if (_cache.TryGetValue(i, out var hit)) return hit;
            if (_pending.TryGetValue(i, out var t))
            {
                // Result blocks the UI thread until the preload finishes; a null result falls
                // through to one synchronous retry.
                try { hit = t.Result; } catch { hit = null; }
                _pending.Remove(i);
            }
            if (hit == null) hit = LoadSafe(_slides[i].Path, _decode);
            if (hit != null) _cache[i] = hit;
            return hit;
        }

        private void Preload(int i)
        {
            // Skips out-of-range indices and slides already decoded or in flight, so each slide
            // has at most one task.
            if (i < 0 || i >= _slides.Count || _cache.ContainsKey(i) || _pending.ContainsKey(i)) return;
            // Path and width are copied into locals so the background task does not read window
            // fields.
            var path = _slides[i].Path; var w = _decode;
            _pending[i] = Task.Run(() => LoadSafe(path, w));
        }

        private void Go(int i)
        {
            if (_slides.Count == 0) return;
            // Past the last slide shows the end card instead of clamping.
            if (i >= _slides.Count) { ShowEnd(); return; }
            if (i < 0) i = 0;
            // After the end card the slide is loaded again even at the same index, because ShowEnd
            // faded its layer out; otherwise the same index only shows the HUD.
            if (_atEnd) HideEnd();
            else if (i == _index && _front != null) { ShowHud(); return; }

            // On the first call _front is null, so _a is used.
            var incoming = _front == _a ? _b : _a;
            incoming.Source = Get(i);
            Panel.SetZIndex(incoming, 1);
            if (_front != null)
            {
                Panel.SetZIndex(_front, 0);
                // Уходящий гаснет уже под новым — без чёрной вспышки посередине
                Fade(_front, 0, 200, 380);
            }
            // Входящий всплывает целиком — так проявление ощущается чётче, чем полупрозрачный наложенный слой
            Fade(incoming, 1, 450, 0);
            _front = incoming;
            _index = i;

            // For example, i = 0 of 12 slides gives "1 / 12".
            _counter.Text = (i + 1) + " / " + _slides.Count;
            _title.Text = _slides[i].Title;
            UpdateBar(true);
            ShowHud();

            // Next, previous and the one after next are decoded in the background.
            Preload(i + 1); Preload(i - 1); Preload(i + 2);
            // ToList is needed because removing keys while enumerating them would throw; at i = 5
            // keys 3 to 7 remain.
            foreach (var k in _cache.Keys.Where(k => Math.Abs(k - i) > 2).ToList()) _cache.Remove(k);
        }

        private void ShowEnd()
        {
            // Guard makes a second call harmless.
            if (_atEnd) return;
            _atEnd = true;
            _end.Visibility = System.Windows.Visibility.Visible;
            Fade(_end, 1, 500, 150);
            if (_front != null) Fade(_front, 0, 400);      // плавно, без вспышки
            _counter.Text = "Конец";
            UpdateBar(true);
            ShowHud();
        }

        private void HideEnd() { _atEnd = false; Fade(_end, 0, 250); }

        private void Next()
        {
            // While the screen is black, the first Next or Prev only lifts it and stays on the
            // same slide.
            if (_blackOn) { ToggleBlack(); return; }
            if (_atEnd) { ShowHud(); return; }
            Go(_index + 1);
        }

        private void Prev()
        {
            if (_blackOn) { ToggleBlack(); return; }
            // From the end card Back returns to the last slide; on the first slide it only shows
            // the HUD.
            if (_atEnd) { Go(_slides.Count - 1); return; }
            else if (_index > 0) { Go(_index - 1); return; }
            ShowHud();
        }

        private void UpdateBar(bool animate)
        {
            if (_slides.Count == 0 || ActualWidth <= 0) return;
            // Example: slide 3 of 10 in a 1600-pixel window gives 480; on the end card it is the
            // full width.
            double width = ActualWidth * (_atEnd ? 1.0 : (_index + 1.0) / _slides.Count);
            if (animate)
            {
                var a = new DoubleAnimation(width, TimeSpan.FromMilliseconds(380))
                    { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                _bar.BeginAnimation(WidthProperty, a);
            }
            else
            {
                // The running animation is removed first, since its held value would otherwise
                // override the local Width.
                _bar.BeginAnimation(WidthProperty, null);
                _bar.Width = width;
            }
        }

        private void ShowHud()
        {
            if (!_hintFresh) _hintPill.Visibility = System.Windows.Visibility.Collapsed;
            // Animates from the current value, cancelling a fade-out still in progress.
            _hud.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(160)));
            // While the laser is on, the cursor stays hidden.
            if (!_laserOn) ClearValue(CursorProperty);
            // Stop then Start restarts the 2.4 s countdown.
            _idle.Stop(); _idle.Start();
        }

        private void FadeHud()
        {
            Fade(_hud, 0, 700);
            _hintFresh = false;
            // Курсор прячем лишь в полноэкранном режиме: держать его в свёрнутом окне страшно поймать — тогда
            // он бы исчез насовсем, а показ снова завязан на движение мыши внутри окна.
            if (_full && !_laserOn) Cursor = Cursors.None;
        }

        private void ToggleBlack()
        {
            _blackOn = !_blackOn;
            Fade(_black, _blackOn ? 1 : 0, 300);
        }

        private void ToggleFull()
        {
            if (_full)
            {
                // Leaving full screen gives a normal bordered, resizable window.
                WindowState = WindowState.Normal; WindowStyle = WindowStyle.SingleBorderWindow; ResizeMode = ResizeMode.CanResize;
            }
            else
            {
                WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
                // If the bordered window was already maximized, setting Maximized alone would
                // change nothing; going through Normal makes it maximize again with the borderless
                // style.
                WindowState = WindowState.Normal; WindowState = WindowState.Maximized;
            }
            _full = !_full;
            ShowHud();
        }

        // ── Ввод ──────────────────────────────────────────────────────────────
        private void OnKey(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                // Unlisted keys return before Handled is set, so they pass on.
                case Key.Right: case Key.Down: case Key.Space: case Key.PageDown: case Key.Enter: case Key.N: Next(); break;
                case Key.Left: case Key.Up: case Key.PageUp: case Key.Back: case Key.P: Prev(); break;
                // Home and End lift the black screen before jumping.
                case Key.Home: if (_blackOn) ToggleBlack(); Go(0); break;
                // End goes to the last slide, not to the end card.
                case Key.End: if (_blackOn) ToggleBlack(); Go(_slides.Count - 1); break;
                case Key.Escape: Close(); break;
                case Key.F: case Key.F11: ToggleFull(); break;
                case Key.B: case Key.OemPeriod: ToggleBlack(); break;
                default: return;
            }
            e.Handled = true;
        }

        private void OnWheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled = true;
            // Дребезг колёсика не должен перелистывать по два-три слайда разом
            if ((DateTime.Now - _lastWheel).TotalMilliseconds < 220) return;
            _lastWheel = DateTime.Now;
            // Negative Delta, a notch toward the user, advances.
            if (e.Delta < 0) Next(); else Prev();
        }

        private void OnMove(object sender, MouseEventArgs e)
        {
            var pos = e.GetPosition(this);
            // While the button is held, movement only moves the dot and does not wake the HUD.
            if (_laserOn) { MoveDot(pos); return; }
            // Moves under 3 pixels are ignored so pointer jitter does not keep the HUD awake.
            if ((pos - _lastMouse).Length < 3) return;
            _lastMouse = pos;
            ShowHud();
        }

        private void OnDown(object sender, MouseButtonEventArgs e)
        {
            // Without laser mode a click simply advances.
            if (!_laser) { Next(); return; }
            // Capture keeps MouseMove and MouseUp arriving even when the pointer leaves the
            // window.
            _laserOn = true; CaptureMouse();
            Cursor = Cursors.None;
            MoveDot(e.GetPosition(this));
            _dot.Visibility = System.Windows.Visibility.Visible;
        }

        private void OnUp(object sender, MouseButtonEventArgs e)
        {
            if (!_laserOn) return;
            _laserOn = false; ReleaseMouseCapture();
            _dot.Visibility = System.Windows.Visibility.Collapsed;
            ClearValue(CursorProperty);
            ShowHud();
        }

        /// <summary>
        /// Half of the 18-pixel host, so the dot is centered on the pointer.
        /// </summary>
        private void MoveDot(Point p) { Canvas.SetLeft(_dot, p.X - 9); Canvas.SetTop(_dot, p.Y - 9); }
    }
}
