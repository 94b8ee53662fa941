/*
 * Three dialog tools for the open Revit document: renumbering sheets, renaming views and sheets,
 * and find-and-replace in text notes. Each tool builds a PrivavexForm and hooks its inputs to a
 * local Refresh that rebuilds a live preview. The preview uses the same helper as the apply
 * button, so what is shown matches what gets written. The apply action recomputes the result,
 * checks it, writes the changes inside one Transaction, and refreshes the preview to show the new
 * state.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelvaLix.UI;

namespace PelvaLix.Tools;

public static class SheetTools
{
    // ------- Нумератор листов -------
    public static void NumberSheets(UIDocument uidoc)
    {
        var doc = uidoc.Document;
        // partial tells the description whether the list came from the user's selection or from
        // every sheet; the order of this list decides which sheet gets which new number.
        var sheets = RevitHelpers.SelectedOrAllSheets(uidoc, out var partial);
        if (sheets.Count == 0) { RevitHelpers.Report("В проекте нет листов."); return; }

        var form = new PrivavexForm("Листы", "Нумератор листов.",
            (partial ? $"Выбрано листов: {sheets.Count}." : $"Все листы проекта: {sheets.Count}.")
            + " Порядок — по текущим номерам.", 560);

        var (prefix, start) = form.AddTextPair("Префикс", "А-", "Начать с", "1");
        var (step, digits) = form.AddTextPair("Шаг", "1", "Цифр в номере (01, 001)", "2");
        var suffix = form.AddText("Суффикс", "");
        var preview = form.AddPreview("Предпросмотр", 180);

        System.Collections.Generic.List<string> MakeNumbers()
        {
            // A non-numeric start becomes 1. A step of 0 or a non-numeric step also becomes 1,
            // since a zero step would give every sheet the same number.
            if (!int.TryParse(start.Text, out int s0)) s0 = 1;
            if (!int.TryParse(step.Text, out int st) || st == 0) st = 1;
            // The digit count is clamped to 1..6. PadLeft only adds zeros and never cuts digits,
            // so 123 with 2 digits stays "123".
            if (!int.TryParse(digits.Text, out int dg)) dg = 1; dg = Math.Max(1, Math.Min(6, dg));
            // Sheet i gets start + i*step. For example, prefix "А-", start 1, step 1 and 2 digits
            // give the third sheet (i=2) 1+2=3, padded to "03", so "А-03".
            return sheets.Select((sh, i) => prefix.Text + (s0 + i * st).ToString().PadLeft(dg, '0') + suffix.Text).ToList();
        }

        void Refresh()
        {
            preview.Items.Clear();
            var nums = MakeNumbers();
            for (int i = 0; i < sheets.Count; i++) preview.Items.Add($"{sheets[i].SheetNumber}  →  {nums[i]}   {sheets[i].Name}");
        }
        foreach (var tb in new[] { prefix, start, step, digits, suffix }) tb.TextChanged += (s, e) => Refresh();
        Refresh();

        form.AddPrimary("Перенумеровать", () =>
        {
            var nums = MakeNumbers();
            // Repeated numbers are rejected before anything is written.
            if (nums.Distinct().Count() != nums.Count) { form.SetStatus("Номера повторяются — проверьте шаг."); return; }
            // Only numbers of sheets outside the set being renumbered count as taken, because the
            // set's own current numbers are about to be replaced.
            var taken = new System.Collections.Generic.HashSet<string>(
                new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                    .Where(x => !sheets.Any(s => s.Id == x.Id)).Select(x => x.SheetNumber));
            var clash = nums.FirstOrDefault(n => taken.Contains(n));
            if (clash != null) { form.SetStatus($"Номер «{clash}» уже занят другим листом."); return; }
            using (var t = new Transaction(doc, "Privavex: нумератор листов"))
            {
                t.Start();
                // Each sheet first gets a unique temporary number. Without this, swapping numbers
                // within the set (sheet A takes B's number while B still holds it) would fail on a
                // duplicate in the middle of the loop.
                string tmp = "~privavex" + DateTime.Now.Ticks;
                for (int i = 0; i < sheets.Count; i++) sheets[i].SheetNumber = tmp + i;
                // The final numbers go in by index, so nums[i] lands on sheets[i] in the same
                // order the preview showed.
                for (int i = 0; i < sheets.Count; i++) sheets[i].SheetNumber = nums[i];
                t.Commit();
            }
            form.SetStatus($"Перенумеровано листов: {sheets.Count}.");
            Refresh();
        });
        form.AddSecondary("Закрыть", form.Close);
        form.ShowDialog();
    }

    // ------- Переименователь видов и листов -------
    public static void RenameViewsAndSheets(UIDocument uidoc)
    {
        var doc = uidoc.Document;
        // Only non-template views from the current selection count; sheets pass this filter
        // because ViewSheet is a View.
        var selected = uidoc.Selection.GetElementIds()
            .Select(doc.GetElement)
            .Where(e => e is View v && !v.IsTemplate).ToList();

        var form = new PrivavexForm("Листы", "Переименователь видов и листов.",
            selected.Count > 0
                ? $"Выбрано в Диспетчере проекта: {selected.Count}."
                : "Ничего не выбрано — выберите, что переименовать.", 560);

        var scope = form.AddCombo("Что переименовать",
            new[] { "Выбранные в Диспетчере проекта", "Все листы", "Все виды (без листов)" },
            selected.Count > 0 ? 0 : 1);
        var (find, replace) = form.AddTextPair("Найти", "", "Заменить на", "");
        var (prefix, suffix) = form.AddTextPair("Префикс", "", "Суффикс", "");
        var caseUpper = form.AddCheck("ПРОПИСНЫМИ БУКВАМИ", false);
        var preview = form.AddPreview("Предпросмотр (изменятся только строки со стрелкой)", 180);

        // Targets are collected again on every call, except scope 0, which reuses the selection
        // captured when the dialog opened. The third scope leaves out sheets, templates and
        // internal or browser view types.
        List<Element> Targets() => scope.SelectedIndex == 0 ? selected
            : scope.SelectedIndex == 1 ? new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<Element>().ToList()
            : new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !(v is ViewSheet) && !v.IsTemplate && v.ViewType != ViewType.Internal
                         && v.ViewType != ViewType.ProjectBrowser && v.ViewType != ViewType.SystemBrowser).Cast<Element>().ToList();

        // Совпадает с тем, что делает «замена» при сохранении.
        string NewName(string old)
        {
            string n = old;
            // An empty search string skips replacement, so prefix, suffix and case still apply
            // alone.
            if (find.Text.Length > 0) n = n.Replace(find.Text, replace.Text);
            n = prefix.Text + n + suffix.Text;
            if (caseUpper.IsChecked == true) n = n.ToUpperInvariant();
            return n;
        }

        void Refresh()
        {
            preview.Items.Clear();
            foreach (var e in Targets().OrderBy(x => x.Name, new NaturalComparer()))
            {
                string nw = NewName(e.Name);
                preview.Items.Add(nw == e.Name ? $"      {e.Name}" : $"{e.Name}  →  {nw}");
            }
        }

        foreach (var tb in new[] { find, replace, prefix, suffix })
            tb.TextChanged += (s, e) => Refresh();
        caseUpper.Click += (s, e) => Refresh();
        scope.SelectionChanged += (s, e) => Refresh();
        Refresh();

        form.AddPrimary("Переименовать", () =>
        {
            int done = 0, failed = 0;
            using (var t = new Transaction(doc, "Privavex: переименование"))
            {
                t.Start();
                foreach (var e in Targets())
                {
                    string nw = NewName(e.Name);
                    // Unchanged or blank names are skipped and do not count toward done.
                    if (nw == e.Name || string.IsNullOrWhiteSpace(nw)) continue;
                    // One failed name is counted and skipped, so the rest of the batch still
                    // commits.
                    try { e.Name = nw; done++; }
                    catch { failed++; } // имя занято или недопустимо — просто пропускаем
                }
                t.Commit();
            }
            form.SetStatus($"Переименовано: {done}." + (failed > 0 ? $" Не удалось (имя занято или недопустимо): {failed}." : ""));
            Refresh();
        });
        form.AddSecondary("Закрыть", form.Close);
        form.ShowDialog();
    }

    // ------- Найти и заменить в текстовых примечаниях -------
    public static void FindReplaceText(UIDocument uidoc)
    {
        var doc = uidoc.Document;
        var form = new PrivavexForm("Текст", "Найти и заменить.", "Замена в текстовых примечаниях.", 560);
        var scope = form.AddCombo("Где искать", new[] { "Активный вид", "Весь проект" }, 0);
        var (find, replace) = form.AddTextPair("Найти", "", "Заменить на", "");
        var matchCase = form.AddCheck("С учётом регистра", false);
        var preview = form.AddPreview("Найдено", 160);
        form.AddNote("Важно: у изменённых примечаний сбрасывается частичное форматирование (жирный/курсив внутри текста).");

        List<TextNote> Notes()
        {
            // Scope 0 uses a view-scoped collector, so only notes in the active view are searched;
            // otherwise the whole document is searched.
            View? scopeView = scope.SelectedIndex == 0 ? doc.ActiveView : null;
            var col = scopeView != null ? new FilteredElementCollector(doc, scopeView.Id) : new FilteredElementCollector(doc);
            return col.OfClass(typeof(TextNote)).Cast<TextNote>().ToList();
        }
        // Одни и те же правила для поиска и замены: иначе «есть ли совпадение» и «как заменить» могут разойтись.
        Regex MakeRx() => new(Regex.Escape(find.Text), matchCase.IsChecked == true
            ? RegexOptions.None : RegexOptions.IgnoreCase);
        List<TextNote> Hits()
        {
            // An empty search finds nothing rather than matching every note.
            if (find.Text.Length == 0) return new List<TextNote>();
            var rx = MakeRx();
            return Notes().Where(n => rx.IsMatch(n.Text ?? "")).ToList();
        }
        void Refresh()
        {
            preview.Items.Clear();
            // The preview shows at most 300 notes, with carriage returns flattened to spaces; the
            // replace action still changes all hits.
            foreach (var n in Hits().Take(300)) preview.Items.Add((n.Text ?? "").Replace("\r", " ").Trim());
        }
        foreach (var tb in new[] { find, replace }) tb.TextChanged += (s, e) => Refresh();
        matchCase.Click += (s, e) => Refresh();
        scope.SelectionChanged += (s, e) => Refresh();

        form.AddPrimary("Заменить всё", () =>
        {
            var hits = Hits();
            // Hits are recomputed here from the current inputs, not taken from the preview.
            if (hits.Count == 0) { form.SetStatus("Ничего не найдено."); return; }
            var rx = MakeRx(); // те же правила, что в Hits — без тихих расхождений в регистре
            using (var t = new Transaction(doc, "Privavex: найти и заменить"))
            {
                t.Start();
                foreach (var n in hits)
                    n.Text = rx.Replace(n.Text, replace.Text.Replace("$", "$$")); // защита паттерна замены
                t.Commit();
            }
            form.SetStatus($"Заменено в примечаниях: {hits.Count}.");
            Refresh();
        });
        form.AddSecondary("Закрыть", form.Close);
        form.ShowDialog();
    }
}
