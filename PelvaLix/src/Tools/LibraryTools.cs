/*
 * Gathers library items (materials, family and sign files, and profile definitions the licence
 * allows), shows them in a window and loads what the user picks into the open project, returning a
 * text report. Materials are checked by name before creation; families and signs go through
 * BureauArch by file; profiles go to ProfileBuilder without wall placement. The requested family
 * symbols are then offered for placement one at a time, and each one's placed count is found by
 * counting instances before and after.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelvaLix.UI;

namespace PelvaLix.Tools
{
    /// <summary>Элемент библиотеки.</summary>
    public class LibItem
    {
        /// <summary>
        /// Load compares Kind with "Материалы", "Семейства", "Знаки" and "Профили". Family and sign
        /// items with a null Path are skipped, and profile items carry their ProfileDef in Tag.
        /// </summary>
        public string Kind, Group, Name, Path;
        public List<string> Styles = new List<string>();
        public string Preview;
        public Color Swatch;
        public object Tag;
    }

    public class LibraryRequest
    {
        public List<LibItem> Items = new List<LibItem>();
        /// <summary>
        /// By default families are not placed and symbols are.
        /// </summary>
        public bool PlaceFamilies = false;
        public bool PlaceSymbols = true;
    }

    /// <summary>Кнопка «Библиотека»: окно библиотеки PRIVAVEX, затем загрузка выбранного в проект.</summary>
    public static class LibraryTools
    {
        public static void Open(UIApplication app)
        {
            if (!LibraryTool.Installed)
            {
                RevitHelpers.Report("Библиотека PRIVAVEX не найдена (" + LibraryTool.Root + "). Её ставит установщик библиотеки PRIVAVEX.");
                return;
            }
            List<LibItem> items = LibraryTool.Materials(app.Application);
            items.AddRange(LibraryTool.Families());
            // Style tags go onto materials and families in place; profile items come back new,
            // and only those the licence allows are offered.
            var available = new HashSet<ProfileDef>(ProfileCatalog.Available());
            items.AddRange(StyleCatalog.Tag(items).Where(i => available.Contains((ProfileDef)i.Tag)));

            var window = new LibraryWindow(items);
            new System.Windows.Interop.WindowInteropHelper(window).Owner = app.MainWindowHandle;
            window.ShowDialog();
            // A null request or an empty item list means nothing was chosen, so nothing is loaded
            // and no report is shown.
            if (window.Request == null || window.Request.Items.Count == 0) return;
            RevitHelpers.Report(Load(app, window.Request));
        }

        /// <summary>Загрузить выбранное в проект: материалы, семейства и знаки, профили; поставить, что просят. Вернуть отчёт.</summary>
        internal static string Load(UIApplication app, LibraryRequest r)
        {
            UIDocument uidoc = app.ActiveUIDocument;
            Document doc = uidoc.Document;
            if (doc.IsFamilyDocument) return "Откройте проект, а не семейство.";
            var report = new StringBuilder();
            int loaded = 0, existed = 0;
            var failed = new List<string>();

            foreach (LibItem m in r.Items.Where(i => i.Kind == "Материалы"))
            {
                // A material is counted as existing by an exact name match and is not loaded
                // again. A material whose EnsureMaterial call returns the invalid id goes to
                // failed.
                bool had = new FilteredElementCollector(doc).OfClass(typeof(Material)).Any(e => e.Name == m.Name);
                if (had) existed++;
                else if (LibraryTool.EnsureMaterial(app, doc, m.Name) != ElementId.InvalidElementId) loaded++;
                else failed.Add(m.Name);
            }

            // Families and signs are placed by their own flags, so each kind is brought separately.
            var toPlace = new List<FamilySymbol>();
            foreach (string kind in new[] { "Семейства", "Знаки" })
            {
                List<BureauItem> files = r.Items.Where(i => i.Kind == kind && i.Path != null)
                    .Select(i => new BureauItem { File = i.Path, Key = System.IO.Path.GetFileNameWithoutExtension(i.Path) }).ToList();
                if (files.Count == 0) continue;
                // Files already in the project are counted before Bring, so they add to existed. A
                // file still missing after Bring is listed in failed by its name without
                // extension.
                int had = files.Count(i => BureauArch.InProject(doc, i));
                List<Element> symbols = BureauArch.Bring(doc, files, out int n);
                loaded += n;
                existed += had;
                failed.AddRange(files.Where(i => !BureauArch.InProject(doc, i)).Select(i => i.Key));
                // Only the FamilySymbol elements returned by Bring are queued for placement, and
                // only when the flag for that kind is set.
                if (kind == "Семейства" ? r.PlaceFamilies : r.PlaceSymbols) toPlace.AddRange(symbols.OfType<FamilySymbol>());
            }

            List<ProfileDef> profiles = r.Items.Where(i => i.Kind == "Профили").Select(i => i.Tag).OfType<ProfileDef>().ToList();
            string profileReport = null;
            if (profiles.Count > 0)
                ProfileBuilder.Build(app.Application, doc, new ProfilesRequest { Profiles = profiles, PlaceOnWalls = false }, out profileReport);

            report.Append($"Загружено в проект: {loaded}");
            if (existed > 0) report.Append($", уже были в проекте: {existed}");
            report.AppendLine(".");
            // At most six failed names are listed, and an ellipsis marks that more were left out.
            if (failed.Count > 0) report.AppendLine("Не загрузились: " + string.Join(", ", failed.Take(6)) + (failed.Count > 6 ? "…" : "") + ".");
            if (profileReport != null) report.AppendLine(profileReport);

            // Each family is offered in turn; Esc moves on to the next one.
            int placed = 0;
            foreach (FamilySymbol symbol in toPlace)
            {
                // The placed count for a symbol is the difference in its instance count, so 2
                // instances before the prompt and 5 after add 3. The cancel exception is
                // swallowed, so Esc moves on to the next symbol.
                int before = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Count(e => e.GetTypeId() == symbol.Id);
                try { uidoc.PromptForFamilyInstancePlacement(symbol); }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                placed += new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Count(e => e.GetTypeId() == symbol.Id) - before;
            }
            if (toPlace.Count > 0) report.AppendLine($"Поставлено экземпляров: {placed}.");
            // TrimEnd drops the newline left by the last AppendLine.
            return report.ToString().TrimEnd();
        }
    }
}
