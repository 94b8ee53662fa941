/*
 * Applies a GraphicStyle to the active Revit view and can take it off again. Apply checks the view
 * and may detach its template after asking. It records the view's display style and template in a
 * static dictionary, then writes per-category overrides in one transaction. Last, it changes the
 * application background, saving the colour from before the first style to a text file. Reset
 * clears the same categories' overrides, restores the recorded state and drops it, then sets the
 * background from that file, or white. The background is reached by reflection over the objects
 * BackgroundTargets yields, so ColorOptions is never referenced directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PelvaLix.Styles
{
    /// <summary>
    /// Красит категории активного вида и меняет фон области чертежа. Правит графику одного
    /// вида, данные проекта не трогает; сброс возвращает графику вида и исходный фон.
    /// </summary>
    public static class StyleApplier
    {
        // Исходный фон хранится в файле в папке настроек пользователя.
        private static readonly string SettingsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Privavex");
        /// <summary>
        /// Holds "R,G,B" as decimal bytes. It is written only when absent and nothing here deletes
        /// it, so it keeps the colour from before the very first Apply, across Reset and restarts.
        /// </summary>
        private static readonly string BackgroundFile = Path.Combine(SettingsDir, "original-background.txt");

        // Display style and template of each view as they were before the first Apply in this session.
        private static readonly Dictionary<string, (DisplayStyle Display, ElementId Template)> OriginalViewState =
            new Dictionary<string, (DisplayStyle Display, ElementId Template)>();

        /// <summary>Применяет стиль к активному виду, заменяя его графику. Возвращает строку для статуса.</summary>
        public static string Apply(UIApplication uiapp, GraphicStyle style)
        {
            var uidoc = uiapp.ActiveUIDocument;
            // Every exit of Apply and Reset returns a status string rather than throwing.
            if (uidoc == null) return "Откройте проект.";
            Document doc = uidoc.Document;
            View view = doc.ActiveView;

            // CheckView returns null for a usable view, otherwise the message to show, which is
            // returned as is.
            string check = CheckView(view);
            if (check != null) return check;

            bool detachTemplate = false;
            if (view.ViewTemplateId != ElementId.InvalidElementId)
            {
                // If the template element can't be found, the dialog shows an empty name instead
                // of failing.
                var tpl = doc.GetElement(view.ViewTemplateId)?.Name ?? "";
                var dlg = new TaskDialog("PelvaLix")
                {
                    MainInstruction = "У вида есть шаблон",
                    MainContent = $"Вид использует шаблон «{tpl}», он запрещает менять графику.\nОтключить шаблон у этого вида и применить стиль?",
                    CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No
                };
                // Any answer other than Yes leaves the view and the background untouched.
                if (dlg.Show() != TaskDialogResult.Yes)
                    return "Стиль не применён: у вида оставлен шаблон.";
                detachTemplate = true;
            }

            // Looked up once per Apply. If the project has no solid fill pattern, the id is
            // invalid and BuildOverride drops every fill colour, so only line colours, weights and
            // transparency are applied.
            ElementId solidId = GetSolidFillId(doc);
            int applied = 0;
            // Recorded before the transaction detaches the template, since afterwards
            // ViewTemplateId would already be invalid. A second Apply keeps the first record, so
            // Reset goes back to the state before any style, not the previous style.
            if (!OriginalViewState.ContainsKey(view.UniqueId))
                OriginalViewState[view.UniqueId] = (view.DisplayStyle, view.ViewTemplateId);

            // All view changes share one transaction, so they commit together.
            using (var t = new Transaction(doc, "Privavex: стиль " + style.Name))
            {
                t.Start();
                // The template is detached inside the same transaction, before the display style
                // and overrides below are written.
                if (detachTemplate) view.ViewTemplateId = ElementId.InvalidElementId;
                try { view.DisplayStyle = style.Display; }
                catch { /* не на всех видах можно сменить стиль отображения */ }

                foreach (CategoryStyle rule in style.Rules)
                {
                    Category cat = GetCategory(doc, rule.Category);
                    // Categories the document can't resolve, or that this view can't override, are
                    // skipped and not counted. The count in the status is only the overrides
                    // actually written.
                    if (cat is null || !view.IsCategoryOverridable(cat.Id)) continue;
                    view.SetCategoryOverrides(cat.Id, BuildOverride(rule, solidId));
                    applied++;
                }
                t.Commit();
            }

            // The background is an application setting rather than a document change, so it is set
            // after Commit, outside the transaction. rememberOriginal saves the current colour
            // first if the file doesn't exist yet.
            SetBackground(uiapp, style.Background, rememberOriginal: true);
            uidoc.RefreshActiveView();
            return $"«{style.Name}» применён к виду «{view.Name}» · категорий: {applied}.";
        }

        /// <summary>Снимает графику стиля с активного вида и возвращает исходный фон.</summary>
        public static string Reset(UIApplication uiapp, GraphicStyle style)
        {
            var uidoc = uiapp.ActiveUIDocument;
            if (uidoc == null) return "Откройте проект.";
            Document doc = uidoc.Document;
            View view = doc.ActiveView;

            // Overrides, display style and template are restored only for a usable view that has
            // no template now. Otherwise only the background is reset.
            if (CheckView(view) == null && view.ViewTemplateId == ElementId.InvalidElementId)
            {
                using (var t = new Transaction(doc, "Privavex: сброс стиля"))
                {
                    t.Start();
                    foreach (CategoryStyle rule in style.Rules)
                    {
                        Category cat = GetCategory(doc, rule.Category);
                        // An empty OverrideGraphicSettings clears every override on the category,
                        // including any not set by this style.
                        if (cat != null && view.IsCategoryOverridable(cat.Id))
                            view.SetCategoryOverrides(cat.Id, new OverrideGraphicSettings());
                    }
                    // Only views recorded by Apply have a display style and template to restore;
                    // other views keep their current ones.
                    if (OriginalViewState.TryGetValue(view.UniqueId, out var orig))
                    {
                        try { view.DisplayStyle = orig.Display; }
                        catch { /* не на всех видах можно сменить стиль отображения */ }
                        // An invalid id means the view had no template before Apply, so there is
                        // nothing to reattach.
                        if (orig.Template != ElementId.InvalidElementId)
                        {
                            try { view.ViewTemplateId = orig.Template; }
                            catch { /* шаблон мог быть удалён */ }
                        }
                        // Dropping the entry lets the next Apply record the view's state afresh.
                        OriginalViewState.Remove(view.UniqueId);
                    }
                    t.Commit();
                }
            }
            // rememberOriginal is false so the saved file is left as is. A missing or unreadable
            // file gives white.
            SetBackground(uiapp, LoadOriginalBackground(), rememberOriginal: false);
            uidoc.RefreshActiveView();
            return "Графика вида и фон возвращены как было.";
        }

        private static string CheckView(View view)
        {
            if (view is null) return "Нет активного вида.";
            // Only these types are rejected. Plans, sections, elevations, 3D and every other view
            // type fall through to null.
            switch (view.ViewType)
            {
                case ViewType.Undefined:
                case ViewType.Schedule:
                case ViewType.DrawingSheet:
                case ViewType.ProjectBrowser:
                case ViewType.Report:
                case ViewType.SystemBrowser:
                case ViewType.Internal:
                    return "Откройте план, разрез, фасад или 3D-вид (не лист и не спецификацию).";
                default:
                    return null;
            }
        }

        private static OverrideGraphicSettings BuildOverride(CategoryStyle r, ElementId solidId)
        {
            var ogs = new OverrideGraphicSettings();
            // A fill needs both a colour and a solid pattern id; the pattern is also made visible,
            // otherwise the colour wouldn't show.
            if (r.SurfaceFill != null && solidId != ElementId.InvalidElementId)
            {
                ogs.SetSurfaceForegroundPatternId(solidId);
                ogs.SetSurfaceForegroundPatternColor(r.SurfaceFill);
                ogs.SetSurfaceForegroundPatternVisible(true);
            }
            if (r.SurfaceLine != null) ogs.SetProjectionLineColor(r.SurfaceLine);
            // A weight of 0, like a transparency of 0 below, leaves that setting as the view has
            // it rather than forcing a value.
            if (r.SurfaceLineWeight > 0) ogs.SetProjectionLineWeight(r.SurfaceLineWeight);
            if (r.CutFill != null && solidId != ElementId.InvalidElementId)
            {
                ogs.SetCutForegroundPatternId(solidId);
                ogs.SetCutForegroundPatternColor(r.CutFill);
                ogs.SetCutForegroundPatternVisible(true);
            }
            if (r.CutLine != null) ogs.SetCutLineColor(r.CutLine);
            if (r.CutLineWeight > 0) ogs.SetCutLineWeight(r.CutLineWeight);
            if (r.Transparency > 0) ogs.SetSurfaceTransparency(r.Transparency);
            return ogs;
        }

        private static Category GetCategory(Document doc, BuiltInCategory bic)
        {
            // Any exception becomes null, which Apply and Reset treat as a category to skip.
            try { return Category.GetCategory(doc, bic); }
            catch { return null; }
        }

        /// <summary>
        /// Сплошная заливка проекта; чертёжная предпочтительнее модельной.
        /// </summary>
        private static ElementId GetSolidFillId(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .Where(f => f.GetFillPattern().IsSolidFill)
                .OrderBy(f => f.GetFillPattern().Target == FillPatternTarget.Drafting ? 0 : 1)
                .FirstOrDefault()?.Id ?? ElementId.InvalidElementId;

        private static void SetBackground(UIApplication uiapp, Color color, bool rememberOriginal)
        {
            // A null colour returns before anything is saved, so no background file is written
            // either.
            if (color is null) return;

            // Запоминаем фон, который был до первого применения стиля.
            if (rememberOriginal && !File.Exists(BackgroundFile))
            {
                // If the current colour can't be read, nothing is written and a later Apply tries
                // again.
                Color current = GetBackground(uiapp);
                if (current is not null)
                {
                    Directory.CreateDirectory(SettingsDir);
                    File.WriteAllText(
                        BackgroundFile,
                        $"{current.Red},{current.Green},{current.Blue}");
                }
            }

            // The colour is written to the first target whose BackgroundColor is writable and
            // accepts it; later targets are not touched. If every write fails, the background
            // stays as it was.
            foreach (var target in BackgroundTargets(uiapp))
            {
                PropertyInfo bgProp = target.GetType().GetProperty("BackgroundColor");
                if (bgProp == null || !bgProp.CanWrite) continue;
                try
                {
                    bgProp.SetValue(target, color);
                    return;
                }
                catch { /* try the next supported surface */ }
            }
        }

        private static Color GetBackground(UIApplication uiapp)
        {
            foreach (var target in BackgroundTargets(uiapp))
            {
                var prop = target.GetType().GetProperty("BackgroundColor");
                if (prop is null) continue;
                // Returns from the first target whose getter runs, even when the value is not a
                // Color and `as` yields null.
                try { return prop.GetValue(target) as Color; }
                catch { /* try the next supported surface */ }
            }
            return null;
        }
        private static IEnumerable<object> BackgroundTargets(UIApplication uiapp)
        {
            // Type and method are found by name; if either is missing, or the call throws, options
            // stays null and only the Application object is yielded.
            Type colorOptions = typeof(UIApplication).Assembly.GetType("Autodesk.Revit.UI.ColorOptions");
            MethodInfo getColorOptions = colorOptions?.GetMethod(
                "GetColorOptions",
                BindingFlags.Static | BindingFlags.Public);
            object options = null;
            try { options = getColorOptions?.Invoke(null, null); }
            catch { /* this optional facade is not available in every Revit version */ }
            // ColorOptions comes first, so SetBackground and GetBackground use it before the
            // Application.
            if (options is not null) yield return options;
            yield return uiapp.Application;
        }

        private static Color LoadOriginalBackground()
        {
            try
            {
                if (File.Exists(BackgroundFile))
                {
                    // "40,40,40" gives Color(40, 40, 40). A non-number, a value over 255, or fewer
                    // than three parts throws and ends in white; parts after the third are
                    // ignored.
                    byte[] parts = File.ReadAllText(BackgroundFile)
                        .Split(',').Select(byte.Parse).ToArray();
                    return new Color(parts[0], parts[1], parts[2]);
                }
            }
            catch { /* файла нет или он повреждён – берём белый по умолчанию */ }
            return new Color(255, 255, 255);
        }
    }
}
