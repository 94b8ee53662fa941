using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace PelvaLix.Presentation
{
    internal static partial class FlowsFeature
    {
        /// <summary>
        /// Копия плана под рисунок маршрутов: без детализации и шаблона, в нужном масштабе, с
        /// подрезкой ровно по кадру u∈[u0,u1] вдоль R и w∈[w0,w1] вдоль Up (футы модели), чтобы
        /// начало рисовальщика (R·u0 + Up·w1) легло в левый верхний угол кадра. Вызывается внутри
        /// открытой транзакции.
        /// </summary>
        private static ViewPlan Duplicate(Document doc, ViewPlan plan, string name, int scale, XYZ R, XYZ Up,
            double u0, double u1, double w0, double w1)
        {
            var v = doc.GetElement(plan.Duplicate(ViewDuplicateOption.Duplicate)) as ViewPlan
                ?? throw new InvalidOperationException("Revit не скопировал план «" + plan.Name + "».");
            try { v.Name = Kit.UniqueViewName(doc, name); } catch { }
            PodBoardKit.Detach(v);
            try { v.Scale = scale; } catch { }
            // Озеленение, оси, уровни, разрезы и камеры схему только загромождают.
            PodBoardKit.Hide(doc, v, PodBoardKit.Clutter);

            // Углы кадра переводятся в систему подрезки вида; её Z остаётся прежним.
            var crop = v.CropBox;
            var inv = crop.Transform.Inverse;
            var pts = new[] { R * u0 + Up * w0, R * u1 + Up * w0, R * u1 + Up * w1, R * u0 + Up * w1 }
                .Select(inv.OfPoint).ToList();
            crop.Min = new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), crop.Min.Z);
            crop.Max = new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), crop.Max.Z);
            try
            {
                v.CropBoxActive = true;
                v.CropBox = crop;
                v.CropBoxVisible = false;
            }
            catch { }
            return v;
        }
    }
}
