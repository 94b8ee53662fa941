/*
 * Turns hatch definitions from an embedded .pat resource into Revit fill patterns and materials,
 * then applies them. PatternLibrary parses and caches the definitions. PatternTool.Run takes a
 * PatternRequest and creates materials for every definition, or paints picked faces with one
 * material, or sets or clears element graphic overrides in the active view. Fill patterns come
 * from GetOrCreate, which reuses a pattern by name or builds one by scaling the definition's lines
 * to the requested size. Names carry the size in whole millimetres and the colors in hex, so
 * repeated runs with equal settings reuse existing elements.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace PelvaLix.Tools
{
    public class PatternLine
    {
        /// <summary>
        /// Values of one pattern line in tile units: angle in degrees, origin X/Y, shift along the
        /// line and offset between parallel lines; GetOrCreate scales the lengths by the tile size.
        /// </summary>
        public double Angle, X, Y, Shift, Offset;
        public double Dash, Gap; // 0 — сплошная; иначе сегмент, пропуск в единицах шага
    }

    public class PatternDef
    {
        public string Id, Name;
        public List<PatternLine> Lines = new List<PatternLine>();
    }

    public static class PatternLibrary
    {
        /// <summary>
        /// Filled on the first call to All and returned as is afterwards, so the resource is read
        /// once per process.
        /// </summary>
        private static List<PatternDef> _all;

        public static List<PatternDef> All()
        {
            if (_all != null) return _all;
            _all = new List<PatternDef>();
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("PelvaLix.Resources.privavex_patterns.pat"))
            using (StreamReader r = new StreamReader(s))
            {
                PatternDef cur = null;
                string line;
                while ((line = r.ReadLine()) != null)
                {
                    line = line.Trim();
                    // Blank lines and lines starting with ";" are skipped as comments.
                    if (line.Length == 0 || line.StartsWith(";")) continue;
                    if (line.StartsWith("*"))
                    {
                        // A header "*id,name" is split at the first comma only, so a name may
                        // contain commas; without a name the id is used.
                        string[] t = line.Substring(1).Split(new[] { ',' }, 2);
                        cur = new PatternDef { Id = t[0].Trim(), Name = t.Length > 1 ? t[1].Trim() : t[0] };
                        _all.Add(cur);
                        continue;
                    }
                    // Data lines before any header are parsed but dropped, because cur is still
                    // null.
                    double[] v = line.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                    // Only the first dash/gap pair is kept. The gap is negated because .pat files
                    // write pen-up lengths as negatives, which makes Gap positive here.
                    if (cur != null) cur.Lines.Add(new PatternLine
                    {
                        Angle = v[0], X = v[1], Y = v[2], Shift = v[3], Offset = v[4],
                        Dash = v.Length > 5 ? v[5] : 0,
                        Gap = v.Length > 6 ? -v[6] : 0
                    });
                }
            }
            return _all;
        }
    }

    public class PatternRequest
    {
        public PatternDef Pattern;
        public double SizeMm = 300; // сторона внутренней плитки, мм
        public Color Foreground, Background;
        public PatternMode Mode;
    }

    public static class PatternTool
    {
        public static string Run(UIApplication uiapp, PatternRequest r)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;
            if (uidoc == null) return "Откройте проект.";
            Document doc = uidoc.Document;
            // Any mode other than LoadAll and Faces, including the clearing mode, goes to
            // OverrideElements.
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

        /// <summary>Загрузить все узоры и материалы в проект, без выбора.</summary>
        private static string LoadAll(Document doc, PatternRequest r)
        {
            int ok = 0, fail = 0;
            using (Transaction tx = new Transaction(doc, "Privavex: загрузить узоры"))
            {
                tx.Start();
                // Each definition has its own try, so one failure does not stop the rest; all
                // created materials are committed together.
                foreach (PatternDef p in PatternLibrary.All())
                    try { GetOrCreateMaterial(doc, p, r); ok++; }
                    catch { fail++; }
                tx.Commit();
            }
            string msg = "В проект загружено узоров и материалов: " + ok
                       + " (размер " + r.SizeMm.ToString("0") + " мм).\n"
                       + "Их можно назначать обычным способом: «Управление → Материалы» или инструментом «Покраска».";
            if (fail > 0) msg += "\nНе удалось создать: " + fail + ".";
            return msg;
        }

        /// <summary>Нанести узор на выбранные грани (покраска).</summary>
        private static string PaintFaces(UIDocument uidoc, PatternRequest r)
        {
            Document doc = uidoc.Document;
            ElementId matId;
            using (Transaction tx = new Transaction(doc, "Privavex: материал " + r.Pattern.Name))
            {
                tx.Start();
                // The material is committed in its own transaction first, so cancelling the face
                // pick leaves it in the project, as the cancel message says.
                matId = GetOrCreateMaterial(doc, r.Pattern, r);
                tx.Commit();
            }
            // Выбор граней — вне транзакции, затем окраска материалом
            IList<Reference> faces;
            try { faces = uidoc.Selection.PickObjects(ObjectType.Face,
                "Privavex: выберите грани для узора «" + r.Pattern.Name + "», затем «Готово»"); }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            { return "Материал «" + MaterialName(r) + "» создан, грани не выбраны. Его можно назначить позже."; }
            int painted = 0, bad = 0;
            using (Transaction tx = new Transaction(doc, "Privavex: узор на поверхность"))
            {
                tx.Start();
                foreach (Reference face in faces)
                {
                    Element el = doc.GetElement(face);
                    // References whose element is missing or whose geometry is not a Face are
                    // counted as skipped.
                    if (!(el?.GetGeometryObjectFromReference(face) is Face f)) { bad++; continue; }
                    try { doc.Paint(el.Id, f, matId); painted++; }
                    catch { bad++; }
                }
                tx.Commit();
            }
            string msg = "Узор «" + r.Pattern.Name + "» нанесён на граней: " + painted
                       + ". Виден на всех видах и в любом режиме отображения.";
            if (bad > 0) msg += "\nПропущено (эти грани нельзя окрасить): " + bad + ".";
            return msg;
        }

        /// <summary>Переопределения графики элементов на активном виде: назначить или снять узор.</summary>
        private static string OverrideElements(UIDocument uidoc, PatternRequest r)
        {
            Document doc = uidoc.Document;
            View view = doc.ActiveView;
            // The current selection is used as is; the pick prompt appears only when nothing is
            // selected.
            ICollection<ElementId> ids = uidoc.Selection.GetElementIds();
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
            int n = 0;
            using (Transaction tx = new Transaction(doc, "Privavex: узор на элементы"))
            {
                tx.Start();
                // In clear mode this object stays at its defaults, and applying default settings
                // resets the element's overrides in the view.
                OverrideGraphicSettings o = new OverrideGraphicSettings();
                if (r.Mode == PatternMode.Elements)
                {
                    // Узор для поверхности (Drafting) и для разреза (Model)
                    ElementId pat = GetOrCreatePattern(doc, r.Pattern, r.SizeMm);
                    ElementId patCut = GetOrCreateCutPattern(doc, r.Pattern, r.SizeMm);
                    ElementId solid = GetSolidFillId(doc);
                    o.SetSurfaceForegroundPatternId(pat);
                    o.SetSurfaceForegroundPatternColor(r.Foreground);
                    o.SetSurfaceForegroundPatternVisible(true);
                    o.SetCutForegroundPatternId(patCut);
                    o.SetCutForegroundPatternColor(r.Foreground);
                    o.SetCutForegroundPatternVisible(true);
                    // The background fill is set only when a background color was given and the
                    // document has a solid fill pattern.
                    if (r.Background != null && solid != ElementId.InvalidElementId)
                    {
                        o.SetSurfaceBackgroundPatternId(solid);
                        o.SetSurfaceBackgroundPatternColor(r.Background);
                        o.SetSurfaceBackgroundPatternVisible(true);
                        o.SetCutBackgroundPatternId(solid);
                        o.SetCutBackgroundPatternColor(r.Background);
                        o.SetCutBackgroundPatternVisible(true);
                    }
                }
                foreach (ElementId id in ids)
                {
                    // n counts only elements that accepted the overrides; others are skipped
                    // silently.
                    try { view.SetElementOverrides(id, o); n++; } catch { }
                    // In clear mode paint is also removed, whether or not the override call
                    // succeeded.
                    if (r.Mode == PatternMode.ClearElements) RemoveAllPaint(doc, id);
                }
                tx.Commit();
            }
            return r.Mode == PatternMode.ClearElements
                ? "Узор снят с элементов: " + n + "."
                : "Узор «" + r.Pattern.Name + "» назначен элементам в виде «" + view.Name
                  + "»: " + n + " (поверхность и разрез).";
        }

        /// <summary>Снять покраску со всех граней элемента.</summary>
        private static void RemoveAllPaint(Document doc, ElementId id)
        {
            // Only solids directly in the element's top-level geometry are visited; geometry
            // instances and other objects are passed over.
            GeometryElement g = doc.GetElement(id)?.get_Geometry(new Options { ComputeReferences = true });
            if (g == null) return;
            foreach (GeometryObject o in g)
            {
                if (!(o is Solid s)) continue;
                foreach (Face f in s.Faces)
                    try { if (doc.IsPainted(id, f)) doc.RemovePaint(id, f); } catch { }
            }
        }

        /// <summary>
        /// The size is rounded to whole millimetres, so 300.4 and 300 give the same name and share
        /// one pattern.
        /// </summary>
        public static string PatternName(PatternDef def, double sizeMm)
        { return "Privavex - " + def.Name + " " + sizeMm.ToString("0"); }

        /// <summary>Имя материала: узор, размер, цвет узора и, если задан, цвет фона.</summary>
        public static string MaterialName(PatternRequest r)
        {
            // Example: size 300 with foreground (255,0,0) and no background gives "Privavex Обои -
            // <pattern name> 300 FF0000"; a white background appends "-FFFFFF".
            return "Privavex Обои - " + r.Pattern.Name + " " + r.SizeMm.ToString("0")
                 + " " + Hex(r.Foreground) + (r.Background != null ? "-" + Hex(r.Background) : "");
        }

        private static ElementId GetOrCreateMaterial(Document doc, PatternDef def, PatternRequest r)
        {
            // The name is built from def rather than r.Pattern, because LoadAll passes the same
            // request for every definition.
            PatternRequest probe = new PatternRequest { Pattern = def, SizeMm = r.SizeMm, Foreground = r.Foreground, Background = r.Background };
            string name = MaterialName(probe);
            Material mat = new FilteredElementCollector(doc).OfClass(typeof(Material))
                .Cast<Material>().FirstOrDefault(m => m.Name == name);
            // A material found by name is reused, and its patterns and colors are written again
            // below.
            if (mat == null) mat = (Material)doc.GetElement(Material.Create(doc, name));
            ElementId pat = GetOrCreatePattern(doc, def, r.SizeMm);
            ElementId patCut = GetOrCreateCutPattern(doc, def, r.SizeMm);
            ElementId solid = GetSolidFillId(doc);
            mat.SurfaceForegroundPatternId = pat;
            mat.SurfaceForegroundPatternColor = r.Foreground;
            mat.CutForegroundPatternId = patCut;
            mat.CutForegroundPatternColor = r.Foreground;
            if (r.Background != null && solid != ElementId.InvalidElementId)
            {
                mat.SurfaceBackgroundPatternId = solid;
                mat.SurfaceBackgroundPatternColor = r.Background;
                mat.CutBackgroundPatternId = solid;
                mat.CutBackgroundPatternColor = r.Background;
                mat.Color = r.Background;
            }
            else mat.Color = new Color(240, 240, 240);
            // Shading then shows mat.Color instead of the render appearance.
            mat.UseRenderAppearanceForShading = false;
            return mat.Id;
        }

        private static ElementId GetOrCreatePattern(Document doc, PatternDef def, double sizeMm)
        {
            return GetOrCreate(doc, def, PatternName(def, sizeMm), sizeMm, FillPatternTarget.Drafting);
        }

        /// <summary>Модельный узор для разреза, размер не меньше 2 мм.</summary>
        private static ElementId GetOrCreateCutPattern(Document doc, PatternDef def, double sizeMm)
        {
            // Example: 300 mm gives a 6 mm cut pattern, while 50 mm gives 1, which is raised to 2.
            double cutMm = Math.Max(2, sizeMm / 50);
            return GetOrCreate(doc, def, PatternName(def, sizeMm) + " разрез", cutMm, FillPatternTarget.Model);
        }

        private static ElementId GetOrCreate(Document doc, PatternDef def, string name, double sizeMm, FillPatternTarget target)
        {
            // Lookup is by target and name, so an existing pattern is returned unchanged even if
            // the definition's lines differ.
            FillPatternElement existing = FillPatternElement.GetFillPatternElementByName(doc, target, name);
            if (existing != null) return existing.Id;

            // Example: 300 mm gives f ≈ 0.984 ft, so an offset of 1 tile unit becomes 300 mm
            // between lines.
            double f = sizeMm / 304.8; // мм → футы (0,3048/0,001)
            List<FillGrid> grids = new List<FillGrid>();
            foreach (PatternLine ln in def.Lines)
            {
                FillGrid g = new FillGrid
                {
                    Angle = ln.Angle * Math.PI / 180.0,
                    Origin = new UV(ln.X * f, ln.Y * f),
                    Shift = ln.Shift * f,
                    Offset = ln.Offset * f
                };
                // Lines without both a positive dash and a positive gap stay continuous.
                if (ln.Dash > 0 && ln.Gap > 1e-9)
                    g.SetSegments(new List<double> { ln.Dash * f, ln.Gap * f });
                grids.Add(g);
            }
            // The surface pattern is a drafting pattern with AsText orientation; the cut pattern
            // is a model pattern with ToView orientation.
            FillPattern fp = new FillPattern(name, target,
                target == FillPatternTarget.Drafting ? FillPatternHostOrientation.AsText : FillPatternHostOrientation.ToView);
            fp.SetFillGrids(grids);
            return FillPatternElement.Create(doc, fp).Id;
        }

        private static ElementId GetSolidFillId(Document doc)
        {
            // Solid fills with a Model target sort first, so one of them is preferred over a
            // drafting solid fill; InvalidElementId is returned when none exists.
            return new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>().Where(f => f.GetFillPattern().IsSolidFill)
                .OrderBy(f => f.GetFillPattern().Target != FillPatternTarget.Model ? 1 : 0)
                .FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        }

        /// <summary>
        /// Each channel becomes two uppercase hex digits, so (255,0,0) gives "FF0000"; null gives
        /// an empty string.
        /// </summary>
        private static string Hex(Color c) { return c == null ? "" : c.Red.ToString("X2") + c.Green.ToString("X2") + c.Blue.ToString("X2"); }
    }
}
