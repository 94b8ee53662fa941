/*
 * Three commands for working with views, each run from a UIDocument. ToggleLock3D locks or unlocks
 * the chosen 3D views as a group. DuplicateViews opens a dialog and copies the chosen views a set
 * number of times. CropToSelection fits the active view's crop region, or its 3D section box,
 * around the bounding boxes of the selected elements plus a margin. SetUniqueName is shared by the
 * first two to rename views while avoiding names that are already taken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using PelvaLix.UI;

namespace PelvaLix.Tools
{
    // Работа с видами: блокировка 3D-видов, дублирование, подрезка областей
    public static class ViewTools
    {
        // ---- блокировка 3D-видов ----
        // Заблокированный 3D нельзя случайно повернуть, и на нём можно ставить марки

        public static void ToggleLock3D(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            var views = RevitHelpers.SelectedViews(uidoc, true).OfType<View3D>().ToList();
            if (views.Count == 0)
            {
                RevitHelpers.Report("Откройте 3D-вид или выберите 3D-виды в Диспетчере проекта.");
                return;
            }
            // The whole group is locked if even one view is unlocked. It is unlocked only when
            // every view is already locked.
            bool lockNow = !views.All(v => v.IsLocked);
            int done = 0;
            var skipped = new List<string>();
            using (Transaction t = new Transaction(doc, lockNow ? "Privavex: заблокировать 3D" : "Privavex: разблокировать 3D"))
            {
                t.Start();
                foreach (View3D v in views)
                {
                    // Each view is handled on its own, so one failure is recorded with its message
                    // and the rest still change in the same transaction.
                    try
                    {
                        if (lockNow)
                        {
                            if (!v.IsLocked)
                            {
                                // Вид с именем в фигурных скобках (например, «{3D}») перед
                                // блокировкой получает уникальное имя.
                                if (v.Name.StartsWith("{")) SetUniqueName(v, "3D — Privavex");
                                if (!v.CanBeLocked()) throw new InvalidOperationException("этот вид нельзя заблокировать (например, перспективный без сохранения).");
                                v.SaveOrientationAndLock();
                            }
                        }
                        else if (v.IsLocked) v.Unlock();
                        done++;
                    }
                    catch (Exception ex) { skipped.Add($"{v.Name}: {ex.Message}"); }
                }
                t.Commit();
            }
            string result = lockNow
                ? $"Заблокировано 3D-видов: {done}. Теперь их нельзя случайно повернуть, а марки можно ставить."
                : $"Разблокировано 3D-видов: {done}.";
            // Only the first ten failures are listed, which keeps the report short.
            if (skipped.Count > 0) result += "\n\nНе получилось:\n" + string.Join("\n", skipped.Take(10));
            RevitHelpers.Report(result);
        }

        // ---- дубликатор видов ----

        public static void DuplicateViews(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            List<View> views = RevitHelpers.SelectedViews(uidoc, true);
            if (views.Count == 0)
            {
                RevitHelpers.Report("Выберите виды в Диспетчере проекта или откройте вид.");
                return;
            }
            PrivavexForm form = new PrivavexForm("Виды", "Дубликатор видов.",
                $"Выбрано видов: {views.Count}. Каждый будет скопирован нужное число раз.", 560);
            // The default choice, index 1, is duplication with detailing. The combo index maps
            // directly to the three duplicate options below.
            System.Windows.Controls.ComboBox mode = form.AddCombo("Как дублировать", new[] { "Дублировать (без аннотаций)", "С детализацией", "Как зависимый" }, 1);
            var pair = form.AddTextPair("Количество копий", "1", "Добавить к имени", " — копия");
            System.Windows.Controls.TextBox count = pair.Item1;
            System.Windows.Controls.TextBox suffix = pair.Item2;
            form.AddNote("Если имя занято, к нему добавится номер: «План — копия 2».");
            // Each click runs a fresh transaction over the views captured before the dialog
            // opened. Pressing the button twice therefore makes a second set of copies.
            form.AddPrimary("Дублировать", () =>
            {
                if (!int.TryParse(count.Text.Trim(), out int n) || n < 1 || n > 50) { form.SetStatus("Количество копий — число от 1 до 50."); return; }
                ViewDuplicateOption option = mode.SelectedIndex == 0 ? ViewDuplicateOption.Duplicate
                    : mode.SelectedIndex == 1 ? ViewDuplicateOption.WithDetailing : ViewDuplicateOption.AsDependent;
                int created = 0;
                List<string> failed = new List<string>();
                using (Transaction t = new Transaction(doc, "Privavex: дубликатор видов"))
                {
                    t.Start();
                    foreach (View source in views)
                    {
                        // Views that do not support the chosen option are listed once each and
                        // produce no copies.
                        if (!source.CanViewBeDuplicated(option)) { failed.Add(source.Name); continue; }
                        for (int i = 1; i <= n; i++)
                        {
                            View copy = doc.GetElement(source.Duplicate(option)) as View;
                            if (copy == null) continue;
                            // The number is added only when making more than one copy. For
                            // example, "План" with the suffix " — копия" and 2 copies gives "План
                            // — копия 1" and "План — копия 2".
                            SetUniqueName(copy, source.Name + suffix.Text + (n > 1 ? $" {i}" : ""));
                            created++;
                        }
                    }
                    t.Commit();
                }
                string result = $"Создано видов: {created}.";
                if (failed.Count > 0) result += " Этот способ недоступен для: " + string.Join(", ", failed.Take(5)) + ".";
                form.SetStatus(result);
            });
            form.AddSecondary("Закрыть", form.Close);
            form.ShowDialog();
        }

        /// <summary>
        /// Tries the name as given, then "name 2" up to "name 199", treating an ArgumentException
        /// as a name already in use. If all of them are taken, the element keeps its current name.
        /// Any other exception reaches the caller.
        /// </summary>
        public static void SetUniqueName(Element e, string name)
        {
            for (int i = 1; i < 200; i++)
            {
                try { e.Name = i == 1 ? name : $"{name} {i}"; }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { continue; }
                break;
            }
        }

        // ---- подрезка области по выбору ----

        public static void CropToSelection(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            View view = doc.ActiveView;
            if (view is ViewSheet || view is ViewSchedule || view == null)
            {
                RevitHelpers.Report("Откройте план, разрез, фасад или 3D-вид.");
                return;
            }
            List<ElementId> selected = RevitHelpers.SelectedOrPickElements(uidoc,
                "Privavex: выберите элементы, по которым подрезать вид, затем «Готово»");
            if (selected == null || selected.Count == 0) return;

            // A 300 mm margin on each side keeps elements from touching the crop edge.
            double pad = RevitHelpers.MmToFt(300);
            List<XYZ> points = new List<XYZ>();
            foreach (ElementId id in selected)
            {
                Element e = doc.GetElement(id);
                // The view-specific bounding box is preferred, and the model box is used when the
                // element has none in this view. Elements with neither are ignored.
                BoundingBoxXYZ bb = e?.get_BoundingBox(view) ?? e?.get_BoundingBox(null);
                if (bb == null) continue;
                foreach (XYZ c in Corners(bb)) points.Add(c);
            }
            if (points.Count == 0) { RevitHelpers.Report("У выбранных элементов нет геометрии для подрезки."); return; }

            using (Transaction t = new Transaction(doc, "Privavex: подрезка по выбору"))
            {
                t.Start();
                if (view is View3D v3) // 3D-вид — включаем 3D-подрезку по всем точкам
                {
                    // A section box is set from the model-space extremes of all corners, so its
                    // sides follow the model axes.
                    v3.SetSectionBox(new BoundingBoxXYZ
                    {
                        Min = new XYZ(points.Min(p => p.X) - pad, points.Min(p => p.Y) - pad, points.Min(p => p.Z) - pad),
                        Max = new XYZ(points.Max(p => p.X) + pad, points.Max(p => p.Y) + pad, points.Max(p => p.Z) + pad)
                    });
                    v3.IsSectionBoxActive = true;
                }
                else // остальные виды — область подрезки в её собственной системе координат
                {
                    BoundingBoxXYZ crop = view.CropBox;
                    // The points are moved into the crop box's own coordinates so that the min and
                    // max follow the view's orientation, for example on a rotated section.
                    Transform toView = crop.Transform.Inverse;
                    var local = points.Select(p => toView.OfPoint(p)).ToList();
                    view.CropBoxActive = true;
                    view.CropBox = new BoundingBoxXYZ
                    {
                        Transform = crop.Transform,
                        Min = new XYZ(local.Min(p => p.X) - pad, local.Min(p => p.Y) - pad, crop.Min.Z),
                        Max = new XYZ(local.Max(p => p.X) + pad, local.Max(p => p.Y) + pad, crop.Max.Z)
                    };
                    view.CropBoxVisible = true;
                }
                t.Commit();
            }
        }

        /// <summary>
        /// Yields all eight corners in model coordinates. A box without a transform is treated as
        /// already in model space.
        /// </summary>
        private static IEnumerable<XYZ> Corners(BoundingBoxXYZ bb)
        {
            Transform tr = bb.Transform ?? Transform.Identity;
            foreach (double x in new[] { bb.Min.X, bb.Max.X })
                foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
                    foreach (double z in new[] { bb.Min.Z, bb.Max.Z })
                        yield return tr.OfPoint(new XYZ(x, y, z));
        }
    }
}
