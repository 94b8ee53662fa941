using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using PelvaLix.Tools;

namespace PelvaLix.Presentation
{
    /// <summary>
    /// Канон компоновки технического листа: диаграмма вписывается в рамку внутри ПОЛЕЙ
    /// штампа, над ним — блок заголовка узкой полосой (и только ею), и ничего не пересекает
    /// штамп. Общий для «Связей и атрибуции», «Входа и щеголя» и схем.
    /// </summary>
    internal static class DiaSheet
    {
        /// <summary>Заголовочная полоса легенды.</summary>
        public const double HeaderMm = 26;

        /// <summary>Имя листа на пространствах отделки.</summary>
        public const string Schemes = "Подача · Схемы";

        /// <summary>
        /// Рабочая область листа. При штампе левое поле 25 мм, остальные 10 мм;
        /// на листе без штампа — 12 мм со всех сторон.
        /// </summary>
        public static DiaBox Content(Document doc, ViewSheet sheet)
        {
            var (sw, sh, org) = Kit.SheetArea(doc, sheet);
            var hasTitle = new FilteredElementCollector(doc, sheet.Id)
                .OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType().Any();
            // With a title block on a 420 mm wide sheet the area is 385 mm wide; without one it is
            // 396 mm.
            var left = hasTitle ? 25.0 : 12;
            var right = hasTitle ? 10.0 : 12;
            var bottom = hasTitle ? 10.0 : 12;
            var top = hasTitle ? 10.0 : 12;
            return new DiaBox
            {
                X0 = org.X + Kit.Mm(left),
                Y0 = org.Y + Kit.Mm(bottom),
                X1 = org.X + sw - Kit.Mm(right),
                Y1 = org.Y + sh - Kit.Mm(top),
                TitleBlock = hasTitle
            };
        }

        /// <summary>
        /// Заголовок и подзаголовок в верхнем левом углу бокса с короткой чертой под ними.
        /// </summary>
        public static void Header(Document doc, ViewSheet sheet, DiaBox box, string title, string sub)
        {
            var p = new DiaPaint(doc, sheet, 1.0);
            // Title 3 mm below the top, subtitle 11 mm lower and the rule at 20.5 mm all fit
            // within the 26 mm HeaderMm band.
            var pos = new XYZ(box.X0 + Kit.Mm(2), box.Y1 - Kit.Mm(3), 0);
            p.Text(pos, title, 7.0, "1F1D1D", true);
            p.Text(pos - new XYZ(0, Kit.Mm(11), 0), sub, 3.0, "736E6E");
            p.Seg(new XYZ(box.X0 + Kit.Mm(2), box.Y1 - Kit.Mm(20.5), 0),
                  new XYZ(box.X0 + Kit.Mm(42), box.Y1 - Kit.Mm(20.5), 0), DiaColor.Hex("B08D57"), 4);
        }

        /// <summary>Имя документа без расширения; при пустом — «Проект».</summary>
        public static string ProjectName(Document doc)
        {
            var title = doc.Title ?? "";
            try { title = Path.GetFileNameWithoutExtension(title); } catch { }
            return string.IsNullOrWhiteSpace(title) ? "Проект" : title;
        }

        /// <summary>Повторный прогон переиспользует выпущенный лист, а не плодит копию.</summary>
        public static ViewSheet? Find(Document doc, string name) =>
            new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(s => !s.IsPlaceholder && s.Name == name)
                .OrderByDescending(s => RevitHelpers.IdValue(s.Id))
                .FirstOrDefault();

        /// <summary>
        /// Наибольший свободный прямоугольник рабочей области на сетке 4 мм: штамп, виды
        /// и прочие элементы листа считаются занятыми. False — если места нет.
        /// </summary>
        public static bool FreeRect(Document doc, ViewSheet sheet, out DiaBox rect)
        {
            var box = Content(doc, sheet);
            // rect holds the whole area so the out value is set on every false return.
            rect = box;

            var cell = Kit.Mm(4);
            // A 400 mm wide area gives 100 cells; a partial cell at the far edge is dropped.
            var nx = (int)Math.Floor((box.X1 - box.X0) / cell);
            var ny = (int)Math.Floor((box.Y1 - box.Y0) / cell);
            // Fewer than 4 cells (16 mm) in either direction means no usable area.
            if (nx < 4 || ny < 4) return false;

            var occ = new bool[ny, nx];
            void Mark(double ax, double ay, double bx, double by, double pad)
            {
                // Floor on the low side and Ceiling on the high side round outward, so a partly
                // covered cell counts as occupied; the loops clamp indices to the grid.
                var i0 = (int)Math.Floor((Math.Min(ax, bx) - pad - box.X0) / cell);
                var i1 = (int)Math.Ceiling((Math.Max(ax, bx) + pad - box.X0) / cell);
                var j0 = (int)Math.Floor((Math.Min(ay, by) - pad - box.Y0) / cell);
                var j1 = (int)Math.Ceiling((Math.Max(ay, by) + pad - box.Y0) / cell);
                for (var j = Math.Max(0, j0); j < Math.Min(ny, j1); j++)
                    for (var i = Math.Max(0, i0); i < Math.Min(nx, i1); i++) occ[j, i] = true;
            }

            // штамп Privavex (190 × 60 мм от угла)
            if (box.TitleBlock) Mark(box.X1 - Kit.Mm(190), box.Y0, box.X1, box.Y0 + Kit.Mm(60), 0);

            var titleCat = new ElementId(BuiltInCategory.OST_TitleBlocks);
            var pad2 = Kit.Mm(6);
            foreach (var el in new FilteredElementCollector(doc, sheet.Id).WhereElementIsNotElementType())
            {
                try
                {
                    // The title block is already covered by the fixed 190 × 60 mm rectangle.
                    if (el.Category != null && el.Category.Id == titleCat) continue;   // штамп уже учтён
                    if (el is Viewport vp)
                    {
                        var o = vp.GetBoxOutline();
                        Mark(o.MinimumPoint.X, o.MinimumPoint.Y, o.MaximumPoint.X, o.MaximumPoint.Y, pad2);
                    }
                    else
                    {
                        var bb = el.get_BoundingBox(sheet);
                        // Boxless elements and ones wider than 1.5 times the area are skipped so
                        // they do not mark the whole sheet as occupied.
                        if (bb == null || bb.Max.X - bb.Min.X > (box.X1 - box.X0) * 1.5) continue;
                        Mark(bb.Min.X, bb.Min.Y, bb.Max.X, bb.Max.Y, pad2);
                    }
                }
                catch { }
            }

            // гистограмма под наибольший прямоугольник
            var h = new int[nx];
            long best = 0;
            int bi0 = 0, bi1 = 0, bj0 = 0, bj1 = 0;
            for (var j = 0; j < ny; j++)
            {
                // h[i] counts consecutive free cells ending at row j, so each row becomes a
                // histogram; an occupied cell resets it to 0.
                for (var i = 0; i < nx; i++) h[i] = occ[j, i] ? 0 : h[i] + 1;
                var st = new System.Collections.Generic.Stack<int>();
                // The extra step i == nx uses height 0 so every bar left on the stack is popped
                // and measured.
                for (var i = 0; i <= nx; i++)
                {
                    var cur = i == nx ? 0 : h[i];
                    while (st.Count > 0 && h[st.Peek()] >= cur)
                    {
                        var top = st.Pop();
                        var bar = h[top];
                        // The stack keeps rising heights, so the bar below the popped one is the
                        // nearest lower bar and the span starts just after it.
                        var left = st.Count == 0 ? 0 : st.Peek() + 1;
                        var area = (long)bar * (i - left);
                        // A popped bar of height bar spans columns left..i-1 and rows j+1-bar..j,
                        // giving the largest all-free rectangle bounded by that bar.
                        if (area > best) { best = area; bi0 = left; bi1 = i; bj1 = j + 1; bj0 = j + 1 - bar; }
                    }
                    if (i < nx) st.Push(i);
                }
            }
            // Zero means every cell is occupied.
            if (best == 0) return false;

            rect = new DiaBox
            {
                X0 = box.X0 + bi0 * cell, X1 = box.X0 + bi1 * cell,
                Y0 = box.Y0 + bj0 * cell, Y1 = box.Y0 + bj1 * cell,
                TitleBlock = box.TitleBlock
            };
            return true;
        }

        /// <summary>
        /// Вид на лист без заголовка вида. После регенерации центр видового экрана
        /// переставляется так, чтобы верхний левый угол его рамки пришёлся в <paramref name="topLeft"/>.
        /// </summary>
        public static Viewport? Place(Document doc, ViewSheet sheet, View view, XYZ topLeft)
        {
            if (!Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id)) return null;
            var vp = Viewport.Create(doc, sheet.Id, view.Id, topLeft);
            NoTitle(doc, vp);
            // Regeneration is needed so the outline reflects the viewport's real size before it is
            // moved.
            doc.Regenerate();
            try
            {
                var o = vp.GetBoxOutline(); var c = vp.GetBoxCenter();
                // The shift is the gap between topLeft and the outline's (min X, max Y) corner,
                // moving that corner onto topLeft.
                vp.SetBoxCenter(c + new XYZ(topLeft.X - o.MinimumPoint.X, topLeft.Y - o.MaximumPoint.Y, 0));
            }
            catch { }
            return vp;
        }

        /// <summary>
        /// Тип видового экрана «без заголовка»: сначала свой по имени, затем штатный по словам
        /// (локализованные и английские имена); если нет — копия текущего типа с выключенным заголовком.
        /// </summary>
        static void NoTitle(Document doc, Viewport vp)
        {
            try
            {
                var types = vp.GetValidTypes().Select(id => doc.GetElement(id) as ElementType)
                    .Where(t => t != null).ToList();
                // The exact name is tried first, so a later run reuses the copy made here instead
                // of duplicating again.
                var t = types.FirstOrDefault(x => x!.Name == "Privavex · без заголовка")
                        ?? types.FirstOrDefault(x => RevitHelpers.Has(x!.Name, "без назв", "без заголов", "no title", "нет заголов"));
                if (t == null)
                {
                    if (doc.GetElement(vp.GetTypeId()) is ElementType cur)
                    {
                        t = cur.Duplicate("Privavex · без заголовка");
                        // 0 turns the view title off; a type without this parameter is left as
                        // copied.
                        t.get_Parameter(BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL)?.Set(0);
                    }
                }
                if (t != null && t.Id != vp.GetTypeId()) vp.ChangeTypeId(t.Id);
            }
            catch { }
        }
    }
}
