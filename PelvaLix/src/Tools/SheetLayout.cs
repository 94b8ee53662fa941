/*
 * Holds one sheet's fields and its list of zones, and derives three read-only views from them:
 * candidate frame names and a caption, both chosen by Frame, and a bulleted text summary of the
 * zones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Color = System.Windows.Media.Color;

namespace PelvaLix.Tools
{
    /// <summary>Один лист целиком: схема А3 + параметры.</summary>
    internal sealed class SheetLayout
    {
        public int    Index;
        public string Id, Group, Title, SheetName, Description;
        public FrameKind Frame;
        public List<SheetZone> Zones = new List<SheetZone>();

        /// <summary>
        /// Builds a new three-name array on each read, putting first the name that matches Frame;
        /// any kind other than Title or Column falls through to the no-column order.
        /// </summary>
        public string[] Frames => Frame == FrameKind.Title
            ? new[] { "титульник|а3", "титульник|", "без колонки|а3" }
            : (Frame == FrameKind.Column
                ? new[] { "1 колонка|а3", "2 колонки|а3", "без колонки|а3" }
                : new[] { "без колонки|а3", "1 колонка|а3", "2 колонки|а3" });
        public string FrameText => Frame == FrameKind.Title ? "А3 · титульная рамка"
                                 : Frame == FrameKind.Column ? "А3 · рамка с колонкой"
                                                             : "А3 · рамка без колонки";
        /// <summary>
        /// Gives one bullet line per zone, its kind label then its name, so an empty Zones list
        /// yields an empty string.
        /// </summary>
        public string ZonesText => string.Join("\n", Zones.Select(z => "• " + BureauSheets.KindLabel(z.Kind)
                                                                        + " — " + z.Name));
    }
}
