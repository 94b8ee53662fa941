/*
 * Puts a photo onto element faces as a Revit material, or takes painted materials back off faces.
 * For painting, the image is first copied into a fixed folder under the user's application data
 * and sampled for its aspect ratio and average color. A material and appearance asset named after
 * the request are then found or created, and the bitmap is wired into the asset's diffuse slot.
 * The user then picks faces. Each face is painted with that material inside one transaction, or
 * has its paint removed, and the active view is switched to Realistic when painting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace PelvaLix.Tools
{
    public static class TextureTool
    {
        /// <summary>
        /// Defaults to square and mid-gray, so a bitmap that fails to load still yields usable
        /// tiling and shading values.
        /// </summary>
        private class ImageInfo
        {
            public double Aspect = 1;
            public Color Average = new Color(128, 128, 128);
        }

        private static readonly string TexturesDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Privavex", "Textures");

        /// <summary>
        /// Returns a message for the user instead of reporting errors itself. Faces that cannot be
        /// resolved or painted are counted as skipped rather than aborting the transaction.
        /// </summary>
        public static string Run(UIApplication uiapp, TextureRequest r)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;
            if (uidoc == null) return "Откройте проект.";
            Document doc = uidoc.Document;

            ElementId materialId = ElementId.InvalidElementId;
            // The material is created and committed in its own transaction before face picking
            // starts, so it stays in the project even if the user cancels the pick.
            if (!r.Remove) materialId = CreateTextureMaterial(uiapp, doc, r);

            string prompt = r.Remove ? "Privavex: выберите грани, с которых снять фото, затем «Готово»"
                                     : "Privavex: выберите грани для фото, затем «Готово»";
            IList<Reference> refs;
            try { refs = uidoc.Selection.PickObjects(ObjectType.Face, prompt); }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return r.Remove ? "Отменено." : "Материал «" + MaterialName(r.Name) + "» создан, грани не выбраны."; }

            int painted = 0, skipped = 0;
            using (Transaction t = new Transaction(doc, r.Remove ? "Privavex: снять фото" : "Privavex: фото на поверхность"))
            {
                t.Start();
                foreach (Reference reference in refs)
                {
                    Element element = doc.GetElement(reference);
                    Face face = element?.GetGeometryObjectFromReference(reference) as Face;
                    if (face == null) { skipped++; continue; }
                    try
                    {
                        if (r.Remove) doc.RemovePaint(element.Id, face);
                        else doc.Paint(element.Id, face, materialId);
                        painted++;
                    }
                    catch { skipped++; }
                }
                // Реалистичный режим нужен, только чтобы фото было видно — снимать фото
                // не меняем вид
                if (!r.Remove)
                {
                    // Failing to change the display style is ignored, so the paint is still
                    // committed.
                    try { doc.ActiveView.DisplayStyle = DisplayStyle.Realistic; } catch { }
                }
                t.Commit();
            }

            string result = r.Remove ? $"Фото снято с граней: {painted}."
                : $"Фото «{r.Name}» нанесено на граней: {painted}. Вид переключён в режим «Реалистичный».";
            if (skipped > 0) result += $"\nПропущено (эти грани нельзя окрасить): {skipped}.";
            return result;
        }

        // ---- материал ----

        private static ElementId CreateTextureMaterial(UIApplication uiapp, Document doc, TextureRequest r)
        {
            // Берём «библиотечное» имя файла, чтобы Revit взял его чистую копию, а не
            // временный файл из диалога с неизвестным именем
            string texturePath = CopyToLibrary(r.ImagePath, r.Name);
            // Reading the copied file rather than the source gives the same pixels Revit will
            // render.
            ImageInfo image = ReadImage(texturePath);
            string name = MaterialName(r.Name);

            using (Transaction t = new Transaction(doc, "Privavex: материал " + name))
            {
                t.Start();

                // The material is reused by name, so running again with the same name updates one
                // material instead of creating duplicates.
                Material material = new FilteredElementCollector(doc).OfClass(typeof(Material))
                    .Cast<Material>().FirstOrDefault(m => m.Name == name);
                if (material == null) material = (Material)doc.GetElement(Material.Create(doc, name));

                AppearanceAssetElement asset = AppearanceAssetElement.GetAppearanceAssetElementByName(doc, name)
                    ?? CreateGenericAsset(uiapp, doc, name);

                using (AppearanceAssetEditScope scope = new AppearanceAssetEditScope(doc))
                {
                    Asset editable = scope.Start(asset.Id);
                    AssetProperty diffuse = editable.FindByName("generic_diffuse");
                    if (diffuse == null) throw new InvalidOperationException("У базового материала нет свойства «Цвет/Рисунок».");
                    // The diffuse color may have no texture attached yet. In that case a unified
                    // bitmap is attached and then fetched again to edit it.
                    Asset connected = diffuse.GetSingleConnectedAsset();
                    if (connected == null)
                    {
                        diffuse.AddConnectedAsset("UnifiedBitmapSchema");
                        connected = diffuse.GetSingleConnectedAsset();
                    }
                    if (connected.FindByName("unifiedbitmap_Bitmap") is AssetPropertyString bitmap) bitmap.Value = texturePath;
                    SetDistance(connected, "texture_RealWorldScaleX", r.SizeMm);
                    // Height tracks the image proportions. For example, a 1000 mm request with a
                    // 4000×3000 photo decodes to 48×36, so the aspect is 0.75 and Y becomes 750
                    // mm.
                    SetDistance(connected, "texture_RealWorldScaleY", r.SizeMm * image.Aspect);
                    scope.Commit(true);
                }

                material.AppearanceAssetId = asset.Id;
                // The average color is what shaded, non-realistic views show, while realistic
                // views use the appearance asset.
                material.Color = image.Average;
                material.UseRenderAppearanceForShading = true;

                t.Commit();
                return material.Id;
            }
        }

        // Внешний вид-заготовка: дубликат внешнего вида проекта со свойством «Цвет/Рисунок».
        // Крайний вариант — любой материал библиотеки.
        private static AppearanceAssetElement CreateGenericAsset(UIApplication uiapp, Document doc, string name)
        {
            // The first project appearance whose rendering asset has a diffuse property is
            // duplicated. Assets that throw while being read are treated as unsuitable.
            AppearanceAssetElement template = new FilteredElementCollector(doc).OfClass(typeof(AppearanceAssetElement))
                .Cast<AppearanceAssetElement>()
                .FirstOrDefault(a =>
                {
                    try { return a.GetRenderingAsset()?.FindByName("generic_diffuse") != null; }
                    catch { return false; }
                });
            if (template != null) return template.Duplicate(name);

            Asset basic = uiapp.Application.GetAssets(AssetType.Appearance)
                .FirstOrDefault(a => a.FindByName("generic_diffuse") != null);
            // This is reached only when neither the project nor the installed library offers an
            // appearance with a diffuse property.
            if (basic == null) throw new InvalidOperationException("Не найден базовый внешний вид. Проверьте, что установлена библиотека материалов Autodesk.");
            return AppearanceAssetElement.Create(doc, name, basic);
        }

        /// <summary>
        /// Does nothing when the property is missing or is not a distance. Otherwise it converts
        /// millimetres into whatever unit the property itself uses.
        /// </summary>
        private static void SetDistance(Asset asset, string property, double mm)
        {
            if (asset.FindByName(property) is AssetPropertyDistance distance)
                distance.Value = UnitUtils.Convert(mm, UnitTypeId.Millimeters, distance.GetUnitTypeId());
        }

        /// <summary>
        /// For example, "Brick [red]" becomes "Privavex - Brick red". A null name, or one left
        /// empty after stripping and trimming, falls back to "Фото".
        /// </summary>
        public static string MaterialName(string name)
        {
            // В названии материала Revit запрещены {}[]|;<>?`~:\
            var safe = new string((name ?? "Фото").Where(c => "{}[]|;<>?`~:\\".IndexOf(c) < 0).ToArray());
            safe = safe.Trim();
            if (safe.Length == 0) safe = "Фото";
            return "Privavex - " + safe;
        }

        private static string CopyToLibrary(string source, string name)
        {
            Directory.CreateDirectory(TexturesDir);
            // Splitting on invalid file-name characters and joining the pieces simply drops those
            // characters.
            string safeName = string.Concat((name ?? "photo").Split(Path.GetInvalidFileNameChars()));
            string ext = Path.GetExtension(source);
            string target = Path.Combine(TexturesDir, safeName + ext);
            // Copying a file onto itself would fail, so the copy is skipped when the source
            // already is the library file. Otherwise an earlier texture with the same name is
            // overwritten.
            if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                File.Copy(source, target, true);
            return target;
        }

        private static ImageInfo ReadImage(string path)
        {
            ImageInfo info = new ImageInfo();
            try
            {
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(path);
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                // Картинка уменьшается уже при загрузке — усреднять полное фото незачем
                bitmap.DecodePixelWidth = 48;
                bitmap.EndInit();
                // Converting to Bgra32 fixes the byte order per pixel as blue, green, red, alpha,
                // which the summing loop relies on. The stride is width × 4.
                var converted = new System.Windows.Media.Imaging.FormatConvertedBitmap(bitmap, System.Windows.Media.PixelFormats.Bgra32, null, 0);
                int width = converted.PixelWidth, height = converted.PixelHeight;
                info.Aspect = (double)height / width;
                byte[] px = new byte[width * height * 4];
                converted.CopyPixels(px, width * 4, 0);
                long r = 0, g = 0, b = 0;
                for (int i = 0; i < px.Length; i += 4) { b += px[i]; g += px[i + 1]; r += px[i + 2]; }
                // At 48×36 this is 1728 pixels. The sums are long, so they cannot overflow.
                int n = width * height;
                info.Average = new Color((byte)(r / n), (byte)(g / n), (byte)(b / n));
            }
            catch { }
            return info;
        }
    }
}
