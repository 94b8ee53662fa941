/*
 * Builds a plan graph for one level from a Revit model and routes through it from an entrance.
 * Build turns each placed room on the level into a node with an outline and a centre point, then
 * adds links from doors of the last phase and, optionally, weak links from shared walls and wall
 * openings. AddLink keeps at most one link per room pair. After AutoEntrance or a caller picks an
 * entrance, Solve fills the per-node arrays with Dijkstra distances, breadth-first hop counts and
 * per-link usage, which Path, Routes and Unreached then read.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using PelvaLix.Tools;

namespace PelvaLix.Presentation;

// ====================================================================== //
//  ОСНОВА РАСЧЁТА — ГРАФ ПЛАНИРОВКИ
//
//  Единица графа — ПОМЕЩЕНИЕ (комната на выбранном уровне).
//     * границы помещений (GetBoundarySegments) дают полигон комнаты;
//     * двери последней стадии связывают комнаты по обеим сторонам;
//       двери на улицу отмечают вход;
//     * без дверей: общие стены и проёмы в стенах (слабые связи).
//  Алгоритм обхода — Дейкстра от входа; нагрузка связи — число
//  маршрутов, проходящих через неё.
// ====================================================================== //

internal sealed class DiaGraph
{
    public readonly List<DiaNode> Nodes = new();
    public readonly List<DiaLink> Links = new();
    public Document Doc;
    public Level Level;
    public Phase Phase;
    public double Z;
    /// <summary>
    /// Stays -1 until Solve is given an entrance; Dist, Prev, PrevLink and Hops stay null until
    /// Solve runs and then hold one entry per node, indexed like Nodes.
    /// </summary>
    public int Entrance = -1;
    public int MaxHop;
    public int MaxUses;
    public double[]? Dist;
    public int[]? Prev;
    public DiaLink?[]? PrevLink;
    public int[]? Hops;

    public int DoorLinks => Links.Count(l => l.Door);
    public int WeakLinks => Links.Count(l => !l.Door);
    public double TotalM2 => Nodes.Sum(n => n.AreaM2);
    /// <summary>
    /// Counts reached non-entrance nodes, i.e. nodes that have a parent in the shortest-path tree.
    /// </summary>
    public int Routes => Prev == null ? 0 : Enumerable.Range(0, Nodes.Count).Count(i => i != Entrance && Prev[i] >= 0);
    public int Unreached => Hops == null ? 0 : Hops.Count(h => h < 0);

    public static readonly string[] ZoneNames = { "Вход", "Общая зона", "Приватная зона", "Служебная зона", "Прочее" };
    public static readonly string[] ZoneHex =
        { "CDB28A", "E0A27E", "93A9BE", "A7B99B", "C9C3BA" };

    /// <summary>Зона — по подстроке имени; первое совпавшее правило.</summary>
    public static int Classify(string? name)
    {
        // The 'ё' to 'е' swap lets both spellings match the same rules.
        string n = (name ?? "").ToLowerInvariant().Replace('ё', 'е').Trim();
        if (n == "су" || n.StartsWith("су ")
            || n.Has("сануз", "с/у", "с.у.", "ванн", "туалет", "уборн", "душев", "wc",
                     "гардероб", "кладов", "постироч", "прачеч", "бойлер", "котель", "технич", "хозяйств"))
            return 3;
        if (n.Has("вход", "прихож", "холл", "тамбур", "коридор", "лестн")) return 0;
        if (n.Has("гостин", "кухн", "столов", "зал", "салон", "лаунж")) return 1;
        if (n.Has("спальн", "кабинет", "детск", "гостев", "библиот")) return 2;
        return 4;
    }

    public static string RoomName(Room r)
    {
        string? n = null;
        // Any exception while reading the parameter is swallowed, so a failing read, like a blank
        // name, yields the placeholder name.
        try { n = r.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString(); } catch { }
        return string.IsNullOrWhiteSpace(n) ? "Помещение" : n.Trim();
    }

    /// <summary>Все размещённые помещения модели (Unplaced/Redundant без площади).</summary>
    public static List<Room> PlacedRooms(Document doc) =>
        new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType().OfType<Room>()
            .Where(r => r.Area > 1e-6 && r.Location != null).ToList();

    /// <summary>Уровни, на которых есть помещения, по высоте (от низу к верху).</summary>
    public static List<(Level Level, int Rooms)> LevelsWithRooms(Document doc) =>
        PlacedRooms(doc).GroupBy(r => r.LevelId.IdValue())
            .Select(g => (doc.GetElement(g.First().LevelId) as Level, g.Count()))
            .Where(x => x.Item1 != null).OrderBy(x => x.Item1!.ProjectElevation).ToList()!;

    /// <summary>Последняя стадия модели.</summary>
    public static Phase? LastPhase(Document doc)
    {
        // Takes the phase at the highest index of doc.Phases; an empty list or an exception gives
        // null.
        try { return doc.Phases.Size > 0 ? doc.Phases[doc.Phases.Size - 1] : null; }
        catch { return null; }
    }

    private static Room? SafeRoom(Func<Room?> get) { try { return get(); } catch { return null; } }
    private static XYZ Flat(XYZ p, double z) => new(p.X, p.Y, z);
    private static double D2(XYZ a, XYZ b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>Граф на выбранном уровне: помещения — узлы, двери — связи.
    /// weak — учитывать переходы без дверей (общие стены, проёмы).</summary>
    public static DiaGraph Build(Document doc, Level level, bool weak)
    {
        // Z is the level elevation; every point stored in the graph is flattened to it, so all
        // distances are measured in plan.
        var g = new DiaGraph { Doc = doc, Level = level, Z = level.ProjectElevation };
        g.Phase = LastPhase(doc);
        var bo = new SpatialElementBoundaryOptions
        { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };

        // Sorting by number and then by name fixes node order, so node indices, and the
        // lowest-index tie-break in Solve, stay the same between builds of an unchanged model.
        var rooms = PlacedRooms(doc)
            .Where(r => r.LevelId == level.Id)
            .OrderBy(r => r.Number ?? "", new NaturalComparer())
            .ThenBy(RoomName)
            .ToList();
        var index = new Dictionary<long, int>();
        // Returns -1 both for null and for rooms that are not nodes of this graph, such as rooms
        // on another level.
        int IndexOf(Room? room) =>
            room != null && index.TryGetValue(room.Id.IdValue(), out var idx) ? idx : -1;
        // сегменты границ с номером узла — для связей через общую стену
        var segs = new List<(int node, BoundarySegment seg)>();

        foreach (var r in rooms)
        {
            var n = new DiaNode
            {
                Room = r, Name = RoomName(r), Number = r.Number,
                AreaM2 = r.Area * 0.09290304,
            };
            n.Zone = Classify(n.Name);

            IList<IList<BoundarySegment>>? bnd = null;
            try { bnd = r.GetBoundarySegments(bo); } catch { }
            List<XYZ>? outline = null;
            double best = 0;
            if (bnd != null)
                foreach (var loop in bnd)
                {
                    var curves = new List<Curve>();
                    var pts = new List<XYZ>();
                    foreach (var bs in loop)
                    {
                        Curve? c = null; try { c = bs.GetCurve(); } catch { }
                        if (c == null) continue;
                        curves.Add(c);
                        var tp = c.Tessellate();
                        // The last tessellation point of each curve is skipped because it repeats
                        // the first point of the next curve in the loop.
                        for (int i = 0; i < tp.Count - 1; i++) pts.Add(Flat(tp[i], g.Z));
                        segs.Add((g.Nodes.Count, bs));
                    }
                    if (curves.Count > 0) n.Loops.Add(curves);
                    double a = Math.Abs(SignedArea(pts));
                    // The loop with the largest absolute area becomes the outline, so an inner
                    // loop around a column does not replace the outer boundary.
                    if (a > best) { best = a; outline = pts; }
                }
            n.Outline = outline ?? new List<XYZ>();
            n.C = Centroid(n.Outline, r, g.Z);

            index[r.Id.IdValue()] = g.Nodes.Count;
            g.Nodes.Add(n);
        }

        // --- связи из дверей текущей стадии ---
        foreach (var d in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Doors)
            .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
        {
            var a = g.Phase == null ? SafeRoom(() => d.FromRoom)
                                : SafeRoom(() => d.get_FromRoom(g.Phase));
            var b = g.Phase == null ? SafeRoom(() => d.ToRoom)
                                : SafeRoom(() => d.get_ToRoom(g.Phase));
            int ia = IndexOf(a), ib = IndexOf(b);
            // A door whose two sides are both outside this graph is skipped.
            if (ia < 0 && ib < 0) continue;               // дверь не на ту комнату
            var at = RevitHelpers.PointOf(d);
            if (at == null) continue;
            at = Flat(at, g.Z);
            // A door whose both sides are the same room adds nothing.
            if (ia >= 0 && ib >= 0) { if (ia != ib) g.AddLink(ia, ib, at, true); }
            else if ((ia >= 0 ? b : a) == null)
            {
                int k = ia >= 0 ? ia : ib;               // дверь на улицу: вход
                // Only the first exterior door found is kept for a node.
                if (g.Nodes[k].ExteriorDoor == null) g.Nodes[k].ExteriorDoor = at;
            }
        }

        // --- слабые связи: общие стены и проёмы ---
        if (weak)
        {
            // общие границы помещений: соседство через стену
            var walls = new ElementId(BuiltInCategory.OST_Walls);
            // Boundary segments are grouped by their wall element id, so only segments hosted by
            // the same wall are compared.
            var hosts = new Dictionary<long, List<(int node, Curve curve)>>();
            foreach (var (ni, bs) in segs)
            {
                if (bs.ElementId == ElementId.InvalidElementId) continue;
                var e = g.Doc.GetElement(bs.ElementId);
                if (e?.Category == null || e.Category.Id != walls) continue;
                Curve? c = null; try { c = bs.GetCurve(); } catch { }
                if (c == null) continue;
                long hid = bs.ElementId.IdValue();
                if (!hosts.TryGetValue(hid, out var lst)) hosts[hid] = lst = new List<(int, Curve)>();
                lst.Add((ni, c));
            }
            foreach (var lst in hosts.Values)
                for (int i = 0; i < lst.Count; i++)
                    for (int j = i + 1; j < lst.Count; j++)
                    {
                        if (lst[i].node == lst[j].node) continue;     // то же помещение
                        // The midpoint of one segment is projected onto the other; if the two lie
                        // more than 1.5 model units apart they are treated as different faces of
                        // the wall rather than opposite sides of it.
                        var m = lst[j].curve.Evaluate(0.5, true);
                        var res = lst[i].curve.Project(m);
                        var ref0 = res?.XYZPoint ?? m;
                        if (D2(m, ref0) > 1.5) continue;              // не общая стена
                        // The link point lies halfway between the midpoint and its projection,
                        // inside the wall.
                        g.AddLink(lst[i].node, lst[j].node, Flat((m + ref0) / 2, g.Z), false);
                    }

            // проёмы в стенах уровня: точки в 60 см от стены с каждой
            // стороны — помещения по обе стороны проёма
            foreach (var op in new FilteredElementCollector(doc).OfClass(typeof(Opening)).Cast<Opening>())
            {
                try
                {
                    if (op.Host is not Wall wall || wall.LevelId != level.Id) continue;
                    if (wall.Location is not LocationCurve lc || !op.IsRectBoundary) continue;
                    var rect = op.BoundaryRect;
                    var mid = (rect[0] + rect[1]) / 2;
                    // The wall direction is taken at the parameter nearest the opening midpoint,
                    // and its plan normal points across the wall.
                    var dir = lc.Curve.ComputeDerivatives(lc.Curve.Project(mid).Parameter, false).BasisX;
                    var nrm = new XYZ(-dir.Y, dir.X, 0);
                    if (nrm.GetLength() < 1e-9) continue;
                    nrm = nrm.Normalize();
                    // The probe distance is half the wall width plus 0.6, so each probe lands just
                    // beyond the wall face.
                    double off = wall.Width / 2 + 0.6;
                    var side1 = SafeRoom(() => doc.GetRoomAtPoint(
                        new XYZ(mid.X + nrm.X * off, mid.Y + nrm.Y * off, g.Z + 1.5), g.Phase));
                    var side2 = SafeRoom(() => doc.GetRoomAtPoint(
                        new XYZ(mid.X - nrm.X * off, mid.Y - nrm.Y * off, g.Z + 1.5), g.Phase));
                    int ia = IndexOf(side1), ib = IndexOf(side2);
                    if (ia >= 0 && ib >= 0 && ia != ib) g.AddLink(ia, ib, Flat(mid, g.Z), false);
                }
                catch { }
            }
        }

        // Degrees are counted only after all links exist, because AddLink may have merged
        // duplicates.
        foreach (var l in g.Links) { g.Nodes[l.A].Degree++; g.Nodes[l.B].Degree++; }
        return g;
    }

    private void AddLink(int a, int b, XYZ at, bool door)
    {
        // Ordering the pair as a<b makes (a,b) and (b,a) the same key for the lookup below.
        if (a > b) (a, b) = (b, a);
        // Length runs centre to link point to centre, so a door far from both centres makes a
        // longer link.
        double len = D2(Nodes[a].C, at) + D2(at, Nodes[b].C);
        var exist = Links.FirstOrDefault(l => l.A == a && l.B == b);
        if (exist == null)
        {
            Links.Add(new DiaLink { A = a, B = b, At = at, Door = door, Len = len });
            return;
        }
        // одна связь на пару помещений: дверь важнее перехода без двери,
        // при равном виде — более короткий путь
        if (door && !exist.Door || (door == exist.Door && len < exist.Len))
        { exist.At = at; exist.Door = door; exist.Len = len; }
    }

    /// <summary>Вход по эвристике: имя (прихожая/вход/тамбур, холл, коридор),
    /// дверь на улицу, затем число связей и площадь.</summary>
    public int AutoEntrance()
    {
        // Returns -1 when there are no nodes.
        int best = -1; double bestScore = double.MinValue;
        for (int i = 0; i < Nodes.Count; i++)
        {
            string n = Nodes[i].Name.ToLowerInvariant();
            double s = 0;
            if (n.Has("прихож", "вход", "тамбур")) s += 10;
            else if (n.Has("холл")) s += 8;
            else if (n.Has("коридор")) s += 4;
            if (Nodes[i].ExteriorDoor != null) s += 6;
            // Degree and area only break ties: "Прихожая" with an exterior door, 3 links and 8 m²
            // scores 10+6+0.3+0.008=16.308, above a hall with 5 links and 20 m² at
            // 8+0.5+0.02=8.52.
            s += Nodes[i].Degree * 0.1 + Nodes[i].AreaM2 * 0.001;
            if (s > bestScore) { bestScore = s; best = i; }
        }
        return best;
    }

    // ----------------------------------------------------------------- СХЕМА РАСЧЁТА
    public void Solve(int e)
    {
        int n = Nodes.Count;
        Entrance = e;
        Dist = Enumerable.Repeat(double.PositiveInfinity, n).ToArray();
        Prev = Enumerable.Repeat(-1, n).ToArray();
        PrevLink = new DiaLink?[n];
        Hops = Enumerable.Repeat(-1, n).ToArray();
        MaxHop = 0; MaxUses = 0;
        // State is reset before the range check, so an invalid entrance leaves every node
        // unreached and every link unused.
        foreach (var l in Links) { l.Uses = 0; l.Tree = false; }
        if (e < 0 || e >= n) return;

        var adj = new List<DiaLink>[n];
        for (int i = 0; i < n; i++) adj[i] = new List<DiaLink>();
        foreach (var l in Links) { adj[l.A].Add(l); adj[l.B].Add(l); }

        // Дейкстра по длине связей (центр — точка связи — центр)
        Dist[e] = 0;
        var done = new bool[n];
        // A simple O(n²) selection finds the closest unfinished node; ties go to the lowest index,
        // and unreachable nodes end the loop early.
        for (int it = 0; it < n; it++)
        {
            int u = -1;
            for (int i = 0; i < n; i++)
                if (!done[i] && !double.IsInfinity(Dist[i]) && (u < 0 || Dist[i] < Dist[u])) u = i;
            if (u < 0) break;
            done[u] = true;
            foreach (var l in adj[u])
            {
                int v = l.Other(u);
                double nd = Dist[u] + l.Len;
                // The 1e-9 tolerance keeps the first parent found when two routes are equally
                // long.
                if (nd < Dist[v] - 1e-9) { Dist[v] = nd; Prev[v] = u; PrevLink[v] = l; }
            }
        }

        // обход в ширину: минимум переходов
        Hops[e] = 0;
        var q = new Queue<int>(); q.Enqueue(e);
        while (q.Count > 0)
        {
            int u = q.Dequeue();
            foreach (var l in adj[u])
            {
                int v = l.Other(u);
                if (Hops[v] < 0) { Hops[v] = Hops[u] + 1; q.Enqueue(v); }
            }
        }
        MaxHop = Hops.Max() < 0 ? 0 : Hops.Max();

        // нагрузка рёбер дерева
        for (int v = 0; v < n; v++)
        {
            if (v == e || Prev[v] < 0) continue;
            for (int c = v; c != e && Prev[c] >= 0; c = Prev[c])
            { PrevLink[c]!.Uses++; PrevLink[c]!.Tree = true; }
        }
        MaxUses = Links.Count == 0 ? 0 : Links.Max(l => l.Uses);
    }

    /// <summary>Маршрут от входа до помещения (включительно), или пусто.</summary>
    public List<int> Path(int v)
    {
        var res = new List<int>();
        // Unreached nodes and calls made before Solve return an empty list; the entrance alone
        // gives a one-element route.
        if (Prev == null || v < 0 || (v != Entrance && Prev[v] < 0)) return res;
        // The guard caps the walk at the node count plus one steps.
        for (int c = v, guard = 0; c >= 0 && guard <= Nodes.Count; guard++)
        { res.Add(c); c = c == Entrance ? -1 : Prev[c]; }
        // The walk collects nodes from the target back to the entrance, so reversing gives
        // entrance-first order.
        res.Reverse(); return res;
    }

    // ----------------------------------------------------------------- ПОЛИГОН
    private static double SignedArea(List<XYZ> pts)
    {
        // Shoelace formula over the closed polygon; the sign follows winding, which is why callers
        // take the absolute value.
        double a = 0;
        for (int i = 0; i < pts.Count; i++)
        {
            var p = pts[i]; var q = pts[(i + 1) % pts.Count];
            a += p.X * q.Y - q.X * p.Y;
        }
        return a / 2;
    }

    private static XYZ Centroid(List<XYZ> pts, Room r, double z)
    {
        // Area-weighted polygon centroid; fewer than three points or a near-zero area goes
        // straight to the fallbacks.
        if (pts.Count >= 3)
        {
            // сдвиг к первой точке — меньше потеря точности на больших координатах
            double ox = pts[0].X, oy = pts[0].Y;
            double a = 0, cx = 0, cy = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                double x1 = pts[i].X - ox, y1 = pts[i].Y - oy;
                double x2 = pts[(i + 1) % pts.Count].X - ox,
                       y2 = pts[(i + 1) % pts.Count].Y - oy;
                double f = x1 * y2 - x2 * y1; a += f;
                cx += (x1 + x2) * f; cy += (y1 + y2) * f;
            }
            if (Math.Abs(a) > 1e-9)
            {
                a *= 0.5; var c = new XYZ(ox + cx / (6 * a), oy + cy / (6 * a), z);
                // The centroid of an L or U shaped room can fall outside it, so it is used only if
                // the polygon contains it; otherwise the room location point, then the vertex
                // average, then the origin at height z.
                if (Inside(pts, c)) return c;
            }
        }
        var lp = (r.Location as LocationPoint)?.Point;
        return lp != null ? new XYZ(lp.X, lp.Y, z)
             : pts.Count > 0 ? new XYZ(pts.Average(p => p.X), pts.Average(p => p.Y), z)
             : new XYZ(0, 0, z);
    }

    private static bool Inside(List<XYZ> poly, XYZ p)
    {
        bool inside = false;
        // Even-odd ray casting: each edge crossed by a horizontal ray to the right of p flips the
        // result; the first condition excludes horizontal edges, so the division never divides by
        // zero.
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            var pi = poly[i]; var pj = poly[j];
            if ((pi.Y > p.Y) != (pj.Y > p.Y) &&
                p.X < (pj.X - pi.X) * (p.Y - pi.Y) / (pj.Y - pi.Y) + pi.X)
                inside = !inside;
        }
        return inside;
    }
}
