/*
 * Static helpers for laying out presentation content on Revit sheets and drafting views, and for
 * creating or reusing the named text types, line styles and image chips that content needs. Box
 * derives a drawable rectangle from a sheet, Scale turns its width into a size factor, and
 * TextType, Text, Fit, Rect, HLine and the image methods place elements inside it. Styles and
 * types are found by fixed names first and created only when missing, so repeated runs reuse them.
 * Methods that create or change elements need an open Revit transaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelvaLix.Tools;
using PelvaLix.Presentation.PodCore;
using Color = Autodesk.Revit.DB.Color;

namespace PelvaLix.Presentation
{
    internal static class PodRevit
    {
        /// <summary>
        /// Makes Revit's main window the owner so the dialog stays above it; any failure is ignored
        /// and the window stays unowned.
        /// </summary>
        public static void Own(Window w, UIApplication app)
        {
            try { new WindowInteropHelper(w).Owner = app.MainWindowHandle; } catch { }
        }

        /// <summary>
        /// Uses the document title without its extension, or a fixed fallback when the title is
        /// blank.
        /// </summary>
        public static string Project(Document doc) =>
            !string.IsNullOrWhiteSpace(doc.Title) ? Path.GetFileNameWithoutExtension(doc.Title) : "Проект";

        /// <summary>
        /// Formats the date with Russian month names, for example "5 марта 2025".
        /// </summary>
        public static string Today() => DateTime.Now.ToString("d MMMM yyyy", Ru);

        /// <summary>
        /// Skips placeholder and template sheets and orders the rest with NaturalComparer instead
        /// of plain string order.
        /// </summary>
        public static List<ViewSheet> Sheets(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(s => !s.IsPlaceholder && !s.IsTemplate)
                .OrderBy(s => s.SheetNumber, new NaturalComparer()).ToList();

        /// <summary>
        /// The collector is scoped to elements owned by this sheet, so only title blocks placed on
        /// it are counted.
        /// </summary>
        public static bool HasTitleBlock(Document doc, ViewSheet sheet) =>
            new FilteredElementCollector(doc, sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType().Any();

        /// <summary>
        /// Shrinks the sheet area by margins. A sheet with a title block gets Kit.Mm(25) on the
        /// left and Kit.Mm(10) on the other sides; a sheet without one gets Kit.Mm(12) on every
        /// side.
        /// </summary>
        public static PodBox Box(Document doc, ViewSheet sheet)
        {
            var (w, h, min) = Kit.SheetArea(doc, sheet);
            bool tb = HasTitleBlock(doc, sheet);
            double left = Kit.Mm(tb ? 25 : 12), other = Kit.Mm(tb ? 10 : 12);
            return new PodBox { X0 = min.X + left, Y0 = min.Y + other, X1 = min.X + w - other, Y1 = min.Y + h - other, TitleBlock = tb };
        }

        /// <summary>
        /// Scale is the box width in mm over 780, clamped to 0.5–1.3: a 390 mm box gives 0.5, and a
        /// 1170 mm box gives 1.5, which is clamped to 1.3.
        /// </summary>
        public static double Scale(PodBox b) => Math.Max(0.5, Math.Min(1.3, Kit.ToMm(b.W) / 780.0));

        public static readonly System.Globalization.CultureInfo Ru = RevitHelpers.RuCulture;
        public const string GrayHex = "86868B";
        public const string InkHex = "1D1D1F";

        /// <summary>
        /// Returns a text type for a size, weight and colour, reusing a type with the same
        /// generated name so equal requests share one type.
        /// </summary>
        public static ElementId TextType(Document doc, double sizeMm, bool bold, string hex = InkHex)
        {
            // Rounds to the nearest 0.5 mm with a floor of 1.5: 2.3 becomes round(4.6)/2 = 2.5.
            sizeMm = Math.Max(1.5, Math.Round(sizeMm * 2) / 2);
            string name = "Privavex · Подача " + sizeMm.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " мм" +
                          (bold ? " полужирный" : "") + (hex == InkHex ? "" : " #" + hex);
            var all = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();
            var found = all.FirstOrDefault(t => t.Name == name);
            if (found != null) return found.Id;
            // The new type is a copy of the first existing text type, so the document must hold at
            // least one; First throws otherwise.
            var t = (TextNoteType)all.First().Duplicate(name);
            SetP(t, BuiltInParameter.TEXT_SIZE, Kit.Mm(sizeMm));
            SetP(t, BuiltInParameter.TEXT_FONT, "Arial");
            SetP(t, BuiltInParameter.TEXT_STYLE_BOLD, bold ? 1 : 0);
            SetP(t, BuiltInParameter.TEXT_STYLE_ITALIC, 0);
            SetP(t, BuiltInParameter.TEXT_STYLE_UNDERLINE, 0);
            SetP(t, BuiltInParameter.TEXT_WIDTH_SCALE, 1.0);
            SetP(t, BuiltInParameter.TEXT_BACKGROUND, 1);
            SetP(t, BuiltInParameter.LINE_PEN, 0);
            var c = PodColor.Parse(hex);
            // Revit stores colours as one integer with red in the low byte, green in the next and
            // blue in the third.
            SetP(t, BuiltInParameter.LINE_COLOR, c.Item1 + (c.Item2 << 8) + (c.Item3 << 16));
            return t.Id;
        }

        /// <summary>
        /// Writes a parameter only when it exists and is writable. Values that are not string, int
        /// or double are skipped, and errors are swallowed, so a setting can fail silently.
        /// </summary>
        static void SetP(Element e, BuiltInParameter bip, object value)
        {
            try
            {
                var p = e.get_Parameter(bip);
                if (p == null || p.IsReadOnly) return;
                switch (value)
                {
                    case string s:
                        p.Set(s);
                        break;
                    case int i:
                        p.Set(i);
                        break;
                    case double d:
                        p.Set(d);
                        break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The point (x, y) is the note's top-left corner because of the alignment options below.
        /// </summary>
        public static TextNote Text(Document doc, View view, double x, double y, string text, ElementId type)
        {
            var opts = new TextNoteOptions(type)
            {
                HorizontalAlignment = HorizontalTextAlignment.Left,
                VerticalAlignment = VerticalTextAlignment.Top
            };
            return TextNote.Create(doc, view.Id, new XYZ(x, y, 0), text, opts);
        }

        /// <summary>
        /// Estimates characters per line as the width in mm over 0.62 × size, with at least 4. For
        /// 100 mm at 2.5 mm this gives 64, so longer text keeps 63 characters plus an ellipsis.
        /// </summary>
        public static string Fit(string text, double widthFt, double sizeMm)
        {
            text = text ?? "";
            int max = Math.Max(4, (int)(Kit.ToMm(widthFt) / (0.62 * Math.Max(1, sizeMm))));
            return text.Length > max ? text.Substring(0, max - 1).TrimEnd() + "…" : text;
        }

        /// Закрашенный прямоугольник заданного цвета; на листе — картинкой.
        public static Element Rect(Document doc, View view, double x0, double y0, double x1, double y1,
                                   Color color, bool outline)
        {
            // Rectangles under Kit.Mm(0.3) on either side are skipped and null is returned, so
            // callers must allow for null.
            if (x1 - x0 < Kit.Mm(0.3) || y1 - y0 < Kit.Mm(0.3)) return null;
            if (view is ViewSheet) return Chip(doc, view, x0, y0, x1, y1, color, outline);
            var region = Kit.SolidRegionType(doc, color);
            var p1 = new XYZ(x0, y0, 0);
            var p2 = new XYZ(x1, y0, 0);
            var p3 = new XYZ(x1, y1, 0);
            var p4 = new XYZ(x0, y1, 0);
            var loop = CurveLoop.Create(new List<Curve>
            {
                Line.CreateBound(p1, p2), Line.CreateBound(p2, p3),
                Line.CreateBound(p3, p4), Line.CreateBound(p4, p1)
            });
            var fill = FilledRegion.Create(doc, region.Id, view.Id, new List<CurveLoop> { loop });
            // Without an outline the region's edges are set to the invisible line style if one is
            // found; if the style cannot be set, the default edges remain.
            if (!outline)
            {
                var inv = Invisible(doc);
                if (inv != null)
                {
                    try { fill.SetLineStyleId(inv); } catch { }
                }
            }
            return fill;
        }

        /// PNG-плитка заданного цвета, растянутая под прямоугольник.
        /// Обводка — тот же цвет, затемнённый.
        static Element Chip(Document doc, View view, double x0, double y0, double x1, double y1,
                            Color color, bool outline)
        {
            double w = x1 - x0, h = y1 - y0;
            // The long side is 400 pixels and the short side is scaled to match, at least 4: a 2:1
            // rectangle gives 400 × 200.
            int pw = w >= h ? 400 : Math.Max(4, (int)Math.Round(400 * w / h));
            int ph = h > w ? 400 : Math.Max(4, (int)Math.Round(400 * h / w));
            string dir = Path.Combine(Path.GetTempPath(), "PrivavexPodacha", "chips");
            Directory.CreateDirectory(dir);
            // The file name holds colour, pixel size and outline, so matching chips reuse one
            // cached PNG in the temp folder.
            string path = Path.Combine(dir, $"chip_{color.Red:X2}{color.Green:X2}{color.Blue:X2}_{pw}x{ph}{(outline ? "_o" : "")}.png");
            if (!File.Exists(path))
            {
                var px = new byte[pw * ph * 4];
                // The border is min(pw, ph)/60 pixels thick, at least 2; for 400 × 200 that is 3.
                int bw = outline ? Math.Max(2, Math.Min(pw, ph) / 60) : 0;
                for (int y = 0; y < ph; y++)
                    for (int x = 0; x < pw; x++)
                    {
                        bool border = x < bw || y < bw || x >= pw - bw || y >= ph - bw;
                        int i = (y * pw + x) * 4;
                        byte r = color.Red, g = color.Green, b = color.Blue;
                        if (border) { r = (byte)(r * 0.55); g = (byte)(g * 0.55); b = (byte)(b * 0.55); }
                        // Bytes are written in blue, green, red, alpha order to match Bgra32, with
                        // alpha always fully opaque.
                        px[i] = b; px[i + 1] = g; px[i + 2] = r; px[i + 3] = 255;
                    }
                var bmp = BitmapSource.Create(pw, ph, 96, 96, PixelFormats.Bgra32, null, px, pw * 4);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                using var fs = File.Create(path);
                enc.Save(fs);
            }
            return Kit.PlaceImage(doc, view, path, new XYZ((x0 + x1) / 2, (y0 + y1) / 2, 0), w);
        }

        /// <summary>
        /// Tries the invisible-lines category's projection style first, then any graphics style
        /// whose name contains either fragment; returns null if neither is found.
        /// </summary>
        static ElementId Invisible(Document doc)
        {
            try
            {
                var byCat = Category.GetCategory(doc, BuiltInCategory.OST_InvisibleLines)?
                    .GetGraphicsStyle(GraphicsStyleType.Projection);
                if (byCat != null) return byCat.Id;
            }
            catch { }
            var style = new FilteredElementCollector(doc).OfClass(typeof(GraphicsStyle)).Cast<GraphicsStyle>()
                .FirstOrDefault(g => g.Name.IndexOf("евидим", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                     g.Name.IndexOf("Invisible", StringComparison.OrdinalIgnoreCase) >= 0);
            return style?.Id;
        }

        /// Тонкая серая именованная подкатегория линий.
        public static ElementId GrayLine(Document doc)
        {
            try
            {
                var lines = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
                // Looks up the subcategory by its exact name, so it is created only once per
                // document.
                var sub = lines.SubCategories.Cast<Category>().FirstOrDefault(c => c.Name == "Privavex · Подача тонкая серая");
                if (sub == null)
                {
                    sub = doc.Settings.Categories.NewSubcategory(lines, "Privavex · Подача тонкая серая");
                    sub.LineColor = new Color(190, 190, 196);
                    sub.SetLineWeight(1, GraphicsStyleType.Projection);
                }
                // Returns null on any failure, and HLine then keeps the default line style.
                return sub.GetGraphicsStyle(GraphicsStyleType.Projection)?.Id;
            }
            catch { return null; }
        }

        /// <summary>
        /// Errors are swallowed, including the exception Line.CreateBound raises when x0 and x1 are
        /// too close together.
        /// </summary>
        public static void HLine(Document doc, View view, double x0, double x1, double y, ElementId style)
        {
            try
            {
                var c = doc.Create.NewDetailCurve(view, Line.CreateBound(new XYZ(x0, y, 0), new XYZ(x1, y, 0)));
                if (style != null && c != null) c.LineStyle = doc.GetElement(style);
            }
            catch { }
        }

        public static ElementId NewImageType(Document doc, string path)
        {
            // The image type keeps the given path as an absolute path, not a relative one.
            return ImageType.Create(doc, new ImageTypeOptions(path, false, ImageTypeSource.Import)).Id;
        }

        public static ImageInstance PlaceImage(Document doc, View view, ElementId type, double cx, double cy, double width)
        {
            var origin = new XYZ(cx, cy, 0);
            var img = ImageInstance.Create(doc, view, type, new ImagePlacementOptions(origin, BoxPlacement.Center));
            try { img.Width = width; } catch { }
            // Sets the centre again after the resize so the image stays centred on the origin
            // wherever the width change anchored it.
            try { img.SetLocation(origin, BoxPlacement.Center); } catch { }
            return img;
        }

        /// <summary>
        /// Strips a leading case-sensitive "NY " prefix; null and other names are returned
        /// unchanged.
        /// </summary>
        public static string Clean(string materialName) =>
            materialName != null && materialName.StartsWith("NY ", StringComparison.Ordinal) ? materialName.Substring(3) : materialName;

        public static Color RevitColor(byte r, byte g, byte b) => new Color(r, g, b);
    }

    /// <summary>
    /// Rectangle in sheet coordinates, with X0/Y0 at the lower-left and X1/Y1 at the upper-right
    /// corner as Box sets them.
    /// </summary>
    internal struct PodBox
    {
        public double X0, Y0, X1, Y1;
        public bool TitleBlock;
        public double W => X1 - X0;
        public double H => Y1 - Y0;
    }
}
