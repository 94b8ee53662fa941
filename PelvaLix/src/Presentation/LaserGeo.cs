/*
 * Planar geometry for laser parts. Solids are pulled from Revit elements, including nested
 * instances. Their face edges are tessellated and projected into cleaned point rings, and Split
 * picks the largest ring as the outline and keeps sizable others as holes. Other helpers reshape
 * rings (clipping, box-joint fingers, convex hull) or move a LaserPart's loops, lines and texts
 * together while keeping its origin at the bounding-box corner. The region tests treat the first
 * loop as the outline and later loops as holes. They decide whether a point or a rectangle fits
 * inside a part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using LoopList = System.Collections.Generic.List<System.Collections.Generic.List<PelvaLix.Presentation.LaserPt>>;

namespace PelvaLix.Presentation
{
    internal static class LaserGeo
    {
        public static double Dist(LaserPt a, LaserPt b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        /// <summary>
        /// Folds an angle into (−90, 90], so 135 becomes −45 and −90 becomes 90; text turned by
        /// 180° reads the same way up.
        /// </summary>
        public static double NormAngle(double a) { while (a > 90) a -= 180; while (a <= -90) a += 180; return a; }

        // solids of an element, also through nested instances; empty solids and slivers are skipped
        public static IEnumerable<Solid> Solids(Element e)
        {
            var g = e.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine });
            // The sequence is materialized, so callers get all solids at once even if they
            // enumerate twice.
            return g == null ? System.Linq.Enumerable.Empty<Solid>() : Flatten(g).ToList();
        }
        static IEnumerable<Solid> Flatten(GeometryElement ge)
        {
            foreach (var o in ge)
            {
                if (o is Solid s)
                {
                    // Solids without faces or with near-zero volume are skipped, since they have
                    // no outline to project.
                    if (s.Faces.Size > 0 && s.Volume > 1e-9) yield return s;
                    continue;
                }
                if (o is GeometryInstance gi)
                {
                    // GetInstanceGeometry returns the nested geometry already placed by the
                    // instance transform, and recursion handles instances inside instances.
                    var inner = gi.GetInstanceGeometry();
                    if (inner != null) foreach (var sub in Flatten(inner)) yield return sub;
                }
            }
        }

        // edge loops of a face, projected to plan
        public static List<List<LaserPt>> Loops(Face face, Func<XYZ, LaserPt> proj)
        {
            var all = new List<List<LaserPt>>();
            foreach (var lp in face.GetEdgesAsCurveLoops())
            {
                var pts = new List<LaserPt>();
                foreach (Curve c in lp)
                {
                    var seg = c.Tessellate();
                    // The last tessellated point of each curve is skipped because it repeats the
                    // first point of the next curve in the loop.
                    for (int i = 0; i < seg.Count - 1; i++) pts.Add(proj(seg[i]));
                }
                pts = Clean(pts);
                // Rings that clean down to fewer than 3 points enclose no area and are dropped.
                if (pts.Count >= 3) all.Add(pts);
            }
            return all;
        }

        public static bool Split(LoopList loops, out List<LaserPt> outer, out LoopList holes)
        {
            outer = null; holes = new LoopList();
            if (loops == null || loops.Count == 0) return false;
            // The ring with the largest absolute area is taken as the outline, whatever its
            // orientation.
            outer = loops.OrderByDescending(l => Math.Abs(Area(l))).First();
            // An outline below 1 square unit means no usable part, so false is returned with outer
            // still set.
            if (Math.Abs(Area(outer)) < 1.0) return false;
            // a hole must be substantial: tiny loops are dropped
            foreach (var l in loops) if (!ReferenceEquals(l, outer) && Math.Abs(Area(l)) > 0.3) holes.Add(l);
            return true;
        }

        /// <summary>
        /// Shoelace formula, positive for counter-clockwise rings; the unit square
        /// (0,0),(1,0),(1,1),(0,1) sums to 0 + 1 + 1 + 0 = 2, giving area 1.
        /// </summary>
        public static double Area(List<LaserPt> p)
        {
            double s = 0;
            for (int i = 0; i < p.Count; i++)
            {
                var a = p[i]; var b = p[(i + 1) % p.Count];
                s += a.X * b.Y - b.X * a.Y;
            }
            return s / 2.0;
        }

        // clean up a ring: skip duplicates, drop collinear vertices
        public static List<LaserPt> Clean(List<LaserPt> pts)
        {
            var r = new List<LaserPt>();
            foreach (var p in pts)
                if (r.Count == 0 || Dist(r[r.Count - 1], p) > 0.01) r.Add(p);
            // A last point that repeats the first is removed, because rings here are implicitly
            // closed.
            if (r.Count > 1 && Dist(r[0], r[r.Count - 1]) <= 0.01) r.RemoveAt(r.Count - 1);
            bool again = true;
            // Removing one vertex can make its neighbours collinear, so passes repeat until one
            // pass removes nothing.
            while (again && r.Count >= 3)
            {
                again = false;
                for (int i = 0; i < r.Count && r.Count >= 3; i++)
                {
                    var a = r[(i - 1 + r.Count) % r.Count]; var b = r[i]; var c = r[(i + 1) % r.Count];
                    double la = Dist(a, b), lb = Dist(b, c);
                    double cross = (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);
                    // The cross-product test removes vertices whose turn angle has a sine of at
                    // most 1e-4, which covers both straight runs and 180° spikes; i-- re-examines
                    // the vertex that moved into slot i.
                    if (la < 0.01 || lb < 0.01 || Math.Abs(cross) <= 1e-4 * la * lb) { r.RemoveAt(i); again = true; i--; }
                }
            }
            return r;
        }

        // cut outer at level c (keep what is on the min-y side)
        public static List<LaserPt> ClipBelow(List<LaserPt> poly, double c)
        {
            var o = new List<LaserPt>();
            for (int i = 0; i < poly.Count; i++)
            {
                var A = poly[i]; var B = poly[(i + 1) % poly.Count];
                bool inA = A.Y <= c, inB = B.Y <= c;
                if (inA) o.Add(A);
                // This branch runs only when the edge crosses c, so A.Y ≠ B.Y and k cannot divide
                // by zero; the crossing point is kept on the line y = c.
                if (inA != inB) { double k = (c - A.Y) / (B.Y - A.Y); o.Add(new LaserPt(A.X + (B.X - A.X) * k, c)); }
            }
            return o;
        }

        // Box-joint edge: the edge of the outer outline along x = xMin (atMin) or x = xMax that spans at least 60% of the
        // outline's height gets alternating fingers of depth t, protruding outward (protrude) or cut into the part.
        // ranges gets the y-range of every finger. If there is no such edge, the outline is returned unchanged.
        public static List<LaserPt> Fingers(List<LaserPt> outer, bool atMin, double t, bool protrude, List<(double a, double b)> ranges = null)
        {
            double ex = atMin ? outer.Min(p => p.X) : outer.Max(p => p.X);
            double y0 = outer.Min(p => p.Y), y1 = outer.Max(p => p.Y);
            // d points outward, which is −x at the min edge, and dmm sets the depth sign so
            // fingers either stick out or are cut in.
            double d = atMin ? -1 : 1, dmm = protrude ? t : -t;

            for (int i = outer.Count, k = 0; k < i; k++)
            {
                var A = outer[k]; var B = outer[(k + 1) % i];
                // Only edges with both ends within 0.05 of the extreme x qualify, and the first
                // one that passes is the only one changed.
                if (Math.Abs(A.X - ex) > 0.05 || Math.Abs(B.X - ex) > 0.05) continue;
                double len = Math.Abs(B.Y - A.Y);
                if (len < 0.6 * (y1 - y0)) continue;

                // finger count from a width of about 4 t (at least 6), rounded to odd; too narrow fingers leave the outline as is
                int fingers = (int)Math.Round(len / Math.Max(4.0 * t, 6.0));
                if (fingers % 2 == 0) fingers++;  // odd, so both ends of the edge stay flat
                if (fingers < 3) fingers = 3;
                if (len / fingers < 1.5 * t) return outer;

                double yLo = Math.Min(A.Y, B.Y);
                var add = new List<LaserPt>();
                for (int r = 0; r < fingers; r++)
                {
                    // Counting j from the lower end keeps ranges matched to the drawn slots when
                    // the edge runs downward; with an odd count, j and r share parity.
                    int j = A.Y <= B.Y ? r : fingers - 1 - r;
                    if (j % 2 == 0) continue;
                    double y_a = A.Y + (B.Y - A.Y) * r / fingers, y_b = A.Y + (B.Y - A.Y) * (r + 1) / fingers;
                    // Each raised slot adds four points: step out at y_a, run along, and step back
                    // at y_b.
                    add.Add(new LaserPt(ex, y_a)); add.Add(new LaserPt(ex + d * dmm, y_a));
                    add.Add(new LaserPt(ex + d * dmm, y_b)); add.Add(new LaserPt(ex, y_b));
                    // the finger's y-range, in this outline's coordinates
                    ranges?.Add((yLo + len * j / fingers, yLo + len * (j + 1) / fingers));
                }

                var res = new List<LaserPt>(i + add.Count);
                // The new points are inserted between vertex k and vertex k+1, which is where the
                // chosen edge runs.
                for (int j = 0; j <= k; j++) res.Add(outer[j]);
                res.AddRange(add);
                for (int j = k + 1; j < i; j++) res.Add(outer[j]);
                // Clean drops any inserted points that coincide with or lie in line with the
                // original edge.
                return Clean(res);
            }
            return outer;
        }

        // drawing coordinates: lower-left corner at the origin, W/H = overall size
        public static void Normalize(LaserPart p)
        {
            // Loop 0 is taken as the outline, so its bounding box sets the part's size.
            var o = p.Loops[0];
            double minX = o.Min(q => q.X), minY = o.Min(q => q.Y);
            double maxX = o.Max(q => q.X), maxY = o.Max(q => q.Y);
            Map(p, q => new LaserPt(q.X - minX, q.Y - minY), 0);
            p.W = maxX - minX; p.H = maxY - minY;
            // X and Y keep the original offset that was subtracted from the geometry.
            p.X = minX; p.Y = minY;
        }

        // 90° counter-clockwise: (x,y) → (H−y, x), so the origin stays at the bbox corner
        public static void Rotate(LaserPart p)
        {
            double H0 = p.H;
            // For W = 10 and H = 4, (0,0) maps to (4,0) and (10,4) maps to (0,10), so the new box
            // is 4 by 10 from the origin.
            Map(p, q => new LaserPt(H0 - q.Y, q.X), 90);
            double t = p.W; p.W = p.H; p.H = t;
            p.Rotated = !p.Rotated;
        }

        static void Map(LaserPart p, Func<LaserPt, LaserPt> f, double turn)
        {
            for (int i = 0; i < p.Loops.Count; i++) p.Loops[i] = p.Loops[i].Select(f).ToList();
            p.Lines = p.Lines.Select(l => (f(l.Item1), f(l.Item2))).ToList();
            // Text anchors move with the geometry, and their angles turn by the same amount,
            // folded back into (−90, 90].
            foreach (var text in p.Texts) { text.At = f(text.At); text.Angle = NormAngle(text.Angle + turn); }
        }

        public static bool Inside(List<LaserPt> poly, LaserPt p)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                var a = poly[i]; var b = poly[j];
                // Even-odd ray cast toward +x; the straddle check guarantees b.Y ≠ a.Y before the
                // division, and points exactly on an edge can fall either way.
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
            }
            return inside;
        }

        // is the point inside the part (inside the outline, and outside all hole cut-outs) — region rule
        public static bool InRegion(LoopList loops, LaserPt p)
        {
            if (loops.Count == 0 || !Inside(loops[0], p)) return false;
            for (int i = 1; i < loops.Count; i++) if (Inside(loops[i], p)) return false;
            return true;
        }

        static double SegDist(LaserPt p, LaserPt a, LaserPt b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double len2 = dx * dx + dy * dy;
            // The projection onto the segment is clamped to [0, 1] so the nearest point stays on
            // the segment; a zero-length segment measures distance to a.
            double t = len2 < 1e-12 ? 0.0 : Math.Max(0.0, Math.Min(1.0, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2));
            return Dist(p, new LaserPt(a.X + dx * t, a.Y + dy * t));
        }

        // smallest distance from point to any ring of the region
        public static double Clearance(LoopList loops, double x, double y)
        {
            var p = new LaserPt(x, y);
            double m = Double.MaxValue;
            foreach (var l in loops)
                for (int i = 0, j = l.Count - 1; i < l.Count; j = i++) m = Math.Min(m, SegDist(p, l[j], l[i]));
            // With no loops, or only empty ones, the result stays at Double.MaxValue.
            return m;
        }

        // corners and centre must be in the region; no edge may cross the rectangle, and free-standing lines must keep buf away
        public static bool RectFree(LoopList loops, List<(LaserPt a, LaserPt b)> lines, double cx, double cy, double hx, double hy)
        {
            double x0 = cx - hx, x1 = cx + hx, y0 = cy - hy, y1 = cy + hy;
            var pts = new[] { new LaserPt(x0, y0), new LaserPt(x1, y0), new LaserPt(x1, y1), new LaserPt(x0, y1), new LaserPt(cx, cy) };
            // A corner inside a hole, or outside the outline, rejects the rectangle.
            foreach (var p in pts) if (!InRegion(loops, p)) return false;
            foreach (var l in loops)
                for (int i = 0; i < l.Count; i++)
                {
                    var a = l[i]; var b = l[(i + 1) % l.Count];
                    // ClipSeg returns true for any edge that touches the rectangle, even one lying
                    // fully inside it, which the corner test alone would miss.
                    if (ClipSeg(ref a, ref b, x0, y0, x1, y1)) return false;
                }
            if (lines != null)
            {
                const double buf = 0.5;
                foreach (var (lineA, lineB) in lines)
                {
                    // ClipSeg rewrites its ref arguments, so it works on copies in local
                    // variables.
                    var a = lineA; var b = lineB;
                    // Free lines are tested against the rectangle grown by 0.5 on every side.
                    if (ClipSeg(ref a, ref b, x0 - buf, y0 - buf, x1 + buf, y1 + buf)) return false;
                }
            }
            return true;
        }

        // Liang–Barsky segment–rectangle clipping
        public static bool ClipSeg(ref LaserPt a, ref LaserPt b, double x0, double y0, double x1, double y1)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, t0 = 0, t1 = 1;
            double[] p = { -dx, dx, -dy, dy };
            // The four p/q pairs correspond to the left, right, bottom and top boundaries.
            double[] q = { a.X - x0, x1 - a.X, a.Y - y0, y1 - a.Y };
            for (int i = 0; i < 4; i++)
            {
                // A segment parallel to a boundary is rejected outright if it lies on that
                // boundary's outer side.
                if (Math.Abs(p[i]) < 1e-12) { if (q[i] < 0) return false; continue; }
                double r = q[i] / p[i];
                // Entering boundaries raise t0 and leaving boundaries lower t1; once t0 would pass
                // t1, no part of the segment is inside.
                if (p[i] < 0) { if (r > t1) return false; if (r > t0) t0 = r; }
                else { if (r < t0) return false; if (r < t1) t1 = r; }
            }
            var A = new LaserPt(a.X + dx * t0, a.Y + dy * t0);
            var B = new LaserPt(a.X + dx * t1, a.Y + dy * t1);
            a = A; b = B;
            return true;
        }

        // convex hull of points (Andrew monotone chain, CCW, without closing)
        public static List<LaserPt> Hull(List<LaserPt> pts)
        {
            var P = pts.OrderBy(q => q.X).ThenBy(q => q.Y).ToList();
            double Cross(LaserPt o, LaserPt aP, LaserPt bP) => (aP.X - o.X) * (bP.Y - o.Y) - (aP.Y - o.Y) * (bP.X - o.X);
            // Fewer than 3 points are returned sorted, without a hull pass.
            if (P.Count < 3) return P;
            var h = new List<LaserPt>();
            foreach (var p in P)
            {
                while (h.Count >= 2 && Cross(h[h.Count - 2], h[h.Count - 1], p) <= 0) h.RemoveAt(h.Count - 1);
                h.Add(p);
            }
            // upperMin stops the upper pass from popping points of the finished lower hull.
            int upperMin = h.Count + 1;
            for (int i = P.Count - 2; i >= 0; i--)
            {
                var p = P[i];
                while (h.Count >= upperMin && Cross(h[h.Count - 2], h[h.Count - 1], p) <= 0) h.RemoveAt(h.Count - 1);
                h.Add(p);
            }
            // The upper pass ends on the first sorted point, which duplicates the hull's start, so
            // it is removed.
            h.RemoveAt(h.Count - 1);
            return Clean(h);
        }
    }
}
