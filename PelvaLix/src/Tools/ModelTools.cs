/*
 * Finds removable elements of a Revit document in five groups and deletes the chosen groups.
 * PurgeCandidates gathers element ids for each PurgeKind. Purge gathers them again inside its
 * transaction, walks PurgeItems in order, deletes each selected group through Remove and reports
 * per-group counts. PurgeDialog shows those counts, ticks the safer groups and calls Purge when
 * the button is pressed. The last three members only forward ribbon commands to other tools.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using PelvaLix.UI;

namespace PelvaLix.Tools
{
    /// <summary>
    /// Purge a project: strip unused families, types, materials, templates and room data so
    /// the shared file is lighter and opens faster. One ordinary, undoable transaction.
    /// </summary>
    internal static class ModelTools
    {
        /// <summary>
        /// Array order sets both the dialog's row order and the deletion order; the dialog reads
        /// each check's Tag back as an index into this array.
        /// </summary>
        internal static readonly (PurgeKind Kind, string Label)[] PurgeItems =
        {
            (PurgeKind.Unused, "Неиспользуемые семейства, типы и материалы"),
            (PurgeKind.RoomsNotPlaced, "Неразмещённые помещения"),
            (PurgeKind.ViewTemplates, "Шаблоны видов, не назначенные ни одному виду"),
            (PurgeKind.Filters, "Фильтры, не применённые ни к одному виду"),
            (PurgeKind.CadImports, "Импортированные чертежи CAD (не связи)"),
        };

        /// <summary>What is removable. Element ids, so a purge never needs strings.</summary>
        public static Dictionary<PurgeKind, List<ElementId>> PurgeCandidates(Document doc)
        {
            var found = new Dictionary<PurgeKind, List<ElementId>>();

            // Taken from Revit's own report; Unused yields an empty list when that call throws.
            found[PurgeKind.Unused] = Unused(doc);
            // A room without a Location has been created but never placed in a plan.
            found[PurgeKind.RoomsNotPlaced] = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType()
                .OfType<Room>().Where(r => r.Location == null).Select(r => r.Id).ToList();

            var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().ToList();
            // Holds only templates assigned to ordinary views, so a template referenced by nothing
            // but another template still counts as unused.
            var usedTemplates = new HashSet<long>(views.Where(v => !v.IsTemplate).Select(v => RevitHelpers.IdValue(v.ViewTemplateId)));
            found[PurgeKind.ViewTemplates] = views.Where(v => v.IsTemplate && !usedTemplates.Contains(RevitHelpers.IdValue(v.Id)))
                .Select(v => v.Id).ToList();

            var usedFilters = new HashSet<long>();
            // A view whose GetFilters throws adds no filters and does not stop the scan.
            foreach (var v in views)
                try { foreach (var f in v.GetFilters()) usedFilters.Add(RevitHelpers.IdValue(f)); } catch { }
            found[PurgeKind.Filters] = new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement))
                .Where(f => !usedFilters.Contains(RevitHelpers.IdValue(f.Id))).Select(f => f.Id).ToList();

            // IsLinked separates CAD links, which are kept, from imported drawings.
            found[PurgeKind.CadImports] = new FilteredElementCollector(doc).OfClass(typeof(ImportInstance))
                .Cast<ImportInstance>().Where(i => !i.IsLinked).Select(i => i.Id).ToList();

            return found;
        }

        /// <summary>
        /// Unused elements as Revit reports them; an empty list where the host cannot report them.
        /// </summary>
        private static List<ElementId> Unused(Document doc)
        {
            try { return doc.GetUnusedElements(new HashSet<ElementId>()).ToList(); } catch { return new List<ElementId>(); }
        }

        public static string Purge(Document doc, PurgeKind kinds)
        {
            var done = new List<string>();
            using (var t = new Transaction(doc, "Privavex: очистка модели"))
            {
                t.Start();
                RevitHelpers.Quiet(t);
                // Collected again inside the transaction, so the ids match the document now rather
                // than the counts the dialog showed.
                var found = PurgeCandidates(doc);

                foreach (var (kind, label) in PurgeItems)
                {
                    if ((kinds & kind) == 0) continue;
                    // Every kind has an entry, because PurgeCandidates fills all five.
                    int removed = Remove(found[kind], doc);

                    if (kind == PurgeKind.Unused)
                        // Removing a type can orphan a family which is then purgeable too.
                        for (int pass = 0; pass < 4; pass++)
                        {
                            // Up to four extra passes. Example: removing 10 types frees 3
                            // families, so the first pass adds 3 and removed becomes 13; the next
                            // pass finds nothing and breaks.
                            var again = Unused(doc);
                            if (again.Count == 0) break;
                            int got = Remove(again, doc);
                            removed += got;
                            // Stops when Revit keeps reporting ids it refuses to delete.
                            if (got == 0) break;
                        }
                    done.Add($"{label}: {removed}");
                }
                t.Commit();
            }
            return "Удалено — " + string.Join("; ", done) + ".";
        }

        public static void PurgeDialog(UIDocument uidoc)
        {
            var doc = uidoc.Document;
            var found = PurgeCandidates(doc);
            // Never offer a purge that throws on the host version: unused only counts when it exists.
            bool canPurgeUnused = true;

            var form = new PrivavexForm("Модель", "Очистка модели.",
                "Убирает лишнее, чтобы файл был легче и открывался быстрее. Отменяется обычным Ctrl+Z.",
                width: 640);

            // Because canPurgeUnused is true, every row gets its count, such as "… · 3".
            var checks = form.AddChecks("Что удалить", PurgeItems.Select(p => p.Kind == PurgeKind.Unused && !canPurgeUnused
                ? p.Label + " — в Revit 2022–2023 используйте «Управление → Удалить неиспользуемые»"
                : $"{p.Label} · {found[p.Kind].Count}"), false, 190);
            for (int i = 0; i < checks.Count; i++)
            {
                var kind = PurgeItems[(int)checks[i].Tag].Kind;
                // Ticked only when there is something to remove and the group is neither templates
                // nor CAD imports; empty groups are also disabled.
                checks[i].IsChecked = found[kind].Count > 0
                    && kind != PurgeKind.ViewTemplates && kind != PurgeKind.CadImports;
                checks[i].IsEnabled = found[kind].Count > 0;
            }
            form.AddNote("Шаблоны видов и импорт CAD по умолчанию не отмечены: они могут быть заготовкой на будущее.");

            form.AddPrimary("Очистить", () =>
            {
                var kinds = PurgeKind.None;
                foreach (var c in checks.Where(c => c.IsChecked == true))
                    kinds |= PurgeItems[(int)c.Tag].Kind;
                // With nothing ticked, no transaction is opened.
                if (kinds == PurgeKind.None) { form.SetStatus("Отметьте, что удалить."); return; }

                form.SetStatus(Purge(doc, kinds));
                // Once the counts are stale, every row is cleared and disabled, so the same
                // selection cannot be run twice.
                foreach (var c in checks) { c.IsChecked = false; c.IsEnabled = false; }
            });
            form.AddSecondary("Закрыть", form.Close);
            form.ShowDialog();
        }

        /// <summary>Elements Revit will not delete (hosts, worksets, required) are just left.</summary>
        private static int Remove(IEnumerable<ElementId> ids, Document doc)
        {
            int n = 0;
            foreach (var id in ids)
                try { if (doc.GetElement(id) != null) { doc.Delete(id); n++; } } catch { }
            return n;
        }

        // The ribbon's «Виды» tools that work on model elements.
        public static void SectionByElement(UIApplication app) => ElementTools.SectionDialog(app.ActiveUIDocument);
        public static void FindOnViews(UIApplication app) => ElementTools.FindOnViewsDialog(app.ActiveUIDocument);
        public static void Explode(UIApplication app) => ExplodeTool.Start(app);
    }
}
