/*
 * Renders captioned logo frames, writes them as an animated GIF with a hand-built encoder, reads
 * PNG dimensions from the file header, and counts the frames of a GIF. Frame calls Load to decode
 * the logo straight at the target width, draws it and the caption onto a white canvas, and returns
 * a frozen bitmap. Write takes such frames and scales each one to the first frame's size. Indexed
 * then reduces each frame to a 256-colour palette, and WriteLzw compresses the palette indices
 * into GIF data sub-blocks. Feature holds metadata for a runnable command that receives the Revit
 * UIApplication.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using WpfControls = System.Windows.Controls;
using WpfUi = Autodesk.Revit.UI;

namespace PelvaLix.Presentation;


internal static class PodGif
{
    /// <summary>Кадр гифки: логотип по центру + подпись.</summary>
    public static System.Windows.Media.Imaging.BitmapSource Frame(string png, int width, int height, string caption)
    {
        System.Windows.Media.Imaging.BitmapSource logo = Load(png, width);  // декодируем ровно нужный размер
        var vis = new System.Windows.Media.DrawingVisual();
        using (var dc = vis.RenderOpen())
        {
            dc.DrawRectangle(System.Windows.Media.Brushes.White, null, new System.Windows.Rect(0, 0, width, height));
            if (logo != null)
            {
                // The scale is chosen so the logo fits and keeps its aspect ratio, then it is
                // centered. For an 800×600 frame and an 800×400 logo, sc = min(1, 1.5) = 1, so the
                // logo is drawn at y = 100.
                double sc = Math.Min(width / (double)logo.PixelWidth, height / (double)logo.PixelHeight);
                double w = logo.PixelWidth * sc, h = logo.PixelHeight * sc;
                dc.DrawImage(logo, new System.Windows.Rect((width - w) / 2, (height - h) / 2, w, h));
            }
            if (!string.IsNullOrWhiteSpace(caption))
            {
                // плашка подписи по низу — читаема поверх любого фона логотипа
                double size = Math.Max(12, height * 0.04);
                // The font size is 4% of the frame height but never below 12; a 600 px frame gives
                // 24.
                var typeface = new System.Windows.Media.Typeface(new System.Windows.Media.FontFamily("Segoe UI"),
                    System.Windows.FontStyles.Normal, System.Windows.FontWeights.SemiBold, System.Windows.FontStretches.Normal);
                var ft = new System.Windows.Media.FormattedText(caption, System.Globalization.CultureInfo.GetCultureInfo("ru-RU"),
                    System.Windows.FlowDirection.LeftToRight, typeface, size, System.Windows.Media.Brushes.White, 1.0);
                double px = size * 0.75, py = size * 0.38;
                // The plate sits one 0.8·size margin in from the left and bottom edges, padded
                // around the text. A corner radius of half its height turns it into a pill shape.
                var plate = new System.Windows.Rect(size * 0.8, height - size * 0.8 - ft.Height - py * 2, ft.Width + px * 2, ft.Height + py * 2);
                dc.DrawRoundedRectangle(new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(178, 22, 22, 24)), null, plate, plate.Height / 2, plate.Height / 2);
                dc.DrawText(ft, new System.Windows.Point(plate.X + px, plate.Y + py));
            }
        }
        // The 96 DPI setting keeps one device-independent unit equal to one pixel, so the drawing
        // coordinates above map directly to bitmap pixels. Freezing the bitmap makes it immutable
        // and usable from other threads.
        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(vis);
        rtb.Freeze();
        return rtb;
    }

    /// <summary>
    /// Returns (0, 0) if the file is unreadable, shorter than 24 bytes, or fails the signature
    /// check.
    /// </summary>
    public static (int w, int h) PngSize(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            byte[] head = new byte[24];
            if (fs.Read(head, 0, 24) < 24 || head[1] != 0x50 || head[2] != 0x4E || head[3] != 0x47) return (0, 0);
            // Bytes 16–23 are the big-endian width and height from the PNG IHDR chunk, which
            // directly follows the 8-byte signature and chunk header.
            int w = (head[16] << 24) | (head[17] << 16) | (head[18] << 8) | head[19];
            int height = (head[20] << 24) | (head[21] << 16) | (head[22] << 8) | head[23];
            return (w, height);
        }
        catch { return (0, 0); }
    }

    /// <summary>Логотип нужного размера, декодированный ТОЛЬКО на этом размере (экономия памяти).</summary>
    private static System.Windows.Media.Imaging.BitmapSource Load(string png, int decodeWidth)
    {
        // Returns null when the file is missing or cannot be decoded, and Frame then draws only
        // the white background and caption.
        if (string.IsNullOrEmpty(png) || !File.Exists(png)) return null;
        try
        {
            var b = new System.Windows.Media.Imaging.BitmapImage();
            b.BeginInit();
            b.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // The file is read fully into memory first, so the decoder holds no handle on the
            // file. OnLoad decodes the image during EndInit.
            b.StreamSource = new MemoryStream(File.ReadAllBytes(png));
            if (decodeWidth > 0) b.DecodePixelWidth = decodeWidth;   // сразу в целевом размере
            b.EndInit();
            b.Freeze();
            return b;
        }
        catch { return null; }
    }

    /// <summary>Пишет анимированный GIF (GIF89a, LZW) без сторонних библиотек.</summary>
    public static void Write(string path, IList<System.Windows.Media.Imaging.BitmapSource> frames,
        IList<int> delaysCs, int loops = 0)
    {
        // The first frame fixes the logical screen size for the whole GIF.
        if (frames == null || frames.Count == 0) throw new ArgumentException("нет кадров");
        int W = frames[0].PixelWidth, H = frames[0].PixelHeight;
        string dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var bw = new BinaryWriter(fs);

        bw.Write(Encoding.ASCII.GetBytes("GIF89a"));
        bw.Write((ushort)W);
        bw.Write((ushort)H);
        bw.Write((byte)0x00);   // нет глобальной таблицы
        bw.Write((byte)0x00);   // background
        bw.Write((byte)0x00);   // pixel aspect

        // NETSCAPE-расширение: число повторов (0 — бесконечно)
        bw.Write((byte)0x21); bw.Write((byte)0xFF); bw.Write((byte)0x0B);
        bw.Write(Encoding.ASCII.GetBytes("NETSCAPE2.0"));
        bw.Write((byte)0x03); bw.Write((byte)0x01);
        // The loop count is clamped to the 16-bit range the field allows.
        bw.Write((ushort)Math.Max(0, Math.Min(65535, loops)));
        bw.Write((byte)0x00);

        for (int fi = 0; fi < frames.Count; fi++)
        {
            var src = frames[fi];
            // GIF frames here always cover the full canvas, so any frame of a different size is
            // stretched to the first frame's dimensions.
            if (src.PixelWidth != W || src.PixelHeight != H)
                src = new System.Windows.Media.Imaging.TransformedBitmap(src,
                    new System.Windows.Media.ScaleTransform((double)W / src.PixelWidth, (double)H / src.PixelHeight));

            Indexed(src, W, H, out byte[] idx, out byte[] table);
            // Delays are in hundredths of a second. A frame past the end of the list reuses the
            // last delay, and a null or empty list gives 100 (one second) to every frame.
            int delay = (delaysCs != null && delaysCs.Count > 0)
                ? delaysCs[Math.Min(fi, delaysCs.Count - 1)] : 100;

            // Graphic Control Extension
            bw.Write((byte)0x21); bw.Write((byte)0xF9); bw.Write((byte)0x04);
            // Packed byte 0x04 puts 1 in the disposal-method bits, with no transparency flag.
            bw.Write((byte)0x04);                       // без прозрачности, disposal=1
            // The delay is raised to at least 2, since very small GIF delays are often ignored or
            // replaced by viewers.
            bw.Write((ushort)Math.Max(2, Math.Min(65535, delay)));
            bw.Write((byte)0x00); bw.Write((byte)0x00);

            // Image Descriptor с локальной палитрой
            bw.Write((byte)0x2C);
            bw.Write((ushort)0); bw.Write((ushort)0);
            bw.Write((ushort)W); bw.Write((ushort)H);
            // Local colour table flag plus size field 7, meaning 2^(7+1) = 256 entries, matching
            // the 768-byte table.
            bw.Write((byte)(0x80 | 7));                 // палитра 256
            bw.Write(table);
            WriteLzw(bw, idx);
        }
        bw.Write((byte)0x3B);
    }

    /// <summary>Квантование палитры WPF (Indexed8) в наш RGB-массив + индексы.</summary>
    private static void Indexed(System.Windows.Media.Imaging.BitmapSource frame, int W, int H,
        out byte[] pixels, out byte[] table)
    {
        // The frame is converted to Bgr32 first so the palette is built from opaque colours. If
        // building an optimal 256-colour palette throws, the fixed halftone palette is used
        // instead.
        var bgra = new System.Windows.Media.Imaging.FormatConvertedBitmap(
            frame, System.Windows.Media.PixelFormats.Bgr32, null, 0);
        System.Windows.Media.Imaging.BitmapPalette pal;
        try { pal = new System.Windows.Media.Imaging.BitmapPalette(bgra, 256); }
        catch { pal = System.Windows.Media.Imaging.BitmapPalettes.Halftone256; }

        var src8 = new System.Windows.Media.Imaging.FormatConvertedBitmap(
            bgra, System.Windows.Media.PixelFormats.Indexed8, pal, 0);

        // Indexed8 rows are padded to a multiple of 4 bytes; for W = 250 the stride is 252. The
        // loop below copies only W bytes per row to drop the padding.
        int stride = (W + 3) & ~3;
        var raw = new byte[stride * H];
        src8.CopyPixels(raw, stride, 0);
        pixels = new byte[W * H];
        for (int y = 0; y < H; y++) Buffer.BlockCopy(raw, y * stride, pixels, y * W, W);

        // Palettes with fewer than 256 colours leave the remaining table entries black.
        var colors = src8.Palette?.Colors ?? pal.Colors;
        table = new byte[256 * 3];
        for (int i = 0; i < 256 && i < colors.Count; i++)
        {
            table[i * 3] = colors[i].R;
            table[i * 3 + 1] = colors[i].G;
            table[i * 3 + 2] = colors[i].B;
        }
    }

    /// <summary>LZW для GIF: пакетирование кодов переменной длины (9–12 бит).</summary>
    private static void WriteLzw(BinaryWriter bw, byte[] pixels)
    {
        // The minimum code size is 8, so code 256 is Clear and 257 is End-of-Information. New
        // codes start at 258 and are capped at 4096, the 12-bit limit.
        const int minCode = 256, maxCodes = 4096;
        bw.Write((byte)8);                  // размер стартового кода

        // The key packs the current code (up to 12 bits) with the next byte, which uniquely
        // identifies a prefix-plus-byte string.
        var dict = new Dictionary<int, int>(5003);
        int next = minCode + 2;             // 256,257 — служебные
        int bits = 9;
        int acc = 0, accBits = 0;
        int blockLen = 0;
        var block = new byte[255];

        // Buffers output bytes and flushes a full 255-byte sub-block, each preceded by its length
        // byte.
        void Push(byte b)
        {
            block[blockLen++] = b;
            if (blockLen == 255) { bw.Write((byte)255); bw.Write(block, 0, 255); blockLen = 0; }
        }
        void Out(int code)
        {
            // Codes are packed least-significant-bit first at the current width, and whole bytes
            // are emitted as they fill.
            acc |= code << accBits;
            accBits += bits;
            while (accBits >= 8) { Push((byte)(acc & 0xFF)); acc >>= 8; accBits -= 8; }
        }

        Out(minCode);                        // ClearCode
        // Empty input still yields a valid stream: Clear, End-of-Information, the flushed bits,
        // and the terminator.
        if (pixels.Length == 0) { Out(minCode + 1); if (accBits > 0) Push((byte)(acc & 0xFF)); if (blockLen > 0) { bw.Write((byte)blockLen); bw.Write(block, 0, blockLen);} bw.Write((byte)0); return; }

        int cur = pixels[0];
        for (int i = 1; i < pixels.Length; i++)
        {
            int k = pixels[i];
            int key = (cur << 8) | k;
            // As long as the string extended by the next byte is already known, the match keeps
            // growing.
            if (dict.TryGetValue(key, out int found)) { cur = found; continue; }

            Out(cur);
            // The code width grows when the next free code no longer fits. For example, when next
            // reaches 512, codes switch from 9 to 10 bits.
            if (next >= (1 << bits) && bits < 12) bits++;
            // When the table is full, a Clear code is emitted and the dictionary, next code and
            // width all restart from their initial values.
            if (next < maxCodes) dict[key] = next++;
            else { Out(minCode); dict.Clear(); next = minCode + 2; bits = 9; }
            cur = k;
        }
        // The last pending match is written, and the width is updated the same way a new entry
        // would update it.
        Out(cur);
        if (next >= (1 << bits) && bits < 12) bits++;

        Out(minCode + 1);                    // EndOfInformation
        // Leftover bits are padded into a final byte, any partial sub-block is written, and a
        // zero-length block ends the image data.
        if (accBits > 0) Push((byte)(acc & 0xFF));
        if (blockLen > 0) { bw.Write((byte)blockLen); bw.Write(block, 0, blockLen); }
        bw.Write((byte)0);
    }

    /// <summary>Число кадров в GIF.</summary>
    public static int CountFrames(string path)
    {
        // Returns 0 for any file that cannot be read or decoded as a GIF.
        try
        {
            using var ms = new MemoryStream(File.ReadAllBytes(path));
            var dec = new System.Windows.Media.Imaging.GifBitmapDecoder(ms,
                System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
            return dec.Frames.Count;
        }
        catch { return 0; }
    }
}

/// <summary>
/// Describes one command entry: identifying and display strings, a flag, and the Run action invoked
/// with the Revit UIApplication. NeedsDocument defaults to true.
/// </summary>
internal sealed class Feature
{
    public string Id;
    public string Section;
    public string Title;
    public string Tagline;
    public string Glyph;
    public bool Bureau;
    public Action<WpfUi.UIApplication> Run;
    /// <summary>Нужен открытый документ.</summary>
    public bool NeedsDocument = true;
}
