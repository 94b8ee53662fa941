// Stand-in for the Revit API (Revit can't be had here): image and PDF export; the files are written as named, nothing is rendered (a blank PNG, a placeholder PDF).
using System.IO;
using System.IO.Compression;

namespace Autodesk.Revit.DB
{
    public enum ExportRange { CurrentView, VisibleRegionOfCurrentView, SetOfViews }

    public enum ImageFileType { BMP, JPEGLossless, JPEGMedium, JPEGSmallest, PNG, TARGA, TIFF }

    public enum ImageResolution { DPI_72, DPI_150, DPI_300, DPI_600 }

    public enum ZoomFitType { FitToPage, Zoom }

    public enum ZoomType { FitToPage, Zoom }

    public enum FitDirectionType { Horizontal, Vertical }

    public enum ColorDepthType { BlackLine, GrayScale, Color }

    public enum RasterQualityType { Low, Medium, High, Presentation }

    public enum ExportPaperFormat { Default, ISO_A0, ISO_A1, ISO_A2, ISO_A3, ISO_A4 }

    public enum PaperPlacementType { Center, LowerLeft, Margins }

    public partial class ImageExportOptions
    {
        List<ElementId> _views = new();
        public ImageExportOptions() { }
        public ExportRange ExportRange { get; set; } = ExportRange.CurrentView;
        public string FilePath { get; set; } = "";
        public ImageFileType HLRandWFViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageFileType ShadowViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageResolution ImageResolution { get; set; } = ImageResolution.DPI_72;
        public int PixelSize { get; set; } = 512;
        public FitDirectionType FitDirection { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public IList<ElementId> GetViewsAndSheets() => _views.ToList();
        public void SetViewsAndSheets(IList<ElementId> viewsAndSheets) { _views = viewsAndSheets.ToList(); }
    }

    public partial class PDFExportOptions
    {
        public PDFExportOptions() { }
        public string FileName { get; set; } = "";
        public bool Combine { get; set; }
        public ExportPaperFormat PaperFormat { get; set; }
        public PaperPlacementType PaperPlacement { get; set; }
        public ZoomType ZoomType { get; set; }
        public int ZoomPercentage { get; set; } = 100;
        public ColorDepthType ColorDepth { get; set; } = ColorDepthType.Color;
        public RasterQualityType RasterQuality { get; set; } = RasterQualityType.High;
        public bool HideCropBoundaries { get; set; }
        public bool HideScopeBoxes { get; set; }
        public bool HideReferencePlane { get; set; }
        public bool HideUnreferencedViewTags { get; set; }
        public bool MaskCoincidentLines { get; set; }
        public bool StopOnError { get; set; }
        public bool AlwaysUseRaster { get; set; }
    }

    public partial class Document
    {
        /// <summary>
        /// Writes one PNG per view: with SetOfViews "FilePath - view type - view name.png" (sheets "… - Sheet - number - name.png"),
        /// otherwise "FilePath.png" of the active view. The image is blank, PixelSize wide (or high), in the view's proportions.
        /// </summary>
        public void ExportImage(ImageExportOptions options)
        {
            if (string.IsNullOrEmpty(options.FilePath)) throw new Autodesk.Revit.Exceptions.ArgumentException("No file path.");
            string folder = Path.GetDirectoryName(Path.GetFullPath(options.FilePath));
            if (!Directory.Exists(folder)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The folder does not exist.");
            if (options.ExportRange == ExportRange.SetOfViews)
            {
                var views = options.GetViewsAndSheets().Select(GetElement).OfType<View>().ToList();
                if (views.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("No views to export.");
                foreach (View view in views)
                {
                    string label = view is ViewSheet s ? "Sheet - " + s.SheetNumber + " - " + s.Name : TypeLabel(view.ViewType) + " - " + view.Name;
                    WriteBlankPng(options.FilePath + " - " + SafeName(label) + ".png", view, options);
                }
            }
            else
            {
                View view = ActiveView ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("There is no active view.");
                WriteBlankPng(Path.ChangeExtension(options.FilePath, null) + ".png", view, options);
            }
        }

        /// <summary>Writes the PDF: one file "FileName.pdf" in the folder when combined, else one per view named by its type, (number) and name.</summary>
        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
        {
            if (viewIds == null || viewIds.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("No views to export.");
            var views = viewIds.Select(id => GetElement(id) as View ?? throw new Autodesk.Revit.Exceptions.ArgumentException("An id is not a view.")).ToList();
            if (views.Any(v => !v.CanBePrinted)) throw new Autodesk.Revit.Exceptions.ArgumentException("A view cannot be printed.");
            Directory.CreateDirectory(folder);
            // Only Combine and FileName are read. Paper format, placement, zoom, colour depth,
            // raster quality and the hide flags change nothing here, though Revit lays out and
            // prints each page by them.
            if (options.Combine)
                WritePlaceholderPdf(Path.Combine(folder, SafeName(string.IsNullOrEmpty(options.FileName) ? Title : options.FileName) + ".pdf"), views);
            else
                foreach (View v in views)
                    WritePlaceholderPdf(Path.Combine(folder, SafeName(v is ViewSheet s ? "Sheet - " + s.SheetNumber + " - " + s.Name : TypeLabel(v.ViewType) + " - " + v.Name) + ".pdf"),
                        new List<View> { v });
            // Always true once the files are written; Revit's result reports whether the export
            // succeeded.
            return true;
        }

        static string TypeLabel(ViewType type) => type switch
        {
            ViewType.ThreeD => "3D View", ViewType.FloorPlan => "Floor Plan", ViewType.CeilingPlan => "Reflected Ceiling Plan",
            ViewType.DraftingView => "Drafting View", ViewType.AreaPlan => "Area Plan", ViewType.EngineeringPlan => "Structural Plan",
            ViewType.DrawingSheet => "Sheet", _ => type.ToString()
        };

        static string SafeName(string name) => string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ':' ? '-' : c));

        static void WritePlaceholderPdf(string path, IList<View> views)
        {
            string pages = string.Join("\n", views.Select(v => "% page: " + v.Name));
            File.WriteAllText(path, "%PDF-1.4\n% Revit stand-in: nothing rendered\n" + pages + "\n%%EOF\n");
        }

        static void WriteBlankPng(string path, View view, ImageExportOptions options)
        {
            // Every file is a blank white 8-bit greyscale PNG, whatever HLRandWFViewsFileType,
            // ShadowViewsFileType or ImageResolution ask for; Revit renders the view in the chosen
            // format and resolution.
            var (w, h) = view.PaperSize();
            int width, height;
            if (options.FitDirection == FitDirectionType.Horizontal) { width = options.PixelSize; height = (int)Math.Round(options.PixelSize * h / w); }
            else { height = options.PixelSize; width = (int)Math.Round(options.PixelSize * w / h); }
            width = Math.Clamp(width, 1, 30000); height = Math.Clamp(height, 1, 30000);
            using var file = File.Create(path);
            file.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A });
            var header = new byte[13];
            BigEndian(header, 0, width); BigEndian(header, 4, height);
            header[8] = 8; // 8-bit grey, no interlace
            Chunk(file, "IHDR", header);
            using (var raw = new MemoryStream())
            {
                using (var z = new ZLibStream(raw, CompressionLevel.Fastest, leaveOpen: true))
                {
                    var row = new byte[width + 1];
                    Array.Fill(row, (byte)255); row[0] = 0;
                    for (int y = 0; y < height; y++) z.Write(row);
                }
                Chunk(file, "IDAT", raw.ToArray());
            }
            Chunk(file, "IEND", Array.Empty<byte>());
        }

        static void BigEndian(byte[] buffer, int at, int value)
        {
            buffer[at] = (byte)(value >> 24); buffer[at + 1] = (byte)(value >> 16); buffer[at + 2] = (byte)(value >> 8); buffer[at + 3] = (byte)value;
        }

        static void Chunk(System.IO.Stream stream, string type, byte[] data)
        {
            var length = new byte[4]; BigEndian(length, 0, data.Length);
            stream.Write(length);
            byte[] typed = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            stream.Write(typed);
            var crc = new byte[4]; BigEndian(crc, 0, (int)Crc32(typed));
            stream.Write(crc);
        }

        static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }
    }
}
