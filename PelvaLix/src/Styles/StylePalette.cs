/*
 * Plain data holders for view styling. StylePalette keeps its colors as strings, and GraphicStyle
 * pairs a display mode and background with per-category CategoryStyle rules and a list of material
 * colors.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelvaLix.Styles
{
    public class StylePalette
    {
        public string Name, Description;
        public string Background;
        public string SurfaceDark, SurfaceMid, SurfaceLight;
        public string Line, LineMuted;
        public string CutLine, Cut, CutAccent;
        public string Structure, Door, Glass, Roof, Light;
        public string[] Swatches;
    }

    public class CategoryStyle
    {
        public BuiltInCategory Category;
        /// <summary>
        /// Surface and cut settings are kept apart so a category can look different in projection
        /// and where a view cuts through it.
        /// </summary>
        public Color SurfaceFill, SurfaceLine;   // обычное состояние
        public int SurfaceLineWeight;            // 1..16, 0 = не трогать
        public Color CutFill, CutLine;           // в разрезе
        public int CutLineWeight;
        public int Transparency;                 // 0..100
    }

    public class GraphicStyle
    {
        public string Name, Description;
        /// <summary>
        /// HLR is the default, so a style that never sets Display stays in hidden-line mode.
        /// </summary>
        public DisplayStyle Display = DisplayStyle.HLR;
        public Color Background;
        public List<CategoryStyle> Rules = new List<CategoryStyle>();

        // Цвета для материалов проекта в этом стиле
        public List<Color> Swatches = new List<Color>();
    }
}
