/*
 * Changes how chosen elements are drawn in one view, or strips paint from their faces.
 * OverrideGraphics builds a dialog from a colour palette, line weights, transparency levels and a
 * halftone option. The apply button turns these choices into one OverrideGraphicSettings object,
 * and the reset button passes an empty one. Both go through Apply, which writes the settings to
 * each element in a single transaction. ResetPaint calls RevitHelpers.RemoveAllPaint per element
 * and reports the total it returns as a face count.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelvaLix.UI;

namespace PelvaLix.Tools;

public static class GraphicsTools
{
    /// <summary>
    /// Both swatch rows use this palette. When ToRevit returns null for a pick, that colour is left
    /// unset.
    /// </summary>
    private static readonly string[] Colors = { null, "1D1D1F", "FFFFFF", "6E6E73", "C73A28",
        "6D001A", "0071E3", "0D3D3A", "46462A", "D29F22", "5A0060", "F3E3B2" };

    public static void OverrideGraphics(UIDocument uidoc)
    {
        Document doc = uidoc.Document;
        // The view is captured once, so both buttons keep targeting it for as long as the dialog
        // is open.
        View view = doc.ActiveView;
        var ids = RevitHelpers.SelectedOrPickElements(uidoc, "Privavex: выберите элементы для переопределения, затем «Готово»");
        if (ids == null || ids.Count == 0) return;

        var form = new PrivavexForm("Графика", "Переопределитель графики.",
            $"Элементов: {ids.Count}. Только в виде «{view.Name}».");
        var lineColor = form.AddSwatches("Цвет линий", Colors);
        var fillColor = form.AddSwatches("Заливка поверхности и разреза", Colors);
        var weight = form.AddCombo("Толщина линий", new[] { "Не менять", "1", "2", "3", "4", "5", "6", "8", "10", "12" }, 0);
        var transparency = form.AddCombo("Прозрачность", new[] { "Не менять", "20 %", "40 %", "60 %", "80 %" }, 0);
        var halftone = form.AddCheck("Полутона", false);

        form.AddPrimary("Применить", () =>
        {
            // The solid fill is looked up on each click. If none exists, the fill colour is
            // ignored and the line settings still apply.
            ElementId fill = SolidFill(doc);
            var o = new OverrideGraphicSettings();
            var line = PrivavexForm.ToRevit(lineColor());
            // One colour is set for both projection lines and cut lines.
            if (line != null) { o.SetProjectionLineColor(line); o.SetCutLineColor(line); }
            var fillC = PrivavexForm.ToRevit(fillColor());
            if (fillC != null && fill != ElementId.InvalidElementId)
            {
                o.SetSurfaceForegroundPatternId(fill);
                o.SetSurfaceForegroundPatternColor(fillC);
                o.SetSurfaceForegroundPatternVisible(true);
                o.SetCutForegroundPatternId(fill);
                o.SetCutForegroundPatternColor(fillC);
                o.SetCutForegroundPatternVisible(true);
            }
            // Index 0 means "do not change". The other items are plain digits parsed directly, so
            // "8" gives weight 8.
            if (weight.SelectedIndex > 0)
            {
                int w = int.Parse((string)weight.SelectedItem);
                o.SetProjectionLineWeight(w);
                o.SetCutLineWeight(w);
            }
            // The index times 20 gives the percentage: index 3 ("60 %") gives 60.
            if (transparency.SelectedIndex > 0) o.SetSurfaceTransparency(transparency.SelectedIndex * 20);
            if (halftone.IsChecked ?? false) o.SetHalftone(true);
            Apply(doc, view, ids, o);
            form.SetStatus($"Готово: элементов {ids.Count}.");
        });
        form.AddSecondary("Сбросить переопределения", () =>
        {
            // A fresh, empty settings object replaces the current overrides, which clears them in
            // this view.
            Apply(doc, view, ids, new OverrideGraphicSettings());
            form.SetStatus("Переопределения сняты.");
        });
        form.AddSecondary("Закрыть", form.Close);
        form.ShowDialog();
    }

    private static void Apply(Document doc, View view, List<ElementId> ids, OverrideGraphicSettings o)
    {
        using var tx = new Transaction(doc, "Privavex: переопределение графики");
        tx.Start();
        foreach (ElementId id in ids)
        {
            // An element that rejects the override is skipped silently, so the remaining ids are
            // still processed.
            try { view.SetElementOverrides(id, o); } catch { }
        }
        tx.Commit();
    }

    public static void ResetPaint(UIDocument uidoc)
    {
        Document doc = uidoc.Document;
        var ids = RevitHelpers.SelectedOrPickElements(uidoc, "Privavex: выберите элементы, с которых снять покраску, затем «Готово»");
        if (ids == null || ids.Count == 0) return;
        int count = 0;
        using (var tx = new Transaction(doc, "Privavex: сброс покраски"))
        {
            tx.Start();
            // Every element is handled in the same transaction, and the per-element counts are
            // summed for the report.
            foreach (ElementId id in ids) count += RevitHelpers.RemoveAllPaint(doc, id);
            tx.Commit();
        }
        RevitHelpers.Report($"Покраска снята с граней: {count} (элементов: {ids.Count}).");
    }

    /// <summary>
    /// Solid fills with a drafting target are tried first, then model ones. If there is no solid
    /// fill, InvalidElementId is returned.
    /// </summary>
    private static ElementId SolidFill(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
            .Cast<FillPatternElement>().Where(f => f.GetFillPattern().IsSolidFill)
            .OrderBy(f => f.GetFillPattern().Target == FillPatternTarget.Drafting ? 0 : 1)
            .FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
}
