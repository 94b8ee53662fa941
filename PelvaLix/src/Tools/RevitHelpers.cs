/*
 * Shared static helpers for the tools, holding no state of their own. Several members only forward
 * to other classes of the program. Selection helpers fall back from the current selection to the
 * active view, to all sheets or to an interactive pick. Quiet attaches a failures preprocessor
 * that deletes warnings when a transaction commits. A face-paint remover returns how many faces it
 * cleared, and a natural-order comparer sorts sheet numbers.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using PelvaLix.Presentation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelvaLix.Tools;

public static class RevitHelpers
{
    /// <summary>
    /// Extension giving the raw numeric value of an element id.
    /// </summary>
    public static long IdValue(this ElementId id) => id.Value;

    /// <summary>
    /// RuCulture and Ru return the same culture object.
    /// </summary>
    public static System.Globalization.CultureInfo RuCulture => PodBoardKit.Ru;
    public static System.Globalization.CultureInfo Ru => PodBoardKit.Ru;
    /// <summary>Площадь Revit (кв. футы) в м², «0,0».</summary>
    public static string M2(double ft2) => DiaColor.M2(ft2 * 0.09290304);
    public static string UniqueViewName(Document doc, string name) => Kit.UniqueViewName(doc, name);
    public static string SafeFileName(string name) => Kit.Safe(name);
    public static bool TryNumber(string text, out double v) => ProfileEditor.TryNum(text, out v);

    /// <summary>Есть ли в строке хоть один из фрагментов — без учёта регистра и «ё».</summary>
    public static bool Has(this string s, params string[] keys) => keys.Any(k => BureauSheets.Norm(s).Contains(BureauSheets.Norm(k)));

    /// <summary>Типы основных надписей документа.</summary>
    public static List<FamilySymbol> TitleBlocks(Document doc) => new FilteredElementCollector(doc)
        .OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsElementType().OfType<FamilySymbol>().ToList();

    /// <summary>Сплошная заливка документа; null, если её нет.</summary>
    public static FillPatternElement SolidFill(Document doc) => doc.GetElement(ColorStyleTool.SolidFill(doc)) as FillPatternElement;

    /// <summary>Точка элемента: точка размещения, середина линии размещения или центр габарита; null, если нет ничего.</summary>
    public static XYZ PointOf(Element e)
    {
        // Tries the placement point first, then the curve midpoint at normalized parameter 0.5,
        // then the model bounding-box center (null view); returns null when none exists.
        if (e.Location is LocationPoint lp) return lp.Point;
        if (e.Location is LocationCurve lc) return lc.Curve.Evaluate(0.5, true);
        var bb = e.get_BoundingBox(null);
        return bb == null ? null : (bb.Min + bb.Max) / 2;
    }

    /// <summary>Транзакция без окон предупреждений Revit: предупреждения снимаются при фиксации, ошибки остаются.</summary>
    public static void Quiet(this Transaction t) =>
        t.SetFailureHandlingOptions(t.GetFailureHandlingOptions().SetFailuresPreprocessor(new WarningSwallower()));

    /// <summary>
    /// Deletes every failure of Warning severity before commit so no warning dialog appears; errors
    /// are left in place for the usual failure handling.
    /// </summary>
    sealed class WarningSwallower : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor failures)
        {
            foreach (FailureMessageAccessor f in failures.GetFailureMessages())
                if (f.GetSeverity() == FailureSeverity.Warning) failures.DeleteWarning(f);
            return FailureProcessingResult.Continue;
        }
    }

    /// <summary>Выбранные виды (без листов и шаблонов); листы выбираются отдельно через SelectedOrAllSheets.
    /// Если ничего не выбрано и активный вид — не лист, добавляем активный вид.</summary>
    public static List<View> SelectedViews(UIDocument uidoc, bool fallbackToActive = true)
    {
        // Selected sheets and view templates are dropped; the active view is added only when
        // nothing usable was selected, so the list can still be empty, e.g. when the active view
        // is a sheet or fallbackToActive is false.
        Document doc = uidoc.Document;
        var views = uidoc.Selection.GetElementIds().Select(id => doc.GetElement(id))
            .OfType<View>().Where(v => v is not ViewSheet && !v.IsTemplate).ToList();
        if (views.Count == 0 && fallbackToActive && doc.ActiveView != null && doc.ActiveView is not ViewSheet)
            views.Add(doc.ActiveView);
        return views;
    }

    /// <summary>
    /// Выбранные листы (ViewSheet в подборе). Если ничего не выбрано — все неплейсхолдерные листы проекта.
    /// Результат упорядочен по номеру листа.
    /// </summary>
    public static List<ViewSheet> SelectedOrAllSheets(UIDocument uidoc, out bool fromSelection)
    {
        Document doc = uidoc.Document;
        // fromSelection is true when at least one sheet is selected; other selected elements are
        // ignored.
        var sheets = uidoc.Selection.GetElementIds().Select(id => doc.GetElement(id)).OfType<ViewSheet>().ToList();
        fromSelection = sheets.Count > 0;
        if (!fromSelection)
            sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(s => !s.IsPlaceholder).ToList();
        // Natural order puts sheet "A2" before "A10".
        return sheets.OrderBy(s => s.SheetNumber, new NaturalComparer()).ToList();
    }

    /// <summary>
    /// Returns the selected non-view elements if any, otherwise asks for a pick; null means the
    /// pick was cancelled, unlike an empty list.
    /// </summary>
    public static List<ElementId> SelectedOrPickElements(UIDocument uidoc, string prompt)
    {
        var sel = uidoc.Selection.GetElementIds().Where(id => uidoc.Document.GetElement(id) is not View).ToList();
        if (sel.Count > 0) return sel;
        try
        {
            var refs = uidoc.Selection.PickObjects(ObjectType.Element, prompt);
            return refs.Select(r => r.ElementId).ToList();
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return null; }
    }

    /// <summary>Снимает все окрашивания поверхностей (Paint) и возвращает их число.</summary>
    public static int RemoveAllPaint(Document doc, ElementId id)
    {
        int n = 0;
        var geom = doc.GetElement(id)?.get_Geometry(new Options { ComputeReferences = true });
        if (geom == null) return 0;
        foreach (GeometryObject obj in geom)
        {
            if (obj is not Solid s) continue;
            foreach (Face f in s.Faces)
            {
                // n counts only faces whose paint was removed; faces that throw are skipped.
                try { if (doc.IsPainted(id, f)) { doc.RemovePaint(id, f); n++; } } catch { }
            }
        }
        return n;
    }

    public static void Report(string text) => TaskDialog.Show("PelvaLix", text);

    /// <summary>
    /// 304.8 mm per foot.
    /// </summary>
    public static double MmToFt(double mm) => mm / 304.8;
}

/// <summary>Сравнение "101", "2", "10" как натурального числа, а не посимвольно.</summary>
public class NaturalComparer : IComparer<string>
{
    /// <summary>
    /// Digit runs are compared by value and other characters one by one, ignoring case; null sorts
    /// before any string. Example "2" vs "10": both start with digits, "2" has length 1 and "10"
    /// length 2, so "2" comes first.
    /// </summary>
    public int Compare(string a, string b)
    {
        if (a == b) return 0;
        if (a == null) return -1;
        if (b == null) return 1;
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                int i1 = i, j1 = j;
                while (i < a.Length && char.IsDigit(a[i])) i++;
                while (j < b.Length && char.IsDigit(b[j])) j++;
                var na = a.Substring(i1, i - i1).TrimStart('0');
                var nb = b.Substring(j1, j - j1).TrimStart('0');
                // Comparing lengths after trimming leading zeros avoids parsing, so very long
                // digit runs cannot overflow; "0" and "00" both trim to empty and count as equal.
                if (na.Length != nb.Length) return na.Length.CompareTo(nb.Length);
                int c = string.CompareOrdinal(na, nb);
                if (c != 0) return c;
            }
            else
            {
                int c = char.ToLowerInvariant(a[i]).CompareTo(char.ToLowerInvariant(b[j]));
                if (c != 0) return c;
                i++; j++;
            }
        }
        // When one string runs out, the one with less left sorts first: "A1" vs "A1b" gives 0 vs
        // 1, so -1. Strings differing only in case or leading zeros, like "07" and "7", return 0.
        return (a.Length - i).CompareTo(b.Length - j);
    }
}
