using System;
using System.IO;
using System.IO.Compression;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelvaLix.Presentation.PodCore;

namespace PelvaLix.Presentation.PodUi
{
    /// <summary>
    /// Картинка QR: чёткие модули без сглаживания и белое поле в 4 модуля с каждой стороны,
    /// так что сторона картинки — Size + 8 модулей.
    /// </summary>
    internal static class QrImage
    {
        /// <summary>Пикселей на модуль в PNG для листа: при печати 25–80 мм модули остаются резкими.</summary>
        const int FilePx = 16;

        /// <summary>Сохраняет PNG (8 бит, оттенки серого); папку создаёт, если её нет.</summary>
        public static void Save(PodQrCode code, string pngPath)
        {
            var px = code.Gray(FilePx, out int side);
            var dir = Path.GetDirectoryName(pngPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // Строки PNG: байт фильтра (0) и пиксели строки, всё сжато zlib.
            byte[] packed;
            using (var ms = new MemoryStream())
            {
                using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true))
                    for (int y = 0; y < side; y++)
                    {
                        z.WriteByte(0);
                        z.Write(px, y * side, side);
                    }
                packed = ms.ToArray();
            }
            var ihdr = new byte[13];
            Be(ihdr, 0, side); Be(ihdr, 4, side);
            ihdr[8] = 8;        // бит на канал
            ihdr[9] = 0;        // оттенки серого
            using var f = File.Create(pngPath);
            f.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            Chunk(f, "IHDR", ihdr);
            Chunk(f, "IDAT", packed);
            Chunk(f, "IEND", Array.Empty<byte>());
        }

        /// <summary>WPF-картинка для превью: scale пикселей на модуль.</summary>
        public static BitmapSource Bitmap(PodQrCode code, int scale)
        {
            var px = code.Gray(Math.Max(1, scale), out int side);
            var bmp = BitmapSource.Create(side, side, 96, 96, PixelFormats.Gray8, null, px, side);
            bmp.Freeze();
            return bmp;
        }

        static void Be(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            Be(head, 0, data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            // CRC-32 считается по типу и данным блока.
            uint crc = 0xFFFFFFFF;
            void Add(byte x)
            {
                crc ^= x;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            for (int i = 4; i < 8; i++) Add(head[i]);
            foreach (byte x in data) Add(x);
            var tail = new byte[4];
            Be(tail, 0, (int)~crc);
            s.Write(tail, 0, 4);
        }
    }
}
