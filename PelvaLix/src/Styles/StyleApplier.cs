/*
 * Applies a GraphicStyle preset to the active Revit view and later undoes it. Apply validates the
 * view, asks before detaching a view template, and records the view's display style and template
 * in a session-wide dictionary keyed by UniqueId. It then sets the display style and per-category
 * overrides in one transaction and changes the application background color. Reset clears the same
 * categories' overrides, puts back the recorded state, and restores the background saved in a text
 * file under the roaming application data folder. The background is reached through reflection,
 * trying a color-options object first and the application object second.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelvaLix.Styles;

namespace PelvaLix.Styles
{
    // Применяет стилевой пресет к активному виду: переопределения категорий,
    // графический режим и цвет фона.
    public static class StyleApplier
    {
        /// <summary>
        /// The saved background file lives outside any document and is never deleted here, so it
        /// outlasts sessions and the first background captured stays the restore target.
        /// </summary>
        private static readonly string SettingsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Privavex");
        private static readonly string BackgroundFile = Path.Combine(SettingsDir, "original-background.txt");
        /// <summary>Display style and template of each view as they were before the first Apply in this session.</summary>
        private static readonly Dictionary<string, (DisplayStyle Display, ElementId Template)> OriginalViewState =
            new Dictionary<string, (DisplayStyle Display, ElementId Template)>();

        public static string Apply(UIApplication uiapp, GraphicStyle style)
        {
            var uidoc = uiapp.ActiveUIDocument;
            if (uidoc == null) return "Откройте проект.";
            Document doc = uidoc.Document;
            View view = doc.ActiveView;
            string check = CheckView(view);
            if (check != null) return check;

            bool templateCleared = false;
            if (view.ViewTemplateId != ElementId.InvalidElementId)
            {
                // Со шаблоном вида Revit молча отменяет любую графику — без согласия не ломаем шаблон.
                string tmpl = doc.GetElement(view.ViewTemplateId)?.Name ?? "";
                var res = new TaskDialog("PelvaLix")
                {
                    MainInstruction = "У вида есть шаблон",
                    MainContent = "Вид использует шаблон «" + tmpl + "», он запрещает менять графику.\n" +
                                  "Отключить шаблон у этого вида и применить стиль?",
                    CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No
                }.Show();
                // Any answer other than Yes, including closing the dialog, returns before any view
                // state is recorded or changed.
                if (res != TaskDialogResult.Yes) return "Стиль не применён: у вида оставлен шаблон.";
                templateCleared = true;
            }

            ElementId solidId = GetSolidFillId(doc);
            int applied = 0;
            // Only the first Apply on a view stores its state, so style A followed by style B
            // still lets Reset return to the pre-A view; the template id is captured before the
            // transaction clears it.
            if (!OriginalViewState.ContainsKey(view.UniqueId))
                OriginalViewState[view.UniqueId] = (view.DisplayStyle, view.ViewTemplateId);
            using (var t = new Transaction(doc, "Privavex: стиль " + style.Name))
            {
                t.Start();
                if (templateCleared) view.ViewTemplateId = ElementId.InvalidElementId;
                try { view.DisplayStyle = style.Display; } catch { /* режим недоступен — меняем только цвета */ }

                // Rules whose category is missing from the document or is not overridable in this
                // view are skipped and not counted, so applied can be lower than the number of
                // rules.
                foreach (CategoryStyle r in style.Rules)
                {
                    Category cat = GetCategory(doc, r.Category);
                    if (cat == null || !view.IsCategoryOverridable(cat.Id)) continue;
                    view.SetCategoryOverrides(cat.Id, BuildOverride(r, solidId));
                    applied++;
                }
                t.Commit();
            }

            // The background is an application setting rather than document data, so it is changed
            // after the commit and outside the transaction; rememberOriginal lets this call save
            // the current color first.
            SetBackground(uiapp, style.Background, rememberOriginal: true);
            uidoc.RefreshActiveView();
            return "«" + style.Name + "» применён к виду «" + view.Name + "» · категорий: " + applied + ".";
        }

        // Сбрасывает графику вида к дефолтной и возвращает исходный фон приложения.
        public static string Reset(UIApplication uiapp, GraphicStyle style)
        {
            var uidoc = uiapp.ActiveUIDocument;
            if (uidoc == null) return "Откройте проект.";
            Document doc = uidoc.Document;
            View view = doc.ActiveView;

            // Overrides are cleared only on a suitable view without a template; otherwise only the
            // background is restored. Only this style's categories are reset; the display mode and
            // template the view had before the first Apply come back.
            if (CheckView(view) == null && view.ViewTemplateId == ElementId.InvalidElementId)
            {
                // Each of this style's categories gets an empty OverrideGraphicSettings, which
                // clears whatever overrides it had; categories outside the rules keep theirs.
                using (var t = new Transaction(doc, "Privavex: сброс стиля"))
                {
                    t.Start();
                    foreach (CategoryStyle r in style.Rules)
                    {
                        Category cat = GetCategory(doc, r.Category);
                        if (cat == null || !view.IsCategoryOverridable(cat.Id)) continue;
                        view.SetCategoryOverrides(cat.Id, new OverrideGraphicSettings());
                    }
                    // A recorded template is reassigned after the overrides are cleared, in the
                    // same transaction; the entry is removed so a later Apply records fresh state.
                    if (OriginalViewState.TryGetValue(view.UniqueId, out var orig))
                    {
                        try { view.DisplayStyle = orig.Display; } catch { /* режим недоступен */ }
                        if (orig.Template != ElementId.InvalidElementId)
                        {
                            try { view.ViewTemplateId = orig.Template; } catch { /* шаблон мог быть удалён */ }
                        }
                        OriginalViewState.Remove(view.UniqueId);
                    }
                    t.Commit();
                }
            }

            // Runs even when the view was skipped above, so the background comes back on sheets or
            // templated views too; without a readable saved file the fallback is white.
            SetBackground(uiapp, LoadOriginalBackground(), rememberOriginal: false);
            uidoc.RefreshActiveView();
            return "Графика вида и фон возвращены как было.";
        }

        /// <summary>
        /// Null means the view can be styled; otherwise the message says what to open instead.
        /// Sheets, schedules, browsers and other non-graphic view types are refused.
        /// </summary>
        private static string CheckView(View view)
        {
            if (view == null) return "Нет активного вида.";
            ViewType[] bad = { ViewType.Undefined, ViewType.Schedule, ViewType.DrawingSheet,
                               ViewType.ProjectBrowser, ViewType.Report, ViewType.SystemBrowser,
                               ViewType.Internal };
            if (bad.Contains(view.ViewType))
                return "Откройте план, разрез, фасад или 3D-вид (не лист и не спецификацию).";
            return null;
        }

        /// <summary>
        /// Each setting is applied only when the rule supplies it: a fill needs both a color and a
        /// solid pattern, and weights and transparency need values above zero. A rule with CutFill
        /// set but no solid pattern still gets its cut line color.
        /// </summary>
        private static OverrideGraphicSettings BuildOverride(CategoryStyle r, ElementId solidId)
        {
            var ogs = new OverrideGraphicSettings();
            if (r.SurfaceFill != null && solidId != ElementId.InvalidElementId)
            {
                ogs.SetSurfaceForegroundPatternId(solidId);
                ogs.SetSurfaceForegroundPatternColor(r.SurfaceFill);
                ogs.SetSurfaceForegroundPatternVisible(true);
            }
            if (r.SurfaceLine != null) ogs.SetProjectionLineColor(r.SurfaceLine);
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
            try { return Category.GetCategory(doc, bic); }
            catch { return null; }
        }

        /// <summary>
        /// OrderBy is stable and sorts drafting solid fills (key 0) ahead of model ones (key 1), so
        /// a drafting solid is preferred; InvalidElementId means no solid fill exists and fills are
        /// left out of every override.
        /// </summary>
        private static ElementId GetSolidFillId(Document doc)
        {
            IEnumerable<FillPatternElement> found =
                new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
                    .Cast<FillPatternElement>().Where(f => f.GetFillPattern().IsSolidFill);
            IEnumerable<FillPatternElement> ordered =
                found.OrderBy(f => f.GetFillPattern().Target != FillPatternTarget.Drafting ? 1 : 0);
            return ordered.FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        }

        // ---- фон ----------------------------------------------------------------------

        // Перебираем кандидаты-объекты, у которых есть записываемое свойство BackgroundColor.
        private static void SetBackground(UIApplication uiapp, Autodesk.Revit.DB.Color color, bool rememberOriginal)
        {
            if (color == null) return;
            // The current color is saved, as text "R,G,B", only while no file exists; if it can't
            // be read, nothing is saved.
            if (rememberOriginal && !File.Exists(BackgroundFile))
            {
                Autodesk.Revit.DB.Color current = GetBackground(uiapp);
                if (current != null)
                {
                    Directory.CreateDirectory(SettingsDir);
                    File.WriteAllText(BackgroundFile, current.Red + "," + current.Green + "," + current.Blue);
                }
            }
            // Stops at the first candidate whose writable BackgroundColor accepts the value; if
            // every candidate fails, the background stays as it was.
            foreach (object target in BackgroundTargets(uiapp))
            {
                PropertyInfo prop = target.GetType().GetProperty("BackgroundColor");
                if (prop == null || !prop.CanWrite) continue;
                try { prop.SetValue(target, color); return; }
                catch { /* следующий кандидат */ }
            }
        }

        private static Autodesk.Revit.DB.Color GetBackground(UIApplication uiapp)
        {
            foreach (object target in BackgroundTargets(uiapp))
            {
                PropertyInfo prop = target.GetType().GetProperty("BackgroundColor");
                if (prop == null) continue;
                try { return prop.GetValue(target) as Autodesk.Revit.DB.Color; }
                catch { /* следующий кандидат */ }
            }
            return null;
        }

        private static IEnumerable<object> BackgroundTargets(UIApplication uiapp)
        {
            // The type and its static GetColorOptions method are looked up by name, so a missing
            // type or method just yields null and only the application object is tried.
            Type colorOptions = typeof(UIApplication).Assembly.GetType("Autodesk.Revit.UI.ColorOptions");
            MethodInfo getter = colorOptions?.GetMethod("GetColorOptions",
                BindingFlags.Public | BindingFlags.Static);
            object options = null;
            // The call is wrapped in try/catch and its result is yielded afterwards because C#
            // forbids yield return inside a try block that has a catch clause.
            try { options = getter?.Invoke(null, null); } catch { /* метода нет — пробуем Application */ }
            if (options != null) yield return options;
            yield return uiapp.Application;
        }

        private static Autodesk.Revit.DB.Color LoadOriginalBackground()
        {
            try
            {
                if (File.Exists(BackgroundFile))
                {
                    // Expects the "R,G,B" text written by SetBackground, so "40,44,52" becomes
                    // Color(40,44,52); fewer than three parts or a value outside 0–255 throws and
                    // falls through to white.
                    string[] parts = File.ReadAllText(BackgroundFile).Split(',');
                    byte[] rgb = parts.Select(byte.Parse).ToArray();
                    return new Autodesk.Revit.DB.Color(rgb[0], rgb[1], rgb[2]);
                }
            }
            catch { /* битый файл — берём запасной */ }
            return new Autodesk.Revit.DB.Color(255, 255, 255);
        }
    }
}
