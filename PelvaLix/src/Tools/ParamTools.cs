/*
 * Two Revit commands write values into instance parameters. FillParameter writes one entered text,
 * optionally numbered, into a chosen parameter of the selected elements. ParamsFromRooms writes
 * the number and/or name of the room each family instance stands in. Each builds a PrivavexForm
 * and does its work in the primary button's callback, using one transaction per click, then
 * reports counts on the form's status line. SetValue converts text by storage type, and RoomOf
 * finds an instance's room.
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
    /// <summary>
    /// Параметры: элементам выбранного проекта записывается одно значение,
    /// автоматически по помещениям или по порядку выбора (нумерация).
    /// </summary>
    public static class ParamTools
    {
        /// <summary>Задать/перезаписать параметр всем выбранным элементам.</summary>
        public static void FillParameter(UIDocument uidoc)
        {
            Document doc = uidoc.Document;

            var sel = RevitHelpers.SelectedOrPickElements(uidoc,
                "Privavex: выберите элементы, затем «Готово»");
            // Returns without a form when the pick gave null or nothing.
            if (sel == null || sel.Count == 0) return;

            // Ids that no longer resolve to an element are dropped before the count shown in the
            // form.
            var elements = sel.Select(id => doc.GetElement(id)).Where(e => e != null).ToList();

            // Имена параметров экземпляра, объединение по всем элементам
            var names = elements.SelectMany(e => e.Parameters.Cast<Parameter>())
                .Where(p => !p.IsReadOnly && p.StorageType != StorageType.ElementId && p.StorageType != StorageType.None)
                .Select(p => p.Definition.Name).Distinct().OrderBy(n => n).ToList();

            // The combo lists every writable, non-ElementId parameter name found on any of the
            // elements, sorted. A name that only some elements have fails on the rest, and those
            // failures are counted in the status.
            var form = new PrivavexForm("Параметры", "Заполнитель параметров.",
                $"Элементов: {elements.Count}. Значение запишется всем.", 560);
            // IndexOf gives −1 when "Комментарии" is absent, so the default falls back to the
            // first name.
            var param = form.AddCombo("Параметр экземпляра", names, Math.Max(0, names.IndexOf("Комментарии")));
            var value = form.AddText("Значение (длины — в мм, да/нет — «да» или «нет»)", "");
            var counter = form.AddCheck(
                "Нумеровать: добавить к значению 1, 2, 3… по порядку выбора", false);

            form.AddPrimary("Записать", () =>
            {
                if (param.SelectedItem == null) { form.SetStatus("Выберите параметр."); return; }
                string pname = (string)param.SelectedItem;
                // While numbering is on, n advances for every element, including those whose write
                // fails, so the numbers follow positions in the element list rather than
                // successful writes.
                int ok = 0, fail = 0, n = 1;
                using (Transaction tx = new Transaction(doc, "Privavex: заполнитель параметров"))
                {
                    tx.Start();
                    foreach (Element e in elements)
                    {
                        Parameter p = e.LookupParameter(pname);
                        // Example: value "A-" with numbering gives "A-1", "A-2", "A-3" in list
                        // order; an empty value writes the numbers alone.
                        string valueText = value.Text + (counter.IsChecked == true ? (n++).ToString() : "");
                        if (p != null && !p.IsReadOnly && SetValue(p, valueText)) ok++;
                        else fail++;
                    }
                    // Commits even when some writes failed, so the successful ones stay; each
                    // click is a separate undoable transaction.
                    tx.Commit();
                }
                form.SetStatus($"Записано: {ok}." +
                               (fail > 0 ? $" Не удалось: {fail} (нет параметра или неверный формат)." : ""));
            });
            form.AddSecondary("Закрыть", form.Close);
            form.ShowDialog();
        }

        /// <summary>Записать значение в параметр, тип определяется по StorageType.</summary>
        public static bool SetValue(Parameter p, string text)
        {
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String:
                        // Text parameters take the string unchanged, untrimmed.
                        return p.Set(text);
                    case StorageType.Integer:
                        // Integer storage also covers yes/no parameters, so the Russian and
                        // English yes/no words map to 1 and 0 before an integer parse is tried;
                        // "Да " becomes "да" and sets 1.
                        var t = text.Trim().ToLowerInvariant();
                        if (t == "да" || t == "yes" || t == "true") return p.Set(1);
                        if (t == "нет" || t == "no" || t == "false") return p.Set(0);
                        return int.TryParse(t, out int i) && p.Set(i);
                    case StorageType.Double:
                        // A comma decimal separator is accepted: "12,5" parses as 12.5 whatever
                        // the system culture.
                        if (!double.TryParse(text.Replace(',', '.'), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out double d)) return false;
                        // The number is taken in the unit the parameter reports and converted to
                        // Revit internal units; when no unit applies it is stored as given.
                        ForgeTypeId spec = p.GetUnitTypeId();
                        return p.Set(spec != null && UnitUtils.IsUnit(spec)
                            ? UnitUtils.ConvertToInternalUnits(d, spec) : d);
                }
            }
            catch { }
            // Reached for ElementId and other storage types, for unparseable text, and for any
            // exception from Set.
            return false;
        }

        /// <summary>
        /// Заполнить параметр по помещениям: для каждого элемента определяется,
        /// в каком помещении он стоит, и в параметр записывается номер и/или имя.
        /// </summary>
        public static void ParamsFromRooms(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            var form = new PrivavexForm("Параметры", "Параметры по помещениям.",
                "Записывает в элементы номер и/или имя помещения, в котором они стоят.", 560);
            // The default is "Выбранные" when something is selected as the form opens, otherwise
            // the active view. The choice is read at click time, so case 0 uses the selection
            // current at that moment.
            var scope = form.AddCombo("Какие элементы", new[]
            {
                "Выбранные", "Все на активном виде", "Все в проекте"
            }, uidoc.Selection.GetElementIds().Count > 0 ? 0 : 1);
            var what = form.AddCombo("Что записать", new[]
            {
                "Номер помещения", "Имя помещения", "Номер и имя"
            }, 2);
            var target = form.AddText("В какой параметр (текстовый)", "Комментарии");
            form.AddNote("Берутся мебель, оборудование, двери, окна, сантехника, светильники и другие семейства. Для дверей — помещение «В».");

            form.AddPrimary("Заполнить", () =>
            {
                IEnumerable<FamilyInstance> items;
                switch (scope.SelectedIndex)
                {
                    case 0:
                        // Only FamilyInstance elements are kept; other kinds of selected elements
                        // are ignored and appear in no tally.
                        items = uidoc.Selection.GetElementIds()
                            .Select(id => doc.GetElement(id)).OfType<FamilyInstance>();
                        break;
                    case 1:
                        items = new FilteredElementCollector(doc, doc.ActiveView.Id)
                            .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>();
                        break;
                    default:
                        items = new FilteredElementCollector(doc)
                            .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>();
                        break;
                }
                // Materialised once so the total in the status matches the elements processed.
                var list = items.ToList();
                int done = 0, outside = 0, noparam = 0;
                using (Transaction tx = new Transaction(doc, "Privavex: параметры по помещениям"))
                {
                    tx.Start();
                    foreach (FamilyInstance fi in list)
                    {
                        Room room = RoomOf(doc, fi);
                        if (room == null) { outside++; continue; }
                        // The name is trimmed for lookup, and only writable text parameters
                        // qualify.
                        Parameter p = fi.LookupParameter(target.Text.Trim());
                        if (p == null || p.IsReadOnly || p.StorageType != StorageType.String)
                        { noparam++; continue; }
                        // Index 2 joins number and name with a space, so number "101" and name
                        // "Hall" give "101 Hall".
                        string val = what.SelectedIndex == 0 ? room.Number
                                   : what.SelectedIndex == 1 ? room.Name
                                   : room.Number + " " + room.Name;
                        // A false return from Set leaves the element out of all three tallies.
                        if (p.Set(val)) done++;
                    }
                    tx.Commit();
                }
                form.SetStatus($"Заполнено: {done} из {list.Count}. " +
                               $"Вне помещений: {outside}. Без параметра «{target.Text}»: {noparam}.");
            });
            form.AddSecondary("Закрыть", form.Close);
            form.ShowDialog();
        }

        /// <summary>Помещение, в котором стоит элемент.</summary>
        private static Room RoomOf(Document doc, FamilyInstance fi)
        {
            try
            {
                // Room / ToRoom / FromRoom — вычисленные свойства экземпляра;
                // точка вставки — запасной способ с поднятием по Z.
                Room r = fi.Room ?? fi.ToRoom ?? fi.FromRoom;
                if (r != null) return r;
                // When none of the room properties yields a room and the instance has a point
                // location, the room is looked up 0.3 ft above that point; XYZ values are in
                // Revit's internal feet.
                if (fi.Location is LocationPoint lp)
                    return doc.GetRoomAtPoint(lp.Point + new XYZ(0, 0, 0.3));
            }
            catch { }
            // Any exception from the properties or the lookup is treated as no room.
            return null;
        }
    }
}
