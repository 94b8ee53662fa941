/*
 * Image helpers for the presentation board built on WPF imaging: loading a frozen, downscaled
 * bitmap, reading pixel size, extracting a dominant-colour palette and drawing that palette to a
 * PNG. PaletteFromFile loads through Load at 160 px, converts the pixels to Lab with PodColor,
 * clusters them with k-means seeded by farthest-point picking, and returns swatches sorted by
 * share. SavePalette takes those swatches with per-swatch material name lists matched by index and
 * draws a header, a proportional colour strip and one row per swatch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelvaLix.Presentation.PodCore;

namespace PelvaLix.Presentation.PodUi
{
    /// <summary>Картинки: чтение в нужной ширине, размер, палитра по картинке и PNG палитры.</summary>
    internal static class PodPixels
    {
        /// <summary>Картинка, декодированная сразу в ширину decodeWidth; файл не держится, результат заморожен.</summary>
        public static BitmapSource Load(string path, int decodeWidth)
        {
            var b = new BitmapImage();
            b.BeginInit();
            b.CacheOption = BitmapCacheOption.OnLoad;
            // Reading the bytes into memory lets the file close at once; with OnLoad the image is
            // decoded at EndInit, and Freeze makes the bitmap usable from other threads.
            b.StreamSource = new MemoryStream(File.ReadAllBytes(path));
            // Only the width is set, so WPF scales the height to keep the aspect ratio; zero or a
            // negative width keeps the native size.
            if (decodeWidth > 0) b.DecodePixelWidth = decodeWidth;
            b.EndInit();
            b.Freeze();
            return b;
        }

        /// <summary>Размер в пикселях; (0, 0), если картинку прочитать нельзя.</summary>
        public static (int W, int H) Size(string path)
        {
            // Декодер вынесен в отдельный метод: без WPF (или с битым файлом) ответ тот же — (0, 0).
            try { return Decode(path); }
            catch { return (0, 0); }
        }

        static (int W, int H) Decode(string path)
        {
            using var f = File.OpenRead(path);
            // DelayCreation postpones decoding, so only the first frame's dimensions are read.
            var d = BitmapDecoder.Create(f, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
            return (d.Frames[0].PixelWidth, d.Frames[0].PixelHeight);
        }

        /// <summary>
        /// k главных цветов картинки с долями (сумма 1), от самого большого. Картинка уменьшается
        /// до 160 px, цвета группируются k-средними в L*a*b*; старт детерминированный, так что одна
        /// картинка всегда даёт одну палитру.
        /// </summary>
        public static List<PodSwatch> PaletteFromFile(string path, int k)
        {
            var src = Load(path, 160);
            // Converting to Bgra32 fixes the byte layout to B, G, R, A per pixel whatever the
            // source format, which the index arithmetic below relies on.
            var conv = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
            int w = conv.PixelWidth, h = conv.PixelHeight;
            var px = new byte[w * h * 4];
            conv.CopyPixels(px, w * 4, 0);

            var rgb = new List<(byte R, byte G, byte B)>();
            for (int i = 0; i < px.Length; i += 4)
                if (px[i + 3] >= 128) rgb.Add((px[i + 2], px[i + 1], px[i]));
            if (rgb.Count == 0) throw new InvalidOperationException("в картинке нет непрозрачных пикселей");
            var lab = rgb.Select(c => PodColor.Lab(c.R, c.G, c.B)).ToArray();
            // k is clamped to between 1 and the number of opaque pixels, so asking for 8 colours
            // from a 5-pixel image gives at most 5 centres.
            k = Math.Max(1, Math.Min(k, lab.Length));

            // Старт: первый центр — средний пиксель, дальше — самый далёкий от уже выбранных.
            var centers = new List<PodLab> { lab[lab.Length / 2] };
            // near[i] holds each pixel's distance to its closest chosen centre; each new centre is
            // the pixel with the largest such distance, ties going to the lowest index.
            var near = lab.Select(p => PodColor.DeltaE(p, centers[0])).ToArray();
            while (centers.Count < k)
            {
                int far = 0;
                for (int i = 1; i < lab.Length; i++) if (near[i] > near[far]) far = i;
                centers.Add(lab[far]);
                for (int i = 0; i < lab.Length; i++) near[i] = Math.Min(near[i], PodColor.DeltaE(lab[i], lab[far]));
            }

            var group = new int[lab.Length];
            // At most 20 assign-and-update passes; the loop stops early once a pass after the
            // first reassigns no pixel.
            for (int pass = 0; pass < 20; pass++)
            {
                bool moved = false;
                for (int i = 0; i < lab.Length; i++)
                {
                    // Each pixel goes to its nearest centre, ties to the lower index; group starts
                    // at all zeros, so on pass 0 a pixel nearest to centre 0 does not count as
                    // moved, hence the pass > 0 check.
                    int best = 0;
                    for (int c = 1; c < k; c++)
                        if (PodColor.DeltaE(lab[i], centers[c]) < PodColor.DeltaE(lab[i], centers[best])) best = c;
                    if (best != group[i]) { group[i] = best; moved = true; }
                }
                for (int c = 0; c < k; c++)
                {
                    double l = 0, a = 0, b = 0; int n = 0;
                    for (int i = 0; i < lab.Length; i++)
                        if (group[i] == c) { l += lab[i].L; a += lab[i].A; b += lab[i].B; n++; }
                    // A centre left with no pixels keeps its previous position.
                    if (n > 0) centers[c] = new PodLab(l / n, a / n, b / n);
                }
                if (!moved && pass > 0) break;
            }

            // Цвет образца — средний sRGB его пикселей (так HEX совпадает с тем, что видно на картинке).
            var pal = new List<PodSwatch>();
            for (int c = 0; c < k; c++)
            {
                // The swatch colour averages the original sRGB bytes, not the Lab centre; integer
                // division truncates, e.g. reds 10 and 11 give 10.
                long r = 0, g = 0, b = 0; int n = 0;
                for (int i = 0; i < rgb.Count; i++)
                    if (group[i] == c) { r += rgb[i].R; g += rgb[i].G; b += rgb[i].B; n++; }
                // Empty clusters, which arise when duplicate pixels were picked as several
                // centres, are skipped, so the palette can hold fewer than k swatches.
                if (n == 0) continue;
                // Share is the fraction of opaque pixels, so the shares of the returned swatches
                // sum to 1.
                var s = new PodSwatch { R = (byte)(r / n), G = (byte)(g / n), B = (byte)(b / n), Share = (double)n / rgb.Count };
                s.Lab = PodColor.Lab(s.R, s.G, s.B);
                pal.Add(s);
            }
            return pal.OrderByDescending(s => s.Share).ToList();
        }

        /// <summary>PNG палитры: проект, полоса по долям, по строке на цвет — HEX, доля, материалы.</summary>
        public static void SavePalette(string pngPath, IList<PodSwatch> pal, string project, IList<List<string>> materialNamesPerSwatch)
        {
            const double W = 1600, side = 80, top = 200, stripH = 60, rowH = 120, chip = 88;
            // Height grows by rowH per swatch: with 5 swatches it is 200 + 60 + 60 + 600 + 60 =
            // 980 px.
            double H = top + stripH + 60 + pal.Count * rowH + 60;
            var ink = Ui.Brush(0x1D, 0x1D, 0x1F);
            var gray = Ui.Brush(0x86, 0x86, 0x8B);

            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, W, H));
                Txt(dc, "PRIVAVEX · ПОДАЧА · МУДБОРД", 17, gray, side, 60, false);
                Txt(dc, project ?? "", 40, ink, side, 90, true);

                // The strip divides the 1440 px inner width in proportion to share; the 1e-9 floor
                // keeps an empty palette from dividing by zero.
                double total = Math.Max(1e-9, pal.Sum(p => p.Share)), x = side;
                foreach (var p in pal)
                {
                    double w = (W - 2 * side) * p.Share / total;
                    dc.DrawRectangle(Ui.Brush(p.R, p.G, p.B), null, new Rect(x, top, w, stripH));
                    x += w;
                }

                double y = top + stripH + 60;
                for (int i = 0; i < pal.Count; i++, y += rowH)
                {
                    var p = pal[i];
                    // Very light colours (L* above 88) get a thin gray outline so the chip stays
                    // visible on the white page.
                    var edge = p.Lab.L > 88 ? new Pen(gray, 1) : null;
                    dc.DrawRoundedRectangle(Ui.Brush(p.R, p.G, p.B), edge, new Rect(side, y, chip, chip), 12, 12);
                    Txt(dc, "#" + p.Hex, 26, ink, side + chip + 30, y + 4, true);
                    Txt(dc, Math.Round(p.Share * 100).ToString("0") + " % картинки", 17, gray, side + chip + 30, y + 44, false);
                    // A swatch with no material list draws an empty block; at most the first three
                    // names are drawn, one per line.
                    var names = i < materialNamesPerSwatch.Count ? materialNamesPerSwatch[i] : new List<string>();
                    Txt(dc, string.Join("\n", names.Take(3)), 18, ink, side + chip + 330, y + 6, false);
                }
            }

            // At 96 DPI one device-independent unit is one pixel, so the PNG is 1600 px wide, and
            // the fractional height is rounded up.
            var rt = new RenderTargetBitmap((int)W, (int)Math.Ceiling(H), 96, 96, PixelFormats.Pbgra32);
            rt.Render(dv);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rt));
            // The target folder is created if absent, and File.Create overwrites an existing file.
            Directory.CreateDirectory(Path.GetDirectoryName(pngPath));
            using (var fs = File.Create(pngPath)) enc.Save(fs);
        }

        static void Txt(DrawingContext dc, string s, double size, Brush b, double x, double y, bool bold)
            => dc.DrawText(new FormattedText(s, Tools.RevitHelpers.RuCulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
                size, b, 1.0), new Point(x, y));
    }
}
