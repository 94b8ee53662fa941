/*
 * Converts 8-bit sRGB to CIE L*a*b* against the D65 white point, measures colour difference as
 * Euclidean ΔE, and ranks materials by that distance to a swatch. Lab linearises each channel,
 * maps it to XYZ with the sRGB matrix, then applies the cube-root curve F.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PelvaLix.Presentation.PodCore
{
    // ── Цвет: sRGB → CIE L*a*b* (D65) и разница цветов ΔE ─────────────────────
    internal static class PodColor
    {
        // Белая точка D65.
        const double Xn = 0.95047, Yn = 1.0, Zn = 1.08883;

        public static PodLab Lab(byte r, byte g, byte b)
        {
            double R = Linear(r), G = Linear(g), B = Linear(b);
            double x = 0.4124564 * R + 0.3575761 * G + 0.1804375 * B;
            double y = 0.2126729 * R + 0.7151522 * G + 0.0721750 * B;
            double z = 0.0193339 * R + 0.1191920 * G + 0.9503041 * B;
            // Dividing by the white point makes white (255,255,255) give ratios of about 1, so fx
            // = fy = fz = 1 and Lab ≈ (100, 0, 0).
            double fx = F(x / Xn), fy = F(y / Yn), fz = F(z / Zn);
            return new PodLab(116 * fy - 16, 500 * (fx - fy), 200 * (fy - fz));
        }

        /// <summary>«RRGGBB» (допускается «#» впереди) → байты R, G, B.</summary>
        public static (byte R, byte G, byte B) Parse(string hex)
        {
            var h = (hex ?? "").Trim().TrimStart('#');
            // Whitespace and any leading '#' characters are trimmed first; a wrong length throws
            // here, while six characters with a non-hex digit make byte.Parse throw instead.
            if (h.Length != 6) throw new FormatException("Цвет должен быть шестью цифрами RRGGBB: «" + hex + "».");
            return (byte.Parse(h.Substring(0, 2), NumberStyles.HexNumber),
                    byte.Parse(h.Substring(2, 2), NumberStyles.HexNumber),
                    byte.Parse(h.Substring(4, 2), NumberStyles.HexNumber));
        }

        /// <summary>ΔE (CIE76): расстояние в L*a*b*. До 3 — почти тот же цвет, больше 10 — заметно другой.</summary>
        public static double DeltaE(PodLab a, PodLab b)
        {
            double dl = a.L - b.L, da = a.A - b.A, db = a.B - b.B;
            return Math.Sqrt(dl * dl + da * da + db * db);
        }

        static double Linear(byte c)
        {
            double v = c / 255.0;
            // Inverse sRGB gamma, with a linear segment for dark values and a 2.4 power curve
            // above it; for example 128 → 0.502 → about 0.216.
            return v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        }

        /// <summary>
        /// 216/24389 ≈ 0.008856; below it the cube root is replaced by a straight line, so tiny
        /// ratios stay continuous with the curve.
        /// </summary>
        static double F(double t) =>
            t > 216.0 / 24389 ? Math.Cbrt(t) : (24389.0 / 27 * t + 16) / 116;
    }

    internal static class PodPalette
    {
        /// <summary>n материалов с наименьшей ΔE к цвету, от ближайшего.</summary>
        public static List<(PodMat mat, double d)> Nearest(PodSwatch s, IList<PodMat> mats, int n)
        {
            if (mats == null || mats.Count == 0) return new List<(PodMat mat, double d)>();
            // Equal ΔE values are ordered by ordinal name, which keeps the result stable across
            // runs; a negative n yields an empty list.
            return mats.Select(m => (mat: m, d: PodColor.DeltaE(s.Lab, m.Lab)))
                .OrderBy(x => x.d).ThenBy(x => x.mat.Name, StringComparer.Ordinal)
                .Take(Math.Max(0, n)).ToList();
        }
    }
}
