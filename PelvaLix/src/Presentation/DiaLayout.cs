/*
 * Relaxes circle centres in place. px, py and r are parallel per-circle arrays, sx and sy are the
 * rest positions, and each link holds two indices into them. Run performs 360 iterations. In each
 * one it sums three forces from the positions at the start of the iteration: a pull back to the
 * rest position, link springs toward rim-to-rim spacing, and a push apart for pairs closer than
 * gap. It applies the sums under a step cap that shrinks as the iterations proceed, and then calls
 * Separate to remove what overlap remains. Overlaps counts pairs that still interpenetrate.
 */
using System;
using System.Collections.Generic;

namespace PelvaLix.Presentation
{
    /// <summary>
    /// Пружинная раскладка кругов схемы: каждый круг тянется к исходной позиции, связанные круги —
    /// к расстоянию касания с небольшим зазором, пересекающиеся круги расталкиваются.
    /// </summary>
    internal static class DiaLayout
    {
        /// <summary>Релаксация позиций px, py (мм); gap — минимальный зазор между кругами, мм.</summary>
        public static void Run(double[] px, double[] py, double[] r,
            double[] sx, double[] sy, IList<DiaLink> links, double gap)
        {
            int n = px.Length;
            const int iters = 360;
            for (int it = 0; it < iters; it++)
            {
                // heat falls linearly from 1 to 1/360, so the step cap shrinks from 6.5 mm to
                // about 0.52 mm and late iterations only fine-tune.
                double heat = 1 - (double)it / iters;
                // The displacements are rebuilt from zero each iteration, and all circles move
                // together only after every force has been summed.
                var dx = new double[n]; var dy = new double[n];
                // притяжение к исходной позиции
                for (int i = 0; i < n; i++) { dx[i] += 0.06 * (sx[i] - px[i]); dy[i] += 0.06 * (sy[i] - py[i]); }
                // связи стремятся к расстоянию касания плюс зазор
                foreach (var e in links)
                {
                    int a = e.A, b = e.B;
                    double ddx = px[b] - px[a], ddy = py[b] - py[a];
                    double d = Math.Sqrt(ddx * ddx + ddy * ddy);
                    // Linked circles with coincident centres have no direction to pull along; the
                    // repulsion loop separates them.
                    if (d < 1e-6) continue;
                    // Door links aim for a 9 mm rim gap and other links for 12 mm. E.g. radii 20
                    // and 15 on a door link target a centre distance of 44; at d = 54, f = 1.2
                    // pulls each circle 1.2 mm toward the other, and when d is under the target, f
                    // turns negative and pushes them apart.
                    double target = r[a] + r[b] + (e.Door ? 9 : 12);
                    double f = 0.12 * (d - target);
                    double ux = ddx / d, uy = ddy / d;
                    dx[a] += f * ux; dy[a] += f * uy; dx[b] -= f * ux; dy[b] -= f * uy;
                }
                // расталкивание пересекающихся кругов
                for (int a = 0; a < n; a++)
                    for (int b = a + 1; b < n; b++)
                    {
                        double ddx = px[b] - px[a], ddy = py[b] - py[a];
                        double d = Math.Sqrt(ddx * ddx + ddy * ddy);
                        double min = r[a] + r[b] + gap;
                        // Pairs already at least gap apart contribute nothing; only pairs inside
                        // r[a] + r[b] + gap are pushed.
                        if (d >= min) continue;
                        double ux, uy;
                        // Coincident centres get a direction derived from the pair's indices, so
                        // they still separate and different pairs head different ways.
                        if (d < 1e-6) { double ang = (a * 7 + b * 3) * 2.399963; ux = Math.Cos(ang); uy = Math.Sin(ang); }
                        else { ux = ddx / d; uy = ddy / d; }
                        double push = 0.5 * (min - d);   // каждому по половине перекрытия
                        dx[a] -= push * ux; dy[a] -= push * uy; dx[b] += push * ux; dy[b] += push * uy;
                    }
                // шаг ограничен текущей «температурой»
                double cap = 0.5 + 6 * heat;
                for (int i = 0; i < n; i++)
                {
                    double m = Math.Sqrt(dx[i] * dx[i] + dy[i] * dy[i]);
                    // Only the length of the step is clipped; its direction is kept.
                    if (m > cap) { dx[i] *= cap / m; dy[i] *= cap / m; }
                    px[i] += dx[i]; py[i] += dy[i];
                }
            }
            // The springs can end with pairs still closer than gap, so Separate enforces the gap
            // on the final positions.
            Separate(px, py, r, gap);
        }

        /// <summary>Окончательное разведение кругов до зазора gap; число проходов ограничено.</summary>
        public static void Separate(double[] px, double[] py, double[] r, double gap)
        {
            int n = px.Length;
            // Positions change immediately, so later pairs in the same pass see earlier moves. A
            // pair alone ends gap + 0.002 mm apart: each circle moves half the shortfall plus
            // 0.001. The method returns after the first pass with no move, and after 3000 passes
            // it stops even if some pairs are still too close.
            for (int pass = 0; pass < 3000; pass++)
            {
                bool moved = false;
                for (int a = 0; a < n; a++)
                    for (int b = a + 1; b < n; b++)
                    {
                        double ddx = px[b] - px[a], ddy = py[b] - py[a];
                        double d = Math.Sqrt(ddx * ddx + ddy * ddy);
                        double min = r[a] + r[b] + gap;
                        // The 1e-6 slack keeps rounding-level shortfalls from counting as moves
                        // and prolonging the loop.
                        if (d >= min - 1e-6) continue;
                        moved = true;
                        double ux, uy;
                        if (d < 1e-6) { double ang = (a * 7 + b * 3) * 2.399963; ux = Math.Cos(ang); uy = Math.Sin(ang); }
                        else { ux = ddx / d; uy = ddy / d; }
                        double push = (min - d) / 2 + 0.001;
                        px[a] -= ux * push; py[a] -= uy * push; px[b] += ux * push; py[b] += uy * push;
                    }
                if (!moved) return;
            }
        }

        /// <summary>Число пар кругов, перекрывающихся больше чем на tol.</summary>
        public static int Overlaps(double[] px, double[] py, double[] r, double tol)
        {
            // Only interpenetration deeper than tol counts, and gap plays no part. E.g. radii 10
            // and 10 at distance 19.5 with tol 1 are not counted, because 19.5 is not below 19.
            int o = 0;
            for (int a = 0; a < px.Length; a++)
                for (int b = a + 1; b < px.Length; b++)
                {
                    double dx = px[b] - px[a], dy = py[b] - py[a];
                    if (Math.Sqrt(dx * dx + dy * dy) < r[a] + r[b] - tol) o++;
                }
            return o;
        }
    }
}
