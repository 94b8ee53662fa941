/*
 * Turns a Revit model into a laser-cutting job and writes it to disk. Build reads straight walls,
 * floors and roofs and lays each one flat as outlines in sheet millimetres. When the options ask
 * for it, Build also adds finger joints and T-joint slots between walls, builds a base plate,
 * packs every part onto bed-sized sheets and places engraved labels. Wall axes recorded per level
 * (marks) feed the floor engraving and the base plate. Floor and roof parts collected in plan feed
 * the base plate too. Write needs a finished job: it writes one DXF and one SVG per sheet, an
 * overview PNG and a text list of parts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using PelvaLix.Tools;

namespace PelvaLix.Presentation;

/// <summary>
/// Stateless apart from the shared invariant culture; every method works only on the document,
/// options and job passed in.
/// </summary>
internal static class LaserCore
{
    /// <summary>
    /// Invariant culture makes DXF, SVG and size strings use a dot as the decimal separator
    /// whatever the user's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// The sections must run in this order. Walls fill marks before floors read it for engraving.
    /// The base plate reads part positions before Nest overwrites X and Y. Labels are placed after
    /// Nest, so they follow each part's final rotation.
    /// </summary>
    public static LaserJob Build(Document doc, LaserOptions o)
    {
        // The project name is the document title without its extension, or "проект" when the title
        // is blank.
        LaserJob job = new()
        {
            Options = o,
            Project = string.IsNullOrWhiteSpace(doc.Title) ? "проект" : Path.GetFileNameWithoutExtension(doc.Title),
        };
        // Revit works in feet, so k turns model feet into sheet millimetres: 304.8 mm per foot
        // divided by the scale. At 1:100, k = 3.048, so a 10 ft (3048 mm) wall becomes 30.48 mm.
        double k = 304.8 / o.Scale;

        // Уровни: имя и отметка.
        Dictionary<long, Level> levels = new FilteredElementCollector(doc).OfClass(typeof(Level))
            .Cast<Level>().ToDictionary(l => RevitHelpers.IdValue(l.Id));
        // A null level list means no filter; otherwise only elements whose level id is listed
        // pass.
        Func<ElementId, bool> inLevel = id => o.Levels == null || o.Levels.Contains(RevitHelpers.IdValue(id));
        // Unknown levels get "—", which Label treats as having no level.
        Func<ElementId, string> levelName = id => levels.TryGetValue(RevitHelpers.IdValue(id), out Level l) ? l.Name : "—";
        // Unknown levels sort as elevation 0.
        Func<ElementId, double> levelZ = id => levels.TryGetValue(RevitHelpers.IdValue(id), out Level l) ? l.Elevation : 0d;

        // Метки осей стен по уровням (для гравировки на плитах): (начало, конец, код).
        Dictionary<long, List<(XYZ A, XYZ B, string Code)>> marks = new();

        // Деталь → отметка этажа (для верхнего контура плиты).
        List<LaserPart> plan = new();
        // Only floor parts get an elevation here; roofs enter plan but not this map, so
        // BasePlate's lowest-floor search sees floors only.
        Dictionary<LaserPart, double> planLevel = new();

        // ---------------------------------------------------------------- стены
        if (o.Walls)
        {
            // A member of a stacked wall may be reached both from the collector and through its
            // parent; the id set keeps one copy of each.
            HashSet<long> seen = new();
            List<Wall> walls = new();
            BoundingBoxXYZ box = Kit.BuildingBox(doc, null);
            foreach (Wall w in new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>())
            {
                if (!Kit.InBuilding(w, box, 3)) continue;
                IEnumerable<Wall> parts = new[] { w };
                // If reading the stacked members throws, the stacked wall itself stays as the
                // single part.
                try
                {
                    if (w.IsStackedWall)
                        parts = w.GetStackedWallMemberIds().Select(i => doc.GetElement(i)).OfType<Wall>();
                }
                catch { }
                foreach (Wall p in parts)
                    if (seen.Add(RevitHelpers.IdValue(p.Id)))
                        walls.Add(p);
            }

            Dictionary<long, WallRaw> raws = new();
            List<WallRaw> order = new();
            // Sorting by level elevation, then by id, makes the С-NN numbering run from the lowest
            // level up and stay the same between runs.
            foreach (Wall w in walls.OrderBy(w => levelZ(w.LevelId)).ThenBy(w => RevitHelpers.IdValue(w.Id)))
            {
                // The level filter runs here, so walls on excluded levels never enter raws and
                // Joints cannot join them to anything.
                if (!inLevel(w.LevelId)) continue;
                WallRaw raw = null;
                string why = null;
                // A geometry exception becomes a skip reason naming only the exception type, so
                // one bad wall does not stop the job.
                try { raw = WallOutline(w, o, k, out why); }
                catch (Exception ex) { why = "ошибка геометрии (" + ex.GetType().Name + ")"; }
                if (raw == null)
                {
                    job.Skip(Describe(w, "Стена"), why);
                    continue;
                }
                raws[RevitHelpers.IdValue(w.Id)] = raw;
                order.Add(raw);
            }

            // Joints must run before the parts are built, because it replaces raw.Outer and adds
            // slot holes to other walls' raw.Holes.
            if (o.Joints) Joints(raws, order, o, k, job);

            // n grows only for parts that pass Finish, so the codes stay gap-free even when walls
            // are dropped as too small.
            int n = 0;
            foreach (WallRaw raw in order)
            {
                LaserPart part = new()
                {
                    Kind = "Стена",
                    Element = "Стена «" + TypeName(raw.Wall) + "»",
                    Id = RevitHelpers.IdValue(raw.Wall.Id),
                    Level = levelName(raw.Wall.LevelId),
                    Group = 1,
                };
                // The outer loop is always first and the holes follow; BasePlate relies on
                // Loops[0] being the outline.
                part.Loops.Add(raw.Outer);
                part.Loops.AddRange(raw.Holes);
                if (!Finish(part, k))
                {
                    job.Skip(Describe(raw.Wall, "Стена"), "слишком мелкая для масштаба");
                    continue;
                }
                // This counts walls that have at least one hole, not holes; slots added by Joints
                // count too.
                if (raw.Holes.Count > 0) job.Openings++;
                part.Number = ++n;
                part.Code = "С-" + n.ToString("00");
                job.Parts.Add(part);

                // Axis endpoints are stored in model feet, keyed by level id, and only for walls
                // that became parts; floors on the same level engrave them later.
                long lid = RevitHelpers.IdValue(raw.Wall.LevelId);
                if (!marks.TryGetValue(lid, out List<(XYZ, XYZ, string)> ms))
                    marks[lid] = ms = new List<(XYZ, XYZ, string)>();
                ms.Add((raw.Line.GetEndPoint(0), raw.Line.GetEndPoint(1), part.Code));
            }
        }

        // ------------------------------------------------------------ перекрытия
        if (o.Floors)
        {
            int n = 0;
            // The building box is rebuilt for floors, so this section works even when walls are
            // turned off.
            BoundingBoxXYZ box = Kit.BuildingBox(doc, null);
            foreach (Floor f in new FilteredElementCollector(doc)
                         .OfCategory(BuiltInCategory.OST_Floors).OfClass(typeof(Floor)).Cast<Floor>()
                         .OrderBy(f => levelZ(f.LevelId)).ThenBy(f => RevitHelpers.IdValue(f.Id)))
            {
                // Floors must pass both the level filter and the same building-box test as walls.
                if (!inLevel(f.LevelId) || !Kit.InBuilding(f, box, 3)) continue;
                LaserPart part = null;
                string why = null;
                // PlanOutline returns null with a reason in why; an exception is reported as the
                // exception type name instead.
                try { part = PlanOutline(f, k, out why); }
                catch (Exception ex) { why = "ошибка геометрии (" + ex.GetType().Name + ")"; }
                if (part == null)
                {
                    job.Skip(Describe(f, "Перекрытие"), why);
                    continue;
                }
                part.Kind = "Перекрытие";
                part.Element = "Перекрытие «" + TypeName(f) + "»";
                part.Level = levelName(f.LevelId);
                part.Group = 2;

                // Гравировка: оси стен этого этажа внутри плиты.
                if (o.Engrave && marks.TryGetValue(RevitHelpers.IdValue(f.LevelId), out var ms))
                {
                    foreach (var (A, B, code) in ms)
                    {
                        // Engraving happens before Finish, while the floor loops are still in the
                        // same k-scaled model frame as the wall axes.
                        LaserPt a = new(A.X * k, A.Y * k), b = new(B.X * k, B.Y * k);
                        LaserPt mid = new((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                        // An axis is engraved only when its midpoint lies inside the slab, so
                        // walls of the same level that stand over another slab are left off.
                        if (!LaserGeo.InRegion(part.Loops, mid)) continue;
                        part.Lines.Add((a, b));
                        double len = LaserGeo.Dist(a, b);
                        // Axes shorter than 6 mm still get their line, but no wall code, since
                        // there is no room for text.
                        if (len < 6) continue;
                        double ang = Math.Atan2(b.Y - a.Y, b.X - a.X) * 180 / Math.PI;
                        // The normal points to the left of the a→b direction. For an axis along +X
                        // it is (0, 1), so the code sits 1.6 mm above the line, at 1.5 mm height.
                        double nx = -(b.Y - a.Y) / len, ny = (b.X - a.X) / len;   // нормаль к оси
                        part.Texts.Add(new LaserText
                        {
                            At = new LaserPt(mid.X + nx * 1.6, mid.Y + ny * 1.6),
                            H = 1.5,
                            S = code,
                            Angle = LaserGeo.NormAngle(ang),
                        });
                    }
                }

                // The part joins plan before Finish so BasePlate can see it, and is removed again
                // if Finish rejects it.
                plan.Add(part);
                planLevel[part] = levelZ(f.LevelId);

                if (!Finish(part, k)) { job.Skip(Describe(f, "Перекрытие"), "слишком мелкая для масштаба"); plan.Remove(part); continue; }
                part.Number = ++n;
                part.Code = "П-" + n.ToString("00");
                job.Parts.Add(part);
            }
        }

        // ---------------------------------------------------------------- крыши
        if (o.Roofs)
        {
            // Roofs pass only the level filter, with no building-box test.
            int n = 0;
            foreach (RoofBase rb in new FilteredElementCollector(doc)
                         .OfCategory(BuiltInCategory.OST_Roofs).WhereElementIsNotElementType()
                         .OfType<RoofBase>()
                         .OrderBy(r => levelZ(r.LevelId)).ThenBy(r => RevitHelpers.IdValue(r.Id)))
            {
                if (!inLevel(rb.LevelId)) continue;
                LaserPart part = null;
                string why = null;
                // RoofOutline picks between the top face, the footprint and the convex hull; null
                // means even the hull could not be built.
                try { part = RoofOutline(rb, k, out why); }
                catch (Exception ex) { why = "ошибка геометрии (" + ex.GetType().Name + ")"; }
                if (part == null)
                {
                    job.Skip(Describe(rb, "Крыша"), why);
                    continue;
                }
                part.Kind = "Крыша";
                part.Element = "Крыша «" + TypeName(rb) + "»";
                part.Level = levelName(rb.LevelId);
                // Roofs are group 3 and take part in the base plate's bounds through plan.
                part.Group = 3;
                plan.Add(part);
                if (!Finish(part, k)) { job.Skip(Describe(rb, "Крыша"), "слишком мелкая для масштаба"); plan.Remove(part); continue; }
                part.Number = ++n;
                part.Code = "К-" + n.ToString("00");
                job.Parts.Add(part);
            }
        }

        // ------------------------------------------------------------- подложка
        if (o.Base) BasePlate(job, plan, planLevel, marks, k);

        // -------------------------------------------------------------- раскладка
        Nest(job);

        // ------------------------------------------------------- гравировка/подписи
        if (o.Engrave)
            foreach (LaserPart p in job.Parts) Label(p);

        // Parts are re-sorted into groups in the order walls, floors, roofs, base plate, each by
        // number, dropping Nest's height order. WriteList relies on this grouping for its blank
        // separator lines.
        job.Parts = job.Parts.OrderBy(p => p.Group).ThenBy(p => p.Number).ToList();
        return job;
    }

    // =================================================================== helpers
    private static string TypeName(Element e)
    {
        // The name of the element's type comes first, then the element's own name; any exception
        // also falls back to the element name.
        try { return e.Document.GetElement(e.GetTypeId())?.Name ?? e.Name; }
        catch { return e.Name; }
    }

    /// <summary>
    /// Produces text such as «Стена «Тип» (id 123)» for skip lists, so a skipped element can be
    /// found in the model by id.
    /// </summary>
    private static string Describe(Element e, string kind) =>
        kind + " «" + TypeName(e) + "» (id " + RevitHelpers.IdValue(e.Id) + ")";

    /// <summary>Нормализует деталь, проставляет реальные габариты; отбрасывает мелочь.</summary>
    private static bool Finish(LaserPart p, double k)
    {
        // W and H are read only after LaserGeo.Normalize has run on the part.
        LaserGeo.Normalize(p);
        // Real size goes back from sheet mm to feet, then to metres: W = 30.48 at k = 3.048 is 10
        // ft, which is 3.048 m.
        p.RealW = p.W / k * 0.3048;
        p.RealH = p.H / k * 0.3048;
        // Parts under 2 mm in either direction are rejected; the caller reports them as too small
        // for the scale.
        return p.W >= 2 && p.H >= 2;
    }

    // ---------------------------------------------------------------- стена
    private static WallRaw WallOutline(Wall w, LaserOptions o, double k, out string why)
    {
        why = null;
        WallType type = w.WallType;
        // Curtain walls are refused outright, with their own reason.
        if (type?.Kind == WallKind.Curtain) { why = "навесная стена (витраж)"; return null; }
        if (w.Location is not LocationCurve lc) { why = "нет оси стены"; return null; }
        // Only straight walls are laid flat; arc walls and walls with no location curve are
        // skipped, each with its own reason.
        if (lc.Curve is not Line line) { why = "криволинейная стена"; return null; }

        // The direction is flattened to plan; a vertical axis gives zero length and is rejected on
        // the next line.
        XYZ d = new(line.Direction.X, line.Direction.Y, 0);
        if (d.GetLength() < 1e-9) { why = "нет оси стены"; return null; }
        d = d.Normalize();
        // n is the horizontal normal of the wall face, turned 90° from the axis in plan.
        XYZ n = new(-d.Y, d.X, 0);
        XYZ o0 = line.GetEndPoint(0);
        // The projection maps a point to (distance along the axis from the start point, height Z),
        // both times k. This lays the wall's side face flat as an elevation. At k = 3.048, a point
        // 5 ft along the axis at Z = 10 ft becomes (15.24, 30.48).
        LaserPt proj(XYZ p) => new((p - o0).DotProduct(d) * k, p.Z * k);

        // Боковая грань — максимальная, перпендикулярная оси стены.
        PlanarFace face = null;
        // A face qualifies when its normal lies within about 8° of n (|cos| > 0.99). Either side
        // face can qualify, and the largest one wins.
        foreach (Solid s in LaserGeo.Solids(w))
            foreach (object f in s.Faces)
                if (f is PlanarFace pf && Math.Abs(pf.FaceNormal.DotProduct(n)) > 0.99)
                    if (face == null || pf.Area > face.Area) face = pf;
        if (face == null) { why = "нет плоской боковой грани"; return null; }

        // LaserGeo.Split sorts the face loops into one outer loop and holes; if it fails, the wall
        // is skipped with the same reason as a missing face.
        if (!LaserGeo.Split(LaserGeo.Loops(face, proj), out List<LaserPt> outer, out List<List<LaserPt>> holes))
        { why = "нет плоской боковой грани"; return null; }

        // Сопряжение сверху: плита следующего этажа ложится на верх стены —
        // полезная высота равна толщине. Грань наклонённой стены режем по горизонтали.
        if (o.Overlap)
        {
            // Heights here are absolute Z·k, so the cut sits one material thickness below the top
            // point. With 3 mm material, a wall from 0 to 30 mm is cut at 27.
            double low = outer.Min(p => p.Y), high = outer.Max(p => p.Y);
            // Walls no taller than four thicknesses (12 mm for 3 mm material) are left whole.
            if (high - low > 4 * o.Thick)
            {
                double cut = high - o.Thick;
                outer = LaserGeo.Clean(LaserGeo.ClipBelow(outer, cut));
                // Hole loops that fall below 3 points or 0.3 mm² after clipping are dropped.
                holes = holes.Select(h => LaserGeo.Clean(LaserGeo.ClipBelow(h, cut)))
                             .Where(h => h.Count >= 3 && Math.Abs(LaserGeo.Area(h)) > 0.3).ToList();
                // If the outer loop degenerates after clipping, the whole wall is skipped.
                if (outer.Count < 3) { why = "странная геометрия"; return null; }
            }
        }

        double w0 = 0;
        // If Width throws, the wall width stays 0; Joints then sets its knock flag only when the
        // outline does not stick out at all.
        try { w0 = w.Width; } catch { }
        return new WallRaw
        {
            Wall = w, Line = line, O = o0, D = d,
            LenMm = line.Length * k, WidthMm = w0 * k,
            Outer = outer, Holes = holes,
        };
    }

    /// <summary>
    /// Holds a wall's axis in model feet (Line, start point O, unit plan direction D) next to its
    /// outline in sheet millimetres. Joints needs both to turn the model-space join points into
    /// outline coordinates.
    /// </summary>
    private sealed class WallRaw
    {
        public Wall Wall;
        public Line Line;
        public XYZ O;
        public XYZ D;
        public double LenMm, WidthMm;
        public List<LaserPt> Outer;
        public List<List<LaserPt>> Holes;
    }

    // ---------------------------------------------------------------- замки
    private static void Joints(Dictionary<long, WallRaw> raws, List<WallRaw> order,
        LaserOptions o, double k, LaserJob job)
    {
        // Material thickness, in the same sheet millimetres as the outlines; fingers and slots are
        // sized from it.
        double Th = o.Thick;
        // Паз под чужую стену — отложим: сначала правим контуры всех деталей.
        List<(WallRaw Host, XYZ End, List<(double A, double B)> Spans)> pockets = new();

        // Walls are joined in the same level-then-id order used for numbering, so the result is
        // repeatable.
        foreach (WallRaw raw in order)
        {
            if (raw.Wall.Location is not LocationCurve lc) continue;
            for (int end = 0; end < 2; end++)
            {
                // Кого стыкуем: стены, примыкающие к этому концу.
                WallRaw other = null;
                try
                {
                    // Only the first wall at this end that is also in raws is joined; an exception
                    // while reading the join is treated as no neighbour.
                    foreach (object obj in lc.get_ElementsAtJoin(end))
                        if (obj is Wall ow && ow.Id != raw.Wall.Id
                            && raws.TryGetValue(RevitHelpers.IdValue(ow.Id), out WallRaw r))
                        { other = r; break; }
                }
                catch { }
                if (other == null) continue;

                XYZ e = raw.Line.GetEndPoint(end);
                // A join counts as a corner when the nearer end of the other wall lies within 1.5
                // times the thicker wall width (plus 0.001 ft) in plan. Widths of 0.5 and 0.8 ft
                // give a tolerance of 1.201 ft. Otherwise this end meets the other wall part way
                // along, a T junction.
                double gap = Math.Min(Plan(e, other.Line.GetEndPoint(0)), Plan(e, other.Line.GetEndPoint(1)));
                double tol = Math.Max(raw.Wall.Width, other.Wall.Width) * 1.5 + 1e-3;
                bool corner = gap <= tol;

                bool start = end == 0;
                double lo = raw.Outer.Min(q => q.X), hi = raw.Outer.Max(q => q.X);
                // Along the outline's x axis, 0 is the start of the axis and LenMm is its end.
                // Protrusion is how far the outline reaches past that end.
                double protrusion = start ? -lo : hi - raw.LenMm;     // на сколько выступает наружу
                if (corner)
                {
                    // With a 6 mm wall width, a protrusion of up to 1.5 mm sets the knock flag.
                    bool knock = protrusion <= 0.25 * raw.WidthMm;
                    var np = LaserGeo.Fingers(raw.Outer, start, Th, knock);
                    // Fingers returns the same list when it changes nothing; the reference check
                    // keeps unchanged corners out of the count.
                    if (!ReferenceEquals(np, raw.Outer)) { raw.Outer = np; job.Corners++; }
                }
                else
                {
                    // Т-примыкание: шипы на стене, пазы в основной стене.
                    var spans = new List<(double, double)>();
                    var np = LaserGeo.Fingers(raw.Outer, start, Th, true, spans);
                    // A slot is recorded for the main wall only when Fingers actually cut tenons;
                    // the spans it filled give their vertical ranges.
                    if (!ReferenceEquals(np, raw.Outer)) { raw.Outer = np; pockets.Add((other, e, spans)); }
                } 
            }
        }

        foreach ((WallRaw host, XYZ end, List<(double A, double B)> spans) in pockets)
        {
            // s is the joining wall's end point measured along the host axis in sheet mm, the host
            // outline's x frame. A point 4 ft along at k = 3.048 gives s ≈ 12.19.
            double s = (end - host.O).DotProduct(host.D) * k;
            foreach ((double A, double B) in spans)
            {
                // Each slot is a rectangle one thickness wide, centred on s and spanning A..B in
                // height.
                List<LaserPt> slot = new()
                {
                    new(s - Th / 2, A), new(s + Th / 2, A), new(s + Th / 2, B), new(s - Th / 2, B),
                };
                var loops = new List<List<LaserPt>> { host.Outer };
                loops.AddRange(host.Holes);
                // A slot is added only when LaserGeo.RectFree accepts a rectangle 0.5 mm larger on
                // every side than the slot; otherwise it is silently left out and not counted.
                if (!LaserGeo.RectFree(loops, null, s, (A + B) / 2, Th / 2 + 0.5, (B - A) / 2 + 0.5)) continue;
                host.Holes.Add(slot);
                job.Slots++;
            }
        }
    }

    /// <summary>
    /// Horizontal distance only; Z is ignored, so wall ends at different heights are still compared
    /// in plan.
    /// </summary>
    private static double Plan(XYZ a, XYZ b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    // ------------------------------------------------------------- перекрытие
    private static LaserPart PlanOutline(Element e, double k, out string why)
    {
        why = null;
        // The largest face pointing up (normal Z > 0.99) is used as the slab outline, projected to
        // plan by dropping Z and scaling by k.
        PlanarFace big = null;
        foreach (Solid s in LaserGeo.Solids(e))
            foreach (object f in s.Faces)
                if (f is PlanarFace pf && pf.FaceNormal.Z > 0.99)
                    if (big == null || pf.Area > big.Area) big = pf;
        if (big == null) { why = "нет горизонтальной верхней грани"; return null; }

        if (!LaserGeo.Split(LaserGeo.Loops(big, p => new LaserPt(p.X * k, p.Y * k)), out List<LaserPt> outer, out List<List<LaserPt>> holes))
        { why = "странная геометрия"; return null; }

        // Loops[0] is the outer loop, as in walls; holes follow.
        LaserPart part = new() { Id = RevitHelpers.IdValue(e.Id), Loops = { outer } };
        part.Loops.AddRange(holes);
        return part;
    }

    // ------------------------------------------------------------------ крыша
    private static LaserPart RoofOutline(RoofBase roof, double k, out string why)
    {
        why = null;
        // Габарит в плане — из всех вершин рёбер (точная выпуклая оболочка).
        List<LaserPt> all = new();
        PlanarFace big = null;
        foreach (Solid s in LaserGeo.Solids(roof))
        {
            // Tessellated points of every edge feed the convex hull, so its area is the plan
            // envelope used to judge the other outlines.
            foreach (object o in s.Edges)
                foreach (XYZ p in ((Edge)o).Tessellate()) all.Add(new LaserPt(p.X * k, p.Y * k));
            foreach (object f in s.Faces)
                if (f is PlanarFace pf && pf.FaceNormal.Z > 0.99)
                    if (big == null || pf.Area > big.Area) big = pf;
        }
        if (all.Count < 3) { why = "нет геометрии"; return null; }
        List<LaserPt> hull = LaserGeo.Hull(all);
        if (hull.Count < 3) { why = "странная геометрия"; return null; }
        // The hull area is the reference for both tests below.
        double full = Math.Abs(LaserGeo.Area(hull));

        LaserPart part = new() { Id = RevitHelpers.IdValue(roof.Id) };

        // Обычная скатная крыша: верхняя грань сама описывает габарит.
        if (big != null && LaserGeo.Split(LaserGeo.Loops(big, p => new LaserPt(p.X * k, p.Y * k)), out List<LaserPt> top, out List<List<LaserPt>> holes)
            && Math.Abs(LaserGeo.Area(top)) >= 0.85 * full)
        {
            part.Loops.Add(top);
            part.Loops.AddRange(holes);
            return part;
        }

        // Крыша по контуру: контур со свесом, а грубый резерв — выпуклая оболочка.
        if (roof is FootPrintRoof fr)
        {
            List<LaserPt> fp = Footprint(fr, k);
            // The footprint is used only when it covers more than half the hull; otherwise, or for
            // roofs of other kinds, the hull itself is cut.
            if (fp != null && fp.Count >= 3 && Math.Abs(LaserGeo.Area(fp)) > 0.5 * full)
            {
                part.Loops.Add(fp);
                return part;
            }
        }

        part.Loops.Add(hull);
        return part;
    }

    /// <summary>Контур крыши (Footprint) со свесом.</summary>
    private static List<LaserPt> Footprint(FootPrintRoof fr, double k)
    {
        try
        {
            List<LaserPt> best = null;
            double bestArea = 0;
            // Each profile is flattened and, when needed, offset; the largest flat area among the
            // profiles is returned.
            foreach (ModelCurveArray arr in fr.GetProfiles())
            {
                CurveLoop cl = new();
                double overhang = 0;
                foreach (ModelCurve mc in arr)
                {
                    Curve c = mc.GeometryCurve;
                    // Each curve is moved down by the Z of its own start point, so the loop lies
                    // at Z = 0 for the plan offset and projection.
                    cl.Append(c.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, -c.GetEndPoint(0).Z))));
                    // The largest overhang on any curve applies to the whole profile; a curve
                    // whose overhang cannot be read adds nothing.
                    try { overhang = Math.Max(overhang, fr.get_Overhang(mc)); } catch { }
                }

                CurveLoop use = cl;
                if (overhang > 1e-6)
                {
                    // Свес наружу: больший конверт — где плоская площадь больше.
                    try
                    {
                        CurveLoop a = CurveLoop.CreateViaOffset(cl, overhang, XYZ.BasisZ);
                        CurveLoop b = CurveLoop.CreateViaOffset(cl, -overhang, XYZ.BasisZ);
                        // The offset sign that grows the loop depends on loop direction, so both
                        // are built and the one with the larger area is kept. If offsetting
                        // throws, the un-offset loop is used.
                        use = Math.Abs(LaserGeo.Area(Pts(a, k))) >= Math.Abs(LaserGeo.Area(Pts(b, k))) ? a : b;
                    }
                    catch { }
                }
                List<LaserPt> pl = Pts(use, k);
                double area = Math.Abs(LaserGeo.Area(pl));
                if (area > bestArea) { bestArea = area; best = pl; }
            }
            return best;
        }
        catch { return null; }
    }

    private static List<LaserPt> Pts(CurveLoop cl, double k)
    {
        List<LaserPt> raw = new();
        foreach (Curve c in cl)
        {
            IList<XYZ> pts = c.Tessellate();
            // The last point of each curve is dropped because the next curve starts there, which
            // avoids doubled vertices before LaserGeo.Clean.
            for (int i = 0; i < pts.Count - 1; i++) raw.Add(new LaserPt(pts[i].X * k, pts[i].Y * k));
        }
        return LaserGeo.Clean(raw);
    }

    // ------------------------------------------------------------- подложка
    private static void BasePlate(LaserJob job, List<LaserPart> plan,
        Dictionary<LaserPart, double> planLevel, Dictionary<long, List<(XYZ A, XYZ B, string Code)>> marks, double k)
    {
        LaserOptions o = job.Options;
        // The bounds start inverted; if nothing is added, minX stays above maxX and the plate is
        // skipped.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        void Grow(double x, double y) { minX = Math.Min(minX, x); minY = Math.Min(minY, y); maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y); }
        // Wall axes of every level count, scaled from feet by k. Plan parts add the boxes X..X+W
        // and Y..Y+H they have before Nest moves them.
        foreach (var list in marks.Values)
            foreach (var (A, B, _) in list)
            { Grow(A.X * k, A.Y * k); Grow(B.X * k, B.Y * k); }
        foreach (LaserPart p in plan) { Grow(p.X, p.Y); Grow(p.X + p.W, p.Y + p.H); }
        if (minX > maxX) { job.Skip("Подложка участка", "нет плит и стен для контура"); return; }

        // 15 mm of margin is added around all content.
        double pad = 15;
        double l = minX - pad, t = minY - pad, r = maxX + pad, b = maxY + pad;
        double avW = o.BedW - 2 * o.Margin, avH = o.BedH - 2 * o.Margin;
        double W = r - l, H = b - t;
        // The plate is kept as is when it fits the usable bed either way round. Otherwise it is
        // cropped around its centre. With a 600×400 bed and 10 mm margin (580×380 usable), a
        // 700×300 plate becomes 580×300.
        if (!((W <= avW && H <= avH) || (W <= avH && H <= avW)))
        {
            double targetW = W >= H ? avW : avH, targetH = W >= H ? avH : avW;
            double cx = (l + r) / 2, cy = (t + b) / 2;
            double w = Math.Min(W, targetW), h = Math.Min(H, targetH);
            l = cx - w / 2; r = cx + w / 2; t = cy - h / 2; b = cy + h / 2;
            job.Notes.Add("Подложка больше стола — уменьшена до размера стола по центру здания.");
        }

        LaserPart baseP = new()
        {
            Kind = "Подложка", Element = "Подложка участка", Level = "—", Group = 4, Number = 1, Code = "О-01",
            Loops = { new List<LaserPt> { new(l, t), new(r, t), new(r, b), new(l, b) } },
        };
        // контур плит нижнего этажа гравируется на подложке
        if (o.Engrave && plan.Count > 0)
        {
            // low is the lowest floor elevation. With no floors it is NaN, so no edge matches and
            // nothing is engraved.
            double low = plan.Where(p => p.Kind == "Перекрытие")
                             .Select(p => planLevel.TryGetValue(p, out double z) ? z : 0d)
                             .DefaultIfEmpty(double.NaN).Min();
            foreach (LaserPart p in plan.Where(p => p.Kind == "Перекрытие"
                                                    && planLevel.TryGetValue(p, out double z) && Math.Abs(z - low) < 1e-6))
            {
                // только внешний контур плиты
                List<LaserPt> outer = p.Loops[0];
                for (int i = 0; i < outer.Count; i++)
                {
                    LaserPt a = new(outer[i].X + p.X, outer[i].Y + p.Y);
                    LaserPt bq = new(outer[(i + 1) % outer.Count].X + p.X, outer[(i + 1) % outer.Count].Y + p.Y);
                    // Each slab edge is moved by the part's offset, then clipped to the plate
                    // inset by 1 mm; edges wholly outside are dropped.
                    if (LaserGeo.ClipSeg(ref a, ref bq, l + 1, t + 1, r - 1, b - 1))
                        baseP.Lines.Add((a, bq));
                }
            }
        }

        // The plate uses the fixed code О-01 and goes through the same minimum-size check as the
        // other parts.
        if (!Finish(baseP, k)) { job.Skip("Подложка участка", "слишком мелкая для масштаба"); return; }
        job.Parts.Add(baseP);
    }

    // -------------------------------------------------------------- раскладка
    private static void Nest(LaserJob job)
    {
        LaserOptions o = job.Options;
        // Usable bed area is the bed minus the margin on each side; gap separates parts along a
        // shelf and shelves from each other.
        double W = o.BedW - 2 * o.Margin, H = o.BedH - 2 * o.Margin, gap = o.Gap;

        List<LaserPart> fit = new();
        foreach (LaserPart p in job.Parts)
        {
            // a means the part fits as it is, b means it fits turned 90°. Parts that fit neither
            // way are skipped and removed from job.Parts.
            bool a = p.W <= W && p.H <= H, b = p.H <= W && p.W <= H;
            if (!a && !b) { job.Skip(p.Code + " " + p.Element + $" ({p.W:0} × {p.H:0} мм)", "больше стола лазера"); continue; }
            // Parts are turned when only the turned form fits, or when both fit and the part is
            // taller than wide, so most parts lie landscape.
            if (!a || (b && p.H > p.W)) LaserGeo.Rotate(p);    // вертикальные в макете — на бок
            fit.Add(p);
        }
        job.Parts = fit;

        List<LaserShelf> shelves = new();
        // Shelf packing goes from tallest to shortest, so every shelf's height is set by its first
        // and tallest part.
        foreach (LaserPart p in fit.OrderByDescending(x => x.H).ThenByDescending(x => x.W))
        {
            LaserShelf sh = null;
            foreach (LaserShelf s in shelves)
            {
                // The first open shelf with room takes the part upright. Failing that, it takes
                // the part turned on its side if that fits the shelf height.
                if (p.H <= s.H + 1e-6 && s.Used + p.W <= W + 1e-6) { sh = s; break; }
                if (p.W <= s.H + 1e-6 && s.Used + p.H <= W + 1e-6 && p.W <= H)   // уложили на бок
                { LaserGeo.Rotate(p); sh = s; break; }
            }
            // With no open shelf fitting, a new shelf opens on the first sheet with enough height
            // left; Top moves down by the part height plus gap.
            if (sh == null)
                foreach (LaserSheet s in job.Sheets)
                    if (s.Top + p.H <= H + 1e-6)
                    {
                        sh = new LaserShelf { Sheet = s, Y = s.Top, H = p.H };
                        s.Top += p.H + gap;
                        shelves.Add(sh);
                        break;
                    }
            // Otherwise a new sheet is started, numbered from 1, with the shelf at its top.
            if (sh == null)
            {
                LaserSheet s = new() { Index = job.Sheets.Count + 1 };
                job.Sheets.Add(s);
                sh = new LaserShelf { Sheet = s, Y = 0, H = p.H };
                s.Top = p.H + gap;
                shelves.Add(sh);
            }
            // Positions include the bed margin. Used moves right by the part width plus gap for
            // the next part on the shelf.
            p.X = o.Margin + sh.Used;
            p.Y = o.Margin + sh.Y;
            sh.Used += p.W + gap;
            p.Sheet = sh.Sheet.Index;
            sh.Sheet.Parts.Add(p);
        }
    }

    // ------------------------------------------------------------ гравировка
    private static void Label(LaserPart p)
    {
        // The full label adds " · level" unless the level is missing or "—". It is tried first;
        // the bare code is the shorter fallback.
        string fullLabel = p.Code + (p.Level != null && p.Level != "—" ? " · " + p.Level : "");
        var loops = p.Loops;

        foreach (string label in fullLabel == p.Code ? new[] { fullLabel } : new[] { fullLabel, p.Code })
            foreach (double h in new[] { 3.0, 2.2, 1.6, 1.2 })
            {
                // Text runs vertically when the part is more than 15% taller than wide.
                bool rotated = p.H > p.W * 1.15;
                // The text box is estimated from character count. A 9-character label at h = 3 is
                // 0.62·3·9 + 1.2 = 17.94 mm wide and 3.9 mm tall.
                double sw = 0.62 * h * label.Length + h * 0.4, sh = 1.3 * h;
                double rw = (rotated ? sh : sw) / 2, rh = (rotated ? sw : sh) / 2;
                if (2 * rw > p.W - 1 || 2 * rh > p.H - 1) continue;

                double best = -1;
                LaserPt at = default;
                // A 25×25 grid of interior points is tested; only points where the text box avoids
                // loops and engraved lines are scored.
                for (int xi = 1; xi < 26; xi++)
                    for (int yi = 1; yi < 26; yi++)
                    {
                        double x = p.W * xi / 26, y = p.H * yi / 26;
                        if (!LaserGeo.RectFree(loops, p.Lines, x, y, rw, rh)) continue;
                        // The score favours distance from the outlines and takes off 0.02 per mm
                        // of Manhattan distance from the part's centre. Scores of -1 or less are
                        // never taken, and a best below 0 counts as no place.
                        double score = LaserGeo.Clearance(loops, x, y) - 0.02 * (Math.Abs(x - p.W / 2) + Math.Abs(y - p.H / 2));
                        if (score > best) { best = score; at = new LaserPt(x, y); }
                    }
                if (best < 0) continue;
                p.Texts.Add(new LaserText { At = at, H = h, S = label, Angle = rotated ? 90 : 0 });
                // The first label and size that find a place win; if none does, the part gets no
                // text.
                return;
            }
    }

    // =============================================================== вывод
    public static string Write(Document doc, LaserJob job)
    {
        LaserOptions o = job.Options;
        // Each scale and thickness pair gets its own subfolder, so different settings never
        // overwrite each other.
        string folder = Path.Combine(Kit.OutFolder(doc, "Макет для лазера"),
            Kit.Safe("М 1-" + o.Scale + ", " + LaserFeature.Mm(o.Thick) + " мм"));
        Directory.CreateDirectory(folder);
        // Old sheet files are deleted first, so a run with fewer sheets leaves no stale ones; a
        // file that cannot be deleted is left in place.
        foreach (string p in Directory.GetFiles(folder, "Лист *.dxf"))
            try { File.Delete(p); } catch { }
        foreach (string p in Directory.GetFiles(folder, "Лист *.svg"))
            try { File.Delete(p); } catch { }

        string size = o.BedW.ToString("0", Inv) + "x" + o.BedH.ToString("0", Inv);
        foreach (LaserSheet s in job.Sheets)
        {
            // Sheet files are named by two-digit index and bed size, e.g. "Лист 01 (600x400)".
            string name = "Лист " + s.Index.ToString("00") + " (" + size + ")";
            WriteDxf(Path.Combine(folder, name + ".dxf"), s, o);
            WriteSvg(Path.Combine(folder, name + ".svg"), s, job);
        }
        // A failed PNG becomes a note, and because WriteList runs afterwards, the note appears in
        // Детали.txt.
        try { LaserDraw.Overview(Path.Combine(folder, "Раскладка.png"), job); }
        catch (Exception ex) { job.Notes.Add("Превью раскладки не сохранилось: " + ex.Message); }
        WriteList(Path.Combine(folder, "Детали.txt"), job);
        return folder;
    }

    private static Encoding Cp1251()
    {
        // Code page 1251 needs the code-pages provider on .NET Core; registering it is harmless
        // where the encoding already exists.
        try { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); } catch { }
        // ASCII is the last fallback, in which case non-Latin letters in text would not survive.
        try { return Encoding.GetEncoding(1251); } catch { return Encoding.ASCII; }
    }

    private static void WriteDxf(string path, LaserSheet sh, LaserOptions o)
    {
        var sb = new System.Text.StringBuilder();
        // Each DXF pair is a group code padded to three characters and a value, each on its own
        // CRLF line. N writes numbers with up to four decimals in the invariant culture.
        void G(int code, string v) => sb.Append(code.ToString().PadLeft(3)).Append("\r\n").Append(v).Append("\r\n");
        void N(int code, double v) => G(code, v.ToString("0.####", Inv));

        // ---- шапка, чтобы лазерные SW открывали без вопросов
        G(0, "SECTION"); G(2, "HEADER");
        // AC1009 marks the file as R12, and ANSI_1251 matches the encoding used by
        // File.WriteAllText below.
        G(9, "$ACADVER"); G(1, "AC1009");
        G(9, "$DWGCODEPAGE"); G(3, "ANSI_1251");
        G(9, "$INSBASE"); N(10, 0); N(20, 0); N(30, 0);
        G(9, "$EXTMIN"); N(10, 0); N(20, 0); N(30, 0);
        G(9, "$EXTMAX"); N(10, o.BedW); N(20, o.BedH); N(30, 0);
        G(9, "$LIMMIN"); N(10, 0); N(20, 0);
        G(9, "$LIMMAX"); N(10, o.BedW); N(20, o.BedH);
        G(0, "ENDSEC");

        // ---- таблицы: типы линий, слои, стиль
        G(0, "SECTION"); G(2, "TABLES");

        G(0, "TABLE"); G(2, "LTYPE"); G(70, "1");
        G(0, "LTYPE"); G(2, "CONTINUOUS"); G(70, "0");
        G(3, "Solid line"); G(72, "65"); G(73, "0"); N(40, 0);
        G(0, "ENDTAB");

        // Three layers: 0, CUT with colour 1 (red) and ENGRAVE with colour 5 (blue). Cutters can
        // then tell cut from engrave by layer or colour.
        G(0, "TABLE"); G(2, "LAYER"); G(70, "3");
        G(0, "LAYER"); G(2, "0"); G(70, "0"); G(62, "7"); G(6, "CONTINUOUS");
        G(0, "LAYER"); G(2, "CUT"); G(70, "0"); G(62, "1"); G(6, "CONTINUOUS");
        G(0, "LAYER"); G(2, "ENGRAVE"); G(70, "0"); G(62, "5"); G(6, "CONTINUOUS");
        G(0, "ENDTAB");

        G(0, "TABLE"); G(2, "STYLE"); G(70, "1");
        G(0, "STYLE"); G(2, "STANDARD"); G(70, "0");
        N(40, 0); N(41, 1); N(50, 0); G(71, "0"); N(42, 2.5);
        G(3, "txt"); G(4, "");
        G(0, "ENDTAB");

        G(0, "ENDSEC");

        // ------------------------------------------------------ геометрия
        G(0, "SECTION"); G(2, "ENTITIES");

        foreach (LaserPart p in sh.Parts)
        {
            foreach (List<LaserPt> loop in p.Loops)
            {
                // Each loop is an old-style POLYLINE with flag 70 = 1 (closed), and 66 = 1 says
                // VERTEX records follow until SEQEND.
                G(0, "POLYLINE"); G(8, "CUT");
                G(66, "1"); N(10, 0); N(20, 0); N(30, 0);
                G(70, "1");
                // Part-local points are moved by the part's sheet position. DXF Y points up, so
                // unlike SVG there is no flip.
                foreach (LaserPt q in loop) { G(0, "VERTEX"); G(8, "CUT"); N(10, p.X + q.X); N(20, p.Y + q.Y); N(30, 0); }
                G(0, "SEQEND"); G(8, "CUT");
            }
            foreach ((LaserPt A, LaserPt B) in p.Lines)
            {
                G(0, "LINE"); G(8, "ENGRAVE");
                N(10, p.X + A.X); N(20, p.Y + A.Y); N(30, 0);
                N(11, p.X + B.X); N(21, p.Y + B.Y); N(31, 0);
            }
            foreach (LaserText t in p.Texts)
            {
                double x = p.X + t.At.X, y = p.Y + t.At.Y;
                G(0, "TEXT"); G(8, "ENGRAVE");
                N(10, x); N(20, y); N(30, 0);
                N(40, t.H); G(1, t.S); N(50, t.Angle);
                // With non-default justification, DXF places text at the second point (11/21), so
                // both points are set to the same spot.
                G(72, "1"); G(73, "2");            // центр прямоугольника
                N(11, x); N(21, y); N(31, 0);
            }
        }

        G(0, "ENDSEC"); G(0, "EOF");

        File.WriteAllText(path, sb.ToString(), Cp1251());
    }

    private static void WriteSvg(string path, LaserSheet sh, LaserJob job)
    {
        LaserOptions o = job.Options;
        string F(double v) => v.ToString("0.###", Inv);
        double W = o.BedW, H = o.BedH;

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        // The viewBox starts at y = -16 to leave a 16 mm strip above the bed for the caption; the
        // bed itself spans 0..H.
        sb.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{F(W)}mm\" height=\"{F(H + 16)}mm\" viewBox=\"0 -16 {F(W)} {F(H + 16)}\">");
        sb.AppendLine($"<rect x=\"0\" y=\"-16\" width=\"{F(W)}\" height=\"{F(H + 16)}\" fill=\"#F5F5F7\"/>");
        sb.AppendLine($"<rect x=\"0\" y=\"0\" width=\"{F(W)}\" height=\"{F(H)}\" fill=\"#FFFFFF\" stroke=\"#C7C7CC\" stroke-width=\"0.4\"/>");
        sb.AppendLine($"<text x=\"2\" y=\"-6\" font-family=\"Segoe UI, Arial, sans-serif\" font-size=\"5.5\" fill=\"#1D1D1F\">{Xml(job.Project)} · лист {sh.Index} из {job.Sheets.Count} · стол {F(W)} × {F(H)} мм · М 1:{o.Scale} · материал {LaserFeature.Mm(o.Thick)} мм · деталей {sh.Parts.Count}</text>");

        foreach (LaserPart p in sh.Parts)
        {
            var shape = new System.Text.StringBuilder();
            foreach (List<LaserPt> loop in p.Loops)
            {
                for (int i = 0; i < loop.Count; i++)
                    shape.Append(i == 0 ? "M" : "L").Append(F(p.X + loop[i].X)).Append(' ').Append(F(H - p.Y - loop[i].Y)).Append(' ');
                shape.Append("Z ");
            }
            // The even-odd fill rule shows holes and slots as empty, whatever their winding
            // direction.
            sb.AppendLine($"<path d=\"{shape.ToString().Trim()}\" fill=\"#FBEAE8\" fill-rule=\"evenodd\" stroke=\"#D7261E\" stroke-width=\"0.25\"/>");
            foreach ((LaserPt A, LaserPt B) in p.Lines)
                sb.AppendLine($"<line x1=\"{F(p.X + A.X)}\" y1=\"{F(H - p.Y - A.Y)}\" x2=\"{F(p.X + B.X)}\" y2=\"{F(H - p.Y - B.Y)}\" stroke=\"#1F5FD1\" stroke-width=\"0.2\"/>");
            foreach (LaserText t in p.Texts)
            {
                double x = p.X + t.At.X, y = H - p.Y - t.At.Y;
                // Because Y is flipped, the angle is negated to keep the same visual rotation as
                // in the DXF.
                sb.AppendLine($"<text x=\"{F(x)}\" y=\"{F(y)}\" font-family=\"Segoe UI, Arial, sans-serif\" font-size=\"{F(t.H)}\" fill=\"#1F5FD1\" text-anchor=\"middle\" dominant-baseline=\"central\" transform=\"rotate({F(-t.Angle)} {F(x)} {F(y)})\">{Xml(t.S)}</text>");
            }
        }
        sb.AppendLine("</svg>");
        // UTF-8 is written without a byte-order mark, to match the XML declaration.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// &amp; is replaced first, so the &amp; of later entities is not escaped twice; null becomes
    /// an empty string.
    /// </summary>
    private static string Xml(string s) => (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    private static void WriteList(string path, LaserJob job)
    {
        // Cut keeps fixed-width columns: longer text is cut to n-1 characters plus "…", shorter
        // text is padded with spaces.
        string Cut(string s, int n) => s.Length > n ? s.Substring(0, n - 1) + "…" : s.PadRight(n);
        LaserOptions o = job.Options;
        var sb = new StringBuilder();

        sb.AppendLine("МАКЕТ ДЛЯ ЛАЗЕРНОЙ РЕЗКИ — " + job.Project).AppendLine($"Масштаб 1:{o.Scale} · материал {LaserFeature.Mm(o.Thick)} мм · стол {LaserFeature.Mm(o.BedW)} × {LaserFeature.Mm(o.BedH)} мм · деталей {job.Parts.Count} · листов {job.Sheets.Count}");
        sb.Append("Выгружено ");
        DateTime now = DateTime.Now;
        sb.AppendLine(now.ToString("dd.MM.yyyy HH:mm") + ". DXF R12, единицы — миллиметры. Слои: CUT — резка (красный), ENGRAVE — гравировка (синий).").AppendLine($"Зазор между деталями {LaserFeature.Mm(o.Gap)} мм, поле стола {LaserFeature.Mm(o.Margin)} мм.");
        if (o.Joints)
            sb.AppendLine("Замки: в углах — вырезы на одной стене и шипы на другой на толщину материала; у Т-примыканий — шипы и пазы в основной стене.");
        if (o.Overlap)
            sb.AppendLine("Стены укорочены сверху на толщину материала: плита следующего этажа ложится на стены.");
        if (o.Engrave)
            sb.AppendLine("Гравировка: номер детали и этаж; на плитах — оси стен этого этажа с номерами стен.");

        sb.AppendLine().AppendLine(Cut("Деталь", 8) + Cut("Что", 40) + Cut("Этаж", 18) + Cut("На листе, мм", 18) + Cut("В натуре, м", 17) + "Лист");
        sb.AppendLine(new string('─', 105));
        int last = 0;
        foreach (LaserPart p in job.Parts)
        {
            // A blank line separates groups, which relies on the group sort done at the end of
            // Build.
            if (last != 0 && p.Group != last) sb.AppendLine();
            last = p.Group;
            // Sizes use the Russian culture with a decimal comma. Sizes on the sheet have one
            // decimal and real sizes in metres two.
            sb.AppendLine(Cut(p.Code, 8) + Cut(p.Element, 40) + Cut(p.Level ?? "—", 18)
                + Cut(p.W.ToString("0.0", RevitHelpers.RuCulture) + " × " + p.H.ToString("0.0", RevitHelpers.RuCulture), 18)
                + Cut(p.RealW.ToString("0.00", RevitHelpers.RuCulture) + " × " + p.RealH.ToString("0.00", RevitHelpers.RuCulture), 17)
                + p.Sheet.ToString("00") + (p.Rotated ? "  (повёрнута)" : ""));
        }

        if (job.Skipped.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("НЕ ВОШЛИ В РАСКЛАДКУ (" + job.Skipped.Count + "):");
            foreach (string s in job.Skipped) sb.AppendLine("  · " + s);
        }
        if (job.Notes.Count > 0)
        {
            sb.AppendLine();
            foreach (string s in job.Notes) sb.AppendLine(s);
        }
        sb.AppendLine();
        sb.AppendLine("СБОРКА: плиты по этажам снизу вверх; стены ставятся по гравированным осям на плите своего этажа; номера на деталях — с лицевой стороны.");

        // UTF-8 with a byte-order mark helps Windows text editors detect the Cyrillic text.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }
}
