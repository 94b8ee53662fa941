/*
 * Shared helpers for building a presentation board in a Revit document. Text types, line
 * subcategories and viewport types are found by fixed names or created, so repeated runs reuse
 * them instead of piling up copies. The helpers draw detail lines and text notes, hide clutter
 * categories, measure the building extent, duplicate and tune views, and fit viewports into sheet
 * cells by stepping through a fixed scale list. Most helpers swallow API exceptions and return
 * null, false or InvalidElementId, so callers must check results rather than catch. BoardItem,
 * BoardOptions and BoardResult carry the choices in and the outcome out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using PelvaLix.Tools;

namespace PelvaLix.Presentation
{
    /// <summary>
    /// Общие кирпичики модуля «Планшет»: текст/линии/сцена/окно/поиск.
    /// </summary>
    static class PodBoardKit
    {
        public static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

        /// <summary>
        /// Scale denominators in ascending order. Fit tries them first to last, so the first one
        /// that fits gives the largest drawing.
        /// </summary>
        public static readonly int[] Scales = { 25, 50, 75, 100, 150, 200, 300, 500, 750, 1000, 1500, 2000, 3000 };
        /// <summary>
        /// Very small scales that Fit appends only after the regular list, so a huge model still
        /// gets a scale instead of overflowing at 1:3000.
        /// </summary>
        static readonly int[] ScalesFar = { 5000, 8000, 12000, 20000, 30000, 50000 };

        /// <summary>
        /// Plain RGB values from 0 to 255, used for text types through Hex and ColorInt.
        /// </summary>
        public static readonly Color Ink = new Color(26, 26, 26), Grey = new Color(122, 110, 98),
            Rule = new Color(160, 148, 135), Brass = new Color(158, 117, 88);

        public static readonly string[] NorthKeys = { "Север", "North", "Север стены", "North Wall", "Север стекла", "North Glass" };

        public static readonly string[] ScaleBarKeys = { "Линейка", "линейка", "Scale Bar", "Цветная линейка", "Цветовая линейка" };

        // Не-архитектурное, что загромождает читаемость планов/разверток.
        public static readonly BuiltInCategory[] Clutter =
        {
            BuiltInCategory.OST_Planting, BuiltInCategory.OST_Topography, BuiltInCategory.OST_Site,
            BuiltInCategory.OST_Grids, BuiltInCategory.OST_Levels, BuiltInCategory.OST_Sections,
            BuiltInCategory.OST_CurtainGrids, BuiltInCategory.OST_RvtLinks, BuiltInCategory.OST_Cameras
        };

        // Категории, по которым считается габарит здания.
        public static readonly BuiltInCategory[] BuildingCats =
        {
            BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_Ceilings, BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_CurtainWallMullions, BuiltInCategory.OST_CurtainWallPanels,
            BuiltInCategory.OST_Ramps, BuiltInCategory.OST_Stairs, BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows
        };

        // ---------------- хелперы -----------------

        public static double Mm(double mm) => mm / 304.8;
        /// <summary>
        /// Revit stores lengths in feet internally and a foot is 304.8 mm, so Mm(2.5) is about
        /// 0.0082 ft and ToMm reverses it.
        /// </summary>
        public static double ToMm(double ft) => ft * 304.8;

        /// <summary>
        /// Compares the element's category id with the id of the built-in category. A null element
        /// or an element with no category gives false instead of throwing.
        /// </summary>
        public static bool IsCat(Element e, BuiltInCategory bic) => e?.Category != null && e.Category.Id.Equals(new ElementId(bic));

        /// Окну назначено живое окно Revit — иначе оно всплывает позади него.
        public static void Own(Window w, UIApplication app)
        {
            // Any failure is ignored, and the window then opens with its default owner and
            // placement.
            try { new System.Windows.Interop.WindowInteropHelper(w).Owner = app.MainWindowHandle; w.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
            catch { }
        }

        /// <summary>
        /// Returns true only when the parameter exists, is writable and the value's runtime type
        /// matches its StorageType. Passing int 1 to a Double parameter matches no case and returns
        /// false, which is why TextType passes 1d for the width scale.
        /// </summary>
        public static bool Set(Element e, BuiltInParameter bip, object value)
        {
            try
            {
                Parameter p = e?.get_Parameter(bip);
                if (p == null || p.IsReadOnly) return false;
                switch (value)
                {
                    case int i when p.StorageType == StorageType.Integer: return p.Set(i);
                    case double d when p.StorageType == StorageType.Double: return p.Set(d);
                    case string s when p.StorageType == StorageType.String: return p.Set(s);
                    case ElementId id when p.StorageType == StorageType.ElementId: return p.Set(id);
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Packs red into the low byte, which is the integer form LINE_COLOR expects. Brass
        /// (158,117,88) gives 158 + 117·256 + 88·65536 = 5797278.
        /// </summary>
        public static int ColorInt(Color c) => c.Red | (c.Green << 8) | (c.Blue << 16);
        /// <summary>
        /// Uppercase RRGGBB with two digits per channel, so each colour gets its own text type
        /// name.
        /// </summary>
        public static string Hex(Color c) => c.Red.ToString("X2") + c.Green.ToString("X2") + c.Blue.ToString("X2");

        // ---------------- текст/линии -----------------

        /// Один тип текста на пару «кегль+цвет» — не сотни копий в проекте.
        public static TextNoteType TextType(Document doc, double sizeMm, bool bold, Color color)
        {
            // The invariant culture keeps the name the same on any locale, so "2.5" never becomes
            // "2,5" and the lookup below still finds the type. Example: 2.5 mm, bold, Ink gives
            // "Privavex · Подача 2.5 мм ж 1A1A1A".
            string name = $"Privavex · Подача {sizeMm.ToString("0.#", CultureInfo.InvariantCulture)} мм" + (bold ? " ж" : "") + " " + Hex(color);
            // An exact name match means a type made on an earlier run is returned as it stands.
            // The settings below are applied only when the type is first created.
            var found = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>()
                .FirstOrDefault(t => t.Name == name);
            if (found != null) return found;
            // The new type is copied from whichever text type the collector yields first. Every
            // property that matters is then overwritten.
            var copy = (TextNoteType)new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().First().Duplicate(name);
            // Results of Set are not checked, so a parameter that cannot be set keeps the value
            // copied from the source type.
            Set(copy, BuiltInParameter.TEXT_SIZE, Mm(sizeMm));
            Set(copy, BuiltInParameter.TEXT_FONT, "Arial");
            Set(copy, BuiltInParameter.TEXT_STYLE_BOLD, bold ? 1 : 0);
            Set(copy, BuiltInParameter.TEXT_STYLE_ITALIC, 0);
            Set(copy, BuiltInParameter.TEXT_STYLE_UNDERLINE, 0);
            Set(copy, BuiltInParameter.TEXT_WIDTH_SCALE, 1d);
            Set(copy, BuiltInParameter.LINE_PEN, 1);
            Set(copy, BuiltInParameter.TEXT_BACKGROUND, 0);
            Set(copy, BuiltInParameter.LINE_COLOR, ColorInt(color));
            return copy;
        }

        /// Подкатегория линий с заданной толщиной и цветом (создаётся, если её нет).
        public static GraphicsStyle LineStyle(Document doc, string name, int weight, Color color)
        {
            try
            {
                // Subcategories of Lines are matched by exact name. An existing one keeps its own
                // colour and weight even if different ones are passed in.
                Category root = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
                Category found = null;
                foreach (Category c in root.SubCategories) { if (c.Name == name) { found = c; break; } }
                if (found == null)
                {
                    found = doc.Settings.Categories.NewSubcategory(root, name);
                    found.LineColor = color;
                    found.SetLineWeight(weight, GraphicsStyleType.Projection);
                }
                // Returns the projection style. Null from any failure lets Line2D keep the default
                // line style.
                return found.GetGraphicsStyle(GraphicsStyleType.Projection);
            }
            catch { return null; }
        }

        /// Детальная линия с заданным стилем линий.
        public static DetailCurve Line2D(Document doc, View v, XYZ a, XYZ b, GraphicsStyle gs)
        {
            try
            {
                // Линия короче двойного допуска для Revit не линия.
                if (a.DistanceTo(b) <= doc.Application.ShortCurveTolerance * 2d) return null;
                // Needs an open transaction. Any API failure returns null instead of a curve.
                var c = doc.Create.NewDetailCurve(v, Line.CreateBound(a, b));
                if (gs != null) try { c.LineStyle = gs; } catch { }
                return c;
            }
            catch { return null; }
        }

        public static TextNote Note(Document doc, View v, XYZ at, string text, TextNoteType type,
            HorizontalTextAlignment h = HorizontalTextAlignment.Left)
        {
            try
            {
                // Null or empty text creates nothing. With top alignment, the point `at` marks the
                // top edge of the note.
                if (string.IsNullOrEmpty(text)) return null;
                return TextNote.Create(doc, v.Id, at, text, new TextNoteOptions(type.Id)
                {
                    HorizontalAlignment = h,
                    VerticalAlignment = VerticalTextAlignment.Top
                });
            }
            catch { return null; }
        }

        /// Скрывает указанные категории там, где Revit вообще позволяет.
        /// Возвращает сколько категорий скрыто на самом виде.
        public static int Hide(Document doc, View v, IEnumerable<BuiltInCategory> cats)
        {
            // Counts only categories actually hidden. A category missing from the document or not
            // hideable in this view is skipped silently.
            int n = 0;
            foreach (BuiltInCategory c in cats)
            {
                try
                {
                    Category cat = Category.GetCategory(doc, c);
                    if (cat != null && v.CanCategoryBeHidden(cat.Id)) { v.SetCategoryHidden(cat.Id, true); n++; }
                }
                catch { }
            }
            return n;
        }

        public static BoundingBoxXYZ ModelBox(Document doc) => Kit.BuildingBox(doc, null);

        /// Габарит всех элементов категорий здания (без видовых элементов
        /// и без элементов с заведомо нереальными размерами).
        public static BoundingBoxXYZ ModelBoxAll(Document doc)
        {
            // Sentinel extremes so the first counted box sets all six values.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            int n = 0;
            foreach (Element e in new FilteredElementCollector(doc).WherePasses(new ElementMulticategoryFilter(BuildingCats)).WhereElementIsNotElementType())
            {
                // View-specific elements such as detail items belong to a single view, so they are
                // left out of the model extent.
                if (e.ViewSpecific) continue;
                var box = e.get_BoundingBox(null);
                if (box == null) continue;
                // Skips any box wider than 3000 ft (about 914 m) in X or Y or taller than 1500 ft,
                // so one far-flung element cannot blow up the extent.
                if (box.Max.X - box.Min.X > 3000 || box.Max.Y - box.Min.Y > 3000 || box.Max.Z - box.Min.Z > 1500) continue;
                minX = Math.Min(minX, box.Min.X); minY = Math.Min(minY, box.Min.Y); minZ = Math.Min(minZ, box.Min.Z);
                maxX = Math.Max(maxX, box.Max.X); maxY = Math.Max(maxY, box.Max.Y); maxZ = Math.Max(maxZ, box.Max.Z);
                n++;
            }
            // Null when nothing was counted or the plan extent is under 0.001 ft on either axis.
            if (n == 0 || maxX - minX < 1e-3 || maxY - minY < 1e-3) return null;
            // Height is forced to at least 1 ft. If every element lies at z = 10, Max.Z becomes
            // 11.
            return new BoundingBoxXYZ { Min = new XYZ(minX, minY, minZ), Max = new XYZ(maxX, maxY, Math.Max(maxZ, minZ + 1)) };
        }


        // ---------------- копия поэтажки -----------------

        /// Отвязывает вид от шаблона ДО свойств — чтобы значения не перезаписал шаблон.
        public static void Detach(View v)
        {
            // Only writes when a template is actually assigned, so views without one are left
            // untouched.
            try { if (v.ViewTemplateId != ElementId.InvalidElementId) v.ViewTemplateId = ElementId.InvalidElementId; }
            catch { }
        }

        public static void Fine(View v)
        {
            try { v.DetailLevel = ViewDetailLevel.Fine; } catch { }
        }

        public static void Display(View v, DisplayStyle ds)
        {
            try { v.DisplayStyle = ds; } catch { }
        }

        public static bool Shadows(View v, bool on, int intensity = 50)
        {
            bool r = Kit.Shadows(v, on);
            // Intensity is clamped to 1..100, so 0 becomes 1 and 150 becomes 100. The returned
            // value reflects only Kit.Shadows, not whether these two settings took.
            if (on) { try { v.ShadowIntensity = Math.Max(1, Math.Min(100, intensity)); } catch { } try { v.SunlightIntensity = 80; } catch { } }
            return r;
        }

        /// Выключает эскизные линии вида.
        public static void NoSketchy(View v)
        {
            try
            {
                ViewDisplaySketchyLines s = v.GetSketchyLines();
                // Writes back only when sketchy lines are on, so a view already without them is
                // not modified.
                if (s != null && s.EnableSketchyLines) { s.EnableSketchyLines = false; v.SetSketchyLines(s); }
            }
            catch { }
        }

        /// Включает силуэтные кромки заданным стилем — только на 3D-видах.
        public static void Silhouettes(View v, GraphicsStyle gs)
        {
            // A null style or any non-3D view returns quietly with nothing changed.
            if (gs == null || !(v is View3D)) return;
            try { var m = v.GetViewDisplayModel(); m.EnableSilhouettes = true; m.SilhouetteEdgesGStyleId = gs.Id; v.SetViewDisplayModel(m); }
            catch { }
        }

        public static View Duplicate(Document doc, View src, string name, bool detailing = true)
        {
            if (src == null) return null;
            // Copies with detailing when asked and allowed, and otherwise falls back to a plain
            // duplicate. Null comes back when even that is not allowed.
            var opt = detailing && src.CanViewBeDuplicated(ViewDuplicateOption.WithDetailing) ? ViewDuplicateOption.WithDetailing : ViewDuplicateOption.Duplicate;
            if (!src.CanViewBeDuplicated(opt)) return null;
            var v = doc.GetElement(src.Duplicate(opt)) as View;
            if (v == null) return null;
            // UniqueViewName: имя со скобками Revit отвергает.
            try { v.Name = RevitHelpers.UniqueViewName(doc, Clean(name)); } catch { }
            // Displacements are copied only when both the source and the copy are 3D views.
            if (src is View3D f && v is View3D t) CopyDisplacements(doc, f, t);
            return v;
        }

        /// Убирает из имени вида символы, которые Revit не принимает.
        public static string Clean(string name)
        {
            // Each listed character becomes a space. Runs of whitespace then collapse and the ends
            // are trimmed, so "План: 1 [эт]" becomes "План 1 эт".
            const string bad = "{}[]|;<>?`~:\\";
            foreach (char c in bad) name = name.Replace(c, ' ');
            return System.Text.RegularExpressions.Regex.Replace(name, @"\s{2,}", " ").Trim();
        }

        /// Копия вида не несёт смещений элементов — переносим их: родители раньше детей.
        public static void CopyDisplacements(Document doc, View3D from, View3D to)
        {
            try
            {
                // A target that already has any displacement is left alone, so sets are not
                // created twice.
                if (DisplacementElement.GetDisplacementElementIds(to).Count > 0) return;
                var displacements = DisplacementElement.GetDisplacementElementIds(from)
                    .Select(id => doc.GetElement(id) as DisplacementElement).Where(d => d != null).ToList();
                if (displacements.Count == 0) return;
                var made = new Dictionary<ElementId, DisplacementElement>();
                // Each pass creates only sets whose parent already exists, so list order does not
                // matter. With list [child, parent], pass 0 creates the parent and pass 1 the
                // child. Chains deeper than 8 stay uncopied.
                for (int pass = 0; pass < 8 && made.Count < displacements.Count; pass++)
                    foreach (DisplacementElement d in displacements)
                    {
                        if (made.ContainsKey(d.Id)) continue;
                        DisplacementElement parent = null;
                        // A failed creation is stored as null so it is not retried. Its children
                        // then find that null entry and are created with no parent.
                        if (d.ParentId != null && d.ParentId != ElementId.InvalidElementId && !made.TryGetValue(d.ParentId, out parent)) continue;
                        try { made[d.Id] = DisplacementElement.Create(doc, d.GetDisplacedElementIds(), d.GetRelativeDisplacement(), to, parent); }
                        catch { made[d.Id] = null; }
                    }
                // Переопределения графики смещённых элементов тоже переносим.
                foreach (ElementId id in DisplacementElement.GetDisplacedElementIds(from))
                    try { to.SetElementOverrides(id, from.GetElementOverrides(id)); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Picks a viewport type without a title in this order: the type with the fixed name, then
        /// any valid type whose show-title flag is 0, then a copy of the viewport's current type
        /// with the title turned off. InvalidElementId is returned on failure.
        /// </summary>
        public static ElementId NoTitleType(Document doc, Viewport vp)
        {
            try
            {
                var types = vp.GetValidTypes().Select(id => doc.GetElement(id) as ElementType).Where(t => t != null).ToList();
                var found = types.FirstOrDefault(x => x.Name == "Privavex · Подача без заголовка")
                         ?? types.FirstOrDefault(x => x.get_Parameter(BuiltInParameter.VIEWPORT_ATTR_SHOW_TITLE)?.AsInteger() == 0);
                var t = found ?? (doc.GetElement(vp.GetTypeId()) as ElementType)?.Duplicate("Privavex · Подача без заголовка");
                if (found == null && t != null) Set(t, BuiltInParameter.VIEWPORT_ATTR_SHOW_TITLE, 0);
                return t?.Id ?? ElementId.InvalidElementId;
            }
            catch { return ElementId.InvalidElementId; }
        }

        /// Масштаб подбирается по фактическому габариту видового экрана так,
        /// чтобы он вписался в ячейку; затем видовой экран центрируется в ячейке.
        public static void Fit(Document doc, Viewport vp, View v, BoardRect cell)
        {
            // Чертёжные виды, легенды и перспектива не фитируются.
            bool fit = v.ViewType != ViewType.DraftingView && v.ViewType != ViewType.Legend
                    && !((v as View3D)?.IsPerspective ?? false);
            // The regular and far scales in one ascending list.
            var scales = Scales.Concat(ScalesFar).ToArray();
            for (int pass = 0; pass < 4 && fit; pass++)
            {
                // Regenerates so the outline reflects the scale set in the previous pass.
                doc.Regenerate();
                var box = BoardRect.Of(vp.GetBoxOutline());
                if (box.W < 1e-6 || box.H < 1e-6) break;
                int cur = v.Scale;
                // Example: a 0.5 × 0.3 ft outline at 1:100 is 50 × 30 ft of model. In a 2 × 1.5 ft
                // cell, 1:25 needs 2.0 ft > 1.94 (97 %), but 1:50 needs 1.0 × 0.6 and is picked.
                double mw = box.W * cur, mh = box.H * cur; // габарит модели в футах «листа»
                int pick = scales.FirstOrDefault(c => mw / c <= cell.W * 0.97 && mh / c <= cell.H * 0.97);
                // When nothing fits, the smallest scale, 1:50000, is used.
                if (pick == 0) pick = scales.Last();
                // Stops once the pick equals the current scale. Otherwise it re-measures, for at
                // most 4 passes, and setting a scale that fails also ends the loop.
                if (pick == cur) break;
                try { v.Scale = pick; } catch { break; }
            }
            doc.Regenerate();
            // Размещаем последним — смена масштаба иначе сдвигает ВП.
            try { vp.SetBoxCenter(new XYZ(cell.CX, cell.CY, 0)); } catch { }
        }

        /// Символ условного обозначения (а если не только для листа — ещё и элемента узла)
        /// по ключевым словам; условные обозначения идут первыми.
        public static FamilySymbol FindSymbol(Document doc, string[] keys, bool sheetOnly)
        {
            // Matches keys against "FamilyName Name". The OrderBy is stable, so within each
            // category the collector's order decides, and null is returned when nothing matches.
            return new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(s => IsCat(s, BuiltInCategory.OST_GenericAnnotation)
                         || (!sheetOnly && IsCat(s, BuiltInCategory.OST_DetailComponents)))
                .Where(s => RevitHelpers.Has((s.FamilyName ?? "") + " " + s.Name, keys))
                .OrderBy(s => IsCat(s, BuiltInCategory.OST_GenericAnnotation) ? 0 : 1).FirstOrDefault();
        }

        // ---------------- наши виды/листы -----------------

        public static bool IsOurs(View v) => v.Name.StartsWith("Подача", StringComparison.OrdinalIgnoreCase)
            || v.Name.StartsWith("Privavex · Подача", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A dependent view has a primary view. Any exception is read as not dependent.
        /// </summary>
        public static bool IsDependent(View v) { try { return v.GetPrimaryViewId() != ElementId.InvalidElementId; } catch { return false; } }

        /// <summary>
        /// Sheet numbers already in use are compared without regard to case.
        /// </summary>
        public static string UniqueSheetNumber(Document doc, string prefix)
        {
            var busy = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Select(s => s.SheetNumber), StringComparer.OrdinalIgnoreCase);
            // "00" gives prefix01..prefix99 and then prefix100..prefix999. Only when all are taken
            // does the clock tick count become the suffix.
            for (int i = 1; i < 1000; i++) { string n = prefix + i.ToString("00"); if (!busy.Contains(n)) return n; }
            return prefix + DateTime.Now.Ticks;
        }

        public static void Open(UIDocument uidoc, View view)
        {
            if (uidoc == null || view == null) return;
            // Setting ActiveView can throw in some states. RequestViewChange instead asks Revit to
            // switch views later.
            try { uidoc.ActiveView = view; }
            catch
            {
                try { uidoc.RequestViewChange(view); }
                catch { }
            }
        }

        public static string ProjectName(Document doc)
        {
            string p = "";
            // A missing or failing project name leaves an empty string, which triggers the
            // fallback below.
            try { p = doc.ProjectInformation?.Name?.Trim() ?? ""; } catch { }
            // Шаблонное значение — не название объекта. Берём имя файла.
            if (p.Length == 0 || RevitHelpers.Has(p, new[] { "Project Name", "Название проекта", "Имя проекта" }))
                p = Path.GetFileNameWithoutExtension(doc.Title ?? "Проект");
            // The final fallback covers a title that yields an empty file name.
            return string.IsNullOrWhiteSpace(p) ? "Проект" : p;
        }

        // ---------------- дерево «Помещения · параметры» -----------------

        public static string RoomName(Room r)
            => (r.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? "").Trim();

        /// <summary>
        /// Rooms with zero area or no location point are left out. The rest are ordered by level
        /// elevation, with rooms on no level counted as 0, then by number through NaturalComparer.
        /// </summary>
        public static List<Room> Rooms(Document doc)
            => new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType()
                .OfType<Room>().Where(r => r.Area > 1e-6 && r.Location != null)
                .OrderBy(r => r.Level?.Elevation ?? 0).ThenBy(r => r.Number ?? "", new NaturalComparer()).ToList();

        /// <summary>
        /// The result never exceeds max characters including the ellipsis: "Гостиная комната" with
        /// max 8 gives "Гостина…". With max 1 or less, one character plus the ellipsis is still
        /// kept.
        /// </summary>
        public static string Trunc(string s, int max) => s == null ? "" : s.Length <= max ? s : s.Substring(0, Math.Max(1, max - 1)).TrimEnd() + "…";
    }

    /// <summary>
    /// One selectable entry on the board. Source defaults to InvalidElementId for entries not tied
    /// to an element.
    /// </summary>
    sealed class BoardItem
    {
        public BoardKind Kind;
        public string Label;
        public bool On;
        public ElementId Source = ElementId.InvalidElementId;
        public bool Enabled = true;
    }

    /// <summary>
    /// The user's choices for a board, defaulting to A1 format and realistic display.
    /// </summary>
    sealed class BoardOptions
    {
        public bool TitleBlock;
        public List<BoardItem> Items = new List<BoardItem>();
        public string Format = "A1";
        public string Title = "", Subtitle = "";
        public bool Realistic = true;
    }

    /// <summary>
    /// What a board run produced: the sheet, the view count, lists of names made and skipped, and
    /// flags for optional placements.
    /// </summary>
    sealed class BoardResult
    {
        public ViewSheet Sheet;
        public int Views;
        public List<string> Made = new List<string>();
        public List<string> Skipped = new List<string>();
        public bool NorthPlaced, ScaleBarPlaced, ShadowsToggled;
    }
}
