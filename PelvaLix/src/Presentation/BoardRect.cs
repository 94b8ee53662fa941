/*
 * Axis-aligned rectangle in plan coordinates, built from a Revit Outline or BoundingBoxXYZ by
 * keeping only X and Y, with helpers for area, overlap, containment and shrinking.
 */
using System;
using Autodesk.Revit.DB;

namespace PelvaLix.Presentation
{
    // Прямоугольник: левый нижний угол (X, Y), ширина W и высота H.
    internal struct BoardRect
    {
        public double X, Y, W, H;

        public BoardRect(double x, double y, double w, double h)
        {
            X = x; Y = y; W = w; H = h;
        }

        public double R { get { return X + W; } }
        public double T { get { return Y + H; } }
        public double CX { get { return X + W / 2.0; } }
        public double CY { get { return Y + H / 2.0; } }
        /// <summary>
        /// Negative width or height counts as zero, so a degenerate rectangle reports no area
        /// rather than a negative one.
        /// </summary>
        public double Area { get { return Math.Max(0, W) * Math.Max(0, H); } }

        public static BoardRect Of(Outline o)
        {
            return new BoardRect(o.MinimumPoint.X, o.MinimumPoint.Y,
                o.MaximumPoint.X - o.MinimumPoint.X, o.MaximumPoint.Y - o.MinimumPoint.Y);
        }

        public static BoardRect Of(BoundingBoxXYZ b)
        {
            return new BoardRect(b.Min.X, b.Min.Y, b.Max.X - b.Min.X, b.Max.Y - b.Min.Y);
        }

        /// <summary>
        /// Intersection area: (0,0,4,4) against (2,2,4,4) gives w = 4 − 2 = 2 and h = 2, so 4;
        /// rectangles that only touch or lie apart give 0.
        /// </summary>
        public double Overlap(BoardRect o)
        {
            double w = Math.Min(R, o.R) - Math.Max(X, o.X);
            double h = Math.Min(T, o.T) - Math.Max(Y, o.Y);
            return (w > 0 && h > 0) ? w * h : 0;
        }

        // true, если this лежит целиком внутри o с допуском tol
        public bool Inside(BoardRect o, double tol)
        {
            return X >= o.X - tol && Y >= o.Y - tol && R <= o.R + tol && T <= o.T + tol;
        }

        /// <summary>
        /// Moves every edge inward by d; (0,0,10,4).Deflate(3) gives X=3, Y=3, W=4, and H is
        /// clamped from −2 to 0.
        /// </summary>
        public BoardRect Deflate(double d)
        {
            return new BoardRect(X + d, Y + d, Math.Max(0, W - 2 * d), Math.Max(0, H - 2 * d));
        }

        /// <summary>
        /// Points on the edges count as inside.
        /// </summary>
        public bool Contains(double x, double y)
        {
            return x >= X && x <= R && y >= Y && y <= T;
        }
    }
}
