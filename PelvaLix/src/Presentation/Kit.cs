/*
 * Shared helpers that turn a Revit document into presentation output: they pick output and scratch
 * folders, create sheets, isometric views and plan views, export views to PNG, and place images,
 * text and solid fill types on sheets. Higher-level routines chain them. ImagesToSheet, for
 * example, shrinks images with ForSheet into a scratch folder, builds a framed sheet with
 * NewSheet, lays it out through SeriesKit and then deletes the scratch copies. BuildingBox finds
 * the main cluster of building elements, and InBuilding tests whether an element lies near it.
 * Methods that create or change elements expect an open transaction; only ImagesToSheet starts one
 * itself, and only when the document isn't already modifiable. Many steps swallow exceptions and
 * fall back to defaults, so one failed setting doesn't stop the whole output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PelvaLix.Presentation
{
    /// <summary>
    /// Holds no state in memory apart from constants. It persists only the settings file and the
    /// temp work folders on disk. Lengths handed to Revit are in feet, converted with Mm and ToMm.
    /// </summary>
    internal static class Kit
    {
        /// <summary>
        /// Read and set through get_Parameter in Shadows and ShadowsOn, where an integer value of 1
        /// counts as shadows on.
        /// </summary>
        private const BuiltInParameter ShadowsParameter = (BuiltInParameter)(-1005132);
        /// <summary>
        /// Copied from the source plan in FreshPlan and compared with the document's last phase in
        /// PlanScore.
        /// </summary>
        private const BuiltInParameter ViewPhaseParameter = (BuiltInParameter)(-1012102);

        /// <summary>
        /// Categories scanned by BuildingBox; the array is shared with PodBoardKit.
        /// </summary>
        private static readonly BuiltInCategory[] BuildingCats = PodBoardKit.BuildingCats;

        /// <summary>
        /// Converts millimetres to Revit's internal feet at 304.8 mm per foot, e.g. Mm(841) ≈ 2.759
        /// ft.
        /// </summary>
        public static double Mm(double mm)
        {
            return mm / 304.8;
        }

        /// <summary>
        /// Inverse of Mm: feet to millimetres.
        /// </summary>
        public static double ToMm(double ft)
        {
            return ft * 304.8;
        }

        /// <summary>
        /// Text file under the user's roaming application data holding the chosen output root; only
        /// CustomRoot reads and writes it.
        /// </summary>
        private static string SettingsFile
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelvaLix", "podacha-folder.txt");
            }
        }

        /// <summary>
        /// User-chosen output root. It is null when none is set, when the file is empty, when the
        /// saved folder no longer exists, or when reading fails.
        /// </summary>
        public static string CustomRoot
        {
            get
            {
                try
                {
                    string path = File.Exists(SettingsFile) ? File.ReadAllText(SettingsFile).Trim() : null;
                    return string.IsNullOrEmpty(path) || !Directory.Exists(path) ? null : path;
                }
                catch
                {
                    return null;
                }
            }
            // A null or empty value deletes the settings file, which resets to the default root.
            // Any I/O failure is ignored, so the setting is simply not saved.
            set
            {
                try
                {
                    // Creates the settings folder first so the first write doesn't fail on a
                    // missing directory.
                    Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
                    if (string.IsNullOrEmpty(value))
                    {
                        File.Delete(SettingsFile);
                    }
                    else
                    {
                        File.WriteAllText(SettingsFile, value);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Path of the per-project output folder, which is not created here (OutFolder does that).
        /// The root is CustomRoot if set, otherwise the folder of the saved project file, otherwise
        /// a fixed folder under My Documents.
        /// </summary>
        public static string OutRoot(Document doc)
        {
            // Project title without its extension, cleaned by Safe; a null document or blank title
            // uses a fixed default name.
            string project = Safe(string.IsNullOrWhiteSpace(doc?.Title) ? "проект" : Path.GetFileNameWithoutExtension(doc.Title));
            string root = CustomRoot;
            if (root == null)
            {
                try
                {
                    // An unsaved document, or one whose file no longer exists, has no usable
                    // folder, so it falls through to the My Documents fallback.
                    if (!string.IsNullOrEmpty(doc?.PathName) && File.Exists(doc.PathName))
                    {
                        root = Path.GetDirectoryName(doc.PathName);
                    }
                }
                catch
                {
                }
                if (root == null || !Directory.Exists(root))
                {
                    root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PRIVAVEX Подача");
                }
            }
            return Path.Combine(root, "Подача — " + project);
        }

        public static string OutFolder(Document doc, string section)
        {
            // The section name is also cleaned by Safe; CreateDirectory builds every missing level
            // and does nothing when the folder already exists.
            string folder = Path.Combine(OutRoot(doc), Safe(section));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Replaces each invalid file-name character with '_' and trims the result, e.g. "A/B: C"
        /// becomes "A_B_ C".
        /// </summary>
        public static string Safe(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return name.Trim();
        }

        /// <summary>
        /// First title block type in the document, or InvalidElementId when none is loaded, which
        /// makes NewSheet create a sheet without a title block.
        /// </summary>
        public static ElementId TitleBlock(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType()
                .FirstElementId() ?? ElementId.InvalidElementId;
        }

        /// <summary>
        /// Creates a sheet, optionally with the first title block. Without a title block, and with
        /// frame set, it instead draws an 841 × 594 mm rectangle of detail lines (A1 landscape)
        /// starting at the sheet origin. It then gives the sheet the first free number of the form
        /// П-01, П-02, … and a name cleaned by SheetName. Failures to set the frame, number or name
        /// are ignored, leaving Revit's defaults.
        /// </summary>
        public static ViewSheet NewSheet(Document doc, string name, bool withTitleBlock = false, bool frame = true)
        {
            ViewSheet sheet = ViewSheet.Create(doc, withTitleBlock ? TitleBlock(doc) : ElementId.InvalidElementId);
            if (!withTitleBlock && frame)
            {
                try
                {
                    XYZ p0 = XYZ.Zero;
                    XYZ p1 = new XYZ(Mm(841.0), 0.0, 0.0);
                    XYZ p2 = new XYZ(Mm(841.0), Mm(594.0), 0.0);
                    XYZ p3 = new XYZ(0.0, Mm(594.0), 0.0);
                    foreach (Line line in new[] { Line.CreateBound(p0, p1), Line.CreateBound(p1, p2), Line.CreateBound(p2, p3), Line.CreateBound(p3, p0) })
                    {
                        doc.Create.NewDetailCurve(sheet, line);
                    }
                }
                catch
                {
                }
            }
            // Collected after the new sheet exists, so the set also holds that sheet's own default
            // number, which is treated as taken.
            HashSet<string> numbers = new HashSet<string>(new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Select(s => s.SheetNumber));
            for (int i = 1; i < 1000; i++)
            {
                // Format "00" pads to at least two digits: 1 gives П-01, 12 gives П-12, 100 gives
                // П-100. If all 999 numbers are taken, the default number stays.
                string number = "П-" + i.ToString("00");
                if (!numbers.Contains(number))
                {
                    try
                    {
                        sheet.SheetNumber = number;
                    }
                    catch
                    {
                    }
                    // Stops at the first free number even if the assignment threw, so only one
                    // number is ever tried.
                    break;
                }
            }
            try
            {
                sheet.Name = SheetName(name);
            }
            catch
            {
            }
            return sheet;
        }

        /// <summary>
        /// Removes every character in the listed set, collapses runs of whitespace to one space and
        /// trims. An empty result falls back to a fixed default name. Example: "Plan: {A}  B"
        /// becomes "Plan A B".
        /// </summary>
        public static string SheetName(string name)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in name ?? "")
            {
                if ("\\:{}[]|;<>?`~".IndexOf(c) < 0)
                {
                    sb.Append(c);
                }
            }
            string result = Regex.Replace(sb.ToString(), "\\s{2,}", " ").Trim();
            if (result.Length != 0)
            {
                return result;
            }
            return "Подача";
        }

        /// <summary>
        /// Returns name unchanged if no view uses it, otherwise name plus " 2", " 3", … using the
        /// first unused suffix. Comparison is exact and case-sensitive, e.g. with "Iso" and "Iso 2"
        /// taken the result is "Iso 3".
        /// </summary>
        public static string UniqueViewName(Document doc, string name)
        {
            HashSet<string> names = new HashSet<string>(new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Select(v => v.Name));
            if (!names.Contains(name))
            {
                return name;
            }
            int n = 2;
            while (true)
            {
                if (!names.Contains(name + " " + n))
                {
                    return name + " " + n;
                }
                n++;
            }
        }

        /// <summary>
        /// Creates an isometric 3D view from the first 3D view family type and gives it a unique
        /// name; if renaming fails, the view keeps Revit's default name.
        /// </summary>
        public static View3D NewIso(Document doc, string name)
        {
            ViewFamilyType type = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .First(x => x.ViewFamily == ViewFamily.ThreeDimensional);
            View3D view = View3D.CreateIsometric(doc, type.Id);
            try
            {
                view.Name = UniqueViewName(doc, name);
            }
            catch
            {
            }
            return view;
        }

        /// <summary>
        /// A new plan of the same level, type and phase as src, without its annotations and
        /// overrides. Returns null when src has no level or Revit refuses to create the plan.
        /// </summary>
        public static ViewPlan FreshPlan(Document doc, ViewPlan src, string name)
        {
            if (src?.GenLevel == null)
            {
                return null;
            }
            try
            {
                ElementId typeId = src.GetTypeId();
                // If the source's type is not a floor-plan view family type, the first floor-plan
                // type in the document is used instead; if there is none, the method returns null.
                if (!(doc.GetElement(typeId) is ViewFamilyType type) || type.ViewFamily != ViewFamily.FloorPlan)
                {
                    typeId = new FilteredElementCollector(doc)
                        .OfClass(typeof(ViewFamilyType))
                        .Cast<ViewFamilyType>()
                        .FirstOrDefault(x => x.ViewFamily == ViewFamily.FloorPlan)?.Id;
                }
                if (typeId == null)
                {
                    return null;
                }
                ViewPlan view = ViewPlan.Create(doc, typeId, src.GenLevel.Id);
                try
                {
                    view.Name = UniqueViewName(doc, name);
                }
                catch
                {
                }
                // Scale and phase are copied inside one try block, so a failure on the scale also
                // skips the phase copy; the new plan is returned either way.
                try
                {
                    view.Scale = src.Scale;
                    Parameter phase = src.get_Parameter(ViewPhaseParameter);
                    Parameter to = view.get_Parameter(ViewPhaseParameter);
                    // The phase is copied only when both views expose the parameter and the
                    // target's parameter is writable.
                    if (phase != null && to != null && !to.IsReadOnly)
                    {
                        to.Set(phase.AsElementId());
                    }
                }
                catch
                {
                }
                return view;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Exports the view into a fresh temp folder, then moves the newest PNG found there to
        /// pngPath. It creates pngPath's folder and replaces any file already there. Returns null
        /// when the export produced no PNG. The temp folder is removed in finally on success and on
        /// failure; exceptions from the export itself still propagate to the caller.
        /// </summary>
        public static string ExportImage(Document doc, View view, string pngPath, int pixels = 2400)
        {
            string tmp = Path.Combine(Path.GetTempPath(), "PrivavexPodacha", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            try
            {
                // FitDirection is horizontal, so PixelSize (2400 by default) sets the exported
                // image's width in pixels.
                ImageExportOptions options = new ImageExportOptions
                {
                    ExportRange = ExportRange.SetOfViews,
                    FilePath = Path.Combine(tmp, "img"),
                    HLRandWFViewsFileType = ImageFileType.PNG,
                    ShadowViewsFileType = ImageFileType.PNG,
                    ImageResolution = ImageResolution.DPI_300,
                    PixelSize = pixels,
                    FitDirection = FitDirectionType.Horizontal,
                    ZoomType = ZoomFitType.FitToPage
                };
                options.SetViewsAndSheets(new List<ElementId> { view.Id });
                doc.ExportImage(options);
                // The exported file's name isn't fixed by FilePath alone, so the result is found
                // by listing the folder; with a single view, the newest PNG is the one just
                // written.
                string exported = Directory.GetFiles(tmp, "*.png").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
                if (exported == null)
                {
                    return null;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(pngPath));
                if (File.Exists(pngPath))
                {
                    File.Delete(pngPath);
                }
                File.Move(exported, pngPath);
                return pngPath;
            }
            finally
            {
                try
                {
                    Directory.Delete(tmp, true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Loads path as a new image type on every call and places one instance centred on center
        /// in the view. A positive widthFt resizes it, and a failed resize keeps the native size;
        /// zero or negative leaves the size untouched.
        /// </summary>
        public static ImageInstance PlaceImage(Document doc, View view, string path, XYZ center, double widthFt)
        {
            ImageTypeOptions options = new ImageTypeOptions(path, false, ImageTypeSource.Import);
            ImageType type = ImageType.Create(doc, options);
            ImageInstance image = ImageInstance.Create(doc, view, type.Id, new ImagePlacementOptions(center, BoxPlacement.Center));
            if (widthFt > 0.0)
            {
                try
                {
                    image.Width = widthFt;
                }
                catch
                {
                }
            }
            return image;
        }

        /// <summary>
        /// Returns the width, height and lower-left corner of the sheet's usable area in feet. It
        /// uses the bounding box of the first title block instance on the sheet when that box is
        /// wider than 100 mm. Otherwise it returns the 841 × 594 mm frame that NewSheet draws at
        /// the origin.
        /// </summary>
        public static (double, double, XYZ) SheetArea(Document doc, ViewSheet sheet)
        {
            BoundingBoxXYZ box = new FilteredElementCollector(doc, sheet.Id)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .FirstOrDefault()?.get_BoundingBox(sheet);
            if (box != null && box.Max.X - box.Min.X > Mm(100.0))
            {
                return (box.Max.X - box.Min.X, box.Max.Y - box.Min.Y, box.Min);
            }
            return (Mm(841.0), Mm(594.0), XYZ.Zero);
        }

        /// <summary>
        /// Places a text note using the document's first text note type.
        /// </summary>
        public static TextNote Text(Document doc, View view, XYZ at, string text)
        {
            ElementId typeId = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).FirstElementId();
            return TextNote.Create(doc, view.Id, at, text, typeId);
        }

        /// <summary>
        /// Finds or creates a filled region type whose foreground is a solid fill in the given
        /// colour. The default name encodes the colour as hex: red 255, green 128, blue 0 gives the
        /// suffix FF8000, so repeated calls for one colour reuse one type. A new type is duplicated
        /// from the first existing filled region type. The solid colour is applied only when the
        /// document has a solid fill pattern, and clearing the background pattern is attempted but
        /// may fail silently.
        /// </summary>
        public static FilledRegionType SolidRegionType(Document doc, Color color, string name = null)
        {
            name = name ?? $"Privavex · заливка {color.Red:X2}{color.Green:X2}{color.Blue:X2}";
            FilledRegionType existing = new FilteredElementCollector(doc)
                .OfClass(typeof(FilledRegionType))
                .Cast<FilledRegionType>()
                .FirstOrDefault(t => t.Name == name);
            if (existing != null)
            {
                return existing;
            }
            FilledRegionType created = (FilledRegionType)new FilteredElementCollector(doc)
                .OfClass(typeof(FilledRegionType))
                .Cast<FilledRegionType>()
                .First()
                .Duplicate(name);
            FillPatternElement solid = new FilteredElementCollector(doc)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(p => p.GetFillPattern().IsSolidFill);
            if (solid != null)
            {
                created.ForegroundPatternId = solid.Id;
                created.ForegroundPatternColor = color;
            }
            try
            {
                created.BackgroundPatternId = ElementId.InvalidElementId;
            }
            catch
            {
            }
            return created;
        }

        /// <summary>
        /// Estimates the extent of the main building, optionally on one level, as the combined
        /// bounding box of the heaviest cluster of model elements. Elements of BuildingCats are
        /// weighted: rooms 30, doors and windows 4, walls, floors and roofs 1.5, everything else
        /// 0.3. They are grouped by shared 10-ft grid cells through union-find, and the group with
        /// the largest total weight wins, so scattered objects away from the main cluster don't
        /// stretch the box. Returns null when nothing qualifies or the result has no plan extent.
        /// </summary>
        public static BoundingBoxXYZ BuildingBox(Document doc, ElementId levelId = null)
        {
            List<(BoundingBoxXYZ Box, double Weight)> items = new List<(BoundingBoxXYZ, double)>();
            foreach (Element el in new FilteredElementCollector(doc)
                .WherePasses(new ElementMulticategoryFilter(BuildingCats))
                .WhereElementIsNotElementType())
            {
                if (el.ViewSpecific)
                {
                    continue;
                }
                // When a level is given, elements with no level (InvalidElementId) are still kept.
                bool onLevel = levelId == null
                    || levelId == ElementId.InvalidElementId
                    || el.LevelId == levelId
                    || el.LevelId == ElementId.InvalidElementId;
                if (!onLevel)
                {
                    continue;
                }
                BoundingBoxXYZ box = null;
                try
                {
                    box = el.get_BoundingBox(null);
                }
                catch
                {
                }
                if (box == null)
                {
                    continue;
                }
                double dx = box.Max.X - box.Min.X;
                double dy = box.Max.Y - box.Min.Y;
                // Boxes more than 3000 ft across in X or Y, or with inverted extents, are skipped.
                if (dx > 3000.0 || dy > 3000.0 || dx < 0.0 || dy < 0.0)
                {
                    continue;
                }
                ElementId catId = el.Category?.Id ?? ElementId.InvalidElementId;
                bool isRoom = catId == new ElementId(BuiltInCategory.OST_Rooms);
                // Rooms whose area is zero or less are skipped.
                if (isRoom && el is SpatialElement spatial && spatial.Area <= 0.0)
                {
                    continue;
                }
                double weight = isRoom ? 30.0
                    : (catId == new ElementId(BuiltInCategory.OST_Doors) || catId == new ElementId(BuiltInCategory.OST_Windows)) ? 4.0
                    : (catId == new ElementId(BuiltInCategory.OST_Walls) || catId == new ElementId(BuiltInCategory.OST_Floors) || catId == new ElementId(BuiltInCategory.OST_Roofs)) ? 1.5
                    : 0.3;
                items.Add((box, weight));
            }
            if (items.Count == 0)
            {
                return null;
            }

            int count = items.Count;
            // Union-find parent array; every item starts as its own group.
            int[] parent = Enumerable.Range(0, count).ToArray();

            // Find uses path halving: each step re-points a node to its grandparent, which
            // shortens later lookups.
            int Find(int i)
            {
                for (; parent[i] != i; i = parent[i])
                {
                    parent[i] = parent[parent[i]];
                }
                return i;
            }

            // Maps a grid-cell key to the first item seen in that cell; every later item touching
            // the cell is merged into that item's group.
            Dictionary<long, int> cells = new Dictionary<long, int>();
            for (int i = 0; i < count; i++)
            {
                BoundingBoxXYZ box = items[i].Box;
                // Cells are 10 ft square. Example: Min (12, -3) and Max (25, 8) give x cells 1..2
                // and y cells -1..0, four cells in all.
                long x0 = (long)Math.Floor(box.Min.X / 10.0);
                long x1 = (long)Math.Floor(box.Max.X / 10.0);
                long y0 = (long)Math.Floor(box.Min.Y / 10.0);
                long y1 = (long)Math.Floor(box.Max.Y / 10.0);
                // A box covering more than 2500 cells registers only its min-corner cell, which
                // bounds the loop; such a box joins other groups only through that one cell.
                if ((x1 - x0 + 1L) * (y1 - y0 + 1L) > 2500L)
                {
                    x1 = x0;
                    y1 = y0;
                }
                for (long gx = x0; gx <= x1; gx++)
                {
                    for (long gy = y0; gy <= y1; gy++)
                    {
                        // Packs gx into the high 32 bits and the low 32 bits of gy into the low
                        // half, so a negative gy doesn't spill its sign bits into the gx part.
                        long key = (gx << 32) ^ (gy & 0xFFFFFFFFL);
                        if (cells.TryGetValue(key, out int other))
                        {
                            int a = Find(i);
                            int b = Find(other);
                            if (a != b)
                            {
                                parent[a] = b;
                            }
                        }
                        else
                        {
                            cells[key] = i;
                        }
                    }
                }
            }

            // Sums the item weights per group root; the root with the highest total becomes best.
            Dictionary<int, double> weights = new Dictionary<int, double>();
            for (int i = 0; i < count; i++)
            {
                int root = Find(i);
                weights[root] = (weights.TryGetValue(root, out double w) ? w : 0.0) + items[i].Weight;
            }
            int best = weights.OrderByDescending(p => p.Value).First().Key;

            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double minZ = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            double maxZ = double.MinValue;
            for (int i = 0; i < count; i++)
            {
                if (Find(i) == best)
                {
                    BoundingBoxXYZ box = items[i].Box;
                    minX = Math.Min(minX, box.Min.X);
                    minY = Math.Min(minY, box.Min.Y);
                    minZ = Math.Min(minZ, box.Min.Z);
                    maxX = Math.Max(maxX, box.Max.X);
                    maxY = Math.Max(maxY, box.Max.Y);
                    maxZ = Math.Max(maxZ, box.Max.Z);
                }
            }
            // A result thinner than 0.001 ft in X or Y counts as no result.
            if (maxX - minX < 0.001 || maxY - minY < 0.001)
            {
                return null;
            }
            // Height is kept at least 1 ft, so a flat cluster still gives a usable 3D box.
            return new BoundingBoxXYZ
            {
                Min = new XYZ(minX, minY, minZ),
                Max = new XYZ(maxX, maxY, Math.Max(maxZ, minZ + 1.0))
            };
        }

        /// <summary>
        /// Turns shadows on or off in v and reports whether the view ends in the requested state.
        /// It first writes the parameter directly. If turning on doesn't take, it copies
        /// view-template parameters from another view of the same type that has shadows, preferring
        /// templates. It then restores v's display style, detail level and per-category visibility
        /// and overrides, and detaches any template. Returns false when no such donor exists or
        /// applying it fails; switching off never uses a donor.
        /// </summary>
        public static bool Shadows(View v, bool on)
        {
            Document doc = v.Document;
            try
            {
                Parameter p = v.get_Parameter(ShadowsParameter);
                if (p != null && !p.IsReadOnly)
                {
                    p.Set(on ? 1 : 0);
                }
            }
            catch
            {
            }
            // Success is decided by reading the value back, not by the write call.
            if (ShadowsOn(v) == on)
            {
                return true;
            }
            if (!on)
            {
                return false;
            }
            // OrderByDescending on IsTemplate puts template views first, so an existing template
            // is chosen before a regular view.
            View donor = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(x => x.Id != v.Id && x.ViewType == v.ViewType && ShadowsOn(x))
                .OrderByDescending(x => x.IsTemplate)
                .FirstOrDefault();
            if (donor == null)
            {
                return false;
            }
            DisplayStyle style = v.DisplayStyle;
            ViewDetailLevel detail = v.DetailLevel;
            // Snapshot of each category's hidden state and graphic overrides, taken so the view's
            // own visibility and overrides are restored after the template copy.
            List<(ElementId Id, bool Hidden, OverrideGraphicSettings Overrides)> saved = new List<(ElementId, bool, OverrideGraphicSettings)>();
            foreach (Category cat in doc.Settings.Categories)
            {
                if (cat == null)
                {
                    continue;
                }
                try
                {
                    saved.Add((cat.Id,
                        v.CanCategoryBeHidden(cat.Id) && v.GetCategoryHidden(cat.Id),
                        v.IsCategoryOverridable(cat.Id) ? v.GetCategoryOverrides(cat.Id) : null));
                }
                catch
                {
                }
            }
            View tempTemplate = null;
            try
            {
                View template;
                if (!donor.IsTemplate)
                {
                    // A regular donor is turned into a temporary template for
                    // ApplyViewTemplateParameters. The finally block deletes it, including on the
                    // failure path that returns false.
                    template = donor.CreateViewTemplate();
                    tempTemplate = template;
                }
                else
                {
                    template = donor;
                }
                v.ApplyViewTemplateParameters(template);
            }
            catch
            {
                return false;
            }
            finally
            {
                if (tempTemplate != null)
                {
                    try
                    {
                        doc.Delete(tempTemplate.Id);
                    }
                    catch
                    {
                    }
                }
            }
            try
            {
                // Clears any template assignment so the settings restored below stay editable on
                // the view itself.
                v.ViewTemplateId = ElementId.InvalidElementId;
            }
            catch
            {
            }
            try
            {
                v.DisplayStyle = style;
            }
            catch
            {
            }
            try
            {
                v.DetailLevel = detail;
            }
            catch
            {
            }
            foreach ((ElementId id, bool hidden, OverrideGraphicSettings overrides) in saved)
            {
                try
                {
                    if (v.CanCategoryBeHidden(id))
                    {
                        v.SetCategoryHidden(id, hidden);
                    }
                }
                catch
                {
                }
                try
                {
                    if (overrides != null)
                    {
                        v.SetCategoryOverrides(id, overrides);
                    }
                }
                catch
                {
                }
            }
            // The result is read back after all restores, so it reflects the view's final state.
            return ShadowsOn(v);
        }

        /// <summary>
        /// Ranks plan views for presentation use. A view on the document's last phase gets +100,
        /// one on another phase gets -100, and the check adds nothing when the parameter or any
        /// phase is missing. The lowercase name loses 60 if it contains any word from the first
        /// keyword list and gains 20 for the second list. An assigned view template costs 5.
        /// Example: last phase, name matching the second list, template assigned gives 100 + 20 - 5
        /// = 115.
        /// </summary>
        public static int PlanScore(View v)
        {
            int score = 0;
            try
            {
                Document doc = v.Document;
                ElementId lastPhase = doc.Phases.Size > 0 ? doc.Phases.get_Item(doc.Phases.Size - 1).Id : ElementId.InvalidElementId;
                Parameter phase = v.get_Parameter(ViewPhaseParameter);
                if (phase != null && lastPhase != ElementId.InvalidElementId)
                {
                    score += phase.AsElementId() == lastPhase ? 100 : -100;
                }
            }
            catch
            {
            }
            string name = (v.Name ?? "").ToLowerInvariant();
            if (new[] { "обмер", "демонтаж", "существ", "разборк", "до перепланир" }.Any(name.Contains))
            {
                score -= 60;
            }
            if (new[] { "мебел", "расстанов", "планировк", "после перепланир", "презентац", "подач" }.Any(name.Contains))
            {
                score += 20;
            }
            if (v.ViewTemplateId != ElementId.InvalidElementId)
            {
                score -= 5;
            }
            return score;
        }

        /// <summary>
        /// True when the element's bounding box overlaps building in plan, with building enlarged
        /// by margin feet on each side (3 ft ≈ 914 mm by default); Z is ignored. A null building
        /// accepts every element, and an element without a bounding box is rejected.
        /// </summary>
        public static bool InBuilding(Element e, BoundingBoxXYZ building, double margin = 3.0)
        {
            if (building == null)
            {
                return true;
            }
            BoundingBoxXYZ box = null;
            try
            {
                box = e.get_BoundingBox(null);
            }
            catch
            {
            }
            if (box == null)
            {
                return false;
            }
            return box.Max.X >= building.Min.X - margin
                && box.Min.X <= building.Max.X + margin
                && box.Max.Y >= building.Min.Y - margin
                && box.Min.Y <= building.Max.Y + margin;
        }

        /// <summary>
        /// Opens dir in Windows Explorer, quoting the path so spaces survive; failures are ignored.
        /// </summary>
        public static void OpenFolder(string dir)
        {
            try
            {
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Scratch root in the user's temp folder, shared by WorkFolder, CleanWork and
        /// ImagesToSheet.
        /// </summary>
        private static string WorkRoot
        {
            get
            {
                return Path.Combine(Path.GetTempPath(), "PRIVAVEX Подача");
            }
        }

        /// <summary>
        /// Returns a new scratch folder WorkRoot/section/&lt;yyyyMMdd-HHmmss&gt;-&lt;six hex
        /// characters of a GUID&gt;. Before that, it deletes second-level folders last written more
        /// than two days ago; errors during that cleanup are ignored.
        /// </summary>
        public static string WorkFolder(string section)
        {
            try
            {
                if (Directory.Exists(WorkRoot))
                {
                    // Only second-level folders are scanned: the run folders under each section
                    // folder, which also covers the folders ImagesToSheet creates.
                    foreach (string dir in Directory.GetDirectories(WorkRoot).SelectMany(x => Directory.GetDirectories(x)))
                    {
                        if (Directory.GetLastWriteTimeUtc(dir) < DateTime.UtcNow.AddDays(-2.0))
                        {
                            try
                            {
                                Directory.Delete(dir, true);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            string folder = Path.Combine(WorkRoot, Safe(section), DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static void CleanWork(string dir)
        {
            try
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                {
                    return;
                }
                // Deletes only when the full path lies inside WorkRoot. The trailing separator
                // stops a sibling folder whose name merely starts with WorkRoot's name from
                // matching.
                string full = Path.GetFullPath(dir);
                string root = Path.GetFullPath(WorkRoot) + Path.DirectorySeparatorChar;
                if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    Directory.Delete(full, true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// keepFiles selects the persistent per-project output folder; otherwise the result is a
        /// temp work folder the caller can later remove with CleanWork.
        /// </summary>
        public static string ResultFolder(Document doc, string section, bool keepFiles)
        {
            if (!keepFiles)
            {
                return WorkFolder(section);
            }
            return OutFolder(doc, section);
        }

        /// <summary>
        /// Returns a PNG whose longer side is at most maxPixels. The original path comes back
        /// unchanged for images already small enough, for maxPixels ≤ 0, and on any decode or
        /// encode error. Larger images are scaled uniformly into a new GUID-named file in tmpDir;
        /// e.g. 2400 × 1600 with maxPixels 2000 gives scale 0.833, about 2000 × 1333.
        /// </summary>
        public static string ForSheet(string png, int maxPixels, string tmpDir)
        {
            if (maxPixels <= 0)
            {
                return png;
            }
            try
            {
                BitmapFrame frame;
                using (FileStream fs = File.OpenRead(png))
                {
                    // OnLoad caching reads the pixels before the stream closes, so frame stays
                    // usable after the using block.
                    frame = BitmapDecoder.Create(fs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
                }
                if (frame.PixelWidth <= maxPixels && frame.PixelHeight <= maxPixels)
                {
                    return png;
                }
                double scale = (double)maxPixels / Math.Max(frame.PixelWidth, frame.PixelHeight);
                TransformedBitmap scaled = new TransformedBitmap(frame, new System.Windows.Media.ScaleTransform(scale, scale));
                Directory.CreateDirectory(tmpDir);
                string result = Path.Combine(tmpDir, Guid.NewGuid().ToString("N") + ".png");
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(scaled));
                using (FileStream fs = File.Create(result))
                {
                    encoder.Save(fs);
                }
                return result;
            }
            catch
            {
                return png;
            }
        }

        /// <summary>
        /// Builds one sheet that lays out (path, caption) images in a grid under a header, with
        /// optional captions. It returns the sheet, or null when no listed file exists or the
        /// commit fails. Images are first shrunk by ForSheet into a private scratch folder, which
        /// the finally block removes. A transaction is opened here only when the document isn't
        /// already modifiable.
        /// </summary>
        public static ViewSheet ImagesToSheet(Document doc, string sheetName, string title, string subtitle, IList<(string, string)> images, int maxPixels = 2000)
        {
            List<(string Path, string Caption)> list = (images ?? new List<(string, string)>())
                .Where(i => !string.IsNullOrEmpty(i.Item1) && File.Exists(i.Item1))
                .Select(i => (i.Item1, i.Item2))
                .ToList();
            if (list.Count == 0)
            {
                return null;
            }
            string tmp = Path.Combine(WorkRoot, "_лист", Guid.NewGuid().ToString("N").Substring(0, 8));
            Transaction tx = doc.IsModifiable ? null : new Transaction(doc, "Privavex: " + title);
            try
            {
                if (tx != null)
                {
                    tx.Start();
                    PelvaLix.Tools.RevitHelpers.Quiet(tx);
                }
                ViewSheet sheet = NewSheet(doc, sheetName, false, true);
                SeriesBox content = SeriesKit.Content(doc, sheet);
                GraphicsStyle thin = SeriesKit.Thin(doc);
                // content.S scales every millimetre size below; with S = 1, captions are 3 mm high
                // and the caption band is 3 × 1.7 + 3 = 8.1 mm.
                double s = content.S;
                double top = SeriesKit.Header(doc, sheet, content, (title ?? "").ToUpperInvariant(), subtitle, thin);
                double captionSize = 3.0 * s;
                ElementId captionType = SeriesKit.TextType(doc, captionSize, false, true);
                bool hasCaptions = list.Any(i => !string.IsNullOrWhiteSpace(i.Caption));
                // The cell proportion comes from the first image, with 2/3 as the fallback; later
                // images are fitted into the same cells.
                double aspect = SeriesKit.Aspect(list[0].Path, 2.0 / 3.0);
                List<SeriesCell> cells = SeriesKit.Grid(content, top, list.Count, aspect, 0.0, hasCaptions ? Mm(captionSize * 1.7 + 3.0 * s) : 0.0, Mm(8.0 * s), Mm(6.0 * s), 0);
                for (int i = 0; i < list.Count; i++)
                {
                    SeriesCell cell = cells[i];
                    // ImgTop is the top edge of the cell's image area, so the image centre lies
                    // half the cell height below it.
                    double cy = cell.ImgTop - cell.H / 2.0;
                    double w = cell.W;
                    double h = cell.H;
                    // PlaceFit reports the size actually placed; if it throws, this cell is
                    // skipped and gets no frame or caption.
                    try
                    {
                        (double fitW, double fitH) = SeriesKit.PlaceFit(doc, sheet, ForSheet(list[i].Path, maxPixels, tmp), new XYZ(cell.Cx, cy, 0.0), cell.W, cell.H);
                        w = fitW;
                        h = fitH;
                    }
                    catch
                    {
                        continue;
                    }
                    // The thin frame follows the fitted image size, not the full cell.
                    SeriesKit.Rect(doc, sheet, cell.Cx - w / 2.0, cy - h / 2.0, cell.Cx + w / 2.0, cy + h / 2.0, thin);
                    if (!string.IsNullOrWhiteSpace(list[i].Caption))
                    {
                        // The caption starts 2 × s mm below the cell's image area, left-aligned
                        // across the full cell width.
                        SeriesKit.Note(doc, sheet, new XYZ(cell.Cx - cell.W / 2.0, cell.ImgTop - cell.H - Mm(2.0 * s), 0.0), cell.W, list[i].Caption, captionType, HorizontalTextAlignment.Left);
                    }
                }
                // A failed commit returns null; the finally block disposes the transaction on
                // every path.
                if (tx != null && tx.Commit() != TransactionStatus.Committed)
                {
                    return null;
                }
                return sheet;
            }
            finally
            {
                tx?.Dispose();
                try
                {
                    if (Directory.Exists(tmp))
                    {
                        Directory.Delete(tmp, true);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// One-line status message with the sheet number, the sheet name and the image count in a
        /// plural form from SeriesKit.Plural; a null sheet gives the failure message instead.
        /// </summary>
        public static string SheetLine(ViewSheet sheet, int images)
        {
            if (sheet != null)
            {
                return $"Собран лист «{sheet.SheetNumber} · {sheet.Name}»: {SeriesKit.Plural(images, "картинка", "картинки", "картинок")}.";
            }
            return "Лист собрать не получилось.";
        }

        /// <summary>
        /// Activates view in the active document, falling back to RequestViewChange if setting
        /// ActiveView throws. Does nothing without a view or an active document.
        /// </summary>
        public static void Show(UIApplication app, View view)
        {
            if (view == null || app?.ActiveUIDocument == null)
            {
                return;
            }
            try
            {
                app.ActiveUIDocument.ActiveView = view;
            }
            catch
            {
                try
                {
                    app.ActiveUIDocument.RequestViewChange(view);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// True only when the shadows parameter exists and holds 1; a missing parameter or any
        /// error counts as off.
        /// </summary>
        internal static bool ShadowsOn(View x)
        {
            try
            {
                Parameter p = x.get_Parameter(ShadowsParameter);
                return p != null && p.AsInteger() == 1;
            }
            catch
            {
                return false;
            }
        }
    }
}
