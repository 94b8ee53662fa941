/*
 * Renders one PNG overview of a laser job. The layout is computed first: sheet cells go on a grid
 * of up to four columns, and the canvas height is derived from the row count. Header, sheet cells
 * and legend are then drawn into a single DrawingVisual. That visual is rasterized at 96 dpi and
 * written to the given path. Part geometry is in bed units with y pointing up, and a per-cell
 * local function scales and flips it onto the canvas.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelvaLix.UI;

namespace PelvaLix.Presentation
{
    internal static class LaserDraw
    {
        /// <summary>
        /// Frozen brushes are immutable and can be shared by every draw call below.
        /// </summary>
        static SolidColorBrush B(string hex) { var b = PrivavexForm.Hex(hex); b.Freeze(); return b; }

        // overview picture for the cutter operator: how many sheets and what is on each of them
        public static void Overview(string path, LaserJob job)
        {
            // Treating zero sheets as one keeps the row count, and so the canvas height, positive.
            int n = Math.Max(1, job.Sheets.Count);
            // Column count grows with the sheet count, for example 5 sheets give 3 columns and (5
            // + 2) / 3 = 2 rows.
            int across = n == 1 ? 1 : n <= 4 ? 2 : n <= 9 ? 3 : 4;
            int rows = (n + across - 1) / across;

            const double W = 2400, side = 80, gap = 56, top = 210, head = 50, foot = 120;
            // With 2 columns each cell is (2400 − 160 − 56) / 2 = 1092 px wide.
            double cellW = (W - 2 * side - (across - 1) * gap) / across;
            // s converts bed units to pixels and is shared by both axes, so the bed keeps its
            // aspect ratio; cellH follows from it.
            double s = cellW / job.Options.BedW;
            double cellH = job.Options.BedH * s;
            // Total height is the header band, each row's title and bed, the gaps between rows and
            // the legend band.
            double H = top + rows * (head + cellH) + (rows - 1) * gap + foot;

            var ink = B(UiPal.Ink);
            var ink2 = B(UiPal.Ink.Substring(1, 6));
            var paper = B("FFFFFF");
            var bedFill = B("F2F2F7");
            var cutL = B("D7261E");
            var fillC = B("FBEAE8");
            var engL = B("4D4D4D");
            var mute = B(UiPal.Mute.Substring(1, 6));

            var penCut = new Pen(cutL, 1.3) { LineJoin = PenLineJoin.Round }; penCut.Freeze();
            var penEng = new Pen(engL, 1.0); penEng.Freeze();
            var penFrame = new Pen(B("C7C7CC"), 1.2); penFrame.Freeze();

            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                dc.DrawRectangle(paper, null, new Rect(0, 0, W, H));

                // HEADER — the operator identifies the file with this
                Txt(dc, "PRIVAVEX · ПОДАЧА · МАКЕТ ДЛЯ ЛАЗЕРНОЙ РЕЗКИ", 17, mute, side, 62, false);
                Txt(dc, job.Project, 46, ink, side, 92, true);
                Txt(dc, $"М 1:{job.Options.Scale}   ·   материал {LaserFeature.Mm(job.Options.Thick)} мм   ·   стол {LaserFeature.Mm(job.Options.BedW)} × {LaserFeature.Mm(job.Options.BedH)} мм"
                          + $"   ·   деталей {job.Parts.Count}   ·   листов {job.Sheets.Count}", 21, ink2, side, 156, false);

                for (int si = 0; si < job.Sheets.Count; si++)
                {
                    var sh = job.Sheets[si];
                    // Sheets fill the grid row by row, so with 2 columns sheet index 3 lands in
                    // column 1 of row 1.
                    double x0 = side + (si % across) * (cellW + gap);
                    double yRow = top + (si / across) * (head + cellH + gap);

                    Txt(dc, "Лист " + sh.Index.ToString("00"), 22, ink, x0, yRow + 8, true);
                    var cnt = Make(sh.Parts.Count + " дет.", 18, ink2, false);
                    dc.DrawText(cnt, new Point(x0 + cellW - cnt.Width, yRow + 12));

                    double top0 = yRow + head;
                    // drop shadow and working area
                    dc.DrawRectangle(penFrame.Brush, null, new Rect(x0 + 4, top0 + 5, cellW, cellH));
                    dc.DrawRectangle(bedFill, penFrame, new Rect(x0, top0, cellW, cellH));

                    // Bed y grows upward and canvas y grows downward, so y is measured down from
                    // the bed's top edge.
                    Point ToCanvas(double x, double y) => new Point(x0 + x * s, top0 + (job.Options.BedH - y) * s);

                    foreach (var p in sh.Parts)
                    {
                        // the part itself, evenodd: the hole is the hole
                        var geo = new StreamGeometry { FillRule = FillRule.EvenOdd };
                        // Every loop becomes a closed, filled figure in the same geometry, so
                        // under the even-odd rule inner loops render as unfilled openings.
                        using (var ctx = geo.Open())
                            foreach (var o in p.Loops)
                            {
                                // A part's points are local to the part, so the part's placement
                                // X/Y is added before mapping to the canvas.
                                ctx.BeginFigure(ToCanvas(p.X + o[0].X, p.Y + o[0].Y), true, true);
                                ctx.PolyLineTo(o.Skip(1).Select(q => ToCanvas(p.X + q.X, p.Y + q.Y)).ToList(), true, true);
                            }
                        geo.Freeze();
                        dc.DrawGeometry(fillC, penCut, geo);

                        // free-standing engraved lines
                        foreach (var (a, b) in p.Lines)
                            dc.DrawLine(penEng, ToCanvas(p.X + a.X, p.Y + a.Y), ToCanvas(p.X + b.X, p.Y + b.Y));

                        foreach (var t in p.Texts)
                        {
                            // text drawn smaller than 6 px is noise
                            if (t.H * s < 6) continue;
                            // Text height in bed units times s gives the pixel font size, and the
                            // text is centred and rotated on its anchor.
                            Centered(dc, t.S, t.H * s, engL, ToCanvas(p.X + t.At.X, p.Y + t.At.Y), t.Angle);
                        }
                        // part without texts: its code in the middle
                        if (p.Texts.Count == 0 && Math.Min(p.W, p.H) * s >= 14)
                            Centered(dc, p.Code, Math.Min(16, Math.Min(p.W, p.H) * s * 0.4), ink2, ToCanvas(p.X + p.W / 2, p.Y + p.H / 2),
                                p.W >= p.H ? 0 : 90);
                    }
                }

                // LEGEND — which colour is which layer
                double y = H - foot + 52;
                dc.DrawLine(new Pen(cutL, 3), new Point(side, y), new Point(side + 44, y));
                Txt(dc, "резка — слой CUT", 19, ink, side + 58, y - 13, false);
                dc.DrawLine(new Pen(engL, 3), new Point(side + 330, y), new Point(side + 374, y));
                Txt(dc, "гравировка — слой ENGRAVE", 19, ink, side + 388, y - 13, false);
                Txt(dc, "DXF R12 в миллиметрах · зазор "
                        + LaserFeature.Mm(job.Options.Gap) + " мм · список деталей — «Детали.txt»", 17, ink2,
                    side + 760, y - 11, false);
            }

            // At 96 dpi one device-independent unit is one pixel, so the bitmap is 2400 px wide
            // and H rounded up tall.
            var rt = new RenderTargetBitmap((int)W, (int)Math.Ceiling(H), 96, 96, PixelFormats.Pbgra32);
            rt.Render(dv);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rt));
            // File.Create overwrites an existing file at path.
            using (var fs = File.Create(path)) enc.Save(fs);
        }

        /// <summary>
        /// A null string is drawn as empty text instead of throwing.
        /// </summary>
        static FormattedText Make(string s, double size, Brush b, bool bold)
            => new FormattedText(s ?? "", Tools.RevitHelpers.RuCulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
                size, b, 1.0);

        static void Txt(DrawingContext dc, string s, double size, Brush b, double x, double y, bool bold)
            => dc.DrawText(Make(s, size, b, bold), new Point(x, y));

        // centred on `at`, rotated by angle around it
        static void Centered(DrawingContext dc, string s, double size, Brush b, Point at, double angle)
        {
            var ft = Make(s, size, b, false);
            // WPF angles turn clockwise on the y-down canvas, so the angle is negated to keep the
            // bed's counter-clockwise sense after the y flip.
            dc.PushTransform(new RotateTransform(-angle, at.X, at.Y));
            // The text box's centre, not its top-left corner, is placed on at.
            dc.DrawText(ft, new Point(at.X - ft.Width / 2, at.Y - ft.Height / 2));
            dc.Pop();
        }
    }
}
