/*
 * Lets the user pick another project or template open in the same Revit session and choose which
 * kinds of drafting content to copy into the active document. TransferDialog gathers the candidate
 * source documents and builds a form with a source list, a checklist of kinds and an optional name
 * filter. On the primary button it combines the checked kinds into flags and hands them to
 * Transfer, showing its returned text as the status. TitleBlocksOn collects the title block
 * instances placed on a given sheet.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace PelvaLix.Tools
{
    /// Перенос оформления из одного открытого проекта в другой. Revit умеет копировать
    /// элементы между документами одной сессии. Берём только оформление — листы со штампом
    /// и всем, что на них нарисовано, легенды, спецификации, узлы, шаблоны и фильтры.
    /// Существующее под тем же именем не перезаписывается и не дублируется.
    internal static partial class TransferTools
    {
        public static void TransferDialog(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            // Candidates are the open documents other than family documents, linked documents and
            // the active one; their order is kept so the combo's index maps straight back into
            // this list.
            var sources = uidoc.Application.Application.Documents.Cast<Document>()
                .Where(d => !d.IsFamilyDocument && !d.IsLinked && !d.Equals(doc)).ToList();
            // With nothing to copy from, tell the user and return before any form is built.
            if (sources.Count == 0)
            {
                RevitHelpers.Report("Откройте в этом же Revit второй проект или шаблон, из которого нужно перенести оформление («Файл → Открыть»), вернитесь в свой проект и запустите инструмент снова.");
                return;
            }

            // The checkbox list is built from this array in the same order, and each checkbox's
            // Tag is read back as an index into it.
            var kinds = new[]
            {
                (TransferKind.Sheets,        "Листы — со штампом, подписями, условными обозначениями"),
                (TransferKind.Legends,       "Легенды"),
                (TransferKind.Schedules,     "Спецификации и ведомости"),
                (TransferKind.Drafting,      "Чертёжные виды (узлы, примечания)"),
                (TransferKind.ViewTemplates, "Шаблоны видов"),
                (TransferKind.Filters,       "Фильтры видов"),
                (TransferKind.TextTypes,     "Типы текста и размеров"),
            };
            var form = new UI.PrivavexForm("Модель", "Перенос из проекта.",
                "Берёт оформление из другого открытого проекта или шаблона и добавляет в текущий. То, что уже есть с таким же именем, не заменяется.", 660);
            ComboBox source = form.AddCombo("Откуда", sources.Select(d => d.Title), 0);
            var checks = form.AddChecks("Что перенести", kinds.Select(k => k.Item2), true, 210);
            var filter = form.AddText("Только с именем, в котором есть (необязательно)", "");
            form.AddNote("Листы приходят со своей основной надписью и всем, что нарисовано на листе. Виды модели (планы, разрезы) не переносятся — они строятся по вашей модели.");
            form.AddPrimary("Перенести", () =>
            {
                TransferKind what = TransferKind.None;
                // Checked kinds are OR-ed into one flag value; for example, ticking Legends and
                // Filters yields Legends | Filters.
                foreach (CheckBox c in checks.Where(c => c.IsChecked == true)) what |= kinds[(int)c.Tag].Item1;
                // With nothing ticked, the form stays open with a prompt instead of calling
                // Transfer.
                if (what == TransferKind.None) { form.SetStatus("Отметьте, что переносить."); return; }
                // The source comes from the combo's selected index, and the filter text, which may
                // be empty, goes to Transfer unchanged.
                form.SetStatus(Transfer(sources[source.SelectedIndex], doc, what, filter.Text));
            });
            form.AddSecondary("Закрыть", form.Close);
            form.ShowDialog();
        }

        /// Основные надписи, стоящие на листе.
        private static IEnumerable<FamilyInstance> TitleBlocksOn(Document doc, ViewSheet sheet)
            => new FilteredElementCollector(doc, sheet.Id)
                .OfCategory(BuiltInCategory.OST_TitleBlocks).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>();
    }
}
