using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using PelvaLix.UI;

namespace PelvaLix.Tools
{
    /// <summary>Шейпер контура плинтуса/наличника: масштаб, сдвиг и авто-подписи.</summary>
    internal static class ProfileEditor
    {
        public const double MinEdge = 1;

        /// <summary>Показать окно размеров и вернуть готовый каталожный элемент.</summary>
        public static ProfileDef Edit(ProfileDef source, Window owner)
        {
            // A missing or empty shape returns null before any dialog opens.
            if (source == null || source.Shape == null || source.Shape.Segments.Count == 0) return null;
            return new UI.ProfileSizeDialog(source).Show(owner);
        }

        /// <summary>Пометка в названии — по ней правленые профили отличимы от исходных.</summary>
        public const string Mark = " · изм.";

        /// <summary>Масштаб контура относительно начала координат.
        /// При разном масштабе по осям дуги заменяются ломаной.</summary>
        public static Outline Scale(Outline o, double sx, double sy)
        {
            if (o == null) return null;
            // Written as !(x > 0) so NaN is rejected along with zero and negatives.
            if (!(sx > 0) || !(sy > 0))
                throw new ArgumentOutOfRangeException(nameof(sx), "Масштаб должен быть больше нуля.");
            bool uniform = Math.Abs(sx - sy) <= 1e-6 * Math.Max(sx, sy);
            var segs = new List<ProfileSegment>();
            double px = o.StartX, py = o.StartY;
            foreach (var s in o.Segments)
            {
                if (!s.IsArc)
                {
                    segs.Add(new ProfileSegment { X = s.X * sx, Y = s.Y * sy });
                }
                else if (uniform)
                {
                    segs.Add(new ProfileSegment { IsArc = true, MX = s.MX * sx, MY = s.MY * sy, X = s.X * sx, Y = s.Y * sy });
                }
                else
                {
                    // Дуга при разном масштабе по осям становится эллипсом — заменяем её ломаной.
                    segs.AddRange(ArcAsLines(px, py, s, sx, sy));
                }
                // The previous point stays unscaled because ArcAsLines applies the scale itself.
                px = s.X; py = s.Y;
            }
            // Scaling can shrink edges below MinEdge, so the result always goes through Clean.
            return Clean(o.StartX * sx, o.StartY * sy, segs);
        }

        /// <summary>Сдвиг всего контура (например, утопить плинтус в пол).</summary>
        public static Outline Shift(Outline o, double dx, double dy)
        {
            if (o == null) return null;
            // Arc midpoints move with the ends, so shifted arcs keep their shape.
            var res = new Outline(o.StartX + dx, o.StartY + dy);
            foreach (var s in o.Segments)
                res.Segments.Add(new ProfileSegment { IsArc = s.IsArc, MX = s.MX + dx, MY = s.MY + dy, X = s.X + dx, Y = s.Y + dy });
            return res;
        }

        /// <summary>Собрать контур из эталонного профиля: масштаб и утопление.</summary>
        internal static Outline Build(Outline shape, double sx, double sy, double recess)
        {
            var res = Scale(shape, sx, sy);
            // The recess moves the outline along negative X; recesses up to 0.01 are ignored.
            return recess > 0.01 ? Shift(res, -recess, 0) : res;
        }

        /// <summary>Построить готовый каталожный элемент: новое имя, подпись размеров и контур.</summary>
        internal static ProfileDef Make(ProfileDef src, double h0, double w0, double h, double w, double recess)
        {
            // Width scales X and height scales Y.
            var shape = Build(src.Shape, w / w0, h / h0, recess);
            // Clean can drop almost everything from a tiny outline; fewer than two segments counts
            // as failure.
            if (shape == null || shape.Segments.Count < 2)
                throw new InvalidOperationException("контур получился слишком мелким — увеличьте размеры.");

            // Тот же порог, что и в Build: иначе подпись «утоплен» достанется неутопленному контуру.
            string name = BaseName(src.Name) + Mark + (recess > 0.01 ? ", утоплен " + Num(recess) + " мм" : "");

            return new ProfileDef
            {
                Group = src.Group,
                Kind  = src.Kind,
                Name  = name,
                Size  = SizeText(src, h0, w0, h, w),
                Shape = shape
            };
        }

        /// <summary>Составное изделие после правки: детали пересчитываются,
        /// подпись — по итоговым габаритам.</summary>
        internal static ProfileDef MakeComposite(ProfileDef src, double height, double width, System.Collections.Generic.IList<double> keys)
        {
            List<ProfilePart> parts = ProfileComposites.Resize(src, height, width, keys, out string problem, out var newKeys);
            if (parts == null) throw new InvalidOperationException(problem ?? "сечение не получилось — измените размеры.");
            // The first part's outline stands in as Shape. Size is set afterwards because SizeOf
            // reads the finished definition.
            var res = new ProfileDef
            {
                Group = src.Group,
                Kind  = src.Kind,
                Name  = BaseName(src.Name) + Mark,
                About = src.About,
                Parts = parts,
                Keys  = newKeys,
                Shape = parts[0].Shape,
            };
            res.Size = ProfileComposites.SizeOf(res);
            return res;
        }

        /// <summary>Габарит контура по его точечному следу.</summary>
        internal static (double X0, double X1, double Y0, double Y1) Measure(Outline o, ProfileKind kind) =>
            Measure(o.Sample(), kind);

        /// <summary>То же самое по готовому точечному следу.</summary>
        internal static (double X0, double X1, double Y0, double Y1) Measure(List<(double x, double y)> p, ProfileKind kind)
        {
            // Min and Max throw on an empty point list.
            double minX = p.Min(q => q.x), maxX = p.Max(q => q.x);
            double minY = p.Min(q => q.y), maxY = p.Max(q => q.y);

            // A quarter profile reaching past 0.5 to the right is measured from X=0; a reveal
            // reaching past -0.5 to the left keeps X=0 inside its width.
            if (kind == ProfileKind.Quarter && maxX > 0.5) return (0, maxX, minY, maxY);
            if (kind == ProfileKind.Reveal && minX < -0.5) return (minX, Math.Max(0, maxX), minY, maxY);
            return (minX, maxX, minY, maxY);
        }

        /// <summary>
        /// One decimal, comma separator, no trailing zero: 12.34 gives "12,3", 12.0 gives "12".
        /// </summary>
        internal static string Num(double v) =>
            Math.Round(v, 1).ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',');

        /// <summary>
        /// Accepts a comma or a point as the decimal mark; null reads as empty and fails.
        /// </summary>
        internal static bool TryNum(string text, out double v) =>
            double.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);

        internal static string BaseName(string name)
        {
            // Everything from the mark on is dropped, so re-editing an edited profile does not
            // stack marks or old recess notes.
            int i = (name ?? "").IndexOf(Mark, StringComparison.Ordinal);
            return i < 0 ? name ?? "" : name.Substring(0, i);
        }

        /// <summary>Подпись размеров в том же порядке (высота×ширина или наоборот), что и у исходного профиля.</summary>
        internal static string SizeText(ProfileDef src, double h0, double w0, double h, double w)
        {
            string old = src.Size ?? "";
            // A diameter label stays a diameter only while height and width are within 0.05 of
            // each other.
            if (old.Contains("Ø") && Math.Abs(h - w) < 0.05) return "Ø" + Num(w);
            bool back = false;
            var m = Regex.Matches(old, @"\d+(?:[.,]\d+)?");
            // The old label's first two numbers are matched against the old sizes. Old "20×80"
            // with h0=80, w0=20 reads width-first, so the result is written width×height. With
            // fewer than two numbers height comes first.
            if (m.Count >= 2 && TryNum(m[0].Value, out var a) && TryNum(m[1].Value, out var b))
                back = Math.Abs(a - w0) + Math.Abs(b - h0) < Math.Abs(a - h0) + Math.Abs(b - w0) - 0.01;
            return back ? Num(w) + "×" + Num(h) : Num(h) + "×" + Num(w);
        }

        /// <summary>Дуга, разбитая на хорды, — для неравномерного масштаба.</summary>
        private static IEnumerable<ProfileSegment> ArcAsLines(double px, double py, ProfileSegment s, double sx, double sy)
        {
            // The circle is found in unscaled coordinates; each chord point is scaled afterwards.
            if (!Circle(px, py, s.MX, s.MY, s.X, s.Y, out var cx, out var cy, out var r))
                return new[] { new ProfileSegment { X = s.X * sx, Y = s.Y * sy } };   // отказ: коллинеарные три точки

            double a0 = Math.Atan2(py - cy, px - cx), am = Math.Atan2(s.MY - cy, s.MX - cx), a1 = Math.Atan2(s.Y - cy, s.X - cx);
            double de = Norm(a1 - a0), dm = Norm(am - a0);
            // If the midpoint lies within the counterclockwise sweep from start to end, the arc
            // runs counterclockwise; otherwise delta is negative and it runs clockwise.
            double delta = dm <= de ? de : de - 2 * Math.PI;                       // стоим на нужной ветви (CCW или CW)

            // Шаг не больше 5°, от 2 до 72 хорд.
            int n0 = Math.Max(2, Math.Min(72, (int)Math.Ceiling(Math.Abs(delta) / (5 * Math.PI / 180))));

            // Fewer chords are tried until none is shorter than MinEdge.
            for (int n = n0; n > 1; n--)
            {
                var segs = new List<ProfileSegment>();
                double qx = px * sx, qy = py * sy, near = double.MaxValue;
                for (int i = 1; i <= n; i++)
                {
                    double a = a0 + delta * i / n;
                    // The last point is the exact endpoint, so cos/sin rounding cannot move the
                    // shared vertex.
                    double nx = (i == n ? s.X : cx + r * Math.Cos(a)) * sx;
                    double ny = (i == n ? s.Y : cy + r * Math.Sin(a)) * sy;
                    near = Math.Min(near, Dist(qx, qy, nx, ny));
                    segs.Add(new ProfileSegment { X = nx, Y = ny });
                    qx = nx; qy = ny;
                }
                if (near >= MinEdge) return segs;      // все хорды не короче MinEdge
            }
            return new[] { new ProfileSegment { X = s.X * sx, Y = s.Y * sy } };  // не вышло — одна прямая
        }

        /// <summary>Выбросить отрезки короче порога и выродившиеся скругления.</summary>
        internal static Outline Clean(double x0, double y0, List<ProfileSegment> segs)
        {
            var res = new Outline(x0, y0);
            for (int i = 0; i < segs.Count; i++)
            {
                var s = segs[i];
                // Distance is measured from the last kept point, not the previous input point, so
                // skipped segments leave no gap.
                var (px, py) = Last(res);
                double d = Dist(px, py, s.X, s.Y);

                // Дуга, стартующая/заканчивающая в соседней точке или выродившаяся в середине, = чистая линия.
                if (s.IsArc && (d < MinEdge || Dist(px, py, s.MX, s.MY) < 0.5 || Dist(s.MX, s.MY, s.X, s.Y) < 0.5))
                    s = new ProfileSegment { X = s.X, Y = s.Y };
                if (d < MinEdge)
                {
                    if (i < segs.Count - 1) continue;  // короткий внутренний отрезок пропускаем
                    // Последний отрезок должен остаться: убираем предыдущие вершины, слишком близкие к его концу.
                    while (res.Segments.Count > 0 && Dist(Last(res).x, Last(res).y, s.X, s.Y) < MinEdge)
                        res.Segments.RemoveAt(res.Segments.Count - 1);
                    // If every earlier vertex is within MinEdge, the last segment is dropped too
                    // and the outline stays empty, which Make reports as too small.
                    if (res.Segments.Count == 0) break;
                    // Its arc data would refer to a removed start, so the final segment becomes a
                    // straight line.
                    s = new ProfileSegment { X = s.X, Y = s.Y };
                }
                res.Segments.Add(s);
            }
            return res;
        }

        private static (double x, double y) Last(Outline o) => o.Segments.Count == 0
            ? (o.StartX, o.StartY) : (o.Segments[o.Segments.Count - 1].X, o.Segments[o.Segments.Count - 1].Y);

        private static double Dist(double x1, double y1, double x2, double y2) => Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));

        /// <summary>Привести угол к [0; 2π).</summary>
        internal static double Norm(double a) { while (a < 0) a += 2 * Math.PI; while (a >= 2 * Math.PI) a -= 2 * Math.PI; return a; }

        /// <summary>Окружность по трём точкам. false — все три на одной прямой (деление на ноль) или в одной точке.</summary>
        internal static bool Circle(double x1, double y1, double x2, double y2, double x3, double y3, out double cx, out double cy, out double r)
        {
            // d is zero when the three points are collinear or coincide; below 1e-9 no circle is
            // returned.
            double d = 2 * (x1 * (y2 - y3) + x2 * (y3 - y1) + x3 * (y1 - y2));
            cx = cy = r = 0;
            if (Math.Abs(d) < 1e-9) return false;
            double q1 = x1 * x1 + y1 * y1, q2 = x2 * x2 + y2 * y2, q3 = x3 * x3 + y3 * y3;
            cx = (q1 * (y2 - y3) + q2 * (y3 - y1) + q3 * (y1 - y2)) / d;
            cy = (q1 * (x3 - x2) + q2 * (x1 - x3) + q3 * (x2 - x1)) / d;
            r = Math.Sqrt((x1 - cx) * (x1 - cx) + (y1 - cy) * (y1 - cy));
            return true;
        }
    }
}
