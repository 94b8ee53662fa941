/*
 * Helpers that build Revit presentation sheets. They format Russian dates and counts, find or
 * create named text types and a thin line subcategory, draw text notes, lines, rectangles and
 * arrows, lay out a sheet and prepare 3D views. Layout runs in a fixed chain: Content gives the
 * usable box and its scale S, Header draws from the box top and returns the Y under its rule, Grid
 * takes that Y as its top and splits the rest into cells, and PlaceFit drops images into those
 * cells. TextType and Thin look up by name before creating anything, so repeated calls reuse the
 * same elements. Any method that changes the document needs an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelvaLix.Tools;

namespace PelvaLix.Presentation
{
    internal static class SeriesKit
    {
        /// <summary>
        /// Same culture object as RevitHelpers.Ru; used for uppercasing in Cap and for the decimal
        /// format in text type names.
        /// </summary>
        public static readonly System.Globalization.CultureInfo Ru = RevitHelpers.Ru;

        /// <summary>
        /// Genitive month names, indexed by month minus one in DayMonth.
        /// </summary>
        static readonly string[] MonthsGen =
        {
            "января", "февраля", "марта", "апреля", "мая", "июня",
            "июля", "августа", "сентября", "октября", "ноября", "декабря"
        };
        /// <summary>
        /// Only instances of these categories count toward ModelExtentsAll.
        /// </summary>
        static readonly BuiltInCategory[] ModelCats =
        {
            BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_Ceilings, BuiltInCategory.OST_Stairs, BuiltInCategory.OST_Doors,
            BuiltInCategory.OST_Windows, BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_Furniture,
            BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_Casework,
        };

        /// <summary>
        /// d.Month runs from 1 to 12, so month 3 reads index 2 of MonthsGen.
        /// </summary>
        public static string DayMonth(DateTime d) => $"{d.Day} {MonthsGen[d.Month - 1]}";

        /// <summary>
        /// Returns the number followed by one of three word forms. Worked cases: 21 gives a=21,
        /// b=1, so one; 12 falls in 11..19, so many; 103 gives a=3, so few; 0 and 25 give many. The
        /// form is chosen from the absolute value, but the sign is still printed.
        /// </summary>
        public static string Plural(int n, string one, string few, string many)
        {
            int a = Math.Abs(n) % 100, b = a % 10;
            return $"{n} {(a > 10 && a < 20 ? many : b == 1 ? one : b is >= 2 and <= 4 ? few : many)}";
        }

        /// <summary>
        /// Only the first character is uppercased, using Ru rules; null and empty input come back
        /// unchanged.
        /// </summary>
        public static string Cap(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0], Ru) + s.Substring(1);

        public static string ViewName(string s)
        {
            // Each listed character becomes a space rather than being removed, so words on either
            // side stay apart.
            foreach (char c in "\\:{}[]|;<>?`~") s = s.Replace(c, ' ');
            // Each non-overlapping pair of spaces becomes one space, then the ends are trimmed.
            return s.Replace("  ", " ").Trim();
        }

        /// <summary>
        /// Makes Revit's main window the owner of the WPF window and centres the window over it.
        /// Any failure is swallowed, and the window then opens unowned.
        /// </summary>
        public static void Own(System.Windows.Window w, UIApplication app)
        {
            try
            {
                new System.Windows.Interop.WindowInteropHelper(w).Owner = app.MainWindowHandle;
                w.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            }
            catch { }
        }

        public static string ProjectName(Document doc)
        {
            string name = null;
            try { name = doc.ProjectInformation?.Name; } catch { }
            // A blank name, or one still equal to the Russian or English default text, counts as
            // unset, so the document title's file name without extension is used.
            if (string.IsNullOrWhiteSpace(name) || name == "Название проекта" || name == "Project Name")
                name = Path.GetFileNameWithoutExtension(doc.Title);
            return name;
        }

        /// <summary>
        /// Writes a built-in parameter only when it exists and is writable. Only int, double and
        /// string values are handled; other types do nothing, and exceptions from Set are
        /// swallowed.
        /// </summary>
        public static void SetP(Element e, BuiltInParameter bip, object value)
        {
            try
            {
                Parameter p = e?.get_Parameter(bip);
                if (p == null || p.IsReadOnly) return;
                if (value is int i) p.Set(i);
                else if (value is double d) p.Set(d);
                else if (value is string s) p.Set(s);
            }
            catch { }
        }

        public static ElementId TextType(Document doc, double mm, bool bold, bool gray = false)
        {
            // Size is rounded to the nearest half millimetre with a 1.5 minimum: 3.3 becomes 6.6,
            // rounds to 7, giving 3.5; 1.2 becomes 1.5. Math.Round uses banker's rounding, so 3.25
            // becomes 6.5, rounds to 6, giving 3.0.
            mm = Math.Max(1.5, Math.Round(mm * 2) / 2);
            // The name encodes size, bold and gray, so a later call with the same rounded
            // arguments finds the type made earlier instead of duplicating it again.
            string name = "Подача · " + mm.ToString("0.#", Ru) + " мм" + (bold ? " полужирный" : "") + (gray ? " серый" : "");
            var existing = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>()
                .FirstOrDefault(t => t.Name == name);
            if (existing != null) return existing.Id;
            // If the default text type id does not resolve, the first TextNoteType is used; First
            // throws if the document has none.
            var basic = (doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)) as TextNoteType)
                     ?? new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().First();
            var t = (TextNoteType)basic.Duplicate(name);
            SetP(t, BuiltInParameter.TEXT_SIZE, Kit.Mm(mm));
            SetP(t, BuiltInParameter.TEXT_STYLE_BOLD, bold ? 1 : 0);
            SetP(t, BuiltInParameter.TEXT_STYLE_ITALIC, 0);
            SetP(t, BuiltInParameter.TEXT_STYLE_UNDERLINE, 0);
            SetP(t, BuiltInParameter.TEXT_BACKGROUND, 1);
            SetP(t, BuiltInParameter.TEXT_SHOW_BORDER, 0);
            SetP(t, BuiltInParameter.TEXT_WIDTH_SCALE, 1.0);
            // The gray flag picks between two fixed colour values; every other style setting is
            // identical across the variants.
            SetP(t, BuiltInParameter.LINE_COLOR, gray ? 0x6E6E6E : 0x1F1D1D);
            return t.Id;
        }

        /// <summary>
        /// Blank text returns null and creates nothing. Vertical alignment is Top, so `at` marks
        /// the top edge of the note.
        /// </summary>
        public static TextNote Note(Document doc, View view, XYZ at, double widthFt, string text,
                                    ElementId type, HorizontalTextAlignment align = HorizontalTextAlignment.Left)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var opts = new TextNoteOptions(type) { HorizontalAlignment = align, VerticalAlignment = VerticalTextAlignment.Top };
            if (widthFt > 0)
            {
                try
                {
                    // The requested width is clamped to the range the type allows. If that query
                    // or the wrapped create throws, the unwrapped create below is used instead.
                    double min = TextElement.GetMinimumAllowedWidth(doc, type);
                    double max = TextElement.GetMaximumAllowedWidth(doc, type);
                    return TextNote.Create(doc, view.Id, at, Math.Max(min, Math.Min(max, widthFt)), text, opts);
                }
                catch { }
            }
            return TextNote.Create(doc, view.Id, at, text, opts);
        }

        /// <summary>
        /// Finds or creates the named subcategory under Lines. Colour and weight are set only when
        /// it is first created, so later edits to it are kept. Returns null on failure, and DLine
        /// accepts null as "default style".
        /// </summary>
        public static GraphicsStyle Thin(Document doc)
        {
            try
            {
                var parent = doc.Settings.Categories[BuiltInCategory.OST_Lines];
                var cat = parent.SubCategories.Cast<Category>().FirstOrDefault(c => c.Name == "Подача · тонкая линия");
                if (cat == null)
                {
                    cat = doc.Settings.Categories.NewSubcategory(parent, "Подача · тонкая линия");
                    try { cat.LineColor = new Autodesk.Revit.DB.Color(0x46, 0x46, 0x4A); } catch { }
                    try { cat.SetLineWeight(1, GraphicsStyleType.Projection); } catch { }
                }
                return cat.GetGraphicsStyle(GraphicsStyleType.Projection);
            }
            catch { return null; }
        }

        public static DetailCurve DLine(Document doc, View view, XYZ a, XYZ b, GraphicsStyle gs)
        {
            // Segments shorter than twice the short curve tolerance are skipped and return null,
            // as do segments whose creation throws. A failed style assignment still keeps the
            // curve.
            if (a.DistanceTo(b) < doc.Application.ShortCurveTolerance * 2) return null;
            try
            {
                var c = doc.Create.NewDetailCurve(view, Line.CreateBound(a, b));
                if (gs != null) { try { c.LineStyle = gs; } catch { } }
                return c;
            }
            catch { return null; }
        }

        public static void Rect(Document doc, View view, double x0, double y0, double x1, double y1,
                                GraphicsStyle gs)
        {
            // Four separate segments go bottom, right, top, left; a side too short to draw is
            // skipped on its own without affecting the others.
            DLine(doc, view, new XYZ(x0, y0, 0), new XYZ(x1, y0, 0), gs);
            DLine(doc, view, new XYZ(x1, y0, 0), new XYZ(x1, y1, 0), gs);
            DLine(doc, view, new XYZ(x1, y1, 0), new XYZ(x0, y1, 0), gs);
            DLine(doc, view, new XYZ(x0, y1, 0), new XYZ(x0, y0, 0), gs);
        }

        public static void Arrow(Document doc, View view, XYZ a, XYZ b, double head, GraphicsStyle gs)
        {
            XYZ d = (b - a);
            // No arrow at all, shaft included, when the shaft is shorter than 1.5 head lengths.
            if (d.GetLength() < head * 1.5) return;
            d = d.Normalize();
            // Perpendicular to the shaft in the XY plane; any Z component of the direction is
            // ignored here.
            var p = new XYZ(-d.Y, d.X, 0);
            DLine(doc, view, a, b, gs);
            // Each barb ends one head length back along the shaft and 0.42 head sideways. For
            // a=(0,0), b=(10,0), head=1 the barbs reach (9,0.42) and (9,-0.42).
            DLine(doc, view, b, b - d * head + p * (head * 0.42), gs);
            DLine(doc, view, b, b - d * head - p * (head * 0.42), gs);
        }

        public static ViewSheet NewSheet(Document doc, string name) => Kit.NewSheet(doc, name, false, true);

        // Inner content area of the sheet (in feet): the zone a building may occupy.
        public static SeriesBox Content(Document doc, ViewSheet sheet)
        {
            var (fw, fh, org) = Kit.SheetArea(doc, sheet);
            // Schedules already on the sheet change every margin.
            bool schedules = new FilteredElementCollector(doc, sheet.Id)
                .OfCategory(BuiltInCategory.OST_ScheduleGraphics)
                .WhereElementIsNotElementType().GetElementCount() > 0;
            // Margins in mm: with schedules left 25, right 10, bottom 12, top 45 (62 if the sheet
            // height is 250 mm or more); without schedules 20 on every side.
            double sL = schedules ? 25d : 20d;
            double sR = schedules ? 10d : 20d;
            double sB = schedules ? 12d : 20d;
            double sT = schedules ? (Kit.ToMm(fh) < 250d ? 45d : 62d) : 20d;
            var box = new SeriesBox
            {
                X0 = org.X + Kit.Mm(sL), Y0 = org.Y + Kit.Mm(sB),
                W = fw - Kit.Mm(sL + sR), H = fh - Kit.Mm(sB + sT)
            };
            // Example: a 395 mm content width gives 0.5; 1200 mm gives 1.52, clamped to 1.25.
            box.S = Math.Max(0.45, Math.Min(1.25, Kit.ToMm(box.W) / 790.0)); // scale factor relative to A1
            return box;
        }

        // Draws the title + subtitle + rule at the top; returns the Y below the rule.
        public static double Header(Document doc, ViewSheet sheet, SeriesBox box, string title,
                                    string subtitle, GraphicsStyle gs)
        {
            double s = box.S;
            // Title is bold at 10·S mm and the subtitle gray at 3.5·S mm, both starting at the box
            // top and as wide as the box.
            double titleMm = 10 * s, subMm = 3.5 * s;
            double y = box.Y0 + box.H;
            Note(doc, sheet, new XYZ(box.X0, y, 0), box.W, title, TextType(doc, titleMm, true));
            y -= Kit.Mm(titleMm * 1.65);
            if (!string.IsNullOrWhiteSpace(subtitle))
            {
                Note(doc, sheet, new XYZ(box.X0, y, 0), box.W, subtitle, TextType(doc, subMm, false, true));
                y -= Kit.Mm(subMm * 1.9);
            }
            y -= Kit.Mm(2.5 * s);
            DLine(doc, sheet, new XYZ(box.X0, y, 0), new XYZ(box.X0 + box.W, y, 0), gs);
            // With S=1 and a subtitle, the returned Y lies 16.5 + 6.65 + 2.5 + 9 = 34.65 mm below
            // the box top.
            return y - Kit.Mm(9 * s);
        }

        // Cell placement: the largest grid (of N boxes) that fits the content area at the box aspect.
        public static List<SeriesCell> Grid(SeriesBox box, double top, int n, double aspect,
                                            double topBand, double bottomBand, double gapX, double gapY,
                                            int forcedCols = 0)
        {
            // Tries each column count from 1 to n, or only forcedCols. The cell width is limited
            // both by the area width and by the height left after bands, divided by aspect (height
            // over width). The widest cell wins, and a 0.01% threshold lets fewer columns keep a
            // tie. Example: n=4 in a 400×300 area with aspect 0.75 and no gaps or bands gives 100,
            // 200, 133 and 100, so 2 columns win. A forcedCols above n never matches, which leaves
            // one column.
            double areaW = box.W, areaH = top - box.Y0;
            int bestCols = 1; double bestW = 0;
            for (int cols = 1; cols <= n; cols++)
            {
                if (forcedCols > 0 && cols != forcedCols) continue;
                int rows = (n + cols - 1) / cols;
                double byW = (areaW - gapX * (cols - 1)) / cols;
                double byH = ((areaH - gapY * (rows - 1)) / rows - topBand - bottomBand) / aspect;
                double c = Math.Min(byW, byH);
                if (c > bestW * 1.0001) { bestW = c; bestCols = cols; }
            }
            // Cells are at least 20 mm wide even if the grid then spills past the area.
            double cellW = Math.Max(bestW, Kit.Mm(20));
            int colsN = bestCols, rowsN = (n + colsN - 1) / colsN;
            double imgH = cellW * aspect;
            double rowH = topBand + imgH + bottomBand;
            double used = rowsN * rowH + (rowsN - 1) * gapY;
            // The block of rows is centred vertically in the free height; if it is taller than
            // that height it starts at the top.
            double y0 = top - Math.Max(0, (areaH - used) / 2);
            var cells = new List<SeriesCell>();
            for (int k = 0; k < n; k++)
            {
                int row = k / colsN, col = k % colsN;
                // The last row may hold fewer cells, and each row is centred horizontally on its
                // own width.
                int inRow = Math.Min(colsN, n - row * colsN);
                double rowW = inRow * cellW + (inRow - 1) * gapX;
                double startX = box.X0 + (areaW - rowW) / 2;
                double cellTop = y0 - row * (rowH + gapY);
                cells.Add(new SeriesCell
                {
                    Cx = startX + col * (cellW + gapX) + cellW / 2,
                    CellTop = cellTop,
                    ImgTop = cellTop - topBand,
                    W = cellW, H = imgH, Col = col, InRow = inRow
                });
            }
            return cells;
        }

        // Places a PNG inside a box preserving its real aspect ratio (no letterboxing, no stretching).
        public static (double w, double h) PlaceFit(Document doc, View view, string png, XYZ center,
                                                    double boxW, double boxH)
        {
            // Aspect is height over width from the PNG size. If the size can't be read, the box's
            // own aspect is used so the image fills the box. Example: a 200×200 PNG in a 100×50
            // box is placed 50 wide.
            var (pw, ph) = PodGif.PngSize(png);
            double ar = pw > 0 && ph > 0 ? (double)ph / pw : boxH / boxW;
            double w = boxW;
            if (w * ar > boxH) w = boxH / ar;
            Kit.PlaceImage(doc, view, png, center, w);
            return (w, w * ar);
        }

        public static double Aspect(string png, double fallback)
        {
            var (pw, ph) = PodGif.PngSize(png);
            // Height over width, or the fallback when the PNG size reads as zero.
            return pw > 0 && ph > 0 ? (double)ph / pw : fallback;
        }

        // Bounding box of the building.
        public static BoundingBoxXYZ ModelExtents(Document doc) => Kit.BuildingBox(doc, null);

        // Union bounding box of the model categories, skipping oversized elements.
        public static BoundingBoxXYZ ModelExtentsAll(Document doc)
        {
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            int n = 0;
            var filter = new ElementMulticategoryFilter(ModelCats.ToList());
            foreach (Element e in new FilteredElementCollector(doc).WherePasses(filter).WhereElementIsNotElementType())
            {
                BoundingBoxXYZ b = null;
                try { b = e.get_BoundingBox(null); } catch { }
                // Elements with no bounding box, or spanning more than 30000 in X or Y, are left
                // out; Z span is not checked. A result of null means no element qualified.
                if (b == null || b.Max.X - b.Min.X > 30000 || b.Max.Y - b.Min.Y > 30000) continue;
                minX = Math.Min(minX, b.Min.X); minY = Math.Min(minY, b.Min.Y); minZ = Math.Min(minZ, b.Min.Z);
                maxX = Math.Max(maxX, b.Max.X); maxY = Math.Max(maxY, b.Max.Y); maxZ = Math.Max(maxZ, b.Max.Z);
                n++;
            }
            if (n == 0) return null;
            return new BoundingBoxXYZ { Min = new XYZ(minX, minY, minZ), Max = new XYZ(maxX, maxY, maxZ) };
        }

        // Resets a 3D view for clean shots: no template, given style, no section box, annotations hidden.
        public static void Clean3D(Document doc, View3D v, DisplayStyle style, bool shadows = false)
        {
            // The template is cleared first so it does not govern the settings made after it. Each
            // setting has its own try, so one refusal doesn't stop the rest.
            try { v.ViewTemplateId = ElementId.InvalidElementId; } catch { }
            try { v.DisplayStyle = style; } catch { }
            try { if (v.IsSectionBoxActive) v.IsSectionBoxActive = false; } catch { }
            try { v.DetailLevel = ViewDetailLevel.Medium; } catch { }
            foreach (Category c in doc.Settings.Categories)
            {
                // Hides every annotation category the view allows to be hidden.
                try { if (c.CategoryType == CategoryType.Annotation && v.CanCategoryBeHidden(c.Id)) v.SetCategoryHidden(c.Id, true); } catch { }
            }
            Kit.Shadows(v, shadows);
            try { v.CropBoxVisible = false; } catch { }
        }

        // Orients `v` so its view direction is `forward`, eye pulled back from the model centre.
        public static void Orient(View3D v, XYZ forward, BoundingBoxXYZ bb)
        {
            forward = forward.Normalize();
            XYZ up;
            // Up is the world Z projected perpendicular to forward. For forward=(1,0,0) this gives
            // (0,0,1). For a nearly vertical view that projection vanishes, so Y is used instead.
            if (Math.Abs(forward.Z) > 0.999) up = XYZ.BasisY;
            else up = forward.CrossProduct(XYZ.BasisZ).Normalize().CrossProduct(forward).Normalize();
            XYZ ctr = bb != null ? (bb.Min + bb.Max) / 2 : XYZ.Zero;
            // The eye sits 1.5 box diagonals plus 30 back from the box centre, or 100 from the
            // origin when there is no box.
            double dist = bb != null ? bb.Min.DistanceTo(bb.Max) * 1.5 + 30 : 100;
            if (v.IsLocked) { try { v.Unlock(); } catch { } }
            v.SetOrientation(new ViewOrientation3D(ctr - forward * dist, up, forward));
        }

        // Grows the crop box to contain the given WORLD box with a margin, translated into the
        // view's own coordinate space. `growOnly` keeps the current crop inside the box, so several
        // photos share one crop. Returns false when nothing is to change.
        public static bool FitCrop(View3D v, BoundingBoxXYZ world, double margin, double aspect,
                                   bool growOnly, bool apply)
        {
            BoundingBoxXYZ cb = v.CropBox;
            if (cb == null || world == null) return false;
            // Crop box limits are stored in the crop box's own coordinates, so all eight world
            // corners are mapped through the inverse transform; mapping only Min and Max would
            // miss corners once the view is rotated.
            Transform inv = cb.Transform.Inverse;
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            for (int i = 0; i < 8; i++)
            {
                var c = new XYZ(((i & 1) == 0 ? world.Min.X : world.Max.X),
                                ((i & 2) == 0 ? world.Min.Y : world.Max.Y),
                                ((i & 4) == 0 ? world.Min.Z : world.Max.Z));
                XYZ p = inv.OfPoint(c);
                minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y); minZ = Math.Min(minZ, p.Z);
                maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y); maxZ = Math.Max(maxZ, p.Z);
            }
            // Padding is relative to the larger extent: a margin of 0.05 on 200×100 adds 10 on
            // each side.
            double pad = Math.Max(maxX - minX, maxY - minY) * margin;
            minX -= pad; maxX += pad; minY -= pad; maxY += pad;
            // When growing only, the result is united with the current crop so earlier photos stay
            // inside it.
            if (growOnly && v.CropBoxActive)
            {
                minX = Math.Min(minX, cb.Min.X); minY = Math.Min(minY, cb.Min.Y);
                maxX = Math.Max(maxX, cb.Max.X); maxY = Math.Max(maxY, cb.Max.Y);
            }
            double w = maxX - minX, h = maxY - minY;
            if (w <= 1e-6 || h <= 1e-6) return false;
            // Here aspect is width over height, unlike Grid and Aspect. Example: 100×100 at aspect
            // 1.5 adds 25 to each side in X.
            if (w / h < aspect) { double add = (h * aspect - w) / 2; minX -= add; maxX += add; }
            else                { double add = (w / aspect - h) / 2; minY -= add; maxY += add; }
            // Limits within 0.01 of the active crop count as unchanged. With apply false, the
            // caller only learns whether a change would happen.
            if (v.CropBoxActive && Math.Abs(minX - cb.Min.X) < 0.01 && Math.Abs(maxX - cb.Max.X) < 0.01 &&
                Math.Abs(minY - cb.Min.Y) < 0.01 && Math.Abs(maxY - cb.Max.Y) < 0.01) return false;
            if (!apply) return true;
            // Depth is only widened, to at least 50 beyond the model, and never narrowed.
            cb.Min = new XYZ(minX, minY, Math.Min(cb.Min.Z, minZ - 50));
            cb.Max = new XYZ(maxX, maxY, Math.Max(cb.Max.Z, maxZ + 50));
            v.CropBox = cb;
            v.CropBoxActive = true;
            try { v.CropBoxVisible = false; } catch { }
            return true;
        }

        /// <summary>
        /// First throws if the document has no 3D view family type.
        /// </summary>
        public static ViewFamilyType ThreeDType(Document doc)
            => new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                 .First(x => x.ViewFamily == ViewFamily.ThreeDimensional);

        // Non-template 3D views in natural name order.
        public static List<View3D> Views3D(Document doc)
            => new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                 .Where(v => !v.IsTemplate).OrderBy(v => v.Name, new PelvaLix.Tools.NaturalComparer()).ToList();

        public static void Show(UIApplication app, View view) => Kit.Show(app, view);
    }
}
