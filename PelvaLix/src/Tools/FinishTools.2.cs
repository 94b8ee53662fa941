/*
 * Builds one floor or ceiling per room, traced along the room boundary at the wall finish faces.
 * GenerateFloors and GenerateCeilings both call Generate, which differs only by the isFloor flag.
 * Generate gets rooms from PickRooms, lists the matching element types, and opens a dialog. Its
 * primary button parses the offset and creates every element inside one transaction, with outlines
 * taken from Loops. A failure in one room is recorded and skipped, so the other rooms are still
 * created and committed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using PelvaLix.UI;

namespace PelvaLix.Tools;

public static class FinishTools
{
    // ---------- Генератор потолков и полов ----------

    public static void GenerateFloors(UIDocument uidoc) => Generate(uidoc, isFloor: true);
    public static void GenerateCeilings(UIDocument uidoc) => Generate(uidoc, isFloor: false);

    private static void Generate(UIDocument uidoc, bool isFloor)
    {
        Document doc = uidoc.Document;
        // PickRooms also returns a label saying where the rooms came from, which is shown in the
        // dialog header.
        List<Room> rooms = PickRooms(uidoc, out string source);
        if (rooms.Count == 0)
        {
            RevitHelpers.Report("Не найдено помещений. Выберите помещения или откройте план, где они видны.");
            return;
        }
        // Foundation slabs are left out of the floor types; every ceiling type is offered.
        List<ElementType> types = isFloor
            ? new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>()
                .Where(t => !t.IsFoundationSlab).Cast<ElementType>().ToList()
            : new FilteredElementCollector(doc).OfClass(typeof(CeilingType)).Cast<ElementType>().ToList();
        types = types.OrderBy(t => t.Name, new NaturalComparer()).ToList();
        if (types.Count == 0)
        {
            RevitHelpers.Report(isFloor ? "В проекте нет типов перекрытий." : "В проекте нет типов потолков.");
            return;
        }

        var form = new PrivavexForm("Отделка",
            isFloor ? "Генератор полов." : "Генератор потолков.",
            $"Помещений: {rooms.Count} ({source}). Контур — по чистовой отделке стен.");
        var type = form.AddCombo(isFloor ? "Тип пола" : "Тип потолка", types.Select(t => t.Name).ToArray(), 0);
        // The default is 0 mm for floors and 2700 mm for ceilings, measured from the room's level.
        var offset = form.AddText(isFloor ? "Смещение от уровня, мм" : "Высота потолка от уровня, мм", isFloor ? "0" : "2700");
        var nameToComment = form.AddCheck("Записать номер и имя помещения в «Комментарии»", true);
        form.AddNote(isFloor
            ? "Отверстия помещения (колонны, шахты) учитываются как вырезы."
            : "Потолок строится по тому же контуру, что и помещение.");

        form.AddPrimary(isFloor ? "Создать полы" : "Создать потолки", () =>
        {
            // A comma is swapped for a dot and the text is parsed with the invariant culture, so
            // both "2,5" and "2.5" give 2.5. Text that is not a number stops here, before any
            // transaction starts.
            if (!double.TryParse(offset.Text.Replace(',', '.'),
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double offsetMm))
            {
                form.SetStatus("Смещение — число в миллиметрах.");
                return;
            }
            ElementType chosen = types[type.SelectedIndex];
            // Finish boundaries trace the finish faces of the walls rather than their centre
            // lines.
            var options = new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };
            int created = 0;
            var skipped = new List<string>();
            // All rooms share one transaction. The per-room catch keeps a single bad outline from
            // rolling back the rooms that succeeded.
            using (var tx = new Transaction(doc, isFloor ? "Privavex: генератор полов" : "Privavex: генератор потолков"))
            {
                tx.Start();
                foreach (Room r in rooms)
                {
                    // If the room name is empty, this label ends with a space, which Trim removes
                    // before the label is written to the comment.
                    string number = r.Number + " " + r.Name;
                    try
                    {
                        var loops = Loops(r, options);
                        if (loops.Count == 0) { skipped.Add(number + ": нет контура"); continue; }
                        Element created_el;
                        if (isFloor)
                        {
                            var f = Floor.Create(doc, loops, chosen.Id, r.LevelId);
                            // The millimetre offset is converted to feet. The ?. skips the Set
                            // call if the element has no such parameter.
                            f.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(RevitHelpers.MmToFt(offsetMm));
                            created_el = f;
                        }
                        else
                        {
                            var c = Ceiling.Create(doc, loops, chosen.Id, r.LevelId);
                            c.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM)?.Set(RevitHelpers.MmToFt(offsetMm));
                            created_el = c;
                        }
                        // IsChecked is nullable, and null counts as unchecked.
                        if (nameToComment.IsChecked ?? false)
                            created_el.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(number.Trim());
                        created++;
                    }
                    catch (Exception ex) { skipped.Add(number + ": " + ex.Message); }
                }
                tx.Commit();
            }
            string msg = $"Создано {(isFloor ? "полов" : "потолков")}: {created}.";
            // Only the first three reasons are listed, although the count covers all of them: with
            // 5 skips the message shows 5 and three reasons.
            if (skipped.Count > 0) msg += $" Пропущено: {skipped.Count} — {string.Join("; ", skipped.Take(3))}";
            form.SetStatus(msg);
        });
        form.AddSecondary("Закрыть", form.Close);
        form.ShowDialog();
    }

    /// <summary>Выбранные помещения; если ничего не выбрано — все на активном виде плана.</summary>
    public static List<Room> PickRooms(UIDocument uidoc, out string source)
    {
        Document doc = uidoc.Document;
        // Only rooms with a positive area are kept, so selected rooms with zero area are dropped.
        var rooms = uidoc.Selection.GetElementIds()
            .Select(id => doc.GetElement(id)).OfType<Room>().Where(r => r.Area > 0).ToList();
        source = "выбранные";
        // The active-view fallback runs only when the selection gives no usable room. The
        // collector is limited to elements visible in that view.
        if (rooms.Count == 0 && doc.ActiveView != null)
        {
            rooms = new FilteredElementCollector(doc, doc.ActiveView.Id)
                .OfCategory(BuiltInCategory.OST_Rooms).OfType<Room>().Where(r => r.Area > 0).ToList();
            source = "все на активном виде";
        }
        return rooms.OrderBy(r => r.Number, new NaturalComparer()).ToList();
    }

    /// <summary>
    /// Each boundary segment list becomes one CurveLoop, in the order returned. Loops after the
    /// first reach Create as extra loops, which carry the room's openings.
    /// </summary>
    private static List<CurveLoop> Loops(Room room, SpatialElementBoundaryOptions opts)
    {
        var loops = new List<CurveLoop>();
        var segmentsList = room.GetBoundarySegments(opts);
        // A null result gives an empty list, which Generate reports as "no outline".
        if (segmentsList == null) return loops;
        foreach (var segments in segmentsList)
        {
            var loop = new CurveLoop();
            foreach (var seg in segments) loop.Append(seg.GetCurve());
            loops.Add(loop);
        }
        return loops;
    }
}
