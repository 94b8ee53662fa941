/*
 * Exports a Revit view as a stack of same-sized PNG layers for a collage: line art, shadows, flat
 * fills, a realistic render and colour masks. Export picks the folder, then ExportIn duplicates
 * the view and works inside a transaction group that is rolled back. For each selected layer,
 * Apply changes the copy's graphics and the image is exported. CollageImg then recolours each mask
 * and brings odd-sized images to the most common size. The files are sorted into layer order, a
 * kept view and a sheet are optionally added, and a readme is written. A single CollageResult
 * gathers files, coverage, sizes and problems along the way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using PelvaLix.Tools;

namespace PelvaLix.Presentation
{
    internal static partial class CollageCore
    {
        /// <summary>All the layers; the order is the layer order from the top.</summary>
        public static readonly LayerDef[] Layers =
        {
            new LayerDef { Key = "lines",   File = "01_линии",                     Title = "Линии (чёрные, без заливок)" },
            new LayerDef { Key = "shadows", File = "03_тени",                      Title = "Тени на белом" },
            new LayerDef { Key = "people",  File = "04_люди",                      Title = "Люди", R = 200, G =  30, B = 120, Cats = new[] { BuiltInCategory.OST_Entourage } },
            new LayerDef { Key = "trees",   File = "05_деревья",                   Title = "Деревья и кусты", R = 30, G = 160, B =  60, Cats = new[] { BuiltInCategory.OST_Planting, BuiltInCategory.OST_Entourage, BuiltInCategory.OST_Site, BuiltInCategory.OST_Topography } },
            new LayerDef { Key = "glass",   File = "06_стекло",                    Title = "Стекло", R =  0, G = 180, B = 255, Cats = new[] { BuiltInCategory.OST_CurtainWallMullions } },
            new LayerDef { Key = "sky",     File = "07_маска_небо",                Title = "Небо (всё то, что не здание)", R =  2, G = 217, B = 255, Cats = Array.Empty<BuiltInCategory>() },
            new LayerDef { Key = "windows", File = "08_маска_окна_двери",          Title = "Окна и двери", R = 255, G =   0, B = 255, Cats = new[] { BuiltInCategory.OST_Windows, BuiltInCategory.OST_Doors } },
            new LayerDef { Key = "surfaces",File = "09_маска_все_поверхности_фасадов", Title = "Поверхности фасадов (стены, кровля, панели, заборы)", R = 255, G = 200, B = 0, Cats = new[] { BuiltInCategory.OST_Walls, BuiltInCategory.OST_Roofs, BuiltInCategory.OST_CurtainWallPanels, BuiltInCategory.OST_Fascia, BuiltInCategory.OST_Railings, BuiltInCategory.OST_StairsRailing, BuiltInCategory.OST_Ceilings } },
            new LayerDef { Key = "fills",   File = "02_заливки",                   Title = "Заливки (цвет и штриховка)" },
            new LayerDef { Key = "real",    File = "10_реалистичный",              Title = "Материалы с текстурами" },
        };

        /// <summary>Export order from the bottom of the collage to the top.</summary>
        private static readonly string[] Order = { "sky", "surfaces", "windows", "real", "fills", "glass", "trees", "people", "shadows", "lines" };

        /// <summary>The background is always white.</summary>
        private static readonly Color White = new Color(255, 255, 255);

        /// <summary>
        /// Used for line colour in the line layer, and for the whole model in the sky mask so that
        /// only the white background is left for Stencil to pick out.
        /// </summary>
        private static readonly Color Black = new Color(0, 0, 0);

        /// <summary>
        /// When files are kept, the folder is a per-view subfolder of the project output, named
        /// from the cleaned view name; otherwise it is a temporary work folder.
        /// </summary>
        public static CollageResult Export(Document doc, View src, CollageOptions o)
        {
            var res = new CollageResult();
            res.Folder = o.SaveFiles
                ? Path.Combine(Kit.OutFolder(doc, "Коллаж"), Kit.Safe(src.Name))
                : Kit.WorkFolder("Коллаж");
            Directory.CreateDirectory(res.Folder);
            // The finally runs after ExportIn has fully returned, including the sheet, which reads
            // the images; so the work folder is passed to CleanWork and Folder is cleared only
            // afterwards, and this happens even when ExportIn throws.
            try { return ExportIn(doc, src, o, res); }
            finally { if (!o.SaveFiles) { Kit.CleanWork(res.Folder); res.Folder = null; } }
        }

        private static CollageResult ExportIn(Document doc, View src, CollageOptions o, CollageResult res)
        {
            // The whole pipeline rests on a duplicate, so a view that can't be copied ends the
            // export with one problem and no files.
            if (!src.CanViewBeDuplicated(ViewDuplicateOption.Duplicate))
            {
                res.Problems.Add("вид «" + src.Name + "» нельзя скопировать");
                return res;
            }
            // An invalid id makes Flat skip the surface and cut fill overrides, so masks then get
            // only coloured lines.
            ElementId solid = RevitHelpers.SolidFill(doc)?.Id ?? ElementId.InvalidElementId;

            // The working view is a temporary copy of the source view.
            // Everything is done in one transaction group that is always rolled back.
            View dup = null;
            // The inner transactions are committed so that the copy and its overrides exist when
            // each image is exported, but the group is rolled back afterwards; the copy and every
            // override are then gone and the document is left as it was.
            using (var tg = new TransactionGroup(doc, "Privavex: слои для коллажа"))
            {
                tg.Start();
                try
                {
                    using (var t = new Transaction(doc, "Privavex: коллаж — рабочий вид"))
                    {
                        t.Start();
                        RevitHelpers.Quiet(t);
                        dup = Prepare(doc, src);
                        t.Commit();
                    }
                }
                catch (Exception ex)
                {
                    { res.Problems.Add("рабочая копия вида: " + ex.Message); dup = null; } 
                }
                // Prepare may also return null or a deleted view, and both end the export the same
                // way.
                if (dup == null || !dup.IsValidObject)
                {
                    tg.RollBack();
                    res.Problems.Add("не удалось создать рабочую копию вида");
                    return res;
                }

                // Computed once on the copy and reused for every layer, since the same view is
                // changed again and again.
                var cats = ModelCategories(doc, dup);

                // Each layer only changes the graphics of the working view, then it is exported.
                foreach (string key in Order)
                {
                    // A null Keys means all layers; a given set only filters them, and the export
                    // order still comes from Order.
                    if (o.Keys != null && !o.Keys.Contains(key)) continue;
                    // Every key in Order has an entry in Layers, so First always finds one.
                    LayerDef def = Layers.First(l => l.Key == key);
                    try
                    {
                        using (var t = new Transaction(doc, "Privavex: коллаж — " + def.File))
                        {
                            t.Start();
                            RevitHelpers.Quiet(t);
                            Apply(dup, def, cats, solid, res);
                            // A failed commit is turned into an exception so the layer is recorded
                            // as a problem instead of being exported with the previous layer's
                            // graphics.
                            if (t.Commit() != TransactionStatus.Committed)
                                throw new Exception("настройки вида не применились");
                        }
                        // Exported only after the commit, so the picture shows the graphics just
                        // applied; o.Pixels is passed as the image size.
                        string file = Kit.ExportImage(doc, dup, Path.Combine(res.Folder, def.File + ".png"), o.Pixels);
                        if (file == null) throw new Exception("Revit не выгрузил картинку");
                        // Masks are recoloured in place and their share of the frame is stored;
                        // for the sky, invert selects the white background, because Apply paints
                        // the whole model black for that layer.
                        if (def.Mask) res.Coverage[key] = CollageImg.Stencil(file, def.R, def.G, def.B, key == "sky");
                        // At this point the files are in export order, bottom to top; they are
                        // re-sorted below.
                        res.Files.Add((key, file));
                    }
                    catch (Exception ex) { res.Problems.Add(def.Title + ": " + ex.Message); }
                }

                tg.RollBack();
            }

            // Exported images may differ by a pixel or so.
            // Take the most common size and bring all the others to it.
            var sizes = res.Files.Select(f => (f.Path, Size: CollageImg.Size(f.Path))).ToList();
            // Unreadable images report (0, 0) and form their own group. Example: three layers at
            // 1920×1080 and one at 1921×1080 give a common size of 1920×1080, and one Fit call
            // makes Fixed 1. In a tie, the size met first in export order wins, because
            // OrderByDescending keeps equal items in their original order.
            if (sizes.Count > 0)
            {
                (int W, int H) common = sizes.GroupBy(s => s.Size).OrderByDescending(g => g.Count()).First().Key;
                res.W = common.W;
                res.H = common.H;
                foreach (var s in sizes.Where(s => s.Size != common))
                { CollageImg.Fit(s.Path, common.W, common.H); res.Fixed++; }
            }
            // Sorts by position in Layers, which lists the layers from the top, so the readme and
            // the sheet both list them top first.
            res.Files = res.Files.OrderBy(f => Array.FindIndex(Layers, l => l.Key == f.Key)).ToList();

            // This second group is assimilated rather than rolled back, so the kept view and the
            // sheet stay in the document as one undoable step.
            if (o.KeepView || (o.Sheet && res.Files.Count > 0))
            {
                using var tg = new TransactionGroup(doc, "Privavex: слои для коллажа");
                tg.Start();
                if (o.KeepView)
                {
                    try
                    {
                        using var t = new Transaction(doc, "Privavex: вид для коллажа");
                        t.Start();
                        RevitHelpers.Quiet(t);
                        // Prepare is run again because the first copy was removed with the
                        // rollback; this copy keeps the source's graphics, not any layer's
                        // overrides.
                        View kept = Prepare(doc, src);
                        t.Commit();
                        // A null view from Prepare leaves KeptView null without adding a problem.
                        res.KeptView = kept?.Name;
                    }
                    catch (Exception ex) { res.Problems.Add("рабочий вид не сохранился: " + ex.Message); }
                }
                if (o.Sheet && res.Files.Count > 0)
                {
                    try
                    {
                        // Pairs each file with its layer title for the sheet, keeping the
                        // top-first order set above.
                        var ordered = res.Files.Select(f => (f.Path, Layers.First(l => l.Key == f.Key).Title)).ToList();
                        string subtitle = src.Name + " · " + res.W + " × " + res.H + " пикс. · слои совпадают пиксель в пиксель · " + DateTime.Now.ToString("dd.MM.yyyy");
                        res.Sheet = Kit.ImagesToSheet(doc, "Подача · Коллаж · " + src.Name,
                            "Слои для коллажа", subtitle, ordered, 2000);
                    }
                    catch (Exception ex) { res.Problems.Add("лист со слоями: " + ex.Message); }
                }
                tg.Assimilate();
            }

            // Without SaveFiles the folder is a work folder that Export cleans afterwards, so no
            // readme is written.
            if (o.SaveFiles) WriteReadme(doc, src, res);
            return res;
        }

        /// <summary>
        /// Fits the crop box of the working view around the model elements of the building.
        /// </summary>
        private static void FitCrop(Document doc, View src, View dup)
        {
            // Collects the extent of the building's model elements in the crop box's own
            // coordinates, adds a margin and replaces the crop; any exception leaves the crop as
            // it was.
            try
            {
                BoundingBoxXYZ cur = dup.CropBox;
                Transform inv = cur.Transform.Inverse;
                double x1 = double.MaxValue, y1 = double.MaxValue, x2 = double.MinValue, y2 = double.MinValue;
                BoundingBoxXYZ bx = Kit.BuildingBox(doc, null);
                foreach (Element e in new FilteredElementCollector(doc, src.Id).WhereElementIsNotElementType())
                {
                    if (e.Category == null || e.Category.CategoryType != CategoryType.Model) continue;
                    if (e is View || !Kit.InBuilding(e, bx)) continue;
                    BoundingBoxXYZ b = e.get_BoundingBox(src);
                    if (b == null) continue;
                    foreach (double sx in new[] { b.Min.X, b.Max.X })
                        foreach (double sy in new[] { b.Min.Y, b.Max.Y })
                            foreach (double sz in new[] { b.Min.Z, b.Max.Z })
                            {
                                // Each of the 8 corners of an element's box goes to model space
                                // through the box transform, then into crop space through the
                                // inverse crop transform, so rotated views are measured correctly.
                                XYZ p = inv.OfPoint(b.Transform.OfPoint(new XYZ(sx, sy, sz)));
                                x1 = Math.Min(x1, p.X); y1 = Math.Min(y1, p.Y);
                                x2 = Math.Max(x2, p.X); y2 = Math.Max(y2, p.Y);
                            }
                }
                // With no element collected, x1 is still MaxValue, so the crop is left unchanged.
                if (x1 >= x2 || y1 >= y2) return;
                // The margin is 4 % of the larger extent on every side; for example extents of 100
                // by 50 give 4 on each side. The Z range of the current crop is kept.
                double m = Math.Max(x2 - x1, y2 - y1) * 0.04;
                dup.CropBox = new BoundingBoxXYZ
                {
                    Transform = cur.Transform,
                    Min = new XYZ(x1 - m, y1 - m, cur.Min.Z),
                    Max = new XYZ(x2 + m, y2 + m, cur.Max.Z)
                };
            }
            catch { }
        }

        /// <summary>Model categories whose graphics can be overridden in the view.</summary>
        private static List<ElementId> ModelCategories(Document doc, View v)
        {
            var ids = new List<ElementId>();
            foreach (Category c in doc.Settings.Categories)
            {
                if (c == null || c.CategoryType != CategoryType.Model) continue;
                bool ok = false;
                // A category whose check throws is treated as not overridable and is left out.
                try { ok = v.IsCategoryOverridable(c.Id); } catch { }
                if (ok) ids.Add(c.Id);
            }
            return ids;
        }

        /// <summary>
        /// Sets one layer's graphics on the working view. Every case starts from a white
        /// background, and style or filter changes made for one layer stay on the view for the next
        /// unless this layer resets them.
        /// </summary>
        private static void Apply(View v, LayerDef def, List<ElementId> cats, ElementId solid, CollageResult res)
        {
            WhiteBackground(v);
            switch (def.Key)
            {
                case "fills":                       // shaded colours, no shadows
                    Style(v, DisplayStyle.Shading);
                    Shadows(v, false);
                    break;

                case "real":                        // materials with textures
                    Style(v, DisplayStyle.Realistic);
                    break;

                case "lines":                       // black lines only, no patterns
                    Style(v, DisplayStyle.HLR);
                    Shadows(v, false);
                    FiltersOff(v);
                    var lineOv = new OverrideGraphicSettings();
                    lineOv.SetProjectionLineColor(Black);
                    lineOv.SetProjectionLineWeight(1);
                    lineOv.SetCutLineColor(Black);
                    lineOv.SetCutLineWeight(2);
                    lineOv.SetSurfaceForegroundPatternVisible(false);
                    lineOv.SetSurfaceBackgroundPatternVisible(false);
                    lineOv.SetCutForegroundPatternVisible(false);
                    lineOv.SetCutBackgroundPatternVisible(false);
                    lineOv.SetHalftone(false);
                    foreach (ElementId id in cats)
                    {
                        try { v.SetCategoryOverrides(id, lineOv); } catch { }
                    }
                    break;

                case "shadows":                     // white bodies, only the cast shadows stay dark
                    Style(v, DisplayStyle.Shading);
                    FiltersOff(v);
                    // Passing false keeps smooth edges and hidden-line settings and only removes
                    // silhouettes, transparency, sketchy lines and depth cueing.
                    Plain(v, false);
                    OverrideGraphicSettings shadeOv = Flat(White, solid);
                    foreach (ElementId id in cats)
                    {
                        try { v.SetCategoryOverrides(id, shadeOv); } catch { }
                    }
                    // Both flags feed the readme, which warns only when shadows were tried and
                    // could not be turned on.
                    res.ShadowsTried = true;
                    res.ShadowsOn = Shadows(v, true);
                    break;

                default:                            // mask: the layer's categories in its colour, the rest white
                    Style(v, DisplayStyle.HLR);
                    Shadows(v, false);
                    FiltersOff(v);
                    // Passing true also turns off smooth edges and hidden lines, so mask pixels
                    // stay close to the pure layer colour that Stencil matches.
                    Plain(v, true);
                    // The sky's category list is empty, so no category is a hit; both overrides
                    // are black and the whole model turns black.
                    bool sky = def.Key == "sky";   // sky: the whole model black, the background stays white
                    // Categories are compared by their numeric id value, so the layer's built-in
                    // categories match the ids listed for the view.
                    var on = new HashSet<long>(def.Cats.Select(b => RevitHelpers.IdValue(new ElementId(b))));
                    OverrideGraphicSettings hit = Flat(sky ? Black : new Color(def.R, def.G, def.B), solid);
                    OverrideGraphicSettings empty = Flat(sky ? Black : White, solid);
                    foreach (ElementId id in cats)
                    {
                        // Non-layer categories are painted solid white rather than hidden, so they
                        // still cover the layer's elements behind them and each mask shows only
                        // the visible parts.
                        try { v.SetCategoryOverrides(id, on.Contains(RevitHelpers.IdValue(id)) ? hit : empty); } catch { }
                    }
                    break;
            }
        }

        private static void Style(View v, DisplayStyle s)
        {
            // Throwing here makes the layer go into Problems through the loop's catch.
            if (!v.CanModifyDisplayStyle()) throw new Exception("у этого вида нельзя менять стиль графики");
            v.DisplayStyle = s;
        }

        /// <summary>
        /// Builds an override where lines, surfaces and cut faces all take one colour with full
        /// opacity and no halftone; the fills are set only when a solid fill pattern was found.
        /// </summary>
        private static OverrideGraphicSettings Flat(Color c, ElementId solid)
        {
            var o = new OverrideGraphicSettings();
            o.SetProjectionLineColor(c);
            o.SetProjectionLineWeight(1);
            o.SetCutLineColor(c);
            o.SetCutLineWeight(1);
            try
            {
                // Failure to set a solid line pattern is ignored, and the line colour still
                // applies.
                o.SetProjectionLinePatternId(LinePatternElement.GetSolidPatternId());
                o.SetCutLinePatternId(LinePatternElement.GetSolidPatternId());
            }
            catch { }
            if (solid != ElementId.InvalidElementId)
            {
                o.SetSurfaceForegroundPatternId(solid);
                o.SetSurfaceForegroundPatternColor(c);
                o.SetSurfaceForegroundPatternVisible(true);
                o.SetCutForegroundPatternId(solid);
                o.SetCutForegroundPatternColor(c);
                o.SetCutForegroundPatternVisible(true);
            }
            o.SetSurfaceBackgroundPatternVisible(false);
            o.SetCutBackgroundPatternVisible(false);
            o.SetSurfaceTransparency(0);
            o.SetHalftone(false);
            return o;
        }

        /// <summary>Turns cast shadows in the view on or off.</summary>
        private static bool Shadows(View v, bool on) => Kit.Shadows(v, on);

        private static void FiltersOff(View v)
        {
            // view filters would otherwise change the graphics set by the overrides
            try
            {
                // Each filter is turned off on its own, so one failure does not leave the rest
                // enabled.
                foreach (ElementId id in v.GetFilters())
                {
                    try { v.SetIsFilterEnabled(id, false); } catch { }
                }
            }
            catch { }
        }

        private static void WhiteBackground(View v)
        {
            // A gradient whose three colours are all white gives a plain white background behind
            // every layer.
            try { v.SetBackground(ViewDisplayBackground.CreateGradient(White, White, White)); } catch { }
        }

        /// <summary>Turns off silhouettes, transparency, sketchy lines and depth cueing; for masks also smooth edges and hidden lines.</summary>
        private static void Plain(View v, bool mask)
        {
            // Each setting group has its own try, so a failure in one still lets the others apply.
            try
            {
                ViewDisplayModel dm = v.GetViewDisplayModel();
                dm.EnableSilhouettes = false;
                dm.Transparency = 0;
                if (mask)
                {
                    dm.SmoothEdges = false;
                    dm.ShowHiddenLines = ShowHiddenLinesValues.Off;
                }
                v.SetViewDisplayModel(dm);
            }
            catch { }
            try
            {
                ViewDisplaySketchyLines sk = v.GetSketchyLines();
                sk.EnableSketchyLines = false;
                v.SetSketchyLines(sk);
            }
            catch { }
            try
            {
                if (v.CanUseDepthCueing())
                {
                    ViewDisplayDepthCueing dc = v.GetDepthCueing();
                    dc.EnableDepthCueing = false;
                    v.SetDepthCueing(dc);
                }
            }
            catch { }
        }

        /// <summary>
        /// Lists the exported files in layer order with their mask colour and coverage, then gives
        /// assembly hints, the shadow warning and the problems.
        /// </summary>
        private static void WriteReadme(Document doc, View src, CollageResult res)
        {
            var s = new StringBuilder();
            s.AppendLine("СЛОИ ДЛЯ КОЛЛАЖА — " + src.Name);
            s.AppendLine("Проект: " + (string.IsNullOrWhiteSpace(doc.Title) ? "—" : Path.GetFileNameWithoutExtension(doc.Title)) +
                         " · выгружено " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
            s.AppendLine($"Размер всех слоёв: {res.W} × {res.H} пикс. Рамка (кадрирование) у всех слоёв одна и та же — слои совпадают пиксель в пиксель.");
            s.AppendLine();
            s.AppendLine("ФАЙЛЫ");
            foreach (LayerDef l in Layers)
            {
                // For a layer that was not exported, FirstOrDefault returns the default tuple,
                // whose Path is null.
                var f = res.Files.FirstOrDefault(x => x.Key == l.Key);
                if (f.Path == null) continue;
                string mask = l.Mask ? $"   — цвет RGB {l.R},{l.G},{l.B}" : "";
                // Coverage is a 0–1 share printed as a percent, for example 0.1234 becomes "12.3";
                // zero or less adds a note that the frame holds none of these elements.
                string cov = res.Coverage.TryGetValue(l.Key, out double c)
                    ? ", занимает " + (c * 100).ToString("0.#") + " % кадра" + (c <= 0 ? " (в кадре нет этих элементов)" : "") : "";
                s.AppendLine("  " + Path.GetFileName(f.Path).PadRight(30) + l.Title + mask + cov);
            }
            s.AppendLine();
            s.AppendLine("КАК СОБРАТЬ В PHOTOSHOP");
            s.AppendLine("  1. Откройте 02_заливки.png (или 10_реалистичный.png) — это основа коллажа.");
            s.AppendLine("  2. Откройте остальные PNG и перетащите каждый в документ с зажатым Shift — слой встанет точно на место.");
            s.AppendLine("     (Или «Файл → Сценарии → Загрузить файлы в стек» — все слои сразу, уже совмещены.)");
            s.AppendLine("  3. Режимы наложения:");
            s.AppendLine("     01_линии      — Умножение (Multiply), непрозрачность 60–100 %. Линии всегда поверх всего.");
            s.AppendLine("     03_тени       — Умножение (Multiply), непрозрачность около 40 %.");
            s.AppendLine("     02_заливки    — Обычный (Normal) или Мягкий свет (Soft Light) 30–50 % поверх фото-текстур.");
            s.AppendLine("     10_реалистичный — Обычный (Normal) как основа или Перекрытие (Overlay) 20–40 % для материалов.");
            s.AppendLine("  4. Маски (04–09) не показываются в коллаже — по ним выделяют области:");
            s.AppendLine("     откройте маску, «Выделение → Цветовой диапазон» (Select → Color Range) по цвету маски");
            s.AppendLine("     или Волшебная палочка: допуск 10, без сглаживания, флажок «Смежные пиксели» снят.");
            s.AppendLine("     Выделение → на нужном слое «Добавить маску слоя» — фото стекла, травы, неба ляжет точно в контур.");
            s.AppendLine("     07_маска_небо — фон за зданием: выделите голубое и поставьте фото неба ниже слоя линий.");
            s.AppendLine("     Маски учитывают перекрытия: видно только то, что не загорожено другими элементами.");
            s.AppendLine();
            s.AppendLine("ПОРЯДОК СЛОЁВ (сверху вниз): линии → тени → люди/деревья (фото) → заливки/материалы → небо → белый фон.");
            if (res.ShadowsTried && !res.ShadowsOn)
            {
                s.AppendLine();
                s.AppendLine("ВНИМАНИЕ: тени не включились автоматически. Откройте вид, «Параметры графики → Тени → Отбрасывать тени», и выгрузите вид");
                s.AppendLine("картинкой той же ширины (рамку не меняйте) — получится слой теней. Для этого удобно оставить рабочий вид «Подача · Коллаж · …».");
            }
            if (res.Problems.Count > 0)
            {
                s.AppendLine();
                s.AppendLine("НЕ ВЫШЛО:");
                foreach (string p in res.Problems) s.AppendLine("  · " + p);
            }
            // Written as UTF-8 with a byte order mark, so the Cyrillic text is read correctly.
            File.WriteAllText(Path.Combine(res.Folder, "README.txt"), s.ToString(), new UTF8Encoding(true));
        }

        public sealed class LayerDef
        {
            public string Key;
            public string File;
            public string Title;
            public byte R, G, B;
            public BuiltInCategory[] Cats;
            /// <summary>
            /// Only a non-null category list makes a layer a mask; the sky's empty array still
            /// counts, while the lines, shadows, fills and real layers have none.
            /// </summary>
            public bool Mask => Cats != null;

            public LayerDef() { }
        }
    }

    /// <summary>
    /// Reads and writes the layer images as 32-bit BGRA pixels and saves them as PNG.
    /// </summary>
    internal static class CollageImg
    {
        /// <summary>
        /// The file is read fully into memory before decoding, so it is closed again and Save may
        /// overwrite the same path. The first frame is converted to Bgra32 with a stride of width ×
        /// 4, and a DPI of 1 or less becomes 96.
        /// </summary>
        private static (byte[] Px, int W, int H, double DpiX, double DpiY) Load(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            using var ms = new MemoryStream(data);
            BitmapSource raw = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            var conv = new FormatConvertedBitmap(raw, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            int w = conv.PixelWidth, h = conv.PixelHeight;
            var px = new byte[w * h * 4];
            conv.CopyPixels(px, w * 4, 0);
            double dx = raw.DpiX > 1 ? raw.DpiX : 96, dy = raw.DpiY > 1 ? raw.DpiY : 96;
            return (px, w, h, dx, dy);
        }

        private static void Save(string path, byte[] px, int w, int h, double dpiX, double dpiY)
        {
            // Writes with the loaded DPI, so a recoloured or resized layer keeps its print size.
            var bmp = BitmapSource.Create(w, h, dpiX, dpiY, System.Windows.Media.PixelFormats.Bgra32, null, px, w * 4);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            using FileStream f = File.Create(path);
            png.Save(f);
        }

        /// <summary>The size of the picture in pixels; (0, 0) if it can't be read.</summary>
        public static (int W, int H) Size(string path)
        {
            try
            {
                using var f = File.OpenRead(path);
                // DelayCreation lets the size be read without decoding the pixels; any failure
                // gives (0, 0).
                var d = BitmapDecoder.Create(f, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                return (d.Frames[0].PixelWidth, d.Frames[0].PixelHeight);
            }
            catch { return (0, 0); }
        }

        /// <summary>Paints the matching pixels in the given colour and all others white; returns the share of matching pixels.</summary>
        public static double Stencil(string path, byte r, byte g, byte b, bool invert)
        {
            var p = Load(path);
            byte[] px = p.Px;
            long hit = 0;
            for (int i = 0; i < px.Length; i += 4)
            {
                int B = px[i], G = px[i + 1], R = px[i + 2], a = px[i + 3];
                // Pixels with alpha below 128 are made white before matching, so a transparent
                // background counts as background.
                if (a < 128) { B = G = R = 255; }  // transparent pixels count as white
                bool match;
                if (invert) match = R >= 235 && G >= 235 && B >= 235;       // sky: the white background
                else { int dr = R - r, dg = G - g, db = B - b; match = dr * dr + dg * dg + db * db < 85 * 85; }
                // Matches become exactly the layer colour, including the sky, whose white pixels
                // turn into its colour; everything else becomes white, and alpha is forced to 255.
                if (match) { px[i] = b; px[i + 1] = g; px[i + 2] = r; hit++; }
                else { px[i] = 255; px[i + 1] = 255; px[i + 2] = 255; }
                px[i + 3] = 255;
            }
            Save(path, px, p.W, p.H, p.DpiX, p.DpiY);
            // An empty image gives 0 instead of dividing by zero.
            return px.Length > 0 ? (double)hit / (px.Length / 4) : 0;
        }

        /// <summary>Share of the pixels that are not white.</summary>
        public static double NonWhite(string path)
        {
            var p = Load(path);
            byte[] px = p.Px;
            long n = 0;
            for (int i = 0; i < px.Length; i += 4)
                if (px[i] < 235 || px[i + 1] < 235 || px[i + 2] < 235) n++;
            return px.Length > 0 ? (double)n / (px.Length / 4) : 0;
        }

        /// <summary>
        /// Brings a layer to the given size so that the layers line up pixel for pixel.
        /// The image stays at the top left; new pixels are white.
        /// </summary>
        public static void Fit(string path, int w, int h)
        {
            var p = Load(path);
            var px = new byte[w * h * 4];
            // Filling every byte with 255 makes the new area white and fully opaque.
            for (int i = 0; i < px.Length; i++) px[i] = 255;
            int rh = Math.Min(h, p.H);
            for (int y = 0; y < rh; y++)
                System.Buffer.BlockCopy(p.Px, y * p.W * 4, px, y * w * 4, Math.Min(w, p.W) * 4);
            Save(path, px, w, h, p.DpiX, p.DpiY);
        }
    }
}
