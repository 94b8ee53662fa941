/*
 * Restyles Revit views for presentation boards using five fixed presets that change only view
 * graphics (display style, shadows, hidden categories and per-category line and fill overrides).
 * Run builds a list of targets (active view, views selected in the Project Browser, each sheet
 * with placeable views) and shows one dialog, then passes the choice to Apply. Apply opens a
 * single transaction and either restyles the originals or duplicates each view and restyles the
 * copy, recording the original-to-styled mapping. When a sheet was chosen and copies were made,
 * CopySheet builds a new sheet that reuses the source sheet's layout with the styled copies in
 * place of the originals. Restyle assembles overrides in a Bag that is filled in call order and
 * written to the view once at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelvaLix.Tools;
using PelvaLix.UI;

namespace PelvaLix.Presentation
{
    /// <summary>
    /// «Подача» — графика конкурсного планшета одним нажатием:
    /// пять стилей применяются к активному виду, к видам из Диспетчера проекта
    /// или ко всем видам одного листа (меняется ТОЛЬКО графика видов,
    /// ни одна деталь модели не перемещается). По умолчанию оформляются копии видов.
    /// Для листа можно собрать копию листа: оформление листа переносится,
    /// виды на нём заменяются оформленными копиями.
    /// </summary>
    internal static class StylesFeature
    {
        /// <summary>
        /// One entry in the "what to style" combo; Sheet is set only for sheet entries, which is
        /// what enables the sheet-copy option and lets Apply build a sheet copy.
        /// </summary>
        private sealed class Source
        {
            public string Label;
            public List<View> Views;
            public ViewSheet Sheet;
        }

        /// <summary>
        /// Each preset's delegate calls Restyle with a fixed index (0–4) matching the switch in
        /// Restyle and builds a fresh Kit per call; Apply reuses one Kit for all its views instead.
        /// </summary>
        public static readonly StylePreset[] Presets =
        {
            new StylePreset(
                "Ч/б конкурс",
                "чёрное по белому · типовой разрез и фасад обязательны везде",
                (doc, v) => Restyle(doc, v, 0, new Kit(doc))),
            new StylePreset(
                "Тон + линия",
                "планы с тоном · разрезы и фасады чёрной линией",
                (doc, v) => Restyle(doc, v, 1, new Kit(doc))),
            new StylePreset(
                "Схема",
                "только вычерченная графика",
                (doc, v) => Restyle(doc, v, 2, new Kit(doc))),
            new StylePreset(
                "Архвиз журнал",
                "светлый фон, полутон силуэтов, чёрный каркас, теневые грани",
                (doc, v) => Restyle(doc, v, 3, new Kit(doc))),
            new StylePreset(
                "Арка конкурс",
                "линия, полутон колонн, контурные эскизы деревьями и людьми",
                (doc, v) => Restyle(doc, v, 4, new Kit(doc)))
        };

        /// <summary>
        /// Cut categories are split into three groups so presets can give main walls and columns,
        /// slabs, and smaller cut elements different cut weights and fills.
        /// </summary>
        private static readonly BuiltInCategory[] CutMain =
        {
            BuiltInCategory.OST_Walls, BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns
        };

        private static readonly BuiltInCategory[] CutSlab =
        {
            BuiltInCategory.OST_Floors, BuiltInCategory.OST_Roofs, BuiltInCategory.OST_Ceilings,
            BuiltInCategory.OST_Stairs, BuiltInCategory.OST_Ramps
        };

        private static readonly BuiltInCategory[] CutOther =
        {
            BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows, BuiltInCategory.OST_StairsRailing,
            BuiltInCategory.OST_CurtainWallMullions, BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_StructuralFraming
        };

        /// <summary>
        /// Soft categories overlap AllModel on purpose: presets first set all model categories,
        /// then override these with a lighter colour.
        /// </summary>
        private static readonly BuiltInCategory[] Soft =
        {
            BuiltInCategory.OST_Furniture, BuiltInCategory.OST_FurnitureSystems, BuiltInCategory.OST_Casework,
            BuiltInCategory.OST_Planting, BuiltInCategory.OST_Entourage, BuiltInCategory.OST_SpecialityEquipment,
            BuiltInCategory.OST_PlumbingFixtures
        };

        private static readonly BuiltInCategory[] Ground =
        {
            BuiltInCategory.OST_Topography, BuiltInCategory.OST_Toposolid, BuiltInCategory.OST_Site
        };

        private static readonly BuiltInCategory[] Panels =
        {
            BuiltInCategory.OST_CurtainWallPanels
        };

        /// <summary>
        /// Recomputed on every access; the concatenation may repeat nothing but is only enumerated,
        /// so each category is visited once per group it belongs to.
        /// </summary>
        private static IEnumerable<BuiltInCategory> AllModel =>
            CutMain.Concat(CutSlab).Concat(CutOther).Concat(Soft).Concat(Ground).Concat(Panels);

        private static IEnumerable<BuiltInCategory> AllCut =>
            CutMain.Concat(CutSlab).Concat(CutOther);

        /// <summary>Подходит вид под оформление: план, разрез, фасад, узел, 3D. Шаблоны видов не подходят.</summary>
        public static bool Stylable(View v)
        {
            // A null view (for example a viewport whose view id did not resolve) is rejected here,
            // which lets callers filter lookups with Where(Stylable) without separate null checks.
            if (v == null || v.IsTemplate) return false;
            switch (v.ViewType)
            {
                case ViewType.FloorPlan:
                case ViewType.CeilingPlan:
                case ViewType.Elevation:
                case ViewType.ThreeD:
                case ViewType.EngineeringPlan:
                case ViewType.AreaPlan:
                case ViewType.Section:
                case ViewType.Detail:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Что оформлять: активный вид, виды из Диспетчера проекта, лист целиком — единый экран «Подача» для всех методов без повтора окна.</summary>
        static List<Source> Sources(UIDocument uidoc, out int def)
        {
            // Entry order is active view, Project Browser selection, then sheets; def points at
            // the entry the combo preselects.
            var doc = uidoc.Document;
            var list = new List<Source>();
            def = 0;
            var av = doc.ActiveView;
            // A sheet as active view is not Stylable, so no "active view" entry is added for it;
            // the sheet loop below selects its own entry instead.
            if (Stylable(av))
                list.Add(new Source { Label = "Активный вид · " + av.Name, Views = new List<View> { av } });
            var sel = RevitHelpers.SelectedViews(uidoc, false).Where(Stylable).ToList();
            if (sel.Count > 0)
            {
                list.Add(new Source { Label = "Выбранные в Диспетчере · видов " + sel.Count, Views = sel });
                // A non-empty selection becomes the default, but an active sheet found later still
                // wins because def is reassigned in the loop.
                def = list.Count - 1;
            }
            var cmp = new NaturalComparer();
            // Placeholder sheets are skipped, and sheets are sorted by number with a natural
            // comparer so that, for example, A-2 comes before A-10.
            foreach (var sh in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(s => !s.IsPlaceholder).OrderBy(s => s.SheetNumber, cmp))
            {
                var vs = SheetViews(doc, sh);
                // Sheets whose viewports hold no stylable view are left out of the list entirely.
                if (vs.Count == 0) continue;
                list.Add(new Source { Label = "Лист " + sh.SheetNumber + " · " + sh.Name + " · видов " + vs.Count, Views = vs, Sheet = sh });
                // def stays 0 when nothing matches, which is the first entry or the only one.
                if (av is ViewSheet activeSheet && activeSheet.Id == sh.Id) def = list.Count - 1;
            }
            return list;
        }

        /// <summary>Виды листа — применимы к оформлению (все Stylable-виды ViewPorts).</summary>
        public static List<View> SheetViews(Document doc, ViewSheet sh)
        {
            // Collecting with the sheet id limits the result to viewports owned by that sheet;
            // views that fail to resolve or are templates, sheets, legends and so on are dropped
            // by Stylable.
            return new FilteredElementCollector(doc, sh.Id).OfClass(typeof(Viewport)).Cast<Viewport>()
                .Select(vp => doc.GetElement(vp.ViewId) as View).Where(Stylable).ToList();
        }

        /// <summary>Применить стиль к набору видов. Без изменения исходных видов каждый вид копируется; для листа при надобности собирается копия листа, виды на ней заменяются оформленными копиями. Всё в одной транзакции; возвращает оформленные виды, лист-копию и пропущенное.</summary>
        public static StylesResult Apply(Document doc, IList<View> views, int preset, bool modifyOriginals, ViewSheet sheet, bool copySheet)
        {
            var res = new StylesResult();
            // The index is clamped only for the preset lookup (name for transaction and copies);
            // the unclamped value goes to Restyle, where any value outside 0–3 falls into the
            // default branch.
            var pre = Presets[Math.Max(0, Math.Min(Presets.Length - 1, preset))];
            using (var t = new Transaction(doc, "Privavex: стиль подачи · " + pre.Name))
            {
                t.Start();
                // Called right after Start so its handling applies to everything done in this
                // transaction.
                RevitHelpers.Quiet(t);
                var kit = new Kit(doc);
                // Maps each original view id to its styled view (the copy, or the view itself);
                // CopySheet uses it to swap viewports on the sheet copy.
                var orig = new Dictionary<ElementId, View>();
                foreach (var v in views)
                {
                    try
                    {
                        View stylable;
                        if (modifyOriginals)
                        {
                            // A view template locks the graphics being changed, so templated
                            // originals are skipped with a reason rather than failing partway
                            // through Restyle.
                            if (v.ViewTemplateId != ElementId.InvalidElementId)
                            {
                                res.Skipped.Add("«" + v.Name + "»: у вида шаблон «" + doc.GetElement(v.ViewTemplateId)?.Name + "», он запрещает менять графику — оформите копию или снимите шаблон.");
                                continue;
                            }
                            stylable = v;
                        }
                        else
                        {
                            // Copies are named "Подача · <preset> · <view>" so they are
                            // distinguishable from working views in the Project Browser.
                            var copy = PodBoardKit.Duplicate(doc, v, "Подача · " + pre.Name + " · " + v.Name, true);
                            if (copy == null) { res.Skipped.Add("«" + v.Name + "»: Revit не даёт скопировать этот вид."); continue; }
                            // Applied to every copy before Restyle; copies that throw here land in
                            // Skipped via the catch like any other per-view failure.
                            PodBoardKit.Detach(copy);
                            stylable = copy;
                        }
                        Restyle(doc, stylable, preset, kit);
                        res.Styled.Add(stylable);
                        // Only successfully styled views are recorded, so a sheet copy is
                        // attempted only if at least one view made it.
                        orig[v.Id] = stylable;
                    }
                    catch (Exception e) { res.Skipped.Add("«" + v.Name + "»: " + e.Message); }
                }
                // A sheet copy makes sense only when copies exist: restyled originals are already
                // on the source sheet.
                if (sheet != null && copySheet && !modifyOriginals && orig.Count > 0)
                {
                    // A failing sheet copy does not roll back the styled views; it only adds a
                    // line to Skipped.
                    try { res.Sheet = CopySheet(doc, sheet, orig, pre.Name, res); }
                    catch (Exception e) { res.Skipped.Add("Копия листа: " + e.Message); }
                }
                // If the commit does not succeed nothing was saved, so the styled list and sheet
                // are cleared and the reason is put first in Skipped.
                if (t.Commit() != TransactionStatus.Committed)
                {
                    res.Styled.Clear();
                    res.Sheet = null;
                    res.Skipped.Insert(0, "Revit отменил изменения при сохранении — стиль не применён.");
                }
            }
            return res;
        }

        /// <summary>Единый главный экран «Подача»: что оформить (вид, виды из Диспетчера, листы) и как. По умолчанию стиль применяется к копиям видов, исходные виды не меняются.</summary>
        public static void Run(UIApplication app)
        {
            var uidoc = app.ActiveUIDocument;
            var doc = uidoc.Document;
            var sources = Sources(uidoc, out int def);
            // Nothing to style means no dialog is shown at all.
            if (sources.Count == 0) { RevitHelpers.Report("Нечего оформлять: откройте план, разрез, фасад или 3D-вид — или лист, на котором они стоят."); return; }

            // These locals hold the dialog's result; they keep their defaults if the user cancels.
            int src = def, pre = 0;
            bool modify = false, copySheet = false;

            var form = new PrivavexForm("Подача", "Стиль подачи",
                "Графика конкурсного планшета одним нажатием. По умолчанию оформляются копии «Подача · <стиль> · <вид>» — рабочие виды не меняются.", 640);
            PodBoardKit.Own(form, app);
            var srcCombo = form.AddCombo("Что оформить", sources.Select(s => s.Label), def);
            var preCombo = form.AddCombo("Стиль", Presets.Select(p => p.Name), pre);
            var list = form.AddPreview("Пять стилей — выберите строку", 168);
            // Disabling horizontal scrolling makes the fixed-width text blocks wrap inside the
            // list instead of scrolling sideways.
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            foreach (var p in Presets)
            {
                var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, Width = 540, Margin = new Thickness(2, 3, 2, 3) };
                tb.Inlines.Add(new Run(p.Name) { FontWeight = FontWeights.SemiBold });
                tb.Inlines.Add(new Run(" — " + p.Line) { Foreground = PrivavexForm.Gray });
                list.Items.Add(tb);
            }
            list.SelectedIndex = pre;
            // The list and the style combo mirror each other; the inequality checks stop the two
            // handlers from re-triggering each other endlessly.
            list.SelectionChanged += (s, e) => { if (list.SelectedIndex >= 0 && preCombo.SelectedIndex != list.SelectedIndex) preCombo.SelectedIndex = list.SelectedIndex; };
            preCombo.SelectionChanged += (s, e) => { if (preCombo.SelectedIndex >= 0 && list.SelectedIndex != preCombo.SelectedIndex) list.SelectedIndex = preCombo.SelectedIndex; };
            var origC = form.AddCheck("Изменить исходные виды (без копий)", false);
            var copyC = form.AddCheck("Собрать копию листа с оформленными видами", true);
            Action refresh = () =>
            {
                // Max guards against SelectedIndex -1 while the combo has no selection.
                var s = sources[Math.Max(0, srcCombo.SelectedIndex)];
                // The sheet-copy option is available only for a sheet entry and only when copies
                // are being made, matching the condition in Apply.
                copyC.IsEnabled = s.Sheet != null && origC.IsChecked != true;
                form.SetStatus("Будет оформлено видов: " + s.Views.Count + (origC.IsChecked == true ? " — прямо в исходных видах." : " — на копиях."));
            };
            srcCombo.SelectionChanged += (s, e) => refresh();
            origC.Click += (s, e) => refresh();
            refresh();

            // Stays false when the dialog closes through Cancel or the window's close button, so
            // only the primary button leads to Apply.
            bool chosen = false;
            form.AddPrimary("Оформить", () =>
            {
                src = Math.Max(0, srcCombo.SelectedIndex);
                pre = Math.Max(0, preCombo.SelectedIndex);
                modify = origC.IsChecked == true;
                // A checked but disabled box is ignored, so a non-sheet source or "modify
                // originals" never requests a sheet copy.
                copySheet = copyC.IsEnabled && copyC.IsChecked == true;
                chosen = true;
                form.Close();
            });
            form.AddSecondary("Отмена", form.Close);
            form.ShowDialog();
            if (!chosen) return;

            var s = sources[src];
            var res = Apply(doc, s.Views, pre, modify, s.Sheet, copySheet);
            // The sheet copy is opened when it exists; otherwise a single new copy is opened;
            // restyled originals are not opened.
            if (res.Sheet != null) PodBoardKit.Open(uidoc, res.Sheet);
            else if (res.Styled.Count == 1 && !modify) PodBoardKit.Open(uidoc, res.Styled[0]);

            var msg = new System.Text.StringBuilder();
            // The message is built from res after Apply, so a failed commit reports zero views
            // with the reason listed under skipped items.
            msg.AppendLine("Стиль «" + Presets[pre].Name + "»: оформлено видов — " + res.Styled.Count + (modify ? " (исходные виды изменены)." : " (копии, исходные виды не тронуты)."));
            // At most 12 names are listed; with 15 styled views the message shows 12 names and "…
            // и ещё 3".
            foreach (var v in res.Styled.Take(12)) msg.AppendLine(" • " + v.Name);
            if (res.Styled.Count > 12) msg.AppendLine(" … и ещё " + (res.Styled.Count - 12));
            if (res.Sheet != null) msg.AppendLine("Копия листа: «" + res.Sheet.SheetNumber + " · " + res.Sheet.Name + "» — открыта.");
            // The hint is matched by preset name, so renaming that preset in Presets would
            // silently drop it.
            if (Presets[pre].Name == "Архвиз журнал")
                msg.AppendLine("Фоновое затенение (ambient shadows) в API Revit недоступно — при желании включите его в «Параметрах графики» вида.");
            if (res.Skipped.Count > 0)
            {
                msg.AppendLine(); msg.AppendLine("Пропущено:");
                foreach (var r in res.Skipped) msg.AppendLine(" • " + r);
            }
            RevitHelpers.Report(msg.ToString().TrimEnd());
        }

        static Color C(string hex) => PrivavexForm.ToRevit(hex);

        /// <summary>
        /// Wraps one category as a sequence so single categories can go through the same Bag
        /// methods as the arrays.
        /// </summary>
        static IEnumerable<BuiltInCategory> One(BuiltInCategory b) { yield return b; }

        /// <summary>Набор решённых стилем графических стилей линий и штриховок.</summary>
        sealed class Kit
        {
            public readonly ElementId Solid;
            public readonly GraphicsStyle Contour;
            public Kit(Document doc)
            {
                // Among solid fill patterns, drafting-target ones sort first (key 0) and
                // model-target ones after (key 1), so a drafting solid fill is preferred when both
                // exist.
                var solidFill = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>().Where(f => f.GetFillPattern().IsSolidFill).OrderBy(f => f.GetFillPattern().Target != FillPatternTarget.Drafting ? 1 : 0).FirstOrDefault();
                // With no solid fill in the document Solid is invalid, and Bag then hides fill
                // patterns instead of setting them.
                Solid = solidFill?.Id ?? ElementId.InvalidElementId;
                Contour = PodBoardKit.LineStyle(doc, "Privavex · Подача контур", 4, PodBoardKit.Ink);
            }
        }

        /// <summary>
        /// Collects one OverrideGraphicSettings per category; repeated calls for the same category
        /// modify the same object, so later calls override earlier ones field by field.
        /// </summary>
        sealed class Bag
        {
            readonly Dictionary<BuiltInCategory, OverrideGraphicSettings> _d = new Dictionary<BuiltInCategory, OverrideGraphicSettings>();
            readonly ElementId _solid;
            public Bag(ElementId solid) { _solid = solid; }
            OverrideGraphicSettings Get(BuiltInCategory b)
            {
                // Lazily creates the settings object for a category the first time any method
                // touches it.
                if (!_d.TryGetValue(b, out var ogs)) _d[b] = ogs = new OverrideGraphicSettings();
                return ogs;
            }
            public Bag Proj(IEnumerable<BuiltInCategory> cats, int w, Color c)
            {
                // Example: Proj(AllModel, 1, black) then Proj(Soft, 1, gray) leaves furniture with
                // the gray colour and weight 1, all other model categories black.
                foreach (var b in cats) { var o = Get(b); o.SetProjectionLineWeight(w); o.SetProjectionLineColor(c); }
                return this;
            }
            public Bag Cut(IEnumerable<BuiltInCategory> cats, int w, Color line, Color fill)
            {
                foreach (var b in cats)
                {
                    var o = Get(b);
                    o.SetCutLineWeight(w);
                    o.SetCutLineColor(line);
                    // A null fill, or no solid pattern in the document, hides both cut patterns
                    // instead of filling them, giving outline-only cuts.
                    if (fill != null && _solid != ElementId.InvalidElementId)
                    { o.SetCutForegroundPatternId(_solid); o.SetCutForegroundPatternColor(fill); o.SetCutForegroundPatternVisible(true); o.SetCutBackgroundPatternVisible(false); }
                    else { o.SetCutForegroundPatternVisible(false); o.SetCutBackgroundPatternVisible(false); }
                }
                return this;
            }
            public Bag Surf(IEnumerable<BuiltInCategory> cats, Color fill, int transparency = 0)
            {
                foreach (var b in cats)
                {
                    var o = Get(b);
                    if (fill != null && _solid != ElementId.InvalidElementId)
                    { o.SetSurfaceForegroundPatternId(_solid); o.SetSurfaceForegroundPatternColor(fill); o.SetSurfaceForegroundPatternVisible(true); o.SetSurfaceBackgroundPatternVisible(false); }
                    else { o.SetSurfaceForegroundPatternVisible(false); o.SetSurfaceBackgroundPatternVisible(false); }
                    // Transparency is set only for values above zero; 0 leaves whatever
                    // transparency the view already had.
                    if (transparency > 0) o.SetSurfaceTransparency(transparency);
                }
                return this;
            }
            public Bag Halftone(IEnumerable<BuiltInCategory> cats)
            {
                foreach (var b in cats) Get(b).SetHalftone(true);
                return this;
            }
            public int ApplyTo(Document doc, View v)
            {
                int n = 0;
                // Writes overrides in whatever order the dictionary yields; each category's
                // settings are already final, so the order does not matter.
                foreach (var kv in _d)
                {
                    try
                    {
                        var c = Category.GetCategory(doc, kv.Key);
                        // Categories that do not exist in this document or cannot be overridden in
                        // this view are skipped; errors for single categories are swallowed so the
                        // rest still apply.
                        if (c == null || !v.IsCategoryOverridable(c.Id)) continue;
                        v.SetCategoryOverrides(c.Id, kv.Value);
                        n++;
                    }
                    catch { }
                }
                return n;
            }
        }

        static void Restyle(Document doc, View v, int preset, Kit kit)
        {
            bool v3d = v is View3D;
            // Sections, elevations and details are treated as "station" views that keep levels
            // visible in the presets that branch on this flag.
            bool station = v.ViewType == ViewType.Section || v.ViewType == ViewType.Elevation || v.ViewType == ViewType.Detail;
            PodBoardKit.Fine(v);
            PodBoardKit.NoSketchy(v);
            // Views without a crop region throw here, which is ignored.
            try { v.CropBoxVisible = false; } catch { /* вид без границ обрезки */ }
            // The Bag is filled by the preset below and written to the view only once, at the end.
            var bag = new Bag(kit.Solid);
            // Hiding uses clutter minus levels for station views, so presets 0, 1 and 3 keep level
            // lines on sections and elevations; preset 2 hides all clutter and the default preset
            // hides none.
            IEnumerable<BuiltInCategory> clutterKeepLevels = PodBoardKit.Clutter.Where(c => c != BuiltInCategory.OST_Levels);

            switch (preset)
            {
                case 0: // Ч/б конкурс
                    PodBoardKit.Display(v, DisplayStyle.HLR);
                    PodBoardKit.Shadows(v, false, 50);
                    PodBoardKit.Hide(doc, v, station ? clutterKeepLevels : PodBoardKit.Clutter);
                    // Override order matters: CutOther gets weight 3 and a fill from AllCut, then
                    // is overridden to weight 2 with no fill; Surf(AllModel, null) clears all
                    // surface patterns.
                    bag.Proj(AllModel, 1, C("#000000")).Proj(Soft, 1, C("AEAEB2"))
                       .Cut(AllCut, 3, C("#000000"), C("EBEBED")).Cut(CutOther, 2, C("636366"), null)
                       .Surf(AllModel, null);
                    break;
                case 1: // Тон + линия
                    PodBoardKit.Display(v, v3d ? DisplayStyle.ShadingWithEdges : DisplayStyle.HLR);
                    PodBoardKit.Shadows(v, true, v3d ? 60 : 40);
                    PodBoardKit.Hide(doc, v, station ? clutterKeepLevels : PodBoardKit.Clutter);
                    // Main and slab cuts get weight 4 with a solid fill in the line colour, giving
                    // poché cuts; the smaller cut elements get weight 2 with their own fill
                    // colour.
                    bag.Proj(AllModel, 1, C("#000000")).Proj(Soft, 1, C("98989D"))
                       .Cut(CutMain.Concat(CutSlab), 4, C("#000000"), C("#000000"))
                       .Cut(CutOther, 2, C("#000000"), C("636366"));
                    // 3D views get surface tones per category, with curtain panels at transparency
                    // 40; plans and sections only tone floors and ground.
                    if (v3d)
                        bag.Surf(new[] { BuiltInCategory.OST_Walls }, C("#F5F5F7"))
                           .Surf(new[] { BuiltInCategory.OST_Floors }, C("#E5E5EA"))
                           .Surf(new[] { BuiltInCategory.OST_Roofs }, C("48484A"))
                           .Surf(Soft, null, 0)
                           .Surf(Ground, C("C7C7CC"))
                           .Surf(Panels, C("9FA6AD"), 40);
                    else
                        bag.Surf(new[] { BuiltInCategory.OST_Floors }, C("E5E5EA"))
                           .Surf(Soft, null, 0)
                           .Surf(Ground, C("EFEFF2"));
                    // Presets 1 and 3 also set silhouette edges to the contour line style built in
                    // Kit.
                    PodBoardKit.Silhouettes(v, kit.Contour);
                    break;
                case 2: // Схема
                    PodBoardKit.Display(v, DisplayStyle.HLR);
                    PodBoardKit.Shadows(v, false, 50);
                    PodBoardKit.Hide(doc, v, PodBoardKit.Clutter);
                    // Every category ends in black line only: no cut fills and no surface
                    // patterns.
                    bag.Proj(AllModel, 1, C("000000")).Cut(AllCut, 3, C("000000"), null).Cut(CutOther, 2, C("000000"), null).Surf(AllModel, null);
                    break;
                case 3: // Архвиз журнал
                    PodBoardKit.Display(v, DisplayStyle.ShadingWithEdges);
                    PodBoardKit.Shadows(v, true, 45);
                    PodBoardKit.Hide(doc, v, station ? clutterKeepLevels : PodBoardKit.Clutter);
                    // Surface tones are set category by category; railings and mullions pass null,
                    // which hides their surface patterns, and curtain panels get transparency 35.
                    bag.Proj(AllModel, 1, C("#000000"))
                        .Cut(CutMain.Concat(CutSlab), 3, C("2B2724"), C("4A4540"))
                        .Cut(CutOther, 2, C("4A4540"), null)
                        .Surf(One(BuiltInCategory.OST_Walls), C("F4F1EC")).Surf(One(BuiltInCategory.OST_Floors), C("#E9E3DA")).Surf(One(BuiltInCategory.OST_Roofs), C("#DDD5CA")).Surf(One(BuiltInCategory.OST_Ceilings), C("#DDD5CA"))
                        .Surf(new[] { BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns }, C("EDE8E1")).Surf(new[] { BuiltInCategory.OST_Furniture, BuiltInCategory.OST_FurnitureSystems }, C("CDBBA6"))
                        .Surf(One(BuiltInCategory.OST_Casework), C("D9CDBE")).Surf(One(BuiltInCategory.OST_Doors), C("B89F86"))
                        .Surf(new[] { BuiltInCategory.OST_Stairs, BuiltInCategory.OST_Ramps }, C("E2D9CC")).Surf(new[] { BuiltInCategory.OST_StairsRailing, BuiltInCategory.OST_CurtainWallMullions }, null)
                        .Surf(One(BuiltInCategory.OST_Planting), C("9DB49A")).Surf(One(BuiltInCategory.OST_Entourage), C("C9C3BA"))
                        .Surf(Ground, C("#EDE6DD")).Surf(One(BuiltInCategory.OST_GenericModel), C("DDD5CA"))
                        .Surf(Panels, C("DCE6EC"), 35);
                    PodBoardKit.Silhouettes(v, kit.Contour);
                    break;
                // This branch also catches any preset index outside 0–3 and, unlike the others,
                // hides no categories.
                default: // Арка конкурс · контурная графика
                    PodBoardKit.Display(v, DisplayStyle.HLR);
                    PodBoardKit.Shadows(v, false, 50);
                    bag.Proj(AllModel, 1, C("000000"))
                        .Proj(new[] { BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows }, 2, C("000000"))
                        .Proj(Soft, 1, C("#000000"))
                        .Cut(CutMain, 5, C("000000"), C("000000"))
                        .Cut(CutSlab, 4, C("000000"), C("#000000"))
                        .Cut(CutOther, 2, C("000000"), null);
                    break;
            }
            // The count of applied categories returned here is not used.
            bag.ApplyTo(doc, v);
        }

        /// <summary>Лист-копия: та же основная надпись, виды ставятся на те же места (оформленные — копиями), ведомости и оформление листа переносятся.</summary>
        static ViewSheet CopySheet(Document doc, ViewSheet src, Dictionary<ElementId, View> map, string preset, StylesResult res)
        {
            // The first title block on the source sheet decides the new sheet's title block type;
            // with none, an invalid id is passed to create the sheet without one.
            var tb = new FilteredElementCollector(doc, src.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().FirstOrDefault();
            var dst = ViewSheet.Create(doc, tb?.GetTypeId() ?? ElementId.InvalidElementId);
            // Number and name failures are ignored, leaving Revit's defaults on the new sheet.
            try { dst.SheetNumber = PodBoardKit.UniqueSheetNumber(doc, "П-"); } catch { }
            try { dst.Name = "Подача · " + preset + " · " + src.Name; } catch { }
            // Regenerating before placing viewports lets the new sheet be used as a placement
            // target.
            doc.Regenerate();
            foreach (var vp in new FilteredElementCollector(doc, src.Id).OfClass(typeof(Viewport)).Cast<Viewport>().ToList())
            {
                try
                {
                    var orig = doc.GetElement(vp.ViewId) as View;
                    var pt = vp.GetBoxCenter();
                    ElementId vid = null;
                    // Choice per viewport: the styled copy if one exists, else the original view
                    // if it can still be placed on the new sheet, else a fresh duplicate of it.
                    if (map.TryGetValue(vp.ViewId, out var ov)) vid = ov.Id;
                    else if (Viewport.CanAddViewToSheet(doc, dst.Id, vp.ViewId)) vid = vp.ViewId;
                    else vid = PodBoardKit.Duplicate(doc, orig, "Подача · " + preset + " · " + orig?.Name, true)?.Id;
                    if (vid == null) { res.Skipped.Add("Лист: вид «" + orig?.Name + "» не перенесён."); continue; }
                    // Viewports go to the source viewport's box centre, so the layout matches the
                    // source sheet.
                    var nvp = Viewport.Create(doc, dst.Id, vid, pt);
                    try { nvp.ChangeTypeId(vp.GetTypeId()); } catch { }
                    try { nvp.Rotation = vp.Rotation; } catch { }
                    // Changing the viewport type and rotation can move the box, so after
                    // regenerating the centre is set again to the saved point.
                    doc.Regenerate();
                    nvp.SetBoxCenter(pt);
                }
                catch (Exception e) { res.Skipped.Add("Лист: " + e.Message); }
            }
            // ведомости листа (кроме ведомости изменений в основной надписи) ставятся на те же места
            foreach (var schedule in new FilteredElementCollector(doc, src.Id).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>().Where(s => !s.IsTitleblockRevisionSchedule).ToList())
            {
                // A schedule that cannot be placed is skipped without a note in Skipped.
                try { ScheduleSheetInstance.Create(doc, dst.Id, schedule.ScheduleId, schedule.Point); }
                catch { }
            }
            // надписи, линии, области, аннотационные семейства и изображения листа копируются; основная надпись уже стоит
            var cpIds = new FilteredElementCollector(doc, src.Id).WhereElementIsNotElementType().ToElements()
                .Where(e => e is TextNote || e is DetailCurve || e is FilledRegion
                    || (e is FamilyInstance ff && !PodBoardKit.IsCat(ff, BuiltInCategory.OST_TitleBlocks))
                    || PodBoardKit.IsCat(e, BuiltInCategory.OST_RasterImages))
                .Select(e => e.Id).ToList();
            // The title block is excluded from the copy because the new sheet already has one; all
            // other annotation is copied in one call with the identity transform so positions
            // match.
            if (cpIds.Count > 0)
                try { ElementTransformUtils.CopyElements(src, cpIds, dst, Transform.Identity, new CopyPasteOptions()); }
                catch (Exception e) { res.Skipped.Add("Надписи листа не скопированы: " + e.Message); }
            return dst;
        }
    }
}
