/*
 * Turns a polyline into a chain of lines and arcs for connector drawing. Each inner corner is
 * replaced by a circular fillet whose radius is capped by maxR and by the lengths of the adjacent
 * legs. Straight pieces all pass through AddLine, which drops any shorter than tol; an arc that
 * cannot be built falls back to two straight pieces through the corner.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelvaLix.Presentation
{
    /// <summary>Геометрия линий связей схем.</summary>
    internal static class DiaGeom
    {
        /// <summary>Ломаная по точкам со скруглёнными углами.</summary>
        /// <param name="maxR">максимальный радиус скругления, фут</param>
        /// <param name="tol">отрезки короче этой длины не создаются</param>
        public static List<Curve> Smooth(IList<XYZ> pts, double maxR, double tol)
        {
            var res = new List<Curve>();
            // Fewer than two points yield an empty list; two points yield at most one line.
            if (pts.Count < 2) return res;
            XYZ cur = pts[0];
            for (int i = 1; i < pts.Count - 1; i++)
            {
                XYZ p = pts[i], nx = pts[i + 1];
                var v1 = p - cur; var v2 = nx - p;
                double l1 = v1.GetLength(), l2 = v2.GetLength();
                // A corner with a leg under four tolerances is skipped without moving cur, so the
                // next leg is measured from cur and this point drops out of the path.
                if (l1 < tol * 4 || l2 < tol * 4) continue;
                var d1 = v1 / l1; var d2 = v2 / l2;
                double angle = d1.AngleTo(d2);
                // Nearly straight turns (under 0.04 rad) and near reversals (within 0.15 rad of π)
                // get a sharp corner instead of an arc.
                if (angle < 0.04 || angle > System.Math.PI - 0.15) { AddLine(res, cur, p, tol); cur = p; continue; }
                double t = System.Math.Tan(angle / 2);
                // на последнем угле скругление может занять большую часть последнего отрезка
                double lastBonus = i == pts.Count - 2 ? l2 * 0.85 : l2 * 0.45;
                // r is the distance from the corner to each tangent point, and rt = r /
                // tan(angle/2) is the true fillet radius, which the first Min keeps at or below
                // maxR. E.g. a right-angle turn with maxR = 2 and legs of 10 gives r = min(2, 8.5,
                // 4.5) = 2 and rt = 2.
                double r = System.Math.Min(maxR * t, System.Math.Min(l1 * 0.85, lastBonus));
                double rt = r / t;
                var tIn = p - d1 * r;
                var tOut = p + d2 * r;
                var bis = (d2 - d1).Normalize();
                // The bisector points toward the inside of the turn. The arc midpoint lies
                // rt/cos(angle/2) − rt from the corner along it, about 0.83 for the right-angle
                // example.
                var mid = p + bis * (rt / System.Math.Cos(angle / 2) - rt);
                AddLine(res, cur, tIn, tol);
                bool ok = false;
                // Tangent points that nearly coincide, or any failure in Arc.Create, fall back to
                // two straight pieces meeting at the corner.
                if (tIn.DistanceTo(tOut) > tol * 4)
                {
                    try { res.Add(Arc.Create(tIn, tOut, mid)); ok = true; } catch { }
                }
                if (!ok) { AddLine(res, tIn, p, tol); AddLine(res, p, tOut, tol); }
                cur = tOut;
            }
            // The last leg runs from the last tangent point, or from the last kept corner, to the
            // final input point.
            AddLine(res, cur, pts[pts.Count - 1], tol);
            return res;
        }

        private static void AddLine(List<Curve> res, XYZ a, XYZ b, double tol)
        {
            if (a.DistanceTo(b) > tol) res.Add(Line.CreateBound(a, b));
        }
    }
}
