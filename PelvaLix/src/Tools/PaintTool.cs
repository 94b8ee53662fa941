using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace PelvaLix.Tools
{
    /// <summary>
    /// Paint a face — or a whole element — with a textured material, as an ordinary Revit paint
    /// (Document.Paint). It edits the element rather than drawing on top, and it is undone with Ctrl+Z.
    /// </summary>
    public static class PaintTool
    {
        public static string Run(UIApplication uiapp, PaintRequest r)
        {
            var uidoc = uiapp.ActiveUIDocument;
            var doc = uidoc.Document;
            // Painting is only done in projects. Family documents are refused.
            if (doc.IsFamilyDocument) return "Откройте проект, а не семейство.";

            ElementId material = ElementId.InvalidElementId;
            if (!r.Remove)
            {
                // An invalid id means the material is in neither the project nor the library.
                material = LibraryTool.EnsureMaterial(uiapp, doc, r.Material);
                if (material == ElementId.InvalidElementId) return "Материал «" + r.Material + "» не найден ни в проекте, ни в библиотеке PRIVAVEX.";
            }

            string action = r.Remove ? "снять покраску" : "покрасить «" + Short(r.Material) + "»";
            string prompt = r.WholeElement
                ? "Privavex: щёлкайте по элементам, чтобы " + action + " целиком. Esc — закончить"
                : "Privavex: щёлкайте по граням, чтобы " + action + ". Esc — закончить";

            int faces = 0, elements = 0, skipped = 0;
            // Each pick commits its own transaction inside this group, and Assimilate later merges
            // them all into one Ctrl+Z step.
            using (var group = new TransactionGroup(doc, r.Remove ? "Privavex: снять покраску" : "Privavex: покраска " + Short(r.Material)))
            {
                group.Start();
                while (true)
                {
                    Reference pick;
                    try
                    {
                        // Esc raises OperationCanceledException, which is the only way out of the
                        // loop.
                        pick = r.WholeElement
                            ? uidoc.Selection.PickObject(ObjectType.Element, new Paintable(doc), prompt)
                            : uidoc.Selection.PickObject(ObjectType.Face, prompt);
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { break; }

                    // Each pick is its own small, committed action so it stays individually reliable.
                    using (var t = new Transaction(doc, "Privavex: покраска"))
                    {
                        t.Start();
                        var element = doc.GetElement(pick);
                        // Comparing against the face count before this pick sorts each pick into
                        // painted (elements) or skipped.
                        int before = faces;

                        if (r.WholeElement)
                        {
                            foreach (var face in Faces(element))
                                if (Apply(doc, element.Id, face, material, r.Remove)) faces++;
                        }
                        else if (element?.GetGeometryObjectFromReference(pick) is Face face
                                 && Apply(doc, element.Id, face, material, r.Remove))
                        {
                            faces++;
                        }

                        // A pick that painted nothing still commits its empty transaction and
                        // counts as skipped.
                        if (faces > before) elements++; else skipped++;
                        t.Commit();
                    }
                }

                // All picks become one undo step; with nothing painted the group is discarded.
                if (faces > 0) group.Assimilate(); else group.RollBack();
            }

            // When nothing is painted, a skipped pick means Revit refused the faces, while no
            // picks at all means the user just pressed Esc.
            if (faces == 0)
                return skipped > 0
                    ? "Эти грани Revit окрасить не даёт (например, у импортированной геометрии или некоторых семейств)."
                    : "Ничего не окрашено.";

            string done = r.Remove
                ? $"Покраска снята: граней {faces}."
                : $"Покрашено «{Short(r.Material)}»: граней {faces} (элементов {elements}).";
            if (skipped > 0) done += $"\nПропущено щелчков: {skipped} — эти грани нельзя окрасить.";
            if (!r.Remove) done += "\nОтменить всю покраску — один раз Ctrl+Z. Текстура видна в режиме «Реалистичный».";
            return done;
        }

        private static bool Apply(Document doc, ElementId id, Face face, ElementId material, bool remove)
        {
            try
            {
                if (remove)
                {
                    // When removing, unpainted faces return false, so whole-element removal counts
                    // only the faces that actually carried paint.
                    if (!doc.IsPainted(id, face)) return false;
                    doc.RemovePaint(id, face);
                }
                else doc.Paint(id, face, material);
                return true;
            }
            catch { return false; }
        }

        /// <summary>Every face of the solids an element's geometry is made of.</summary>
        private static IEnumerable<Face> Faces(Element e)
        {
            // References are computed so the returned faces can be painted on the element.
            var geo = e?.get_Geometry(new Options { ComputeReferences = true });
            if (geo == null) yield break;
            // Only solids directly in the geometry are read. Geometry nested in instances yields
            // no faces, and such picks count as skipped.
            foreach (GeometryObject g in geo)
                if (g is Solid s && s.Faces.Size > 0)
                    foreach (Face f in s.Faces) yield return f;
        }

        /// <summary>
        /// A leading "NY " is dropped for display, so "NY Oak" becomes "Oak". Null passes through
        /// unchanged.
        /// </summary>
        private static string Short(string name) =>
            name != null && name.StartsWith("NY ") ? name.Substring(3) : name;

        /// <summary>Lets the selection stop only at model elements.</summary>
        private sealed class Paintable : ISelectionFilter
        {
            private readonly Document _doc;
            public Paintable(Document doc) { _doc = doc; }

            /// <summary>
            /// Annotation and other non-model categories, and elements without a category, can't be
            /// picked.
            /// </summary>
            public bool AllowElement(Element e) =>
                e.Category != null && e.Category.CategoryType == CategoryType.Model && _doc != null;
            public bool AllowReference(Reference reference, XYZ position) => true;
        }
    }

    public class PaintRequest
    {
        /// <summary>A name the library resolves to a real, textured material.</summary>
        public string Material;
        /// <summary>True paints every face of the element that was picked; false paints only the face under the cursor.</summary>
        public bool WholeElement;
        /// <summary>True removes paint instead of applying it.</summary>
        public bool Remove;
    }
}
