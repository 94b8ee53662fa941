using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;

namespace PelvaLix.Tools;

/// <summary>Цвет «Тонирования» материалов по их внешнему виду: средний цвет текстуры или цвет краски.</summary>
internal static class MaterialTone
{
    /// <summary>
    /// The appearance properties that carry a material's colour, by schema: generic, Prism opaque,
    /// wall paint, ceramic, metal, plastic.
    /// </summary>
    static readonly string[] ColorProperties =
        { "generic_diffuse", "opaque_albedo", "wallpaint_color", "ceramic_color", "metal_color", "plasticvinyl_color" };

    /// <summary>
    /// Ставит каждому материалу цвет тонирования по внешнему виду; вернуть, у скольких он изменился.
    /// useRenderAppearance also turns on «Использовать внешний вид визуализации», so Revit itself
    /// shades with the appearance. Runs inside the caller's transaction.
    /// </summary>
    public static int Apply(Document doc, bool useRenderAppearance)
    {
        int changed = 0;
        foreach (Material m in new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().ToList())
        {
            Color tone = Tone(doc, m);
            // Materials without an appearance, or whose appearance has no colour, keep their tone.
            if (tone == null) continue;
            bool same = m.Color != null && m.Color.IsValid && m.Color.Red == tone.Red && m.Color.Green == tone.Green && m.Color.Blue == tone.Blue;
            try
            {
                if (!same) m.Color = tone;
                if (m.UseRenderAppearanceForShading != useRenderAppearance)
                {
                    m.UseRenderAppearanceForShading = useRenderAppearance;
                    same = false;
                }
                if (!same) changed++;
            }
            catch { }
        }
        return changed;
    }

    /// <summary>Цвет внешнего вида: средний цвет картинки текстуры, если она читается, иначе сам цвет.</summary>
    static Color Tone(Document doc, Material m)
    {
        Asset asset;
        try { asset = (doc.GetElement(m.AppearanceAssetId) as AppearanceAssetElement)?.GetRenderingAsset(); }
        catch { return null; }
        if (asset == null) return null;
        foreach (string name in ColorProperties)
        {
            AssetProperty p = asset.FindByName(name);
            if (p == null) continue;
            string bitmap = (p.GetSingleConnectedAsset()?.FindByName("unifiedbitmap_Bitmap") as AssetPropertyString)?.Value;
            // The bitmap may list several paths separated by "|"; the first that exists is read.
            string file = bitmap?.Split('|').FirstOrDefault(File.Exists);
            if (file != null)
            {
                try { return Average(file); }
                catch { }
            }
            if (p is AssetPropertyDoubleArray4d colour) return colour.GetValueAsColor();
        }
        return null;
    }

    /// <summary>
    /// Средний цвет непрозрачных пикселей картинки, уменьшенной до 64 px. The decoder is WPF's, in
    /// its own method, so where WPF is absent the caller falls back to the colour.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static Color Average(string path)
    {
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(File.ReadAllBytes(path));
        image.DecodePixelWidth = 64;
        image.EndInit();
        var bgra = new System.Windows.Media.Imaging.FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var px = new byte[bgra.PixelWidth * bgra.PixelHeight * 4];
        bgra.CopyPixels(px, bgra.PixelWidth * 4, 0);
        long r = 0, g = 0, b = 0, n = 0;
        for (int i = 0; i < px.Length; i += 4)
        {
            if (px[i + 3] < 128) continue;
            b += px[i]; g += px[i + 1]; r += px[i + 2]; n++;
        }
        if (n == 0) throw new InvalidOperationException("В картинке нет непрозрачных пикселей.");
        return new Color((byte)(r / n), (byte)(g / n), (byte)(b / n));
    }
}
