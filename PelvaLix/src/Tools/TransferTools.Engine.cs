/*
 * Copies the chosen kinds of elements from one open Revit document into another within a single
 * transaction, leaving alone anything the target already has. Transfer picks the Parts rows whose
 * flag is set in what, filters each row's source elements by the name filter, and compares them
 * with the keys that row finds in the target. Ordinary elements are copied directly, while sheets
 * go through CopySheet, which rebuilds the sheet and then re-places legends, drafting views and
 * schedules found by Counterpart. The result is a report with one line per kind that had matching
 * items.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelvaLix.Tools
{
    internal static partial class TransferTools
    {
        /// Кнопка «Перенос из проекта».
        public static void Transfer(UIApplication app) => TransferDialog(app.ActiveUIDocument);

        /// Что переносится каждым видом переноса и как узнать, что в проекте это уже есть:
        /// листы — по номеру, остальное — по классу и имени. Листы идут последними, чтобы
        /// перенесённые вместе с ними легенды, узлы и спецификации встали на свои места.
        private static readonly (TransferKind Kind, string Label, Func<Document, IEnumerable<Element>> Of, Func<Element, string> Key)[] Parts =
        {
            (TransferKind.TextTypes, "Типы текста и размеров",
                d => new FilteredElementCollector(d).WhereElementIsElementType().Where(e => e is TextNoteType || e is DimensionType), NameKey),
            (TransferKind.Filters, "Фильтры видов", d => new FilteredElementCollector(d).OfClass(typeof(ParameterFilterElement)), NameKey),
            (TransferKind.ViewTemplates, "Шаблоны видов",
                d => new FilteredElementCollector(d).OfClass(typeof(View)).Cast<View>().Where(v => v.IsTemplate), NameKey),
            (TransferKind.Schedules, "Спецификации и ведомости",
                d => new FilteredElementCollector(d).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                    .Where(s => !s.IsTemplate && !s.IsTitleblockRevisionSchedule && !s.IsInternalKeynoteSchedule), NameKey),
            (TransferKind.Drafting, "Чертёжные виды",
                d => new FilteredElementCollector(d).OfClass(typeof(ViewDrafting)).Cast<View>().Where(v => !v.IsTemplate), NameKey),
            (TransferKind.Legends, "Легенды",
                d => new FilteredElementCollector(d).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate && v.ViewType == ViewType.Legend), NameKey),
            (TransferKind.Sheets, "Листы",
                d => new FilteredElementCollector(d).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Where(s => !s.IsPlaceholder),
                e => "Лист " + ((ViewSheet)e).SheetNumber),
        };

        /// <summary>
        /// The key joins the runtime class name and the element name, so a TextNoteType and a
        /// DimensionType both named "2.5" give "TextNoteType : 2.5" and "DimensionType : 2.5" and
        /// do not collide.
        /// </summary>
        private static string NameKey(Element e) => e.GetType().Name + " : " + e.Name;

        /// Переносит из source в target выбранные виды элементов, в имени которых есть nameFilter
        /// (у листов — в имени или номере; пустой фильтр пропускает всё). Уже существующее не
        /// трогается; типы с совпавшими именами берутся из target. Возвращает отчёт по видам.
        public static string Transfer(Document source, Document target, TransferKind what, string nameFilter)
        {
            // A null filter becomes empty, and an empty filter lets every element through.
            string filter = (nameFilter ?? "").Trim();
            // Matching ignores case, and a sheet also passes when only its number contains the
            // filter.
            bool Passes(Element e) => filter.Length == 0
                || (e.Name ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                || (e is ViewSheet s && (s.SheetNumber ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);

            // The selected rows keep the order of Parts, so sheets are handled last. A row with no
            // passing items is dropped and gets no report line.
            var chosen = Parts.Where(p => what.HasFlag(p.Kind))
                .Select(p => (Part: p, Items: p.Of(source).Where(Passes).ToList())).Where(x => x.Items.Count > 0).ToList();
            // When nothing is selected, no transaction is opened and the target is left as it was.
            if (chosen.Count == 0)
                return "Переносить нечего: в «" + source.Title + "» нет отмеченного" + (filter.Length > 0 ? " с «" + filter + "» в имени" : "") + ".";

            var options = new CopyPasteOptions();
            // When a copied type's name already exists in the target, the handler decides which
            // one is used.
            options.SetDuplicateTypeNamesHandler(new BureauArch.KeepDestination());
            var lines = new List<string>();
            using (var t = new Transaction(target, "PRIVAVEX: перенос из проекта"))
            {
                t.Start();
                RevitHelpers.Quiet(t);
                foreach (var (part, items) in chosen)
                {
                    // This set is built after the earlier rows have been copied. As a result, a
                    // legend that arrived earlier is already counted as existing when a later row
                    // looks for it.
                    var have = new HashSet<string>(part.Of(target).Select(part.Key));
                    int copied = 0, had = 0, failed = 0;
                    foreach (Element e in items)
                    {
                        // Elements whose key is already present are counted as already there and
                        // are not copied.
                        if (have.Contains(part.Key(e))) { had++; continue; }
                        try
                        {
                            // A sheet is not copied as one element. CopySheet recreates it and
                            // carries its contents across.
                            if (e is ViewSheet sheet) CopySheet(source, sheet, target, options);
                            else ElementTransformUtils.CopyElements(source, new List<ElementId> { e.Id }, target, Transform.Identity, options);
                            // A failure is counted for that element only, and the loop moves on to
                            // the rest.
                            copied++;
                        }
                        catch { failed++; }
                    }
                    // The counts for already present and failed items appear only when they are
                    // above zero, for example "Листы: перенесено 3, уже были 2."
                    lines.Add(part.Label + ": перенесено " + copied + (had > 0 ? ", уже были " + had : "") + (failed > 0 ? ", не удалось " + failed : "") + ".");
                }
                t.Commit();
            }
            return "Из «" + source.Title + "»:\n" + string.Join("\n", lines);
        }

        /// Новый лист с тем же номером и именем; на него — основная надпись и всё нарисованное на
        /// исходном листе. Легенды, чертёжные виды и спецификации встают туда же, где стояли, если
        /// в проекте есть одноимённые (недостающая легенда переносится вместе с листом).
        private static void CopySheet(Document source, ViewSheet sheet, Document target, CopyPasteOptions options)
        {
            // The sheet is created without a title block, because the title block arrives through
            // the copy of the drawn elements below.
            ViewSheet copy = ViewSheet.Create(target, ElementId.InvalidElementId);
            copy.SheetNumber = sheet.SheetNumber;
            copy.Name = sheet.Name;

            // The title blocks go first. The other elements owned by the sheet are added after
            // them, except viewports and schedule instances, which are recreated separately, and
            // except ids that are already in the list.
            var drawn = TitleBlocksOn(source, sheet).Select(b => b.Id).ToList();
            drawn.AddRange(new FilteredElementCollector(source, sheet.Id).WhereElementIsNotElementType()
                .Where(e => e.OwnerViewId == sheet.Id && !(e is Viewport) && !(e is ScheduleSheetInstance) && !drawn.Contains(e.Id))
                .Select(e => e.Id).ToList());
            // A view-to-view copy with the identity transform keeps every element at its position
            // on the sheet.
            if (drawn.Count > 0) ElementTransformUtils.CopyElements(sheet, drawn, copy, Transform.Identity, options);

            foreach (Viewport vp in sheet.GetAllViewports().Select(source.GetElement).OfType<Viewport>())
            {
                // Only legends and drafting views are placed again. Viewports showing other kinds
                // of view are not carried over.
                if (!(source.GetElement(vp.ViewId) is View view) || !(view.ViewType == ViewType.Legend || view is ViewDrafting)) continue;
                View mine = Counterpart(target, view);
                // A missing legend is copied along with the sheet. A missing drafting view is not,
                // so its viewport is skipped.
                if (mine == null && view.ViewType == ViewType.Legend)
                {
                    ElementTransformUtils.CopyElements(source, new List<ElementId> { view.Id }, target, Transform.Identity, options);
                    mine = Counterpart(target, view);
                }
                // The check skips a view that cannot go on this sheet, such as a non-legend view
                // that is already placed on another sheet.
                if (mine != null && Viewport.CanAddViewToSheet(target, copy.Id, mine.Id))
                    Viewport.Create(target, copy.Id, mine.Id, vp.GetBoxCenter());
            }

            // Revision schedules are excluded, since they belong to the title block.
            foreach (ScheduleSheetInstance s in new FilteredElementCollector(source, sheet.Id).OfClass(typeof(ScheduleSheetInstance))
                         .Cast<ScheduleSheetInstance>().Where(s => !s.IsTitleblockRevisionSchedule))
            {
                // A schedule is placed only if the target already has one with the same name. It
                // is never copied here.
                if (source.GetElement(s.ScheduleId) is View schedule && Counterpart(target, schedule) is View mine)
                    ScheduleSheetInstance.Create(target, copy.Id, mine.Id, s.Point);
            }
        }

        /// <summary>
        /// The first non-template view with the same view type and the exact same name is returned,
        /// or null if there is none.
        /// </summary>
        private static View Counterpart(Document doc, View view)
            => new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .FirstOrDefault(v => !v.IsTemplate && v.ViewType == view.ViewType && v.Name == view.Name);
    }
}
