using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PelvaLix.Tools
{
    /// <summary>
    /// Взрыв-схема — разнос элементов модели в отдельном 3D-виде.
    ///
    /// Инструмент создаёт отдельный 3D-вид. Если перед запуском были выделены элементы
    /// модели, в этом виде остаются только они, а всё остальное скрывается. Затем
    /// открывается окно, в котором элементы разносятся.
    /// </summary>
    internal static class ExplodeTool
    {
        public const string Prefix = "Privavex · Взрыв-схема";

        private static ExplodeWindowHost _open;

        public static void Start(UIApplication uiapp)
        {
            // Only one window at a time; a repeated start brings it forward.
            if (_open != null && _open.Form.IsVisible) { _open.Form.Activate(); return; }

            var uidoc = uiapp.ActiveUIDocument;
            var doc = uidoc.Document;
            if (doc.IsFamilyDocument) throw new System.InvalidOperationException("Откройте проект, а не семейство.");

            // Что было выделено ДО инструмента — только это решаем «спрятать/показать»
            // в новом виде; сам вид строим отдельной транзакцией.
            var picked = uidoc.Selection.GetElementIds()
                .Where(id =>
                {
                    var el = doc.GetElement(id);
                    // Views, elements without a category and non-model categories are dropped from
                    // the selection.
                    return el != null && !(el is View) && el.Category?.CategoryType == CategoryType.Model;
                }).ToList();
            var view = PrepareView(doc, doc.ActiveView, picked);
            uidoc.ActiveView = view;

            var session = new ExplodeSession(doc, view);
            int n = session.Collect(picked);
            // When nothing can be spread apart, the prepared view is already committed and stays
            // open.
            if (n == 0) throw new System.InvalidOperationException(
                "В виде нет элементов, которые Revit разрешает разносить.");

            var handler = new ExplodeHandler();
            var exEvent = ExternalEvent.Create(handler);
            _open = new ExplodeWindowHost(uiapp, session, handler, exEvent, n);
            _open.Form.Show();
        }

        /// <summary>Готовит 3D-вид для взрыв-схемы.</summary>
        private static View3D PrepareView(Document doc, View active, List<ElementId> picked)
        {
            // An existing explode view is reused only when nothing was picked; with a selection, a
            // fresh view is made so that hiding never changes a view built earlier.
            if (active is View3D existing && existing.Name.StartsWith(Prefix) && picked.Count == 0)
                return existing;

            using var t = new Transaction(doc, "Privavex: вид для взрыв-схемы");
            t.Start();
            View3D view;
            // Duplicating keeps the camera and settings of the active 3D view; templates and
            // perspective views fall back to a new isometric view.
            if (active is View3D src && !src.IsTemplate && !src.IsPerspective
                && src.CanViewBeDuplicated(ViewDuplicateOption.Duplicate))
            {
                view = (View3D)doc.GetElement(src.Duplicate(ViewDuplicateOption.Duplicate));
            }
            else
            {
                // First throws if the project has no 3D view family type.
                var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .First(x => x.ViewFamily == ViewFamily.ThreeDimensional);
                view = View3D.CreateIsometric(doc, vft.Id);
                try
                {
                    view.DisplayStyle = DisplayStyle.ShadingWithEdges;
                    view.DetailLevel = ViewDetailLevel.Fine;
                }
                catch { }
            }

            // Нужен полный 3D: шаблон вида может прятать то, что мы разносим.
            try { view.ViewTemplateId = ElementId.InvalidElementId; } catch { }
            view.Name = RevitHelpers.UniqueViewName(doc, Prefix);

            // В копии отключаем бокс сечения: разнесённые элементы не должны
            // обрезаться его границами.
            try { view.IsSectionBoxActive = false; } catch { }

            if (picked.Count > 0)
            {
                // Новый вид — новый холст. То, что не нужно, убираем штатно: оно
                // остаётся в проекте, только скрыто в этом виде.
                var keep = new HashSet<ElementId>(picked);
                // The collector is scoped to the new view, so only elements visible there are
                // considered, and elements that refuse hiding are skipped so HideElements gets
                // only hideable ids.
                var toHide = new FilteredElementCollector(doc, view.Id)
                    .WhereElementIsNotElementType()
                    .Where(e => e.Category?.CategoryType == CategoryType.Model && !keep.Contains(e.Id)
                                && e.CanBeHidden(view))
                    .Select(e => e.Id).ToList();
                if (toHide.Count > 0) view.HideElements(toHide);
            }
            t.Commit();
            return view;
        }

        internal static void Closed() => _open = null;
    }
}
