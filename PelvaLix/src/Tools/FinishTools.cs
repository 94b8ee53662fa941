/*
 * Creates one floor or one ceiling per room, using the room's finish-face boundary as its sketch.
 * Generate gets rooms from PickRooms, which takes the current selection or falls back to every
 * room on the active view. It then lists the available types and opens a form. The primary button
 * parses the offset and, inside one transaction, turns each room's boundary into curve loops with
 * Loops and creates the element on the room's level. Rooms that throw are recorded with their
 * error text rather than stopping the batch, and the status line reports the count created plus
 * the first three skip reasons.
 */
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
    /// <summary>Floors and ceilings generated from room boundaries (architectural finish, not engineering).</summary>
    public static class FinishTools
    {
        public static void GenerateFloors(UIDocument uidoc) => Generate(uidoc, true);
        public static void GenerateCeilings(UIDocument uidoc) => Generate(uidoc, false);

        static void Generate(UIDocument uidoc, bool isFloor)
        {
            Document doc = uidoc.Document;
            var rooms = PickRooms(uidoc, out string source);
            if (rooms.Count == 0)
            {
                RevitHelpers.Report("Не найдено помещений. Выберите помещения или откройте план, где они видны.");
                return;
            }

            // Foundation slabs are left out of the floor types, while ceiling types are taken as
            // they are. Both branches end as an ElementType list, so one sorted list feeds the
            // combo, which preselects index 0, the first name in that order.
            var types = isFloor
                ? new FilteredElementCollector(doc).OfClass(typeof(FloorType))
                    .Cast<FloorType>().Where(t => !t.IsFoundationSlab).Cast<ElementType>().ToList()
                : new FilteredElementCollector(doc).OfClass(typeof(CeilingType)).Cast<ElementType>().ToList();
            types = types.OrderBy(t => t.Name, new NaturalComparer()).ToList();
            if (types.Count == 0)
            {
                RevitHelpers.Report(isFloor ? "В проекте нет типов перекрытий." : "В проекте нет типов потолков.");
                return;
            }

            var form = new PrivavexForm("Отделка",
                isFloor ? "Генератор полов." : "Генератор потолков.",
                $"Помещений: {rooms.Count} ({source}). Контур — по чистовой отделке стен.", 560);
            ComboBox type = form.AddCombo(isFloor ? "Тип пола" : "Тип потолка",
                types.Select(t => t.Name), 0);
            TextBox offset = form.AddText(isFloor ? "Смещение от уровня, мм" : "Высота потолка от уровня, мм",
                isFloor ? "0" : "2700");
            CheckBox nameToComment = form.AddCheck("Записать номер и имя помещения в «Комментарии»", true);
            form.AddNote(isFloor
                ? "Отверстия помещения (колонны, шахты) учитываются как вырезы."
                : "Потолок строится по тому же контуру, что и помещение.");
            form.AddPrimary(isFloor ? "Создать полы" : "Создать потолки", () =>
            {
                // Commas become dots and parsing uses the invariant culture, so "2700,5" and
                // "2700.5" both read as 2700.5. Text that still fails leaves the form open with a
                // status message and creates nothing.
                if (!double.TryParse(offset.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double offsetMm))
                {
                    form.SetStatus("Смещение — число в миллиметрах.");
                    return;
                }
                // SelectedIndex indexes the same sorted list that filled the combo, so names and
                // ids must stay in the same order.
                ElementId typeId = types[type.SelectedIndex].Id;
                // The Finish location makes the outline follow the finish faces of the walls
                // rather than their centre lines or cores.
                var options = new SpatialElementBoundaryOptions
                {
                    SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
                };
                int created = 0;
                var skipped = new List<string>();
                // A single transaction covers all rooms, and each room's failure is caught inside
                // the loop, so the successful elements still commit together.
                using (var t = new Transaction(doc, isFloor ? "Privavex: генератор полов" : "Privavex: генератор потолков"))
                {
                    t.Start();
                    foreach (var room in rooms)
                    {
                        string label = room.Number + " " + room.Name;
                        try
                        {
                            var loops = Loops(room, options);
                            if (loops.Count == 0)
                            {
                                skipped.Add(label + ": нет контура");
                                continue;
                            }
                            Element made;
                            if (isFloor)
                            {
                                var floor = Floor.Create(doc, loops, typeId, room.LevelId);
                                // The millimetre value is converted with RevitHelpers.MmToFt
                                // before it is written. The null-conditional skips the write if
                                // the element has no such parameter.
                                floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(RevitHelpers.MmToFt(offsetMm));
                                made = floor;
                            }
                            else
                            {
                                var ceiling = Ceiling.Create(doc, loops, typeId, room.LevelId);
                                ceiling.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM)?.Set(RevitHelpers.MmToFt(offsetMm));
                                made = ceiling;
                            }
                            // IsChecked is a nullable bool, hence the comparison with true. Trim
                            // drops the stray space when the room's number or name is empty.
                            if (nameToComment.IsChecked == true)
                                made.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(label.Trim());
                            created++;
                        }
                        catch (Exception ex)
                        {
                            skipped.Add(label + ": " + ex.Message);
                        }
                    }
                    t.Commit();
                }
                string message = (isFloor ? "Создано полов: " : "Создано потолков: ") + created + ".";
                // The count covers every skipped room, but only the first three reasons are
                // listed, to keep the status line short.
                if (skipped.Count > 0) message += " Пропущено: " + skipped.Count + " — " + string.Join("; ", skipped.Take(3));
                form.SetStatus(message);
            });
            form.AddSecondary("Закрыть", form.Close);
            form.ShowDialog();
        }

        /// <summary>
        /// Rooms with zero area, such as unplaced or unenclosed ones, are dropped on both paths.
        /// The fallback to the active view runs only when the selection yields no usable room. The
        /// source text ends up in the form's header, and the result is sorted by room number with
        /// NaturalComparer.
        /// </summary>
        public static List<Room> PickRooms(UIDocument uidoc, out string source)
        {
            Document doc = uidoc.Document;
            var picked = uidoc.Selection.GetElementIds().Select(id => doc.GetElement(id))
                .OfType<Room>().Where(r => r.Area > 0).ToList();
            source = "выбранные";
            if (picked.Count == 0 && doc.ActiveView != null)
            {
                picked = new FilteredElementCollector(doc, doc.ActiveView.Id)
                    .OfCategory(BuiltInCategory.OST_Rooms).OfType<Room>().Where(r => r.Area > 0).ToList();
                source = "все на активном виде";
            }
            return picked.OrderBy(r => r.Number, new NaturalComparer()).ToList();
        }

        /// <summary>
        /// Each inner list returned by GetBoundarySegments becomes one CurveLoop: the outer outline
        /// plus any holes, which Floor.Create turns into openings. A null result gives an empty
        /// list, which Generate reports as a room with no outline. Append throws if segments are
        /// not contiguous, and that exception is caught per room by the caller.
        /// </summary>
        static List<CurveLoop> Loops(Room room, SpatialElementBoundaryOptions opts)
        {
            var loops = new List<CurveLoop>();
            IList<IList<BoundarySegment>> segments = room.GetBoundarySegments(opts);
            if (segments == null) return loops;
            foreach (IList<BoundarySegment> loopSegments in segments)
            {
                var loop = new CurveLoop();
                foreach (BoundarySegment segment in loopSegments) loop.Append(segment.GetCurve());
                loops.Add(loop);
            }
            return loops;
        }
    }
}
