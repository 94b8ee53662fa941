/*
 * Lets the user pick a profile and a height mode in a dialog, then place it on walls one face
 * click at a time until Esc. PlaceOnWalls checks each click, works out the wall side and the
 * height, and calls Place inside its own transaction. Place creates one wall sweep or reveal for
 * each type of the set. All per-wall transactions sit in one group, which is merged if anything
 * was placed and rolled back otherwise. Problems are collected along the way and appended to the
 * returned summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System.Windows.Controls;           // ComboBox / TextBox
using PelvaLix.UI;

namespace PelvaLix.Tools
{
    /// <summary>Поставить готовый профиль на стену как выступающий или врезанный профиль стены.</summary>
    internal static class ProfilePlacer
    {
        /// <summary>
        /// Restricts picking to walls; AllowReference accepts everything, so the face itself is
        /// checked after the pick.
        /// </summary>
        sealed class WallsOnly : ISelectionFilter
        {
            public bool AllowElement(Element e) => e is Wall;
            public bool AllowReference(Reference reference, XYZ position) => true;
        }

        // Режимы высоты — порядок в списке на окне = эти индексы, их не переставлять.
        internal const int AtClick   = 0;
        internal const int FromFloor = 1;
        internal const int FromTop   = 2;

        /// <summary>Профиль и его типоразмеры; у комплекта их несколько, Inside — врезанный профиль.</summary>
        internal sealed class Set
        {
            public ProfileDef Def;
            /// <summary>
            /// Every entry becomes a separate sweep on the same wall side; Inside selects a reveal
            /// instead of a sweep.
            /// </summary>
            public readonly List<(ElementId Type, bool Inside)> Types = new List<(ElementId, bool)>();
        }

        /// <summary>Ставить выбранный профиль на стены щелчками; вернуть итог вместе с найденными проблемами.</summary>
        public static string PlaceOnWalls(UIApplication uiapp, List<Set> sets)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Document doc = uidoc.Document;
            var form = new PrivavexForm("Отделка", "Поставить на стены",
                                     "Щёлкайте по нужной стороне стены — профиль встанет по всей длине стены. Esc — закончить.", 520);
            // Owning the dialog by the Revit main window keeps it in front of Revit while it is
            // modal.
            new System.Windows.Interop.WindowInteropHelper(form).Owner = uiapp.MainWindowHandle;
            var profile = form.AddCombo("Профиль", sets.Select(t => t.Def.Title +
                                               (t.Types.Count > 1 ? " · комплект из " + t.Types.Count + " деталей" : "")), 0);
            var mode = form.AddCombo("Высота", new[] { "Где щёлкну на стене", "От пола (низ стены)", "От верха стены (под потолком)" },
                                     DefaultMode(sets[0].Def));
            var gap  = form.AddText("Отступ, мм (для «от пола» и «от верха»)", "0");
            // Choosing another profile resets the height mode to that profile's default, replacing
            // any earlier choice.
            profile.SelectionChanged += (s, e) => { if (profile.SelectedIndex >= 0) mode.SelectedIndex = DefaultMode(sets[profile.SelectedIndex].Def); };
            bool go = false;
            form.AddPrimary("Поставить", () => { go = true; form.Close(); });
            form.AddSecondary("Не ставить", form.Close);
            form.ShowDialog();
            // Returns null when the dialog is closed without "Поставить" or with no profile
            // selected.
            if (!go || profile.SelectedIndex < 0) return null;

            Set set = sets[profile.SelectedIndex];
            ProfileDef def = set.Def;
            int whereMode = mode.SelectedIndex;
            RevitHelpers.TryNumber(gap.Text, out double gapMm);
            int n = 0;
            // A sorted set drops repeated messages, such as the same error on many walls, and
            // orders them.
            var problems = new SortedSet<string>();
            using (TransactionGroup tg = new TransactionGroup(doc, "Privavex: " + def.Title + " на стены"))
            {
                tg.Start();
                while (true)
                {
                    Reference pick;
                    // Esc raises OperationCanceledException, which is the only way out of the
                    // loop.
                    try { pick = uidoc.Selection.PickObject(ObjectType.Face, new WallsOnly(),
                                                            "Privavex: щёлкните по стороне стены для «" + def.Title + "». Esc — закончить"); }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { break; }

                    // Ссылка может указывать не на грань стены — такие щелчки пропускаем.
                    if (!(doc.GetElement(pick) is Wall wall) || !(wall.GetGeometryObjectFromReference(pick) is Face face)) continue;
                    if (!WallSweep.WallAllowsWallSweep(wall))
                    {
                        problems.Add("На витражи и стены-«сэндвичи» профиль не ставится.");
                        continue;
                    }

                    XYZ pt = pick.GlobalPoint;
                    // The click point is projected onto the face to get the UV needed for the
                    // normal; clicks that do not project are ignored silently.
                    var proj = pt == null ? null : face.Project(pt);
                    if (proj == null) continue;
                    // Сторону стены определяем по нормали грани; торец и верх отбрасываем.
                    double side = face.ComputeNormal(proj.UVPoint).DotProduct(wall.Orientation);
                    // wall.Orientation points to the exterior, so a dot product near ±1 marks a
                    // face side, while below 0.5 in magnitude the normal is more than 60° away, as
                    // on end or top faces.
                    if (Math.Abs(side) < 0.5)
                    {
                        problems.Add("Щёлкайте по лицевой стороне стены, а не по торцу или верху.");
                        continue;
                    }

                    // Низ грани — отсчёт высоты для режима «где щёлкну».
                    double bottom = Bottom(face, pt.Z);
                    WallSide ws = side > 0 ? WallSide.Exterior : WallSide.Interior;
                    // In click mode the height is the click's height above the face bottom; the
                    // other modes use the typed gap, converted from millimetres.
                    double dist = whereMode == AtClick ? Math.Max(0, pt.Z - bottom) : RevitHelpers.MmToFt(gapMm);

                    using (Transaction t = new Transaction(doc, "Privavex: профиль на стену"))
                    {
                        t.Start();
                        RevitHelpers.Quiet(t);
                        int done = Place(wall, set, ws, whereMode == FromTop, dist, problems);
                        // A wall counts once, however many set types landed on it, and only if the
                        // transaction committed with at least one sweep.
                        if (t.Commit() == TransactionStatus.Committed && done > 0) n++;
                    }
                }
                // Assimilate merges all per-wall transactions into one undo step.
                if (n > 0) tg.Assimilate();
                else tg.RollBack();
            }
            string result = "«" + def.Title + "»" + (set.Types.Count > 1 ? " (комплект из " + set.Types.Count + " деталей)" : "")
                          + " поставлен на стен: " + n + ".";
            // At most five distinct problems are listed, in sorted order.
            if (problems.Count > 0) result += "\n• " + string.Join("\n• ", problems.Take(5));
            return result;
        }

        /// <summary>Поставить все типоразмеры комплекта на одну сторону стены; вернуть, сколько встало.</summary>
        internal static int Place(Wall wall, Set set, WallSide side, bool fromTop, double distanceFt, ICollection<string> problems)
        {
            int n = 0;
            if (fromTop)
            {
                BoundingBoxXYZ box = wall.get_BoundingBox(null);
                if (box != null)
                {
                    // Converts a top offset into a base offset from the bounding box height: a 10
                    // ft wall with a 0.5 ft gap gets 9.5 ft from base, clamped at 0. Without a
                    // box, the distance stays measured from the top.
                    distanceFt = Math.Max(0, box.Max.Z - box.Min.Z - distanceFt);
                    fromTop = false;
                }
            }
            foreach (var (type, inside) in set.Types)
            {
                // The false argument makes the sweep horizontal, running along the wall's length.
                WallSweepInfo info = new WallSweepInfo(inside ? WallSweepType.Reveal : WallSweepType.Sweep, false)
                {
                    WallSide = side,
                    DistanceMeasuredFrom = fromTop ? DistanceMeasuredFrom.Top : DistanceMeasuredFrom.Base,
                    Distance = distanceFt
                };
                // A failing type is recorded and skipped, so the remaining types of the set are
                // still placed.
                try
                {
                    WallSweep.Create(wall, type, info);
                    n++;
                }
                catch (Exception ex) { problems.Add(ex.Message); }
            }
            return n;
        }

        /// <summary>Режим высоты по умолчанию для профиля.</summary>
        internal static int DefaultMode(ProfileDef def)
        {
            // Sections lying at or above zero (allowing 0.5) start from the floor. Sections
            // reaching above 0.5 while dipping below −0.5, or with undefined bounds, are placed at
            // the click. The remaining ones, lying at or below about zero, hang from the top.
            if (def.IsComposite)
            {
                // Составное — решает не имя, а фактические габариты сечения.
                var (_, _, y0, y1) = ProfileComposites.Bounds(def);
                if (y0 >= -0.5) return FromFloor;
                if (!(y1 <= 0.5)) return AtClick;
                return FromTop;
            }
            string b = ProfileEditor.BaseName(def.Name);
            // The name is compared without the edit mark, so edited profiles keep the default of
            // their source.
            if (def.Group == "Плинтусы" || ProfilePremium.FromFloor.Contains(b)) return FromFloor;
            if (def.Group == "Карнизы" || ProfilePremium.FromCeiling.Contains(b)) return FromTop;
            return AtClick;
        }

        /// <summary>
        /// Gives the lowest Z among the end points of all face edges, used as the zero for
        /// click-height mode.
        /// </summary>
        private static double Bottom(Face face, double fallback)
        {
            double lo = double.MaxValue;
            try
            {
                foreach (CurveLoop l in face.GetEdgesAsCurveLoops())
                    foreach (Curve c in l)
                        lo = Math.Min(lo, Math.Min(c.GetEndPoint(0).Z, c.GetEndPoint(1).Z));
            }
            catch { /* вырожденная грань — берём щелчок */ }
            // No edges, or an exception while reading them, leaves MaxValue, and the clicked Z is
            // used instead.
            return lo == double.MaxValue ? fallback : lo;
        }
    }
}
