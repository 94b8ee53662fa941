/*
 * Applies a library pattern to the open model in one of three ways chosen by the request mode. It
 * can create a material for every library pattern, paint picked faces with one pattern's material,
 * or set per-element graphic overrides in the active view (or clear them). Materials and fill
 * patterns are looked up by a name built from the pattern name, size and colors, so repeated runs
 * reuse existing elements instead of adding duplicates. Each path opens its own transactions and
 * returns a user-facing message with counts rather than throwing.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelvaLix.Tools;

public static class PatternTool
{
    /// <summary>
    /// Any mode other than LoadAll and Faces, including Elements and ClearElements, goes to
    /// OverrideElements; with no active document only a prompt to open a project is returned.
    /// </summary>
    public static string Run(UIApplication uiapp, PatternRequest r)
    {
        UIDocument uidoc = uiapp.ActiveUIDocument;
        if (uidoc == null) return "Откройте проект.";
        Document doc = uidoc.Document;

        switch (r.Mode)
        {
            case PatternMode.LoadAll:
                return LoadAll(doc, r);

            case PatternMode.Faces:
                return PaintFaces(uidoc, r);

            default:
                return OverrideElements(uidoc, r);
        }
    }

    /// <summary>Загрузить все узоры и предочищенные материалы — без выбора граней.</summary>
    private static string LoadAll(Document doc, PatternRequest r)
    {
        // ok counts materials found or created, fail counts exceptions; a failing pattern does not
        // stop the loop or undo the others, since all share one transaction committed after the
        // loop.
        int ok = 0, fail = 0;
        using (var t = new Transaction(doc, "Privavex: загрузить узоры"))
        {
            t.Start();
            foreach (var def in PatternLibrary.All())
            {
                try
                {
                    GetOrCreateMaterial(doc, def, r);
                    ok++;
                }
                catch { fail++; }
            }
            t.Commit();
        }
        // The size is formatted with no decimals, so 12.6 mm is reported as "13".
        var res = $"В проект загружено узоров и материалов: {ok} (размер {r.SizeMm:0} мм).\n" +
                  "Их можно назначать обычным способом: «Управление → Материалы» или инструментом «Покраска».";
        if (fail > 0) res += $"\nНе удалось создать: {fail}.";
        return res;
    }

    /// <summary>Окраска граней материалом узора — видно в любом режиме отображения.</summary>
    private static string PaintFaces(UIDocument uidoc, PatternRequest r)
    {
        Document doc = uidoc.Document;

        ElementId matId;
        // The material is committed in its own transaction before picking, because PickObjects
        // cannot run inside an open transaction; the material therefore stays even if the pick is
        // cancelled, as the cancel message says.
        using (var t0 = new Transaction(doc, "Privavex: материал " + r.Pattern.Name))
        {
            t0.Start();
            matId = GetOrCreateMaterial(doc, r.Pattern, r);
            t0.Commit();
        }

        IList<Reference> refs;
        try
        {
            refs = uidoc.Selection.PickObjects(ObjectType.Face,
                "Privavex: выберите грани для узора «" + r.Pattern.Name + "», затем «Готово»");
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            return "Материал «" + MaterialName(r) + "» создан, грани не выбраны. Его можно назначить позже.";
        }

        int done = 0, skipped = 0;
        using (var t1 = new Transaction(doc, "Privavex: узор на поверхность"))
        {
            t1.Start();
            foreach (var rf in refs)
            {
                var el = doc.GetElement(rf);
                // A reference that resolves to no element, or to geometry that is not a Face, is
                // counted as skipped.
                if (el?.GetGeometryObjectFromReference(rf) is not Face face) { skipped++; continue; }
                try
                {
                    doc.Paint(el.Id, face, matId);
                    done++;
                }
                catch { skipped++; }   // некоторые грани (скрученные, двойные) не красятся
            }
            t1.Commit();
        }

        var msg = $"Узор «{r.Pattern.Name}» нанесён на граней: {done}. Виден на всех видах и в любом режиме отображения.";
        if (skipped > 0) msg += $"\nПропущено (эти грани нельзя окрасить): {skipped}.";
        return msg;
    }

    private static string OverrideElements(UIDocument uidoc, PatternRequest r)
    {
        Document doc = uidoc.Document;
        View view = doc.ActiveView;

        // A non-empty current selection is used as is; only an empty one triggers the interactive
        // pick.
        var ids = uidoc.Selection.GetElementIds();
        if (ids.Count == 0)
        {
            try
            {
                ids = uidoc.Selection.PickObjects(ObjectType.Element,
                    r.Mode == PatternMode.ClearElements
                        ? "Privavex: выберите элементы, с которых снять узор, затем «Готово»"
                        : "Privavex: выберите элементы для узора «" + r.Pattern.Name + "», затем «Готово»")
                    .Select(x => x.ElementId).ToList();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return "Отменено."; }
        }

        int done = 0;
        using (var t = new Transaction(doc, "Privavex: узор на элементы"))
        {
            t.Start();
            // In ClearElements mode these settings stay at their defaults, so SetElementOverrides
            // resets each element's overrides in the active view and done counts those resets.
            var ogs = new OverrideGraphicSettings();
            if (r.Mode == PatternMode.Elements)
            {
                // Узор на поверхности и разрезе.
                var pat = GetOrCreatePattern(doc, r.Pattern, r.SizeMm);
                var cutPat = GetOrCreateCutPattern(doc, r.Pattern, r.SizeMm);
                var solid = GetSolidFillId(doc);

                ogs.SetSurfaceForegroundPatternId(pat);
                ogs.SetSurfaceForegroundPatternColor(r.Foreground);
                ogs.SetSurfaceForegroundPatternVisible(true);
                ogs.SetCutForegroundPatternId(cutPat);
                ogs.SetCutForegroundPatternColor(r.Foreground);
                ogs.SetCutForegroundPatternVisible(true);

                // The solid background is added only when a background color is given and the
                // document has a solid fill; otherwise just the foreground pattern is overridden.
                if (r.Background != null && solid != ElementId.InvalidElementId)
                {
                    ogs.SetSurfaceBackgroundPatternId(solid);
                    ogs.SetSurfaceBackgroundPatternColor(r.Background);
                    ogs.SetSurfaceBackgroundPatternVisible(true);
                    ogs.SetCutBackgroundPatternId(solid);
                    ogs.SetCutBackgroundPatternColor(r.Background);
                    ogs.SetCutBackgroundPatternVisible(true);
                }
            }

            foreach (var id in ids)
            {
                // Elements that cannot take overrides in this view are skipped silently and not
                // counted.
                try { view.SetElementOverrides(id, ogs); done++; } catch { }
                // Clearing also removes face paint, which belongs to the element in every view,
                // not only the active one.
                if (r.Mode == PatternMode.ClearElements) RemoveAllPaint(doc, id);
            }
            t.Commit();
        }

        return r.Mode == PatternMode.ClearElements
            ? "Узор снят с элементов: " + done + "."
            : $"Узор «{r.Pattern.Name}» назначен элементам в виде «{view.Name}»: {done} (поверхность и разрез).";
    }

    private static void RemoveAllPaint(Document doc, ElementId id)
    {
        // Only top-level Solid objects of the element's default geometry are checked; per-face
        // failures are ignored.
        var geom = doc.GetElement(id)?.get_Geometry(new Options { ComputeReferences = true });
        if (geom == null) return;
        foreach (GeometryObject obj in geom)
        {
            if (obj is not Solid s) continue;
            foreach (Face f in s.Faces)
            {
                try { if (doc.IsPainted(id, f)) doc.RemovePaint(id, f); } catch { }
            }
        }
    }

    // ---------- имена и материалы ----------

    public static string PatternName(PatternDef def, double sizeMm) => $"Privavex - {def.Name} {sizeMm:0}";

    /// <summary>Имя материала включает размер, цвет штриха и цвет фона.</summary>
    public static string MaterialName(PatternRequest r) =>
        $"Privavex Обои - {r.Pattern.Name} {r.SizeMm:0} {Hex(r.Foreground)}" + (r.Background != null ? "-" + Hex(r.Background) : "");

    /// <summary>
    /// Материал узора. Фоновый штрих должен быть обязательно SolidFill — иначе Revit отрисует
    /// его как второй узорчатый (а не сплошной в цвете фона), и получится бело-чёрная плитка.
    /// Этот подход годится и для поверхности, и для разреза.
    /// </summary>
    private static ElementId GetOrCreateMaterial(Document doc, PatternDef def, PatternRequest r)
    {
        // A new request is built so the name comes from def rather than r.Pattern, giving each
        // library pattern in LoadAll its own material; e.g. pattern "X", size 300, foreground
        // (255,0,0), no background gives a name ending "X 300 FF0000".
        var name = MaterialName(new PatternRequest { Pattern = def, SizeMm = r.SizeMm, Foreground = r.Foreground, Background = r.Background });
        // An existing material with this exact name is reused and its patterns and colors are
        // overwritten below, so a rerun refreshes it.
        var mat = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().FirstOrDefault(m => m.Name == name);
        if (mat == null) mat = (Material)doc.GetElement(Material.Create(doc, name));

        var pat = GetOrCreatePattern(doc, def, r.SizeMm);
        var cutPat = GetOrCreateCutPattern(doc, def, r.SizeMm);
        var solidFill = GetSolidFillId(doc);

        mat.SurfaceForegroundPatternId = pat;
        mat.SurfaceForegroundPatternColor = r.Foreground;
        mat.CutForegroundPatternId = cutPat;
        mat.CutForegroundPatternColor = r.Foreground;

        // Without a background color, or without a solid fill in the document, the background
        // pattern slots are left as they were.
        if (r.Background != null && solidFill != ElementId.InvalidElementId)
        {
            mat.SurfaceBackgroundPatternId = solidFill;
            mat.SurfaceBackgroundPatternColor = r.Background;
            mat.CutBackgroundPatternId = solidFill;
            mat.CutBackgroundPatternColor = r.Background;
            mat.Color = r.Background;
        }
        else
        {
            // No background: the shading color falls back to light grey.
            mat.Color = new Color(240, 240, 240);
        }

        // Shaded views then use mat.Color instead of the render appearance, so the background
        // color is what shows in shaded mode.
        mat.UseRenderAppearanceForShading = false;
        return mat.Id;
    }

    private static ElementId GetOrCreatePattern(Document doc, PatternDef def, double sizeMm)
        => GetOrCreate(doc, def, PatternName(def, sizeMm), sizeMm, FillPatternTarget.Model);

    private static ElementId GetOrCreateCutPattern(Document doc, PatternDef def, double sizeMm)
    {
        // The cut pattern is a drafting pattern at 1/50 of the requested size with a 2 mm floor:
        // size 300 gives 6, size 60 gives 1.2, raised to 2.
        return GetOrCreate(doc, def, PatternName(def, sizeMm) + " разрез", Math.Max(2, sizeMm / 50), FillPatternTarget.Drafting);
    }

    private static ElementId GetOrCreate(Document doc, PatternDef def, string name, double sizeMm, FillPatternTarget target)
    {
        // A pattern with the same target and name is returned unchanged, so edits to a
        // PatternDef's lines do not reach a pattern already in the document under that name.
        var existing = FillPatternElement.GetFillPatternElementByName(doc, target, name);
        if (existing != null) return existing.Id;

        // Definition coordinates are in units of sizeMm millimetres; size 300 gives scale ≈ 0.984
        // ft, so an Offset of 0.5 becomes 150 mm.
        double scale = sizeMm / 304.8; // мм → футы
        var grids = new List<FillGrid>();
        foreach (var l in def.Lines)
        {
            var grid = new FillGrid
            {
                Angle = l.Angle * Math.PI / 180.0,
                Origin = new UV(l.X * scale, l.Y * scale),
                Shift = l.Shift * scale,
                Offset = l.Offset * scale,
            };
            // A line with no dash, or a gap of about zero, gets no segments and is drawn
            // continuous.
            if (l.Dash > 0 && l.Gap > 0.000000001)
                grid.SetSegments(new List<double> { l.Dash * scale, l.Gap * scale });
            grids.Add(grid);
        }
        // Model patterns are oriented to the host face, drafting patterns to the view.
        var fp = new FillPattern(name, target,
            target == FillPatternTarget.Model ? FillPatternHostOrientation.ToHost : FillPatternHostOrientation.ToView);
        fp.SetFillGrids(grids);
        return FillPatternElement.Create(doc, fp).Id;
    }

    /// <summary>Сплошная заливка; чертёжная предпочтительнее модельной.</summary>
    private static ElementId GetSolidFillId(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
            .Where(f => f.GetFillPattern().IsSolidFill)
            .OrderBy(f => f.GetFillPattern().Target == FillPatternTarget.Drafting ? 0 : 1)
            .FirstOrDefault()?.Id ?? ElementId.InvalidElementId;

    /// <summary>
    /// Gives uppercase "RRGGBB", e.g. (255,128,0) gives "FF8000"; a null color gives an empty
    /// string.
    /// </summary>
    private static string Hex(Color c) => c != null ? $"{c.Red:X2}{c.Green:X2}{c.Blue:X2}" : "";
}
