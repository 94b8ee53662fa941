/*
 * Plain data holders for color matching: PodLab keeps three L, A, B components, PodSwatch a
 * sampled RGB color with its Lab value and a share, and PodMat a named, grouped catalog material
 * with RGB, Lab and a free tag.
 */
using PelvaLix.UI;

namespace PelvaLix.Presentation.PodCore
{
    // ── Цвет ──────────────────────────────────────────────────────────────────
    internal struct PodLab
    {
        public double L, A, B;
        public PodLab(double l, double a, double b) { L = l; A = a; B = b; }
    }

    internal sealed class PodSwatch
    {
        public byte R, G, B;
        /// <summary>
        /// Two uppercase hex digits per channel in R, G, B order, so 176, 141, 87 gives "B08D57".
        /// </summary>
        public string Hex => R.ToString("X2") + G.ToString("X2") + B.ToString("X2");
        public PodLab Lab;
        public double Share;
    }

    // ── Каталог материалов ──────────────────────────────────────────────────────
    internal sealed class PodMat
    {
        public string Name;
        public string Group;
        public byte R, G, B;
        public PodLab Lab;
        public object Tag;
        public string Hex => R.ToString("X2") + G.ToString("X2") + B.ToString("X2");
    }
}
