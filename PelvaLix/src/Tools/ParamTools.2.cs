/*
 * Two dialog commands that each write parameter values inside a single transaction and report
 * their counts in the form's status line. FillParameter lists writable, non-ElementId parameter
 * names found on the selected elements. SetValue then turns the typed text into each parameter's
 * storage type, optionally adding a running number. ParamsFromRooms gathers family instances by
 * selection, active view or whole project. For each one it finds a room with RoomOf and writes the
 * room number, name or both into a text parameter named by the user.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using PelvaLix.UI;

namespace PelvaLix.Tools
{
    public static class ParamTools
    {
        /// <summary>Writes one value into the chosen parameter of all selected elements; optionally appends 1, 2, 3… in pick order.</summary>
        public static void FillParameter(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            List<ElementId> ids = RevitHelpers.SelectedOrPickElements(uidoc, "Privavex: выберите элементы, затем «Готово»");
            if (ids == null || ids.Count == 0)
            {
                return;
            }

            // Ids that no longer resolve to an element are dropped.
            List<Element> elements = ids.Select(id => doc.GetElement(id)).Where(e => e != null).ToList();
            // Names are gathered across all elements, so a listed parameter may be absent on some
            // of them; those are counted as failures when writing.
            List<string> names = elements
                .SelectMany(e => e.Parameters.Cast<Parameter>())
                .Where(p => !p.IsReadOnly && p.StorageType != StorageType.ElementId && p.StorageType != StorageType.None)
                .Select(p => p.Definition.Name)
                .Distinct()
                .OrderBy(n => n)
                .ToList();

            var form = new PrivavexForm("Параметры", "Заполнитель параметров.",
                $"Элементов: {elements.Count}. Значение запишется всем.", 560);
            // IndexOf returns -1 when "Комментарии" is missing, and Math.Max turns that into the
            // first entry.
            var param = form.AddCombo("Параметр экземпляра", names, Math.Max(0, names.IndexOf("Комментарии")));
            var value = form.AddText("Значение (длины — в мм, да/нет — «да» или «нет»)", "");
            var counter = form.AddCheck("Нумеровать: добавить к значению 1, 2, 3… по порядку выбора", false);
            // Runs on each click, so pressing the button again writes again and restarts numbering
            // at 1.
            form.AddPrimary("Записать", () =>
            {
                if (param.SelectedItem == null)
                {
                    form.SetStatus("Выберите параметр.");
                    return;
                }

                string name = (string)param.SelectedItem;
                int ok = 0, bad = 0, counterValue = 1;
                using var t = new Transaction(doc, "Privavex: заполнитель параметров");
                t.Start();
                foreach (Element e in elements)
                {
                    Parameter p = e.LookupParameter(name);
                    // The counter advances for every element, even when its write fails. For
                    // example, value "A-" on three elements gives "A-1", "A-2" and "A-3".
                    string text = value.Text + (counter.IsChecked == true ? (counterValue++).ToString() : "");

                    if (p != null && !p.IsReadOnly && SetValue(p, text))
                    {
                        ok++;
                    }
                    else
                    {
                        bad++;
                    }
                }

                // All writes are committed together; rejected values only raise the bad count.
                t.Commit();
                form.SetStatus($"Записано: {ok}." + (bad > 0 ? $" Не удалось: {bad} (нет параметра или неверный формат)." : ""));
            });
            form.AddSecondary("Закрыть", form.Close);
            form.ShowDialog();
        }

        /// <summary>
        /// Writes room number and/or name into an element parameter of every family found:
        /// furniture, equipment, doors, windows, plumbing, lights, electrical etc.
        /// </summary>
        public static void ParamsFromRooms(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            var form = new PrivavexForm("Параметры", "Параметры по помещениям.",
                "Записывает в элементы номер и/или имя помещения, в котором они стоят.", 560);

            var scope = form.AddCombo("Какие элементы",
                new[] { "Выбранные", "Все на активном виде", "Все в проекте" },
                uidoc.Selection.GetElementIds().Count > 0 ? 0 : 1);
            var what = form.AddCombo("Что записать",
                new[] { "Номер помещения", "Имя помещения", "Номер и имя" }, 2);
            var target = form.AddText("В какой параметр (текстовый)", "Комментарии");
            form.AddNote("Берутся мебель, оборудование, двери, окна, сантехника, светильники и другие семейства." +
                         " Для дверей — помещение «В».");

            form.AddPrimary("Заполнить", () =>
            {
                IEnumerable<FamilyInstance> source;
                switch (scope.SelectedIndex)
                {
                    case 0:
                        // Selected items that are not FamilyInstance are silently left out.
                        source = uidoc.Selection.GetElementIds().Select(id => doc.GetElement(id)).OfType<FamilyInstance>();
                        break;
                    case 1:
                        source = new FilteredElementCollector(doc, doc.ActiveView.Id).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>();
                        break;
                    default:
                        source = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>();
                        break;
                }

                // Materialised before the transaction starts, so the collector is not enumerated
                // while the loop writes.
                List<FamilyInstance> list = source.ToList();
                int written = 0, outside = 0, noParam = 0;
                using (var t = new Transaction(doc, "Privavex: параметры по помещениям"))
                {
                    t.Start();
                    foreach (FamilyInstance fi in list)
                    {
                        Room room = RoomOf(doc, fi);
                        if (room == null)
                        {
                            outside++;
                            continue;
                        }

                        // The name is trimmed for lookup, but the status message shows the
                        // untrimmed text.
                        Parameter p = fi.LookupParameter(target.Text.Trim());
                        // Only writable string parameters are accepted; numeric parameters with
                        // this name count as noParam.
                        if (p == null || p.IsReadOnly || p.StorageType != StorageType.String)
                        {
                            noParam++;
                            continue;
                        }

                        string text = what.SelectedIndex == 0 ? room.Number
                            : what.SelectedIndex == 1 ? room.Name
                            : room.Number + " " + room.Name;
                        // A false result from Set falls into no counter, so written plus outside
                        // plus noParam can be less than list.Count.
                        if (p.Set(text))
                        {
                            written++;
                        }
                    }

                    t.Commit();
                }

                form.SetStatus($"Заполнено: {written} из {list.Count}. Вне помещений: {outside}. Без параметра «{target.Text}»: {noParam}.");
            });
            form.AddSecondary("Закрыть", form.Close);
            form.ShowDialog();
        }

        private static Room RoomOf(Document doc, FamilyInstance fi)
        {
            try
            {
                // Room is tried first, then ToRoom and then FromRoom, which is how a door gets its
                // "В" room.
                Room r = fi.Room ?? fi.ToRoom ?? fi.FromRoom;
                if (r != null)
                {
                    return r;
                }

                if (fi.Location is LocationPoint lp)
                {
                    // The point is lifted 0.3 feet (Revit's internal length unit) so that a point
                    // lying on a floor surface is tested inside the room's height.
                    return doc.GetRoomAtPoint(lp.Point + new XYZ(0, 0, 0.3));
                }
            }
            catch
            {
                // ignore
            }

            return null;
        }

        /// <summary>
        /// Returns true only when the conversion succeeds and Set reports success. ElementId and
        /// None storage, bad text, and exceptions all give false.
        /// </summary>
        public static bool SetValue(Parameter p, string text)
        {
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String:
                        return p.Set(text);
                    case StorageType.Integer:
                        string t = text.Trim().ToLowerInvariant();
                        // Text like " Да " is trimmed and lower-cased to "да", which stores 1; the
                        // yes/no words map to 1/0.
                        if (t == "да" || t == "yes" || t == "true") return p.Set(1);
                        if (t == "нет" || t == "no" || t == "false") return p.Set(0);
                        return int.TryParse(t, out int i) && p.Set(i);
                    case StorageType.Double:
                        // A comma is turned into a point first, so "12,5" parses as 12.5.
                        if (!double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                        {
                            return false;
                        }

                        ForgeTypeId unit = p.GetUnitTypeId();
                        // The number is taken in the parameter's own display unit and converted to
                        // internal units. With millimetres, for example, 1000 becomes about 3.28
                        // feet.
                        return p.Set(unit != null && UnitUtils.IsUnit(unit) ? UnitUtils.ConvertToInternalUnits(v, unit) : v);
                }
            }
            catch
            {
                // ignore
            }

            return false;
        }
    }
}
