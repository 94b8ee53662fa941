/*
 * Builds a Revit moodboard from a reference image. Run gathers candidate materials, either from an
 * office library file when it is installed or from the project's own materials, and turns them
 * into colour entries with ToMats. It then shows a form where the image is split into a palette
 * and each palette colour is matched with its three nearest materials. The analysis results live
 * in locals captured by the form's handlers, and only after the dialog is accepted are the picks
 * grouped per colour and handed to Core. Core runs everything inside one transaction group,
 * loading or counting the picked materials, optionally writing a palette PNG and optionally
 * drawing a sheet through BuildBoard, and returns a text report; QrRequest and QrMatRow are plain
 * data holders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelvaLix.Tools;
using PelvaLix.UI;
using TextBox = System.Windows.Controls.TextBox;

// Подача — мудборд: картинка-референс → палитра → ближайшие материалы
// (библиотека бюро или материалы проекта) → загрузка в проект и лист-мудборд.
namespace PelvaLix.Presentation
{
    internal static class MoodboardFeature
    {
        /// <summary>
        /// Holds the last analysed image path for the life of the process, so the next Run
        /// pre-fills the file box and analyses that image straight away.
        /// </summary>
        private static string _lastImage;

        private static string LibraryFile
        {
            get { return Path.Combine(LibraryTool.Root, "PRIVAVEX Материалы.rvt"); }
        }

        private static bool LibraryReady
        {
            // Both the install flag and the file itself must be present; if either is missing, Run
            // falls back to the project's materials.
            get { return LibraryTool.Installed && File.Exists(LibraryFile); }
        }

        // материалы без валидного цвета в подбор не попадают
        public static List<PodCore.PodMat> ToMats(IEnumerable<LibItem> items)
        {
            // Each kept entry stores the source item in Tag and a precomputed Lab value, so the
            // nearest-colour search needs no further Revit calls; null or invalid swatches are
            // skipped, so the result may be empty.
            List<PodCore.PodMat> mats = new List<PodCore.PodMat>();
            foreach (LibItem item in items)
            {
                Color swatch = item.Swatch;
                if (swatch != null && swatch.IsValid)
                {
                    mats.Add(new PodCore.PodMat
                    {
                        Name = item.Name,
                        Group = item.Group,
                        R = swatch.Red,
                        G = swatch.Green,
                        B = swatch.Blue,
                        Lab = PodCore.PodColor.Lab(swatch.Red, swatch.Green, swatch.Blue),
                        Tag = item
                    });
                }
            }
            return mats;
        }

        public static void Run(UIApplication app)
        {
            Document doc = app.ActiveUIDocument.Document;
            // Captured once, this flag decides the material source here and also whether Core may
            // load missing materials from the library.
            bool fromLibrary = LibraryReady;
            List<LibItem> items;
            if (fromLibrary)
            {
                items = LibraryTool.Materials(app.Application);
            }
            else
            {
                TaskDialog dlg = new TaskDialog("PelvaLix")
                {
                    MainInstruction = "Библиотека материалов PRIVAVEX не найдена",
                    MainContent = "Мудборд подбирает материалы из библиотеки бюро (C:\\ProgramData\\PRIVAVEX\\Library) — её ставит установщик библиотеки PRIVAVEX.\n\nМожно продолжить и без неё: палитра и лист-мудборд получатся, а цвета сравним с материалами, которые уже есть в проекте."
                };
                dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Продолжить с материалами проекта");
                dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Отмена");
                // Any outcome other than the first link, including closing the dialog, cancels the
                // command.
                if (dlg.Show() != TaskDialogResult.CommandLink1)
                    return;
                items = LibraryTool.ProjectMaterials(doc, new HashSet<string>());
            }

            List<PodCore.PodMat> mats = ToMats(items);
            PrivavexForm form = new PrivavexForm("Подача · для клиента", "Мудборд → материалы.",
                fromLibrary
                    ? $"Картинка-референс (Pinterest, фото, коллаж) → палитра → ближайшие материалы библиотеки PRIVAVEX ({mats.Count})."
                    : $"Картинка-референс → палитра → ближайшие материалы проекта ({mats.Count}). Библиотека PRIVAVEX не установлена.",
                760d);
            PodRevit.Own(form, app);

            TextBox file = form.AddFile("Картинка-референс (JPG, PNG)", _lastImage ?? "",
                "Картинки|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff|Все файлы|*.*");
            // The palette size is limited to 5–7 colours with a default of 6; snapping with a tick
            // frequency of 1 keeps the value whole, although analyze still rounds it.
            Slider count = form.AddSlider("Цветов в палитре", 5d, 7d, 6d, v => Math.Round(v).ToString("0"));
            count.IsSnapToTickEnabled = true;
            count.TickFrequency = 1d;
            PodUi.MoodBoardView board = new PodUi.MoodBoardView();
            form.AddCustom("Палитра и материалы — отметьте, что загрузить в проект", board);
            form.AddNote("ΔE — насколько цвет материала отличается от цвета на картинке: до 3 — почти тот же, до 6 — близкий, больше 10 — заметно другой оттенок.");
            CheckBox sheetCheck = form.AddCheck("Создать лист «Подача · Мудборд»: референс, палитра с HEX и названия материалов", true);
            CheckBox pngCheck = form.AddCheck("Ещё и картинку палитры PNG — в папку «Подача — проект\\Мудборд»", false);

            // State shared by the closures below: palette is rebuilt by analyze, while analyzed
            // and analyzedK record the inputs of the last successful run so unchanged inputs skip
            // re-analysis.
            List<PodCore.PodSwatch> palette = null;
            string analyzed = null;
            int analyzedK = 0;
            bool go = false;
            // Starts as null because analyze captures it before AddPrimary creates the button,
            // which is why analyze checks for null.
            Button load = null;

            Action analyze = () =>
            {
                // Surrounding spaces and quotes are stripped, so a quoted path still resolves.
                string path = (file.Text ?? "").Trim().Trim('"');
                int k = (int)Math.Round(count.Value);
                if (!File.Exists(path))
                {
                    form.SetStatus("Выберите картинку: JPG или PNG.");
                    return;
                }
                // Same file, same colour count and an existing palette mean there is nothing to
                // redo; "Разобрать палитру" clears analyzed and palette to force a fresh run.
                if (path == analyzed && k == analyzedK && palette != null)
                    return;
                // If reading fails, palette keeps its previous value, analyzed and analyzedK are
                // left unchanged, and the status line shows the exception message.
                try
                {
                    palette = PodUi.PodPixels.PaletteFromFile(path, k);
                }
                catch (Exception ex)
                {
                    form.SetStatus("Не удалось прочитать картинку: " + ex.Message);
                    return;
                }
                // For each palette colour this holds up to three closest materials with their
                // distance, kept in palette order so entry i belongs to swatch i.
                List<List<(PodCore.PodMat, double)>> nearest = palette
                    .Select(s => PodCore.PodPalette.Nearest(s, mats, 3))
                    .ToList();
                board.Show(path, palette, nearest);
                analyzed = path;
                analyzedK = k;
                _lastImage = path;
                if (load != null)
                    load.IsEnabled = true;
                form.SetStatus($"Палитра: {palette.Count} цветов. Отмечены самые близкие материалы — поправьте выбор и нажмите «Готово».");
            };

            file.TextChanged += (s, e) =>
            {
                if (File.Exists((file.Text ?? "").Trim().Trim('"')))
                    analyze();
            };
            // Slider moves re-analyse only after a first successful analysis, so changing it
            // before an image is chosen does nothing.
            count.ValueChanged += (s, e) =>
            {
                if (analyzed != null)
                    analyze();
            };

            // With no palette yet, Готово first tries one analysis; it closes only if materials
            // are picked or the sheet option is on, and it sets go so the code after ShowDialog
            // knows the dialog was accepted.
            load = form.AddPrimary("Готово", () =>
            {
                if (palette == null)
                {
                    analyze();
                    if (palette == null)
                        return;
                }
                if (board.Picks().Count == 0 && !sheetCheck.IsChecked.GetValueOrDefault())
                {
                    form.SetStatus("Отметьте материалы или включите создание листа.");
                    return;
                }
                go = true;
                form.Close();
            });
            // Stays disabled until analyze succeeds; when the remembered image is analysed below,
            // the button is enabled before the form appears.
            load.IsEnabled = false;
            form.AddSecondary("Разобрать палитру", () =>
            {
                analyzed = null;
                palette = null;
                analyze();
            });
            form.AddSecondary("Закрыть", form.Close);

            // Analysing the remembered image up front means a repeated run opens with its palette
            // ready.
            if (File.Exists(_lastImage ?? ""))
                analyze();

            form.ShowDialog();
            // Only Готово sets go; "Закрыть" or closing the window leaves it false.
            if (!go || palette == null)
                return;

            // Creates one list per palette colour, then places each board pick, a (swatch index,
            // material) pair, into its bucket while skipping duplicates. Example: picks (0,A),
            // (0,A), (2,B) with three colours give [[A], [], [B]].
            List<List<PodCore.PodMat>> picks = palette.Select(_ => new List<PodCore.PodMat>()).ToList();
            foreach ((int, PodCore.PodMat) pick in board.Picks())
            {
                if (!picks[pick.Item1].Contains(pick.Item2))
                    picks[pick.Item1].Add(pick.Item2);
            }

            ViewSheet sheet;
            // The path passed on is analyzed rather than the text box, because it is the file the
            // palette actually came from.
            string report = Core(app, doc, analyzed, palette, picks, fromLibrary,
                sheetCheck.IsChecked.GetValueOrDefault(), out sheet, pngCheck.IsChecked.GetValueOrDefault());
            Kit.Show(app, sheet);
            RevitHelpers.Report(report);
        }

        public static string Core(UIApplication uiapp, Document doc, string image, List<PodCore.PodSwatch> palette,
            List<List<PodCore.PodMat>> picks, bool fromLibrary, bool makeSheet, out ViewSheet sheet, bool savePalette = false)
        {
            sheet = null;
            StringBuilder report = new StringBuilder();
            // Assimilate merges every transaction made in CoreIn into a single undo step; if
            // CoreIn throws, the group is disposed without Assimilate and Revit rolls its changes
            // back.
            using (TransactionGroup group = new TransactionGroup(doc, "Privavex: мудборд"))
            {
                group.Start();
                sheet = CoreIn(uiapp, doc, image, palette, picks, fromLibrary, makeSheet, savePalette, report);
                group.Assimilate();
            }
            return report.ToString().TrimEnd();
        }

        private static ViewSheet CoreIn(UIApplication uiapp, Document doc, string image, List<PodCore.PodSwatch> palette,
            List<List<PodCore.PodMat>> picks, bool fromLibrary, bool makeSheet, bool savePalette, StringBuilder report)
        {
            ViewSheet sheet = null;
            // The first report line lists every palette colour as a hex code.
            report.AppendLine("Палитра: " + string.Join("  ", palette.Select(p => "#" + p.Hex)) + ".");

            int loaded = 0;
            int existed = 0;
            List<string> failed = new List<string>();
            // The names of materials already in the document are collected before any loading, and
            // names are compared exactly.
            HashSet<string> present = new HashSet<string>(
                new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().Select(m => m.Name));
            // Names are deduplicated across colours, so a material picked for two colours is
            // handled once. A name already present counts as existing; without the library it
            // fails; otherwise EnsureMaterial runs, and a null or invalid id, or an exception, is
            // recorded as a failure.
            foreach (string name in picks.SelectMany(l => l).Select(m => m.Name).Distinct())
            {
                if (present.Contains(name))
                {
                    existed++;
                }
                else if (!fromLibrary)
                {
                    failed.Add(name);
                }
                else
                {
                    try
                    {
                        ElementId id = LibraryTool.EnsureMaterial(uiapp, doc, name);
                        if (id != null && id != ElementId.InvalidElementId)
                            loaded++;
                        else
                            failed.Add(name);
                    }
                    catch (Exception ex)
                    {
                        failed.Add(name + " (" + ex.Message + ")");
                    }
                }
            }
            if (loaded + existed > 0)
                report.AppendLine($"Материалы: загружено {loaded}" + (existed > 0 ? $", уже были в проекте {existed}" : "") + ".");
            // Only the first six failures are listed.
            if (failed.Count > 0)
                report.AppendLine("Не загрузились: " + string.Join(", ", failed.Take(6)) + ".");

            // PNG errors are caught and written to the report, so they do not stop the sheet step.
            if (savePalette)
            {
                try
                {
                    // The file name is taken from the image name without its extension, passed
                    // through Kit.Safe; material names are cleaned per colour for the picture.
                    string png = Path.Combine(Kit.OutFolder(doc, "Мудборд"),
                        "Палитра — " + Kit.Safe(Path.GetFileNameWithoutExtension(image)) + ".png");
                    PodUi.PodPixels.SavePalette(png, palette, PodRevit.Project(doc),
                        picks.Select(l => l.Select(m => PodRevit.Clean(m.Name)).ToList()).ToList());
                    report.AppendLine("Картинка палитры: " + png);
                }
                catch (Exception ex)
                {
                    report.AppendLine("Картинку палитры сохранить не удалось: " + ex.Message);
                }
            }

            if (makeSheet)
            {
                // The sheet gets its own transaction with Quiet applied before drawing; if the
                // commit does not return Committed, the sheet is treated as missing and the report
                // says Revit undid the changes.
                using (Transaction t = new Transaction(doc, "Privavex: мудборд"))
                {
                    t.Start();
                    RevitHelpers.Quiet(t);
                    sheet = BuildBoard(doc, image, palette, picks, PodRevit.Project(doc));
                    if (t.Commit() != TransactionStatus.Committed)
                        sheet = null;
                }
                report.AppendLine(sheet != null
                    ? $"Собран лист «{sheet.SheetNumber} · {sheet.Name}»: референс и палитра из {SeriesKit.Plural(palette.Count, "цвета", "цветов", "цветов")}. Лист открыт."
                    : "Лист создать не получилось — Revit отменил изменения.");
            }
            return sheet;
        }

        /// <summary>
        /// Lays the board out inside the box from PodRevit.Box, with every millimetre size
        /// multiplied by scale through Pt: the image and palette strip on the left, the swatch rows
        /// on the right.
        /// </summary>
        private static ViewSheet BuildBoard(Document doc, string image, IList<PodCore.PodSwatch> pal,
            IList<List<PodCore.PodMat>> picks, string project)
        {
            ViewSheet sheet = Kit.NewSheet(doc, "Подача · Мудборд", false, true);
            PodBox box = PodRevit.Box(doc, sheet);
            double scale = PodRevit.Scale(box);
            double Pt(double mm) => Kit.Mm(mm * scale);

            // слева — референс в пропорциях картинки, под ним полоса палитры по долям
            (int, int) size = PodUi.PodPixels.Size(image);
            // Dimensions are clamped to at least 1, so the aspect-ratio arithmetic never divides
            // by zero.
            double imgW = Math.Max(1, size.Item1);
            double imgH = Math.Max(1, size.Item2);
            double stripH = Pt(9d);
            double gap = Pt(5d);
            double captionH = Pt(9d);
            // The image may use 58% of the box width, and its height leaves room for the strip,
            // the gap and the caption.
            double maxW = box.W * 0.58;
            double maxH = box.H - stripH - gap - captionH;
            // With a title block, if the image column comes within 190 mm of the right edge,
            // another 50 mm is taken off the height.
            if (box.TitleBlock && box.X0 + maxW > box.X1 - Kit.Mm(190d))
                maxH -= Kit.Mm(50d);
            // The image is fitted to width first, then shrunk to the height limit with its aspect
            // ratio kept. Example: for maxW 300 and a 1000×2000 image, h is 600; if maxH is 400, h
            // becomes 400 and w becomes 200.
            double w = maxW;
            double h = w * imgH / imgW;
            if (h > maxH)
            {
                h = maxH;
                w = h * imgW / imgH;
            }
            double left = box.X0;
            double top = box.Y1;
            ElementId imageType = PodRevit.NewImageType(doc, image);
            // PlaceImage receives the centre point and the width.
            PodRevit.PlaceImage(doc, sheet, imageType, left + w / 2d, top - h / 2d, w);

            double stripTop = top - h - gap;
            double stripBottom = stripTop - stripH;
            // Strip segments are proportional to each swatch's Share over the total, and the 1e-09
            // floor avoids dividing by zero when all shares are zero. Example: shares 0.5, 0.3 and
            // 0.2 on a width of 200 give segments of 100, 60 and 40.
            double total = Math.Max(1e-09, pal.Sum(p => p.Share));
            double x = left;
            foreach (PodCore.PodSwatch sw in pal)
            {
                double segW = w * sw.Share / total;
                PodRevit.Rect(doc, sheet, x, stripBottom, x + segW, stripTop, new Color(sw.R, sw.G, sw.B), false);
                x += segW;
            }
            ElementId grey = PodRevit.TextType(doc, 2.5 * scale, false, "86868B");
            PodRevit.Text(doc, sheet, left, stripBottom - Pt(2.5), "РЕФЕРЕНС  ·  ПАЛИТРА ПО ДОЛЯМ ЦВЕТА", grey);

            // справа — заголовок и столбец образцов с HEX, долей и материалами
            double colX = left + w + Pt(16d);
            // The right column starts 16 scaled mm past the image and runs to the box's right
            // edge.
            double colW = box.X1 - colX;
            double y = box.Y1;
            PodRevit.Text(doc, sheet, colX, y, "PRIVAVEX  ·  ПОДАЧА", grey);
            y -= Pt(9.25);
            PodRevit.Text(doc, sheet, colX, y, "Мудборд", PodRevit.TextType(doc, 12d * scale, true, "1D1D1F"));
            y -= Pt(21d);
            PodRevit.Text(doc, sheet, colX, y,
                PodRevit.Fit(project, colW * 0.7, 3.2 * scale) + "  ·  " + PodRevit.Today(),
                PodRevit.TextType(doc, 3.2 * scale, false, "86868B"));
            y -= Pt(17.44);
            // With a title block, the lower limit is raised by 55 mm so the rows stay above it.
            double bottom = box.TitleBlock ? box.Y0 + Kit.Mm(55d) : box.Y0;
            int rows = Math.Max(1, pal.Count);
            // Row height is the free height divided among the rows, capped at 34 scaled mm; the
            // chip is the row height minus 6, kept between 8 and 24. Example at scale 1: 200 mm
            // free with 6 rows gives rowH 33.3 and a chip of 24, because 27.3 is capped.
            double rowH = Math.Min(Pt(34d), (y - bottom) / rows);
            double chip = Math.Max(Pt(8d), Math.Min(rowH - Pt(6d), Pt(24d)));
            ElementId hexType = PodRevit.TextType(doc, 4.2 * scale, true, "1D1D1F");
            ElementId shareType = PodRevit.TextType(doc, 2.5 * scale, false, "86868B");
            ElementId matType = PodRevit.TextType(doc, 2.6 * scale, false, "1D1D1F");
            for (int i = 0; i < pal.Count; i++)
            {
                PodCore.PodSwatch sw = pal[i];
                double rowTop = y - i * rowH;
                // Swatches with Lab lightness above 88 pass true as the last flag, while the
                // palette strip always passes false.
                PodRevit.Rect(doc, sheet, colX, rowTop - chip, colX + chip, rowTop, new Color(sw.R, sw.G, sw.B), sw.Lab.L > 88d);
                double textX = colX + chip + Pt(6d);
                double textW = box.X1 - textX;
                PodRevit.Text(doc, sheet, textX, rowTop, "#" + sw.Hex, hexType);
                PodRevit.Text(doc, sheet, textX, rowTop - Pt(6.72), Math.Round(sw.Share * 100d).ToString("0") + " % картинки", shareType);
                // If picks is shorter than the palette, the row shows no materials; otherwise at
                // most three names, each fitted to the text width, are joined with carriage
                // returns into one note.
                List<string> names = (i < picks.Count ? picks[i] : new List<PodCore.PodMat>())
                    .Select(m => PodRevit.Fit(PodRevit.Clean(m.Name), textW, 2.6 * scale))
                    .Take(3)
                    .ToList();
                if (names.Count > 0)
                    PodRevit.Text(doc, sheet, textX, rowTop - Pt(12.72), string.Join("\r", names), matType);
            }
            return sheet;
        }
    }

    /// <summary>
    /// Holds request fields with defaults of kind "3D-тур", a 40 mm size and an empty sheet list.
    /// </summary>
    internal sealed class QrRequest
    {
        public string Url;
        public int Place;
        public bool Cover;
        public bool Materials;
        public string Kind = "3D-тур";
        public double SizeMm = 40d;
        public List<ViewSheet> Sheets = new List<ViewSheet>();
    }

    internal sealed class QrMatRow
    {
        public string Name;
        public Color Colour;
        public double Area;

        /// <summary>
        /// Count adds up the sizes of every category's id set.
        /// </summary>
        public int Count
        {
            get { return Cats.Values.Sum(c => c.Count); }
        }

        public string Where
        {
            // Categories are ordered by descending count and then by name, for example "Полы 3 ·
            // Стены 3" when both have three ids.
            get
            {
                return string.Join(" · ", Cats
                    .OrderByDescending(c => c.Value.Count)
                    .ThenBy(c => c.Key)
                    .Select(c => c.Key + " " + c.Value.Count.ToString()));
            }
        }

        /// <summary>
        /// Maps a category name to a set of element ids, so an id added twice is counted once.
        /// </summary>
        public Dictionary<string, HashSet<long>> Cats = new Dictionary<string, HashSet<long>>();
    }
}
