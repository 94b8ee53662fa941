/*
 * Shows a modal dialog for turning a Revit project into laser-cut model parts, turns the user's
 * choices into a LaserOptions, and hands them to LaserCore.Build and LaserCore.Write. The "count
 * parts" button builds a job without writing files, so the user can preview part and sheet counts.
 * Only the primary button stores the options and closes the form. The job is then built again,
 * written to a folder and summarised in a report. LaserJob collects parts, sheets, skipped items
 * with a tally per reason, and the counters the report reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelvaLix.Presentation;
using PelvaLix.Tools;
using PelvaLix.UI;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;

namespace PelvaLix.Presentation
{
    static class LaserFeature
    {
        /// <summary>
        /// Combo indexes map straight into these arrays; for Beds, index Beds.Length is the extra
        /// "custom size" entry added after the presets.
        /// </summary>
        static readonly int[] Scales = { 50, 100, 200, 500 };
        static readonly double[] Thicks = { 1, 1.5, 2, 3, 4 };
        static readonly (double W, double H)[] Beds = { (600, 400), (800, 500), (1000, 600) };

        /// <summary>
        /// Formats with at most one decimal place, so 3 prints as "3" and 1.5 keeps its single
        /// decimal.
        /// </summary>
        public static string Mm(double v) { return v.ToString("0.#", RevitHelpers.RuCulture); }

        public static void Run(UIApplication app)
        {
            Document doc = app.ActiveUIDocument?.Document;
            // Family documents are rejected as well as a missing document, since parts come from
            // project walls and floors.
            if (doc == null || doc.IsFamilyDocument) { RevitHelpers.Report("Откройте проект Revit со стенами и перекрытиями."); return; }
            // Sorted by elevation; read maps each checked floor box back into this list through
            // its Tag used as an index, so the order here must not change after the boxes are
            // built.
            List<Level> levels = new FilteredElementCollector(doc).OfClass(typeof(Level))
                .Cast<Level>().OrderBy(l => l.Elevation).ToList();
            var form = new PrivavexForm("Макет и коллаж", "Макет для лазерной резки",
                "Стены с проёмами, плиты перекрытий и крыши раскладываются по листам стола лазера. Резка — слой CUT (красный), гравировка — ENGRAVE (синий).", 640);
            ComboBox scale = form.AddCombo("Масштаб макета", Scales.Select(s => "1:" + s), 1);
            ComboBox thick = form.AddCombo("Толщина материала — картон, фанера, акрил", Thicks.Select(t => Mm(t) + " мм"), 2);
            ComboBox bed = form.AddCombo("Стол лазера", Beds.Select(b => b.W + " × " + b.H + " мм").Concat(new[] { "Свой размер" }), 1);
            // The default text 800 × 500 matches the preset selected by default (index 1).
            var size = form.AddTextPair("Ширина стола, мм", "800", "Высота стола, мм", "500");
            TextBox bedW = size.Item1, bedH = size.Item2;
            // Choosing a preset copies its size into the text boxes in invariant culture; the
            // custom entry is out of range, so it leaves the typed values alone.
            bed.SelectionChanged += (s, e) => { if (bed.SelectedIndex >= 0 && bed.SelectedIndex < Beds.Length) { bedW.Text = Beds[bed.SelectedIndex].W.ToString(System.Globalization.CultureInfo.InvariantCulture); bedH.Text = Beds[bed.SelectedIndex].H.ToString(System.Globalization.CultureInfo.InvariantCulture); } };
            // Only a typed edit switches the combo to "custom"; the programmatic writes from the
            // preset handler happen without keyboard focus, so they do not reset the selection.
            bedW.TextChanged += (s, e) => { if (bedW.IsKeyboardFocused) bed.SelectedIndex = Beds.Length; };
            bedH.TextChanged += (s, e) => { if (bedH.IsKeyboardFocused) bed.SelectedIndex = Beds.Length; };
            var what = form.AddChecks("Что вырезать", new[] { "Стены — с проёмами дверей и окон", "Перекрытия — плиты по этажам", "Крыши — плоский контур в плане", "Подложка участка — основание под макет" }, true, 130);
            // Roofs and the site base start unchecked; walls and floors stay on.
            what[2].IsChecked = false; what[3].IsChecked = false;
            // Elevation is converted from feet to metres and always signed, e.g. 10 ft shows as
            // +3.05 м.
            var lv = form.AddChecks("Этажи", levels.Select(l => l.Name + "   ·   " + (l.Elevation * 0.3048).ToString("+0.00;-0.00;0.00", RevitHelpers.RuCulture) + " м"), true, 130);
            CheckBox joints = form.AddCheck("Шипы и пазы на стыках стен — простые замки на толщину материала", true);
            CheckBox overlap = form.AddCheck("Стены ниже на толщину материала — плита этажа ляжет на стены", true);
            CheckBox engrave = form.AddCheck("Гравировка: номер детали, этаж и разметка стен на плитах", true);
            form.AddNote("Навесные стены (витражи), криволинейные стены и детали больше стола пропускаются — они перечислены в отчёте и в списке деталей.");

            LaserOptions chosen = null;
            // Invalid input is reported by throwing an Exception whose message is the user-facing
            // text.
            Func<LaserOptions> read = () =>
            {
                // Both bed dimensions must parse and lie in 100–3000 mm inclusive.
                if (!RevitHelpers.TryNumber(bedW.Text, out double bw) || !RevitHelpers.TryNumber(bedH.Text, out double bh) || bw < 100 || bh < 100 || bw > 3000 || bh > 3000) throw new Exception("размер стола — от 100 до 3000 мм.");
                // Math.Max keeps a SelectedIndex of -1 from indexing outside the arrays.
                var o = new LaserOptions
                {
                    Scale = Scales[Math.Max(0, scale.SelectedIndex)],
                    Thick = Thicks[Math.Max(0, thick.SelectedIndex)],
                    BedW = bw, BedH = bh,
                    Walls = what[0].IsChecked == true, Floors = what[1].IsChecked == true, Roofs = what[2].IsChecked == true, Base = what[3].IsChecked == true,
                    Joints = joints.IsChecked == true, Overlap = overlap.IsChecked == true, Engrave = engrave.IsChecked == true,
                    Levels = new HashSet<long>(lv.Where(c => c.IsChecked == true).Select(c => RevitHelpers.IdValue(levels[(int)c.Tag].Id)))
                };
                if (!o.Walls && !o.Floors && !o.Roofs && !o.Base) throw new Exception("отметьте, что вырезать.");
                // The floor check applies only when the project has levels at all.
                if (levels.Count > 0 && o.Levels.Count == 0) throw new Exception("отметьте хотя бы один этаж.");
                // With no levels, Levels becomes null rather than an empty set.
                if (levels.Count == 0) o.Levels = null;
                return o;
            };
            // chosen is assigned only if read succeeds, so a validation error leaves the form open
            // and chosen null.
            form.AddPrimary("Вырезать", () => { chosen = read(); form.Close(); });
            // The preview runs a full Build, but nothing is written and the result is discarded.
            form.AddSecondary("Посчитать детали", () => { form.SetStatus("Считаю…"); LaserJob r = LaserCore.Build(doc, read()); form.SetStatus(r.Parts.Count == 0 ? "Деталей нет. " + r.SkipSummary() : $"Деталей {r.Parts.Count} на {r.Sheets.Count} лист(ах)" + (r.Skipped.Count > 0 ? $" · пропущено {r.Skipped.Count}: {r.SkipSummary()}" : "")); });
            form.AddSecondary("Закрыть", form.Close);
            form.ShowDialog();
            // Any close other than the primary button leaves chosen null and ends here.
            if (chosen == null) return;

            // The job is rebuilt from the stored options rather than reusing a preview result.
            LaserJob job = LaserCore.Build(doc, chosen);
            if (job.Parts.Count == 0) { RevitHelpers.Report("Нечего вырезать: в выбранных этажах нет подходящих стен, плит или крыш." + (job.Skipped.Count > 0 ? "\n\nПропущено — " + job.SkipSummary() + "." : "")); return; }
            string folder = LaserCore.Write(doc, job);
            var sb = new StringBuilder();
            sb.AppendLine($"Готово: {job.Parts.Count} деталей на {job.Sheets.Count} лист(ах) {Mm(chosen.BedW)} × {Mm(chosen.BedH)} мм, масштаб 1:{chosen.Scale}, материал {Mm(chosen.Thick)} мм.");
            sb.AppendLine($"Стен {job.Count("Стена")} (с проёмами — {job.Openings}), плит {job.Count("Перекрытие")}, крыш {job.Count("Крыша")}" + (job.Count("Подложка") > 0 ? ", подложка" : "") + ".");
            // Joint counts are reported only when joints were requested and at least one corner or
            // slot was made.
            if (chosen.Joints) { if (job.Corners > 0 || job.Slots > 0) sb.AppendLine($"Замки: углов {job.Corners}, пазов под примыкающие стены {job.Slots}."); }
            if (job.Skipped.Count > 0) sb.AppendLine($"Пропущено {job.Skipped.Count}: {job.SkipSummary()} (подробно — в «Детали.txt»).");
            foreach (string note in job.Notes) sb.AppendLine(note);
            sb.AppendLine();
            sb.AppendLine("Файлы: DXF на каждый лист, раскладка PNG и SVG, список деталей «Детали.txt».");
            sb.Append("Папка: " + folder);
            RevitHelpers.Report(sb.ToString());
            Kit.OpenFolder(folder);
        }
    }

    internal sealed class LaserJob                       // результат сборки: детали и листы
    {
        public LaserOptions Options;
        public string Project;
        public List<LaserPart> Parts = new List<LaserPart>();
        public List<LaserSheet> Sheets = new List<LaserSheet>();
        public List<string> Skipped = new List<string>();
        /// <summary>
        /// Counters filled during the build and read by the report.
        /// </summary>
        public int Corners, Slots, Openings;
        public Dictionary<string, int> SkipReasons = new Dictionary<string, int>();
        public List<string> Notes = new List<string>();
        /// <summary>
        /// Keeps the full "item — reason" line and bumps that reason's tally, so two skips with the
        /// same reason give a count of 2.
        /// </summary>
        public void Skip(string what, string why) { Skipped.Add(what + " — " + why); SkipReasons[why] = SkipReasons.TryGetValue(why, out int c) ? c + 1 : 1; }
        /// <summary>
        /// Reasons are listed most frequent first, joined as "reason: n; reason: n".
        /// </summary>
        public string SkipSummary() { return string.Join("; ", SkipReasons.OrderByDescending(kv => kv.Value).Select(kv => kv.Key + ": " + kv.Value)); }
        /// <summary>
        /// Kind is compared exactly, so the report's labels must match the Kind strings set on
        /// parts.
        /// </summary>
        public int Count(string kind) { return Parts.Count(p => p.Kind == kind); }
    }
}
