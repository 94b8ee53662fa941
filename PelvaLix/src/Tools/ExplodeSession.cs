/*
 * Builds an exploded 3D view in Revit: eligible model elements are grouped into units, each unit
 * gets a zone and an unscaled displacement vector, and one DisplacementElement per unit moves it
 * by that vector times K. Collect must run first because BuildUnits reads the ids it stores;
 * Rebuild then runs BuildUnits and Paint, Apply only retunes the displacements the last Rebuild
 * created, and Reset deletes them and clears overrides. Each public editing call opens and commits
 * its own transaction. ToSheet places the view on a new sheet, adjusts the view scale to fit, and
 * draws a legend from Zones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace PelvaLix.Tools
{
    /// <summary>Взрыв-схема на вид: зоны разлетаются через DisplacementElement,
    /// как родная «взрыв схема» Revit, со сборкой и цветом зон.</summary>
    internal sealed class ExplodeSession
    {
        /// <summary>
        /// Ordered category lists; a unit's index here is its zone in non-Levels modes, and in
        /// Layers mode that index also sets how high the unit is lifted, so reordering changes the
        /// stacking.
        /// </summary>
        private static readonly (string Name, BuiltInCategory[] Cats)[] Layers =
        {
            ("Конструктив", new[] { BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Stairs, BuiltInCategory.OST_Ramps }),
            ("Стены", new[] { BuiltInCategory.OST_Walls }),
            ("Окна и двери", new[] { BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows }),
            ("Крыша и потолки", new[] { BuiltInCategory.OST_Roofs, BuiltInCategory.OST_Ceilings }),
            ("ОВ, ВК и ЭОМ", new[] { BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_DuctFitting, BuiltInCategory.OST_FlexDuctCurves, BuiltInCategory.OST_DuctTerminal, BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_FlexPipeCurves, BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_Sprinklers, BuiltInCategory.OST_FabricationDuctwork, BuiltInCategory.OST_FabricationHangers, BuiltInCategory.OST_FabricationPipework, BuiltInCategory.OST_ElectricalEquipment, BuiltInCategory.OST_ElectricalFixtures, BuiltInCategory.OST_ElectricalCircuit, BuiltInCategory.OST_Conduit, BuiltInCategory.OST_ConduitFitting, BuiltInCategory.OST_CableTray, BuiltInCategory.OST_CableTrayFitting, BuiltInCategory.OST_LightingFixtures, BuiltInCategory.OST_LightingDevices, BuiltInCategory.OST_Casework }),
            ("Отделка", new[] { BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_Furniture, BuiltInCategory.OST_FurnitureSystems, BuiltInCategory.OST_StairsRailing, BuiltInCategory.OST_CurtainWalls, BuiltInCategory.OST_CurtainWallMullions, BuiltInCategory.OST_Parts, BuiltInCategory.OST_SpecialityEquipment }),
        };

        /// <summary>
        /// Zone colors, reused cyclically by ZoneColor for both view overrides and the legend
        /// swatches.
        /// </summary>
        public static readonly Color[] Palette =
        {
            new Color(230, 126, 34), new Color(52, 152, 219), new Color(46, 204, 113),
            new Color(155, 89, 182), new Color(241, 196, 15), new Color(231, 76, 60),
        };

        public readonly Document Doc;
        public readonly View3D View;
        /// <summary>
        /// Zone names written by BuildUnits; position i names the zone whose Unit.Zone is i, and
        /// Legend numbers rows from this list.
        /// </summary>
        public List<string> Zones = new List<string>();
        /// <summary>
        /// Multiplier applied to every unit's Dir; Rebuild creates displacements at Dir * K, so set
        /// it before rebuilding, and Reset puts it back to 0.
        /// </summary>
        public double K;
        /// <summary>
        /// Layers stacks categories vertically, Levels stacks by owning level, and any other value
        /// spreads units outward from the model center.
        /// </summary>
        public ExplodeMode Mode = ExplodeMode.Layers;
        public bool Colored = true;

        /// <summary>
        /// Eligible ids from the last Collect; Reset also clears overrides on all of them,
        /// including ones that never made it into a unit.
        /// </summary>
        private List<ElementId> _ids = new List<ElementId>();
        private readonly List<Unit> _units = new List<Unit>();

        public ExplodeSession(Document doc, View3D view)
        {
            Doc = doc;
            View = view;
        }

        /// <summary>Элементы схемы: выделенные или задача целиком. Уже разлетевшиеся
        /// в других схемах исключаются — иначе встают «цепочкой» (как ругается Revit).</summary>
        public int Collect(List<ElementId> picked)
        {
            // An element already displaced in this view passes the filter only if it is among the
            // elements displaced by the displacement elements this view lists.
            var already = new HashSet<ElementId>(DisplacementElement.GetDisplacedElementIds(View));
            var mine = new HashSet<ElementId>(DisplacementElement.GetDisplacementElementIds(View)
                .SelectMany(id => (Doc.GetElement(id) as DisplacementElement)?.GetDisplacedElementIds() ?? new List<ElementId>()));
            // A non-empty pick list wins; otherwise every non-type element the view's collector
            // returns is a candidate, and ids that resolve to null are dropped by the filter
            // below.
            IEnumerable<Element> src = picked.Count > 0
                ? picked.Select(Doc.GetElement)
                : new FilteredElementCollector(Doc, View.Id).WhereElementIsNotElementType();
            // Keeps only model-category elements that Revit allows to be displaced; Distinct
            // removes duplicates from a repeated pick list.
            _ids = src.Where(e => e != null && e.Category != null && e.Category.CategoryType == CategoryType.Model
                    && DisplacementElement.CanCategoryBeDisplaced(e.Category.Id)
                    && DisplacementElement.IsAllowedAsDisplacedElement(e)
                    && (!already.Contains(e.Id) || mine.Contains(e.Id)))
                .Select(e => e.Id).Distinct().ToList();
            return _ids.Count;
        }

        /// <summary>Пересобирает разлёт и цвета с нуля: старые разносы этих элементов удаляются.</summary>
        public void Rebuild()
        {
            using (var t = new Transaction(Doc, "Privavex: взрыв-схема"))
            {
                t.Start(); RevitHelpers.Quiet(t);
                // Deletes every displacement element in the view, not only ones this session
                // created, so the new set starts from undisplaced geometry.
                var old = DisplacementElement.GetDisplacementElementIds(View).ToList();
                if (old.Count > 0) Doc.Delete(old);
                _units.Clear();
                BuildUnits();
                foreach (var u in _units)
                {
                    try
                    {
                        // A null parent makes each displacement top-level; its offset is the
                        // unit's vector scaled by the current K.
                        u.Displacement = DisplacementElement.Create(Doc, u.Ids, u.Dir * K, View, null).Id;
                    }
                    catch
                    {   // часть элементов оказалась непереносимой (например, вставка в стене, чью стену унесло в другую зону)
                        // On failure, keeps only ids that can be displaced one by one and retries
                        // once; if that also throws, the unit is left without a displacement.
                        u.Ids = u.Ids.Where(id => DisplacementElement.CanElementsBeDisplaced(View, new List<ElementId> { id })).ToList();
                        if (u.Ids.Count > 0)
                            try { u.Displacement = DisplacementElement.Create(Doc, u.Ids, u.Dir * K, View, null).Id; } catch { }
                    }
                }
                // Units without a displacement are dropped so Apply and Paint only touch elements
                // that actually moved.
                _units.RemoveAll(u => u.Displacement == null);
                Paint();
                t.Commit();
            }
        }

        /// <summary>Живая подстройка раздвижки ползунком.</summary>
        public void Apply(double k)
        {
            // K is stored so a later Rebuild keeps the same spread; existing displacements are
            // moved in place rather than recreated.
            K = k;
            using (var t = new Transaction(Doc, "Privavex: разлёт взрыв-схемы"))
            {
                t.Start(); RevitHelpers.Quiet(t);
                foreach (var u in _units)
                    if (Doc.GetElement(u.Displacement) is DisplacementElement de) de.SetRelativeDisplacement(u.Dir * k);
                t.Commit();
            }
        }

        /// <summary>Цвет зон on/off.</summary>
        public void SetColored(bool on)
        {
            // With Colored false, Paint writes empty override settings, which removes zone colors
            // from the units' elements.
            Colored = on;
            using (var t = new Transaction(Doc, "Privavex: цвета зон"))
            {
                t.Start(); Paint(); t.Commit();
            }
        }

        /// <summary>Собрать обратно и вернуть обычные цвета.</summary>
        public void Reset()
        {
            using (var t = new Transaction(Doc, "Privavex: собрать взрыв-схему"))
            {
                t.Start();
                // Removes all displacement elements in the view, then resets overrides per
                // collected id, ignoring ids whose override call throws.
                var old = DisplacementElement.GetDisplacementElementIds(View).ToList();
                if (old.Count > 0) Doc.Delete(old);
                foreach (var id in _ids)
                    try { View.SetElementOverrides(id, new OverrideGraphicSettings()); } catch { }
                t.Commit();
            }
            // Cleared after the commit so a later Apply has nothing to move until Rebuild runs
            // again.
            _units.Clear();
            K = 0;
        }

        /// <summary>Раскладывает элементы по единицам перемещения.</summary>
        private void BuildUnits()
        {
            var taken = new HashSet<ElementId>();
            var groups = new List<List<ElementId>>();
            var pool = new HashSet<ElementId>(_ids);
            // Hosted family instances sort last (key 1), so hosts are handled first and claim
            // their related elements; OrderBy is stable, so other ids keep their collected order.
            foreach (var id in _ids.OrderBy(i => Doc.GetElement(i) is FamilyInstance fi && fi.Host != null ? 1 : 0))
            {
                // An id already claimed by an earlier unit is skipped, so each unit's first id is
                // never repeated in another unit.
                if (taken.Contains(id)) continue;
                var unit = new List<ElementId> { id };
                try
                {
                    // Related elements Revit would move along with this one join the unit if they
                    // are in the collected set and unclaimed; if the call throws, the unit stays a
                    // single element.
                    foreach (var rel in DisplacementElement.GetAdditionalElementsToDisplace(Doc, View, id))
                        if (pool.Contains(rel) && !taken.Contains(rel)) unit.Add(rel);
                }
                catch { }
                // Outside Layers mode a wall also takes its inserts, so doors and windows travel
                // with their wall; in Layers mode they stay separate and land in their own zone.
                if (Mode != ExplodeMode.Layers && Doc.GetElement(id) is Wall w)
                    foreach (var ins in w.FindInserts(true, false, true, true))
                        if (pool.Contains(ins) && !taken.Contains(ins)) unit.Add(ins);
                foreach (var k in unit) taken.Add(k);
                groups.Add(unit);
            }
            // A group's box is null when none of its elements has a model bounding box.
            var boxes = groups.Select(g => Box(g)).ToList();
            var all = boxes.Where(b => b != null).ToList();
            // With no boxes at all no units are built, so Rebuild creates no displacements and
            // Zones keeps its previous value.
            if (all.Count == 0) return;
            var lo = new XYZ(all.Min(b => b.Min.X), all.Min(b => b.Min.Y), all.Min(b => b.Min.Z));
            var hi = new XYZ(all.Max(b => b.Max.X), all.Max(b => b.Max.Y), all.Max(b => b.Max.Z));
            var c0 = (lo + hi) / 2.0;
            // Height is at least 3 m in feet (about 9.84), so flat models still get a usable
            // vertical step; sx is the largest extent, e.g. 30 x 20 x 12 ft gives totalH 12 and sx
            // 30.
            double totalH = Math.Max(hi.Z - lo.Z, 3.0 / 0.3048);
            double sx = Math.Max(Math.Max(hi.X - lo.X, hi.Y - lo.Y), totalH);

            if (Mode == ExplodeMode.Levels)
            {
                var levels = new FilteredElementCollector(Doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
                var owners = new List<int>();
                // A group's level comes from its first element only.
                for (int i = 0; i < groups.Count; i++) owners.Add(LevelIndex(groups[i][0], boxes[i], levels));
                // -1 (no level found) sorts first and gets the no-level label; compact indices
                // mean levels with no elements leave no gap in the stack.
                var uni = owners.Distinct().OrderBy(x => x).ToList();
                Zones = uni.Select(i => i < 0 ? "Без уровня" : levels[i].Name).ToList();
                // Step is the average level spacing, at least 2.5 m, times 1.2; levels at 0, 10
                // and 20 ft give spacing 10, above 8.2, so step 12 and zone z rises 12z ft.
                double step = Math.Max(levels.Count > 1 ? (levels.Last().Elevation - levels.First().Elevation) / (levels.Count - 1) : totalH, 2.5 / 0.3048) * 1.2;
                for (int i = 0; i < groups.Count; i++)
                {
                    int z = uni.IndexOf(owners[i]);
                    _units.Add(new Unit { Ids = groups[i], Zone = z, Dir = new XYZ(0, 0, z * step) });
                }
                return;
            }

            Zones = Layers.Select(l => l.Name).ToList();
            for (int i = 0; i < groups.Count; i++)
            {
                // The zone is chosen by the category of the group's first element.
                int zone = LayerIndex(Doc.GetElement(groups[i][0]));
                XYZ dir;
                if (Mode == ExplodeMode.Layers)
                    dir = new XYZ(0, 0, zone * totalH * 0.9);
                else
                {
                    var b = boxes[i];
                    // A group without a box uses the model center, giving a zero vector that the
                    // next check replaces.
                    var c = b == null ? c0 : (b.Min + b.Max) / 2.0;
                    dir = c - c0;
                    // Units within 2% of sx from the center would barely move, so they are pushed
                    // straight up by 10% of sx; with sx 30, anything under 0.6 ft gets (0, 0, 3).
                    if (dir.GetLength() < sx * 0.02) dir = new XYZ(0, 0, sx * 0.1);
                    dir *= 1.6;
                }
                _units.Add(new Unit { Ids = groups[i], Zone = zone, Dir = dir });
            }
            // Renumbers zones to only those in use, in Layers order, so palette colors and legend
            // rows have no gaps; Zones is overwritten to match.
            var used = _units.Select(u => u.Zone).Distinct().OrderBy(x => x).ToList();
            foreach (var u in _units) u.Zone = used.IndexOf(u.Zone);
            Zones = used.Select(i => Layers[i].Name).ToList();
        }

        /// <summary>
        /// Compares the category id's numeric value with each BuiltInCategory value; any element
        /// whose category matches no list, or has no category, goes to index 1.
        /// </summary>
        private static int LayerIndex(Element e)
        {
            long cat = e?.Category == null ? 0 : RevitHelpers.IdValue(e.Category.Id);
            for (int i = 0; i < Layers.Length; i++)
                if (Layers[i].Cats.Any(c => (long)c == cat)) return i;
            return 1;
        }

        /// <summary>Уровень по владельцу, иначе по положению снизу геометрии.</summary>
        private int LevelIndex(ElementId id, BoundingBoxXYZ box, List<Level> levels)
        {
            var e = Doc.GetElement(id);
            var level = e?.LevelId ?? ElementId.InvalidElementId;
            if (level == ElementId.InvalidElementId)
            {
                // The first of the two parameters found is used even when its storage type is not
                // ElementId, in which case the level stays invalid.
                var p = e?.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM) ?? e?.get_Parameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM);
                if (p != null && p.StorageType == StorageType.ElementId) level = p.AsElementId();
            }
            int idx = levels.FindIndex(l => l.Id == level);
            if (idx >= 0 || box == null) return idx;
            // A 0.1 ft tolerance lets a bottom slightly below a level count as on it: bottom 9.95
            // with a level at 10 gives z 10.05 and picks that level.
            double z = box.Min.Z + 0.1;
            return levels.FindLastIndex(l => l.Elevation <= z);
        }

        /// <summary>
        /// Union of the members' model bounding boxes, built into a new box so element boxes are
        /// not changed; null when no member has one.
        /// </summary>
        private BoundingBoxXYZ Box(List<ElementId> ids)
        {
            BoundingBoxXYZ acc = null;
            foreach (var id in ids)
            {
                var b = Doc.GetElement(id)?.get_BoundingBox(null);
                if (b == null) continue;
                if (acc == null) acc = new BoundingBoxXYZ { Min = b.Min, Max = b.Max };
                else
                {
                    acc.Min = new XYZ(Math.Min(acc.Min.X, b.Min.X), Math.Min(acc.Min.Y, b.Min.Y), Math.Min(acc.Min.Z, b.Min.Z));
                    acc.Max = new XYZ(Math.Max(acc.Max.X, b.Max.X), Math.Max(acc.Max.Y, b.Max.Y), Math.Max(acc.Max.Z, b.Max.Z));
                }
            }
            return acc;
        }

        /// <summary>
        /// Wraps around, so zone 7 reuses Palette[1].
        /// </summary>
        public Color ZoneColor(int zone) => Palette[zone % Palette.Length];

        private void Paint()
        {
            // Without a solid fill pattern, units get empty overrides, the same as colors off.
            var fill = RevitHelpers.SolidFill(Doc)?.Id;
            foreach (var u in _units)
            {
                var ogs = new OverrideGraphicSettings();
                if (Colored && fill != null)
                {
                    var col = ZoneColor(u.Zone);
                    ogs.SetSurfaceForegroundPatternId(fill); ogs.SetSurfaceForegroundPatternColor(col);
                    ogs.SetCutForegroundPatternId(fill); ogs.SetCutForegroundPatternColor(col);
                }
                foreach (var id in u.Ids)
                    try { View.SetElementOverrides(id, ogs); } catch { }
            }
        }

        /// <summary>Вид на лист: масштаб подбирается под формат, слева легенда зон.</summary>
        public ViewSheet ToSheet()
        {
            // A view that cannot be added to a sheet returns the sheet already holding it; if no
            // such sheet is found, a new one is still created below.
            if (!Viewport.CanAddViewToSheet(Doc, ElementId.InvalidElementId, View.Id))
            {
                var sheetId = SheetOf(View);
                if (sheetId != null) return Doc.GetElement(sheetId) as ViewSheet;
            }
            using (var t = new Transaction(Doc, "Privavex: взрыв-схема на лист"))
            {
                t.Start(); RevitHelpers.Quiet(t);
                var tb = RevitHelpers.TitleBlocks(Doc).FirstOrDefault();
                string number = UniqueNumber("ВС-");
                var sheet = ViewSheet.Create(Doc, tb?.Id ?? ElementId.InvalidElementId);
                sheet.Name = "Взрыв-схема";
                sheet.SheetNumber = number;
                // Regeneration lets the new title block report a bounding box on the sheet.
                Doc.Regenerate();

                // Falls back to 420 x 297 mm in feet when the sheet has no title block with a box.
                double sw = 420 / 304.8, sh = 297 / 304.8;
                var org = XYZ.Zero;
                var tbEl = new FilteredElementCollector(Doc, sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).FirstElement();
                var box = tbEl?.get_BoundingBox(sheet);
                if (box != null) { org = box.Min; sw = box.Max.X - box.Min.X; sh = box.Max.Y - box.Min.Y; }
                // 60 mm on the left is reserved for the legend only when it will be drawn.
                double lw = Colored && Zones.Count > 0 ? 60 / 304.8 : 0;
                var center = new XYZ(org.X + lw + (sw - lw) / 2.0, org.Y + sh / 2.0 + 10 / 304.8, 0);
                var vp = Viewport.Create(Doc, sheet.Id, View.Id, center);
                // ограничиваем масштаб исходного вида: взрыв-схема не должна залезать на рамку
                double[] scales = { 10, 20, 25, 50, 75, 100, 150, 200, 250, 500, 1000 };
                for (int pass = 0; pass < 3; pass++)
                {
                    var o = vp.GetBoxOutline();
                    double dw = o.MaximumPoint.X - o.MinimumPoint.X, dh = o.MaximumPoint.Y - o.MinimumPoint.Y;
                    // Ratio of the viewport to 85% of the free width or 75% of the height,
                    // whichever is larger; values in (0.5, 1] are accepted as a fit.
                    double shrink = Math.Max(dw / ((sw - lw) * 0.85), dh / (sh * 0.75));
                    if (shrink <= 1 && shrink > 0.5) break;
                    double want = View.Scale * shrink;
                    // Takes the smallest listed scale at or above current scale times shrink;
                    // scale 100 with shrink 1.3 wants 130 and picks 150, and shrink 0.4 wants 40
                    // and picks 50.
                    double pick = scales.FirstOrDefault(s => s >= want); if (pick == 0) pick = scales.Last();
                    if ((int)pick == View.Scale) break;
                    // Changing the scale edits the source view itself; after regenerating, the
                    // viewport is recentered because its outline size changed.
                    View.Scale = (int)pick; Doc.Regenerate(); vp.SetBoxCenter(center);
                }

                // The legend starts 15 mm in from the left edge and 25 mm below the top.
                if (lw > 0) Legend(sheet, new XYZ(org.X + 15 / 304.8, org.Y + sh - 25 / 304.8, 0));

                t.Commit();
                return sheet;
            }
        }

        private void Legend(ViewSheet sheet, XYZ at)
        {
            var fill = RevitHelpers.SolidFill(Doc)?.Id;
            var region = new FilteredElementCollector(Doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().FirstOrDefault();
            var textType = Doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
            // Swatches are 6 mm squares on rows 10 mm apart, listed downward from the anchor
            // point.
            double c = 6 / 304.8, gap = 10 / 304.8;
            try { TextNote.Create(Doc, sheet.Id, at + new XYZ(0, gap, 0), "Зоны", textType); } catch { }
            for (int i = 0; i < Zones.Count; i++)
            {
                var p = at - new XYZ(0, i * gap, 0);
                try
                {
                    if (fill != null && region != null)
                    {
                        // One region type per zone number, reused if it exists and otherwise
                        // duplicated from the first type; its color is reset every time, so reruns
                        // follow the current palette.
                        string name = "Privavex · Зона " + (i + 1);
                        // фигура одна и та же, меняется только цвет штриховки
                        var frt = new FilteredElementCollector(Doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().FirstOrDefault(x => x.Name == name) ?? (FilledRegionType)region.Duplicate(name);
                        frt.ForegroundPatternId = fill; frt.ForegroundPatternColor = ZoneColor(i);
                        // Square hanging down and right from the row's top-left corner p.
                        var loop = CurveLoop.Create(new List<Curve>
                        {
                            Line.CreateBound(p, p + new XYZ(c, 0, 0)), Line.CreateBound(p + new XYZ(c, 0, 0), p + new XYZ(c, -c, 0)),
                            Line.CreateBound(p + new XYZ(c, -c, 0), p + new XYZ(0, -c, 0)), Line.CreateBound(p + new XYZ(0, -c, 0), p)
                        });
                        FilledRegion.Create(Doc, frt.Id, sheet.Id, new List<CurveLoop> { loop });
                    }
                    // Label sits 3 mm right of the swatch; any exception skips the rest of that
                    // row only.
                    TextNote.Create(Doc, sheet.Id, p + new XYZ(c + 3 / 304.8, 0, 0), (i + 1) + ". " + Zones[i], textType);
                }
                catch { }
            }
        }

        /// <summary>
        /// Sheet of the first viewport showing the view, or null if the view is on no sheet.
        /// </summary>
        private ElementId SheetOf(View view) =>
            new FilteredElementCollector(Doc).OfClass(typeof(Viewport)).Cast<Viewport>().FirstOrDefault(v => v.ViewId == view.Id)?.SheetId;

        /// <summary>
        /// Returns the smallest positive number not yet used with the prefix; with 1 and 2 taken,
        /// it returns 3.
        /// </summary>
        private string UniqueNumber(string prefix)
        {
            var taken = new HashSet<string>(new FilteredElementCollector(Doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Select(s => s.SheetNumber));
            int n = 1; while (taken.Contains(prefix + n)) n++;
            return prefix + n;
        }

        /// <summary>
        /// Displacement is null until creation succeeds; Dir is unscaled and multiplied by K, and
        /// Zone indexes Zones and the palette.
        /// </summary>
        private sealed class Unit
        {
            public List<ElementId> Ids;
            public XYZ Dir;
            public int Zone;
            public ElementId Displacement;
        }
    }
}
