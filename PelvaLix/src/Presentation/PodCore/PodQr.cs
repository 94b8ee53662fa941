/*
 * Turns text into a QR matrix and checks that the matrix reads back correctly. Encode has ZXing
 * build the code as UTF-8 at error-correction level M, then copies the matrix into the bool grid
 * that PodQrCode holds. Gray draws that grid as 8-bit grayscale pixels, with a white border four
 * modules wide. Verify draws the result of Encode at 4 pixels per module and decodes it with
 * ZXing, then compares the decoded text and correction level with what was requested.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using ZXing.QrCode.Internal;
using QrEncoder = ZXing.QrCode.Internal.Encoder;

namespace PelvaLix.Presentation.PodCore
{
    // ── QR-код ────────────────────────────────────────────────────────────────
    /// <summary>Готовый QR: версия, размер в модулях, маска и сами модули [x, y] (true — тёмный).</summary>
    internal sealed class PodQrCode
    {
        public readonly int Version;
        public readonly int Size;
        public readonly int Mask;
        public readonly bool[,] Modules;

        public PodQrCode(int version, int mask, bool[,] modules)
        {
            Version = version;
            Mask = mask;
            Modules = modules;
            // Size comes from the first dimension only, so the grid must be square, as Encode
            // builds it.
            Size = modules.GetLength(0);
        }

        /// <summary>
        /// Пиксели кода в оттенках серого: scale пикселей на модуль и белое поле в 4 модуля, сторона (Size + 8) · scale.
        /// </summary>
        public byte[] Gray(int scale, out int side)
        {
            int n = Size;
            // For example, a version 1 code has 21 modules, so at scale 4 the side is (21 + 8) · 4
            // = 116 pixels.
            side = (n + 8) * scale;
            var px = new byte[side * side];
            for (int y = 0; y < side; y++)
                for (int x = 0; x < side; x++)
                {
                    // Integer division maps a pixel to its module, and subtracting 4 shifts past
                    // the border. At scale 4, pixel 17 gives 4 − 4 = 0, the first module, while
                    // pixels 0–15 give negative indices and stay white.
                    int mx = x / scale - 4, my = y / scale - 4;
                    bool dark = mx >= 0 && my >= 0 && mx < n && my < n && Modules[mx, my];
                    px[y * side + x] = (byte)(dark ? 0 : 255);
                }
            return px;
        }
    }

    /// <summary>Кодирование ссылки в QR (UTF-8, коррекция M) и самопроверка чтением.</summary>
    internal static class PodQr
    {
        public static PodQrCode Encode(string text)
        {
            if (string.IsNullOrEmpty(text))
                throw new ArgumentException("Пустая ссылка — кодировать нечего.");
            var hints = new Dictionary<EncodeHintType, object> { [EncodeHintType.CHARACTER_SET] = "UTF-8" };
            QRCode q;
            try { q = QrEncoder.encode(text, ErrorCorrectionLevel.M, hints); }
            catch (WriterException)
            {
                // An encoder WriterException is turned into a message that gives the text's length
                // in UTF-8 bytes.
                throw new InvalidOperationException("Ссылка слишком длинная для QR-кода ("
                    + Encoding.UTF8.GetByteCount(text) + " байт). Сократите её, например сервисом коротких ссылок.");
            }
            int n = q.Matrix.Width;
            var m = new bool[n, n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    m[x, y] = q.Matrix[x, y] == 1;
            return new PodQrCode(q.Version.VersionNumber, q.MaskPattern, m);
        }

        /// <summary>
        /// Читает код обратно, как его прочтёт телефон. null — код в порядке, иначе — что не так.
        /// </summary>
        public static string Verify(PodQrCode code, string text)
        {
            if (code == null) return "кода нет";
            // The side of a QR code is 17 + 4 · version modules: 21 for version 1 and 177 for
            // version 40.
            if (code.Size != 17 + 4 * code.Version) return "размер " + code.Size + " не подходит к версии " + code.Version;
            // Рисуем код по 4 пикселя на модуль с белым полем в 4 модуля и читаем его.
            var px = code.Gray(4, out int w);
            Result r;
            try
            {
                var bmp = new BinaryBitmap(new HybridBinarizer(new RGBLuminanceSource(px, w, w, RGBLuminanceSource.BitmapFormat.Gray8)));
                var hints = new Dictionary<DecodeHintType, object>
                {
                    [DecodeHintType.PURE_BARCODE] = true,
                    [DecodeHintType.CHARACTER_SET] = "UTF-8",
                };
                // PURE_BARCODE treats the image as one unrotated code with a plain border, which
                // is the image that Gray produces.
                r = new QRCodeReader().decode(bmp, hints);
            }
            catch (Exception ex) { return "код не читается (" + ex.Message + ")"; }
            if (r == null) return "код не читается";
            if (r.Text != text) return "прочитано «" + r.Text + "» вместо ссылки";
            // The level is checked only when the decoder reports it; without that metadata, the
            // code passes.
            if (r.ResultMetadata != null && r.ResultMetadata.TryGetValue(ResultMetadataType.ERROR_CORRECTION_LEVEL, out var level)
                && level?.ToString() != "M")
                return "уровень коррекции " + level + " вместо M";
            return null;
        }
    }
}
