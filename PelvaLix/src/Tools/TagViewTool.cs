/*
 * Collects the active view's model categories through AnnotateTools.Categories and stops with a
 * report when the view is unsuitable or has none. Otherwise a form offers the categories, all
 * checked, plus a leader option, and the primary button passes the checked categories to
 * AnnotateTools.TagView.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelvaLix.UI;

namespace PelvaLix.Tools;

public static partial class ViewsTools
{
    /// <summary>
    /// «Марки значений»: категории модели активного вида с числом элементов и флажок выноски; каждая
    /// отмеченная категория получает марки на элементы без своей марки (AnnotateTools.TagView).
    /// </summary>
    public static void TagView(UIApplication app)
    {
        Document doc = app.ActiveUIDocument.Document;
        View view = doc.ActiveView;
        // A null active view, a sheet, a schedule or a view template is refused before any
        // category is read.
        if (view == null || view is ViewSheet || view is ViewSchedule || view.IsTemplate)
        { RevitHelpers.Report("Откройте план, разрез, развёртку или 3D-вид."); return; }
        var categories = AnnotateTools.Categories(doc, view);
        if (categories.Count == 0) { RevitHelpers.Report("На этом виде нет элементов модели."); return; }

        var form = new PrivavexForm("Параметры", "Марки значений.",
            $"Вид «{view.Name}». На каждый элемент вида, ещё не имеющий своей марки, ставится марка.", 620);
        var checks = form.AddChecks("Категории", categories.Select(c => $"{c.Name} · {c.Count}"), true, 240);
        var leader = form.AddCheck("Марки с выноской");
        form.AddNote("Марка берётся из загруженных в проект марок категории. Уже замаркированные элементы пропускаются.");
        form.AddPrimary("Поставить марки", () =>
        {
            // Each box's Tag is its position in categories.
            var chosen = checks.Where(c => c.IsChecked == true).Select(c => categories[(int)c.Tag].Bic).ToList();
            // With nothing checked, no tagging runs and the form stays open.
            if (chosen.Count == 0) { form.SetStatus("Отметьте категории."); return; }
            // The form is not closed, so the report stays visible and the tagging can be run again
            // with other choices.
            form.SetStatus(AnnotateTools.TagView(doc, view, chosen, leader.IsChecked == true));
        });
        form.AddSecondary("Закрыть", form.Close);
        form.ShowDialog();
    }
}
