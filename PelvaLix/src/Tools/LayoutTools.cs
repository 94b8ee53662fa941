/*
 * Implements three sheet-layout commands: duplicating sheets, aligning viewports across sheets,
 * and setting the width of text notes. Each command gathers its elements from the current
 * selection, stops with a report if nothing fits, then opens a PrivavexForm dialog. The primary
 * button's handler reads and checks the field values at click time, makes all its changes inside
 * one Transaction, and writes a result count to the form's status line. DuplicateSheets relies on
 * DuplicateSheet to map the chosen option, and AlignViewports relies on Group to pair viewports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelvaLix.UI;

namespace PelvaLix.Tools
{
    /// <summary>
    /// Лист — рабочий объект: его много создают, размножают, ставят в ряд.
    /// Эти инструменты отвечают на повторяющиеся вопросы: «ещё такой же лист»,
    /// «выровняй виды как на прошлом листе».
    /// </summary>
    public static class LayoutTools
    {
        /// <summary>Дубликатор листов.</summary>
        public static void DuplicateSheets(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            List<ViewSheet> sheets = uidoc.Selection.GetElementIds()
                .Select(id => doc.GetElement(id)).OfType<ViewSheet>().ToList();
            // The active sheet is used only when the selection holds no sheets at all.
            if (sheets.Count == 0 && doc.ActiveView is ViewSheet active) sheets.Add(active);
            if (sheets.Count == 0) { RevitHelpers.Report("Выберите листы в Диспетчере проекта или откройте лист."); return; }

            var form = new PrivavexForm("Листы", "Дубликатор листов.",
                $"Листов: {sheets.Count}. Номера новым листам Revit даст сам, имя — с суффиксом.", 560);
            var mode = form.AddCombo("Что копировать", new[]
            {
                "Только лист (штамп и аннотации)",
                "Лист с видами",
                "Лист с видами и детализацией",
                "Лист с зависимыми видами"
            }, 2);
            var (count, suffix) = form.AddTextPair("Количество копий", "1", "Добавить к имени", " — копия");

            form.AddPrimary("Дублировать", () =>
            {
                // Bad input only updates the status line and leaves the model untouched; n must be
                // from 1 to 30.
                if (!int.TryParse(count.Text.Trim(), out int n) || n < 1 || n > 30)
                { form.SetStatus("Количество копий — от 1 до 30."); return; }
                int done = 0;
                var errors = new List<string>();
                // One transaction covers every copy and is committed even after errors, so copies
                // that succeeded are kept.
                using (var tx = new Transaction(doc, "Privavex: дубликатор листов"))
                {
                    tx.Start();
                    foreach (ViewSheet sheet in sheets)
                    {
                        for (int i = 1; i <= n; i++)
                        {
                            try
                            {
                                ElementId newId = DuplicateSheet(sheet, mode.SelectedIndex);
                                // A result that is not a ViewSheet is skipped without being
                                // counted.
                                if (doc.GetElement(newId) is not ViewSheet copy) continue;
                                // Example: sheet "A", suffix " — копия", n = 3 gives "A — копия
                                // 1", "A — копия 2", "A — копия 3"; with n = 1 no number is added.
                                ViewTools.SetUniqueName(copy, sheet.Name + suffix.Text + (n > 1 ? " " + i : ""));
                                done++;
                            }
                            catch (Exception ex)
                            {
                                errors.Add(sheet.SheetNumber + ": " + ex.GetBaseException().Message);
                                // The first failure stops further copies of this sheet only, and
                                // the loop moves on to the next sheet, so at most one error is
                                // logged per sheet.
                                break;
                            }
                        }
                    }
                    tx.Commit();
                }
                // Only the first three errors are shown, however many sheets failed.
                form.SetStatus($"Создано листов: {done}." +
                    (errors.Count > 0 ? " Ошибки: " + string.Join("; ", errors.Take(3)) : ""));
            });
            form.AddSecondary("Закрыть", form.Close);
            form.ShowDialog();
        }

        static ElementId DuplicateSheet(ViewSheet sheet, int mode)
        {
            // Indexes follow the combo order, so 0–2 map directly; 3 and any other value fall
            // through to the dependent-views option.
            SheetDuplicateOption option = mode switch
            {
                2 => SheetDuplicateOption.DuplicateSheetWithViewsAndDetailing,
                1 => SheetDuplicateOption.DuplicateSheetWithViewsOnly,
                0 => SheetDuplicateOption.DuplicateEmptySheet,
                _ => SheetDuplicateOption.DuplicateSheetWithViewsAsDependent
            };
            return sheet.Duplicate(option);
        }

        /// <summary>
        /// Выравниватель видов. Виды на листах встают туда же, где стоят виды того же типа
        /// на выбранном листе-образце.
        /// </summary>
        public static void AlignViewports(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            // Sheets without viewports are dropped before the check, so "two sheets" means two
            // sheets that actually have viewports.
            List<ViewSheet> sheets = RevitHelpers.SelectedOrAllSheets(uidoc, out bool byUser)
                .Where(s => s.GetAllViewports().Count > 0).ToList();
            if (sheets.Count < 2)
            {
                RevitHelpers.Report("Нужно минимум два листа с видами. Выберите их в Диспетчере проекта.");
                return;
            }
            var form = new PrivavexForm("Виды", "Выравниватель видов.",
                (byUser ? $"Выбрано листов: {sheets.Count}." : $"Все листы с видами: {sheets.Count}.") +
                " Виды встанут в то же место, что на листе-образце.", 560);
            // The combo lists sheets in the same order as the list, so SelectedIndex indexes
            // straight into it.
            var reference = form.AddCombo("Лист-образец", sheets.Select(s => s.SheetNumber + " — " + s.Name), 0);
            form.AddNote("План встаёт на место плана, разрез — на место разреза и т.д. " +
                "Удобно для серии планов этажей.");

            form.AddPrimary("Выровнять", () =>
            {
                ViewSheet refSheet = sheets[reference.SelectedIndex];
                // Для каждого типа вида — список его видовых экранов на образце в порядке создания.
                var refByType = Group(doc, refSheet);
                int done = 0;
                using (var tx = new Transaction(doc, "Privavex: выравниватель видов"))
                {
                    tx.Start();
                    // The reference sheet is excluded so it is not aligned to itself.
                    foreach (ViewSheet sheet in sheets.Where(x => x.Id != refSheet.Id))
                    {
                        foreach (var group in Group(doc, sheet))
                        {
                            // View types with no counterpart on the reference sheet are left where
                            // they are.
                            if (!refByType.TryGetValue(group.Key, out var refGroup)) continue;
                            // Viewports are paired by position within each type. Example: three
                            // floor plans on a sheet and two on the reference means the first two
                            // are moved and the third stays.
                            for (int i = 0; i < group.Value.Count && i < refGroup.Count; i++)
                            {
                                // The box center is copied as a sheet coordinate, so the viewport
                                // lands at the same spot on the paper as its counterpart.
                                group.Value[i].SetBoxCenter(refGroup[i].GetBoxCenter());
                                done++;
                            }
                        }
                    }
                    tx.Commit();
                }
                form.SetStatus($"Выровнено видовых экранов: {done}.");
            });
            form.AddSecondary("Закрыть", form.Close);
            form.ShowDialog();
        }

        /// <summary>
        /// Viewports whose view does not resolve to a View fall under ViewType.Undefined, and they
        /// are still paired with each other. Each group is sorted by ascending id value.
        /// </summary>
        static Dictionary<ViewType, List<Viewport>> Group(Document doc, ViewSheet sheet)
            => sheet.GetAllViewports().Select(id => doc.GetElement(id)).OfType<Viewport>()
            .GroupBy(vp => (doc.GetElement(vp.ViewId) as View)?.ViewType ?? ViewType.Undefined)
            .ToDictionary(g => g.Key, g => g.OrderBy(vp => RevitHelpers.IdValue(vp.Id)).ToList());

        /// <summary>Ширина текстовых примечаний в бумажных мм.</summary>
        public static void TextWidth(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            List<TextNote> notes = uidoc.Selection.GetElementIds()
                .Select(id => doc.GetElement(id)).OfType<TextNote>().ToList();
            if (notes.Count == 0)
            {
                // A null result is treated as cancelling, and the command ends silently.
                var ids = RevitHelpers.SelectedOrPickElements(uidoc, "Privavex: выберите текстовые примечания, затем «Готово»");
                if (ids == null) return;
                notes = ids.Select(id => doc.GetElement(id)).OfType<TextNote>().ToList();
            }
            if (notes.Count == 0) { RevitHelpers.Report("Среди выбранного нет текстовых примечаний."); return; }

            // Revit stores lengths in feet, so the first note's width is converted to millimetres
            // for the starting value; other notes may have different widths.
            double currentMm = notes[0].Width * 304.8;
            var form = new PrivavexForm("Текст", "Ширина текста.",
                $"Примечаний: {notes.Count}. Ширина рамки на бумаге, мм.", 560);
            var width = form.AddText("Ширина, мм", currentMm.ToString("0.#", CultureInfo.InvariantCulture));
            form.AddPrimary("Применить", () =>
            {
                // Commas are turned into dots so that "12,5" parses as 12.5 under the invariant
                // culture; zero and negative values are rejected.
                if (!double.TryParse(width.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double mm)
                    || mm <= 0)
                { form.SetStatus("Ширина — положительное число в мм."); return; }
                int done = 0;
                using (var tx = new Transaction(doc, "Privavex: ширина текста"))
                {
                    tx.Start();
                    foreach (TextNote note in notes)
                    {
                        // Each note is set on its own, so one rejected width does not stop the
                        // others, and done counts only successes.
                        try { note.Width = RevitHelpers.MmToFt(mm); done++; }
                        catch { /* ширина вне допустимого диапазона Revit — пропускаем */ }
                    }
                    tx.Commit();
                }
                form.SetStatus($"Готово: {done} из {notes.Count}." + (done < notes.Count ? " Часть ширин вне допустимого диапазона Revit." : ""));
            });
            form.AddSecondary("Закрыть", form.Close);
            form.ShowDialog();
        }
    }
}
