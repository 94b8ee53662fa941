/*
 * Builds a Revit presentation of how people move through one floor, from an entrance room through
 * doors to every other room. Plans picks candidate floor plans and Run shows a dialog whose
 * preview is recomputed from a shared DiaGraph whenever the plan, entrance or pass-through option
 * changes. Make then rebuilds and solves the graph, fits the result to a sheet, duplicates the
 * plan into one or two views, and paints routes, privacy fills and legends through a DiaPaint
 * inside one transaction. The drawing helpers read the graph's Prev, PrevLink, Dist, Hops and use
 * counts, so the graph must be solved first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelvaLix.Tools;
using PelvaLix.UI;

namespace PelvaLix.Presentation
{
    // Переходы и маршруты.
    // Путь — цепочка центров помещений через центры дверей.
    // Толщина и цвет линии = сколько маршрутов через неё.
    internal static partial class FlowsFeature
    {
        /// <summary>
        /// Tried from smallest to largest by Snap, which returns on the first fit, so the most
        /// detailed scale that fits the sheet wins.
        /// </summary>
        private static readonly int[] Scales = new[] { 50, 75, 100, 150, 200, 250, 300, 400, 500, 750, 1000 };

        /// <summary>
        /// Paper millimetres added beside the plan for the legend column and above it for the two
        /// title lines; Canvas and Sheet add them to the plan's own paper size.
        /// </summary>
        private const double LegendMm = 64, TitleMm = 22;

        private const HorizontalTextAlignment HL = HorizontalTextAlignment.Left, HC = HorizontalTextAlignment.Center;
        private const VerticalTextAlignment VT = VerticalTextAlignment.Top, VM = VerticalTextAlignment.Middle, VB = VerticalTextAlignment.Bottom;

        /// <summary>
        /// Returns non-template floor plans whose level holds rooms, ordered by level elevation,
        /// then by Kit.PlanScore highest first, then by name in natural order.
        /// </summary>
        public static List<ViewPlan> Plans(Document doc)
        {
            // Только уровни, где есть помещения: вид без них — пустой.
            var rooms = DiaGraph.LevelsWithRooms(doc);
            // Level ids are compared as integer values, so a set gives a constant-time membership
            // test per view.
            var levels = new HashSet<long>(rooms.Select(x => RevitHelpers.IdValue(x.Item1.Id)));

            return new FilteredElementCollector(doc)
                .OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .Where(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan
                    && v.GenLevel != null && levels.Contains(RevitHelpers.IdValue(v.GenLevel.Id)))
                .OrderBy(v => v.GenLevel.ProjectElevation)
                .ThenByDescending(v => Kit.PlanScore(v))
                .ThenBy(v => v.Name, new NaturalComparer())
                .ToList();
        }

        // ---------- диалог ----------

        public static void Run(UIApplication app)
        {
            // Dialog flow: pick a plan, preview routes live, then Make builds everything on the
            // primary button; the caller's active view switches to the result.
            var uidoc = app.ActiveUIDocument;
            var doc = uidoc.Document;
            var plans = Plans(doc);
            if (plans.Count == 0)
            {
                RevitHelpers.Report("Нет плана этажа с помещениями.\n\nРасставьте и назовите помещения, поставьте двери между ними — маршруты строятся по дверям.");
                return;
            }

            // Preselects the active view if it is listed; otherwise the first plan on the active
            // view's level, and index 0 when there is none (FindIndex's -1 is clamped by
            // Math.Max).
            int at = plans.FindIndex(v => v.Id == doc.ActiveView?.Id);
            if (at < 0)
            {
                var al = doc.ActiveView?.GenLevel;
                at = al == null ? 0 : Math.Max(0, plans.FindIndex(v => v.GenLevel.Id == al.Id));
            }

            var win = new PrivavexForm("Подача · Схемы", "Потоки и маршруты.",
                "Пути от входа до каждого помещения через двери — на копии плана. Толщина и цвет линии — сколько маршрутов идёт по участку.", 640);
            var planBox = win.AddCombo("План", plans.Select(v => $"{v.Name} — {v.GenLevel.Name}"), at);
            // Filled by Refresh: item 0 is "Auto" and item k is graph node k-1, so every read of
            // this list subtracts one.
            var entrance = win.AddCombo("Откуда начинаются маршруты (вход)", new string[0], 0);
            // Maps to FlowsOptions.Privacy below: item 0 gives 1 (separate view), item 1 gives 2
            // (underlay), item 2 gives 0 (none).
            var privacy = win.AddCombo("План приватности (заливка помещений по числу дверей от входа)",
                new[] { "Отдельным видом рядом", "Подложкой под маршрутами", "Не делать" }, 0);
            var preview = win.AddPreview("Маршруты", 170);
            var weak = win.AddCheck("Проёмы и разделители помещений — тоже проходы", true);
            var sheet = win.AddCheck("Разместить на листе «Подача · Схемы» (если места нет — на новом листе)", true);

            // Shared by the local functions and event handlers; replaced by each Refresh and read
            // by the primary action to resolve the chosen entrance room.
            DiaGraph graph = null;
            // Solves for entrance e and lists every other node by ascending distance, either as
            // the chain of names along Path with metres or as unreachable when Prev is negative;
            // with e below zero the preview is left empty but counts still show.
            void Solve(int e)
            {
                if (graph == null) return;
                graph.Solve(e);
                var lines = new List<string>();
                if (e >= 0)
                    foreach (int i in Enumerable.Range(0, graph.Nodes.Count).Where(i => i != e)
                        .OrderBy(i => graph.Dist[i]))
                    {
                        lines.Add(graph.Prev[i] < 0
                            ? $"{graph.Nodes[i].Name} — нет пути от входа"
                            : string.Join(" → ", graph.Path(i).Select(p => graph.Nodes[p].Name)) + $" · {DiaColor.Meters(graph.Dist[i])} м");
                    }
                PrivavexForm.Fill(preview, lines);
                win.SetStatus($"Помещений {graph.Nodes.Count}, проходов {graph.Links.Count}, маршрутов {graph.Routes}.");
            }
            // Rebuilds the graph for the selected plan's level and pass-through option, then
            // resets the entrance list to Auto, labelling it with the automatically chosen room
            // when one exists.
            void Refresh()
            {
                graph = DiaGraph.Build(doc, plans[Math.Max(0, planBox.SelectedIndex)].GenLevel, weak.IsChecked == true);
                int aut = graph.AutoEntrance();
                entrance.Items.Clear();
                entrance.Items.Add(aut >= 0 ? $"Авто — {graph.Nodes[aut].Label}" : "Авто");
                foreach (var nd in graph.Nodes) entrance.Items.Add(nd.Label);
                entrance.SelectedIndex = 0;
                Solve(aut);
            }
            planBox.SelectionChanged += (s, e) => Refresh();
            weak.Checked += (s, e) => Refresh();
            weak.Unchecked += (s, e) => Refresh();
            // The index check skips the empty selection the list can report while Refresh clears
            // it.
            entrance.SelectionChanged += (s, e) => { if (graph != null && entrance.SelectedIndex >= 0) Solve(entrance.SelectedIndex == 0 ? graph.AutoEntrance() : entrance.SelectedIndex - 1); };
            // Fills the list and preview before the window is first shown.
            Refresh();

            FlowsResult result = null;
            win.AddPrimary("Построить маршруты", () =>
            {
                // A null EntranceRoomId means Auto, and Make then picks the entrance again on its
                // own freshly built graph.
                result = Make(doc, new FlowsOptions
                {
                    PlanId = plans[planBox.SelectedIndex].Id,
                    EntranceRoomId = entrance.SelectedIndex > 0 ? graph.Nodes[entrance.SelectedIndex - 1].Room.Id : null,
                    Privacy = privacy.SelectedIndex == 0 ? 1 : privacy.SelectedIndex == 1 ? 2 : 0,
                    Weak = weak.IsChecked == true,
                    Sheet = sheet.IsChecked == true
                });
                win.Close();
            });
            win.AddSecondary("Отмена", win.Close);
            win.ShowDialog();
            // result stays null when the dialog is cancelled or closed, so nothing is activated or
            // reported.
            if (result == null) return;
            // Prefers showing the sheet, else the flows view; a failed switch is ignored so the
            // report still appears.
            try { uidoc.ActiveView = result.Sheet ?? (View)result.Flows; } catch { }
            RevitHelpers.Report(result.Message);
        }

        // ---------- построение ----------

        public static FlowsResult Make(Document doc, FlowsOptions o)
        {
            // Throws InvalidOperationException for a missing plan, a level without rooms, or rooms
            // with no route; all changes happen only after these checks.
            var plan = doc.GetElement(o.PlanId) as ViewPlan;
            var level = plan?.GenLevel ?? throw new InvalidOperationException("Выберите план этажа.");

            var g = DiaGraph.Build(doc, level, o.Weak);
            if (g.Nodes.Count == 0)
                throw new InvalidOperationException($"На уровне «{level.Name}» нет размещённых помещений.");
            // An entrance room not found in the graph falls back to AutoEntrance, as does no
            // choice at all.
            int e = o.EntranceRoomId == null ? -1 : g.Nodes.FindIndex(nd => nd.Room.Id == o.EntranceRoomId);
            if (e < 0) e = g.AutoEntrance();
            g.Solve(e);
            if (g.Routes == 0)
                throw new InvalidOperationException("Помещения уровня не связаны дверями — маршрутов нет. Проверьте, что двери стоят в стенах между помещениями.");

            var rep = new FlowsResult
            {
                Rooms = g.Nodes.Count, Links = g.Links.Count, Routes = g.Routes,
                Entrance = g.Nodes[e].Name, Unreached = g.Unreached,
            };
            // Farthest reached room by path length; First throws if no room other than the
            // entrance has a predecessor.
            int far = Enumerable.Range(0, g.Nodes.Count).Where(i => i != e && g.Prev[i] >= 0).OrderByDescending(i => g.Dist[i]).First();
            rep.Longest = g.Nodes[far].Name;
            // Dist is in Revit feet; for example 40 ft gives 12.192 m.
            rep.LongestM = g.Dist[far] * 0.3048;

            // Габарит помещений в осях вида: u = p·Right, w = p·Up.
            var R = Horizontal(plan.RightDirection, XYZ.BasisX);
            var Up = Horizontal(plan.UpDirection, XYZ.BasisY);
            double u0 = double.MaxValue, u1 = double.MinValue, w0 = double.MaxValue, w1 = double.MinValue;
            // Bounds cover every room outline point, or the room centre when the outline is empty.
            foreach (var nd in g.Nodes)
                foreach (var p in (nd.Outline.Count > 0 ? nd.Outline : new List<XYZ> { nd.C }))
                {
                    double u = p.DotProduct(R), w = p.DotProduct(Up);
                    u0 = Math.Min(u0, u); u1 = Math.Max(u1, u);
                    w0 = Math.Min(w0, w); w1 = Math.Max(w1, w);
                }
            // Pads the box by 2.6 ft (about 0.79 m) on each side; PW and PH are the padded width
            // and height in feet.
            u0 -= 2.6; u1 += 2.6; w0 -= 2.6; w1 += 2.6;
            double PW = u1 - u0, PH = w1 - w0;

            bool underlay = o.Privacy == 2;
            // Two views side by side or stacked only when privacy is a separate view; the underlay
            // draws into the flows view itself.
            int count = o.Privacy == 1 ? 2 : 1;

            // Counts distinct legend rows among 1, (MaxUses+1)/2 and MaxUses, matching the loop in
            // DrawFlows: MaxUses 5 gives {1,3,5}, 3 rows; MaxUses 2 gives {1,1,2}, 2 rows; MaxUses
            // 0 leaves {1}, 1 row.
            int useRows = Math.Max(1, new[] { 1, (g.MaxUses + 1) / 2, g.MaxUses }.Where(x => x >= 1).Distinct().Count());
            // Legend height in paper millimetres, following DrawFlows' steps: 7 for the heading,
            // 6.5 per use row, a 1 mm gap, three fixed rows, an optional unreached row, and for
            // the underlay 9 plus 6 per hop level, then 16 for the footnote.
            double legendNeed = 7 + useRows * 6.5 + 1 + 3 * 6.5 // легенда загрузки справа
                + (rep.Unreached > 0 ? 6.5 : 0)
                + (underlay ? 9 + (g.MaxHop + 1) * 6 : 0) + 16;
            // The separate privacy view has its own legend; the taller of the two is kept because
            // both views share one crop size.
            if (o.Privacy == 1)
                legendNeed = Math.Max(legendNeed, 7 + (g.MaxHop + 1) * 6 + (rep.Unreached > 0 ? 6 : 0) + 12);

            using (var t = new Transaction(doc, "Privavex: потоки и маршруты"))
            {
                t.Start();
                RevitHelpers.Quiet(t);

                // Used unchanged when no sheet is requested; out-of-range plan scales fall back to
                // 1:100.
                int scale = plan.Scale >= 20 && plan.Scale <= 500 ? plan.Scale : 100;
                bool side = true;
                DiaBox sheetRect = default;
                // Paper width of one view: for example PW 50 ft at 1:100 gives 50·304.8/100 + 64 =
                // 216.4 mm.
                double Canvas(int s) => PW * 304.8 / s + LegendMm;
                // Paper height: the taller of plan and legend, plus the title band.
                double Sheet(int s) => Math.Max(PH * 304.8 / s, legendNeed) + TitleMm;
                // Walks Scales up to maxS; one view must fit the rectangle, two views first try
                // side by side (2·width + 10 mm gap) and then stacked (2·height + 10 mm), and
                // false leaves scale at 100.
                bool Snap(DiaBox rc, int maxS, out int scale, out bool side)
                {
                    scale = 100; side = true;
                    double SW = rc.Wmm, SH = rc.Hmm;
                    foreach (int s in Scales)
                    {
                        if (s > maxS) break;
                        double cw = Canvas(s), sh = Sheet(s);
                        if (count == 1)
                        {
                            if (cw <= SW && sh <= SH)
                            {
                                scale = s;
                                return true;
                            }
                        }
                        else if (2 * cw + 10 <= SW && sh <= SH)
                        {
                            scale = s;
                            side = true;
                            return true;
                        }
                        else if (cw <= SW && 2 * sh + 10 <= SH)
                        {
                            scale = s;
                            side = false;
                            return true;
                        }
                    }
                    return false;
                }
                if (o.Sheet)
                {
                    var onScheme = DiaSheet.Find(doc, "Подача · Схемы");
                    // The existing schemes sheet is reused only if it has a free rectangle where
                    // the views fit at 1:200 or finer.
                    if (onScheme != null && DiaSheet.FreeRect(doc, onScheme, out var free)
                        && Snap(free, 200, out var fitScale, out var fitSide))
                    {
                        rep.Sheet = onScheme;
                        rep.OnSchemes = true;
                        sheetRect = free;
                        scale = fitScale;
                        side = fitSide;
                    }
                    else
                    {
                        rep.Sheet = Kit.NewSheet(doc, "Подача · Потоки", false, true);
                        // Regeneration lets the following content and free-area queries see the
                        // new sheet, and again after the header is added.
                        doc.Regenerate();
                        var content = DiaSheet.Content(doc, rep.Sheet);
                        DiaSheet.Header(doc, rep.Sheet, content, "ПОТОКИ И МАРШРУТЫ",
                            DiaSheet.ProjectName(doc) + " · " + level.Name + " · пути от входа через двери");
                        doc.Regenerate();
                        // Falls back to the whole content area when no free rectangle is found.
                        sheetRect = DiaSheet.FreeRect(doc, rep.Sheet, out var fr) ? fr : content;
                        if (Snap(sheetRect, 100000, out var anyScale, out var anySide))
                        {
                            scale = anyScale;
                            side = anySide;
                        }
                        else
                        {
                            // When nothing fits even at 1:1000, the coarsest scale is used anyway.
                            scale = Scales[Scales.Length - 1];
                            side = true;
                        }
                    }
                }
                rep.Scale = scale;

                double cw0 = Canvas(scale), sh0 = Sheet(scale);
                // per converts paper millimetres to model feet; at 1:100 it is about 0.328, so the
                // 22 mm title band raises the crop top by about 7.2 ft above the padded rooms.
                double per = scale / 304.8, ox0 = u0, ox1 = u0 + cw0 * per;
                double oy1 = w1 + TitleMm * per, oy0 = oy1 - sh0 * per;

                // Both views get the same crop bounds, so their viewports have the same size when
                // placed together.
                rep.Flows = Duplicate(doc, plan, "Подача · Потоки", scale, R, Up, ox0, ox1, oy0, oy1);
                // Origin is the top-left corner of the padded room box; painter offsets are paper
                // millimetres from it, with titles above and the legend to the right.
                var paint = Painter(doc, rep.Flows, scale, R, Up, u0, w1, g.Z);
                // Fills go down before the routes so lines sit on top of them.
                if (underlay) rep.FillFails += DrawFills(paint, g, true);
                // Passes the plan width in paper millimetres, which positions the legend column.
                DrawFlows(paint, g, PW * 304.8 / scale, underlay, far);
                rep.Elements += paint.Count;

                if (o.Privacy == 1)
                {
                    rep.Privacy = Duplicate(doc, plan, "Подача · План приватности", scale, R, Up, ox0, ox1, oy0, oy1);
                    var pv = Painter(doc, rep.Privacy, scale, R, Up, u0, w1, g.Z);
                    rep.FillFails += DrawFills(pv, g, false);
                    DrawPrivacy(pv, g, PW * 304.8 / scale);
                    rep.Elements += pv.Count;
                }

                if (rep.Sheet != null)
                {
                    doc.Regenerate();
                    // The first viewport is anchored at the free rectangle's top-left corner.
                    var vpA = DiaSheet.Place(doc, rep.Sheet, rep.Flows, new XYZ(sheetRect.X0, sheetRect.Y1, 0));
                    if (rep.Privacy != null && vpA != null)
                    {
                        var obA = vpA.GetBoxOutline();
                        // The second view sits 10 mm right of or below the first viewport's
                        // outline, matching the gap Snap reserved.
                        var pB = side
                            ? new XYZ(obA.MaximumPoint.X + Kit.Mm(10), sheetRect.Y1, 0)
                            : new XYZ(sheetRect.X0, obA.MinimumPoint.Y - Kit.Mm(10), 0);
                        DiaSheet.Place(doc, rep.Sheet, rep.Privacy, pB);
                    }
                }
                t.Commit();
            }

            var msg = new System.Text.StringBuilder();
            msg.AppendLine($"Маршрутов от входа «{rep.Entrance}»: {rep.Routes}. Самый длинный — до «{rep.Longest}», {rep.LongestM.ToString("0.0", RevitHelpers.RuCulture)} м.");
            if (rep.Unreached > 0)
                msg.AppendLine($"Без пути от входа: {rep.Unreached} помещ. — у их дверей нет помещения с одной из сторон.");
            msg.AppendLine();
            msg.AppendLine($"Виды (1:{rep.Scale}): «{rep.Flows.Name}»" + (rep.Privacy != null ? $", «{rep.Privacy.Name}»" : "") + (underlay ? " — с подложкой приватности" : "") + ".");
            if (rep.Sheet != null)
                msg.AppendLine($"Лист {rep.Sheet.SheetNumber} «{rep.Sheet.Name}»" + (rep.OnSchemes ? " — рядом со схемой зонирования." : "."));
            if (rep.FillFails > 0) msg.AppendLine($"Не удалось залить {rep.FillFails} помещ. (незамкнутый контур).");
            // TrimEnd drops the final line break so the report ends on text.
            rep.Message = msg.ToString().TrimEnd();
            return rep;
        }

        /// <summary>
        /// Drops the Z component; a direction with no horizontal part falls back to the given axis.
        /// </summary>
        private static XYZ Horizontal(XYZ v, XYZ fallback)
        {
            var h = new XYZ(v.X, v.Y, 0);
            return h.GetLength() < 1e-9 ? fallback : h.Normalize();
        }

        private static DiaPaint Painter(Document doc, View v, int scale, XYZ R, XYZ Up, double u0, double w1, double z) =>
            new DiaPaint(doc, v, scale) { R = R, Up = Up, Z = z, Origin = R * u0 + Up * w1 + XYZ.BasisZ * z };

        /// <summary>
        /// Unreachable rooms are grey; others take a gradient position hop/MaxHop, for example hop
        /// 2 of 4 gives 0.5, and a single-level graph uses 0; the light variant is used under route
        /// lines.
        /// </summary>
        private static Color HopColor(DiaGraph g, int i, bool light)
        {
            var c = g.Hops[i] < 0 ? DiaColor.Hex("D9D5CF") : DiaColor.Grad(g.MaxHop == 0 ? 0 : g.Hops[i] / (double)g.MaxHop);
            return light ? DiaColor.Lighter(c, 0.45) : c;
        }

        /// <summary>
        /// Negative hop means no link, zero is the entrance, otherwise the count with the Russian
        /// plural of "door".
        /// </summary>
        private static string HopText(int h) => h < 0 ? "нет связи"
            : h == 0 ? "вход" : $"{h} {DiaColor.Plural(h, "дверь", "двери", "дверей")} от входа";

        // ---------- заливки ----------

        private static int DrawFills(DiaPaint pt, DiaGraph g, bool light)
        {
            // Each boundary ring is moved to the painter's elevation, using each curve's start
            // point, and kept only if it closes; a ring that throws is skipped. With no loop left
            // the room counts as failed; if filling all loops fails, only the longest loop is
            // tried before counting a failure.
            int fail = 0;
            for (int i = 0; i < g.Nodes.Count; i++)
            {
                var loops = new List<CurveLoop>();
                foreach (var ring in g.Nodes[i].Loops)
                    try
                    {
                        var cl = new CurveLoop();
                        foreach (var c in ring)
                            cl.Append(c.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, pt.Z - c.GetEndPoint(0).Z))));
                        if (!cl.IsOpen()) loops.Add(cl);
                    }
                    catch { }
                if (loops.Count == 0) { fail++; continue; }
                var col = HopColor(g, i, light);
                try { pt.Fill(loops, col); }
                catch
                {
                    try
                    {
                        pt.Fill(new List<CurveLoop> { loops.OrderByDescending(l => l.GetExactLength()).First() }, col);
                    }
                    catch { fail++; }
                }
            }
            return fail;
        }

        // ---------- линии ----------

        // Путь — ломаная через центры помещений и дверей, сглаженная;
        // на конце — стрелка, если участок достаточно длинный
        private static void Route(DiaPaint pt, List<XYZ> raw, Color col, int w)
        {
            // Repeated points closer than 0.8 paper mm are dropped so nearly coincident door and
            // room centres make no tiny segments.
            double eps = pt.Doc.Application.ShortCurveTolerance * 2;
            var pts = new List<XYZ>();
            foreach (var q in raw.Select(pt.Flat))
                if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(q) > pt.U(0.8)) pts.Add(q);
            if (pts.Count < 2) return;
            var seg = (pts[1] - pts[0]).Normalize();
            // When the first segment is longer than 5 mm, the start moves 1.8 mm off the room
            // centre so the line clears the room dot.
            if (pts[0].DistanceTo(pts[1]) > pt.U(5)) pts[0] += seg * pt.U(1.8);

            int last = pts.Count - 1;
            var tip = pts[last];
            var along = (tip - pts[last - 1]).Normalize();
            double alen = (pts[last] - pts[last - 1]).GetLength();
            // The arrowhead grows with line width: width 3 gives length 2.96 mm and half-width
            // 1.21 mm.
            double ah = 2.6 + w * 0.12, aw = 1 + w * 0.07;
            // alen is in feet, while U converts paper millimetres; an arrow is drawn only if the
            // last segment exceeds 1.8 mm plus the head plus 2.5 mm.
            bool arrow = alen > pt.U(1.8 + ah + 2.5);
            var stem = tip - along * pt.U(1.8);
            // With an arrow the line stops three quarters of a head length behind the stem so the
            // head covers its end; otherwise the end is pulled back by up to 1.8 mm or 30% of the
            // segment.
            pts[last] = arrow ? stem - along * pt.U(ah * 0.75) : tip - along * pt.U(Math.Min(1.8, alen * 304.8 / pt.Scale * 0.3));

            foreach (var c in DiaGeom.Smooth(pts, 3.6, eps)) pt.Draw(c, col, w, false);
            if (arrow) pt.Arrow(stem, along, ah, aw, col);
        }

        private static void DrawFlows(DiaPaint pt, DiaGraph g, double PW, bool underlay, int far)
        {
            int n = g.Nodes.Count, e = g.Entrance;
            // Line weight runs from 3 at the least used to 12 at the most used.
            int Wt(double u) => 3 + (int)Math.Round(u * 9);
            var night = DiaColor.Hex("1F1D1D");
            var ochre = DiaColor.Hex("B5533A");
            var gray = DiaColor.Hex("A9A39C");

            int maxU = Math.Max(1, g.MaxUses);
            // Each reached room draws its incoming link from the predecessor's centre through the
            // door point to its own centre.
            foreach (int i in Enumerable.Range(0, n).Where(i => i != e && g.Prev[i] >= 0).OrderBy(i => g.PrevLink[i].Uses).ThenBy(i => i))
            {
                var l = g.PrevLink[i]; // более загруженные рисуются позже, поверх
                // Normalised load: with maxU 5 and 3 uses, u is 0.5 and Wt gives 3 +
                // Math.Round(4.5) = 7, since Math.Round rounds halves to even.
                double u = maxU > 1 ? (l.Uses - 1) / (double)(maxU - 1) : 0;
                Route(pt, new List<XYZ> { g.Nodes[g.Prev[i]].C, l.At, g.Nodes[i].C }, DiaColor.Heat(u), Wt(u));
            }
            var en = g.Nodes[e];
            // An entrance with an exterior door gets a full-load stub from 10 mm outside through
            // the door to its centre; it is skipped when the door lies on the centre.
            if (en.ExteriorDoor != null)
            {
                var o = new XYZ(en.ExteriorDoor.X - en.C.X, en.ExteriorDoor.Y - en.C.Y, 0);
                if (o.GetLength() > 1e-6)
                    Route(pt, new List<XYZ> { en.ExteriorDoor + o.Normalize() * pt.U(10), en.ExteriorDoor, en.C },
                        DiaColor.Heat(1), Wt(1));
            }

            for (int i = 0; i < n; i++)
            {
                var c = g.Nodes[i].C;
                if (i == e) continue;
                // Rooms with no path get a grey ring, reached rooms a dark dot; names go below.
                if (g.Hops[i] < 0) pt.Ring(c, pt.U(1.6), gray, 2);
                else pt.Disc(c, pt.U(1.15), night, null, 1);
                pt.Text(pt.Off(c, 0, -2.4), g.Nodes[i].Name, 2, "736E6E", false, HC, VT);
            }

            var ce = g.Nodes[e].C;
            pt.Ring(ce, pt.U(2.8), ochre, 5);
            pt.Disc(ce, pt.U(1.5), ochre, null, 1);
            pt.Text(pt.Off(ce, 0, 3.8), "ВХОД", 2.5, "B5533A", true, HC, VB);
            pt.Text(pt.Off(ce, 0, -3.4), g.Nodes[e].Name, 2, "736E6E", false, HC, VT);

            if (far >= 0 && far != e)
                pt.Text(pt.Off(g.Nodes[far].C, 0, 3), "самый длинный путь — " + DiaColor.Meters(g.Dist[far]) + " м", 2.2, "B5533A", true, HC, VB);

            pt.Text(pt.P(0, 19), "Потоки и маршруты", 5, "1F1D1D", true);
            pt.Text(pt.P(0, 10.5), $"{g.Level.Name} · от входа «{g.Nodes[e].Name}» · маршрутов {g.Routes} · самый длинный {DiaColor.Meters(g.Dist[far])} м", 2.2, "736E6E");

            // The legend starts 7 mm right of the plan, and each row step here must stay in line
            // with legendNeed in Make, or the legend overruns the crop.
            double lx = PW + 7, ly = -1;
            pt.Text(pt.P(lx, ly), "ЗАГРУЗКА ПУТЕЙ", 2, "736E6E", true);
            ly -= 7;
            // Same three use levels as useRows, so the rows here match the reserved height.
            foreach (int u in new[] { 1, (maxU + 1) / 2, maxU }.Where(x => x >= 1).Distinct())
            {
                double uu = maxU > 1 ? (u - 1) / (double)(maxU - 1) : 0;
                pt.Seg(pt.P(lx, ly), pt.P(lx + 12, ly), DiaColor.Heat(uu), Wt(uu), false);
                pt.Text(pt.P(lx + 15, ly), $"{u} {DiaColor.Plural(u, "маршрут", "маршрута", "маршрутов")}", 2, "1F1D1D", false, HL, VM);
                ly -= 6.5;
            }
            ly -= 1;
            pt.Seg(pt.P(lx, ly), pt.P(lx + 9, ly), DiaColor.Heat(0), 3, false);
            pt.Arrow(pt.P(lx + 12, ly), pt.Dir(1, 0), 3, 1.2, DiaColor.Heat(0));
            pt.Text(pt.P(lx + 15, ly), "направление от входа", 2, "1F1D1D", false, HL, VM);
            ly -= 6.5;
            pt.Disc(pt.P(lx + 6, ly), pt.U(1.15), night, null, 1);
            pt.Text(pt.P(lx + 15, ly), "центр помещения", 2, "1F1D1D", false, HL, VM);
            ly -= 6.5;
            pt.Ring(pt.P(lx + 6, ly), pt.U(2.8), ochre, 5);
            pt.Disc(pt.P(lx + 6, ly), pt.U(1.5), ochre, null, 1);
            pt.Text(pt.P(lx + 15, ly), "вход", 2, "1F1D1D", false, HL, VM);
            ly -= 6.5;
            if (g.Unreached > 0)
            {
                pt.Ring(pt.P(lx + 6, ly), pt.U(1.6), gray, 2);
                pt.Text(pt.P(lx + 15, ly), "нет пути от входа", 2, "1F1D1D", false, HL, VM);
                ly -= 6.5;
            }
            if (underlay)
            {
                ly -= 2;
                pt.Text(pt.P(lx, ly), "УДАЛЁННОСТЬ ОТ ВХОДА", 2, "736E6E", true);
                ly -= 7;
                ly = HopLegend(pt, g, lx, ly, true);
            }
            ly -= 2;
            pt.Text(pt.P(lx, ly), "Пути — через центры\rпомещений и двери;\rдлина — по этим осям.", 1.8, "736E6E");
        }

        /// <summary>
        /// One swatch per hop value present, coloured from the first room with that hop; the
        /// highest hop is labelled most private, and one extra row appears if any room is
        /// unreachable. Returns the next free y for the caller.
        /// </summary>
        private static double HopLegend(DiaPaint pt, DiaGraph g, double lx, double y, bool light)
        {
            for (int h = 0; h <= g.MaxHop; h++)
            {
                int i = Array.IndexOf(g.Hops, h);
                if (i < 0) continue;
                pt.Rect(lx, y - 2.2, lx + 10, y + 2.2, HopColor(g, i, light));
                string label = h == 0 ? "0 — вход, публичное"
                    : h == g.MaxHop && h > 0 ? $"{h} — самое приватное" : HopText(h);
                pt.Text(pt.P(lx + 15, y), label, 2, "1F1D1D", false, HL, VM);
                y -= 6;
            }
            int nl = Array.FindIndex(g.Hops, x => x < 0);
            if (nl >= 0)
            {
                pt.Rect(lx, y - 2.2, lx + 10, y + 2.2, HopColor(g, nl, light));
                pt.Text(pt.P(lx + 15, y), "нет связи со входом", 2, "1F1D1D", false, HL, VM);
                y -= 6;
            }
            return y;
        }

        // ---------- план приватности ----------

        private static void DrawPrivacy(DiaPaint pt, DiaGraph g, double PW)
        {
            // Each room is labelled at its centre with name and hop distance, the entrance in
            // bold; fills here are full colour, not lightened.
            for (int i = 0; i < g.Nodes.Count; i++)
                pt.Text(g.Nodes[i].C, g.Nodes[i].Name + "\r" + HopText(g.Hops[i]), 2, "1F1D1D", i == g.Entrance, HC, VM);
            pt.Text(pt.P(0, 19), "План приватности", 5, "1F1D1D", true);
            pt.Text(pt.P(0, 10.5), g.Level.Name + " · цвет — сколько дверей отделяет помещение от входа «" + g.Nodes[g.Entrance].Name + "»", 2.2, "736E6E");
            double lx = PW + 7, ly = -1;
            pt.Text(pt.P(lx, ly), "ПРИВАТНОСТЬ", 2, "736E6E", true);
            HopLegend(pt, g, lx, ly - 7, false);
        }
    }
}
