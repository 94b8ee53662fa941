using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using PelvaLix.UI;

namespace PelvaLix.Tools
{
    /// <summary>
    /// Панель «Помещения»: отделка стен, развёртки, ведомость отделки, нумерация и проверка. The
    /// dialogs only gather options; the model work is in the internal functions, which return the
    /// report text.
    /// </summary>
    public static class RoomTools
    {
        internal const string NoRooms = "Не найдено помещений. Выберите помещения или откройте план, где они видны.";
        internal const string NoWallType = "В проекте нет типа стены для отделки.";
        internal const string NoRoomsInProject = "В проекте нет помещений.";

        // ---- отделка стен ----

        public static void WallFinish(UIApplication app)
        {
            UIDocument uidoc = app.ActiveUIDocument;
            Document doc = uidoc.Document;
            var rooms = FinishTools.PickRooms(uidoc, out string source);
            if (rooms.Count == 0) { RevitHelpers.Report(NoRooms); return; }
            // Only basic walls can line a room; curtain and stacked walls are not offered.
            var types = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>()
                .Where(t => t.Kind == WallKind.Basic).OrderBy(t => t.Name, new NaturalComparer()).ToList();
            if (types.Count == 0) { RevitHelpers.Report(NoWallType); return; }

            var form = new PrivavexForm("Помещения", "Отделка стен.",
                $"Помещений: {rooms.Count} ({source}). Стены отделки — по чистовому контуру, на уровне и по высоте помещения.", 560);
            ComboBox type = form.AddCombo("Тип стены отделки", types.Select(t => t.Name), 0);
            form.AddNote("Отделка идёт только вдоль стен (не по разделителям) и не меняет границы помещений.");
            form.AddPrimary("Создать отделку", () => form.SetStatus(MakeWallFinish(doc, rooms, types[type.SelectedIndex].Id)));
            form.AddSecondary("Закрыть", form.Close);
            form.ShowDialog();
        }

        /// <summary>
        /// One finish wall per straight wall segment of each room's finish boundary. Revit runs
        /// outer loops counterclockwise and holes clockwise, so the room is always to the left of
        /// a segment: the new wall's centreline is moved half its width that way, and its outer
        /// face lies on the wall's finish face.
        /// </summary>
        internal static string MakeWallFinish(Document doc, IList<Room> rooms, ElementId wallTypeId)
        {
            if (rooms.Count == 0) return NoRooms;
            if (doc.GetElement(wallTypeId) is not WallType type) return NoWallType;
            var options = new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };
            int created = 0, curved = 0;
            var skipped = new List<string>();
            using (var t = new Transaction(doc, "Privavex: отделка стен"))
            {
                t.Start();
                foreach (var room in rooms)
                {
                    string label = (room.Number + " " + room.Name).Trim();
                    try
                    {
                        var loops = room.GetBoundarySegments(options);
                        if (loops == null || loops.Count == 0) { skipped.Add(label + ": нет контура"); continue; }
                        foreach (BoundarySegment segment in loops.SelectMany(l => l))
                        {
                            // Room separation lines and columns bound rooms too, but only walls get a finish.
                            if (doc.GetElement(segment.ElementId) is not Wall) continue;
                            if (segment.GetCurve() is not Line line) { curved++; continue; }
                            XYZ d = line.Direction;
                            XYZ inward = new XYZ(-d.Y, d.X, 0) * (type.Width / 2);
                            var axis = Line.CreateBound(line.GetEndPoint(0) + inward, line.GetEndPoint(1) + inward);
                            Wall wall = Wall.Create(doc, axis, wallTypeId, room.LevelId, room.UnboundedHeight, room.BaseOffset, false, false);
                            // Отделка не должна менять границы и площадь помещения.
                            wall.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING)?.Set(0);
                            created++;
                        }
                    }
                    catch (Exception ex) { skipped.Add(label + ": " + ex.Message); }
                }
                t.Commit();
            }
            string message = $"Создано стен отделки: {created}.";
            if (curved > 0) message += $" Криволинейные участки пропущены: {curved}.";
            if (skipped.Count > 0) message += " Пропущено помещений: " + skipped.Count + " — " + string.Join("; ", skipped.Take(3));
            return message;
        }

        // ---- развёртки ----

        public static void RoomElevations(UIApplication app)
        {
            UIDocument uidoc = app.ActiveUIDocument;
            var rooms = FinishTools.PickRooms(uidoc, out _);
            RevitHelpers.Report(MakeElevations(uidoc.Document, rooms));
        }

        /// <summary>
        /// One interior elevation per wall segment of each room's outer boundary: a marker stands
        /// a metre inside the room in front of the wall and is turned to face it squarely; the
        /// crop takes the wall's length and the room's height, the far clip stops just behind the
        /// wall.
        /// </summary>
        internal static string MakeElevations(Document doc, IList<Room> rooms)
        {
            if (rooms.Count == 0) return NoRooms;
            var type = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(v => v.ViewFamily == ViewFamily.Elevation);
            if (type == null) return "В проекте нет типа вида «Фасад».";
            var plans = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .Where(v => !v.IsTemplate && v.GenLevel != null).ToList();
            var options = new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };
            double pad = RevitHelpers.MmToFt(300), back = RevitHelpers.MmToFt(1000);
            int created = 0;
            var skipped = new List<string>();
            using (var t = new Transaction(doc, "Privavex: развёртки помещений"))
            {
                t.Start();
                foreach (var room in rooms)
                {
                    string label = (room.Number + " " + room.Name).Trim();
                    // The marker needs a plan of the room's level; the active view is preferred when it is one.
                    ViewPlan plan = doc.ActiveView is ViewPlan active && active.GenLevel?.Id == room.LevelId ? active
                        : plans.FirstOrDefault(p => p.GenLevel.Id == room.LevelId);
                    if (plan == null) { skipped.Add(label + ": нет плана уровня"); continue; }
                    double z0 = (room.Level?.Elevation ?? 0) + room.BaseOffset;
                    int k = 0;
                    try
                    {
                        var loops = room.GetBoundarySegments(options);
                        if (loops == null || loops.Count == 0) { skipped.Add(label + ": нет контура"); continue; }
                        // Only the outer loop: the holes are columns and shafts, not the room's walls.
                        foreach (BoundarySegment segment in loops[0])
                        {
                            if (doc.GetElement(segment.ElementId) is not Wall) continue;
                            Curve c = segment.GetCurve();
                            XYZ p = c.GetEndPoint(0), q = c.GetEndPoint(1);
                            XYZ d = new XYZ(q.X - p.X, q.Y - p.Y, 0);
                            if (d.GetLength() < 1e-6) continue;
                            d = d.Normalize();
                            var look = new XYZ(d.Y, -d.X, 0);                    // из помещения на стену
                            XYZ origin = new XYZ((p.X + q.X) / 2, (p.Y + q.Y) / 2, z0) - look * back;
                            var marker = ElevationMarker.CreateElevationMarker(doc, type.Id, origin, 50);
                            ViewSection view = marker.CreateElevation(doc, plan.Id, 0);
                            // Whichever way index 0 looks, the marker is turned until the view faces the wall.
                            double angle = view.ViewDirection.Negate().AngleOnPlaneTo(look, XYZ.BasisZ);
                            if (Math.Abs(angle) > 1e-9)
                                ElementTransformUtils.RotateElement(doc, marker.Id, Line.CreateBound(origin, origin + XYZ.BasisZ), angle);
                            doc.Regenerate();
                            // The crop box is in the view's frame: X along the wall, Y up, Z towards the viewer.
                            BoundingBoxXYZ crop = view.CropBox;
                            Transform toView = crop.Transform.Inverse;
                            XYZ a = toView.OfPoint(new XYZ(p.X, p.Y, z0)), b = toView.OfPoint(new XYZ(q.X, q.Y, z0 + room.UnboundedHeight));
                            view.CropBoxActive = true;
                            view.CropBox = new BoundingBoxXYZ
                            {
                                Transform = crop.Transform,
                                Min = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z) - pad),
                                Max = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), crop.Max.Z)
                            };
                            ViewTools.SetUniqueName(view, $"{label} — развёртка {++k}");
                            created++;
                        }
                    }
                    catch (Exception ex) { skipped.Add(label + ": " + ex.Message); }
                }
                t.Commit();
            }
            string message = $"Создано развёрток: {created}.";
            if (skipped.Count > 0) message += " Пропущено помещений: " + skipped.Count + " — " + string.Join("; ", skipped.Take(3));
            return message;
        }

        // ---- ведомость отделки ----

        public static void FinishSchedule(UIApplication app)
        {
            UIDocument uidoc = app.ActiveUIDocument;
            string text = MakeFinishSchedule(uidoc.Document, out ViewSchedule schedule);
            if (schedule != null) uidoc.ActiveView = schedule;
            RevitHelpers.Report(text);
        }

        // Столбцы ведомости: номер, имя, отделка пола, стен и потолка.
        static readonly BuiltInParameter[] FinishFields =
        {
            BuiltInParameter.ROOM_NUMBER, BuiltInParameter.ROOM_NAME, BuiltInParameter.ROOM_FINISH_FLOOR,
            BuiltInParameter.ROOM_FINISH_WALL, BuiltInParameter.ROOM_FINISH_CEILING
        };

        /// <summary>A room schedule with the finish fields, sorted by number. Nothing is made when the project has no rooms.</summary>
        internal static string MakeFinishSchedule(Document doc, out ViewSchedule schedule)
        {
            schedule = null;
            int count = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).GetElementCount();
            if (count == 0) return NoRoomsInProject;
            using (var t = new Transaction(doc, "Privavex: ведомость отделки"))
            {
                t.Start();
                schedule = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_Rooms));
                ViewTools.SetUniqueName(schedule, "Ведомость отделки помещений");
                ScheduleDefinition definition = schedule.Definition;
                var fields = definition.GetSchedulableFields();
                foreach (var parameter in FinishFields)
                {
                    var field = fields.FirstOrDefault(f => f.ParameterId == new ElementId(parameter));
                    if (field != null) definition.AddField(field);
                }
                definition.AddSortGroupField(new ScheduleSortGroupField(definition.GetFieldId(0)));
                t.Commit();
            }
            return $"Создана ведомость «{schedule.Name}»: помещений {count}.";
        }

        // ---- нумерация ----

        public static void NumberRooms(UIApplication app)
        {
            UIDocument uidoc = app.ActiveUIDocument;
            Document doc = uidoc.Document;
            var picked = FinishTools.PickRooms(uidoc, out string source);
            if (picked.Count == 0) { RevitHelpers.Report(NoRooms); return; }
            var rooms = ReadingOrder(picked);

            var form = new PrivavexForm("Помещения", "Нумерация помещений.",
                $"Помещений: {rooms.Count} ({source}). Порядок — как при чтении плана: сверху вниз, слева направо.");
            var (prefix, start) = form.AddTextPair("Префикс", "", "Начать с", "1");
            var step = form.AddText("Шаг", "1");
            var preview = form.AddPreview("Предпросмотр", 180);

            // Bad input falls back as in the sheet numbering: start 1, a step of 0 or unparsed becomes 1.
            (int, int) Parsed()
            {
                if (!int.TryParse(start.Text, out int s0)) s0 = 1;
                int.TryParse(step.Text, out int st);
                return (s0, st == 0 ? 1 : st);
            }
            void UpdatePreview()
            {
                preview.Items.Clear();
                var (s0, st) = Parsed();
                var nums = Numbers(rooms.Count, prefix.Text, s0, st);
                for (int i = 0; i < rooms.Count; i++)
                    preview.Items.Add($"{rooms[i].Number}  →  {nums[i]}   {rooms[i].Name}");
            }
            foreach (var tb in new[] { prefix, start, step })
                tb.TextChanged += (s, e) => UpdatePreview();
            UpdatePreview();

            form.AddPrimary("Перенумеровать", () =>
            {
                var (s0, st) = Parsed();
                form.SetStatus(Renumber(doc, rooms, prefix.Text, s0, st));
                UpdatePreview();
            });
            form.AddSecondary("Закрыть", form.Close);
            form.ShowDialog();
        }

        internal static List<string> Numbers(int count, string prefix, int start, int step)
            => Enumerable.Range(0, count).Select(i => prefix + (start + i * step)).ToList();

        /// <summary>
        /// Reading order: level by level from the lowest, then rows from the top down, left to
        /// right within a row. Rooms whose points are less than a metre apart in Y share a row.
        /// </summary>
        internal static List<Room> ReadingOrder(IEnumerable<Room> rooms)
        {
            double row = RevitHelpers.MmToFt(1000);
            XYZ At(Room r) => (r.Location as LocationPoint)?.Point ?? XYZ.Zero;
            var result = new List<Room>();
            foreach (var level in rooms.GroupBy(r => r.Level?.Elevation ?? 0).OrderBy(g => g.Key))
            {
                var rest = level.OrderByDescending(r => At(r).Y).ToList();
                while (rest.Count > 0)
                {
                    double top = At(rest[0]).Y;
                    var line = rest.TakeWhile(r => top - At(r).Y < row).ToList();
                    result.AddRange(line.OrderBy(r => At(r).X));
                    rest.RemoveRange(0, line.Count);
                }
            }
            return result;
        }

        /// <summary>Numbers the rooms in reading order; a number held by a room outside the set refuses the whole run.</summary>
        internal static string Renumber(Document doc, IList<Room> rooms, string prefix, int start, int step)
        {
            if (rooms.Count == 0) return NoRooms;
            var ordered = ReadingOrder(rooms);
            var nums = Numbers(ordered.Count, prefix, start, step == 0 ? 1 : step);
            // занятые номера вне выбранного набора — не трогаем
            var taken = new HashSet<string>(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).OfType<Room>()
                .Where(r => !ordered.Any(x => x.Id == r.Id)).Select(r => r.Number));
            var clash = nums.FirstOrDefault(n => taken.Contains(n));
            if (clash != null) return $"Номер «{clash}» уже занят другим помещением.";
            using (var t = new Transaction(doc, "Privavex: нумерация помещений"))
            {
                t.Start();
                for (int i = 0; i < ordered.Count; i++) ordered[i].Number = nums[i];
                t.Commit();
            }
            return $"Перенумеровано помещений: {ordered.Count} ({nums[0]} … {nums[^1]}).";
        }

        // ---- проверка ----

        public static void CheckRooms(UIApplication app) => RevitHelpers.Report(Check(app.ActiveUIDocument.Document));

        /// <summary>
        /// Every room of the project, placed or not. A placed room with no area is redundant when
        /// it stands inside another room, and unenclosed otherwise.
        /// </summary>
        internal static string Check(Document doc)
        {
            var rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).OfType<Room>()
                .OrderBy(r => r.Number, new NaturalComparer()).ToList();
            if (rooms.Count == 0) return NoRoomsInProject;
            var placed = rooms.Where(r => r.Area > 0).ToList();
            var unplaced = new List<string>();
            var unenclosed = new List<string>();
            var redundant = new List<string>();
            var unnamed = new List<string>();
            foreach (var room in rooms)
            {
                string name = room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString();
                string label = (room.Number + " " + name).Trim();
                if (label.Length == 0) label = "id " + room.Id;
                if (room.Location is not LocationPoint point) unplaced.Add(label);
                else if (room.Area <= 0)
                {
                    // Проверяем на метр выше уровня — точка на самом полу может не попасть в объём.
                    XYZ p = point.Point + new XYZ(0, 0, RevitHelpers.MmToFt(1000));
                    (placed.Any(o => o.LevelId == room.LevelId && o.IsPointInRoom(p)) ? redundant : unenclosed).Add(label);
                }
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(room.Number)) unnamed.Add(label);
            }
            var lines = new List<string> { $"Помещений в проекте: {rooms.Count}." };
            void Add(string title, List<string> list)
            {
                if (list.Count > 0) lines.Add($"{title}: {list.Count} — " + string.Join(", ", list.Take(10)) + (list.Count > 10 ? " …" : ""));
            }
            Add("Не размещены", unplaced);
            Add("Не окружены", unenclosed);
            Add("Избыточные", redundant);
            Add("Без имени или номера", unnamed);
            if (lines.Count == 1) lines.Add("Ошибок не найдено.");
            return string.Join("\n", lines);
        }
    }
}
