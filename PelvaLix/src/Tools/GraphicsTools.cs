/*
 * Applies per-view graphic overrides to chosen elements in the active view, and separately strips
 * painted materials from element faces. OverrideGraphics builds a form whose primary action
 * assembles an OverrideGraphicSettings from the chosen line colour, solid fill colour, line
 * weight, transparency and halftone. Apply then writes those settings to every element in one
 * transaction, and the reset button applies empty settings the same way. ResetPaint needs no form
 * and reports how many faces RevitHelpers.RemoveAllPaint cleared.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelvaLix.UI;

namespace PelvaLix.Tools
{
    public static class GraphicsTools
    {
        public static void OverrideGraphics(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            // The view is captured before the form opens, so every apply and reset targets this
            // view.
            View view = doc.ActiveView;
            var ids = RevitHelpers.SelectedOrPickElements(uidoc, "Privavex: выберите элементы для переопределения, затем «Готово»");
            if (ids == null || ids.Count == 0) return;

            var form = new PrivavexForm("Графика", "Переопределитель графики.",
                $"Элементов: {ids.Count}. Только в виде «{view.Name}».", 560);
            var lineColor = form.AddSwatches("Цвет линий", Colors);
            var fillColor = form.AddSwatches("Заливка поверхности и разреза", Colors);
            var weight = form.AddCombo("Толщина линий", new[] { "Не менять", "1", "2", "3", "4", "5", "6", "8", "10", "12" });
            var transparency = form.AddCombo("Прозрачность", new[] { "Не менять", "20 %", "40 %", "60 %", "80 %" });
            var halftone = form.AddCheck("Полутона", false);

            form.AddPrimary("Применить", () =>
            {
                // The solid pattern is looked up on each click. If the project has none, the fill
                // colour is skipped silently while line, weight and the other settings still
                // apply.
                ElementId solidId = SolidFill(doc);
                var o = new OverrideGraphicSettings();
                Autodesk.Revit.DB.Color line = PrivavexForm.ToRevit(lineColor());
                // One colour is used for both projection and cut lines.
                if (line != null) { o.SetProjectionLineColor(line); o.SetCutLineColor(line); }
                Autodesk.Revit.DB.Color fill = PrivavexForm.ToRevit(fillColor());
                if (fill != null && solidId != ElementId.InvalidElementId)
                {
                    o.SetSurfaceForegroundPatternId(solidId);
                    o.SetSurfaceForegroundPatternColor(fill);
                    o.SetSurfaceForegroundPatternVisible(true);
                    o.SetCutForegroundPatternId(solidId);
                    o.SetCutForegroundPatternColor(fill);
                    o.SetCutForegroundPatternVisible(true);
                }
                // Index 0 is the "leave unchanged" entry. Other items are parsed from their text,
                // so choosing "8" sets weight 8 for both projection and cut.
                if (weight.SelectedIndex > 0)
                {
                    int w = int.Parse((string)weight.SelectedItem);
                    o.SetProjectionLineWeight(w);
                    o.SetCutLineWeight(w);
                }
                // The percentage comes from the index, not the item text: index 2, shown as "40
                // %", gives 2 × 20 = 40. The list must therefore keep its steps of 20.
                if (transparency.SelectedIndex > 0) o.SetSurfaceTransparency(transparency.SelectedIndex * 20);
                // Each apply replaces the element's whole override set with this fresh object, so
                // leaving the box unchecked also removes halftone from an earlier apply.
                if (halftone.IsChecked == true) o.SetHalftone(true);
                Apply(doc, view, ids, o);
                form.SetStatus($"Готово: элементов {ids.Count}.");
            });
            form.AddSecondary("Сбросить переопределения", () =>
            {
                // Empty settings clear every override on these elements in this view.
                Apply(doc, view, ids, new OverrideGraphicSettings());
                form.SetStatus("Переопределения сняты.");
            });
            form.AddSecondary("Закрыть", form.Close);
            form.ShowDialog();
        }

        /// <summary>
        /// An element that rejects the override is skipped silently and the rest still commit. The
        /// status message counts every id passed in, not only the ones that succeeded.
        /// </summary>
        static void Apply(Document doc, View view, System.Collections.Generic.List<ElementId> ids, OverrideGraphicSettings o)
        {
            using (var t = new Transaction(doc, "Privavex: переопределение графики"))
            {
                t.Start();
                foreach (ElementId id in ids)
                {
                    try { view.SetElementOverrides(id, o); } catch { }
                }
                t.Commit();
            }
        }

        public static void ResetPaint(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            var ids = RevitHelpers.SelectedOrPickElements(uidoc, "Privavex: выберите элементы, с которых снять покраску, затем «Готово»");
            if (ids == null || ids.Count == 0) return;
            int cleared = 0;
            using (var t = new Transaction(doc, "Privavex: сброс покраски"))
            {
                t.Start();
                foreach (ElementId id in ids) cleared += RevitHelpers.RemoveAllPaint(doc, id);
                t.Commit();
            }
            RevitHelpers.Report("Покраска снята с граней: " + cleared + " (элементов: " + ids.Count + ").");
        }

        /// <summary>
        /// Drafting-target solid patterns sort first (key 0), ahead of model ones. InvalidElementId
        /// is returned when no solid pattern exists at all.
        /// </summary>
        static ElementId SolidFill(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>().Where(f => f.GetFillPattern().IsSolidFill)
                .OrderBy(f => f.GetFillPattern().Target == FillPatternTarget.Drafting ? 0 : 1)
                .FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        }

        /// <summary>
        /// Hex strings are shown by AddSwatches and converted by PrivavexForm.ToRevit. The leading
        /// null is one of the offered choices, and whenever the conversion yields null, no colour
        /// is set.
        /// </summary>
        static readonly string[] Colors = { null, "1D1D1F", "FFFFFF", "6E6E73", "C73A28",
            "6D001A", "0071E3", "0D3D3A", "46462A", "D29F22", "5A0060", "F3E3B2" };
    }
}
