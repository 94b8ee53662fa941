/*
 * Grades a Revit sheet before printing and shows the result in a dialog. Run lists the real
 * sheets, picks a default one, and wires a local Check routine to the sheet combo, the re-check
 * button and the first display. Each pass calls CheckSheet, tries to save a text report through
 * Save, and renders the result with Show. CheckSheet gathers viewport and schedule rectangles plus
 * the sheet's own text notes, then runs ten rule groups. Each group adds weighted issues or praise
 * lines to one CriticResult, which is finally sorted and turned into a score and verdict. Geometry
 * is compared in sheet units through BoardRect, and Mm converts every millimetre threshold into
 * those units.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelvaLix.Tools;
using PelvaLix.UI;

namespace PelvaLix.Presentation
{
    // «Строгий преподаватель» — проверка листа перед печатью: мелкий текст, наложения,
    // выход за рамку, север, масштабы, плотность. Оценка — 100 минус штрафы.
    // Отчёт сохраняется в папку «Проверка листов».
    internal static class CriticFeature
    {
        /// <summary>
        /// Subfolder name passed to Kit.OutFolder, both when a report is saved and when the
        /// report-folder button opens it.
        /// </summary>
        private const string Folder = "Проверка листов";

        public static void Run(UIApplication app)
        {
            var uidoc = app.ActiveUIDocument;
            var doc   = uidoc.Document;
            var nat = new NaturalComparer();
            // Placeholder sheets are dropped and the rest are sorted by number with
            // NaturalComparer. The combo items and every index used later (DefaultSheet,
            // SelectedIndex) refer to this same order.
            var sheets = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(s => !s.IsPlaceholder)
                .OrderBy(s => s.SheetNumber, nat).ToList();
            // With no sheets the dialog is never built, so Check never indexes an empty list.
            if (sheets.Count == 0)
            {
                RevitHelpers.Report("В проекте нет листов — проверять пока нечего.");
                return;
            }
            var def = DefaultSheet(doc, sheets);

            var form = new PrivavexForm("Подача", "Строгий преподаватель",
                "Проверю лист перед печатью, как на просмотре: мелкий текст, наложения, " +
                "выход за рамку, север, масштабы, плотность. Оценка — из 100.", 680);
            PodBoardKit.Own(form, app);

            // The combo is filled in the same order as sheets, so its SelectedIndex maps straight
            // back into the list.
            var combo = form.AddCombo("Лист",
                sheets.Select(s => s.SheetNumber + " · " + s.Name), def);
            var list = form.AddPreview("Разбор", 360);
            // Horizontal scrolling is disabled so the fixed-width text blocks built in Show wrap
            // instead of widening the list.
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);

            // An exception thrown during a check lands in the status line instead of escaping the
            // event handler.
            combo.SelectionChanged += (s, e) =>
            {
                try { Check(); }
                catch (Exception ex) { form.SetStatus("Ошибка: " + ex.Message); }
            };
            // Shared by the combo, the re-check button and the first run below. It reads the combo
            // index anew each time, so all three check whichever sheet is currently selected.
            void Check()
            {
                // SelectedIndex is -1 when nothing is selected, and Math.Max maps that to the
                // first sheet.
                var sheet  = sheets[Math.Max(0, combo.SelectedIndex)];
                var result = CheckSheet(doc, sheet);
                string path = null;
                // A failed save is swallowed and path stays null, so the status line then shows
                // only the score without the report note.
                try { path = Save(doc, result); } catch { }
                Show(list, result);
                form.SetStatus($"Оценка {result.Score} / 100." +
                               (path != null ? " Отчёт сохранён: «" + Path.GetFileName(path) + "» в папке «Проверка листов»." : ""));
            }

            form.AddPrimary("Проверить ещё раз", Check);
            form.AddSecondary("Папка отчётов", () => Kit.OpenFolder(Kit.OutFolder(doc, Folder)));
            form.AddSecondary("Закрыть", form.Close);
            // The first check runs before ShowDialog, so the dialog opens with a result already
            // filled in.
            try { Check(); }
            catch (Exception ex) { form.SetStatus("Ошибка: " + ex.Message); }
            form.ShowDialog();
        }

        private static int DefaultSheet(Document doc, List<ViewSheet> sheets)
        {
            // The active view wins if it is one of the listed sheets. Otherwise a sheet whose name
            // starts with "Подача" (any case) is chosen, taking the one with the largest element
            // id value. If neither applies, index 0 is used.
            if (doc.ActiveView is ViewSheet cur)
            {
                int ix = sheets.FindIndex(s => s.Id == cur.Id);
                if (ix >= 0) return ix;
            }
            var pod = sheets.Where(s => s.Name.StartsWith("Подача", StringComparison.OrdinalIgnoreCase))
                            .OrderByDescending(s => RevitHelpers.IdValue(s.Id)).FirstOrDefault();
            return pod == null ? 0 : sheets.IndexOf(pod);
        }

        private static void Show(ListBox list, CriticResult r)
        {
            // Each call rebuilds the list from scratch, so re-checking replaces the previous
            // report rather than appending to it.
            list.Items.Clear();
            // A fixed width lets TextWrapping work inside the list box, whose horizontal scrolling
            // Run disabled.
            const double w = 590;
            var head = new TextBlock { TextWrapping = TextWrapping.Wrap, Width = w, Margin = new Thickness(2, 4, 2, 8) };
            head.Inlines.Add(new Run(r.Score + " / 100")
            {
                FontSize = 24, FontWeight = FontWeights.SemiBold,
                Foreground = ScoreBrush(r.Score)
            });
            head.Inlines.Add(new Run("   " + r.Verdict) { FontSize = 14, Foreground = PrivavexForm.Ink });
            list.Items.Add(head);

            // A section caption appears only when its group is non-empty; issues follow in the
            // weight order CheckSheet left them in.
            if (r.Issues.Count > 0) list.Items.Add(Caption("ЧТО ИСПРАВИТЬ", w));
            foreach (var i in r.Issues)
            {
                var line = new TextBlock { TextWrapping = TextWrapping.Wrap, Width = w, Margin = new Thickness(2, 3, 2, 6) };
                // The weight is shown as a minus sign plus the number, matching how Score
                // subtracts it from 100.
                line.Inlines.Add(new Run("−" + i.Weight + "   ")
                    { FontWeight = FontWeights.SemiBold, Foreground = PrivavexForm.Hex("C73A28") });
                line.Inlines.Add(new Run(i.Title) { FontWeight = FontWeights.SemiBold, Foreground = PrivavexForm.Ink });
                line.Inlines.Add(new LineBreak());
                line.Inlines.Add(new Run(i.Advice) { Foreground = PrivavexForm.Gray });
                list.Items.Add(line);
            }
            if (r.Good.Count > 0) list.Items.Add(Caption("ЧТО УЖЕ ХОРОШО", w));
            foreach (var s in r.Good)
                list.Items.Add(new TextBlock
                {
                    Text = "✓  " + s, TextWrapping = TextWrapping.Wrap, Width = w,
                    Foreground = PrivavexForm.Hex("2E7D4F"), Margin = new Thickness(2, 2, 2, 2)
                });
        }

        private static TextBlock Caption(string text, double w)
        {
            return new TextBlock
            {
                Text = text, Width = w, FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = PrivavexForm.Gray2, Margin = new Thickness(2, 10, 2, 4)
            };
        }

        /// <summary>
        /// Picks one of three brushes by score band: 85 and up, 65–84, and below 65. For example, a
        /// score of 70 gets the middle brush. The top and bottom hex values are reused in Show for
        /// praise lines and deductions.
        /// </summary>
        private static Brush ScoreBrush(int s)
        {
            if (s >= 85) return PrivavexForm.Hex("2E7D4F");
            if (s >= 65) return PrivavexForm.Hex("B08D57");
            return PrivavexForm.Hex("C73A28");
        }

        // =================================================================== ПРОВЕРКА

        public static CriticResult CheckSheet(Document doc, ViewSheet sheet)
        {
            // Runs every rule against one sheet and returns the filled CriticResult, independent
            // of the dialog. area is the printable field chosen by SheetRect, and hasTb only
            // changes the wording of the out-of-frame issue.
            var r = new CriticResult { Sheet = sheet };
            var area = SheetRect(doc, sheet, out bool hasTb);

            // Weights of zero or less are dropped, so no rule can add a free issue or raise the
            // score.
            void Issue(int weight, string title, string advice)
            {
                if (weight > 0) r.Issues.Add(new CriticIssue { Weight = weight, Title = title, Advice = advice });
            }

            // 1. Виды и спецификации на листе.
            var boxes = new List<Box>();
            // Each viewport becomes a Box holding its outline, view and viewport. A viewport that
            // throws is skipped entirely.
            foreach (var vp in new FilteredElementCollector(doc, sheet.Id)
                                 .OfClass(typeof(Viewport)).Cast<Viewport>())
            {
                try
                {
                    var v = doc.GetElement(vp.ViewId) as View;
                    boxes.Add(new Box { Name = ViewLabel(v), R = BoardRect.Of(vp.GetBoxOutline()), View = v, Vp = vp });
                }
                catch { }
            }
            // Title-block revision schedules are excluded. Schedule boxes keep View and Vp null,
            // which later rules use to skip them, and a schedule without a bounding box on this
            // sheet drops out of all geometric checks.
            foreach (var ss in new FilteredElementCollector(doc, sheet.Id)
                                 .OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>()
                                 .Where(s => !s.IsTitleblockRevisionSchedule))
            {
                var bb = ss.get_BoundingBox(sheet);
                if (bb != null) boxes.Add(new Box { Name = "спецификация " + Quote(doc.GetElement(ss.ScheduleId)?.Name ?? ss.Name), R = BoardRect.Of(bb) });
            }
            // allViews keeps every placed view for the text-size scan. views drops drafting,
            // legend, schedule and rendering views, and feeds the north, scale-bar, scale-count
            // and detail-level rules.
            var allViews = boxes.Where(b => b.View != null).Select(b => b.View).ToList();
            var views = allViews.Where(v => v.ViewType != ViewType.DraftingView &&
                                            v.ViewType != ViewType.Legend &&
                                            v.ViewType != ViewType.Schedule &&
                                            v.ViewType != ViewType.Rendering).ToList();
            // Only text notes owned by the sheet itself are collected; notes inside views are not
            // in this list.
            var texts = new FilteredElementCollector(doc, sheet.Id).OfClass(typeof(TextNote))
                                 .Cast<TextNote>().ToList();

            var sheetName = (sheet.Name ?? "").Trim();
            // A name counts as untitled when it is blank, or a generic word optionally followed by
            // digits. For example, "Sheet 3" or "Лист" match, but "Лист планов" does not.
            bool untitled = sheetName.Length == 0 || Regex.IsMatch(sheetName,
                @"^(Без имени|Без названия|Unnamed|Лист|Sheet)\s*\d*$", RegexOptions.IgnoreCase);
            if (string.IsNullOrWhiteSpace(sheet.SheetNumber))
                Issue(5, "У листа нет номера", "Пронумеруйте лист: без номера на него не сослаться ни в альбоме, ни на защите.");
            if (untitled)
                Issue(5, "Лист без внятного названия", "Назовите лист по содержанию — «Планы этажей», «Разрезы и фасады». Название — первое, что прочтёт комиссия.");
            // Praise needs both a number and a real name.
            if (!untitled && !string.IsNullOrWhiteSpace(sheet.SheetNumber))
                r.Good.Add("Номер и название листа на месте.");

            // This 40-point deduction alone caps the score at 60.
            if (boxes.Count == 0)
                Issue(40, "На листе нет ни одного вида", "Печатать нечего. Поставьте план, разрез или 3D-вид — например, через «Планшет одной кнопкой».");

            // 2. Мелкий текст — строгая мера.
            var small = new Dictionary<string, double>();
            // Records type sizes below 2.45 mm for text notes, dimensions and tags in a view; a
            // 2.5 mm type passes and a 2.4 mm type is flagged. Keys are a category word plus the
            // type name, so a type used many times or in several views counts once.
            void ScanSmall(View v)
            {
                foreach (var tn in new FilteredElementCollector(doc, v.Id).OfClass(typeof(TextNote)).Cast<TextNote>())
                {
                    var t = doc.GetElement(tn.GetTypeId());
                    var mm = SizeMm(t);
                    if (mm.HasValue && mm.Value < 2.45) small["текст " + Quote(t.Name)] = mm.Value;
                }
                foreach (var dm in new FilteredElementCollector(doc, v.Id).OfClass(typeof(Dimension)).Cast<Dimension>())
                {
                    var t = doc.GetElement(dm.GetTypeId());
                    var mm = SizeMm(t);
                    if (mm.HasValue && mm.Value < 2.45) small["размеры " + Quote(t.Name)] = mm.Value;
                }
                foreach (var tg in new FilteredElementCollector(doc, v.Id).OfClass(typeof(IndependentTag)))
                {
                    var t = doc.GetElement(tg.GetTypeId());
                    var mm = SizeMm(t);
                    if (mm.HasValue && mm.Value < 2.45) small["марки " + Quote(t.Name)] = mm.Value;
                }
            }
            // The sheet itself is scanned, then each distinct placed view. A view that throws is
            // skipped without stopping the others.
            try { ScanSmall(sheet); } catch { }
            foreach (var v in allViews.Distinct()) { try { ScanSmall(v); } catch { } }
            // Costs 4 points per small type, capped at 12: two types cost 8, and three or more
            // cost 12. The advice names up to four, smallest first.
            if (small.Count > 0)
                Issue(Math.Min(12, 4 * small.Count), $"Текст мельче 2,5 мм на печати ({small.Count})",
                      NameList(small.OrderBy(kv => kv.Value).Select(kv => kv.Key + " — " + kv.Value.ToString("0.0#", PodBoardKit.Ru) + " мм"), 4) +
                      ". Это не прочитать даже вблизи. Поднимите кегль до 2,5–3,5 мм для подписей и 5–7 мм для заголовков.");
            else r.Good.Add("Весь читаемый текст не мельче 2,5 мм.");

            // 3. Наложение контуров видов.
            var over = new List<string>();
            // Every unordered pair of boxes is compared once, and only overlaps larger than 3 × 3
            // mm count, so touching or barely grazing outlines pass. Three mutually overlapping
            // views give 3 pairs and hit the 24-point cap.
            for (int i = 0; i < boxes.Count; i++)
                for (int j = i + 1; j < boxes.Count; j++)
                    if (boxes[i].R.Overlap(boxes[j].R) > Mm(3) * Mm(3))
                        over.Add(boxes[i].Name + " и " + boxes[j].Name);
            // Praise needs at least two boxes, since a single view cannot overlap anything.
            if (over.Count > 0)
                Issue(Math.Min(24, 8 * over.Count), $"Виды наезжают друг на друга ({over.Count})",
                      NameList(over, 3) + ". Разведите их: между видами нужен воздух 10–15 мм. Не помещается — уменьшите масштаб или подрежьте кадрирование.");
            else if (boxes.Count > 1) r.Good.Add("Виды не наезжают друг на друга.");

            // 4. Заголовки видов наезжают на соседние виды.
            var labOver = new List<string>();
            // Only viewports have label outlines. Outlines under 1 mm wide or 0.5 mm tall are
            // skipped. The o != b test excludes the label's own viewport, so only overlap of more
            // than 1 mm² with another box is flagged.
            foreach (var b in boxes.Where(x => x.Vp != null))
            {
                BoardRect lr;
                try
                {
                    lr = BoardRect.Of(b.Vp.GetLabelOutline());
                    if (lr.W < Mm(1) || lr.H < Mm(0.5)) continue;
                    if (boxes.Any(o => o != b && o.R.Overlap(lr) > Mm(1) * Mm(1)))
                        labOver.Add(b.Name);
                }
                catch { }
            }
            if (labOver.Count > 0)
                Issue(Math.Min(9, 3 * labOver.Count), $"Заголовки видов залезают на соседние виды ({labOver.Count})",
                      NameList(labOver, 4) + ". Подвиньте заголовок под свой вид или укоротите его линию.");

            // 5. Виды за границей штампа.
            var outside = boxes.Where(x => !x.R.Inside(area, Mm(1))).Select(b => b.Name).ToList();
            // Inside allows 1 mm of slack against the area from SheetRect. Each escaping box costs
            // 10 points, capped at 20.
            if (outside.Count > 0)
                Issue(Math.Min(20, 10 * outside.Count), $"Вид выходит за {(hasTb ? "рамку штампа" : "край листа")} ({outside.Count})",
                      NameList(outside, 4) + ". На печати это обрежут. Сдвиньте внутрь поля или уменьшите масштаб.");
            else if (boxes.Count > 0) r.Good.Add("Всё помещается в поле листа.");

            // 6. Ключ листа: север, линейка.
            bool hasPlan = views.Any(v => v.ViewType == ViewType.FloorPlan || v.ViewType == ViewType.CeilingPlan ||
                                          v.ViewType == ViewType.AreaPlan || v.ViewType == ViewType.EngineeringPlan);
            // hasDrawing is true for any non-3D view in views, so it is also true whenever hasPlan
            // is. A sheet whose views are all 3D or excluded types skips both symbol checks.
            bool hasDrawing = views.Any(v => !(v is View3D));
            if (hasPlan || hasDrawing)
            {
                var fams = new List<string>();
                // Family and type names are gathered from the sheet and every filtered view, then
                // matched against PodBoardKit's keyword lists. A symbol found in any of these
                // places counts for the whole sheet.
                foreach (var v in new View[] { sheet }.Concat(views))
                    try
                    {
                        foreach (var fi in new FilteredElementCollector(doc, v.Id).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
                            fams.Add((fi.Symbol?.FamilyName) + " " + (fi.Symbol?.Name));
                    }
                    catch { }
                if (hasPlan)
                {
                    if (fams.Any(s => RevitHelpers.Has(s, PodBoardKit.NorthKeys))) r.Good.Add("Знак севера на месте.");
                    else Issue(5, "Нет знака севера", "На листе есть план, но не ясно, где север. Поставьте стрелку севера рядом с планом или в шапке — об этом спросят первым делом.");
                }
                if (hasDrawing)
                {
                    if (fams.Any(s => RevitHelpers.Has(s, PodBoardKit.ScaleBarKeys))) r.Good.Add("Масштабная линейка есть.");
                    else Issue(3, "Нет масштабной линейки", "Подпись «1:100» соврёт, если лист напечатают в другом формате или покажут на экране. Добавьте графическую линейку к главному плану.");
                }
            }

            // 7. Подписи у видов.
            var naked = new List<string>();
            // Legends and schedules are skipped. The label flag defaults to 1 when the type or
            // parameter is missing or reading it throws, so only an explicitly hidden built-in
            // title leads on to the text search.
            foreach (var b in boxes.Where(x => x.Vp != null && x.View != null && x.View.ViewType != ViewType.Legend))
            {
                int title = 1;
                try { title = doc.GetElement(b.Vp.GetTypeId())
                            ?.get_Parameter(BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL)?.AsInteger() ?? 1; } catch { }
                if (title != 0) continue; // есть встроенный заголовок

                // Both search zones widen the box by 5 mm on each side. The lower zone spans from
                // 25 mm below the bottom edge to 3 mm into the box, and the upper one from 3 mm
                // inside the top edge to 20 mm above it. Any sheet text note touching either zone
                // counts as a caption.
                var below = new BoardRect(b.R.X - Mm(5), b.R.Y - Mm(25), b.R.W + Mm(10), Mm(28));
                var above = new BoardRect(b.R.X - Mm(5), b.R.T - Mm(3), b.R.W + Mm(10), Mm(23));
                bool has = texts.Any(n =>
                {
                    var nb = n.get_BoundingBox(sheet);
                    if (nb == null) return false;
                    var rr = BoardRect.Of(nb);
                    return rr.Overlap(below) > 0 || rr.Overlap(above) > 0;
                });
                if (!has) naked.Add(b.Name);
            }
            // Costs 3 per unlabelled view, capped at 9. Praise needs at least one viewport on the
            // sheet.
            if (naked.Count > 0)
                Issue(Math.Min(9, 3 * naked.Count), $"Виды без подписи ({naked.Count})",
                      NameList(naked, 4) + ". Зритель не поймёт, что это и в каком масштабе. Включите заголовок видового экрана или подпишите: «План 1 этажа · 1:100».");
            else if (boxes.Any(b => b.Vp != null)) r.Good.Add("У каждого вида есть подпись.");

            // 8. Плотность листа.
            if (boxes.Count > 0)
            {
                // The field is shrunk by a 10 mm margin and sampled at the centres of a 120 × 84
                // grid. A point is busy when it lies inside any view or schedule box, or inside
                // any sheet text note.
                var free = area.Deflate(Mm(10));
                var busy = boxes.Select(x => x.R).ToList();
                foreach (var t in texts)
                {
                    var bb = t.get_BoundingBox(sheet); if (bb != null) busy.Add(BoardRect.Of(bb));
                }
                int cols = 120, rows = 84, bad = 0;
                for (int a = 0; a < cols; a++)
                    for (int b2 = 0; b2 < rows; b2++)
                    {
                        double x = free.X + (a + .5) * free.W / cols, y = free.Y + (b2 + .5) * free.H / rows;
                        if (busy.Any(q => q.Contains(x, y))) bad++;
                    }
                // This is the free share: 4 536 busy points give 1 − 0.45 = 0.55
                // free.
                double freeShare = 1d - (double)bad / (cols * rows);
                var pct = freeShare.ToString("P0", PodBoardKit.Ru);
                // Bands: more than 70% free costs 12, more than 60% costs 9, and more than 45%
                // costs 6 (so 65% free costs 9). Below 8% free costs 8, and anything in between
                // earns praise.
                if (freeShare > 0.45)
                    Issue(freeShare > 0.7 ? 12 : freeShare > 0.6 ? 9 : 6,
                          "Лист пустоват: свободно " + pct,
                          "Пустота — ещё не воздух. Укрупните главный вид на шаг масштаба, добавьте разрез, аксонометрию или схему — или возьмите формат поменьше.");
                else if (freeShare < 0.08)
                    Issue(8, "Тесно: свободно всего " + pct,
                          "Виды задыхаются. Оставьте поля и промежутки 10–15 мм, второстепенное унесите на соседний лист или уменьшите масштаб вспомогательных видов.");
                else r.Good.Add("Плотность листа в норме: свободно " + pct + ".");
            }

            // 9. Масштабы и детализация.
            var scales = views.Where(v => !(v is View3D)).Select(v => v.Scale).Distinct().OrderBy(s => s).ToList();
            // Counts the distinct scales of the non-3D views in views. Two scales are allowed and
            // each extra one costs 3, capped at 9; for example, 1:20, 1:50, 1:100 and 1:200 cost
            // 6.
            if (scales.Count > 2)
                Issue(Math.Min(9, 3 * (scales.Count - 2)), $"Слишком много масштабов: {scales.Count} ({string.Join(", ", scales.Select(s => "1:" + s))})",
                      "Глаз сравнивает виды между собой. Сведите масштабы к одному-двум: планы и разрезы 1:100, фрагменты и узлы 1:20–1:50.");
            else if (scales.Count > 0) r.Good.Add("Масштабов немного: " + string.Join(", ", scales.Select(s => "1:" + s)) + ".");

            // A view whose detail level throws is treated as not coarse. Each coarse view costs 3
            // points, capped at 9.
            var coarse = views.Where(v => { try { return v.DetailLevel == ViewDetailLevel.Coarse; } catch { return false; } })
                              .Select(ViewLabel).ToList();
            if (coarse.Count > 0)
                Issue(Math.Min(9, 3 * coarse.Count), $"Грубый уровень детализации ({coarse.Count})",
                      NameList(coarse, 4) + ". На подаче это выглядит черновиком: стены без слоёв, двери палками. Поставьте «Средний» или «Высокий» — лучше на копии вида.");

            // 10. Надписи и знаки листа режут край вида.
            var outTexts = new List<string>();
            // Sheet text notes are labelled by their first 24 characters with carriage returns
            // turned into spaces. Non-title-block family instances on the sheet are labelled as
            // signs.
            var textBoxes = new List<(string name, BoardRect r)>();
            foreach (var tn in texts)
            {
                var bb = tn.get_BoundingBox(sheet);
                if (bb != null) textBoxes.Add((Quote(PodBoardKit.Trunc((tn.Text ?? "").Replace("\r", " ").Trim(), 24)), BoardRect.Of(bb)));
            }
            foreach (var fi in new FilteredElementCollector(doc, sheet.Id).OfClass(typeof(FamilyInstance))
                                 .Cast<FamilyInstance>().Where(x => !PodBoardKit.IsCat(x, BuiltInCategory.OST_TitleBlocks)))
            {
                var bb = fi.get_BoundingBox(sheet);
                if (bb != null) textBoxes.Add(("знак " + Quote(fi.Symbol?.FamilyName ?? fi.Name), BoardRect.Of(bb)));
            }
            // Flags an item that partly covers a box: the overlap is above 0.25 mm² but under 95%
            // of the item's own area. Items fully outside or almost fully inside pass, and break
            // stops at the first box so each item is listed once.
            foreach (var tb in textBoxes)
                foreach (var b in boxes)
                    if (tb.r.Overlap(b.R) > Mm(.5) * Mm(.5) && tb.r.Overlap(b.R) < tb.r.Area * .95)
                    { outTexts.Add(tb.name); break; }
            if (outTexts.Count > 0)
                Issue(Math.Min(12, 3 * outTexts.Count), $"Надписи и знаки листа режут край вида ({outTexts.Count})",
                      NameList(outTexts, 4) + ". На печати это выглядит как ошибка. Уведите надпись в поле листа или поставьте её целиком внутрь вида.");

            // Sorting here gives both Show and Save the heaviest deductions first.
            r.Issues = r.Issues.OrderByDescending(i => i.Weight).ToList();
            // Deductions can add up to more than 100, for example an empty sheet plus several
            // other issues, so the score is floored at 0.
            r.Score = Math.Max(0, 100 - r.Issues.Sum(i => i.Weight));
            // Verdict bands are 90 and up, 75–89, 50–74, and below 50.
            r.Verdict = r.Score >= 90 ? "Отлично — можно в печать."
                      : r.Score >= 75 ? "Хорошо, но доведите детали — комиссия их заметит."
                      : r.Score >= 50 ? "Удовлетворительно. В таком виде я бы лист не принял."
                      : "Не в печать. Сначала исправьте главное — список ниже.";
            return r;
        }

        // ---------- вспомогательное

        private class Box { public string Name; public BoardRect R; public View View; public Viewport Vp; }

        /// <summary>
        /// Returns a type's TEXT_SIZE in millimetres, or null when the type is null, the parameter
        /// is missing or not a double, the value is 0.01 mm or less, or reading throws. ScanSmall
        /// ignores null results.
        /// </summary>
        private static double? SizeMm(Element type)
        {
            try
            {
                var p = type?.get_Parameter(BuiltInParameter.TEXT_SIZE);
                if (p == null || p.StorageType != StorageType.Double) return null;
                var mm = PodBoardKit.ToMm(p.AsDouble());
                return mm > 0.01 ? (double?)mm : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds the display name used in every issue list; for example, a floor plan named "1
        /// этаж" becomes план «1 этаж». A null view gives the bare word "вид".
        /// </summary>
        private static string ViewLabel(View v)
        {
            if (v == null) return "вид";
            string kind;
            switch (v.ViewType)
            {
                case ViewType.FloorPlan: kind = "план"; break;
                case ViewType.CeilingPlan: kind = "план потолка"; break;
                case ViewType.Section: kind = "разрез"; break;
                case ViewType.Elevation: kind = "фасад"; break;
                case ViewType.ThreeD: kind = "3D"; break;
                case ViewType.DraftingView: kind = "чертёжный вид"; break;
                case ViewType.Legend: kind = "легенда"; break;
                case ViewType.Detail: kind = "узел"; break;
                default: kind = "вид"; break;
            }
            return kind + " «" + v.Name + "»";
        }

        /// <summary>
        /// Chooses the field that boxes are checked against. It uses the first title block on the
        /// sheet when that block's box is over 100 mm wide. Otherwise it uses the union of the
        /// sheet's detail curves if that exceeds 200 × 150 mm, and otherwise a fixed 841 × 594 mm
        /// rectangle at the origin.
        /// </summary>
        private static BoardRect SheetRect(Document doc, ViewSheet sheet, out bool hasTb)
        {
            hasTb = false;
            var tb = new FilteredElementCollector(doc, sheet.Id)
                .OfCategory(BuiltInCategory.OST_TitleBlocks).OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>().FirstOrDefault();
            var bb = tb?.get_BoundingBox(sheet);
            if (bb != null && bb.Max.X - bb.Min.X > Mm(100)) { hasTb = true; return BoardRect.Of(bb); }

            // Because the bounds start at extreme values, having no curves leaves maxx − minx
            // negative. The size test below then fails and the fixed rectangle is used.
            double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue;
            foreach (var c in new FilteredElementCollector(doc, sheet.Id).OfClass(typeof(CurveElement)).OfType<DetailCurve>())
            {
                var b = c.get_BoundingBox(sheet); if (b == null) continue;
                minx = Math.Min(minx, b.Min.X); miny = Math.Min(miny, b.Min.Y);
                maxx = Math.Max(maxx, b.Max.X); maxy = Math.Max(maxy, b.Max.Y);
            }
            if (maxx - minx > Mm(200) && maxy - miny > Mm(150))
                return new BoardRect(minx, miny, maxx - minx, maxy - miny);
            return new BoardRect(0, 0, Mm(841), Mm(594));
        }

        /// <summary>
        /// Converts millimetres to sheet units through PodBoardKit.Mm; every threshold in this
        /// class passes through it.
        /// </summary>
        internal static double Mm(double x) => PodBoardKit.Mm(x);
        internal static string Quote(string s) => "«" + s + "»";
        /// <summary>
        /// Removes duplicates, keeps the first max names and counts the rest. For example, six
        /// distinct names with max 4 give four names plus "и ещё 2".
        /// </summary>
        internal static string NameList(IEnumerable<string> names, int max = 4)
        {
            var d = names.Distinct().ToList();
            return string.Join(", ", d.Take(max)) + (d.Count > max ? $" и ещё {d.Count - max}" : "");
        }

        public static string Save(Document doc, CriticResult r)
        {
            // The file name is built through Kit.Safe from the sheet number, sheet name and a
            // timestamp to the minute. Two saves of the same sheet within one minute therefore
            // write the same path, and the later one overwrites the earlier. Exceptions reach the
            // caller; Run catches them.
            var path = Path.Combine(Kit.OutFolder(doc, Folder),
                Kit.Safe($"{r.Sheet.SheetNumber} {r.Sheet.Name} — {DateTime.Now:yyyy-MM-dd HH-mm}") + ".txt");
            var sb = new StringBuilder();
            sb.AppendLine("СТРОГИЙ ПРЕПОДАВАТЕЛЬ · ПРОВЕРКА ЛИСТА ПЕРЕД ПЕЧАТЬЮ");
            sb.AppendLine(new string('─', 56));
            sb.AppendLine("Проект: " + PodBoardKit.ProjectName(doc));
            sb.AppendLine("Лист:   " + r.Sheet.SheetNumber + " · " + r.Sheet.Name);
            sb.AppendLine("Дата:   " + DateTime.Now.ToString("dd.MM.yyyy HH:mm", PodBoardKit.Ru));
            sb.AppendLine();
            sb.AppendLine($"ОЦЕНКА: {r.Score} / 100 — {r.Verdict}");
            sb.AppendLine();
            if (r.Issues.Count > 0)
            {
                sb.AppendLine("ЧТО ИСПРАВИТЬ (от главного к мелочам)");
                int n = 1;
                foreach (var i in r.Issues)
                {
                    // Issues are numbered from 1, right-aligned to two characters, in the weight
                    // order set by CheckSheet.
                    sb.AppendLine($"{n++,2}. [−{i.Weight}] {i.Title}");
                    sb.AppendLine("    → " + i.Advice);
                }
                sb.AppendLine();
            }
            if (r.Good.Count > 0)
            {
                sb.AppendLine("ЧТО УЖЕ ХОРОШО");
                foreach (var g in r.Good) sb.AppendLine("  ✓ " + g);
                sb.AppendLine();
            }
            // Uses the same 90-point threshold as the top verdict band.
            sb.AppendLine(r.Score >= 90
                ? "Итог: лист готов. Распечатайте пробу в масштабе 1:1 и посмотрите на неё с двух метров."
                : "Итог: исправьте пункты сверху вниз и проверьте лист ещё раз — каждый пункт возвращает баллы.");
            // UTF8Encoding(true) writes a byte-order mark at the start of the report.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
            return path;
        }
    }
}
