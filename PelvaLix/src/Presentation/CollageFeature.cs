/*
 * Lets the user pick a printable project view and a set of collage layers in a dialog, then passes
 * the choice to CollageCore.Export and reports what came back. Run gathers the suitable views,
 * sorts them and preselects the active view, then builds the form. The primary button's handler
 * fills chosen and chosenView, which Run reads only after ShowDialog returns. If the dialog is
 * closed without a successful click, chosen stays null and nothing is exported. The returned sheet
 * is shown, and its files, shadow state, adjustments and problems are joined into one message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelvaLix.Tools;
using PelvaLix.UI;

namespace PelvaLix.Presentation
{
    // Макет: выбранные слои графики вида снимаются с временной копии вида и встают на лист подачи;
    // по желанию сохраняются файлами PNG для Photoshop. Исходный вид при этом не меняется.
    internal static class CollageFeature
    {
        /// <summary>
        /// Output widths in pixels for the width combo. The combo opens at index 1, so 3000 is the
        /// default, and the selected index maps straight back into this array.
        /// </summary>
        static readonly int[] Widths = { 2000, 3000, 4000, 6000 };

        /// <summary>Название типа вида для списка.</summary>
        static string Kind(View v)
        {
            switch (v.ViewType)
            {
                case ViewType.ThreeD:   return v is View3D td && td.IsPerspective ? "Перспектива" : "3D-вид";
                case ViewType.Section:  return "Разрез";
                case ViewType.Elevation: return "Фасад";
                case ViewType.CeilingPlan: return "План потолка";
                default:                return "План";
            }
        }

        /// <summary>
        /// Sort key for the view list: perspective 0, other 3D views 1, elevations 2, sections 3,
        /// and everything else (floor and ceiling plans) 4. Ties are then ordered by name with
        /// NaturalComparer.
        /// </summary>
        static int Rank(View v)
        {
            if (v.ViewType == ViewType.ThreeD) return (v is View3D t && t.IsPerspective) ? 0 : 1;
            if (v.ViewType == ViewType.Elevation) return 2;
            if (v.ViewType == ViewType.Section)   return 3;
            return 4;
        }

        /// <summary>
        /// Drops null views, templates, sheets and views that cannot be printed, and keeps only the
        /// five view types that Kind and Rank tell apart.
        /// </summary>
        public static bool Suitable(View v)
            => v != null && !v.IsTemplate && !(v is ViewSheet) && v.CanBePrinted
               && (new[] { ViewType.ThreeD, ViewType.Section, ViewType.Elevation, ViewType.FloorPlan,
                           ViewType.CeilingPlan }).Contains(v.ViewType);

        public static void Run(UIApplication app)
        {
            Document doc = app.ActiveUIDocument?.Document;
            if (doc == null || doc.IsFamilyDocument)
            {
                RevitHelpers.Report("Откройте проект Revit.");
                return;
            }

            var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(Suitable)
                .OrderBy(Rank).ThenBy(v => v.Name, new NaturalComparer())
                .ToList();
            if (views.Count == 0)
            {
                RevitHelpers.Report("В проекте нет подходящих видов: нужен 3D-вид, фасад, разрез или план.");
                return;
            }

            View active = doc.ActiveView;
            // Gives -1 when there is no active view or the active view did not pass Suitable.
            int sel = views.FindIndex(v => active != null && v.Id == active.Id);
            string note = "Исходный вид не меняется: слои снимаются с временной копии вида с одной и той же рамкой — накладываются в Photoshop пиксель в пиксель.";
            if (sel < 0)
            {
                // Falls back to the first 3D view in the sorted list. If there is none, FindIndex
                // returns -1 and Math.Max turns it into 0, the first view overall.
                sel = Math.Max(0, views.FindIndex(v => v.ViewType == ViewType.ThreeD));
                if (active is ViewSheet || active is ViewSchedule)
                    note = "Активный вид — лист или спецификация, поэтому выбран 3D-вид. " + note;
            }

            var form = new PrivavexForm("Макет и коллаж", "Слои для коллажа", note, 640);
            var view = form.AddCombo("Вид", views.Select(v => Kind(v) + "  ·  " + v.Name), sel);
            var layers = form.AddChecks("Слои", CollageCore.Layers.Select(l => l.Title), true, 250);
            var px = form.AddCombo("Ширина картинки", Widths.Select(w => w + " пикс."), 1);
            var keep = form.AddCheck("Оставить рабочий вид «Подача · Коллаж · …» в проекте — для своих правок", false);
            var files = form.AddCheck("Сохранить файлы слоёв в папку — PNG для Photoshop (папка «Подача — проект\\Коллаж»)", false);
            form.AddNote("Слои встают на лист «Подача · Коллаж · вид» в проекте. Для Photoshop отметьте «Сохранить файлы слоёв в папку»: маски — чистые цвета без сглаживания («Выделение → Цветовой диапазон» или волшебная палочка), подсказки по режимам наложения — в README.txt рядом со слоями.");

            CollageOptions chosen = null;
            View chosenView = null;
            form.AddPrimary("Собрать слои", () =>
            {
                // Each check box's Tag is cast to an index into CollageCore.Layers to get that
                // layer's key. The HashSet collapses any repeated keys.
                var keys = new HashSet<string>(layers.Where(c => c.IsChecked == true)
                    .Select(c => CollageCore.Layers[(int)c.Tag].Key));
                // Throws before chosen is assigned, so this click leads to no export.
                if (keys.Count == 0) throw new Exception("отметьте хотя бы один слой.");
                // Math.Max turns a SelectedIndex of -1 (nothing selected) into 0, the first width.
                // The view lookup below does the same.
                chosen = new CollageOptions { Pixels = Widths[Math.Max(0, px.SelectedIndex)],
                                              KeepView = keep.IsChecked == true,
                                              SaveFiles = files.IsChecked == true, Keys = keys };
                chosenView = views[Math.Max(0, view.SelectedIndex)];
                form.Close();
            });
            form.AddSecondary("Закрыть", form.Close);
            form.ShowDialog();
            // Still null when the dialog was left through «Закрыть» or closed without a successful
            // «Собрать слои».
            if (chosen == null) return;

            CollageResult r = CollageCore.Export(doc, chosenView, chosen);
            Kit.Show(app, r.Sheet);

            var msg = new StringBuilder();
            if (r.Files.Count == 0)
                msg.AppendLine("Слои не выгрузились.");
            else
            {
                // Counts the image instances placed on the sheet, which Kit.SheetLine reports as
                // the layer count. The count is 0 when Export returned no sheet.
                int n = r.Sheet == null ? 0 : new FilteredElementCollector(doc, r.Sheet.Id).OfClass(typeof(ImageInstance)).GetElementCount();
                msg.AppendLine(Kit.SheetLine(r.Sheet, n));
                msg.AppendLine($"Слои вида «{chosenView.Name}», {r.W} × {r.H} пикс., рамка у всех одинаковая.");
            }
            // Warns only when Export tried to turn shadows on and they stayed off.
            if (r.ShadowsTried && !r.ShadowsOn)
                msg.AppendLine("Тени: Revit не дал включить их автоматически — слой «тени» без солнечных теней. Включите «Тени» в параметрах графики вида и выгрузите вид отдельно.");
            if (r.Fixed > 0)
                msg.AppendLine($"Подогнано по размеру слоёв: {r.Fixed}.");
            foreach (string p in r.Problems)
                msg.AppendLine("Не вышло — " + p);
            if (r.KeptView != null) msg.AppendLine("В проекте оставлен вид «" + r.KeptView + "».");
            // The folder line appears only when a folder is set and at least one layer file came
            // out.
            if (r.Folder != null && r.Files.Count > 0)
            {
                msg.AppendLine();
                msg.AppendLine("Файлы слоёв для Photoshop (режимы наложения — в README.txt): " + r.Folder);
            }
            RevitHelpers.Report(msg.ToString().TrimEnd());
        }
    }
}
