/*
 * Three Revit commands each open a PrivavexForm dialog, link its inputs to a live preview list,
 * and apply the changes in one Transaction when the primary button is pressed. The local functions
 * that compute numbers, targets, new names or matches are called by both the preview and the
 * action, so both work from the same inputs. Sheet numbering rejects numbers already used by
 * sheets outside the chosen set and writes in two passes. Renaming counts failures per element.
 * Text replacement searches for the typed text literally, with or without case matching.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelvaLix.UI;

namespace PelvaLix.Tools
{
    public static class SheetTools
    {
        /// <summary>Нумератор листов — перенумеровка выбранных (или всех) листов.</summary>
        public static void NumberSheets(UIDocument uidoc)
        {
            var doc = uidoc.Document;
            // The isSelection flag only changes the header text; the numbering logic is the same
            // either way.
            var sheets = RevitHelpers.SelectedOrAllSheets(uidoc, out var isSelection);
            if (sheets.Count == 0) { RevitHelpers.Report("В проекте нет листов."); return; }

            var form = new PrivavexForm("Листы", "Нумератор листов.",
                (isSelection ? $"Выбрано листов: {sheets.Count}." : $"Все листы проекта: {sheets.Count}.")
                + " Порядок — по текущим номерам.");
            var (prefix, start) = form.AddTextPair("Префикс", "А-", "Начать с", "1");
            var (step, digits) = form.AddTextPair("Шаг", "1", "Цифр в номере (01, 001)", "2");
            var suffix = form.AddText("Суффикс", "");
            var preview = form.AddPreview("Предпросмотр", 180);

            // Sheet i gets prefix + (start + i·step), left-padded with zeros to the digit count, +
            // suffix. For example, prefix "А-", start 1, step 1 and 2 digits give "А-01", "А-02",
            // "А-03".
            List<string> Numbers()
            {
                // A start value that does not parse falls back to 1.
                if (!int.TryParse(start.Text, out int s0)) s0 = 1;
                // A step that fails to parse comes out as 0 and is then forced to 1. A negative
                // step is kept, so numbers can count down.
                int.TryParse(step.Text, out int st); if (st == 0) st = 1;
                int.TryParse(digits.Text, out int dg);
                // The digit count is clamped to 1–6. PadLeft only adds zeros and never cuts, so
                // 1000 with 2 digits stays "1000".
                if (dg < 1) dg = 1;
                if (dg > 6) dg = 6;
                return sheets.Select((_, i) => prefix.Text + (s0 + i * st).ToString().PadLeft(dg, '0') + suffix.Text).ToList();
            }
            void UpdatePreview()
            {
                preview.Items.Clear();
                var nums = Numbers();
                for (int i = 0; i < sheets.Count; i++)
                    preview.Items.Add($"{sheets[i].SheetNumber}  →  {nums[i]}   {sheets[i].Name}");
            }
            // Any edit to the five text boxes rebuilds the whole preview.
            foreach (var tb in new[] { prefix, start, step, digits, suffix })
                tb.TextChanged += (s, e) => UpdatePreview();
            UpdatePreview();

            form.AddPrimary("Перенумеровать", () =>
            {
                var nums = Numbers();
                if (nums.Distinct().Count() != nums.Count)
                { form.SetStatus("Номера повторяются — проверьте шаг."); return; }
                // занятые номера вне выбранного набора — не трогаем
                var taken = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>().Where(s => !sheets.Any(x => x.Id == s.Id)).Select(s => s.SheetNumber));
                // The first clashing number is reported and nothing is written.
                var clash = nums.FirstOrDefault(n => taken.Contains(n));
                if (clash != null) { form.SetStatus($"Номер «{clash}» уже занят другим листом."); return; }

                using (var tx = new Transaction(doc, "Privavex: нумератор листов"))
                {
                    tx.Start();
                    // двухпроходно — во избежание дубликатов при перестановке номеров
                    string safe = "~privavex" + System.DateTime.Now.Ticks;
                    for (int i = 0; i < sheets.Count; i++) sheets[i].SheetNumber = safe + i;
                    for (int i = 0; i < sheets.Count; i++) sheets[i].SheetNumber = nums[i];
                    tx.Commit();
                }
                form.SetStatus($"Перенумеровано листов: {sheets.Count}.");
                // The preview is rebuilt so the left column now shows the new current numbers.
                UpdatePreview();
            });
            form.AddSecondary("Закрыть", form.Close);
            form.ShowDialog();
        }

        /// <summary>Переименователь видов и листов: замена, префикс, суффикс, регистр.</summary>
        public static void RenameViewsAndSheets(UIDocument uidoc)
        {
            var doc = uidoc.Document;
            // Only non-template views are kept. ViewSheet derives from View, so selected sheets
            // pass this filter too.
            var selected = uidoc.Selection.GetElementIds().Select(id => doc.GetElement(id))
                .Where(e => e is View v && !v.IsTemplate).ToList();

            var form = new PrivavexForm("Листы", "Переименователь видов и листов.",
                selected.Count > 0 ? $"Выбрано в Диспетчере проекта: {selected.Count}." : "Ничего не выбрано — выберите, что переименовать.");
            var scope = form.AddCombo("Что переименовать",
                new[] { "Выбранные в Диспетчере проекта", "Все листы", "Все виды (без листов)" }, selected.Count > 0 ? 0 : 1);
            var (find, replace) = form.AddTextPair("Найти", "", "Заменить на", "");
            var (prefix, suffix) = form.AddTextPair("Префикс", "", "Суффикс", "");
            var caseUpper = form.AddCheck("ПРОПИСНЫМИ БУКВАМИ", false);
            var preview = form.AddPreview("Предпросмотр (изменятся только строки со стрелкой)");

            // The document is queried again on every call, so the preview and the rename both see
            // its current state.
            List<Element> Targets()
            {
                switch (scope.SelectedIndex)
                {
                    case 0: return selected;
                    case 1: return new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<Element>().ToList();
                    default:
                        // Sheets, templates, and browser or internal view types are excluded,
                        // leaving ordinary views only.
                        return new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                            .Where(v => !(v is ViewSheet) && !v.IsTemplate
                                     && v.ViewType != ViewType.ProjectBrowser && v.ViewType != ViewType.SystemBrowser
                                     && v.ViewType != ViewType.Internal).Cast<Element>().ToList();
                }
            }
            // Steps run in a fixed order: replace, then add prefix and suffix, then upper-case.
            // Upper case therefore also applies to the prefix: "План 1" with prefix "ар_" becomes
            // "АР_ПЛАН 1".
            string Apply(string old)
            {
                string nm = old;
                // An empty search string skips replacement, since String.Replace does not accept
                // an empty old value.
                if (find.Text.Length > 0) nm = nm.Replace(find.Text, replace.Text);
                nm = prefix.Text + nm + suffix.Text;
                if (caseUpper.IsChecked == true) nm = nm.ToUpperInvariant();
                return nm;
            }
            void UpdatePreview()
            {
                preview.Items.Clear();
                // The preview is sorted by name, while the rename loop goes through Targets() in
                // collector order.
                foreach (var el in Targets().OrderBy(x => x.Name, new NaturalComparer()))
                {
                    string newName = Apply(el.Name);
                    // Unchanged names are indented and have no arrow, matching the preview label.
                    preview.Items.Add(newName == el.Name ? "      " + el.Name : $"{el.Name}  →  {newName}");
                }
            }
            find.TextChanged += (s, e) => UpdatePreview();
            replace.TextChanged += (s, e) => UpdatePreview();
            prefix.TextChanged += (s, e) => UpdatePreview();
            suffix.TextChanged += (s, e) => UpdatePreview();
            caseUpper.Click += (s, e) => UpdatePreview();
            scope.SelectionChanged += (s, e) => UpdatePreview();
            UpdatePreview();

            form.AddPrimary("Переименовать", () =>
            {
                int ok = 0, fail = 0;
                using (var tx = new Transaction(doc, "Privavex: переименование"))
                {
                    tx.Start();
                    foreach (var el in Targets())
                    {
                        string nm = Apply(el.Name);
                        // Names that would stay the same or become blank are skipped and counted
                        // neither as success nor as failure.
                        if (nm == el.Name || string.IsNullOrWhiteSpace(nm)) continue;
                        // Each failure is caught per element, so one rejected name does not abort
                        // the transaction, and the successful renames are still committed.
                        try { el.Name = nm; ok++; } catch { fail++; } // занятое имя
                    }
                    tx.Commit();
                }
                form.SetStatus($"Переименовано: {ok}." + (fail > 0 ? $" Не удалось (имя занято или недопустимо): {fail}." : ""));
                UpdatePreview();
            });
            form.AddSecondary("Закрыть", form.Close);
            form.ShowDialog();
        }

        /// <summary>Найти и заменить в текстовых примечаниях.</summary>
        public static void FindReplaceText(UIDocument uidoc)
        {
            var doc = uidoc.Document;
            var form = new PrivavexForm("Текст", "Найти и заменить.", "Замена в текстовых примечаниях.");
            var scope = form.AddCombo("Где искать", new[] { "Активный вид", "Весь проект" }, 0);
            var (find, replace) = form.AddTextPair("Найти", "", "Заменить на", "");
            var matchCase = form.AddCheck("С учётом регистра", false);
            var preview = form.AddPreview("Найдено", 160);
            form.AddNote("Важно: у изменённых примечаний сбрасывается частичное форматирование (жирный/курсив внутри текста).");

            List<TextNote> Notes()
            {
                // Index 0 limits the search to elements visible in the active view; otherwise the
                // whole project is searched.
                var coll = scope.SelectedIndex == 0
                    ? new FilteredElementCollector(doc, doc.ActiveView.Id) : new FilteredElementCollector(doc);
                return coll.OfClass(typeof(TextNote)).Cast<TextNote>().ToList();
            }
            Regex RegexFor()
            {
                // Escaping makes the search text literal, so characters like "." or "(" match only
                // themselves.
                return new Regex(Regex.Escape(find.Text),
                    matchCase.IsChecked == true ? RegexOptions.None : RegexOptions.IgnoreCase);
            }
            List<TextNote> Matches()
            {
                // An empty search returns nothing, because an empty pattern would match every
                // note.
                if (find.Text.Length == 0) return new List<TextNote>();
                var rx = RegexFor();
                // A note with null text is treated as empty, so it never matches.
                return Notes().Where(n => rx.IsMatch(n.Text ?? "")).ToList();
            }
            void UpdatePreview()
            {
                preview.Items.Clear();
                // The preview shows at most 300 notes, but the replace action works on all
                // matches.
                foreach (var n in Matches().Take(300))
                    preview.Items.Add((n.Text ?? "").Replace("\r", " ").Trim());
            }
            find.TextChanged += (s, e) => UpdatePreview();
            replace.TextChanged += (s, e) => UpdatePreview();
            matchCase.Click += (s, e) => UpdatePreview();
            // No initial preview is built here, since the search box starts empty and would match
            // nothing.
            scope.SelectionChanged += (s, e) => UpdatePreview();

            form.AddPrimary("Заменить всё", () =>
            {
                var matches = Matches();
                if (matches.Count == 0) { form.SetStatus("Ничего не найдено."); return; }
                var rx = RegexFor();
                using (var tx = new Transaction(doc, "Privavex: найти и заменить"))
                {
                    tx.Start();
                    foreach (var n in matches)
                        n.Text = rx.Replace(n.Text, replace.Text.Replace("$", "$$"));
                    tx.Commit();
                }
                // The count is of notes changed, not of individual occurrences replaced.
                form.SetStatus($"Заменено в примечаниях: {matches.Count}.");
                UpdatePreview();
            });
            form.AddSecondary("Закрыть", form.Close);
            form.ShowDialog();
        }
    }
}
