/*
 * Builds an uneven stretch of one axis. Fit turns each key (from, to, new length) into a band with
 * its own density. It then picks one shared density for everything else, so that the span m0..m1
 * maps to the requested total. Map integrates these densities from zero up to a point. Density
 * reports whether a range is stretched uniformly.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelvaLix.Tools
{
    /// <summary>Неравномерное растяжение оси: заданные полосы получают свою плотность, остальное — общую.</summary>
    internal sealed class AxisWarp
    {
        readonly List<(double Lo, double Hi, double Density)> _bands;
        readonly double _rest;

        AxisWarp(double rest, List<(double Lo, double Hi, double Density)> bands)
        {
            _rest = rest;
            _bands = bands;
        }

        /// <summary>Подобрать растяжение: полосы (от, до, новая длина), отрезок m0..m1 должен стать длиной total.
        /// rest — плотность всего, что не попало в полосы.</summary>
        public static AxisWarp Fit(double m0, double m1, double total, IEnumerable<(double, double, double)> keys, out double rest)
        {
            // Sorting the endpoints lets reversed keys work, and the 1e-9 floor keeps a zero-width
            // key from dividing by zero.
            var bands = keys.Select(k => (Lo: Math.Min(k.Item1, k.Item2), Hi: Math.Max(k.Item1, k.Item2),
                                          Density: k.Item3 / Math.Max(1e-9, Math.Abs(k.Item2 - k.Item1)))).ToList();
            double covered = 0, fixedLen = 0;
            foreach (var (lo, hi, density) in bands)
            {
                double overlap = Math.Max(0, Math.Min(hi, m1) - Math.Max(lo, m0));
                covered += overlap;
                fixedLen += overlap * density;
            }
            double free = m1 - m0 - covered;
            // Example: m0=0, m1=100, total=150 and one band 10..20 of new length 30 give density
            // 3, covered 10, fixedLen 30, free 90 and rest = 120/90 ≈ 1.33; with no free length
            // rest falls back to 1.
            rest = free > 1e-6 ? (total - fixedLen) / free : 1;
            return new AxisWarp(rest, bands);
        }

        /// <summary>Новое положение точки v (отсчёт от нуля).</summary>
        public double Map(double v)
        {
            // Starts as if all of 0..v used rest, then corrects each band overlap by its density
            // difference; with the example above, Map(50) = 66.67 + 10·(3 − 1.33) = 83.33.
            double res = v * _rest;
            double from = Math.Min(0, v), to = Math.Max(0, v);
            // For negative v the integral runs backwards, so the band corrections are subtracted.
            double sign = v < 0 ? -1 : 1;
            foreach (var (lo, hi, density) in _bands)
            {
                double overlap = Math.Max(0, Math.Min(hi, to) - Math.Max(lo, from));
                res += sign * overlap * (density - _rest);
            }
            return res;
        }

        /// <summary>Плотность на участке lo..hi, если она там одна; false — участок растянут неравномерно.</summary>
        public bool Density(double lo, double hi, out double d)
        {
            double found = double.NaN;
            bool Same(double x)
            {
                if (double.IsNaN(found)) { found = x; return true; }
                // The first density seen is stored, and every later one must match it within a
                // relative 1e-9.
                return Math.Abs(found - x) <= 1e-9 * Math.Max(Math.Abs(found), Math.Abs(x));
            }

            double covered = 0;
            foreach (var (bandLo, bandHi, density) in _bands)
            {
                double overlap = Math.Min(bandHi, hi) - Math.Max(bandLo, lo);
                if (overlap > 1e-9)
                {
                    covered += overlap;
                    if (!Same(density)) { d = 0; return false; }
                }
            }
            // Any uncovered part of lo..hi uses rest, so rest must match the band density too.
            if (covered < hi - lo - 1e-9 && !Same(_rest)) { d = 0; return false; }
            // NaN here means no band touched the range.
            d = double.IsNaN(found) ? _rest : found;
            return true;
        }
    }
}
