/*
 * Plain data holders for a room diagram: DiaNode carries one room with its label, area, centre,
 * zone and outline, and DiaLink joins two nodes by their indices.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using PelvaLix.Tools;

namespace PelvaLix.Presentation
{
    internal sealed class DiaNode
    {
        public Room Room;
        public string Name;
        public string Number;
        public double AreaM2;
        public XYZ C;                     // centre
        public int Zone;
        public XYZ ExteriorDoor;
        public List<XYZ> Outline = new List<XYZ>();
        public List<List<Curve>> Loops = new List<List<Curve>>();
        public int Degree;

        /// <summary>
        /// For example "Hall" with number "101" gives "Hall · 101".
        /// </summary>
        public string Label => string.IsNullOrEmpty(Number) ? Name : Name + " · " + Number;
    }

    internal sealed class DiaLink
    {
        public int A, B;
        public XYZ At;
        public bool Door;
        public double Len;
        public int Uses;
        public bool Tree;
        /// <summary>
        /// Any index other than A returns A.
        /// </summary>
        public int Other(int i) => i == A ? B : A;
    }
}
