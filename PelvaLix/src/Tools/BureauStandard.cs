/*
 * Builds a picker of standard element types from a bureau template document, an optional additions
 * document and folders of .rfa files, loads the user's choice into the active Revit project and
 * then starts placing it. Run is the entry point. It looks up a BureauKind descriptor, and ItemsOf
 * gathers BureauItem entries from the three sources, deduplicated by key. BureauPickerWindow lets
 * the user choose, Bring loads whatever the project lacks in one transaction and resolves each
 * choice to a project element, and Place sets a default type or posts a placement request or Revit
 * command. The template and additions documents are cached in static fields through OpenOnce, so
 * later runs reuse them, and Preview serves thumbnails from a disk cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using PelvaLix.UI;

namespace PelvaLix.Tools;

/// <summary>
/// Descriptor for one ribbon button. Run branches on it: Custom replaces the whole flow, CopyOnly
/// stops after loading, and otherwise DefaultGroup or DefaultCategory chooses how Place makes the
/// picked type the default before Command is posted.
/// </summary>
sealed class BureauKind
{
    public string Id;
    public string Title;
    public string Plural;
    public string RibbonText;
    public string Icon;
    public string Tip;
    /// <summary>
    /// Selects the candidate elements from a source document; it is called on the additions and
    /// template documents. When it is null (as for Sheets), ItemsOf opens neither document.
    /// </summary>
    public Func<Document, IEnumerable<Element>> Items;
    public PostableCommand? Command;
    public ElementTypeGroup? DefaultGroup;
    public BuiltInCategory? DefaultCategory;
    /// <summary>
    /// When true, Run only loads the chosen items and reports counts, without starting any
    /// placement tool.
    /// </summary>
    public bool CopyOnly;
    public Action<UIApplication> Custom;
    /// <summary>
    /// Subfolder names under FamiliesRoot that are scanned for .rfa files; empty by default, so
    /// kinds without folders read only documents.
    /// </summary>
    public string[] Folders = Array.Empty<string>();
}

/// <summary>
/// One entry in the picker. File is set for an .rfa on disk; otherwise Element and Doc point to a
/// type inside an opened source document, and every consumer branches on File != null. For file
/// items Key is the file name without extension, and InProject and Bring treat it as the family
/// name in the project.
/// </summary>
sealed class BureauItem
{
    public string Key;
    public string Group;
    public string Type;
    public Element Element;
    public Document Doc;
    public string File;
    public bool IsNew;
}

static class BureauArch
{
    /// <summary>
    /// Cached source documents, reused by OpenOnce while still valid and pointing at the same path;
    /// _templatePath is kept as the last fallback path for the preview cache folder.
    /// </summary>
    static Document _template, _additions;
    static string _templatePath;

    /// <summary>
    /// If this file does not exist, Additions returns null and items come only from folders and the
    /// template.
    /// </summary>
    public const string AdditionsPath = @"C:\ProgramData\PRIVAVEX\Library\PRIVAVEX Бюро — дополнения.rvt";

    /// <summary>
    /// Categories offered by the Component kind; GroupOf groups these symbols by category name
    /// rather than by family.
    /// </summary>
    static readonly BuiltInCategory[] ComponentCats =
    {
        BuiltInCategory.OST_Furniture, BuiltInCategory.OST_FurnitureSystems, BuiltInCategory.OST_Casework,
        BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_LightingFixtures, BuiltInCategory.OST_ElectricalFixtures,
        BuiltInCategory.OST_SpecialityEquipment, BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_GenericModel,
        BuiltInCategory.OST_Planting, BuiltInCategory.OST_Entourage,
    };
    /// <summary>
    /// Annotation categories offered by the copy-only Tags kind, also grouped by category name.
    /// </summary>
    static readonly BuiltInCategory[] TagCats =
    {
        BuiltInCategory.OST_DoorTags, BuiltInCategory.OST_WindowTags, BuiltInCategory.OST_RoomTags, BuiltInCategory.OST_WallTags,
        BuiltInCategory.OST_FurnitureTags, BuiltInCategory.OST_MultiCategoryTags, BuiltInCategory.OST_KeynoteTags,
    };

    // Порядок — как на ленте (App.cs): строительство, движение, оси и отметки, помещения, оформление.
    // Системные типы ставятся через тип по умолчанию и команду Revit, семейства — сразу.
    public static readonly IReadOnlyList<BureauKind> Kinds = new List<BureauKind>
    {
        new BureauKind { Id = "Wall", Title = "Стена", Plural = "Стены", RibbonText = "Стена", Icon = "bwall",
            Tip = "Стены из шаблона бюро PRIVAVEX: выберите тип — он загрузится в проект, и начнётся постановка стены.",
            Items = d => new FilteredElementCollector(d).OfClass(typeof(WallType)).Cast<WallType>().Where(t => t.Kind != WallKind.Curtain),
            DefaultGroup = ElementTypeGroup.WallType, Command = PostableCommand.ArchitecturalWall },
        new BureauKind { Id = "Door", Title = "Дверь", Plural = "Двери", RibbonText = "Дверь", Icon = "bdoor",
            Tip = "Двери из шаблона и библиотеки бюро PRIVAVEX: выберите дверь — она загрузится в проект, и начнётся постановка.",
            Items = d => Symbols(d, BuiltInCategory.OST_Doors), Command = PostableCommand.Door, Folders = new[] { "01 Двери" } },
        new BureauKind { Id = "Window", Title = "Окно", Plural = "Окна", RibbonText = "Окно", Icon = "bwindow",
            Tip = "Окна из шаблона и библиотеки бюро PRIVAVEX: выберите окно — оно загрузится в проект, и начнётся постановка.",
            Items = d => Symbols(d, BuiltInCategory.OST_Windows), Command = PostableCommand.Window, Folders = new[] { "02 Окна" } },
        new BureauKind { Id = "Component", Title = "Компонент", Plural = "Компоненты", RibbonText = "Компонент", Icon = "bcomponent",
            Tip = "Мебель, оборудование, сантехника и светильники бюро PRIVAVEX по категориям: выберите — и ставьте.",
            Items = d => Symbols(d, ComponentCats), Command = PostableCommand.PlaceAComponent, Folders = new[] { "03 Компоненты" } },
        new BureauKind { Id = "Column", Title = "Колонна", Plural = "Колонны", RibbonText = "Колонна", Icon = "bcolumn",
            Tip = "Колонны из шаблона и библиотеки бюро PRIVAVEX: выберите колонну — она загрузится в проект, и начнётся постановка.",
            Items = d => Symbols(d, BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns),
            Command = PostableCommand.ArchitecturalColumn, Folders = new[] { "04 Колонны" } },
        new BureauKind { Id = "Roof", Title = "Крыша", Plural = "Крыши", RibbonText = "Крыша", Icon = "broof",
            Tip = "Крыши из шаблона бюро PRIVAVEX: выберите тип — он станет типом по умолчанию, и начнётся построение крыши по контуру.",
            Items = d => new FilteredElementCollector(d).OfCategory(BuiltInCategory.OST_Roofs).WhereElementIsElementType(),
            DefaultGroup = ElementTypeGroup.RoofType, Command = PostableCommand.RoofByFootprint },
        new BureauKind { Id = "Ceiling", Title = "Потолок", Plural = "Потолки", RibbonText = "Потолок", Icon = "bceiling",
            Tip = "Потолки из шаблона бюро PRIVAVEX: выберите тип — он станет типом по умолчанию, и начнётся постановка потолка.",
            Items = d => new FilteredElementCollector(d).OfClass(typeof(CeilingType)),
            DefaultGroup = ElementTypeGroup.CeilingType, Command = PostableCommand.Ceiling },
        new BureauKind { Id = "Floor", Title = "Перекрытие", Plural = "Перекрытия", RibbonText = "Перекрытие", Icon = "bfloor",
            Tip = "Перекрытия и полы из шаблона бюро PRIVAVEX: выберите тип — он станет типом по умолчанию, и начнётся построение.",
            Items = d => new FilteredElementCollector(d).OfClass(typeof(FloorType)),
            DefaultGroup = ElementTypeGroup.FloorType, Command = PostableCommand.ArchitecturalFloor },
        new BureauKind { Id = "Curtain", Title = "Витраж", Plural = "Витражи", RibbonText = "Витраж", Icon = "bcurtain",
            Tip = "Витражи из шаблона бюро PRIVAVEX: выберите тип — он станет типом стены по умолчанию, и начнётся постановка.",
            Items = d => new FilteredElementCollector(d).OfClass(typeof(WallType)).Cast<WallType>().Where(t => t.Kind == WallKind.Curtain),
            DefaultGroup = ElementTypeGroup.WallType, Command = PostableCommand.ArchitecturalWall },
        new BureauKind { Id = "Stair", Title = "Лестница", Plural = "Лестницы", RibbonText = "Лестница", Icon = "bstair",
            Tip = "Лестницы из шаблона бюро PRIVAVEX: выберите тип — он станет типом по умолчанию, и начнётся построение лестницы.",
            Items = d => new FilteredElementCollector(d).OfCategory(BuiltInCategory.OST_Stairs).WhereElementIsElementType(),
            DefaultGroup = ElementTypeGroup.StairsType, Command = PostableCommand.Stair },
        new BureauKind { Id = "Railing", Title = "Ограждение", Plural = "Ограждения", RibbonText = "Ограждение", Icon = "brailing",
            Tip = "Ограждения из шаблона бюро PRIVAVEX: выберите тип — он станет типом по умолчанию, и начнётся эскиз ограждения.",
            Items = d => new FilteredElementCollector(d).OfCategory(BuiltInCategory.OST_StairsRailing).WhereElementIsElementType(),
            DefaultGroup = ElementTypeGroup.StairsRailingType, Command = PostableCommand.Railing },
        new BureauKind { Id = "Grid", Title = "Ось", Plural = "Оси", RibbonText = "Ось", Icon = "bgrid",
            Tip = "Оси бюро PRIVAVEX: выберите тип осей — он станет типом по умолчанию, и начнётся построение оси.",
            Items = d => new FilteredElementCollector(d).OfCategory(BuiltInCategory.OST_Grids).WhereElementIsElementType(),
            DefaultGroup = ElementTypeGroup.GridType, Command = PostableCommand.Grid },
        new BureauKind { Id = "Section", Title = "Разрез", Plural = "Разрезы", RibbonText = "Разрез", Icon = "bsection",
            Tip = "Разрезы бюро PRIVAVEX: выберите тип разреза — он станет типом по умолчанию, и начнётся построение разреза.",
            Items = d => ViewTypes(d, ViewFamily.Section),
            DefaultGroup = ElementTypeGroup.ViewTypeSection, Command = PostableCommand.Section },
        new BureauKind { Id = "Elevation", Title = "Фасад", Plural = "Фасады", RibbonText = "Фасад", Icon = "belevation",
            Tip = "Фасады и развёртки бюро PRIVAVEX: выберите тип — он станет типом по умолчанию, и начнётся постановка марки фасада.",
            Items = d => ViewTypes(d, ViewFamily.Elevation),
            DefaultGroup = ElementTypeGroup.ViewTypeElevation, Command = PostableCommand.Elevation },
        new BureauKind { Id = "Level", Title = "Уровень", Plural = "Уровни", RibbonText = "Уровень", Icon = "blevel",
            Tip = "Уровни бюро PRIVAVEX: выберите тип уровня — он станет типом по умолчанию, и начнётся построение уровня.",
            Items = d => new FilteredElementCollector(d).OfCategory(BuiltInCategory.OST_Levels).WhereElementIsElementType(),
            DefaultGroup = ElementTypeGroup.LevelType, Command = PostableCommand.Level },
        new BureauKind { Id = "RoomTag", Title = "Марка помещения", Plural = "Марки помещений", RibbonText = "Марка\nпомещения", Icon = "broomtag",
            Tip = "Марки помещений бюро PRIVAVEX: выберите марку — она станет маркой по умолчанию, и начнётся маркировка помещений.",
            Items = d => Symbols(d, BuiltInCategory.OST_RoomTags),
            DefaultCategory = BuiltInCategory.OST_RoomTags, Command = PostableCommand.TagRoom },
        new BureauKind { Id = "Tags", Title = "Марки", Plural = "Марки", RibbonText = "Марки", Icon = "btags", CopyOnly = true,
            Tip = "Марки бюро PRIVAVEX (двери, окна, стены, мебель…): отметьте нужные — они загрузятся в проект. То, что уже есть, не дублируется.",
            Items = d => Symbols(d, TagCats) },
        new BureauKind { Id = "Profiles", Title = "Профили", Plural = "Профили", RibbonText = "Профили", Icon = "bprofiles", CopyOnly = true,
            Tip = "Профили бюро PRIVAVEX — плинтусы, карнизы, молдинги: отметьте нужные — они загрузятся в проект.",
            Items = d => Symbols(d, BuiltInCategory.OST_ProfileFamilies) },
        new BureauKind { Id = "Sheets", Title = "Листы бюро", Plural = "Листы", RibbonText = "Листы", Icon = "bsheets",
            Tip = "Листы альбома бюро PRIVAVEX: зоны листа, штамп из шаблона бюро и виды проекта по местам.",
            Custom = BureauSheets.Run },
        new BureauKind { Id = "ViewTemplates", Title = "Шаблоны видов", Plural = "Шаблоны видов", RibbonText = "Шаблоны\nвидов", Icon = "bviewtemplates",
            CopyOnly = true,
            Tip = "Шаблоны видов бюро PRIVAVEX: отметьте нужные — они загрузятся в проект. То, что уже есть, не дублируется.",
            Items = d => new FilteredElementCollector(d).OfClass(typeof(View)).Cast<View>().Where(v => v.IsTemplate) },
        new BureauKind { Id = "TitleBlocks", Title = "Штампы", Plural = "Штампы", RibbonText = "Штампы", Icon = "btitleblocks", CopyOnly = true,
            Tip = "Основные надписи (штампы) бюро PRIVAVEX: отметьте нужные — они загрузятся в проект. Листы со штампом — кнопкой «Листы».",
            Items = d => Symbols(d, BuiltInCategory.OST_TitleBlocks) },
    };

    /// <summary>
    /// Root of the .rfa folders listed in BureauKind.Folders, and of the pre-rendered previews used
    /// by Preview for file items.
    /// </summary>
    static string FamiliesRoot => Path.Combine(LibraryTool.Root, "Семейства");

    /// <summary>
    /// Family symbols in any of the given categories; params lets the kind table pass one category
    /// or a whole array.
    /// </summary>
    static IEnumerable<Element> Symbols(Document d, params BuiltInCategory[] cats) =>
        new FilteredElementCollector(d).OfClass(typeof(FamilySymbol))
            .WherePasses(new ElementMulticategoryFilter(cats)).Cast<Element>();

    /// <summary>
    /// View family types of one family, such as all section types; used by the Section and
    /// Elevation kinds.
    /// </summary>
    static IEnumerable<Element> ViewTypes(Document d, ViewFamily family) =>
        new FilteredElementCollector(d).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
            .Where(t => t.ViewFamily == family);

    /// <summary>
    /// First throws if no kind has this id, so callers must pass one of the ids in Kinds.
    /// </summary>
    public static BureauKind Kind(string id) => Kinds.First(k => k.Id == id);

    /// <summary>
    /// Resolves a document in three steps: the cached one if it is still valid and has the same
    /// path (case-insensitive), else a document Revit already has open with that path, else a fresh
    /// open. Each result is stored back through cache. Errors from OpenDocumentFile are not caught
    /// here.
    /// </summary>
    static Document OpenOnce(Autodesk.Revit.ApplicationServices.Application app, string path, ref Document cache)
    {
        try
        {
            // A throw while reading the cached object is treated as a cache miss, and the search
            // falls through to the open documents.
            if (cache != null && cache.IsValidObject && string.Equals(cache.PathName, path, StringComparison.OrdinalIgnoreCase))
                return cache;
        }
        catch
        {
        }

        // Reusing an already open document avoids a second open of the same file; a document whose
        // path cannot be read is skipped.
        foreach (Document open in app.Documents)
        {
            try
            {
                if (string.Equals(open.PathName, path, StringComparison.OrdinalIgnoreCase))
                {
                    return cache = open;
                }
            }
            catch
            {
            }
        }

        return cache = app.OpenDocumentFile(path);
    }

    /// <summary>
    /// Returns null when BureauTemplate.Find finds no template. An open failure propagates, and
    /// ItemsOf turns it into a problem message.
    /// </summary>
    public static Document Template(Autodesk.Revit.ApplicationServices.Application app)
    {
        string path = BureauTemplate.Find();
        if (path == null) return null;
        _templatePath = path;
        return OpenOnce(app, path, ref _template);
    }

    /// <summary>
    /// The additions document is optional: a missing file or any failure while opening gives null
    /// instead of an exception.
    /// </summary>
    public static Document Additions(Autodesk.Revit.ApplicationServices.Application app)
    {
        if (!File.Exists(AdditionsPath)) return null;
        try
        {
            return OpenOnce(app, AdditionsPath, ref _additions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Identity used for deduplication in ItemsOf and matching in FindInProject. A type of family
    /// "Basic Wall" named "200" gives "Basic Wall : 200"; a view gets a fixed prefix plus its name;
    /// any other element uses its name alone.
    /// </summary>
    public static string Key(Element e) =>
        e is View v ? "Шаблон вида : " + v.Name
        : e is ElementType t ? t.FamilyName + " : " + t.Name
        : e.Name;

    /// <summary>
    /// Group heading in the picker: views by view type, Component and Tags symbols by category name
    /// (falling back to family name), other types by family name, and non-types by an empty string.
    /// </summary>
    static string GroupOf(BureauKind kind, Element e)
    {
        if (e is View v) return v.ViewType.ToString();
        if (e is FamilySymbol s && (kind.Id == "Component" || kind.Id == "Tags"))
            return s.Category?.Name ?? s.FamilyName;
        return (e as ElementType)?.FamilyName ?? "";
    }

    /// <summary>
    /// Collects items in priority order: additions first, then .rfa files, then the template. The
    /// first entry with a given key wins, so a same-named template type is hidden behind an
    /// additions one. The list can be empty with problem still null, and Run then reports a generic
    /// message.
    /// </summary>
    public static List<BureauItem> ItemsOf(Autodesk.Revit.ApplicationServices.Application app, BureauKind kind, out string problem)
    {
        problem = null;
        var all = new List<BureauItem>();
        var seen = new HashSet<string>();
        var comparer = new NaturalComparer();

        // Kinds without Items never open the additions document.
        Document additions = kind.Items == null ? null : Additions(app);
        if (additions != null)
        {
            // Only additions elements whose name starts with "NY " are offered. The natural
            // comparer sorts "Type 2" before "Type 10".
            foreach (Element e in kind.Items(additions).Where(x => (x.Name ?? "").StartsWith("NY ")).OrderBy(Key, comparer))
            {
                // HashSet.Add returns false for a key already seen, so duplicates keep the first
                // entry.
                if (seen.Add(Key(e)))
                {
                    all.Add(new BureauItem { Element = e, Doc = additions, Key = Key(e),
                        Group = "Новое · " + GroupOf(kind, e),
                        Type = e is View v ? v.Name : e.Name, IsNew = true });
                }
            }
        }

        foreach (string folder in kind.Folders)
        {
            string dir = Path.Combine(FamiliesRoot, folder);
            if (!Directory.Exists(dir)) continue;
            // Leading digits and whitespace are stripped from the folder name for the group
            // heading, so "01 Двери" becomes "Двери".
            string group = System.Text.RegularExpressions.Regex.Replace(folder, @"^\d+\s*", "");
            foreach (string path in Directory.GetFiles(dir, "*.rfa").OrderBy(x => x, comparer))
            {
                string name = Path.GetFileNameWithoutExtension(path);
                // The "rfa:" prefix keeps file keys apart from element keys. A file name repeated
                // in a later folder is skipped.
                if (!seen.Add("rfa:" + name)) continue;
                // The display name drops the three-character "NY " prefix when present, while Key
                // keeps the full file name.
                all.Add(new BureauItem { File = path, Key = name, Group = "Новое · " + group,
                    Type = name.StartsWith("NY ") ? name.Substring(3) : name, IsNew = true });
            }
        }

        // The template is consulted only for kinds that can select elements from a document.
        if (kind.Items != null)
        {
            Document template = null;
            try
            {
                template = Template(app);
            }
            catch (Exception ex)
            {
                // The error is recorded but collection goes on, so additions and folder items
                // found earlier are still returned.
                problem = "Не удалось открыть шаблон бюро PRIVAVEX: " + ex.Message;
            }
            if (template != null)
            {
                // элемент из дополнений побеждает одноимённый элемент из шаблона
                foreach (Element e in kind.Items(template).OrderBy(Key, comparer))
                {
                    if (seen.Add(Key(e)))
                    {
                        all.Add(new BureauItem { Element = e, Doc = template, Key = Key(e),
                            Group = GroupOf(kind, e), Type = e is View v ? v.Name : e.Name });
                    }
                }
            }
            else if (all.Count == 0 && problem == null)
            {
                // This message is set only when nothing at all was found and no open error was
                // already recorded.
                problem = "Шаблон бюро PRIVAVEX не найден в библиотеке (C:\\ProgramData\\PRIVAVEX\\Library). Установите библиотеку PRIVAVEX.";
            }
        }

        return all;
    }

    /// одноимённый элемент того же типа в проекте (шаблонные виды — по «Шаблон вида : имя»)
    public static Element FindInProject(Document doc, Element source)
    {
        // Projects are searched by the same Key as the source element, so a type counts as present
        // when its family and type names match.
        string key = Key(source);
        // View templates are matched only against views with IsTemplate set, never ordinary views.
        if (source is View)
            return new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().FirstOrDefault(v => v.IsTemplate && Key(v) == key);
        // Symbols are filtered by the FamilySymbol base class; other types use their own runtime
        // class.
        Type type = source is FamilySymbol ? typeof(FamilySymbol) : source.GetType();
        try
        {
            return new FilteredElementCollector(doc).OfClass(type).WhereElementIsElementType().FirstOrDefault(x => Key(x) == key);
        }
        catch
        {
            // If OfClass rejects the class, this fallback scans all element types and compares the
            // exact runtime type and key.
            return new FilteredElementCollector(doc).WhereElementIsElementType().FirstOrDefault(x => x.GetType() == source.GetType() && Key(x) == key);
        }
    }

    /// <summary>
    /// Family names are compared exactly (case-sensitive); the first match is returned.
    /// </summary>
    static Family FamilyByName(Document doc, string name) =>
        new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(f => f.Name == name);

    /// <summary>
    /// File items are present when a family named like the file exists; element items when
    /// FindInProject finds a match.
    /// </summary>
    public static bool InProject(Document doc, BureauItem item) =>
        item.File != null ? FamilyByName(doc, item.Key) != null : FindInProject(doc, item.Element) != null;

    /// <summary>
    /// On type-name clashes during copying, the project's existing types are kept instead of the
    /// source's.
    /// </summary>
    internal sealed class KeepDestination : IDuplicateTypeNamesHandler
    {
        public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args) => DuplicateTypeAction.UseDestinationTypes;
    }

    /// привозит выбранное в проект; возвращает символы/типы во входном порядке
    public static List<Element> Bring(Document doc, IList<BureauItem> items, out int loaded)
    {
        loaded = 0;
        // Presence is checked before the transaction, so items already in the project are neither
        // copied nor counted in loaded.
        var missing = items.Where(i => !InProject(doc, i)).ToList();
        if (missing.Count > 0)
        {
            // All missing items are brought in within one transaction, so the project gets a
            // single undo step for the whole load.
            using var tx = new Transaction(doc, "PRIVAVEX: загрузить из бюро");
            tx.Start();
            RevitHelpers.Quiet(tx);
            var options = new CopyPasteOptions();
            options.SetDuplicateTypeNamesHandler(new KeepDestination());
            // Each item has its own try, so one failing copy or load is skipped without aborting
            // the others; loaded counts only successes.
            foreach (BureauItem item in missing)
            {
                try
                {
                    if (item.File != null)
                    {
                        // LoadFamily returns false when the family was not loaded, and loaded is
                        // then left unchanged.
                        if (doc.LoadFamily(item.File, out Family _)) loaded++;
                    }
                    else
                    {
                        // Copies the single type by id with an identity transform; KeepDestination
                        // decides any name clashes with existing types.
                        ElementTransformUtils.CopyElements(item.Doc, new List<ElementId> { item.Element.Id }, doc, Transform.Identity, options);
                        loaded++;
                    }
                }
                catch
                {
                }
            }
            tx.Commit();
        }

        // The second pass resolves every chosen item, in input order, to its project element.
        // Items that cannot be resolved are left out, so the result may be shorter than items.
        var result = new List<Element>();
        foreach (BureauItem item in items)
        {
            if (item.File != null)
            {
                Family family = FamilyByName(doc, item.Key);
                // A file item resolves to its family's first symbol; a family with no symbols
                // yields no id and is skipped.
                ElementId id = family?.GetFamilySymbolIds().FirstOrDefault();
                if (id != null && doc.GetElement(id) is FamilySymbol symbol)
                {
                    // An inactive symbol is activated in its own transaction before it is
                    // returned; an activation failure is ignored and the symbol is still returned.
                    if (!symbol.IsActive)
                    {
                        using var tx = new Transaction(doc, "PRIVAVEX: активировать тип");
                        tx.Start();
                        try
                        {
                            symbol.Activate();
                        }
                        catch
                        {
                        }
                        tx.Commit();
                    }
                    result.Add(symbol);
                }
            }
            else if (FindInProject(doc, item.Element) is Element found)
            {
                result.Add(found);
            }
        }
        return result;
    }

    /// <summary>
    /// Wraps plain elements from one source document as items so they share the same load and
    /// resolve logic.
    /// </summary>
    public static List<Element> Bring(Document doc, Document source, IList<Element> items, out int loaded) =>
        Bring(doc, items.Select(e => new BureauItem { Element = e, Doc = source, Key = Key(e) }).ToList(), out loaded);

    /// интерактивные инструменты; возвращает сообщение для отчёта (или null)
    public static string Place(UIApplication app, BureauKind kind, ElementType type)
    {
        // Requires an active UI document.
        UIDocument ui = app.ActiveUIDocument;
        Document doc = ui.Document;

        // прямое размещение пропускается, когда нужно задать тип по умолчанию
        bool differentTool = kind.DefaultGroup.HasValue || kind.DefaultCategory.HasValue;
        // Kinds with no default group or category first try direct placement of the exact type;
        // null means the tool started and there is nothing to report.
        if (!differentTool)
        {
            try
            {
                if (ui.CanPlaceElementType(type))
                {
                    ui.PostRequestForElementTypePlacement(type);
                    return null;
                }
            }
            catch
            {
            }
        }

        // Makes the picked type the default so the posted Revit command starts with it; a failure
        // is swallowed and the command is still posted.
        if (differentTool)
        {
            using var tx = new Transaction(doc, "PRIVAVEX: тип по умолчанию");
            tx.Start();
            try
            {
                if (kind.DefaultGroup.HasValue)
                {
                    // System families such as walls, roofs and view types use the element type
                    // group.
                    doc.SetDefaultElementTypeId(kind.DefaultGroup.Value, type.Id);
                }
                else
                {
                    // Room tags use the category's default family type instead.
                    doc.SetDefaultFamilyTypeId(new ElementId(kind.DefaultCategory.Value), type.Id);
                }
            }
            catch
            {
            }
            tx.Commit();
        }
        else
        {
            try
            {
                if (ui.CanPlaceElementType(type))
                {
                    ui.PostRequestForElementTypePlacement(type);
                    return null;
                }
            }
            catch
            {
            }
        }

        // The posted command runs after the current API call returns, so a successful post returns
        // null with nothing to report.
        if (kind.Command.HasValue)
        {
            try
            {
                app.PostCommand(RevitCommandId.LookupPostableCommandId(kind.Command.Value));
                return null;
            }
            catch (Exception ex)
            {
                // Reached when the command cannot be looked up or posted; the type is already
                // loaded by then.
                return "Тип загружен в проект, но команду запустить не удалось: " + ex.Message;
            }
        }
        // Kinds without a command only report that the type was loaded.
        return "«" + type.Name + "» загружен в проект.";
    }

    public static void Run(UIApplication app, string kindId)
    {
        // Kind throws for an unknown id, so the ribbon must pass ids from Kinds.
        BureauKind kind = Kind(kindId);
        // Custom kinds, such as Sheets, skip item collection, the picker and loading entirely.
        if (kind.Custom != null)
        {
            kind.Custom(app);
            return;
        }

        Document doc = app.ActiveUIDocument.Document;
        List<BureauItem> all = ItemsOf(app.Application, kind, out string problem);
        // With nothing to show, the problem from ItemsOf is preferred over the generic empty
        // message.
        if (all.Count == 0)
        {
            RevitHelpers.Report(problem ?? "В бюро нет элементов «" + kind.Plural + "».");
            return;
        }

        var picker = new BureauPickerWindow(kind, doc, all);
        // Owning the dialog by Revit's main window keeps it modal above Revit.
        new System.Windows.Interop.WindowInteropHelper(picker).Owner = app.MainWindowHandle;
        picker.ShowDialog();
        // A closed dialog or an empty choice ends the run without touching the project.
        if (picker.Chosen == null || picker.Chosen.Count == 0) return;

        List<Element> found = Bring(doc, picker.Chosen, out int loaded);

        // Copy-only kinds and multiple picks stop after loading. "Already there" is computed as
        // chosen minus loaded, so picking 5 with 3 loaded reports 3 and 2.
        if (kind.CopyOnly || picker.Chosen.Count > 1)
        {
            RevitHelpers.Report($"{kind.Plural}: загружено в проект {loaded}, уже были {picker.Chosen.Count - loaded}." +
                (kind.Id == "TitleBlocks" ? "\nЛисты со штампом бюро — кнопкой «Листы»." : ""));
            return;
        }

        // Single placement needs the choice to resolve to an ElementType in the project; otherwise
        // a failure is reported.
        if (found.Count == 0 || found[0] is not ElementType type)
        {
            RevitHelpers.Report("Не удалось загрузить «" + picker.Chosen[0].Key + "» в проект.");
            return;
        }

        // Place returns a message only when placement could not start directly.
        string note = Place(app, kind, type);
        if (note != null) RevitHelpers.Report(note);
    }

    /// <summary>
    /// File items use a pre-rendered PNG named after their key under the families root, or null
    /// when none exists; element items fall through to rendering with their source path.
    /// </summary>
    public static string Preview(BureauItem item, int size = 128)
    {
        if (item.File != null)
        {
            string png = Path.Combine(FamiliesRoot, "_превью", item.Key + ".png");
            return File.Exists(png) ? png : null;
        }
        return Preview(item.Element, size, item.Doc?.PathName);
    }

    // штатное превью типа (ElementType.GetPreviewImage через отражение) с кэшем на диске
    public static string Preview(Element e, int size = 128, string sourcePath = null)
    {
        // Only element types have previews; anything else returns null.
        if (e is not ElementType type) return null;
        try
        {
            // The cache folder is keyed by the source file path: the explicit path, else the
            // element's document path, else the last template path, else an empty string.
            string file = sourcePath ?? e.Document?.PathName ?? _templatePath ?? "";
            // Hex of the first 4 bytes of the SHA-256 of the lower-cased path, giving 8 hex
            // characters. The last-write ticks added below change the folder when the source file
            // is saved again, and a missing file gives "0".
            string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(file.ToLowerInvariant())), 0, 4);
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PelvaLix", "BureauPreviews",
                hash + "_" + (File.Exists(file) ? File.GetLastWriteTimeUtc(file).Ticks.ToString("X") : "0"));
            Directory.CreateDirectory(dir);
            // One file per type id and size, so the same type at 64 and at 128 pixels is cached
            // separately.
            string path = Path.Combine(dir, RevitHelpers.IdValue(type.Id) + "_" + size + ".png");
            // A zero-length file is a cached "no preview" marker, so Revit is not asked again for
            // that type.
            if (File.Exists(path)) return new FileInfo(path).Length > 0 ? path : null;

            // GetPreviewImage is called by reflection. Its single parameter type is constructed
            // with width and height both equal to size.
            MethodInfo method = typeof(ElementType).GetMethod("GetPreviewImage");
            object options = Activator.CreateInstance(method.GetParameters()[0].ParameterType, size, size);
            object image = method.Invoke(type, new[] { options });
            if (image == null)
            {
                // A null image writes the empty marker file so later calls return null from the
                // cache.
                File.WriteAllBytes(path, Array.Empty<byte>());
                return null;
            }
            // The returned image is saved through its Save(string) method, then disposed if it
            // implements IDisposable.
            image.GetType().GetMethod("Save", new[] { typeof(string) }).Invoke(image, new object[] { path });
            (image as IDisposable)?.Dispose();
            return path;
        }
        catch
        {
            // Any failure returns null without writing a marker, so the next call tries again.
            return null;
        }
    }
}

/// <summary>
/// Rules for choosing a view; Schedule is true exactly when Types contains ViewType.Schedule.
/// </summary>
sealed class ViewMatch
{
    public bool Require;
    public Func<View, bool> Accept;
    public bool Schedule => Types.Contains(ViewType.Schedule);
    public ViewType[] Types = Array.Empty<ViewType>();
    public string[] Keys = Array.Empty<string>();
    public string[] Soft = Array.Empty<string>();
    public string[] Exclude = Array.Empty<string>();
}

/// <summary>
/// A named area with position X, Y and size W, H, plus a kind, a style, a variant number,
/// view-matching rules and an optional function that produces text content from a document.
/// </summary>
sealed class SheetZone
{
    public string Name;
    public ZoneKind Kind;
    public double X;
    public double Y;
    public double W;
    public double H;
    public PlanStyle Style;
    public int Variant;
    public ViewMatch Match;
    public Func<Document, string> Content;
    public string Sample;
}
