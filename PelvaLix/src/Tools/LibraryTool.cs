using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PelvaLix.Tools
{
    /// <summary>
    /// Библиотека PRIVAVEX на диске (C:\ProgramData\PRIVAVEX\Library): материалы в «PRIVAVEX Материалы.rvt»,
    /// семейства и знаки в папке «Семейства» (по подпапкам-группам, превью в «_превью»).
    /// </summary>
    public static class LibraryTool
    {
        public const string MaterialsFile = "PRIVAVEX Материалы.rvt";

        /// <summary>
        /// Under CommonApplicationData, so every user of the machine shares one library.
        /// </summary>
        public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PRIVAVEX", "Library");

        public static bool Installed => Directory.Exists(Root);

        static string FamiliesRoot => Path.Combine(Root, "Семейства");

        /// <summary>Материалы библиотеки; пусто, если библиотеки нет.</summary>
        public static List<LibItem> Materials(Autodesk.Revit.ApplicationServices.Application app)
        {
            Document lib = Library(app);
            return lib == null ? new List<LibItem>() : Items(lib, new HashSet<string>(), null);
        }

        /// <summary>Материалы проекта, кроме названных в exclude (например, уже взятых из библиотеки).</summary>
        public static List<LibItem> ProjectMaterials(Document doc, HashSet<string> exclude) => Items(doc, exclude, "В проекте");

        /// <summary>
        /// The group is the material's category («Дерево», «Камень»…), or the given one for project
        /// materials.
        /// </summary>
        static List<LibItem> Items(Document doc, HashSet<string> exclude, string group) =>
            new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>()
                .Where(m => !exclude.Contains(m.Name))
                .OrderBy(m => m.Name, new NaturalComparer())
                .Select(m => new LibItem
                {
                    Kind = "Материалы",
                    Group = group ?? (string.IsNullOrWhiteSpace(m.MaterialCategory) ? "Прочие" : m.MaterialCategory),
                    Name = m.Name,
                    Swatch = m.Color,
                    Tag = m
                })
                .ToList();

        /// <summary>
        /// Семейства и знаки библиотеки: файлы .rfa в подпапках «Семейства»; подпапка «Знаки» даёт знаки.
        /// </summary>
        public static List<LibItem> Families()
        {
            var items = new List<LibItem>();
            if (!Directory.Exists(FamiliesRoot)) return items;
            var comparer = new NaturalComparer();
            foreach (string dir in Directory.GetDirectories(FamiliesRoot).OrderBy(d => d, comparer))
            {
                // Leading digits order the folders: "01 Двери" is the group "Двери".
                string group = System.Text.RegularExpressions.Regex.Replace(Path.GetFileName(dir), @"^\d+\s*", "");
                if (group.StartsWith("_")) continue;
                foreach (string file in Directory.GetFiles(dir, "*.rfa").OrderBy(f => f, comparer))
                {
                    string name = Path.GetFileNameWithoutExtension(file);
                    string png = Path.Combine(FamiliesRoot, "_превью", name + ".png");
                    items.Add(new LibItem
                    {
                        Kind = group == "Знаки" ? "Знаки" : "Семейства",
                        Group = group,
                        Name = name,
                        Path = file,
                        Preview = File.Exists(png) ? png : null
                    });
                }
            }
            return items;
        }

        /// <summary>
        /// Id материала в проекте; если его нет — копирует из библиотеки. InvalidElementId, если его нет нигде.
        /// Opens its own transaction, so it must be called outside one.
        /// </summary>
        public static ElementId EnsureMaterial(UIApplication uiapp, Document doc, string name)
        {
            if (string.IsNullOrEmpty(name)) return ElementId.InvalidElementId;
            Material own = Find(doc, name);
            if (own != null) return own.Id;

            Document lib = Library(uiapp.Application);
            Material source = lib == null ? null : Find(lib, name);
            if (source == null) return ElementId.InvalidElementId;
            using (var t = new Transaction(doc, "PRIVAVEX: материал из библиотеки"))
            {
                t.Start();
                RevitHelpers.Quiet(t);
                var options = new CopyPasteOptions();
                options.SetDuplicateTypeNamesHandler(new BureauArch.KeepDestination());
                ElementTransformUtils.CopyElements(lib, new List<ElementId> { source.Id }, doc, Transform.Identity, options);
                t.Commit();
            }
            return Find(doc, name)?.Id ?? ElementId.InvalidElementId;
        }

        static Material Find(Document doc, string name) =>
            new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().FirstOrDefault(m => m.Name == name);

        /// <summary>
        /// The library file, reused when it is already open. Null when it is not installed.
        /// </summary>
        static Document Library(Autodesk.Revit.ApplicationServices.Application app)
        {
            string path = Path.Combine(Root, MaterialsFile);
            if (!File.Exists(path)) return null;
            foreach (Document open in app.Documents)
                if (string.Equals(open.PathName, path, StringComparison.OrdinalIgnoreCase)) return open;
            return app.OpenDocumentFile(path);
        }
    }
}
