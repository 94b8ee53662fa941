using System;
using Autodesk.Revit.DB;
using PelvaLix.Tools;

namespace PelvaLix.Presentation
{
    internal static partial class CollageCore
    {
        /// <summary>
        /// The working view for the layers: a plain copy of the source view named «Подача · Коллаж
        /// · …», without its template, annotations and visible crop region, cropped to the
        /// building. Called inside an open transaction.
        /// </summary>
        private static View Prepare(Document doc, View src)
        {
            var dup = doc.GetElement(src.Duplicate(ViewDuplicateOption.Duplicate)) as View
                ?? throw new Exception("Revit не скопировал вид");
            try { dup.Name = RevitHelpers.UniqueViewName(doc, PodBoardKit.Clean("Подача · Коллаж · " + src.Name)); } catch { }
            PodBoardKit.Detach(dup);
            // Annotations would show up in every layer and spoil the masks.
            foreach (Category c in doc.Settings.Categories)
            {
                if (c == null || c.CategoryType != CategoryType.Annotation) continue;
                try { if (dup.CanCategoryBeHidden(c.Id)) dup.SetCategoryHidden(c.Id, true); } catch { }
            }
            try
            {
                dup.CropBoxActive = true;
                dup.CropBoxVisible = false;
            }
            catch { }
            FitCrop(doc, src, dup);
            return dup;
        }
    }
}
