/*
 * Rectangle bounds in Revit internal units, a title-block flag, and width and height via Kit.ToMm.
 */
using Autodesk.Revit.DB;

namespace PelvaLix.Presentation
{
    internal struct DiaBox
    {
        public double X0, Y0, X1, Y1;     // границы во внутренних единицах Revit
        public bool TitleBlock;
        public double Wmm => Kit.ToMm(X1 - X0);
        public double Hmm => Kit.ToMm(Y1 - Y0);
    }
}
