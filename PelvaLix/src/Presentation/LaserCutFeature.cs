/*
 * Plain data holders for laser-cut output: the options that drive it, points and text in
 * millimetres, parts with their outline loops, lines and labels, and the sheets and shelves they
 * are placed on. They hold no behaviour beyond a constructor for points.
 */
using System;
using System.Collections.Generic;

namespace PelvaLix.Presentation
{
    internal sealed class LaserOptions
    {
        public bool Roofs, Base;
        public HashSet<long> Levels;
        public int Scale = 100;
        public double Thick = 2;
        public double BedW = 800, BedH = 500;
        public bool Walls = true, Floors = true, Joints = true, Overlap = true, Engrave = true;
        /// <summary>
        /// Parts are kept Gap mm apart and Margin mm away from the sheet edge.
        /// </summary>
        public double Gap = 3, Margin = 5;        // mm between parts, mm margin from the sheet edge
    }

    internal struct LaserPt
    {
        public double X, Y;
        public LaserPt(double x, double y) { X = x; Y = y; }
    }

    internal sealed class LaserText
    {
        public LaserPt At;
        public double H;
        public string S;
        public double Angle;
    }

    internal sealed class LaserPart
    {
        public string Code, Kind, Element, Level;
        public long Id;
        public int Group, Number;
        /// <summary>
        /// W and H are the part's size on the sheet, while RealW and RealH are its size in the
        /// world.
        /// </summary>
        public double W, H, RealW, RealH;        // mm on the sheet / in the world
        public bool Rotated;

        public List<List<LaserPt>> Loops = new List<List<LaserPt>>();
        public List<(LaserPt, LaserPt)> Lines = new List<(LaserPt, LaserPt)>();
        public List<LaserText> Texts = new List<LaserText>();

        /// <summary>
        /// Sheet and X, Y record where the part's corner ends up after placement.
        /// </summary>
        public int Sheet;
        public double X, Y;                      // mm position of the part's corner on its sheet
    }

    internal sealed class LaserSheet
    {
        public int Index;
        public double Top;
        public List<LaserPart> Parts = new List<LaserPart>();
    }

    internal sealed class LaserShelf
    {
        public LaserSheet Sheet;
        public double Y, H, Used;
    }
}
