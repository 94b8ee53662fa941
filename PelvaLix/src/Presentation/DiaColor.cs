/*
 * Converts six-digit hex strings to Revit colours and back, packs colours into integers, blends
 * and shades them, and samples two three-stop gradients quantized to a fixed number of levels. It
 * also picks and caches the label font, formats areas and foot lengths with one decimal using
 * RevitHelpers.RuCulture, picks Russian plural forms and breaks long labels into at most three
 * lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelvaLix.Tools;

namespace PelvaLix.Presentation
{
    /// <summary>Палитра схем и мелкие утилиты подписей.</summary>
    internal static class DiaColor
    {
        public const string Ink = "1F1D1D", Gray = "736E6E", Mid = "8A847E", Pale = "D2D2D7";
        public const string Accent = "B08D57", Terra = "B5533A";
        private static readonly string[] PrivacyStops =
            { "E2B07A", "C9B8A6", "7F97AE" };
        private static readonly string[] HeatStops =
            { "7D8A96", "D19A4A", "C0462E" };
        private static string _font;

        /// <summary>
        /// Reads three two-digit hex pairs as red, green and blue. A string shorter than six
        /// characters or holding non-hex digits throws, and characters after the sixth are ignored.
        /// </summary>
        public static Color Hex(string h)
        {
            return new Color(Convert.ToByte(h.Substring(0, 2), 16),
                Convert.ToByte(h.Substring(2, 2), 16),
                Convert.ToByte(h.Substring(4, 2), 16));
        }
        public static string ToHex(Color c) { return c.Red.ToString("X2") + c.Green.ToString("X2") + c.Blue.ToString("X2"); }
        /// <summary>
        /// Red goes in the low byte, green in the next and blue in the third; this is the integer
        /// that TextType writes to LINE_COLOR. E.g. red 0x10, green 0x20, blue 0x30 give 0x302010.
        /// </summary>
        public static int Rgb(Color c) { return c.Red + (c.Green << 8) + (c.Blue << 16); }
        /// <summary>
        /// Blends each channel linearly from a at t = 0 to b at t = 1. Clamping t keeps results
        /// inside the byte range; e.g. channels 0 and 200 at t = 0.25 give 50.
        /// </summary>
        public static Color Mix(Color a, Color b, double t)
        {
            t = Math.Max(0, Math.Min(1, t));
            return new Color((byte)Math.Round(a.Red + (b.Red - a.Red) * t),
                (byte)Math.Round(a.Green + (b.Green - a.Green) * t),
                (byte)Math.Round(a.Blue + (b.Blue - a.Blue) * t));
        }
        /// <summary>
        /// Multiplies each channel by k and truncates toward zero, so 200 with k = 0.5 gives 100.
        /// </summary>
        public static Color Darker(Color c, double k) { return new Color((byte)(c.Red * k), (byte)(c.Green * k), (byte)(c.Blue * k)); }
        /// <summary>
        /// Moves the colour toward white by fraction k, which Mix clamps to 0..1.
        /// </summary>
        public static Color Lighter(Color c, double k) { return Mix(c, new Color(255, 255, 255), k); }
        /// <summary>
        /// First snaps t to one of `steps` evenly spaced levels, so a gradient shows only that many
        /// distinct colours, then blends between the two neighbouring stops; steps must be at least
        /// 2. E.g. with three stops and 12 steps, t = 0.5 snaps to round(5.5)/11 = 6/11, f ≈ 1.09
        /// and i = 1, giving about 9% of the way from the second stop to the third. At t = 1, f
        /// equals the last index, and the Min keeps i + 1 inside the array.
        /// </summary>
        private static Color Stops(string[] stops, double t, int steps)
        {
            t = Math.Max(0, Math.Min(1, t));
            t = Math.Round(t * (steps - 1)) / (steps - 1);
            double f = t * (stops.Length - 1);
            int i = Math.Min(stops.Length - 2, (int)Math.Floor(f));
            return Mix(Hex(stops[i]), Hex(stops[i + 1]), f - i);
        }
        public static Color Grad(double t) { return Stops(PrivacyStops, t, 12); }
        public static Color Heat(double t) { return Stops(HeatStops, t, 10); }
        /// <summary>Шрифт подписей: Inter, если установлен в системе, иначе Arial.</summary>
        public static string Font
        {
            get
            {
                // Arial is stored before the probe, so if the lookup throws, Arial stays cached
                // and the lookup is not repeated.
                if (_font != null) return _font;
                _font = "Arial";
                try
                {
                    if (HasInter()) _font = "Inter";
                }
                catch { }
                return _font;
            }
        }
        // Kept apart from Font so that a missing WPF font system also lands in the catch above.
        private static bool HasInter() => System.Windows.Media.Fonts.SystemFontFamilies.Any(
            f => string.Equals(f.Source, "Inter", StringComparison.OrdinalIgnoreCase));

        /// <summary>Площадь в подписи, м².</summary>
        public static string M2(double m2) { return m2.ToString("0.0", RevitHelpers.RuCulture); }
        /// <summary>
        /// Converts feet to metres before formatting; e.g. 10 ft is 3.048 m, shown with one decimal
        /// as 3.0.
        /// </summary>
        public static string Meters(double ft) { return (ft * 0.3048).ToString("0.0", RevitHelpers.RuCulture); }
        /// <summary>Русские формы множественного числа: одна / две–четыре / пять и больше.</summary>
        public static string Plural(int n, string one, string few, string many)
        {
            // a holds the last two digits and b the last digit. Teens are checked first, so 11–19
            // take the many form; e.g. 21 gives one, 23 gives few, and 112 and 0 give many.
            int a = Math.Abs(n) % 100, b = a % 10;
            if (a > 10 && a < 20) return many;
            if (b == 1) return one;
            if (b >= 2 && b <= 4) return few;
            return many;
        }
        /// <summary>Перенос подписи не более чем на три строки по пробелу или дефису.</summary>
        public static List<string> Wrap(string s, int cap)
        {
            // Makes at most two breaks. Each pass picks the space, hyphen or en dash nearest to
            // min(cap, half the remaining length), skipping the first and last characters; ties
            // keep the earlier one. A space is dropped, while a dash stays at the end of the first
            // part. E.g. "north bed room" with cap 8 targets index 7; spaces at 5 and 9 tie, so
            // the result is "north" and "bed room". A string with no break point stays one line
            // even if longer than cap, and null yields one empty line.
            var res = new List<string>();
            s = (s ?? "").Trim();
            for (int pass = 0; pass < 2 && s.Length > cap; pass++)
            {
                int brk = -1;
                for (int i = 1; i < s.Length - 1; i++)
                    if (s[i] == ' ' || s[i] == '-' || s[i] == '\u2013')
                        if (brk < 0 || Math.Abs(i - Math.Min(cap, s.Length / 2)) < Math.Abs(brk - Math.Min(cap, s.Length / 2))) brk = i;
                if (brk < 0) break;
                bool hyphen = s[brk] != ' ';
                res.Add(s.Substring(0, hyphen ? brk + 1 : brk).Trim());
                s = s.Substring(brk + 1).Trim();
            }
            res.Add(s);
            return res;
        }
    }
}
