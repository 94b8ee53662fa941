/*
 * Exports from the open document: sheets to PDF, views and sheets to PNG, and schedules to CSV.
 * Each format has a worker method and a dialog method. The dialog gathers candidates, builds a
 * PrivavexForm and shows it with ShowDialog. Its primary button passes the chosen items and the
 * trimmed folder text to the worker, reports how many files resulted, and opens the folder through
 * OpenFolder. WriteCsv and ScheduleRows serve the schedule export.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelvaLix.UI;

namespace PelvaLix.Tools
{
    internal static class ExportTools
    {
        /// <summary>
        /// The base for every default output folder offered in the dialogs.
        /// </summary>
        private static string Desktop => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        internal static void OpenFolder(string folder)
        {
            // UseShellExecute lets a bare folder path open in the shell's file browser. A failure
            // is ignored because the export has already been written.
            try { Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true }); }
            catch { /* не открылась — бывает, файл всё равно сохранён */ }
        }

        /// <summary>
        /// Every cell is wrapped in quotes, with inner quotes doubled and null written as empty,
        /// and cells are joined with semicolons. For example, a"b becomes "a""b". The directory is
        /// created first, and the text is built in memory and written in one call that replaces any
        /// existing file.
        /// </summary>
        internal static void WriteCsv(string file, IEnumerable<string[]> rows)
        {
            var sb = new StringBuilder();
            foreach (var r in rows)
                sb.AppendLine(string.Join(";", r.Select(c => "\"" + (c ?? "").Replace("\"", "\"\"") + "\"")));
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // UTF-8 с BOM — иначе Excel читает кириллицу кракозябрами.
            File.WriteAllText(file, sb.ToString(), new UTF8Encoding(true));
        }

        // ===== PDF =====

        public static List<string> ExportPdf(
            Document doc, IList<ViewSheet> sheets, string folder,
            bool separate, bool combined, ColorDepthType color, string albumName)
        {
            Directory.CreateDirectory(folder);
            var files = new List<string>();

            // A fresh options object is made per export call so each call gets its own FileName.
            PDFExportOptions Options(string name) => new PDFExportOptions
            {
                FileName = name,
                Combine = true, // по файлу на вызов — иначе Revit делает свои имена для коллекции
                PaperFormat = ExportPaperFormat.Default, // каждый лист в свой формат — кровля в A1, спецификация в A3
                PaperPlacement = PaperPlacementType.Center,
                ZoomType = ZoomType.Zoom,
                ZoomPercentage = 100,
                ColorDepth = color,
                RasterQuality = RasterQualityType.High,
                HideCropBoundaries = true, HideScopeBoxes = true, HideReferencePlane = true,
                HideUnreferencedViewTags = true, MaskCoincidentLines = true,
                StopOnError = false, AlwaysUseRaster = false,
            };

            // A path is added only if the PDF exists after the export, so the result lists files
            // found on disk rather than calls made.
            void Collect(string name)
            {
                var f = Path.Combine(folder, name + ".pdf");
                if (File.Exists(f)) files.Add(f);
            }

            // One export per sheet, named "number - name" after passing through SafeFileName.
            if (separate)
                foreach (var sheet in sheets)
                {
                    var name = RevitHelpers.SafeFileName(sheet.SheetNumber + " - " + sheet.Name);
                    doc.Export(folder, new List<ElementId> { sheet.Id }, Options(name));
                    Collect(name);
                }

            // One export of all the given sheets, named from albumName.
            if (combined)
            {
                var name = RevitHelpers.SafeFileName(albumName);
                doc.Export(folder, sheets.Select(s => s.Id).ToList(), Options(name));
                Collect(name);
            }

            return files;
        }

        public static void PdfDialog(UIDocument uidoc)
        {
            var doc = uidoc.Document;
            // onlySelected only changes the description text.
            var sheets = RevitHelpers.SelectedOrAllSheets(uidoc, out var onlySelected);
            if (sheets.Count == 0) { RevitHelpers.Report("В проекте нет листов."); return; }

            var form = new PrivavexForm(
                "Листы", "Альбом в PDF.",
                onlySelected
                    ? "Листы, выбранные в Диспетчере проекта: " + sheets.Count + "."
                    : "Все листы проекта: " + sheets.Count + ". Чтобы взять часть — снимите лишние галочки.",
                width: 640);

            // The click handler later reads each box's Tag as an index into sheets.
            var checks = form.AddChecks(
                "Листы", sheets.Select(s => s.SheetNumber + " — " + s.Name), true, listHeight: 220);
            // Index 0 gives both outputs, index 1 only the album (separate is false) and index 2
            // only separate sheets (combined is false).
            var mode = form.AddCombo("Что сохранить", new[]
            {
                "Один файл-альбом и отдельные листы",
                "Только один файл-альбом",
                "Только отдельные листы",
            }, 0);
            var color = form.AddCombo("Цвет", new[] { "Цветной", "Оттенки серого", "Чёрно-белый" }, 0);
            var folder = form.AddFolder("Папка", Path.Combine(Desktop, RevitHelpers.SafeFileName(doc.Title) + " — PDF"));

            form.AddNote("Формат бумаги берётся с каждого листа. Отдельные файлы называются «номер - имя листа.pdf», альбом — по имени проекта.");

            form.AddPrimary("Сохранить PDF", () =>
            {
                var chosen = checks.Where(c => c.IsChecked == true).Select(c => sheets[(int)c.Tag!]).ToList();
                if (chosen.Count == 0) { form.SetStatus("Отметьте хотя бы один лист."); return; }

                // Index 0 gives Color and index 1 gives GrayScale; any other index gives
                // BlackLine.
                var depth = color.SelectedIndex == 0 ? ColorDepthType.Color
                    : color.SelectedIndex == 1 ? ColorDepthType.GrayScale : ColorDepthType.BlackLine;
                var files = ExportPdf(doc, chosen, folder.Text.Trim(),
                    separate: mode.SelectedIndex != 1, combined: mode.SelectedIndex != 2, depth, doc.Title);
                form.SetStatus(files.Count == 0
                    ? "Revit не создал ни одного файла. Проверьте папку и права на запись."
                    : "Готово: файлов " + files.Count + ", листов " + chosen.Count + ". Папка открыта.");
                // The folder is opened only when at least one PDF was found.
                if (files.Count > 0) OpenFolder(folder.Text.Trim());
            });
            form.AddSecondary("Закрыть", () => form.Close());
            form.ShowDialog();
        }

        // ===== Картинки =====

        /// <summary>Возвращает число сохранённых файлов.</summary>
        public static int ExportImages(Document doc, IList<View> views, string folder, int pixels)
        {
            Directory.CreateDirectory(folder);
            // The result is how many PNG files were written, counting new files and files whose
            // write time changed, so a file written over an existing one is counted too.
            var before = Directory.GetFiles(folder, "*.png").ToDictionary(f => f, File.GetLastWriteTimeUtc);

            // PixelSize together with FitDirectionType.Horizontal sets the image width offered in
            // the dialog.
            var options = new ImageExportOptions
            {
                ExportRange = ExportRange.SetOfViews,
                FilePath = Path.Combine(folder, RevitHelpers.SafeFileName(doc.Title)),
                FitDirection = FitDirectionType.Horizontal,
                ZoomType = ZoomFitType.FitToPage,
                PixelSize = pixels,
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG,
                ImageResolution = ImageResolution.DPI_300,
            };
            // Together with ExportRange.SetOfViews, this limits the export to the given views.
            options.SetViewsAndSheets(views.Select(v => v.Id).ToList());
            doc.ExportImage(options);

            return Directory.GetFiles(folder, "*.png")
                .Count(f => !before.TryGetValue(f, out var t) || File.GetLastWriteTimeUtc(f) != t);
        }

        public static void ImagesDialog(UIDocument uidoc)
        {
            var doc = uidoc.Document;

            // Из выбранного — только настоящие листы и виды; шаблоны и непечатаемые — мимо.
            var picked = uidoc.Selection.GetElementIds()
                .Select(id => doc.GetElement(id)).OfType<View>()
                .Where(v => !v.IsTemplate && v.CanBePrinted).ToList();

            // With nothing usable selected, the active view is used, but only if it can be
            // printed.
            if (picked.Count == 0 && doc.ActiveView != null && doc.ActiveView.CanBePrinted)
                picked.Add(doc.ActiveView);
            if (picked.Count == 0)
            { RevitHelpers.Report("Откройте вид или выберите виды и листы в Диспетчере проекта."); return; }

            // The default index 1 picks 4000 px.
            var sizes = new[] { 2000, 4000, 6000, 8000 };
            var form = new PrivavexForm(
                "Листы", "Виды в картинки.",
                "Видов и листов: " + picked.Count + ". Формат PNG.", width: 560);
            var size = form.AddCombo("Ширина картинки", sizes.Select(s => s + " пикс."), 1);
            var folder = form.AddFolder("Папка", Path.Combine(Desktop, RevitHelpers.SafeFileName(doc.Title) + " — картинки"));

            form.AddPrimary("Сохранить", () =>
            {
                // The combo's index picks the width straight from sizes.
                var n = ExportImages(doc, picked, folder.Text.Trim(), sizes[size.SelectedIndex]);
                form.SetStatus("Сохранено картинок: " + n + ". Папка открыта.");
                if (n > 0) OpenFolder(folder.Text.Trim());
            });
            form.AddSecondary("Закрыть", () => form.Close());
            form.ShowDialog();
        }

        // ===== Спецификации =====

        internal static List<string[]> ScheduleRows(ViewSchedule schedule)
        {
            // The first row holds only the schedule name as a one-cell title. The body section
            // follows, read cell by cell as display text with GetCellText.
            var result = new List<string[]> { new[] { schedule.Name } };
            var body = schedule.GetTableData().GetSectionData(SectionType.Body);
            for (var r = 0; r < body.NumberOfRows; r++)
            {
                var row = new string[body.NumberOfColumns];
                for (var c = 0; c < body.NumberOfColumns; c++)
                    row[c] = schedule.GetCellText(SectionType.Body, r, c);
                result.Add(row);
            }
            return result;
        }

        /// <summary>
        /// One CSV per schedule, named from the schedule name; WriteCsv creates the folder.
        /// </summary>
        public static List<string> ExportSchedules(IList<ViewSchedule> schedules, string folder)
        {
            var files = new List<string>();
            foreach (var s in schedules)
            {
                var file = Path.Combine(folder, RevitHelpers.SafeFileName(s.Name) + ".csv");
                WriteCsv(file, ScheduleRows(s));
                files.Add(file);
            }
            return files;
        }

        /// <summary>
        /// Leaves out templates, title-block revision schedules and internal keynote schedules, and
        /// sorts the rest by name with NaturalComparer.
        /// </summary>
        internal static List<ViewSchedule> Schedules(Document doc)
            => new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .Where(s => !s.IsTemplate && !s.IsTitleblockRevisionSchedule && !s.IsInternalKeynoteSchedule)
                .OrderBy(s => s.Name, new NaturalComparer())
                .ToList();

        public static void SchedulesDialog(UIDocument uidoc)
        {
            var doc = uidoc.Document;
            var all = Schedules(doc);
            if (all.Count == 0) { RevitHelpers.Report("В проекте нет спецификаций."); return; }

            // IdValue turns selected ids into long values. If any schedule is among them, every
            // box is set to match the selection; otherwise all stay ticked.
            var selected = new HashSet<long>(uidoc.Selection.GetElementIds().Select(RevitHelpers.IdValue));
            var form = new PrivavexForm(
                "Листы", "Спецификации в Excel.",
                "Спецификаций в проекте: " + all.Count + ". Каждая сохраняется отдельным файлом CSV — он открывается в Excel.",
                width: 640);
            var checks = form.AddChecks("Спецификации", all.Select(s => s.Name), true, listHeight: 240);
            if (all.Any(s => selected.Contains(RevitHelpers.IdValue(s.Id))))
                foreach (var c in checks)
                    c.IsChecked = selected.Contains(RevitHelpers.IdValue(all[(int)c.Tag!].Id));

            var folder = form.AddFolder("Папка", Path.Combine(Desktop, RevitHelpers.SafeFileName(doc.Title) + " — спецификации"));
            form.AddPrimary("Сохранить", () =>
            {
                var chosen = checks.Where(c => c.IsChecked == true).Select(c => all[(int)c.Tag!]).ToList();
                if (chosen.Count == 0) { form.SetStatus("Отметьте хотя бы одну спецификацию."); return; }
                var files = ExportSchedules(chosen, folder.Text.Trim());
                form.SetStatus("Сохранено файлов: " + files.Count + ". Папка открыта.");
                // The folder is opened without checking the count, since a file was written for
                // each chosen schedule.
                OpenFolder(folder.Text.Trim());
            });
            form.AddSecondary("Закрыть", () => form.Close());
            form.ShowDialog();
        }
    }
}
