/*
 * Renders a flat-color schematic preview of a sheet layout to a PNG and caches it on disk,
 * returning the file path or null. Get looks for a non-empty cached file named from Version and
 * the layout id. If there is none, it calls Render into a unique temp file and then moves that
 * file into place. Render draws the paper and shadow, then the sheet frame, then each zone through
 * the Zone switch. Each zone gets its own Random, seeded from the layout id and the zone's index,
 * so re-rendering a layout repeats the same noise and bar lengths. All geometry is given in sheet
 * units and turned into pixels by R and Pt, which shift by a fixed offset, scale by S and add Pad.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelvaLix.Tools;

namespace PelvaLix.UI
{
    /// <summary>
    /// Schematic flat-color previews of each sheet layout: title block frame, plans, elevations,
    /// sections with material hatches (concrete / insulation / gypsum / screed / brick), schedules,
    /// legends, renders and swatches. Rendered once per layout into
    /// %LOCALAPPDATA%\PelvaLix\SheetPreviews\v1_&lt;id&gt;.png.
    /// </summary>
    internal static class SheetPreview
    {
        /// <summary>
        /// The version number is part of every cache file name. Changing it makes Get ignore PNGs
        /// written under another number and render new ones.
        /// </summary>
        private const int Version = 1;
        /// <summary>
        /// Pixels per sheet unit. Every sheet-unit coordinate passes through R or Pt, which
        /// multiply by this.
        /// </summary>
        private const double S = 1.5;
        /// <summary>
        /// Pixel margin around the paper rectangle, leaving room for the drop shadow that Render
        /// draws outside the paper.
        /// </summary>
        private const double Pad = 14d;
        /// <summary>
        /// Recomputed on each access. Get creates the directory before building any path inside it.
        /// </summary>
        private static string Folder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelvaLix", "SheetPreviews");

        /// <summary>
        /// Returns the cached PNG when it exists and is non-empty. Otherwise it renders a new one.
        /// It returns null when directory creation, rendering or saving throws.
        /// </summary>
        public static string Get(SheetLayout l)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                string path = Path.Combine(Folder, "v" + Version + "_" + l.Id + ".png");
                // The length check means a zero-byte file at the cache path is not treated as a
                // hit, so it gets rendered again.
                if (File.Exists(path) && new FileInfo(path).Length > 0) return path;
                // A new Guid gives each call its own temp name, so two calls rendering the same
                // layout at once never write into the same file.
                string tmp = path + "." + Guid.NewGuid().ToString("N").Substring(0, 6) + ".tmp";
                // Render writes the whole PNG into the temp file first, so the cache name only
                // ever receives a finished file.
                Render(l, tmp);
                // The existing file is deleted first because File.Move throws when the target
                // exists. If the swap fails, the caller still gets the rendered temp file while it
                // exists, and null once it is gone.
                try { if (File.Exists(path)) File.Delete(path); File.Move(tmp, path); }
                catch { return File.Exists(tmp) ? tmp : null; }
                return path;
            }
            catch { return null; }
        }

        #region Brushes & pens

        /// <summary>
        /// Every palette brush is built through B and therefore frozen, so the same instances are
        /// reused by every render.
        /// </summary>
        private static readonly Brush Ink = B("1D1D1F");
        private static readonly Brush Gray = B("6E6E73");
        private static readonly Brush Gray2 = B("86868B");
        private static readonly Brush Gray3 = B("B9B9BF");
        private static readonly Brush LineB = B("D2D2D7");
        private static readonly Brush Light = B("F5F5F7");
        private static readonly Brush Paper = B("FFFFFF");
        private static readonly Brush Brass = B("B08D57");
        private static readonly Brush BrassLight = B("E9DCC6");
        private static readonly Brush Oak = B("C9A47A");
        private static readonly Brush OakLight = B("E8D6BC");
        private static readonly Brush Walnut = B("8C6A4F");
        private static readonly Brush Trav = B("E6DCCB");
        private static readonly Brush TravLight = B("F1EBE1");
        private static readonly Brush Micro = B("B5AFA5");
        private static readonly Brush Sage = B("A7B99B");
        private static readonly Brush Blue = B("93A9BE");
        private static readonly Brush BlueDark = B("5E86A8");
        private static readonly Brush BlueLight = B("DDE6EE");
        private static readonly Brush Terra = B("C0533A");
        private static readonly Brush TerraLight = B("F1D5CC");
        private static readonly Brush Black = B("2B2B2D");
        private static readonly Brush Warm = B("F7F4EE");
        private static readonly Brush Furn = B("F1ECE3");

        // render palettes: back wall, side walls (2), ceiling, floor (2), sofa, table, back accent
        private static readonly string[][] Palettes =
        {
            new[] { "E9E1D4", "DCCFBC", "E3D8C7", "F3EEE6", "C9A57C", "A9845A", "8C9A86", "EFE8DC", "B08D57" },
            new[] { "D9D4CC", "CBC5BB", "D2CCC2", "EEEBE6", "A39686", "877B6D", "2B2B2D", "E6DCCB", "C9A47A" },
            new[] { "E6DCCB", "D8CCB8", "DED3C1", "F2EDE4", "D2B48C", "B39064", "B86A4B", "F1EBE1", "2B2B2D" },
            new[] { "3A3936", "2F2E2C", "343330", "44423E", "6B5239", "4E3B29", "C9B79C", "5A564F", "B08D57" },
        };

        /// <summary>
        /// Parses six hex digits as RRGGBB, with a as the alpha from 0 to 255. For example,
        /// B("000000", 6) is black at about 2% opacity. The brush is frozen before it is returned.
        /// </summary>
        private static SolidColorBrush B(string hex, byte a = 255)
        { var b = new SolidColorBrush(Color.FromArgb(a, Convert.ToByte(hex.Substring(0, 2), 16),
            Convert.ToByte(hex.Substring(2, 2), 16), Convert.ToByte(hex.Substring(4, 2), 16))); b.Freeze(); return b; }
        /// <summary>
        /// Gives an opaque Color instead of a brush, for the gradient brush constructors, which
        /// take colors.
        /// </summary>
        private static Color C(string hex) => Color.FromRgb(Convert.ToByte(hex.Substring(0, 2), 16),
            Convert.ToByte(hex.Substring(2, 2), 16), Convert.ToByte(hex.Substring(4, 2), 16));

        // square corners/caps through a frozen, configured pen
        private static Pen P(Brush b, double w, double dash = 0)
        {
            // Miter joins and flat caps keep rectangle corners and line ends square, as in
            // drafting linework.
            var pen = new Pen(b, w) { LineJoin = PenLineJoin.Miter, StartLineCap = PenLineCap.Flat, EndLineCap = PenLineCap.Flat };
            // WPF dash lengths are multiples of the pen thickness. A dash of 3 gives 3 widths on
            // and 2.25 widths off. A dash of zero or less leaves the pen solid.
            if (dash > 0) pen.DashStyle = new DashStyle(new[] { dash, dash * 0.75 }, 0);
            pen.Freeze(); return pen;
        }

        /// <summary>
        /// Maps a sheet-unit rectangle to pixels: shift 20 right and 5 down, scale by S, add Pad.
        /// For example, R(0,0,395,287) becomes (44, 21.5, 592.5, 430.5). That lies inside the 630 ×
        /// 445.5 paper drawn at (14, 14).
        /// </summary>
        private static Rect R(double x, double y, double w, double h) => new Rect(Pad + (20 + x) * S, Pad + (5 + y) * S, w * S, h * S);
        /// <summary>
        /// Point version of R. Frame often takes Pt(x, …).X and Pt(0, y).Y on their own, to turn a
        /// single sheet coordinate into a pixel value for Bar or Txt.
        /// </summary>
        private static Point Pt(double x, double y) => new Point(Pad + (20 + x) * S, Pad + (5 + y) * S);

        #endregion

        #region Frame

        /// <summary>
        /// Polynomial string hash: start at 17, then h = h·31 + char for each character. Overflow
        /// wraps, and the sign bit is masked off so the seed is non-negative. A null id hashes like
        /// an empty one, to 17. For example, "a" gives 17·31 + 97 = 624. The same id gives the same
        /// seed in every run.
        /// </summary>
        private static int Seed(string s) { int h = 17; foreach (char c in s ?? "") h = h * 31 + c; return h & int.MaxValue; }

        /// <summary>
        /// Draws the whole sheet into a DrawingVisual, rasterizes it once at 96 dpi and encodes it
        /// as PNG to the given path.
        /// </summary>
        private static void Render(SheetLayout l, string path)
        {
            // W and H are the paper size in pixels. The bitmap adds Pad on every side: ceil(630 +
            // 28) = 658 by ceil(473.5) = 474.
            const double W = 630, H = 445.5;
            int pw = (int)Math.Ceiling(W + 2 * Pad), ph = (int)Math.Ceiling(H + 2 * Pad);
            var vis = new DrawingVisual();
            // The shadow loop stacks seven rounded rectangles, each black at alpha 6. They are
            // offset 3 px down and grow by 1.4 px per step, so overlaps build up darker near the
            // paper edge. The paper and its thin border are drawn over them.
            using (var dc = vis.RenderOpen())
            {
                // far shadow + paper
                for (int i = 7; i >= 1; i--)
                    dc.DrawRoundedRectangle(B("000000", 6), null, new Rect(Pad - i * 0.7 + 0.5, Pad - i * 0.7 + 3, W + i * 1.4, H + i * 1.4), 2 + i, 2 + i);
                dc.DrawRectangle(Paper, P(B("DADADF", 255), 0.8), new Rect(Pad, Pad, W, H));
                // The frame is drawn before the zones, so zone content paints over any frame lines
                // it overlaps.
                Frame(dc, l.Frame);

                // The zone index feeds the seed as Seed(id) + 101·index. This gives each zone a
                // different but repeatable random stream.
                int zi = 0;
                foreach (var z in l.Zones)
                {
                    var rnd = new Random(Seed(l.Id) + 101 * zi++);
                    Rect zr = R(z.X, z.Y, z.W, z.H);
                    // An exception inside one zone is swallowed. Whatever that zone drew before
                    // the throw stays, and the remaining zones still render.
                    try { Zone(dc, z, zr, rnd); } catch { /* one bad zone never kills the layout */ }
                }
            }
            // Pbgra32 keeps the shadow's alpha. At 96 dpi, one drawing unit is exactly one pixel
            // of the bitmap.
            var bmp = new RenderTargetBitmap(pw, ph, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(vis);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            // File.Create overwrites any file at the path. The stream is closed before Get tries
            // to move the file.
            using (var fs = File.Create(path)) enc.Save(fs);
        }

        /// <summary>
        /// Always draws the outer border of the drawing area. The Title kind adds two short center
        /// guides and a centered brass text, then stops. Portrait and every other kind draw a
        /// title-block strip between sheet y 272 and 287.
        /// </summary>
        private static void Frame(DrawingContext dc, FrameKind f)
        {
            Pen o = P(Ink, 1), th = P(Ink, 0.5);
            dc.DrawRectangle(null, o, R(0, 0, 395, 287));
            if (f == FrameKind.Title)
            {
                var ld = P(Gray3, 0.6);
                dc.DrawLine(ld, Pt(195, 1), Pt(195, 31));
                dc.DrawLine(ld, Pt(195, 260), Pt(195, 287));
                Centered(dc, "N Y O R A", 7, Brass, Pt(195, 255));
                return;
            }
            // sx is the right end of the title strip. The portrait strip stops at 325, where a
            // full-height line splits off a side column.
            double sx = f == FrameKind.Portrait ? 325 : 395;
            // Column dividers of the strip in sheet units. Entries 8 to 11 are reused below to
            // place the description bars, the name bars, the brass text and the number.
            double[] xs = f == FrameKind.Portrait
                ? new double[] { 20, 40, 55, 65, 85, 105, 120, 130, 200, 255, 295, 310 }
                : new double[] { 20, 40, 55, 65, 85, 105, 120, 130, 225, 315, 365, 380 };
            if (f == FrameKind.Portrait)
                dc.DrawLine(o, Pt(325, 0), Pt(325, 287));
            dc.DrawLine(o, Pt(0, 272), Pt(sx, 272));
            foreach (double x in xs) dc.DrawLine(th, Pt(x, 272), Pt(x, 287));
            // The row lines at 277 and 282 split the strip into three rows. They only cross the
            // left block (0 to 130) and the right block from xs[10] to sx.
            foreach (double y in new[] { 277, 282 })
            {
                dc.DrawLine(th, Pt(0, y), Pt(130, y));
                dc.DrawLine(th, Pt(xs[10], y), Pt(sx, y));
            }
            // Placeholder bars fill a 3 × 4 grid of small cells. Bar width is (cell width − 5) · S
            // · f, where f cycles 0.5, 0.6, 0.7 by (r + c) % 3. For example, row 0 column 0 gives
            // 15 · 1.5 · 0.5 = 11.25 px.
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 4; c++)
                {
                    double x0 = new[] { 0, 20, 40, 65 }[c], x1 = new[] { 20, 40, 55, 85 }[c];
                    Bar(dc, Pt(x0 + 2, 274.2 + r * 5).X, Pt(0, 274.2 + r * 5).Y, (x1 - x0 - 5) * S * (0.5 + 0.1 * ((r + c) % 3)), 1.3, Gray3);
                }
            // ds, de and dn are the left edges of the description, name and brass-text cells.
            double ds = 130, de = xs[8], dn = xs[9];
            // Three bars shrink to 75%, 55% and 35% of the cell's usable width. On landscape, de =
            // 225, so the first bar is (225 − 130 − 10) · 1.5 · 0.75 ≈ 95.6 px.
            Bar(dc, Pt(ds + 3, 275.5).X, Pt(0, 275.5).Y, (de - ds - 10) * S * 0.75, 2, Ink);
            Bar(dc, Pt(ds + 3, 280).X, Pt(0, 280).Y, (de - ds - 10) * S * 0.55, 2, Ink);
            Bar(dc, Pt(ds + 3, 284).X, Pt(0, 284).Y, (de - ds - 10) * S * 0.35, 1.3, Gray2);
            Bar(dc, Pt(de + 3, 277).X, Pt(0, 277).Y, (dn - de - 8) * S * 0.7, S, Gray2);
            Bar(dc, Pt(de + 3, 281.5).X, Pt(0, 281.5).Y, (dn - de - 8) * S * 0.5, S, Gray2);
            // Txt places text by its top-left corner, so these y values sit slightly above the row
            // centers.
            Txt(dc, "PRIVAVEX", 5.5, Brass, Pt(dn + 3, 278).X, Pt(0, 277.4).Y, true);
            Txt(dc, "12", 6, Ink, Pt(xs[11] + 4, 282).X, Pt(0, 281.6).Y, true);
        }

        #endregion

        #region Zone dispatch

        /// <summary>
        /// Routes a zone to its drawing routine. Variant and Style pick the sub-design. Render,
        /// Image, Swatches and Title zones take no Random. Any kind not listed falls through to the
        /// text-block placeholder.
        /// </summary>
        private static void Zone(DrawingContext dc, SheetZone z, Rect r, Random rnd)
        {
            switch (z.Kind)
            {
                case ZoneKind.Plan: Plan(dc, r, z.Style, rnd); break;
                case ZoneKind.Elevation: Elevation(dc, r, z.Variant, rnd); break;
                case ZoneKind.Section: Node(dc, r, z.Variant, rnd); break;
                case ZoneKind.Table: Table(dc, r, z.Variant, rnd); break;
                case ZoneKind.Legend: LegendBox(dc, r, rnd); break;
                case ZoneKind.Render: Perspective(dc, r, z.Variant); break;
                case ZoneKind.Image: Photo(dc, r); break;
                case ZoneKind.Swatches: Swatches(dc, r); break;
                case ZoneKind.Title: TitleText(dc, r, z.Sample); break;
                case ZoneKind.Openings: Openings(dc, r, z.Variant, rnd); break;
                default: TextBlockZone(dc, r, z.Variant, z.Sample, rnd); break;
            }
        }

        #endregion

        #region Drawing primitives

        /// <summary>
        /// A pill-shaped placeholder for a line of text: height h, centered vertically on y,
        /// starting at x. Widths of 0.5 or less are skipped, so computed widths that come out
        /// negative draw nothing.
        /// </summary>
        private static void Bar(DrawingContext dc, double x, double y, double w, double h, Brush b)
        {
            if (w <= 0.5) return;
            dc.DrawRoundedRectangle(b, null, new Rect(x, y - h / 2, w, h), h / 2, h / 2);
        }

        /// <summary>
        /// A null string is treated as empty. The culture comes from RevitHelpers.RuCulture. Bold
        /// means SemiBold Segoe UI. A pixelsPerDip of 1 matches the 96 dpi bitmap.
        /// </summary>
        private static FormattedText Make(string s, double size, Brush b, bool bold) =>
            new FormattedText(s ?? "", RevitHelpers.RuCulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal,
                    bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal), size, b, 1);

        private static void Txt(DrawingContext dc, string s, double size, Brush b, double x, double y, bool bold) =>
            dc.DrawText(Make(s, size, b, bold), new Point(x, y));

        /// <summary>
        /// Uses the measured Width and Height so the text's center lands on at. The rotation is
        /// about at by −angle, so an angle of 90 turns the text counterclockwise, as used for
        /// vertical dimension labels. The transform is pushed and popped only when the angle is
        /// non-zero, which keeps the stack balanced.
        /// </summary>
        private static void Centered(DrawingContext dc, string s, double size, Brush b, Point at, double angle = 0, bool bold = false)
        {
            var ft = Make(s, size, b, bold);
            if (angle != 0) dc.PushTransform(new RotateTransform(-angle, at.X, at.Y));
            dc.DrawText(ft, new Point(at.X - ft.Width / 2, at.Y - ft.Height / 2));
            if (angle != 0) dc.Pop();
        }

        /// <summary>
        /// Width and height are clamped to at least 1, because WPF's Rect rejects negative sizes.
        /// For example, a 10-wide zone inset by 4 and 8 gets width 1, not −2.
        /// </summary>
        private static Rect Inset(Rect r, double l, double t, double rr, double b) =>
            new Rect(r.X + l, r.Y + t, Math.Max(1, r.Width - l - rr), Math.Max(1, r.Height - t - b));

        /// <summary>
        /// Returns the largest rectangle with width/height = aspect, centered in area. For example,
        /// area 200 × 100 with aspect 1.32 first tries h = 151.5, which is too tall. So h = 100, w
        /// = 132, and it is offset 34 px from the left.
        /// </summary>
        private static Rect Fit(Rect area, double aspect)
        {
            double w = area.Width, h = w / aspect;
            if (h > area.Height) { h = area.Height; w = h * aspect; }
            return new Rect(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);
        }

        // closed/open polylines
        private static Geometry Poly(bool closed, params Point[] p)
        {
            // Needs at least one point, since p[0] starts the figure. Closed makes the figure both
            // filled and closed. Open gives a stroke-only polyline. The result is frozen.
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(p[0], closed, closed);
                ctx.PolyLineTo(p.Skip(1).ToList(), true, true);
            }
            g.Freeze();
            return g;
        }

        /// <summary>
        /// A stroked, unfilled minor arc between the two points with a circular radius. Door and
        /// the outlet symbols pick the side through dir.
        /// </summary>
        private static Geometry Arc(Point from, Point to, double radius, SweepDirection dir)
        {
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(from, false, false);
                ctx.ArcTo(to, new Size(radius, radius), 0, false, dir, true, false);
            }
            g.Freeze();
            return g;
        }

        /// <summary>
        /// Z component of the 2D cross product. With y pointing down, a positive value means b is
        /// turned clockwise from a on screen. For example, (1,0) × (0,1) = 1.
        /// </summary>
        private static double Cross(Vector a, Vector b) => a.X * b.Y - a.Y * b.X;

        /// <summary>
        /// Returns the vector unnormalized when its length is at most 1e-9. Normalizing a zero
        /// vector would give NaN coordinates.
        /// </summary>
        private static Vector Unit(Point a, Point b)
        {
            var v = b - a;
            if (v.Length > 1e-9) v.Normalize();
            return v;
        }

        /// <summary>
        /// Draws a filled ink circle with the white view number at (x + 5, y), an underline of
        /// length w starting 12 px right, and two placeholder bars above and below the underline.
        /// </summary>
        private static void ViewTitle(DrawingContext dc, double x, double y, double w, int n)
        {
            dc.DrawEllipse(Ink, null, new Point(x + 5, y), 5, 5);
            Centered(dc, n.ToString(), 5.5, Paper, new Point(x + 5, y - 0.3), 0, true);
            dc.DrawLine(P(Ink, 0.7), new Point(x + 12, y + S), new Point(x + 12 + w, y + S));
            Bar(dc, x + 13, y - 2.6, w * 0.55, 2.4, Ink);
            Bar(dc, x + 13, y + 4.6, w * 0.22, 1.6, Gray2);
        }

        /// <summary>
        /// Draws a chained dimension. Each point is shifted by offset to the dimension line and
        /// gets a tick. Optional labels sit between consecutive ticks. pts needs at least one
        /// element.
        /// </summary>
        private static void DimChain(DrawingContext dc, IList<Point> pts, Vector offset, IList<string> labels, bool vertical)
        {
            var th = P(Gray, 0.5);
            var off = pts.Select(p => p + offset).ToList();
            for (int i = 0; i < off.Count; i++)
            {
                // The extension line runs from a quarter of the offset out to 1.25 × offset. That
                // leaves a gap at the measured object and a small overshoot past the dimension
                // line.
                dc.DrawLine(th, pts[i] + offset * 0.25, off[i] + offset * 0.25);
                // A 45° slash tick, 2 px each way from the dimension point.
                dc.DrawLine(P(Ink, 0.8), off[i] + new Vector(-2, 2), off[i] + new Vector(2, -2));
            }
            dc.DrawLine(th, off[0], off[off.Count - 1]);
            // The loop stops at whichever runs out first, segments or labels. Labels may be null
            // or shorter than the chain.
            for (int i = 0; i + 1 < off.Count && labels != null && i < labels.Count; i++)
            {
                var c = new Point((off[i].X + off[i + 1].X) / 2, (off[i].Y + off[i + 1].Y) / 2);
                var (nx, ny) = (offset.X, offset.Y);
                // The offset is reduced to a unit direction, so each label sits 4.2 px beyond the
                // dimension line on the side away from the object. A zero offset leaves the label
                // on the line.
                if (offset.Length > 0) { nx /= offset.Length; ny /= offset.Length; }
                Centered(dc, labels[i], 5.2, Gray, new Point(c.X + nx * 4.2, c.Y + ny * 4.2), vertical ? 90 : 0);
            }
        }

        /// <summary>
        /// Material kinds for Hatch; Black is a solid fill with no pattern.
        /// </summary>
        private enum Hx { Concrete, Insul, Gypsum, Screed, Oak, Black, Stone, Brick }

        // material hatch inside the clipped rect
        private static void Hatch(DrawingContext dc, Rect rc, Hx kind)
        {
            // Degenerate rectangles are skipped, and so is the outline.
            if (rc.Width < 0.5 || rc.Height < 0.5) return;
            // The clip keeps diagonals and dots inside. The Pop comes before the outline, so the
            // border is drawn unclipped at its full stroke width.
            dc.PushClip(new RectangleGeometry(rc));
            // The seed comes from the rectangle's position and width, so the same rectangle always
            // gets the same dot pattern.
            var rnd = new Random((int)(rc.X * 7 + rc.Y * 13 + rc.Width));
            switch (kind)
            {
                case Hx.Concrete:
                    dc.DrawRectangle(B("F2F1EE"), null, rc);
                    // 45° diagonals 6 px apart. Each runs from the bottom at X + o to the top at X
                    // + o + Height. Starting o at −Height makes the first lines cover the
                    // lower-left corner.
                    for (double o = -rc.Height; o < rc.Width; o += 6)
                        dc.DrawLine(P(Gray3, 0.5), new Point(rc.X + o, rc.Bottom), new Point(rc.X + o + rc.Height, rc.Y));
                    // The dot count scales with area at one per 40 px². For example, 20 × 10 px
                    // gets 5 dots.
                    for (int i = 0; i < rc.Width * rc.Height / 40; i++)
                        dc.DrawEllipse(Gray2, null, new Point(rc.X + rnd.NextDouble() * rc.Width, rc.Y + rnd.NextDouble() * rc.Height), 0.5, 0.5);
                    break;
                case Hx.Insul:
                    dc.DrawRectangle(Paper, null, rc);
                    // A rectangle taller than wide gets a zigzag that steps downward, bouncing
                    // between the left and right edges. A wide one steps rightward between top and
                    // bottom. The step is half the narrow side, at least 2.5. For example, 10 × 40
                    // gives f = 5. Points run to one step past the edge, and the clip trims that
                    // end.
                    bool hor = rc.Height > rc.Width;
                    double f = Math.Max(2.5, (hor ? rc.Width : rc.Height) / 2);
                    var zig = new List<Point>();
                    if (hor)
                    {
                        double yy = rc.Y; int i = 0;
                        while (yy <= rc.Bottom + f) { zig.Add(new Point(i % 2 == 0 ? rc.X + 1 : rc.Right - 1, yy)); yy += f; i++; }
                    }
                    else
                    {
                        double xx = rc.X; int i = 0;
                        while (xx <= rc.Right + f) { zig.Add(new Point(xx, i % 2 == 0 ? rc.Y + 1 : rc.Bottom - 1)); xx += f; i++; }
                    }
                    // A polyline needs at least two points; a single point draws nothing.
                    if (zig.Count > 1) dc.DrawGeometry(null, P(Gray, 0.5), Poly(false, zig.ToArray()));
                    break;
                case Hx.Gypsum:
                    dc.DrawRectangle(B("ECECEE"), null, rc);
                    // Gypsum uses one fine dot per 25 px². Screed below is denser at one per 14
                    // px².
                    for (int i = 0; i < rc.Width * rc.Height / 25; i++)
                        dc.DrawEllipse(Gray3, null, new Point(rc.X + rnd.NextDouble() * rc.Width, rc.Y + rnd.NextDouble() * rc.Height), 0.35, 0.35);
                    break;
                case Hx.Screed:
                    dc.DrawRectangle(B("F3F0EA"), null, rc);
                    for (int i = 0; i < rc.Width * rc.Height / 14; i++)
                        dc.DrawEllipse(Gray2, null, new Point(rc.X + rnd.NextDouble() * rc.Width, rc.Y + rnd.NextDouble() * rc.Height), 0.4, 0.4);
                    break;
                case Hx.Oak:
                    dc.DrawRectangle(OakLight, null, rc);
                    // The grain follows the longer side at 2.2 px spacing. The far end of each
                    // line is jittered by up to ±0.5 px.
                    if (rc.Width >= rc.Height)
                        for (double yy = rc.Y + 1.5; yy < rc.Bottom; yy += 2.2)
                            dc.DrawLine(P(Oak, 0.4), new Point(rc.X, yy), new Point(rc.Right, yy + (rnd.NextDouble() - 0.5)));
                    else
                        for (double xx = rc.X + 1.5; xx < rc.Right; xx += 2.2)
                            dc.DrawLine(P(Oak, 0.4), new Point(xx, rc.Y), new Point(xx + (rnd.NextDouble() - 0.5), rc.Bottom));
                    break;
                case Hx.Black:
                    dc.DrawRectangle(Black, null, rc);
                    break;
                case Hx.Stone:
                    dc.DrawRectangle(Trav, null, rc);
                    // Three random vertical veins, each from a random x on the top edge to a
                    // random x on the bottom edge.
                    for (int i = 0; i < 3; i++)
                        dc.DrawLine(P(B("D4C7B2", 255), 0.5), new Point(rc.X + rnd.NextDouble() * rc.Width, rc.Y), new Point(rc.X + rnd.NextDouble() * rc.Width, rc.Bottom));
                    break;
                case Hx.Brick:
                    dc.DrawRectangle(B("EFE2DA"), null, rc);
                    // Brick uses the same diagonal scheme as concrete, but 3 px apart and with no
                    // dots.
                    for (double o = -rc.Height; o < rc.Width; o += 3)
                        dc.DrawLine(P(B("C9A79A", 255), 0.45), new Point(rc.X + o, rc.Bottom), new Point(rc.X + o + rc.Height, rc.Y));
                    break;
            }
            dc.Pop();
            dc.DrawRectangle(null, P(Ink, 0.55), rc);
        }

        #endregion

        #region Content — plans

        /// <summary>
        /// Draws one fixed apartment plan in unit coordinates. The style decides which fills,
        /// furniture, wall treatments and annotation layers appear. Later layers overlay earlier
        /// ones: floors, then furniture, then walls, then openings, then annotations, then labels.
        /// </summary>
        private static void Plan(DrawingContext dc, Rect r, PlanStyle st, Random rnd)
        {
            // Zones under 140 px wide keep a small bottom inset and skip the room labels and the
            // view title.
            bool tiny = r.Width < 140;
            // The 22 px bottom inset on larger zones leaves room for the view title drawn at
            // r.Bottom − 11.
            Rect c = Inset(r, 5, 5, 5, tiny ? 5 : 22);
            // Site plans get an 11% margin on each side instead of 4%.
            double m = st == PlanStyle.Site ? 0.11 : 0.04;
            Rect area = Fit(Inset(c, c.Width * m, c.Height * m, c.Width * m, c.Height * m), 1.32);

            // Maps unit coordinates to the fitted area: (0,0) is its top-left corner and (1,1) its
            // bottom-right.
            Point N(double u, double v) => new Point(area.X + u * area.Width, area.Y + v * area.Height);
            // The outer wall thickness is 1.8% of the plan width, at least 1.6. Partitions use 55%
            // of it. For example, a 300 px plan gives 5.4 and 2.97.
            double tp = Math.Max(1.6, area.Width * 0.018), tpl = tp * 0.55;

            // room rects
            Rect O(double u0, double v0, double u1, double v1) => new Rect(N(u0, v0), N(u1, v1));

            // Room rectangles in unit coordinates. cor is three pieces forming an L. other and svc
            // split the lower-left band. ter is the lower-right room.
            var off = O(0, 0, 0.42, 0.55);
            var cor = new[] { O(0.42, 0.12, 1, 0.55), O(0.62, 0.55, 1, 0.75), O(0.42, 0, 0.62, 0.12) };
            var other = O(0, 0.55, 0.25, 1);
            var svc = O(0.25, 0.55, 0.62, 1);
            var ter = O(0.62, 0.75, 1, 1);

            // ── floors ──
            if (st == PlanStyle.Floors)
            {
                // Parquet fills off, all three cor pieces and ter, with a step of 2.2% of the plan
                // width, at least 4 px.
                foreach (var rcLiving in new[] { off }.Concat(cor).Concat(new[] { ter }))
                    Parquet(dc, rcLiving, Math.Max(4, area.Width * 0.022));
                Tiles(dc, other, Math.Max(3.5, area.Width * 0.02), BlueLight, Paper);
                Tiles(dc, svc, Math.Max(7, area.Width * 0.045), Trav, Paper);
            }

            // ── ceilings ──
            if (st == PlanStyle.Ceilings || st == PlanStyle.Key)
                foreach (var t in new[] { off }.Concat(cor).Concat(new[] { other, svc, ter }))
                    dc.DrawRectangle(B("F6F4EF", 255), null, t);
            // Only the Ceilings style hatches the svc room diagonally, on top of the pale ceiling
            // fill drawn for Ceilings and Key.
            if (st == PlanStyle.Ceilings)
            {
                var g = svc;
                dc.PushClip(new RectangleGeometry(g));
                for (double o = -g.Height; o < g.Width; o += Math.Max(3, area.Width * 0.02))
                    dc.DrawLine(P(Gray3, 0.45), new Point(g.X + o, g.Bottom), new Point(g.X + o + g.Height, g.Y));
                dc.Pop();
            }

            // Furniture appears in five styles. It is full strength for Furniture, 55% for Floors
            // and 32% for the rest. The PushOpacity is paired with the Pop after the call.
            if (st == PlanStyle.Furniture || st == PlanStyle.Lighting || st == PlanStyle.Sockets || st == PlanStyle.Plumbing || st == PlanStyle.Floors)
            {
                dc.PushOpacity(st == PlanStyle.Floors ? 0.55 : st == PlanStyle.Furniture ? 1 : 0.32);
                Furniture(dc, N, O, area.Width, skipSanitary: st == PlanStyle.Plumbing);
                dc.Pop();
            }
            // Plumbing leaves the sanitary ware out of the furniture pass and draws it here in
            // blue instead.
            if (st == PlanStyle.Plumbing) Fixtures(dc, N, O, area.Width, BlueLight, BlueDark);

            // ── structure / partitions ──
            var poly = Poly(true, N(0, 0), N(0.62, 0), N(0.62, 0.12), N(1, 0.12), N(1, 1), N(0, 1));
            // The outer contour has a notch at the top right: the area u 0.62–1, v 0–0.12 lies
            // outside. It is drawn after floors and furniture so its stroke covers their edges.
            dc.DrawGeometry(null, new Pen(Ink, tp) { LineJoin = PenLineJoin.Miter }, poly);
            // The partition order matters because the loop below marks walls by index.
            var inner = new (Point a, Point b)[]
            {
                (N(0.42, 0), N(0.42, 0.55)), (N(0, 0.55), N(0.62, 0.55)), (N(0.62, 0.55), N(0.62, 1)),
                (N(0.62, 0.75), N(1, 0.75)), (N(0.25, 0.55), N(0.25, 1)),
            };
            for (int i = 0; i < inner.Length; i++)
            {
                var (a, b) = inner[i];
                // Demolition marks partition 0 (the vertical wall at u 0.42) and partition 3 (the
                // horizontal wall at v 0.75) for removal. Partitions marks 2, 3 and 4 as new.
                bool dem = st == PlanStyle.Demolition && (i == 0 || i == 3), isNew = st == PlanStyle.Partitions && (i == 2 || i == 3 || i == 4);
                if (dem) Demolished(dc, a, b, tpl);
                else if (isNew) NewWall(dc, a, b, tpl);
                else dc.DrawLine(P(Ink, tpl), a, b);
            }

            // openings: windows and doors
            foreach (var (a, b) in new[] { (N(0.1, 0), N(0.3, 0)), (N(0.66, 0.12), N(0.9, 0.12)), (N(1, 0.2), N(1, 0.45)), (N(0, 0.12), N(0, 0.38)), (N(1, 0.8), N(1, 0.95)) })
                Window(dc, a, b, tp);
            // Ceilings and Lighting draw doors as bare openings with jambs, with no leaf or swing
            // arc.
            var op = st != PlanStyle.Ceilings && st != PlanStyle.Lighting;
            // The entrance in the bottom outer wall uses the outer wall thickness to blank out its
            // gap. The four inner doors use the partition thickness. Each door is given a hinge
            // point, a direction along its wall, a swing side and a width as a fraction of the
            // plan width.
            Door(dc, N(0.4, 1), new Vector(1, 0), new Vector(0, -1), area.Width * 0.085, tp, op);
            Door(dc, N(0.3, 0.55), new Vector(1, 0), new Vector(0, -1), area.Width * 0.07, tpl, op);
            Door(dc, N(0.25, 0.68), new Vector(0, 1), new Vector(-1, 0), area.Width * 0.06, tpl, op);
            Door(dc, N(0.62, 0.57), new Vector(0, 1), new Vector(1, 0), area.Width * 0.06, tpl, op);
            Door(dc, N(0.7, 0.75), new Vector(1, 0), new Vector(0, 1), area.Width * 0.065, tpl, op);

            // ── annotations ──
            switch (st)
            {
                // Dimension chains sit 6% of the plan width outside each wall, with fixed label
                // strings. The left and right chains are drawn as vertical chains.
                case PlanStyle.Measure:
                    DimChain(dc, new Point[] { N(0, 0), N(0.42, 0), N(0.62, 0) }, new Vector(0, -area.Width * 0.06), new[] { "3 150", "1 500" }, false);
                    DimChain(dc, new Point[] { N(0.62, 0.12), N(1, 0.12) }, new Vector(0, -area.Width * 0.06), new[] { "2 850" }, false);
                    DimChain(dc, new Point[] { N(0, 0), N(0, 0.55), N(0, 1) }, new Vector(-area.Width * 0.06, 0), new[] { "3 120", "2 560" }, true);
                    DimChain(dc, new Point[] { N(0, 1), N(0.25, 1), N(0.62, 1), N(1, 1) }, new Vector(0, area.Width * 0.06), new[] { "1 870", "2 780", "2 850" }, false);
                    DimChain(dc, new Point[] { N(1, 0.12), N(1, 0.75), N(1, 1) }, new Vector(area.Width * 0.06, 0), new[] { "3 580", "1 420" }, true);
                    break;
                case PlanStyle.Demolition:
                    // Red crosses, with arms 1.8% of the plan width each way, mark removed items.
                    foreach (var cp in new[] { N(0.42, 0.28), N(0.81, 0.75) })
                    {
                        double xr = area.Width * 0.018;
                        dc.DrawLine(P(Terra, 0.9), cp + new Vector(-xr, -xr), cp + new Vector(xr, xr));
                        dc.DrawLine(P(Terra, 0.9), cp + new Vector(-xr, xr), cp + new Vector(xr, -xr));
                    }
                    break;
                case PlanStyle.Ceilings:
                    // Each ceiling tray is a dashed gray outline with a dashed brass contour inset
                    // by 1.5% of the plan width. Width and height are clamped to at least 1.
                    foreach (var tr in new[] { O(0.04, 0.05, 0.38, 0.5), O(0.46, 0.17, 0.96, 0.51) })
                    {
                        dc.DrawRectangle(null, P(Gray, 0.6, dash: 3), tr);
                        dc.DrawRectangle(null, P(Brass, 0.7, dash: 2), new Rect(tr.X + area.Width * 0.015, tr.Y + area.Width * 0.015, Math.Max(1, tr.Width - area.Width * 0.03), Math.Max(1, tr.Height - area.Width * 0.03)));
                    }
                    dc.DrawLine(P(Brass, 0.9), N(0.05, 0.03), N(0.37, 0.03));
                    // Light points come from two 3 × 2 grids plus four single points, 16 in all.
                    // Each is drawn as a white circle at least 1.4 px in radius.
                    foreach (var lp in Grid(N, 0.1, 0.32, 3, 0.12, 0.44, 2).Concat(Grid(N, 0.52, 0.9, 3, 0.26, 0.44, 2)).Concat(new[] { N(0.12, 0.7), N(0.12, 0.88), N(0.72, 0.88), N(0.9, 0.88) }))
                        dc.DrawEllipse(Paper, P(Ink, 0.6), lp, Math.Max(1.4, area.Width * 0.009), Math.Max(1.4, area.Width * 0.009));
                    Centered(dc, "+2.750", 5, Gray, N(0.21, 0.30));
                    Centered(dc, "+2.600", 5, Gray, N(0.72, 0.35));
                    Centered(dc, "+2.450", 5, Gray, N(0.43, 0.77));
                    break;
                case PlanStyle.Lighting:
                    // lums holds 6 + 8 + 6 = 20 luminaire points. The second Grid call is 4 × 2.
                    var brassTh = P(Brass, 0.55, dash: 3);
                    var lums = Grid(N, 0.1, 0.32, 3, 0.12, 0.44, 2).Concat(Grid(N, 0.52, 0.93, 4, 0.26, 0.45, 2))
                        .Concat(new[] { N(0.12, 0.68), N(0.12, 0.86), N(0.36, 0.66), N(0.5, 0.88), N(0.72, 0.87), N(0.9, 0.87) }).ToList();
                    var switches = new[] { N(0.335, 0.53), N(0.27, 0.73), N(0.64, 0.66), N(0.47, 0.97), N(0.78, 0.77) };
                    for (int i = 0; i < switches.Length; i++)
                    {
                        var o = switches[i];
                        // Even-indexed switches link to their nearest luminaire. Odd-indexed ones
                        // skip it and take the second nearest, so neighbouring switches do not all
                        // point at one fixture.
                        var near = lums.OrderBy(p => (p - o).Length).Skip(i % 2).First();
                        var gfig = new StreamGeometry();            // leader from the switch
                        using (var ctx = gfig.Open())
                        {
                            ctx.BeginFigure(o, false, false);
                            // The control point is the midpoint, moved right and up by 5% of the
                            // plan width, so every leader bows the same way.
                            ctx.QuadraticBezierTo(new Point((o.X + near.X) / 2 + area.Width * 0.05, (o.Y + near.Y) / 2 - area.Width * 0.05), near, true, false);
                        }
                        gfig.Freeze();
                        dc.DrawGeometry(null, brassTh, gfig);
                    }
                    // The third argument is the dash, so this is a dashed brass outline of the
                    // living-room tray.
                    dc.DrawRectangle(null, P(Brass, 0.8, 2.5), O(0.46, 0.17, 0.96, 0.51));
                    var rr = Math.Max(1.8, area.Width * 0.011);
                    foreach (var p in lums)
                    {
                        dc.DrawEllipse(Paper, P(Brass, 0.8), p, rr, rr);
                        dc.DrawLine(P(Brass, 0.5), p + new Vector(-rr, 0), p + new Vector(rr, 0));
                        dc.DrawLine(P(Brass, 0.5), p + new Vector(0, -rr), p + new Vector(0, rr));
                    }
                    // dash: 0 keeps the pen solid. The large brass circle, 2.4 times a luminaire
                    // radius, sits over the dining table center used in Furniture.
                    dc.DrawEllipse(BrassLight, P(Brass, 1, dash: 0), N(0.82, 0.31), rr * 2.4, rr * 2.4);
                    foreach (var s in switches)
                    {
                        dc.DrawEllipse(Ink, null, s, rr * 0.75, rr * 0.75);
                        dc.DrawLine(P(Ink, 0.7), s, s + new Vector(rr * 2.2, -rr * 2.2));
                    }
                    break;
                case PlanStyle.Sockets:
                    // Each outlet is a wall point (u, v), the inward unit normal (dx, dy), and
                    // whether it is drawn in brass instead of ink.
                    var outlets = new (double u, double v, double dx, double dy, bool spec)[]
                    {
                        (0.045, 0, 0, 1, false), (0.33, 0, 0, 1, false), (0, 0.45, 1, 0, false), (0.2, 0.55, 0, -1, false),
                        (0.42, 0.30, 1, 0, true), (0.42, 0.36, 1, 0, true), (1, 0.30, -1, 0, false), (1, 0.50, -1, 0, false),
                        (0.70, 0.12, 0, 1, true), (0.86, 0.12, 0, 1, true), (0.25, 0.90, 1, 0, false), (0.62, 0.90, -1, 0, false),
                        (0.75, 1, 0, -1, false), (0.90, 1, 0, -1, false), (1, 0.86, -1, 0, false), (0.25, 0.92, -1, 0, false),
                    };
                    double sr = Math.Max(2, area.Width * 0.013);
                    foreach (var o in outlets)
                    {
                        var n = new Vector(o.dx, o.dy);
                        var tp2 = new Vector(-o.dy, o.dx);
                        // The symbol starts half the outer wall thickness plus 0.4 inward from the
                        // wall line, so it sits on the inner face, even for outlets on partitions.
                        var a = N(o.u, o.v) + n * (tp / 2 + 0.4);
                        var brush = o.spec ? Brass : Ink;
                        // The chord from a + tp2·sr to a − tp2·sr is 2·sr long, equal to the
                        // diameter, so the arc is a half circle. For these unit normals Cross(tp2,
                        // n) = −(dx² + dy²) = −1, so the counterclockwise branch is the one taken.
                        dc.DrawGeometry(null, P(brush, 0.8), Arc(a + tp2 * sr, a - tp2 * sr, sr, Cross(tp2, n) > 0 ? SweepDirection.Clockwise : SweepDirection.Counterclockwise));
                        dc.DrawLine(P(brush, 0.8), a + tp2 * sr, a - tp2 * sr);
                        // A short stub along the normal, from sr to 1.9·sr, completes each outlet
                        // symbol.
                        dc.DrawLine(P(brush, 0.8), a + n * sr, a + n * sr * 1.9);
                    }
                    break;
                case PlanStyle.Plumbing:
                    // The two runs are told apart only by color. The second run is shifted by 1.2%
                    // of the plan width so it runs parallel to the first.
                    var pipe = P(BlueDark, 0.9, dash: 3);
                    var hot = P(Terra, 0.9, dash: 3);
                    var tap = N(0.035, 0.585);
                    dc.DrawGeometry(null, pipe, Poly(false, tap, N(0.035, 0.92), N(0.15, 0.97)));
                    dc.DrawGeometry(null, hot, Poly(false, tap + new Vector(area.Width * 0.012, 0), N(0.047, 0.9), N(0.15, 0.955)));
                    dc.DrawLine(pipe, tap, N(0.12, 0.585));
                    var mix = N(0.975, 0.145);
                    dc.DrawLine(pipe, mix, N(0.75, 0.145));
                    dc.DrawLine(hot, mix + new Vector(0, area.Width * 0.012), N(0.75, 0.145) + new Vector(0, area.Width * 0.012));
                    // Filled blue dots, at least 2 px in radius, mark where the two runs start.
                    foreach (var po in new[] { tap, mix })
                        dc.DrawEllipse(BlueDark, null, po, Math.Max(2, area.Width * 0.012), Math.Max(2, area.Width * 0.012));
                    break;
                case PlanStyle.Key:
                    // One elevation marker is placed at each of five room centers, at 3.5% of the
                    // plan width and at least 2.4 px.
                    foreach (var ep in new[] { N(0.2, 0.3), N(0.72, 0.33), N(0.12, 0.78), N(0.44, 0.78), N(0.81, 0.88) })
                        ElevMarker(dc, ep, Math.Max(2.4, area.Width * 0.035));
                    break;
            }

            // room labels and areas
            if (st != PlanStyle.Key && !tiny)
                foreach (var (p, s) in new[] { (N(0.21, 0.5), "14,2"), (N(0.56, 0.22), "24,8"), (N(0.12, 0.8), "4,6"), (N(0.44, 0.8), "7,9"), (N(0.81, 0.86), "6,3") })
                {
                    // The name placeholder is 8% of the plan width, centered 2 px above the label
                    // point.
                    Bar(dc, p.X - area.Width * 0.04, p.Y - 2, area.Width * 0.08, 2, Gray);
                    // Only Measure, Floors and Furniture print the area text with a unit suffix.
                    // Other styles show a shorter gray bar.
                    if (st == PlanStyle.Measure || st == PlanStyle.Floors || st == PlanStyle.Furniture)
                        Centered(dc, s + " м²", 5, Gray2, new Point(p.X, p.Y + 3.8));
                    else
                        Bar(dc, p.X - area.Width * 0.025, p.Y + 2.5, area.Width * 0.05, 1.4, Gray3);
                }
            // The title width is 40% of the zone, capped at 150 px.
            if (!tiny) ViewTitle(dc, r.X + 6, r.Bottom - 11, Math.Min(150, r.Width * 0.4), 1);
        }

        /// <summary>
        /// Yields nu × nv evenly spaced points, endpoints included, in u-major order. A count of 1
        /// uses the start value, to avoid dividing by zero. For example, nu = 3 over 0.1–0.32 gives
        /// u = 0.1, 0.21, 0.32.
        /// </summary>
        private static IEnumerable<Point> Grid(Func<double, double, Point> N, double u0, double u1, int nu, double v0, double v1, int nv)
        {
            for (int i = 0; i < nu; i++) for (int j = 0; j < nv; j++)
                    yield return N(nu == 1 ? u0 : u0 + (u1 - u0) * i / (nu - 1), nv == 1 ? v0 : v0 + (v1 - v0) * j / (nv - 1));
        }

        /// <summary>
        /// Herringbone-like parquet: 45° board lines every step px, with short perpendicular end
        /// joints every four steps along each line. Everything is clipped to the room.
        /// </summary>
        private static void Parquet(DrawingContext dc, Rect rc, double step)
        {
            dc.PushClip(new RectangleGeometry(rc));
            dc.DrawRectangle(OakLight, null, rc);
            var th = P(Oak, 0.55); var en = P(Oak, 0.4);
            for (double o = -rc.Height; o < rc.Width; o += step)
            {
                var a = new Point(rc.X + o, rc.Bottom); var b = new Point(rc.X + o + rc.Height, rc.Y);
                dc.DrawLine(th, a, b);
                double len = (b - a).Length; var u = Unit(a, b); var n = new Vector(-u.Y, u.X);
                // The double modulo turns the C# remainder, which has the sign of o·7, into a
                // phase in [0, 4·step). This staggers the joints line by line. For example, step 4
                // and o = −10 give −70 % 16 = −6, then (−6 + 16) % 16 = 10.
                for (double t = ((o * 7) % (step * 4) + step * 4) % (step * 4); t < len; t += step * 4)
                    dc.DrawLine(en, a + u * t, a + u * t + n * step);
            }
            dc.Pop();
        }

        /// <summary>
        /// A square tile grid clipped to the room. Lines start one step in from the top-left edges,
        /// so no line lies on the border itself.
        /// </summary>
        private static void Tiles(DrawingContext dc, Rect rc, double step, Brush fill, Brush line)
        {
            dc.PushClip(new RectangleGeometry(rc));
            dc.DrawRectangle(fill, null, rc);
            var pen = P(line, 0.7);
            for (double x = rc.X + step; x < rc.Right; x += step) dc.DrawLine(pen, new Point(x, rc.Y), new Point(x, rc.Bottom));
            for (double y = rc.Y + step; y < rc.Bottom; y += step) dc.DrawLine(pen, new Point(rc.X, y), new Point(rc.Right, y));
            dc.Pop();
        }

        // demolition: stroked-out wall — thick terracotta line crossed by short diagonal ties
        private static void Demolished(DrawingContext dc, Point a, Point b, double tp)
        {
            // Removed wall: a pale band 1.6 times the wall thickness, dashed edges at ±0.8
            // thickness, and diagonal ties every 5 px, each spanning 2.5 px along the wall.
            var u = Unit(a, b); var n = new Vector(-u.Y, u.X);
            dc.DrawLine(P(TerraLight, tp * 1.6), a, b);
            dc.DrawLine(P(Terra, 0.7, dash: 3), a + n * tp * 0.8, b + n * tp * 0.8);
            dc.DrawLine(P(Terra, 0.7, dash: 3), a - n * tp * 0.8, b - n * tp * 0.8);
            double len = (b - a).Length;
            for (double t = 3; t < len; t += 5)
                dc.DrawLine(P(Terra, 0.45), a + u * t - n * tp * 0.8, a + u * (t + 2.5) + n * tp * 0.8);
        }

        // partitioning: brass hatched stroke
        private static void NewWall(DrawingContext dc, Point a, Point b, double tp)
        {
            // New wall: a pale brass band with denser ties every 2.6 px. The solid brass edges are
            // drawn last, over the tie ends.
            var u = Unit(a, b); var n = new Vector(-u.Y, u.X);
            dc.DrawLine(P(BrassLight, tp * 1.6), a, b);
            double len = (b - a).Length;
            for (double t = 1; t < len; t += 2.6)
                dc.DrawLine(P(Brass, 0.4), a + u * t - n * tp * 0.8, a + u * (t + 1.6) + n * tp * 0.8);
            dc.DrawLine(P(Brass, 0.75), a + n * tp * 0.8, b + n * tp * 0.8);
            dc.DrawLine(P(Brass, 0.75), a - n * tp * 0.8, b - n * tp * 0.8);
        }

        /// <summary>
        /// The paper-filled box is the wall thickness plus 0.6 px wide, so it hides the wall stroke
        /// beneath. A center line and an offset blue glass line are drawn inside it.
        /// </summary>
        private static void Window(DrawingContext dc, Point a, Point b, double tw)
        {
            var u = Unit(a, b); var n = new Vector(-u.Y, u.X) * (tw * 0.5 + 0.3);
            dc.DrawGeometry(Paper, P(Ink, 0.6), Poly(true, a + n, b + n, b - n, a - n));
            dc.DrawLine(P(Ink, 0.45), a, b);
            dc.DrawLine(P(Blue, 0.5), a + n * 0.45, b + n * 0.45);
        }

        /// <summary>
        /// hinge is one jamb. The opening runs w along d. n is the side the leaf swings to. swing
        /// false draws only the blanked gap and the two jambs.
        /// </summary>
        private static void Door(DrawingContext dc, Point hinge, Vector d, Vector n, double w, double thick, bool swing)
        {
            var end = hinge + d * w;
            // A paper stroke 1.2 px wider than the wall erases the wall line across the opening.
            dc.DrawLine(P(Paper, thick + 1.2), hinge, end);
            dc.DrawLine(P(Ink, 0.6), hinge - n * (thick * 0.5), hinge + n * (thick * 0.5));
            dc.DrawLine(P(Ink, 0.6), end - n * (thick * 0.5), end + n * (thick * 0.5));
            if (!swing) return;
            dc.DrawLine(P(Ink, 0.9), hinge, hinge + n * w);
            // The arc runs from the open leaf tip at hinge + n·w to the other jamb, with radius w,
            // so it is a quarter circle. For d = (1,0) and n = (0,−1), Cross(n, d) = 1, so it
            // sweeps clockwise from above the hinge to the right jamb.
            dc.DrawGeometry(null, P(Gray, 0.55), Arc(hinge + n * w, end, w, Cross(n, d) < 0 ? SweepDirection.Counterclockwise : SweepDirection.Clockwise));
        }

        /// <summary>
        /// Four brass triangles point up, right, down and left. Each has its tip at 1.75·r and a
        /// base 0.7·r out, 1.5·r wide. A white circle of radius r with a horizontal split line
        /// covers their inner ends.
        /// </summary>
        private static void ElevMarker(DrawingContext dc, Point c, double r)
        {
            foreach (var dv in new[] { new Vector(0, -1), new Vector(1, 0), new Vector(0, 1), new Vector(-1, 0) })
            {
                var tv = new Vector(-dv.Y, dv.X);
                dc.DrawGeometry(Brass, null, Poly(true, c + dv * r * 1.75, c + dv * r * 0.7 + tv * r * 0.75, c + dv * r * 0.7 - tv * r * 0.75));
            }
            dc.DrawEllipse(Paper, P(Ink, 0.7), c, r, r);
            dc.DrawLine(P(Ink, 0.45), c + new Vector(-r, 0), c + new Vector(r, 0));
        }

        // furniture silhouettes in furniture fill
        private static void Furniture(DrawingContext dc, Func<double, double, Point> N, Func<double, double, double, double, Rect> NR, double W, bool skipSanitary)
        {
            // NR is the plan's unit-rectangle mapper, and W the plan width used to size round
            // items. All pieces share the Furn fill and a gray outline, so the caller's opacity
            // fades them evenly.
            var pen = P(Gray, 0.6);
            Wd(NR(0.07, 0.14, 0.30, 0.44), 1.5);                                           // bed
            Wd(NR(0.085, 0.155, 0.18, 0.20), 1.5); Wd(NR(0.19, 0.155, 0.285, 0.20), 1.5);  // pillows
            dc.DrawLine(pen, N(0.07, 0.27), N(0.30, 0.27));                                // blanket fold
            Wd(NR(0.025, 0.15, 0.062, 0.20), 1.2); Wd(NR(0.31, 0.15, 0.347, 0.20), 1.2);   // nightstands
            Wd(NR(0.36, 0.03, 0.405, 0.50), 0.5);                                          // wardrobe
            dc.DrawLine(pen, N(0.36, 0.03), N(0.405, 0.50));
            Wd(NR(0.52, 0.43, 0.86, 0.52), 2.0);                                           // sofa
            Wd(NR(0.52, 0.49, 0.86, 0.52), 1.0);
            dc.DrawLine(pen, N(0.633, 0.43), N(0.633, 0.49)); dc.DrawLine(pen, N(0.746, 0.43), N(0.746, 0.49));
            dc.DrawEllipse(Furn, pen, N(0.69, 0.355), W * 0.06, W * 0.03);                  // coffee table
            Wd(NR(0.45, 0.27, 0.51, 0.37), 2.0);                                           // desk
            Wd(NR(0.64, 0.135, 0.985, 0.20), 0.4);                                         // kitchen run
            dc.DrawRectangle(Paper, pen, NR(0.74, 0.145, 0.78, 0.19));                     // sink
            foreach (double hb in new[] { 0.87, 0.92 }) dc.DrawEllipse(null, pen, N(hb, 0.167), W * 0.012, W * 0.012);
            dc.DrawEllipse(Furn, pen, N(0.82, 0.31), W * 0.05, W * 0.05);                   // dining table
            foreach (var ch in new[] { (0.0, -0.1), (0.0, 0.1), (-0.075, 0.0), (0.075, 0.0) })
            {
                var q = N(0.82 + ch.Item1, 0.31 + ch.Item2);
                dc.DrawRoundedRectangle(Furn, pen, new Rect(q.X - W * 0.016, q.Y - W * 0.016, W * 0.032, W * 0.032), 1.5, 1.5);
            }
            Wd(NR(0.27, 0.58, 0.31, 0.86), 0.4);                                           // shelves
            Wd(NR(0.70, 0.92, 0.96, 0.975), 0.6);                                          // wc
            dc.DrawEllipse(Furn, pen, N(0.83, 0.88), W * 0.018, W * 0.018);

            // Plumbing passes true, because it draws the same fixtures itself in its own colors.
            if (!skipSanitary) Fixtures(dc, N, NR, W, Furn, Gray);

            // A local function can be called before its declaration. It captures dc and pen, with
            // a default corner radius of 1.2.
            void Wd(Rect rc, double rad = 1.2) => dc.DrawRoundedRectangle(Furn, pen, rc, rad, rad);
        }

        // sanitary ware (utility block): bathtub with inner line, shower tray, basin
        private static void Fixtures(DrawingContext dc, Func<double, double, Point> N, Func<double, double, double, double, Rect> NR, double W, Brush fill, Brush stroke)
        {
            // Bathtub with an inner rim inset 2 px, shower or washer pieces, and a basin. The last
            // rectangle repeats the kitchen sink from Furniture, so in plumbing style the sink is
            // redrawn in the plumbing colors.
            var pen = P(stroke, 0.7);
            var tub = NR(0.02, 0.575, 0.235, 0.685);
            dc.DrawRoundedRectangle(fill, pen, tub, 1.2, 1.2);
            dc.DrawRoundedRectangle(null, pen, new Rect(tub.X + 2, tub.Y + 2, Math.Max(1, tub.Width - 4), Math.Max(1, tub.Height - 4)), 4, 4);
            dc.DrawRectangle(fill, pen, NR(0.025, 0.860, 0.045, 0.940));
            dc.DrawEllipse(fill, pen, N(0.075, 0.90), W * 0.026, W * 0.018);
            dc.DrawRectangle(fill, pen, NR(0.12, 0.93, 0.20, 0.98));
            dc.DrawEllipse(Paper, pen, N(0.16, 0.955), W * 0.022, W * 0.011);
            dc.DrawRectangle(fill, pen, NR(0.74, 0.145, 0.78, 0.19));
        }

        #endregion

        #region Content — sections

        /// <summary>
        /// Draws an interior elevation. A warm wall field sits between hatched slabs and solid cut
        /// walls. One of four room designs is chosen by variant % 4. A dimension chain goes on the
        /// right and one below, with level marks on the left and a numbered view title.
        /// </summary>
        private static void Elevation(DrawingContext dc, Rect r, int variant, Random rnd)
        {
            // The right and bottom insets leave room for the vertical chain, the horizontal chain
            // and the view title.
            var area = Inset(r, 12, 12, 26, 44);
            // Zones wider than 360 px get a wider 2.6 aspect. Others use 2.0.
            var rect = Fit(area, r.Width > 360 ? 2.6 : 2.0);
            // The cut wall width is 2% of the elevation width and the slab depth 6% of its height,
            // with floors of 2.5 and 3 px.
            double cut = Math.Max(2.5, rect.Width * 0.02), slab = Math.Max(3, rect.Height * 0.06);
            double x0 = rect.X, y0 = rect.Y, W = rect.Width, H = rect.Height;
            // P3 and Rr map unit coordinates of the wall field, where v = 0 is the ceiling and v =
            // 1 the floor.
            Point P3(double u, double v) => new Point(x0 + u * W, y0 + v * H);
            Rect Rr(double u0, double v0, double u1, double v1) => new Rect(P3(u0, v0), P3(u1, v1));
            var gp = P(Gray, 0.6);
            var ip = P(Ink, 0.7);

            // slabs above and below
            Hatch(dc, new Rect(rect.X - cut, rect.Bottom, rect.Width + 2 * cut, slab), Hx.Concrete);
            Hatch(dc, new Rect(rect.X - cut, rect.Y - slab, rect.Width + 2 * cut, slab), Hx.Concrete);
            // The slabs extend past both sides by the wall cut width. The warm wall field is
            // filled after them, so the room content starts from a clean background.
            dc.DrawRectangle(Warm, null, rect);
            // seg holds the vertical stops for the right-hand chain and verts the horizontal stops
            // for the bottom chain. Each design replaces both.
            var seg = new List<double> { 0, 1 };
            var verts = new List<double> { 0, 1 };

            // A negative variant gives a negative remainder and lands in the default bath design.
            switch (variant % 4)
            {
                case 0:                                                 // living: step floor, window wall, oak paneling, door
                    dc.DrawRectangle(TravLight, null, Rr(0.04, 0.36, 0.66, 0.60));              // step
                    dc.DrawRectangle(Paper, gp, Rr(0.04, 0.10, 0.66, 0.36));                    // window wall
                    dc.DrawRectangle(OakLight, gp, Rr(0.04, 0.625, 0.66, 0.93));                // oak wall
                    dc.DrawRectangle(Black, null, Rr(0.04, 0.93, 0.66, 0.97));                  // wenge base
                    dc.DrawRectangle(Trav, ip, Rr(0.035, 0.600, 0.665, 0.625));                 // living region
                    for (int i = 1; i < 5; i++)
                    {
                        // Four dividers split the 0.04–0.66 span into five equal panels. The
                        // divider at i = 1 sits at u = 0.164.
                        double u = 0.04 + 0.62 * i / 5.0;
                        dc.DrawLine(gp, new Point(x0 + u * W, y0 + 0.10 * H), new Point(x0 + u * W, y0 + 0.36 * H));
                        dc.DrawLine(gp, new Point(x0 + u * W, y0 + 0.625 * H), new Point(x0 + u * W, y0 + 0.93 * H));
                    }
                    for (int i = 0; i < 5; i++)                                                 // panel handles
                    {
                        double u = 0.04 + 0.62 * (i + 0.5) / 5.0;
                        dc.DrawLine(P(Black, 0.9), new Point(x0 + (u - 0.03) * W, y0 + 0.655 * H), new Point(x0 + (u + 0.03) * W, y0 + 0.655 * H));
                    }
                    dc.DrawRectangle(OakLight, gp, Rr(0.69, 0.10, 0.86, 0.97));                 // door leaf
                    dc.DrawLine(gp, new Point(x0 + 0.69 * W, y0 + 0.55 * H), new Point(x0 + 0.86 * W, y0 + 0.55 * H));
                    dc.DrawLine(P(Black, 0.9), new Point(x0 + 0.705 * W, y0 + 0.40 * H), new Point(x0 + 0.705 * W, y0 + 0.50 * H));
                    dc.DrawRectangle(Black, null, Rr(0.89, 0.32, 0.98, 0.335));                 // steel tabletop
                    dc.DrawEllipse(Sage, null, new Point(x0 + 0.93 * W, y0 + 0.28 * H), W * 0.025, H * 0.06);
                    seg = new List<double> { 0, 0.36, 0.6, 1 };
                    verts = new List<double> { 0, 0.04, 0.66, 0.86, 1 };
                    break;

                case 1:                                                 // study: oak wall with panel seams
                    // The clip keeps the vertical oak seams inside the left 32% strip.
                    dc.PushClip(new RectangleGeometry(Rr(0, 0, 0.32, 1)));
                    dc.DrawRectangle(OakLight, null, Rr(0, 0, 0.32, 1));
                    for (double u = 0.012; u < 0.32; u += 0.022)
                        dc.DrawLine(P(Oak, 0.8), new Point(x0 + u * W, y0), new Point(x0 + u * W, y0 + H));
                    dc.Pop();
                    dc.DrawRectangle(Black, null, Rr(0.42, 0.28, 0.72, 0.56));                  // kitchen cabinets
                    dc.DrawLine(P(B("4A4A4D", 255), 0.6), new Point(x0 + 0.44 * W, y0 + 0.30 * H), new Point(x0 + 0.52 * W, y0 + 0.30 * H));
                    dc.DrawRectangle(Walnut, null, Rr(0.38, 0.72, 0.76, 0.86));                 // walnut island
                    dc.DrawLine(P(Black, 0.8), new Point(x0 + 0.40 * W, y0 + 0.86 * H), new Point(x0 + 0.40 * W, y0 + H));
                    dc.DrawLine(P(Black, 0.8), new Point(x0 + 0.74 * W, y0 + 0.86 * H), new Point(x0 + 0.74 * W, y0 + H));
                    var pane = Rr(0.8, 0.24, 0.95, 0.50);                       // picture window
                    dc.DrawRectangle(B("EAE6DF"), P(Ink, 0.8), pane);
                    Mountains(dc, pane, 0.5);
                    dc.DrawEllipse(Brass, null, new Point(x0 + 0.36 * W, y0 + 0.42 * H), W * 0.008, W * 0.008);
                    dc.DrawLine(P(Brass, 0.8), new Point(x0 + 0.36 * W, y0 + 0.42 * H), new Point(x0 + 0.36 * W, y0 + 0.50 * H));
                    seg = new List<double> { 0, 0.28, 0.56, 1 };
                    verts = new List<double> { 0, 0.32, 0.8, 1 };
                    break;

                case 2:                                                 // bedroom: wall behind the bed, pendants on both sides
                    dc.DrawRectangle(B("E9E1D4"), gp, Rr(0.2, 0.18, 0.8, 1));                   // wall behind bed and night stands
                    for (double u = 0.23; u < 0.8; u += 0.04)
                        dc.DrawLine(P(B("D9CFBF", 255), 0.7), new Point(x0 + u * W, y0 + 0.18 * H), new Point(x0 + u * W, y0 + H));
                    dc.DrawRoundedRectangle(Paper, gp, Rr(0.30, 0.55, 0.49, 0.65), 2, 2);        // pillows
                    dc.DrawRoundedRectangle(Paper, gp, Rr(0.51, 0.55, 0.70, 0.65), 2, 2);
                    dc.DrawRectangle(Paper, gp, Rr(0.26, 0.63, 0.74, 0.88));                     // bed
                    dc.DrawRectangle(B("D6DCCF", 255), gp, Rr(0.26, 0.70, 0.74, 0.88));          // lower part of the covers
                    dc.DrawRectangle(Walnut, null, Rr(0.10, 0.70, 0.18, 0.86));                  // night stands
                    dc.DrawRectangle(Walnut, null, Rr(0.82, 0.70, 0.90, 0.86));
                    foreach (double u in new[] { 0.14, 0.86 })                                  // pendants flanking the bed
                    {
                        dc.DrawLine(P(Black, 0.6), new Point(x0 + u * W, y0), new Point(x0 + u * W, y0 + 0.45 * H));
                        dc.DrawEllipse(Brass, null, new Point(x0 + u * W, y0 + 0.48 * H), W * 0.018, H * 0.035);
                    }
                    seg = new List<double> { 0, 0.18, 0.7, 1 };
                    verts = new List<double> { 0, 0.2, 0.8, 1 };
                    break;

                default:                                                // bath: tiles, mirror, vanity
                    // The tile grid covers the whole wall field, with rows at least 4 px tall,
                    // one-ninth of its height on taller fields.
                    Tiles(dc, rect, Math.Max(4, rect.Height / 9), B("EEF0F0"), B("D5DADD"));
                    dc.DrawRectangle(Oak, null, Rr(0.08, 0.60, 0.48, 0.74));
                    dc.DrawLine(P(Walnut, 0.6), new Point(x0 + 0.08 * W, y0 + 0.67 * H), new Point(x0 + 0.48 * W, y0 + 0.67 * H));
                    dc.DrawRectangle(Paper, ip, Rr(0.19, 0.56, 0.37, 0.60));                    // basin
                    dc.DrawRoundedRectangle(B("DDE4E8", 255), gp, Rr(0.13, 0.12, 0.43, 0.48), 6, 6);  // mirror
                    dc.DrawLine(P(Paper, 1.2), new Point(x0 + 0.17 * W, y0 + 0.4 * H), new Point(x0 + 0.27 * W, y0 + 0.18 * H));  // a bit of glass
                    dc.DrawRectangle(B("93A9BE", 70), P(Blue, 0.7), Rr(0.58, 0.04, 0.60, 1));     // glass screen
                    dc.DrawRectangle(Black, null, Rr(0.70, 0.04, 0.86, 0.06));
                    dc.DrawLine(P(Black, 0.8), new Point(x0 + 0.78 * W, y0 + 0.06 * H), new Point(x0 + 0.78 * W, y0 + 0.50 * H));
                    dc.DrawRoundedRectangle(Paper, gp, Rr(0.87, 0.60, 0.97, 0.72), 3, 3);       // wc
                    dc.DrawRectangle(Black, null, Rr(0.90, 0.42, 0.94, 0.48));                  // toilet paper holder
                    seg = new List<double> { 0, 0.12, 0.6, 1 };
                    verts = new List<double> { 0, 0.08, 0.48, 0.58, 1 };
                    break;
            }

            // cut walls, floor and ceiling lines
            dc.DrawRectangle(Ink, null, new Rect(rect.X - cut, rect.Y - slab, cut, rect.Height + 2 * slab));
            // Solid cut walls are drawn after the room content, so anything reaching the sides is
            // covered.
            dc.DrawRectangle(Ink, null, new Rect(rect.Right, rect.Y - slab, cut, rect.Height + 2 * slab));
            dc.DrawLine(P(Ink, 1.1), new Point(rect.X, rect.Bottom), new Point(rect.Right, rect.Bottom));
            dc.DrawLine(P(Ink, 0.7), new Point(rect.X, rect.Y), new Point(rect.Right, rect.Y));

            // The nominal height used for the right-hand chain labels, matching the +2.750 level
            // mark drawn below.
            const int total = 2750;
            // O places v = 0 at the floor and v = 1 at the ceiling, just outside the right cut
            // wall. U places u along the bottom edge of the lower slab.
            Point O(double v) => new Point(rect.Right + cut, y0 + (1 - v) * H);
            Point U(double u) => new Point(x0 + u * W, rect.Bottom + slab);

            // chain on the right edge
            seg.Sort();
            // Each label is the gap times 2750, rounded to the nearest 10. For example, seg 0,
            // 0.36, 0.6, 1 gives 990, 660 and 1100. The bottom chain uses 4200 the same way: verts
            // 0 and 0.04 give 168, which rounds to 170.
            DimChain(dc, seg.Select(O).ToList(), new Vector(10, 0), seg.Zip(seg.Skip(1), (a, c) => ((int)Math.Round((c - a) * total / 10.0) * 10).ToString()).ToList(), true);

            // chain under the elevation
            DimChain(dc, verts.Select(U).ToList(), new Vector(0, 8), verts.Zip(verts.Skip(1), (a, c) => ((int)Math.Round((c - a) * 4200 / 10.0) * 10).ToString()).ToList(), false);

            // A filled triangle with its point at the level, plus a short line, just left of the
            // left cut wall.
            foreach (var (v, lab) in new[] { (rect.Bottom, "±0.000"), (rect.Y, "+2.750") })
            {
                double yy = v, xl = rect.X - cut - 3;
                dc.DrawGeometry(Ink, null, Poly(true, new Point(xl, yy), new Point(xl - 3, yy - 3), new Point(xl + 3, yy - 3)));
                dc.DrawLine(P(Ink, 0.5), new Point(xl - 6, yy), new Point(xl + 2, yy));
                // Level text appears only on elevations wider than 220 px.
                if (r.Width > 220) Txt(dc, lab, 5, Gray, xl - 14, yy - 11, false);
            }
            ViewTitle(dc, r.X + 6, r.Bottom - 10, Math.Min(150, r.Width * 0.45), variant + 1);
        }

        /// <summary>
        /// A sun disc and two overlapping triangular peaks, sized from the shorter side times scale
        /// and centered in rc. Nothing is clipped.
        /// </summary>
        private static void Mountains(DrawingContext dc, Rect rc, double scale)
        {
            double s = Math.Min(rc.Width, rc.Height) * scale;
            var c = new Point(rc.X + rc.Width / 2, rc.Y + rc.Height / 2);
            dc.DrawEllipse(B("D9CFC0"), null, new Point(c.X + s * 0.42, c.Y - s * 0.30), s * 0.13, s * 0.13);
            dc.DrawGeometry(B("C9C1B4"), null, Poly(true, new Point(c.X - s * 0.6, c.Y + s * 0.4), new Point(c.X - s * 0.15, c.Y - s * 0.28), new Point(c.X + s * 0.3, c.Y + s * 0.4)));
            dc.DrawGeometry(B("B8AE9F"), null, Poly(true, new Point(c.X - s * 0.05, c.Y + s * 0.4), new Point(c.X + s * 0.25, c.Y - s * 0.05), new Point(c.X + s * 0.6, c.Y + s * 0.4)));
        }

        /// <summary>
        /// Draws a construction detail. The left 60% of the zone holds hatched layers chosen by
        /// variant % 6. Each anchor point gets a leader to a stacked list of placeholder labels on
        /// the right. A small dimension chain and the view title go below.
        /// </summary>
        private static void Node(DrawingContext dc, Rect r, int variant, Random rnd)
        {
            var top = Inset(r, 8, 8, 8, 30);
            // d is the drawing area. leg is the x where the leaders end and the label bars begin.
            var d = new Rect(top.X, top.Y, top.Width * 0.6, top.Height);
            double leg = d.Right + 8;
            var anchors = new List<Point>();

            switch (variant % 6)
            {
                case 3:    // curb / threshold
                    // Layers runs left to right and adds one anchor per layer plus one for the
                    // slab, so this case has four anchors.
                    Layers(new (double, Hx)[] { (0.4, Hx.Concrete), (0.05, Hx.Screed), (0.12, Hx.Stone) });
                    break;
                case 4:    // window head: concrete lintel, brick, gypsum boards
                    Hatch(dc, new Rect(d.X, d.Y, d.Width, d.Height * 0.2), Hx.Concrete);
                    Hatch(dc, new Rect(d.X, d.Y + d.Height * 0.2, d.Width * 0.1, d.Height * 0.8), Hx.Brick);
                    // dvx is the x of the vertical board and dry the level of the horizontal
                    // boards.
                    double dvx = d.X + d.Width * 0.42, dry = d.Y + d.Height * 0.48;
                    Hatch(dc, new Rect(dvx, d.Y + d.Height * 0.2, d.Width * 0.035, dry - d.Y - d.Height * 0.2), Hx.Gypsum);
                    Hatch(dc, new Rect(dvx, dry, d.Right - dvx, d.Height * 0.05), Hx.Gypsum);
                    for (double xx = dvx + d.Width * 0.15; xx < d.Right; xx += d.Width * 0.20)
                        dc.DrawLine(P(Gray, 0.6), new Point(xx, d.Y + d.Height * 0.2), new Point(xx, dry));
                    dc.DrawRectangle(Black, null, new Rect(d.X + d.Width * 0.2, d.Y + d.Height * 0.21, d.Width * 0.08, 2.5));
                    // Dashed gray strokes whose lower ends lean by xx % 2 − 1, a value between −1
                    // and 1 px.
                    for (double xx = d.X + d.Width * 0.15; xx < d.X + d.Width * 0.36; xx += 2.6)
                        dc.DrawLine(P(Gray2, 0.5, 2), new Point(xx, d.Y + d.Height * 0.24), new Point(xx + (xx % 2 - 1), d.Bottom));
                    anchors.AddRange(new[] {
                        new Point(d.X + d.Width * 0.7, d.Y + d.Height * 0.10),
                        new Point(d.X + d.Width * 0.24, d.Y + d.Height * 0.215),
                        new Point(dvx + d.Width * 0.015, d.Y + d.Height * 0.35),
                        new Point(d.X + d.Width * 0.75, dry + d.Height * 0.025),
                        new Point(d.X + d.Width * 0.25, d.Y + d.Height * 0.65) });
                    break;
                case 5:    // wall to window: brick exterior, insulation, oak casing
                    Layers(new (double, Hx)[] { (0.34, Hx.Brick), (0.12, Hx.Insul), (0.07, Hx.Oak) });
                    double cl = d.X + d.Width * 0.34;
                    // Walnut strips 3.5 px tall repeat every 16% of the height along the
                    // insulation layer, stopping 4 px short of the 80% line.
                    for (double yy = d.Y + 4; yy < d.Y + d.Height * 0.8 - 4; yy += d.Height * 0.16)
                        dc.DrawRectangle(Walnut, P(Ink, 0.4), new Rect(cl, yy, d.Width * 0.12, 3.5));
                    dc.DrawRectangle(Paper, P(Ink, 0.5), new Rect(d.X + d.Width * 0.53, d.Y + d.Height * 0.8 - 3, 1.5, 3));
                    break;

                case 0:    // wall and floor build-up at the step
                {
                    // xw is the wall's left edge and wwth the brick wall width. The gypsum layers
                    // follow to its right. The floor starts at 78% of the height.
                    double xw = d.X, wwth = d.Width * 0.34;
                    Hatch(dc, new Rect(xw, d.Y, wwth, d.Height * 0.78), Hx.Brick);
                    Hatch(dc, new Rect(xw + wwth, d.Y, d.Width * 0.05, d.Height * 0.78), Hx.Gypsum);
                    Hatch(dc, new Rect(xw + wwth + d.Width * 0.05, d.Y, d.Width * 0.035, d.Height * 0.74), Hx.Gypsum);
                    double floorY = d.Y + d.Height * 0.78;
                    Hatch(dc, new Rect(d.X, floorY + d.Height * 0.08, d.Width, d.Height * 0.14), Hx.Concrete);   // slab
                    Hatch(dc, new Rect(xw + wwth, floorY - d.Height * 0.0, d.Width - wwth, d.Height * 0.08), Hx.Screed);
                    // The oak layer starts 2 px past a thin black strip at the step edge, leaving
                    // a small gap between them.
                    Hatch(dc, new Rect(xw + wwth + d.Width * 0.085 + 2, floorY - d.Height * 0.05, d.Width - wwth - d.Width * 0.085 - 2, d.Height * 0.05), Hx.Oak);
                    dc.DrawRectangle(Black, null, new Rect(xw + wwth + d.Width * 0.085, floorY - d.Height * 0.06, 2, d.Height * 0.06));
                    anchors.AddRange(new[] {
                        new Point(xw + wwth * 0.5, d.Y + d.Height * 0.30),
                        new Point(xw + wwth + d.Width * 0.03, d.Y + d.Height * 0.40),
                        new Point(xw + wwth + d.Width * 0.30, floorY - d.Height * 0.025),
                        new Point(xw + wwth + d.Width * 0.30, floorY + d.Height * 0.04),
                        new Point(d.X + d.Width * 0.6, floorY + d.Height * 0.15) });
                    break;
                }

                case 1:    // ceiling slab, suspended ceiling and wall with a light
                {
                    // The slab takes the top 22%. Hangers drop to lvl, the suspended ceiling level
                    // at mid-height, where two gypsum boards hang under a gray profile.
                    Hatch(dc, new Rect(d.X, d.Y, d.Width, d.Height * 0.22), Hx.Concrete);          // slab
                    double lvl = d.Y + d.Height * 0.50;
                    for (double xx = d.X + d.Width * 0.30; xx < d.Right; xx += d.Width * 0.25)
                        dc.DrawLine(P(Gray, 0.6), new Point(xx, d.Y + d.Height * 0.22), new Point(xx, lvl));
                    dc.DrawRectangle(B("D8D8DC"), P(Gray, 0.5), new Rect(d.X + d.Width * 0.22, lvl - 3, d.Width * 0.78, 3));
                    Hatch(dc, new Rect(d.X + d.Width * 0.22, lvl, d.Width * 0.78, d.Height * 0.045), Hx.Gypsum);
                    Hatch(dc, new Rect(d.X + d.Width * 0.22, lvl + d.Height * 0.045, d.Width * 0.78, d.Height * 0.045), Hx.Gypsum);
                    Hatch(dc, new Rect(d.X, d.Y + d.Height * 0.22, d.Width * 0.12, d.Height * 0.78), Hx.Brick);
                    Hatch(dc, new Rect(d.X + d.Width * 0.12, d.Y + d.Height * 0.22, d.Width * 0.04, d.Height * 0.78), Hx.Gypsum);
                    // The brass stroke is the fitting. The translucent triangle below it is its
                    // light, drawn down to the detail's bottom.
                    dc.DrawLine(P(Brass, 2.2), new Point(d.X + d.Width * 0.18, lvl + d.Height * 0.02), new Point(d.X + d.Width * 0.205, lvl + d.Height * 0.02));
                    dc.DrawGeometry(B("F3E6C9", 160), null, Poly(true, new Point(d.X + d.Width * 0.18, lvl + d.Height * 0.03), new Point(d.X + d.Width * 0.16, d.Bottom), new Point(d.X + d.Width * 0.30, d.Bottom)));
                    anchors.AddRange(new[] {
                        new Point(d.X + d.Width * 0.6, d.Y + d.Height * 0.10),
                        new Point(d.X + d.Width * 0.55, d.Y + d.Height * 0.35),
                        new Point(d.X + d.Width * 0.6, lvl + d.Height * 0.06),
                        new Point(d.X + d.Width * 0.19, lvl + d.Height * 0.02),
                        new Point(d.X + d.Width * 0.06, d.Y + d.Height * 0.70) });
                    break;
                }

                default:   // floor build-up against a stone wall
                {
                    // Layers stack upward from the bottom. acc is the top of the layer just
                    // placed. The fractions add up to 0.69, leaving the upper part empty apart
                    // from the stone wall.
                    double acc = d.Bottom;
                    foreach (var (frac, hx) in new[] { (0.32, Hx.Concrete), (0.06, Hx.Insul), (0.20, Hx.Screed), (0.03, Hx.Black), (0.08, Hx.Oak) })
                    {
                        double hh = d.Height * frac;
                        acc -= hh;
                        Hatch(dc, new Rect(d.X + d.Width * 0.15, acc, d.Width * 0.85, hh), hx);
                        // Each anchor shifts right by a tenth of the width for every anchor
                        // already added, so the leaders fan out.
                        anchors.Add(new Point(d.X + d.Width * (0.4 + anchors.Count * 0.1), acc + hh / 2));
                    }
                    Hatch(dc, new Rect(d.X, d.Y, d.Width * 0.15, d.Height), Hx.Stone);
                    dc.DrawRectangle(Paper, P(Ink, 0.6), new Rect(d.X + d.Width * 0.15, acc - d.Height * 0.12, d.Width * 0.03, d.Height * 0.12));
                    // The list rows run top to bottom, so the anchors are reversed to start with
                    // the uppermost layer.
                    anchors.Reverse();                  // leaders fan out top-down
                    break;
                }
            }

            // materials list evenly along the edge
            double lh = Math.Min(12, (top.Height - 6) / Math.Max(1, anchors.Count));
            // Row spacing is the usable height split among the anchors, capped at 12. For example,
            // a 100 px tall area with five anchors gives min(12, 94 / 5) = 12.
            for (int i = 0; i < anchors.Count; i++)
            {
                var a = anchors[i];
                double y = top.Y + 6 + i * lh;
                dc.DrawEllipse(Ink, null, a, 1.1, 1.1);
                // Each leader runs from the anchor dot to 4 px before leg at the row height, then
                // straight to leg.
                dc.DrawGeometry(null, P(Ink, 0.45), Poly(false, a, new Point(leg - 4, y), new Point(leg, y)));
                // The bar length is a random 50–95% of the space between leg and the right edge.
                Bar(dc, leg + 2, y, (top.Right - leg - 4) * (0.5 + rnd.NextDouble() * 0.45), 1.6, Gray2);
            }
            // Fixed labels on a chain under the detail that splits its width at 40%.
            DimChain(dc, new Point[] { new Point(d.X, d.Bottom), new Point(d.X + d.Width * 0.4, d.Bottom), new Point(d.Right, d.Bottom) }, new Vector(0, 8), new[] { "40", "60" }, false);
            ViewTitle(dc, r.X + 6, r.Bottom - 10, Math.Min(120, r.Width * 0.5), variant + 1);

            // wall layers left to right over a concrete slab
            void Layers((double, Hx)[] layers)
            {
                // Captures d and anchors from Node. Each layer's anchor drops a further 12% per
                // anchor already added, so this depends on the list being empty when Layers
                // starts.
                double x = d.X;
                foreach (var (frac, hx) in layers)
                {
                    double w = d.Width * frac;
                    Hatch(dc, new Rect(x, d.Y, w, d.Height * 0.80), hx);
                    anchors.Add(new Point(x + w / 2, d.Y + d.Height * (0.12 + anchors.Count * 0.12)));
                    x += w;
                }
                // The slab runs under all layers at 84–100% of the height, leaving a gap below the
                // 80% layer height.
                Hatch(dc, new Rect(d.X, d.Y + d.Height * 0.84, d.Width, d.Height * 0.16), Hx.Concrete);
                anchors.Add(new Point(d.X + d.Width * 0.75, d.Y + d.Height * 0.92));
            }
        }

        #endregion

        #region Content — schedules, legend, text, 3D, photo, swatches

        /// <summary>
        /// Draws a schedule placeholder: title bar, shaded header, rows of placeholder bars, light
        /// grid lines and a heavy outline. The column layout depends on variant, and variant 4 puts
        /// color swatches in its second column.
        /// </summary>
        private static void Table(DrawingContext dc, Rect r, int variant, Random rnd)
        {
            // column fractions per table type
            double[] cols;
            // Each set of column fractions adds up to 1, so the last column ends at the right
            // edge.
            switch (variant)
            {
                case 1: cols = new[] { 0.14, 0.66, 0.20 }; break;
                case 2: cols = new[] { 0.14, 0.50, 0.18, 0.18 }; break;
                case 3: cols = new[] { 0.06, 0.16, 0.195, 0.195, 0.195, 0.195 }; break;
                case 4: cols = new[] { 0.05, 0.13, 0.30, 0.14, 0.13, 0.13, 0.12 }; break;
                case 5: cols = new[] { 0.08, 0.14, 0.26, 0.14, 0.18, 0.20 }; break;
                default: cols = new[] { 0.1, 0.4, 0.25, 0.25 }; break;
            }
            bool tiny = r.Width < 110;
            // Tables under 110 px wide fall back to three columns whatever the variant.
            if (tiny) cols = new[] { 0.2, 0.55, 0.25 };
            var c = Inset(r, 4, 4, 4, 4);
            Bar(dc, c.X, c.Y + 3, c.Width * (tiny ? 0.7 : 0.4), 2.6, Ink);
            // Variant 4 uses 15 px rows to fit the swatches. The others use 7.5 px.
            double top = c.Y + 9, head = 10, row = variant == 4 ? 15.0 : 7.5;
            // Rows that fit below the header, rounded down. For example, a 100 px inset height
            // gives floor((100 − 9 − 10) / 7.5) = 10. When none fit, only the title bar is drawn.
            int rows = (int)Math.Floor((c.Bottom - top - head) / row);
            if (rows < 1) return;
            // bottom is where the grid ends, usually above the zone bottom by the leftover
            // fraction of a row.
            double bottom = top + head + rows * row;

            dc.DrawRectangle(B("EDEDF0"), null, new Rect(c.X, top, c.Width, head));
            var lightLine = P(LineB, 0.6);
            var thick = P(Ink, 0.8);
            double[] xs = new double[cols.Length + 1];
            // xs holds the running column edges: xs[0] is the left edge and xs[n] the right edge.
            xs[0] = c.X; for (int i = 0; i < cols.Length; i++) xs[i + 1] = xs[i] + cols[i] * c.Width;
            for (int i = 0; i < cols.Length; i++)
                Bar(dc, xs[i] + 2, top + head / 2, (xs[i + 1] - xs[i] - 4) * 0.6, 2, Gray);
            string[] swatchColors = { "E6DCCB", "C9A47A", "2B2B2D", "B08D57", "B5AFA5", "A7B99B", "8C6A4F", "EDE6DA" };
            for (int i = 0; i < rows; i++)
            {
                double ry = top + head + i * row;
                // Variants 1 and 3 turn every sixth row, starting with the first, into a shaded
                // group heading.
                if ((variant == 3 || variant == 1) && i % 6 == 0)
                {
                    dc.DrawRectangle(Light, null, new Rect(c.X, ry, c.Width, row));
                    Bar(dc, c.X + 3, ry + row / 2, c.Width * 0.22, 2, Ink);
                }
                else for (int j = 0; j < cols.Length; j++)
                    {
                        double w = xs[j + 1] - xs[j];
                        if (variant == 4 && j == 1)        // swatch cell
                        {
                            // The swatch is square, sized to the smaller of column width − 4 and
                            // row height − 3. Its color index is (row + 0–2 random) modulo the
                            // eight colors.
                            double sz = Math.Min(w - 4, row - 3);
                            dc.DrawRoundedRectangle(B(swatchColors[(i + rnd.Next(3)) % swatchColors.Length]), null,
                                new Rect(xs[j] + (w - sz) / 2, ry + S, sz, sz), S, S);
                        }
                        else
                        {
                            // The first column gets a short number-like bar of at most 5 px. Other
                            // cells get 30–90% of their width.
                            double ww = j == 0 ? Math.Min(w - 4, 5) : (w - 4) * (0.3 + rnd.NextDouble() * 0.6);
                            Bar(dc, xs[j] + 2, ry + row / 2, ww, 1.6, j == 0 ? Gray : Gray3);
                        }
                    }
                dc.DrawLine(lightLine, new Point(c.X, ry + row), new Point(c.Right, ry + row));
            }
            // Skipping the first and last edges draws only the inner dividers. The outer rectangle
            // supplies the sides.
            foreach (double x in xs.Skip(1).Take(xs.Length - 2))
                dc.DrawLine(lightLine, new Point(x, top), new Point(x, bottom));
            dc.DrawRectangle(null, thick, new Rect(c.X, top, c.Width, bottom - top));
            dc.DrawLine(thick, new Point(c.X, top + head), new Point(c.Right, top + head));
        }

        /// <summary>
        /// Draws a legend: a title bar, then up to 14 rows of 11 px. Each row has a symbol and one
        /// or two description bars. Rows stop before crossing the inset bottom.
        /// </summary>
        private static void LegendBox(DrawingContext dc, Rect r, Random rnd)
        {
            var c = Inset(r, 4, 4, 4, 4);
            Bar(dc, c.X, c.Y + 3, c.Width * 0.7, 2.6, Ink);
            double y = c.Y + 13, row = 11;
            for (int i = 0; y + row <= c.Bottom && i < 14; y += row, i++)
            {
                var sw = new Rect(c.X, y, 14, 7);
                // The symbol cycles through six kinds by row: brick hatch, dashed terracotta line,
                // brass box, luminaire circle, oak hatch, black strip.
                switch (i % 6)
                {
                    case 0: Hatch(dc, sw, Hx.Brick); break;
                    case 1: dc.DrawLine(P(Terra, 1.4, 2), new Point(sw.X, sw.Y + 3.5), new Point(sw.Right, sw.Y + 3.5)); break;
                    case 2: dc.DrawRectangle(BrassLight, P(Brass, 0.7), sw); break;
                    case 3: dc.DrawEllipse(Paper, P(Brass, 0.8), new Point(sw.X + 7, sw.Y + 3.5), 3, 3); dc.DrawLine(P(Brass, 0.5), new Point(sw.X + 4, sw.Y + 3.5), new Point(sw.X + 10, sw.Y + 3.5)); break;
                    case 4: Hatch(dc, sw, Hx.Oak); break;
                    default: dc.DrawRectangle(Black, null, new Rect(sw.X, sw.Y + 2, sw.Width, 3)); break;
                }
                Bar(dc, c.X + 18, y + 2, (c.Width - 20) * (0.55 + rnd.NextDouble() * 0.4), 1.6, Gray2);
                // The second, shorter bar appears only when the legend is wider than 70 px.
                if (c.Width > 70) Bar(dc, c.X + 18, y + 6, (c.Width - 20) * 0.3, 1.3, Gray3);
            }
        }

        /// <summary>
        /// Variant 1 shows the sample text centered, or a single bar when there is none. Other
        /// variants draw a heading and paragraphs of placeholder lines down to the zone bottom.
        /// </summary>
        private static void TextBlockZone(DrawingContext dc, Rect r, int variant, string sample, Random rnd)
        {
            var c = Inset(r, 4, 4, 4, 4);
            if (variant == 1)     // general notes: body copy
            {
                if (!string.IsNullOrEmpty(sample))
                    Centered(dc, sample, 8.5, Gray, new Point(c.X + c.Width / 2, c.Y + c.Height / 2));
                else
                    Bar(dc, c.X + c.Width * 0.3, c.Y + c.Height / 2, c.Width * 0.4, 2, Gray3);
                return;
            }
            Bar(dc, c.X, c.Y + 3, Math.Min(c.Width * 0.6, 90), 2.6, Ink);     // heading
            double y = c.Y + 12;
            // Lines repeat in groups of five. The first carries a brass list marker and is
            // indented 5 px. The fifth is shorter and followed by an 8 px gap instead of 4.6 px.
            for (int i = 0; y < c.Bottom - 2; i++)
            {
                bool gap = i % 5 == 4, list = i % 5 == 0;
                double x = c.X + (list ? 5 : 0);
                if (list) dc.DrawRectangle(Brass, null, new Rect(c.X, y - 1, 2, 2));      // list marker
                Bar(dc, x, y, (c.Width - (x - c.X)) * (gap ? 0.45 + rnd.NextDouble() * 0.2 : 0.85 + rnd.NextDouble() * 0.15), 1.5, Gray3);
                y += gap ? 8 : 4.6;
            }
        }

        /// <summary>
        /// A null or empty sample falls back to a fixed placeholder heading.
        /// </summary>
        private static void TitleText(DrawingContext dc, Rect r, string sample)
        {
            string s = string.IsNullOrEmpty(sample) ? "НАЗВАНИЕ ПРОЕКТА" : sample;
            double size = 24;
            var ft = Make(s, size, Ink, true);
            // The font shrinks one point at a time from 24 until the text fits 92% of the zone
            // width, stopping at 8 even if it still overflows.
            while (ft.Width > r.Width * 0.92 && size > 8) { ft = Make(s, --size, Ink, true); }
            var c = new Point(r.X + r.Width / 2, r.Y + r.Height / 2 - 2);
            dc.DrawText(ft, new Point(c.X - ft.Width / 2, c.Y - ft.Height / 2));
            // A 36 px brass rule sits centered 2 px below the text.
            dc.DrawRectangle(Brass, null, new Rect(c.X - 18, c.Y + ft.Height / 2 + 2, 36, 1.6));
        }

        // flat-shaded one-point perspective of a room
        private static void Perspective(DrawingContext dc, Rect r, int variant)
        {
            // The palette is chosen by variant modulo the four palettes.
            string[] p = Palettes[variant % Palettes.Length];
            var rr = Inset(r, 2, 2, 2, 2);
            dc.PushClip(new RectangleGeometry(rr));
            // The back wall spans 30–72% of the width and 20–66% of the height. The ceiling, side
            // walls and floor are the quads between its corners and the zone corners.
            double bx0 = rr.X + rr.Width * 0.30, bx1 = rr.X + rr.Width * 0.72;       // back wall inset
            double by0 = rr.Y + rr.Height * 0.20, byf = rr.Y + rr.Height * 0.66;     // back wall band
            // point on the left wall by depth (z = 0 front edge, z = 1 back edge) and height
            Point LW(double z, double alpha)
            {
                // Interpolates between the zone's left edge (z = 0) and the back wall's left edge
                // (z = 1). alpha runs from ceiling (0) to floor (1) along that depth. For example,
                // z = 0.5 and alpha = 0 gives the point halfway along the ceiling line.
                double lxx = rr.X + (bx0 - rr.X) * z;
                double lyt = rr.Y + (by0 - rr.Y) * z;
                double lyf = rr.Bottom + (byf - rr.Bottom) * z;
                return new Point(lxx, lyt + (lyf - lyt) * alpha);
            }
            var tl = rr.TopLeft; var tre = rr.TopRight; var fl = rr.BottomLeft; var fre = rr.BottomRight;
            var bl = new Point(bx0, by0); var br = new Point(bx1, by0);
            var frr = new Point(bx1, byf); var flr = new Point(bx0, byf);
            // ceiling and side walls (gradient planes)
            dc.DrawGeometry(B(p[3]), null, Poly(true, tl, tre, br, bl));
            // The side walls use mirrored horizontal gradients (angle 0), so both darken the same
            // way toward the viewer. The floor gradient is vertical (angle 90).
            dc.DrawGeometry(new LinearGradientBrush(C(p[1]), C(p[2]), 0), null, Poly(true, tl, bl, flr, fl));
            dc.DrawGeometry(new LinearGradientBrush(C(p[2]), C(p[1]), 0), null, Poly(true, tre, fre, frr, br));
            // floor with converging boards
            dc.DrawGeometry(new LinearGradientBrush(C(p[4]), C(p[5]), 90), null, Poly(true, fl, flr, frr, fre));
            // Eight board lines join matching fractions of the back wall's bottom edge and the
            // zone's bottom edge, so they converge toward the back.
            for (int i = 1; i < 9; i++)
            {
                double u = i / 9.0;
                dc.DrawLine(P(B(p[5], 90), 0.6), new Point(bx0 + (bx1 - bx0) * u, byf), new Point(rr.X + rr.Width * u, rr.Bottom));
            }
            // back wall, window on the left wall with light on the floor
            dc.DrawRectangle(B(p[0]), null, new Rect(bl, frr));
            // The window quad uses LW points on the left wall, with a mullion at depth 0.54.
            var glass = P(B(p[1]), 0.8);
            var span = new LinearGradientBrush(Color.FromArgb(235, 255, 255, 255), Color.FromArgb(170, 240, 244, 248), 90);
            dc.DrawGeometry(span, glass, Poly(true, LW(0.30, 0.14), LW(0.78, 0.18), LW(0.78, 0.74), LW(0.30, 0.78)));
            dc.DrawLine(glass, LW(0.54, 0.16), LW(0.54, 0.76));
            // The light patch links the window's bottom edge to floor points, as a faint white
            // polygon.
            dc.DrawGeometry(B("FFFFFF", 45), null, Poly(true, LW(0.30, 0.78), LW(0.78, 0.74), new Point(bx0 + (bx1 - bx0) * 0.35, byf + (rr.Bottom - byf) * 0.35), new Point(rr.X + rr.Width * 0.25, rr.Bottom)));
            // The accent panel on the back wall uses palette entry 8 at partial opacity.
            var vent = new Rect(bx0 + (bx1 - bx0) * 0.36, by0 + (byf - by0) * 0.16, (bx1 - bx0) * 0.28, (byf - by0) * 0.30);
            dc.DrawRectangle(B(p[8], 200), null, vent);
            var table = new Point((bx0 + bx1) / 2, byf + (rr.Bottom - byf) * 0.28);
            // The floor ellipse is sized from the back wall width and the floor depth, so it
            // scales with the zone.
            dc.DrawEllipse(B(p[7], 230), null, table, (bx1 - bx0) * 0.62, (rr.Bottom - byf) * 0.16);
            var sofa = new Rect(bx0 + (bx1 - bx0) * 0.12, byf - (byf - by0) * 0.24, (bx1 - bx0) * 0.76, (byf - by0) * 0.30);
            dc.DrawRoundedRectangle(B(p[6]), null, sofa, 3, 3);
            dc.DrawRoundedRectangle(B("FFFFFF", 40), null, new Rect(sofa.X + 2, sofa.Y + sofa.Height * 0.5, sofa.Width - 4, sofa.Height * 0.2), 2, 2);
            // The lamp sits slightly above the table center. It has a faint shadow ellipse below
            // it and a white highlight.
            var lamp = new Point(table.X, table.Y - (rr.Bottom - byf) * 0.03);
            dc.DrawEllipse(B("000000", 30), null, new Point(lamp.X, lamp.Y + (rr.Bottom - byf) * 0.025), (bx1 - bx0) * 0.11, (rr.Bottom - byf) * 0.03);
            dc.DrawEllipse(B("8C6A4F"), null, lamp, (bx1 - bx0) * 0.10, (rr.Bottom - byf) * 0.035);
            dc.DrawEllipse(B("FFFFFF", 45), null, new Point(lamp.X - (bx1 - bx0) * 0.02, lamp.Y - 0.6), (bx1 - bx0) * 0.06, (rr.Bottom - byf) * 0.015);
            // The pendant cord hangs from the ceiling to 12% down the back wall, and a radial
            // gradient shade is drawn at its end.
            var stand = new Point((bx0 + bx1) / 2 + (bx1 - bx0) * 0.12, rr.Y + (by0 - rr.Y) * 0.35);
            dc.DrawLine(P(B("2B2B2D", 255), 0.6), stand, new Point(stand.X, by0 + (byf - by0) * 0.12));
            dc.DrawEllipse(new RadialGradientBrush(C("F4E2BE"), C("B08D57")), null, new Point(stand.X, by0 + (byf - by0) * 0.14), (bx1 - bx0) * 0.07, (byf - by0) * 0.05);
            // The plant's leaf offsets and sizes scale against a 300 × 200 reference zone, so it
            // grows with the render zone.
            var plant = new Point(bx1 + (rr.Right - bx1) * 0.35, rr.Y + rr.Height * 0.78);
            dc.DrawRectangle(B("2B2B2D", 200), null, new Rect(plant.X - 4, plant.Y, 8, 8));
            foreach (var (px, py) in new[] { (-5.0, -6.0), (4.0, -9.0), (0.0, -14.0), (-7.0, -12.0), (6.0, -3.0) })
                dc.DrawEllipse(B("7F9473", 220), null, new Point(plant.X + px * r.Width / 300, plant.Y + py * r.Height / 200), 5 * r.Width / 300, 7 * r.Height / 200);
            // The clip is popped before the border, so the outline is drawn unclipped.
            dc.Pop();
            dc.DrawRectangle(null, P(B("1D1D1F", 50), 0.6), rr);
        }

        // photo placeholder: soft gradient with mountains
        private static void Photo(DrawingContext dc, Rect r)
        {
            // A vertical gradient with the Mountains motif at 0.45 scale and a light border, inset
            // 2 px from the zone.
            var c = Inset(r, 2, 2, 2, 2);
            dc.DrawRectangle(new LinearGradientBrush(C("EEEAE3"), C("E2DCD2"), 90), null, c);
            Mountains(dc, c, 0.45);
            dc.DrawRectangle(null, P(LineB, 0.6), c);
        }

        /// <summary>
        /// Draws eight fixed material swatches in a grid under a title bar. Some swatches get a
        /// texture, and each has a label bar below it.
        /// </summary>
        private static void Swatches(DrawingContext dc, Rect r)
        {
            var c = Inset(r, 4, 4, 4, 4);
            Bar(dc, c.X, c.Y + 3, c.Width * 0.5, 2.6, Ink);
            string[] sw = { "E6DCCB", "C9A47A", "2B2B2D", "B08D57", "B5AFA5", "A7B99B", "EDE6DA", "8C6A4F" };
            // Wide zones use 4 columns and tall or square ones 2, giving 2 or 4 rows for the eight
            // swatches.
            int cols = c.Width > c.Height ? 4 : 2, rows = (int)Math.Ceiling((double)sw.Length / cols);
            // The swatch size is the smaller of column width − 8 and row height − 12, leaving room
            // for the label. Below 4 px nothing is drawn beyond the title bar.
            double top = c.Y + 10, cw = c.Width / cols, rh = (c.Bottom - top) / rows, d = Math.Min(cw - 8, rh - 12);
            if (d < 4) return;
            for (int i = 0; i < sw.Length; i++)
            {
                // cy centers the swatch in the row minus 8 px, the space reserved for the label
                // bar under it.
                double cx = c.X + (i % cols) * cw + cw / 2, cy = top + (i / cols) * rh + (rh - 8) / 2;
                var rect = new Rect(cx - d / 2, cy - d / 2, d, d);
                // Swatch 3 is a diagonal gradient instead of its flat color.
                Brush b = i == 3 ? new LinearGradientBrush(C("E6CE9F"), C("94733F"), 45) : B(sw[i]);
                dc.DrawRoundedRectangle(b, null, rect, 3, 3);
                // The rounded clip matches the swatch corners, so the textures stay inside.
                dc.PushClip(new RectangleGeometry(rect, 3, 3));
                if (i == 1 || i == 7)
                    for (double yy = rect.Y + 2; yy < rect.Bottom; yy += 2.4)
                        dc.DrawLine(P(B("000000", 25), 0.5), new Point(rect.X, yy), new Point(rect.Right, yy + 1));
                if (i == 0) { dc.DrawLine(P(B("CDBFA8"), 0.7), new Point(rect.X, rect.Y + d * 0.3), new Point(rect.Right, rect.Y + d * 0.6)); dc.DrawLine(P(B("D8CCB8"), 0.5), new Point(rect.X, rect.Y + d * 0.75), new Point(rect.Right, rect.Y + d * 0.55)); }
                if (i == 2) dc.DrawLine(P(B("FFFFFF", 40), 2), new Point(rect.X, rect.Bottom), new Point(rect.Right, rect.Y));
                // A fixed seed gives the speckled swatch the same 30 dots in every render.
                if (i == 4)
                {
                    var rr = new Random(i);
                    for (int p = 0; p < 30; p++) dc.DrawEllipse(B("8F887E", 120), null, new Point(rect.X + rr.NextDouble() * d, rect.Y + rr.NextDouble() * d), 0.5, 0.5);
                }
                dc.Pop();
                dc.DrawRoundedRectangle(null, P(B("000000", 30), 0.5), rect, 3, 3);
                // The label bar starts 4 px under the swatch and is 80% of its width.
                Bar(dc, cx - d / 2, rect.Bottom + 4, d * 0.8, S, Gray2);
            }
        }

        #endregion

        #region Content — openings

        /// <summary>
        /// Draws three doors (variant 0) or three windows (any other variant) side by side on a
        /// floor line. Each gets a circled mark and a width dimension, and the view title goes at
        /// the bottom.
        /// </summary>
        private static void Openings(DrawingContext dc, Rect r, int variant, Random rnd)
        {
            // The top inset of Pad leaves room for the circled marks, and the bottom 30 px for the
            // dimension chains and the title.
            var c = Inset(r, 10, Pad, 10, 30);
            double floorY = c.Bottom, spacing = c.Width / 3;
            var ip = P(Ink, 0.8); var tr = P(Gray, 0.5, dash: 3);
            dc.DrawLine(P(Ink, 1), new Point(c.X - 4, floorY), new Point(c.Right + 4, floorY));
            for (int i = 0; i < 3; i++)
            {
                double cx = c.X + spacing * i + spacing / 2;
                double w, h;
                Rect leaf;
                if (variant == 0)     // doors: leaf with inner panel and a handle
                {
                    // Doors are 92% of the height. Width is 42% of the height, or 62% for the
                    // middle double door, capped at 60% of the slot.
                    h = c.Height * 0.92; w = Math.Min(spacing * 0.6, h * (i == 1 ? 0.62 : 0.42));
                    leaf = new Rect(cx - w / 2, floorY - h, w, h);
                    dc.DrawRectangle(i == 2 ? B("E8E8EB") : i == 1 ? OakLight : Warm, ip, leaf);
                    // The inner panel is inset 2 px at the top and sides but runs down to the
                    // floor line.
                    dc.DrawRectangle(null, P(Gray, 0.5), new Rect(leaf.X + 2, leaf.Y + 2, leaf.Width - 4, leaf.Height - 2));
                    if (i == 1) dc.DrawLine(P(Gray, 0.5), new Point(cx, leaf.Y + 2), new Point(cx, floorY)); // double-leaf seam
                    dc.DrawLine(P(Black, 1), new Point(leaf.Right - 5, leaf.Y + h * 0.52), new Point(leaf.Right - 9, leaf.Y + h * 0.52));
                    // The dashed open triangle points toward the handle side, from the hinge
                    // corners.
                    dc.DrawGeometry(null, tr, Poly(false, new Point(leaf.X + 2, leaf.Y + 2), new Point(leaf.Right - 2, leaf.Y + h / 2), new Point(leaf.X + 2, floorY))); // swing
                }
                else                  // windows: twin-sash with a sill
                {
                    // Windows are 60% of the height and raised 25% above the floor. The middle one
                    // is wider and gets a transom line at 35% of its height.
                    h = c.Height * 0.6; w = Math.Min(spacing * 0.75, h * (i == 1 ? 1.4 : 0.9));
                    leaf = new Rect(cx - w / 2, floorY - c.Height * 0.25 - h, w, h);
                    dc.DrawRectangle(BlueLight, ip, leaf);
                    dc.DrawLine(P(Ink, 0.6), new Point(cx, leaf.Y), new Point(cx, leaf.Bottom));
                    if (i == 1) dc.DrawLine(P(Ink, 0.6), new Point(leaf.X, leaf.Y + h * 0.35), new Point(leaf.Right, leaf.Y + h * 0.35));
                    dc.DrawGeometry(null, tr, Poly(false, new Point(leaf.X + 1, leaf.Y + 1), new Point(cx - 1, leaf.Y + h / 2), new Point(leaf.X + 1, leaf.Bottom - 1))); // swing
                    // The sill overhangs the frame by 2 px on each side, directly under it.
                    dc.DrawRectangle(Trav, P(Gray, 0.5), new Rect(leaf.X - 2, leaf.Bottom, leaf.Width + 4, 2));     // sill
                }
                // circled opening mark and width
                double markRadius = 4.5, off = markRadius + 3;
                // The mark circle sits markRadius + 3 above the top of the leaf. Its text is a
                // one-letter prefix chosen by variant followed by the slot number 1–3.
                dc.DrawEllipse(Paper, P(Ink, 0.7), new Point(cx, leaf.Y - off), markRadius, markRadius);
                Centered(dc, (variant == 0 ? "Д" : "О") + (i + 1), 4.5, Ink, new Point(cx, leaf.Y - off - 0.3), 0, true);
                // Doors are dimensioned along the floor line. Windows are dimensioned just below
                // the sill.
                double ty = variant == 0 ? floorY : leaf.Bottom + 2;
                // The label is a fixed string. The middle slot gets the larger value for doors and
                // for windows.
                DimChain(dc, new Point[] { new Point(leaf.X, ty), new Point(leaf.Right, ty) }, new Vector(0, 7), new[] { variant == 0 ? i == 1 ? "1 400" : "900" : i == 1 ? "1 800" : "1 200" }, false);
            }
            ViewTitle(dc, r.X + 6, r.Bottom - 10, Math.Min(120, r.Width * 0.5), variant + 1);
        }

        #endregion
    }
}
