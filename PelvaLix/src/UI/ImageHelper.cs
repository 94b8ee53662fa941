/*
 * Produces WPF bitmaps for the app's branding and icons, mostly from PNGs embedded as manifest
 * resources under the "PelvaLix.Resources." prefix. Load dispatches on the requested name: some
 * images are cropped from brand artwork, some are painted into new bitmaps through Draw, some are
 * recoloured by Knockout, and some are re-tagged at a higher DPI. Any other name is loaded as
 * stored. LogoFile composes the recoloured mark and wordmark and writes the result to a PNG in the
 * temp folder. Every bitmap it creates is frozen, and the reversed wordmark is built once and then
 * reused.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PelvaLix.UI;

internal static class ImageHelper
{
    /// <summary>
    /// Filled on the first LogoOnDark call and returned unchanged after that.
    /// </summary>
    private static BitmapSource _logoOnDark;

    public static BitmapSource Load(string fileName)
    {
        // Checks run in order and the first match wins, so a name matching no branch falls through
        // to the plain resource load at the end.
        if (fileName == "logo.png")
        {
            return Crop("Brand.wordmark-original.png", new Int32Rect(138, 540, 975, 170));
        }

        if (fileName == "icon16.png" || fileName == "icon32.png")
        {
            int size = fileName.Contains("16")
                ? 16
                : 32;
            return Draw(
                size,
                dc =>
                {
                    // Draws a near-white rounded tile whose corner radius is 15% of the size,
                    // which is 2.4 pixels at size 16. The brand mark is then inset on it.
                    dc.DrawRoundedRectangle(
                        new SolidColorBrush(Color.FromRgb(0xFC, 0xFA, 0xF7)),
                        null,
                        new Rect(0, 0, size, size),
                        size * 0.15,
                        size * 0.15);
                    dc.DrawImage(
                        BrandMark(),
                        new Rect(size * 0.12, size * 0.08, size * 0.76, size * 0.84));
                });
        }

        // Contains("16") picks the size, so any other name in this family gets 32 pixels.
        if (fileName.StartsWith("Icons.privavex"))
        {
            int size = fileName.Contains("16")
                ? 16
                : 32;
            // Dark - icons drawn white for a dark canvas; otherwise a dark grey for a light canvas
            BitmapSource mark = Knockout(
                BrandMark(),
                fileName.Contains("_dark")
                    ? Colors.White
                    : Color.FromRgb(0x2A, 0x2C, 0x30));
            return Draw(size, dc => dc.DrawImage(mark, new Rect(size * 0.07, size * 0.02, size * 0.86, size * 0.96)));
        }

        if (fileName.StartsWith("Icons.nya_"))
        {
            // Pack icons - taken from the image of twice the size and tagged at 192 DPI
            if (
                fileName.EndsWith("32.png") ||
                fileName.EndsWith("16.png")
            )
            {
                // fileName[..^6] strips the six characters "32.png" or "16.png" and appends the
                // doubled size, so "Icons.nya_x32.png" looks up "Icons.nya_x64.png".
                bool large = fileName.EndsWith("32.png");
                BitmapSource high = Original(
                    fileName[..^6] + (large
                        ? "64.png"
                        : "32.png"));
                // If the doubled resource is missing, the code falls through to loading the
                // requested file itself.
                if (high != null)
                {
                    FormatConvertedBitmap pbgra = new(
                        high,
                        PixelFormats.Pbgra32,
                        null,
                        0);
                    int w = pbgra.PixelWidth;
                    int h = pbgra.PixelHeight;
                    byte[] pixels = new byte[w * h * 4];
                    pbgra.CopyPixels(
                        pixels,
                        w * 4,
                        0);
                    // The same pixels are re-created at 192 DPI, so a 64-pixel image lays out as
                    // 32 device-independent units and stays sharp on high-DPI screens.
                    BitmapSource result = BitmapSource.Create(
                        w,
                        h,
                        192,
                        192,
                        PixelFormats.Pbgra32,
                        null,
                        pixels,
                        w * 4);
                    result.Freeze();
                    return result;
                }
            }
        }

        return Original(fileName);
    }

    // The wordmark reversed to white for dark backgrounds
    public static BitmapSource LogoOnDark() => _logoOnDark ??= Knockout(
        Load(
            "logo.png"),
        Colors.White);

    // Recolour dark artwork to the given ink, with coverage taken from the darkness
    private static BitmapSource Knockout(BitmapSource image, Color ink)
    {
        // Converting to Bgra32 gives a fixed four-byte B, G, R, A layout, whatever the source
        // format.
        FormatConvertedBitmap bgra = new(
            image,
            PixelFormats.Bgra32,
            null,
            0);
        int w = bgra.PixelWidth;
        int h = bgra.PixelHeight;
        int stride = w * 4;
        byte[] pixels = new byte[stride * h];
        bgra.CopyPixels(
            pixels,
            stride,
            0);
        for (int i = 0; i < pixels.Length; i += 4)
        {
            // darker pixels get more coverage of the ink colour
            double luminance = (pixels[i] * 0.114 + pixels[i + 1] * 0.587 + pixels[i + 2] * 0.299) / 255.0;
            // Luminance at or above 0.86 becomes fully transparent, and at or below 0.24 it gets
            // full ink. For example, 0.55 gives (0.86 - 0.55) / 0.62 = 0.5 coverage.
            double cover = Math.Max(0, Math.Min(1, (0.86 - luminance) / 0.62));
            // Colour channels are multiplied by the coverage, so the buffer already holds
            // premultiplied values. That is why it is created below as Pbgra32 rather than Bgra32.
            pixels[i] = (byte)(ink.B * cover);
            pixels[i + 1] = (byte)(ink.G * cover);
            pixels[i + 2] = (byte)(ink.R * cover);
            pixels[i + 3] = (byte)(255 * cover);
        }

        BitmapSource result = BitmapSource.Create(
            w,
            h,
            96,
            96,
            PixelFormats.Pbgra32,
            null,
            pixels,
            stride);
        result.Freeze();
        return result;
    }

    /// <summary>
    /// The callback paints in device-independent units onto a size by size canvas at 96 DPI, so one
    /// unit maps to one pixel. Anything drawn outside that square is clipped.
    /// </summary>
    private static BitmapSource Draw(int size, Action<DrawingContext> paint)
    {
        DrawingVisual visual = new();
        RenderOptions.SetBitmapScalingMode(
            visual,
            BitmapScalingMode.HighQuality);
        using (DrawingContext dc = visual.RenderOpen())
        {
            paint(
                dc);
        }

        RenderTargetBitmap bitmap = new(
            size,
            size,
            96,
            96,
            PixelFormats.Pbgra32);
        bitmap.Render(
            visual);
        bitmap.Freeze();
        return bitmap;
    }

    // Compose the brand mark and wordmark as a transparent PNG in the temp folder
    // and return its path
    public static string LogoFile(string kind) => LogoFile(
        kind,
        Color.FromRgb(0x1D, 0x1D, 0x1F),
        "");

    /// <summary>
    /// A kind of "word" gives only the wordmark at its own pixel height, and "mark" gives only the
    /// mark. Any other kind gives both, side by side, 340 pixels high. The suffix only changes the
    /// output file name.
    /// </summary>
    public static string LogoFile(string kind, Color ink, string suffix)
    {
        BitmapSource word = Knockout(Load("logo.png"), ink);
        BitmapSource mark = Knockout(BrandMark(), ink);
        double wordHeight = kind == "word"
            ? word.PixelHeight
            : 340;
        // The mark keeps its 450 by 495 crop ratio. At height 340 it is about 309.1 wide, and the
        // gap is 95.2.
        double markWidth = wordHeight * mark.PixelWidth / mark.PixelHeight;
        double gap = wordHeight * 0.28;
        // In the combined layout the wordmark is drawn at half height, which is 170. It is centred
        // vertically at y = (340 - 170) / 2 = 85, so its 975 by 170 crop stays 975 wide.
        double wordDisplayHeight = kind == "word"
            ? wordHeight
            : wordHeight * 0.50;
        double wordWidth = wordDisplayHeight * word.PixelWidth / word.PixelHeight;
        double width = kind == "word"
            ? wordWidth
            : (kind == "mark" ? markWidth : markWidth + gap + wordWidth);
        DrawingVisual visual = new();
        RenderOptions.SetBitmapScalingMode(
            visual,
            BitmapScalingMode.HighQuality);
        using (DrawingContext dc = visual.RenderOpen())
        {
            double originX = 0;
            if (kind != "word")
            {
                dc.DrawImage(
                    mark,
                    new Rect(
                        0,
                        0,
                        markWidth,
                        wordHeight));
                originX = markWidth + gap;
            }

            if (kind != "mark")
            {
                dc.DrawImage(
                    word,
                    new Rect(
                        originX,
                        (wordHeight - wordDisplayHeight) / 2,
                        wordWidth,
                        wordDisplayHeight));
            }
        }

        // Fractional widths are rounded up, so nothing is clipped. The combined layout gives 309.1
        // + 95.2 + 975 ≈ 1379.3, which becomes 1380 pixels.
        RenderTargetBitmap bitmap = new(
            (int) Math.Ceiling(width),
            (int) Math.Ceiling(wordHeight),
            96,
            96,
            PixelFormats.Pbgra32);
        bitmap.Render(visual);
        string folder = Path.Combine(Path.GetTempPath(), "PelvaLix", "Brand");
        _ = Directory.CreateDirectory(folder);
        // The file name depends only on kind and suffix, so a repeated call overwrites the earlier
        // file at the same path.
        string path = Path.Combine(folder, "privavex-logo-" + kind + suffix + ".png");
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using FileStream stream = File.Create(path);
        encoder.Save(stream);
        return path;
    }

    /// <summary>
    /// The pixel size of the mark equals the crop rectangle, 450 by 495, which LogoFile relies on
    /// for its aspect ratio.
    /// </summary>
    public static BitmapSource BrandMark() => Crop("Brand.mark-original.png", new Int32Rect(390, 280, 450, 495));

    private static BitmapSource Crop(string fileName, Int32Rect rectangle)
    {
        CroppedBitmap cropped = new(
            Original(
                fileName),
            rectangle);
        cropped.Freeze();
        return cropped;
    }

    private static BitmapImage Original(string fileName)
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PelvaLix.Resources." + fileName);
        // A missing resource yields null rather than an exception, and callers of Load must handle
        // that.
        if (stream == null)
        {
            return null;
        }

        BitmapImage image = new();
        image.BeginInit();
        // OnLoad decodes the whole image during EndInit, so the resource stream can be disposed
        // when the method returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
