/*
 * Three Revit sheet-layout commands: duplicating sheets, moving viewports to match a reference
 * sheet, and setting the width of text notes. Each command gathers its elements before the dialog
 * opens, then does its work inside one Transaction when the primary button is pressed, and reports
 * counts on the form status. Because the element lists are captured once, pressing the button
 * again applies the action again to the same elements.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PelvaLix.Tools;

public static class LayoutTools
{
    /// <summary>
    /// Sheets come from the current selection; the active view is used only when nothing selected
    /// is a sheet.
    /// </summary>
    public static void DuplicateSheets(UIDocument uidoc)
    {
        Document doc = uidoc.Document;
        var sheets = uidoc.Selection.GetElementIds().Select(doc.GetElement).OfType<ViewSheet>().ToList();
        if (sheets.Count == 0)
        {
            if (doc.ActiveView is ViewSheet active) sheets.Add(active);
        }
        if (sheets.Count == 0)
        {
            RevitHelpers.Report("Выберите листы в Диспетчере проекта или откройте лист.");
            return;
        }
        var form = new UI.PrivavexForm("Листы", "Дубликатор листов.",
            $"Листов: {sheets.Count}. Номера новым листам Revit даст сам, имя — с суффиксом.", 560);
        var mode = form.AddCombo("Что копировать",
            ["Только лист (штамп и аннотации)", "Лист с видами", "Лист с видами и детализацией",
                "Лист с зависимыми видами"],
            2);
        var (count, suffix) = form.AddTextPair("Количество копий", "1", "Добавить к имени", " — копия");
        form.AddPrimary("Дублировать", () =>
        {
            // Invalid input keeps the dialog open with a message, and no transaction is started.
            if (!int.TryParse(count.Text.Trim(), out int n) || n < 1 || n > 30)
            {
                form.SetStatus("Количество копий — от 1 до 30.");
                return;
            }
            int created = 0;
            var errors = new List<string>();
            using var t = new Transaction(doc, "Privavex: дубликатор листов");
            t.Start();
            foreach (var sheet in sheets)
            {
                for (int i = 1; i <= n; i++)
                {
                    try
                    {
                        // Each sheet is copied n times, using the mode picked in the combo.
                        ElementId newId = DuplicateSheet(sheet, mode.SelectedIndex);
                        // A result that is not a ViewSheet is skipped and not counted.
                        if (doc.GetElement(newId) is not ViewSheet copy) continue;
                        // With n = 2, a sheet named "A" gets the names "A" + suffix + " 1" and "A"
                        // + suffix + " 2"; with n = 1 no index is added.
                        ViewTools.SetUniqueName(copy, sheet.Name + suffix.Text + (n > 1 ? " " + i : ""));
                        created++;
                    }
                    catch (Exception ex)
                    {
                        errors.Add(sheet.SheetNumber + ": " + ex.GetBaseException().Message);
                        // The first failure stops the remaining copies of this sheet only, and the
                        // other sheets still get their copies. The commit below keeps every copy
                        // that succeeded.
                        break;
                    }
                }
            }
            t.Commit();
            // Only the first three error messages are shown.
            form.SetStatus($"Создано листов: {created}." +
                (errors.Count > 0 ? " Ошибки: " + string.Join("; ", errors.Take(3)) : ""));
        });
        form.AddSecondary("Закрыть", form.Close);
        form.ShowDialog();
    }

    private static ElementId DuplicateSheet(ViewSheet sheet, int mode)
    {
        // Indexes 0–2 map one to one; any other index, including 3, gives the dependent-views
        // option.
        SheetDuplicateOption option = mode switch
        {
            0 => SheetDuplicateOption.DuplicateEmptySheet,
            1 => SheetDuplicateOption.DuplicateSheetWithViewsOnly,
            2 => SheetDuplicateOption.DuplicateSheetWithViewsAndDetailing,
            _ => SheetDuplicateOption.DuplicateSheetWithViewsAsDependent
        };
        return sheet.Duplicate(option);
    }

    public static void AlignViewports(UIDocument uidoc)
    {
        Document doc = uidoc.Document;
        // Sheets without viewports are dropped. The flag records whether the list came from the
        // selection and only changes the caption.
        var sheets = RevitHelpers.SelectedOrAllSheets(uidoc, out bool selected)
            .Where(s => s.GetAllViewports().Count > 0)
            .ToList();
        if (sheets.Count < 2)
        {
            RevitHelpers.Report("Нужно минимум два листа с видами. Выберите их в Диспетчере проекта.");
            return;
        }
        var form = new UI.PrivavexForm("Виды", "Выравниватель видов.",
            (selected ? $"Выбрано листов: {sheets.Count}." : $"Все листы с видами: {sheets.Count}.") +
            " Виды встанут в то же место, что на листе-образце.", 560);
        var reference = form.AddCombo("Лист-образец",
            sheets.Select(s => s.SheetNumber + " — " + s.Name), 0);
        form.AddNote("План встаёт на место плана, разрез — на место разреза и т.д. Удобно для серии планов этажей.");
        form.AddPrimary("Выровнять", () =>
        {
            // The combo was filled from this same filtered list, so its index picks the matching
            // sheet.
            var refSheet = sheets[reference.SelectedIndex];
            Dictionary<ViewType, List<Viewport>> refMap = Group(doc, refSheet);
            int moved = 0;
            using var t = new Transaction(doc, "Privavex: выравниватель видов");
            t.Start();
            foreach (var sheet in sheets.Where(x => x.Id != refSheet.Id))
            {
                Dictionary<ViewType, List<Viewport>> map = Group(doc, sheet);
                // Viewports are paired by view type, then by their position in the group order.
                // For example, if the reference has two plans and the target has three, the first
                // two plans move and the third stays put. View types that the reference sheet
                // lacks are left untouched.
                foreach (var pair in map)
                    if (refMap.TryGetValue(pair.Key, out var refList))
                        for (int i = 0; i < pair.Value.Count && i < refList.Count; i++)
                        {
                            pair.Value[i].SetBoxCenter(refList[i].GetBoxCenter());
                            moved++;
                        }
            }
            t.Commit();
            form.SetStatus($"Выровнено видовых экранов: {moved}.");
        });
        form.AddSecondary("Закрыть", form.Close);
        form.ShowDialog();
    }

    /// <summary>
    /// A viewport whose view does not resolve to a View is grouped under ViewType.Undefined. Within
    /// each type, viewports are ordered by RevitHelpers.IdValue of the viewport id, and that order
    /// drives the pairing above.
    /// </summary>
    private static Dictionary<ViewType, List<Viewport>> Group(Document doc, ViewSheet sheet) =>
        sheet.GetAllViewports().Select(doc.GetElement).OfType<Viewport>()
            .GroupBy(vp => (doc.GetElement(vp.ViewId) as View)?.ViewType ?? ViewType.Undefined)
            .ToDictionary(g => g.Key, g => g.OrderBy(vp => RevitHelpers.IdValue(vp.Id)).ToList());

    public static void TextWidth(UIDocument uidoc)
    {
        Document doc = uidoc.Document;
        var notes = uidoc.Selection.GetElementIds().Select(doc.GetElement).OfType<TextNote>().ToList();
        if (notes.Count == 0)
        {
            var picked = RevitHelpers.SelectedOrPickElements(uidoc, "Privavex: выберите текстовые примечания, затем «Готово»");
            // A null pick result ends the command with no message.
            if (picked == null) return;
            notes = picked.Select(doc.GetElement).OfType<TextNote>().ToList();
        }
        if (notes.Count == 0)
        {
            RevitHelpers.Report("Среди выбранного нет текстовых примечаний.");
            return;
        }
        // Width is in feet, the Revit internal unit; 0.25 ft shows as 76.2 mm. The starting value
        // comes from the first note only.
        double currentMm = notes[0].Width * 304.8;
        var form = new UI.PrivavexForm("Текст", "Ширина текста.", $"Примечаний: {notes.Count}. " +
            "Ширина рамки на бумаге, мм.", 560);
        var width = form.AddText("Ширина, мм", currentMm.ToString("0.#", CultureInfo.InvariantCulture));
        form.AddPrimary("Применить", () =>
        {
            // A comma is turned into a dot before parsing with the invariant culture, so both
            // "50,5" and "50.5" give 50.5.
            if (!double.TryParse(width.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double mm) || mm <= 0)
            {
                form.SetStatus("Ширина — положительное число в мм.");
                return;
            }
            int fixedCount = 0;
            using var t = new Transaction(doc, "Privavex: ширина текста");
            t.Start();
            foreach (var note in notes)
            {
                // A failure on one note is swallowed. The gap between fixedCount and the total is
                // what triggers the range warning.
                try { note.Width = RevitHelpers.MmToFt(mm); fixedCount++; }
                catch { }
            }
            t.Commit();
            form.SetStatus($"Готово: {fixedCount} из {notes.Count}." +
                (fixedCount < notes.Count ? " Часть ширин вне допустимого диапазона Revit." : ""));
        });
        form.AddSecondary("Закрыть", form.Close);
        form.ShowDialog();
    }
}
