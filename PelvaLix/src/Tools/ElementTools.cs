/*
 * Finds and removes duplicate model elements, joins or unjoins geometry between pairs of
 * categories, rotates elements, builds a cropped 3D view or a section through an element, and
 * lists the views that show an element. Each Dialog or Command method reads the current selection,
 * opens a PrivavexForm and calls a worker method. The worker does the model change inside its own
 * Transaction and returns either a status string or the new view. Button handlers share results
 * through captured locals (groups, created, target). The two dialogs that open a view switch to it
 * only after ShowDialog returns.
 */
using Autodesk.Revit.DB;
using PelvaLix.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using BuiltInCat = Autodesk.Revit.DB.BuiltInCategory;

namespace PelvaLix.Tools
{
    /// <summary>
    /// Элементы: дубли, соединения, вращение, отдельная 3D и разрез на элемент, где-виден.
    /// </summary>
    internal static class ElementTools
    {
        /// <summary>
        /// Turns the selected ids into elements, drops ids that resolve to null, and drops View
        /// elements, so views picked in the project browser are never processed.
        /// </summary>
        static List<Element> Selected(Autodesk.Revit.UI.UIDocument uidoc) =>
            uidoc.Selection.GetElementIds().Select(id => uidoc.Document.GetElement(id))
                .Where(e => e != null && !(e is View)).ToList();

        /// <summary>Найти элементы в одной точке одного типа — настоящие дубли.</summary>
        public static List<List<Element>> FindDuplicates(Document doc, View? view = null)
        {
            // округляем до миллиметра, иначе два одинаковых рассчитанных элемента не совпадут из-за дроби
            string R(double feet) => (Math.Round(feet * 304.8)).ToString("0");
            // Builds a position key from millimetre-rounded coordinates, e.g. a point at (1, 0, 0)
            // ft becomes 304.8 → 305, giving "305,0,0"; points closer than about half a millimetre
            // get the same key.
            string Key(XYZ p) => R(p.X) + "," + R(p.Y) + "," + R(p.Z);

            // A collector given a view id returns only elements visible in that view; without a
            // view the whole model is searched.
            var col = view != null
                ? new FilteredElementCollector(doc, view.Id)
                : new FilteredElementCollector(doc);
            // Elements land in the same bucket only when category, type and location key all
            // match, so each bucket with more than one entry is one set of duplicates.
            var buckets = new Dictionary<string, List<Element>>();
            foreach (var e in col.WhereElementIsNotElementType())
            {
                // Skips elements with no category, view-specific elements such as annotations, and
                // non-model categories, so only model geometry is compared.
                if (e.Category == null || e.ViewSpecific || e.Category.CategoryType != CategoryType.Model) continue;
                if (e.GroupId != ElementId.InvalidElementId) continue;       // элементы группы нельзя удалять по одному

                string loc;
                // Point-based elements add the rotation in radians times 1000, rounded (e.g.
                // 1.5708 → 1571), so two copies at one point but turned differently do not match;
                // elements with an unbound curve or any other location kind are skipped by the
                // final else.
                if (e.Location is LocationPoint lp)
                    loc = Key(lp.Point) + "@" + Math.Round(SafeRotation(lp) * 1000).ToString();
                else if (e.Location is LocationCurve lc && lc.Curve.IsBound)
                {
                    // линию берём в одном направлении, иначе одна и та же стена считается двумя
                    var a = Key(lc.Curve.GetEndPoint(0));
                    var b = Key(lc.Curve.GetEndPoint(1));
                    // Ordinal comparison puts the smaller key first, e.g. ends "3000,0,0" and
                    // "0,0,0" always give "0,0,0>3000,0,0" whichever way the curve runs.
                    loc = string.CompareOrdinal(a, b) < 0 ? a + ">" + b : b + ">" + a;
                    // The midpoint separates a straight line from an arc that shares the same two
                    // ends; the parameter 0.5 is taken as normalized, so it is the middle of any
                    // curve length.
                    loc += "~" + Key(lc.Curve.Evaluate(0.5, true));   // и хотя бы одна точка в середине
                }
                else continue;

                // Category id and type id come first in the key, so elements of different types
                // that sit in the same place are never reported as duplicates.
                var key = RevitHelpers.IdValue(e.Category.Id).ToString()
                        + "|" + RevitHelpers.IdValue(e.GetTypeId())
                        + "|" + loc;
                if (!buckets.TryGetValue(key, out var g)) buckets[key] = g = new List<Element>();
                g.Add(e);
            }
            // Each group is sorted by ascending id, so the first element is the one kept; callers
            // treat everything after it as extra.
            return buckets.Values.Where(g => g.Count > 1)
                          .Select(g => g.OrderBy(e => RevitHelpers.IdValue(e.Id)).ToList()).ToList();
        }

        /// <summary>
        /// Reading Rotation can throw for some point-located elements; 0 is used then, so such
        /// elements are compared by position alone.
        /// </summary>
        static double SafeRotation(LocationPoint lp)
        {
            try { return lp.Rotation; } catch { return 0; }
        }

        public static void DuplicatesDialog(Autodesk.Revit.UI.UIDocument uidoc)
        {
            var doc = uidoc.Document;
            var form = new PrivavexForm("Модель", "Удаление дублей.",
                "Дубль — элемент того же типа точно в том же месте. Такие удваивают спецификации.", 620);
            var scope = form.AddCombo("Где искать", new[] { "Весь проект", "Только активный вид" }, 0);
            var list = form.AddPreview("Найдено", 230);

            // Shared by the search, delete and select handlers; the first search() call below
            // fills it before the dialog can be shown, so the buttons never see null.
            List<List<Element>> groups = null;
            Action search = () =>
            {
                groups = FindDuplicates(doc, scope.SelectedIndex == 1 ? doc.ActiveView : null);
                // Counts only extras: a group of 3 identical walls adds 2, because one copy in
                // each group stays.
                var remove = groups.Sum(g => g.Count - 1);
                // The summary groups by the category of the first element of each group and lists
                // how many extras each category has.
                PrivavexForm.Fill(list, remove == 0 ? new[] { "Дублей нет." }
                    : groups.GroupBy(g => g[0].Category.Name).OrderBy(g => g.Key)
                        .Select(g => $"{g.Key}: лишних {g.Sum(x => x.Count - 1)}"));
                form.SetStatus($"Лишних элементов: {remove}.");
            };
            scope.SelectionChanged += (s, e) => search();
            search();

            form.AddPrimary("Удалить дубли", () =>
            {
                // Skip(1) keeps the lowest-id element of each group and deletes the rest.
                var ids = groups.SelectMany(g => g.Skip(1)).Select(e => e.Id).ToList();
                if (ids.Count == 0) { form.SetStatus("Удалять нечего."); return; }
                int n = 0;
                using (var t = new Transaction(doc, "Privavex: удаление дублей"))
                {
                    t.Start();
                    foreach (var id in ids)
                    {
                        // The GetElement check skips ids that an earlier delete in the same loop
                        // already removed as dependents; n counts only deletions that succeed.
                        try { if (doc.GetElement(id) != null) { doc.Delete(id); n++; } }
                        catch { /* связанный/закреплённый — пропускаем */ }
                    }
                    t.Commit();
                }
                // Re-running the search refreshes both the list and groups; its status text is
                // then replaced by the deletion count.
                search();
                form.SetStatus($"Удалено дублей: {n}.");
            });
            // Selects the same extras the delete button would remove, taken from the last search.
            form.AddSecondary("Выделить дубли", () =>
            {
                uidoc.Selection.SetElementIds(
                    groups.SelectMany(g => g.Skip(1)).Select(e => e.Id).ToList());
                form.SetStatus("Лишние элементы выделены. Закройте окно — они останутся выбранными.");
            });
            form.AddSecondary("Закрыть", form.Close);
            form.ShowDialog();
        }

        // пары категорий, которые можно соединить
        internal static readonly (string Name, BuiltInCat A, BuiltInCat B)[] JoinPairs =
        {
            ("Стены ↔ перекрытия и полы", BuiltInCat.OST_Walls, BuiltInCat.OST_Floors),
            ("Стены ↔ стены (отделка с основой)", BuiltInCat.OST_Walls, BuiltInCat.OST_Walls),
            ("Стены ↔ колонны", BuiltInCat.OST_Walls, BuiltInCat.OST_Columns),
            ("Стены ↔ несущие колонны", BuiltInCat.OST_Walls, BuiltInCat.OST_StructuralColumns),
            ("Перекрытия ↔ несущие колонны", BuiltInCat.OST_Floors, BuiltInCat.OST_StructuralColumns),
            ("Потолки ↔ стены", BuiltInCat.OST_Ceilings, BuiltInCat.OST_Walls),
        };

        /// <summary>
        /// Соединяет или разъединяет геометрию элементов двух категорий.
        /// only — если задано, берём из первой категории только эти элементы.
        /// </summary>
        public static string Join(Document doc, BuiltInCat ca, BuiltInCat cb, bool join,
            View? view = null, ICollection<ElementId>? only = null)
        {
            // Elements of the first category; a null or empty "only" set means all of them,
            // otherwise only the listed ids that belong to that category are kept.
            var list = (view != null
                    ? new FilteredElementCollector(doc, view.Id) : new FilteredElementCollector(doc))
                .OfCategory(ca).WhereElementIsNotElementType()
                .Where(e => only == null || only.Count == 0 || only.Contains(e.Id)).ToList();
            int done = 0, failed = 0;
            using (var t = new Transaction(doc, join ? "Privavex: соединить элементы" : "Privavex: разъединить элементы"))
            {
                t.Start();
                RevitHelpers.Quiet(t);
                foreach (var a in list)
                {
                    // Bounding box in model coordinates; elements without one cannot be matched
                    // and are skipped.
                    var bb = a.get_BoundingBox(null);
                    if (bb == null) continue;
                    // Candidates are found by bounding box overlap, not by real geometry, so some
                    // of them do not intersect; join attempts on those throw and are counted as
                    // failed.
                    var filter = new Autodesk.Revit.DB.BoundingBoxIntersectsFilter(new Autodesk.Revit.DB.Outline(bb.Min, bb.Max), 0.01);
                    // Candidates from the second category come from the whole model even when a
                    // view limits the first list.
                    var near = new FilteredElementCollector(doc).OfCategory(cb).WhereElementIsNotElementType()
                        .WherePasses(filter);
                    foreach (var b in near)
                    {
                        // This check matters when both categories are the same (walls with walls),
                        // so an element is not paired with itself.
                        if (b.Id == a.Id) continue;
                        try
                        {
                            // With one category on both sides each pair is visited twice, as (a,
                            // b) and (b, a); on the second visit AreElementsJoined is already
                            // true, so the pair is neither joined again nor counted twice.
                            bool joined = JoinGeometryUtils.AreElementsJoined(doc, a, b);
                            if (join && !joined) { JoinGeometryUtils.JoinGeometry(doc, a, b); done++; }
                            else if (!join && joined) { JoinGeometryUtils.UnjoinGeometry(doc, a, b); done++; }
                        }
                        catch { failed++; }         // элементы могут только касаться — соединить нельзя
                    }
                }
                t.Commit();
            }
            // done counts pairs that were actually changed; pairs that were already in the wanted
            // state add nothing to either count.
            return (join ? "Соединено пар: " : "Разъединено пар: ") + done
                + (failed > 0 ? $". Не соединяются (только касаются или не пересекаются): {failed}." : ".");
        }

        public static void JoinDialog(Autodesk.Revit.UI.UIDocument uidoc)
        {
            var doc = uidoc.Document;
            // The selection is captured once when the dialog opens and is passed as the "only"
            // filter on every button press.
            var selection = uidoc.Selection.GetElementIds();
            var form = new PrivavexForm("Модель", "Соединение элементов.",
                selection.Count > 0 ? $"Только выбранные элементы: {selection.Count}." : "Все элементы выбранных категорий.", 560);
            var pair = form.AddCombo("Что с чем", JoinPairs.Select(p => p.Name).ToArray(), 0);
            // The default index 1 limits the first category to the active view.
            var scope = form.AddCombo("Где", new[] { "Весь проект", "Только активный вид" }, 1);
            form.AddNote("Соединение убирает линии между слоями и даёт правильные объёмы. «Разъединить» возвращает как было.");

            // The category pair and scope are read at click time, so the user can change the
            // combos between runs without reopening the dialog.
            Action<bool> run = join =>
            {
                var p = JoinPairs[pair.SelectedIndex];
                form.SetStatus(Join(doc, p.A, p.B, join,
                    scope.SelectedIndex == 1 ? doc.ActiveView : null, selection));
            };
            form.AddPrimary("Соединить", () => run(true));
            form.AddSecondary("Разъединить", () => run(false));
            form.AddSecondary("Закрыть", form.Close);
            form.ShowDialog();
        }

        /// <summary>
        /// Turns each element about a vertical axis through its own point from PointOf; 90 degrees
        /// becomes π/2 ≈ 1.5708 rad, and a positive angle is counterclockwise seen from above
        /// because the axis points up +Z.
        /// </summary>
        public static string Rotate(Document doc, IList<Element> elements, double degrees)
        {
            int done = 0, skipped = 0;
            using (var t = new Transaction(doc, "Privavex: поворот элементов"))
            {
                t.Start();
                foreach (var e in elements)
                {
                    var c = RevitHelpers.PointOf(e);
                    try
                    {
                        // Elements without a point, and pinned elements, are counted as skipped
                        // instead of being moved.
                        if (c == null || e.Pinned) { skipped++; continue; }
                        ElementTransformUtils.RotateElement(doc, e.Id,
                            Line.CreateBound(c, c + XYZ.BasisZ), degrees * Math.PI / 180.0);
                        done++;
                    }
                    catch { skipped++; }
                }
                t.Commit();
            }
            return $"Повёрнуто: {done}." + (skipped > 0 ? $" Не повернулись (закреплены или привязаны к основе): {skipped}." : "");
        }

        public static void RotateDialog(Autodesk.Revit.UI.UIDocument uidoc)
        {
            // The element list is fixed when the dialog opens; each press of the button turns the
            // same elements again by the entered angle.
            var elements = Selected(uidoc);
            if (elements.Count == 0) { RevitHelpers.Report("Выберите элементы, которые нужно повернуть."); return; }

            var form = new PrivavexForm("Модель", "Поворот элементов.",
                $"Выбрано: {elements.Count}. Каждый поворачивается вокруг своей точки вставки, а не вокруг общей.", 560);
            var angle = form.AddText("Угол, градусы (против часовой — плюс)", "90");
            form.AddPrimary("Повернуть", () =>
            {
                if (!RevitHelpers.TryNumber(angle.Text, out var a)) { form.SetStatus("Угол — число в градусах."); return; }
                form.SetStatus(Rotate(uidoc.Document, elements, a));
            });
            form.AddSecondary("Закрыть", form.Close);
            form.ShowDialog();
        }

        /// <summary>3D-вид, подрезанный по габаритам выбранных элементов.</summary>
        public static View3D SelectionBox(Document doc, IList<Element> elements, double marginMm = 300)
        {
            // Extremes start inverted, so if no element has a bounding box min stays above max and
            // the check below throws.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            foreach (var e in elements)
            {
                var bb = e.get_BoundingBox(null);
                if (bb == null) continue;                    // у части категорий габарита нет — пропускаем
                minX = Math.Min(minX, bb.Min.X); minY = Math.Min(minY, bb.Min.Y); minZ = Math.Min(minZ, bb.Min.Z);
                maxX = Math.Max(maxX, bb.Max.X); maxY = Math.Max(maxY, bb.Max.Y); maxZ = Math.Max(maxZ, bb.Max.Z);
            }
            if (minX > maxX) throw new InvalidOperationException("У выбранных элементов нет габаритов.");

            // The margin is added on every side of the combined box.
            double m = RevitHelpers.MmToFt(marginMm);
            // The first 3D view family type the collector returns is used.
            var type = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(v => v.ViewFamily == ViewFamily.ThreeDimensional);
            if (type == null) throw new InvalidOperationException("В проекте нет типа 3D-вида.");

            View3D v;
            using (var t = new Transaction(doc, "Privavex: 3D по выбору"))
            {
                t.Start();
                // A new isometric view with a unique name is created, and its section box is set
                // to the padded box and switched on.
                v = View3D.CreateIsometric(doc, type.Id);
                v.Name = RevitHelpers.UniqueViewName(doc, "3D по выбору");
                v.SetSectionBox(new BoundingBoxXYZ
                {
                    Min = new XYZ(minX - m, minY - m, minZ - m),
                    Max = new XYZ(maxX + m, maxY + m, maxZ + m)
                });
                v.IsSectionBoxActive = true;
                t.Commit();
            }
            return v;
        }

        /// <summary>
        /// Switches straight to the new view, since no dialog is open here.
        /// </summary>
        public static void SelectionBoxCommand(Autodesk.Revit.UI.UIDocument uidoc)
        {
            var elements = Selected(uidoc);
            if (elements.Count == 0) { RevitHelpers.Report("Выберите элементы — по ним будет подрезан 3D-вид."); return; }
            var view = SelectionBox(uidoc.Document, elements);
            uidoc.ActiveView = view;
        }

        /// <summary>
        /// Разрез прямо через элемент: фронтальный — смотрит на элемент спереди, поперечный — режет
        /// его поперёк. Подходит для стены, мебели, двери, окна и любого другого элемента.
        /// </summary>
        public static ViewSection SectionBy(Document doc, Element element, bool frontal)
        {
            var bb = element.get_BoundingBox(null)
                ?? throw new InvalidOperationException("У элемента нет габаритов.");

            XYZ axis;            // вдоль элемента
            double along, across;
            // For curve-based elements the axis is the endpoint difference projected onto plan,
            // e.g. p=(0,0,0) and q=(10,0,3) give axis (10,0,0) and along = 10.
            if (element.Location is LocationCurve lc && lc.Curve.IsBound)
            {
                var p = lc.Curve.GetEndPoint(0);
                var q = lc.Curve.GetEndPoint(1);
                axis = new XYZ(q.X - p.X, q.Y - p.Y, 0);
                along = axis.GetLength();
                if (along < 1e-6) throw new InvalidOperationException("Элемент слишком короткий.");
                axis = axis.Normalize();
                var mid = new XYZ((p.X + q.X) / 2, (p.Y + q.Y) / 2, 0);
                // Thickness comes from a wall's Width; any other curve element gets a fixed 200
                // mm.
                across = (element as Wall)?.Width ?? RevitHelpers.MmToFt(200);
                return Build(mid, axis, along, across);
            }
            var f = element as FamilyInstance;
            // Elements that are not family instances use +Y as facing; the axis is the facing
            // turned 90° in plan, e.g. facing (0,1,0) gives axis (-1,0,0).
            var facing = f?.FacingOrientation ?? XYZ.BasisY;
            axis = new XYZ(-facing.Y, facing.X, 0);
            // A vertical facing projects to zero length in plan, so +X is used instead.
            if (axis.GetLength() < 1e-6) axis = XYZ.BasisX;
            axis = axis.Normalize();
            var center = new XYZ((bb.Min.X + bb.Max.X) / 2, (bb.Min.Y + bb.Max.Y) / 2, 0);
            var ext = bb.Max - bb.Min;
            var perp = new XYZ(-axis.Y, axis.X, 0);
            // Projects the box extents onto the axis and its perpendicular: extents (4, 2) with
            // axis (1,0) give along 4 and across 2; a 45° axis gives about 0.707·4 + 0.707·2 ≈
            // 4.24 for both.
            along = Math.Abs(ext.X * axis.X) + Math.Abs(ext.Y * axis.Y);
            across = Math.Abs(ext.X * perp.X) + Math.Abs(ext.Y * perp.Y);
            return Build(center, axis, along, across);

            // Local function that reads bb, frontal, doc and element from the enclosing method and
            // creates the section in its own transaction.
            ViewSection Build(XYZ c, XYZ ax, double alongLen, double crossLen)
            {
                var type = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .FirstOrDefault(v => v.ViewFamily == ViewFamily.Section);
                if (type == null) throw new InvalidOperationException("В проекте нет типа вида «Разрез».");

                // The same padding is added above and below the element and on both sides of the
                // view width.
                double up = RevitHelpers.MmToFt(300);
                double zmin = bb.Min.Z - up, zmax = bb.Max.Z + up;

                // dir becomes the view's horizontal X axis; the depth axis is built from it below,
                // so frontal views run along the element and cross views run across it.
                var dir = frontal ? ax : new XYZ(-ax.Y, ax.X, 0);       // взгляд в сторону элемента
                double width = frontal ? alongLen : crossLen;
                double depth = frontal ? crossLen : alongLen;
                double half = width / 2 + up;

                var tr = Transform.Identity;
                tr.Origin = c;
                tr.BasisX = dir;
                tr.BasisY = XYZ.BasisZ;
                // Keeps the basis right-handed: dir (1,0,0) with up (0,0,1) gives Z = (0,-1,0).
                tr.BasisZ = dir.CrossProduct(XYZ.BasisZ);

                // Section box: X — ширина вида; Y — по высоте; Z — глубина
                double zNear = frontal ? crossLen / 2 + up : 0;
                // Frontal depth spans the full thickness plus padding on both sides, e.g. across 1
                // gives −(0.5+up) to +(0.5+up); the cross depth runs only from −(along/2+up) to 0,
                // so it covers one half of the element from its centre.
                double zFar = frontal ? crossLen / 2 + up : depth / 2 + up;

                var box = new BoundingBoxXYZ
                {
                    Transform = tr,
                    Min = new XYZ(-half, zmin, -zFar),
                    Max = new XYZ(half, zmax, zNear)
                };

                ViewSection sv;
                using (var t = new Transaction(doc, "Privavex: разрез по элементу"))
                {
                    t.Start();
                    sv = ViewSection.CreateSection(doc, type.Id, box);
                    // The name uses the element name, or the category name when the element has
                    // none, and is made unique.
                    sv.Name = RevitHelpers.UniqueViewName(doc,
                        (frontal ? "Фронтальный разрез — " : "Поперечный разрез — ") + (element.Name ?? element.Category?.Name));
                    t.Commit();
                }
                return sv;
            }
        }

        public static void SectionDialog(Autodesk.Revit.UI.UIDocument uidoc)
        {
            var elements = Selected(uidoc);
            // Exactly one element is required because the section is built around a single
            // element's box.
            if (elements.Count != 1) { RevitHelpers.Report("Выберите один элемент: стену, мебель, дверь, окно."); return; }

            var form = new PrivavexForm("Виды", "Разрез по элементу.",
                $"Элемент: {elements[0].Category?.Name} «{elements[0].Name}».", 560);
            var kind = form.AddCombo("Какой разрез", new[]
            {
                "Фронтальный — смотрит на элемент спереди",
                "Поперечный — режет элемент поперёк"
            }, 0);
            var open = form.AddCheck("Открыть созданный разрез", true);
            // Holds the last section created; with the box unchecked the dialog stays open and
            // several sections can be made.
            ViewSection created = null;
            form.AddPrimary("Создать разрез", () =>
            {
                created = SectionBy(uidoc.Document, elements[0], kind.SelectedIndex == 0);
                form.SetStatus("Создан вид «" + created.Name + "».");
                if (open.IsChecked == true) form.Close();
            });
            form.AddSecondary("Закрыть", form.Close);
            form.ShowDialog();
            // Only the last created section is opened, and only if the checkbox is still ticked
            // when the dialog closes.
            if (created != null && open.IsChecked == true) uidoc.ActiveView = created;
        }

        /// <summary>На каких видах и листах виден элемент.</summary>
        public static List<(View View, string Sheet)> FindOnViews(Document doc, ICollection<ElementId> ids)
        {
            var list = new List<(View, string)>();
            // Passes only elements whose ids are in the given set, so each view-scoped count below
            // is the number of those elements visible in that view.
            var filter = new ElementIdSetFilter(ids);
            // Templates, sheets, schedules and non-printable views are left out, so only
            // model-type views are checked.
            foreach (var v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                        .Where(v => !v.IsTemplate && !(v is ViewSheet) && !(v is ViewSchedule) && v.CanBePrinted))
            {
                try
                {
                    var vis = new FilteredElementCollector(doc, v.Id).WherePasses(filter).GetElementCount();
                    if (vis == 0) continue;
                    // The sheet number and name parameters are read from the view; when the number
                    // is empty the view is treated as not placed on a sheet and gets an empty
                    // label.
                    var number = v.get_Parameter(BuiltInParameter.VIEWPORT_SHEET_NUMBER)?.AsString();
                    var name = v.get_Parameter(BuiltInParameter.VIEWPORT_SHEET_NAME)?.AsString();
                    list.Add((v, string.IsNullOrEmpty(number) ? "" : number + " — " + name));
                }
                catch { /* вид, который не открыть */ }
            }
            // Sorted by the view type text first, then by name using NaturalComparer.
            return list.OrderBy(r => r.Item1.ViewType.ToString()).ThenBy(r => r.Item1.Name, new NaturalComparer()).ToList();
        }

        public static void FindOnViewsDialog(Autodesk.Revit.UI.UIDocument uidoc)
        {
            var doc = uidoc.Document;
            var ids = Selected(uidoc).Select(e => e.Id).ToList();
            if (ids.Count == 0) { RevitHelpers.Report("Выберите элемент — покажу, на каких видах и листах он виден."); return; }

            // The search runs once, before the form opens; the list is not refreshed while the
            // dialog is open.
            var found = FindOnViews(doc, ids);
            var form = new PrivavexForm("Виды", "Где виден элемент.",
                $"Элементов: {ids.Count}. Видов, где они видны: {found.Count}.", 640);
            var list = form.AddPreview("Виды и листы (выберите строку, чтобы открыть)", 280);
            PrivavexForm.Fill(list, found.Count == 0 ? new[] { "Элемент не виден ни на одном виде." }
                : found.Select(f => $"{f.View.ViewType}: {f.View.Name}" + (f.Sheet.Length > 0 ? "   →  лист " + f.Sheet : "")));

            View target = null;
            form.AddPrimary("Открыть вид", () =>
            {
                // The list rows are filled in the same order as found, so SelectedIndex indexes it
                // directly; when found is empty the single placeholder row is rejected here.
                if (found.Count == 0 || list.SelectedIndex < 0) { form.SetStatus("Выберите строку в списке."); return; }
                target = found[list.SelectedIndex].View;
                form.Close();
            });
            form.AddSecondary("Закрыть", form.Close);
            form.ShowDialog();
            if (target != null) uidoc.ActiveView = target;     // после закрытия окна — безопасный момент
        }
    }
}
