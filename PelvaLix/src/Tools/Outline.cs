/*
 * Holds a 2D contour as a start point plus a list of line and three-point arc segments, built by
 * chaining L and A (or Poly for straight polygons) and finished with Close. Sample walks the
 * segments in order and carries each endpoint forward as the start of the next segment. It turns
 * each arc into short chords on the circle that Circle finds through the arc's start, middle and
 * end points.
 */
using System;
using System.Collections.Generic;

namespace PelvaLix.Tools
{
    /// <summary>
    /// Векторная геометрия контура (мм, X вправо, Y вверх): отрезки и дуги,
    /// заданные промежуточной точкой на дуге.
    /// </summary>
    internal sealed class Outline
    {
        /// <summary>
        /// The contour's first point; segments store only end points, so each segment starts where
        /// the previous one ended.
        /// </summary>
        public double StartX, StartY;
        public readonly List<ProfileSegment> Segments = new List<ProfileSegment>();

        public Outline(double x, double y) { StartX = x; StartY = y; }

        public Outline L(double x, double y)
        {
            Segments.Add(new ProfileSegment { X = x, Y = y });
            return this;
        }

        /// <summary>Дуга через промежуточную точку (mx,my) в конечную (x,y).</summary>
        public Outline A(double mx, double my, double x, double y)
        {
            Segments.Add(new ProfileSegment { IsArc = true, MX = mx, MY = my, X = x, Y = y });
            return this;
        }

        /// <summary>Замкнуть контур, если последняя точка не на старте.</summary>
        public Outline Close()
        {
            // The last endpoint is compared with the start using a 0.01 tolerance on each axis, so
            // a contour already ending that close to the start gets no extra near-zero closing
            // line.
            ProfileSegment last = Segments[Segments.Count - 1];
            if (Math.Abs(last.X - StartX) > 1e-2 || Math.Abs(last.Y - StartY) > 1e-2) L(StartX, StartY);
            return this;
        }

        public static Outline Poly(params double[] xy)
        {
            Outline o = new Outline(xy[0], xy[1]);
            // Values after the first pair are read as x,y pairs: Poly(0,0, 10,0, 10,5) adds lines
            // to (10,0) and (10,5), and Close then appends a line back to (0,0).
            for (int i = 2; i < xy.Length; i += 2) o.L(xy[i], xy[i + 1]);
            return o.Close();
        }

        /// <summary>Контур → точки (дуги аппроксимируются шагом около 10°, не меньше 6 шагов).</summary>
        public List<(double x, double y)> Sample()
        {
            List<(double x, double y)> pts = new List<(double x, double y)> { (StartX, StartY) };
            double px = StartX, py = StartY;
            foreach (ProfileSegment seg in Segments)
            {
                // When the three points are collinear Circle returns false, and the arc falls
                // through to the else branch as a straight line to its endpoint.
                if (seg.IsArc && Circle(px, py, seg.MX, seg.MY, seg.X, seg.Y, out double cx, out double cy, out double r))
                {
                    double a0 = Math.Atan2(py - cy, px - cx);
                    double am = Math.Atan2(seg.MY - cy, seg.MX - cx);
                    double a1 = Norm(Math.Atan2(seg.Y - cy, seg.X - cx) - a0);
                    // Направление обхода выбирается так, чтобы дуга прошла через промежуточную точку
                    double sweep = Norm(am - a0) <= a1 ? a1 : a1 - 2 * Math.PI;
                    // Example: start at 0° and end at 90° give a1 = 90°. A middle point at 45°
                    // gives sweep +90° and 9 steps. A middle point at 180° lies beyond a1, so
                    // sweep becomes −270° with 27 steps. Any arc under 60° still gets 6 steps.
                    int steps = Math.Max(6, (int)(Math.Abs(sweep) / (Math.PI / 18)));
                    for (int i = 1; i <= steps; i++)
                    {
                        // i starts at 1, so the arc's start, already in the list, is not repeated;
                        // the last point lands on the endpoint up to rounding.
                        double a = a0 + sweep * i / steps;
                        pts.Add((cx + r * Math.Cos(a), cy + r * Math.Sin(a)));
                    }
                }
                else pts.Add((seg.X, seg.Y));
                px = seg.X; py = seg.Y;
            }
            return pts;
        }

        /// <summary>
        /// Wraps an angle into [0, 2π) by adding or subtracting whole turns.
        /// </summary>
        private static double Norm(double a) { while (a < 0) a += 2 * Math.PI; while (a >= 2 * Math.PI) a -= 2 * Math.PI; return a; }

        private static bool Circle(double x1, double y1, double x2, double y2, double x3, double y3,
            out double cx, out double cy, out double r)
        {
            // d is twice the signed area of the triangle. A value near zero means collinear or
            // coincident points, and then the outputs stay zero.
            double d = 2 * (x1 * (y2 - y3) + x2 * (y3 - y1) + x3 * (y1 - y2));
            cx = cy = r = 0;
            if (Math.Abs(d) < 1e-9) return false;
            double s1 = x1 * x1 + y1 * y1, s2 = x2 * x2 + y2 * y2, s3 = x3 * x3 + y3 * y3;
            cx = (s1 * (y2 - y3) + s2 * (y3 - y1) + s3 * (y1 - y2)) / d;
            cy = (s1 * (x3 - x2) + s2 * (x1 - x3) + s3 * (x2 - x1)) / d;
            r = Math.Sqrt((x1 - cx) * (x1 - cx) + (y1 - cy) * (y1 - cy));
            return true;
        }
    }
}
