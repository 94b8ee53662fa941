// Stand-in for the Revit API (Revit can't be had here): categories, built-in ids, colours, exceptions, transactions and attributes.
namespace Autodesk.Revit.DB
{
    /// <summary>Built-in categories: negative values like Revit's, each distinct.</summary>
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Walls = -2000011, OST_Floors = -2000032, OST_Roofs = -2000035, OST_Doors = -2000023, OST_TitleBlocks = -2000280,
        OST_Ceilings = -2000038, OST_Windows = -2000014, OST_GenericModel = -2000151, OST_StructuralColumns = -2001330,
        OST_Furniture = -2000080, OST_Casework = -2001000, OST_CurtainWallMullions = -2000171, OST_Rooms = -2000160,
        OST_Stairs = -2000120, OST_StairsRailing = -2000126, OST_FurnitureSystems = -2000085, OST_SpecialityEquipment = -2001350,
        OST_PlumbingFixtures = -2001160, OST_Entourage = -2001370, OST_Planting = -2001360, OST_Topography = -2001340,
        OST_CurtainWallPanels = -2000170, OST_Columns = -2000100, OST_Ramps = -2000180, OST_Levels = -2000240,
        OST_LightingFixtures = -2001120, OST_Site = -2001260, OST_Lines = -2000051, OST_StructuralFraming = -2001320,
        OST_Grids = -2000220, OST_GenericAnnotation = -2000150, OST_ElectricalFixtures = -2001060,
        OST_MechanicalEquipment = -2001140, OST_Fascia = -2000260, OST_Railings = -2001126, OST_Sections = -2000200,
        OST_CurtainGrids = -2000320, OST_RvtLinks = -2001352, OST_Cameras = -2000500, OST_DetailComponents = -2002000,
        OST_InvisibleLines = -2000064, OST_Mass = -2003400, OST_Curtain_Systems = -2000340, OST_ScheduleGraphics = -2000570,
        OST_RasterImages = -2000560, OST_Toposolid = -2001355, OST_Sheets = -2003100, OST_Parking = -2001180,
        OST_StructuralFoundation = -2001300, OST_FlexDuctCurves = -2008020, OST_DuctTerminal = -2008013,
        OST_PipeCurves = -2008044, OST_PipeFitting = -2008049, OST_FlexPipeCurves = -2008050, OST_PipeAccessory = -2008055,
        OST_DuctCurves = -2008000, OST_Sprinklers = -2008099, OST_FabricationDuctwork = -2008193,
        OST_FabricationHangers = -2008203, OST_FabricationPipework = -2008208, OST_ElectricalEquipment = -2001040,
        OST_ElectricalCircuit = -2008037, OST_Conduit = -2008132, OST_ConduitFitting = -2008128, OST_DuctFitting = -2008010,
        OST_CableTray = -2008130, OST_CableTrayFitting = -2008126, OST_LightingDevices = -2008087, OST_CurtainWalls = -2000345,
        OST_Parts = -2003000, OST_Reveals = -2000261, OST_RailingTopRail = -2000127, OST_EdgeSlab = -2000262, OST_Gutter = -2000263,
        OST_Cornices = -2000264, OST_DoorTags = -2000460, OST_FurnitureTags = -2000470, OST_KeynoteTags = -2000472,
        OST_MultiCategoryTags = -2000474, OST_ProfileFamilies = -2003020, OST_WallTags = -2000476, OST_WindowTags = -2000478,
        // Categories of the elements the stand-in itself makes (views, sheets' contents, notes, tags).
        OST_Views = -2000279, OST_Viewports = -2000510, OST_TextNotes = -2000300, OST_RoomTags = -2000480, OST_Materials = -2000700
    }

    /// <summary>Built-in parameters (negative values like Revit's, each distinct).</summary>
    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_INSTANCE_COMMENTS = -1010106, CEILING_HEIGHTABOVELEVEL_PARAM = -1007201, FAMILY_LEVEL_PARAM = -1002063,
        FLOOR_HEIGHTABOVELEVEL_PARAM = -1006922, LINE_COLOR = -1140303, LINE_PEN = -1140304, PROFILE_MATERIAL_PARAM = -1001134,
        ROOM_NAME = -1006901, SCHEDULE_LEVEL_PARAM = -1002064, SHEET_HEIGHT = -1007701, SHEET_WIDTH = -1007702,
        TEXT_BACKGROUND = -1003003, TEXT_BOX_VISIBILITY = -1003004, TEXT_FONT = -1003005, TEXT_SHOW_BORDER = -1003006,
        TEXT_SIZE = -1003007, TEXT_STYLE_BOLD = -1003008, TEXT_STYLE_ITALIC = -1003009, TEXT_STYLE_UNDERLINE = -1003010,
        TEXT_WIDTH_SCALE = -1003011, VIEWER_ANNOTATION_CROP_ACTIVE = -1153008, VIEWER_SHOW_SHADOWS = -1005132,
        VIEWER_UNDERLAY_ID = -1153010, VIEWPORT_ATTR_SHOW_LABEL = -1153011, VIEWPORT_ATTR_SHOW_TITLE = -1153012,
        VIEWPORT_SHEET_NAME = -1153013, VIEWPORT_SHEET_NUMBER = -1153014, ROOM_NUMBER = -1006900, ROOM_FINISH_FLOOR = -1006902,
        ROOM_FINISH_WALL = -1006903, ROOM_FINISH_CEILING = -1006904, WALL_ATTR_ROOM_BOUNDING = -1001526
    }

    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }

    /// <summary>A category: one object per document and built-in category; subcategories are kept by name.</summary>
    public partial class Category
    {
        static readonly Dictionary<BuiltInCategory, string> RussianNames = new()
        {
            [BuiltInCategory.OST_Walls] = "Стены", [BuiltInCategory.OST_Floors] = "Перекрытия", [BuiltInCategory.OST_Roofs] = "Крыши",
            [BuiltInCategory.OST_Doors] = "Двери", [BuiltInCategory.OST_Windows] = "Окна", [BuiltInCategory.OST_Ceilings] = "Потолки",
            [BuiltInCategory.OST_Furniture] = "Мебель", [BuiltInCategory.OST_Rooms] = "Помещения", [BuiltInCategory.OST_Stairs] = "Лестницы",
            [BuiltInCategory.OST_Lines] = "Линии", [BuiltInCategory.OST_Levels] = "Уровни", [BuiltInCategory.OST_Grids] = "Оси",
            [BuiltInCategory.OST_GenericModel] = "Обобщенные модели", [BuiltInCategory.OST_Columns] = "Колонны",
            [BuiltInCategory.OST_Sheets] = "Листы", [BuiltInCategory.OST_TitleBlocks] = "Основные надписи",
            [BuiltInCategory.OST_Views] = "Виды", [BuiltInCategory.OST_TextNotes] = "Текстовые примечания"
        };
        static readonly HashSet<BuiltInCategory> Annotations = new()
        {
            BuiltInCategory.OST_GenericAnnotation, BuiltInCategory.OST_Grids, BuiltInCategory.OST_Levels, BuiltInCategory.OST_Sections,
            BuiltInCategory.OST_Cameras, BuiltInCategory.OST_TitleBlocks, BuiltInCategory.OST_Sheets, BuiltInCategory.OST_ScheduleGraphics,
            BuiltInCategory.OST_RasterImages, BuiltInCategory.OST_Views, BuiltInCategory.OST_Viewports, BuiltInCategory.OST_TextNotes,
            BuiltInCategory.OST_RoomTags, BuiltInCategory.OST_DoorTags, BuiltInCategory.OST_FurnitureTags, BuiltInCategory.OST_KeynoteTags,
            BuiltInCategory.OST_MultiCategoryTags, BuiltInCategory.OST_WallTags, BuiltInCategory.OST_WindowTags
        };

        readonly List<Category> _subCategories = new();
        readonly Dictionary<int, int> _lineWeights = new();
        readonly Dictionary<int, Element> _styles = new();

        internal Category(Document document, ElementId id, string name, CategoryType type, Category parent)
        {
            Document = document; Id = id; Name = name; CategoryType = type; Parent = parent;
        }

        public Document Document { get; }
        public ElementId Id { get; }
        public string Name { get; }
        public CategoryType CategoryType { get; }
        public Category Parent { get; }
        public BuiltInCategory BuiltInCategory => Id.Value < 0 ? (BuiltInCategory)Id.Value : BuiltInCategory.INVALID;
        public Color LineColor { get; set; } = new Color(0, 0, 0);
        public CategoryNameMap SubCategories => new CategoryNameMap(_subCategories);

        public static Category GetCategory(Document document, BuiltInCategory category) => document.Settings.Categories.get_Item(category);
        /// <summary>
        /// Only negative ids resolve here, so a subcategory, whose id is positive from
        /// NextCategoryId, gives null; Revit also returns subcategories by their ids.
        /// </summary>
        public static Category GetCategory(Document document, ElementId categoryId) =>
            categoryId != null && categoryId.Value < 0 ? GetCategory(document, (BuiltInCategory)categoryId.Value) : null;

        internal static Category Make(Document document, BuiltInCategory bic)
        {
            // Names come from the Russian table, or else from the enum name with OST_ dropped and
            // underscores turned to spaces, whatever the language; Revit gives each category the
            // localized name of the language it runs in.
            string name = RussianNames.TryGetValue(bic, out string ru) ? ru : bic.ToString().Replace("OST_", "").Replace('_', ' ');
            return new Category(document, new ElementId(bic), name, Annotations.Contains(bic) ? CategoryType.Annotation : CategoryType.Model, null);
        }

        internal Category AddSubcategory(string name)
        {
            if (_subCategories.Any(c => c.Name == name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The name is already in use.");
            var sub = new Category(Document, new ElementId(Document.NextCategoryId()), name, CategoryType, this);
            _subCategories.Add(sub);
            return sub;
        }

        public int? GetLineWeight(GraphicsStyleType type) => _lineWeights.TryGetValue((int)type, out int w) ? w : null;
        public void SetLineWeight(int lineWeight, GraphicsStyleType type) { _lineWeights[(int)type] = lineWeight; }

        /// <summary>The graphics style of this category (one per style type), made on first ask.</summary>
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType type)
        {
            if (!_styles.TryGetValue((int)type, out Element style) || !style.IsValidObject)
            {
                style = new GraphicsStyle(Document) { Name = Name, Category = this };
                _styles[(int)type] = style;
            }
            return (GraphicsStyle)style;
        }

        public override string ToString() => Name;
    }

    /// <summary>Subcategories of a category, enumerable.</summary>
    public partial class CategoryNameMap : IEnumerable<Category>
    {
        readonly List<Category> _items;
        public CategoryNameMap(IEnumerable<Category> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Contains(string name) => _items.Any(c => c.Name == name);
        public Category get_Item(string name) => _items.FirstOrDefault(c => c.Name == name);
        public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The document's categories, one object per built-in category.</summary>
    public partial class Categories : IEnumerable<Category>
    {
        readonly Document _document;
        readonly Dictionary<BuiltInCategory, Category> _items = new();
        internal Categories(Document document) { _document = document; }

        public Category get_Item(BuiltInCategory category)
        {
            if (!_items.TryGetValue(category, out Category c)) _items[category] = c = Category.Make(_document, category);
            return c;
        }
        [System.Runtime.CompilerServices.IndexerName("Item2")]
        public Category this[BuiltInCategory category] => get_Item(category);
        /// <summary>
        /// Size counts, and enumeration lists, only the categories asked for so far, since get_Item
        /// makes each one on first ask; in Revit both cover every category of the document.
        /// </summary>
        public int Size => _items.Count;

        /// <summary>
        /// No transaction is checked here; Revit throws when a subcategory is added while the
        /// document is not modifiable.
        /// </summary>
        public Category NewSubcategory(Category parentCategory, string name) => parentCategory.AddSubcategory(name);

        public IEnumerator<Category> GetEnumerator() => _items.Values.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Duplicating a type: a copy under a new name, which must be free among the types of its class.</summary>
    public partial class ElementType
    {
        /// <summary>
        /// No open transaction is required here, unlike Revit, where duplicating a type is a model
        /// change and throws outside a transaction.
        /// </summary>
        public virtual ElementType Duplicate(string name)
        {
            if (Document.Elements.OfType<ElementType>().Any(t => t.GetType() == GetType() && t.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name is already in use.");
            var copy = (ElementType)CloneInto(Document);
            copy.Name = name;
            return copy;
        }
    }

    public partial class FilterElement : Element
    {
        public FilterElement(Document document) : base(document) { }
    }

    public partial class ParameterFilterElement : FilterElement
    {
        public ParameterFilterElement(Document document) : base(document) { }
    }

    public partial class Settings
    {
        internal Settings(Document document) { Categories = new Categories(document); }
        public Categories Categories { get; }
    }

    public partial class Color
    {
        readonly bool _valid = true;
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        Color() { _valid = false; }
        public static Color InvalidColorValue => new Color();
        public byte Red { get; set; }
        public byte Green { get; set; }
        public byte Blue { get; set; }
        public bool IsValid => _valid;
        public override string ToString() => $"({Red}, {Green}, {Blue})";
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    /// <summary>A transaction: Start/Commit/RollBack only mark the document modifiable; there is no undo.</summary>
    public partial class Transaction : IDisposable
    {
        readonly Document _document;
        TransactionStatus _status = TransactionStatus.Uninitialized;
        public Transaction(Document document, string name) { _document = document; Name = name; }
        public Transaction(Document document) : this(document, "") { }
        public string Name { get; set; }

        public TransactionStatus Start()
        {
            // Only a second Start of this same object throws, and OpenTransactions lets other
            // transactions open at the same time; Revit allows a single open transaction per
            // document and throws on a second.
            if (_status == TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has already been started.");
            _status = TransactionStatus.Started;
            _document.SnapshotForChanges();
            _document.OpenTransactions++;
            _document.TransactionNames.Add(Name);
            return _status;
        }
        public TransactionStatus Start(string name) { Name = name; return Start(); }
        public TransactionStatus Commit() => End(TransactionStatus.Committed);
        public TransactionStatus RollBack() => End(TransactionStatus.RolledBack);
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;

        TransactionStatus End(TransactionStatus status)
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            _status = status;
            _document.OpenTransactions--;
            if (status == TransactionStatus.Committed) { ProcessFailures(_document); _document.RaiseDocumentChanged(Name); }
            return _status;
        }

        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }

    /// <summary>A group of transactions: Assimilate merges them into one (nothing to do without undo).</summary>
    public partial class TransactionGroup : IDisposable
    {
        TransactionStatus _status = TransactionStatus.Uninitialized;
        /// <summary>
        /// The document argument is ignored, so the group is tied to no document and does not track
        /// the transactions run inside it.
        /// </summary>
        public TransactionGroup(Document document, string name) { Name = name; }
        public TransactionGroup(Document document) : this(document, "") { }
        public string Name { get; set; }
        public TransactionStatus Start() { _status = TransactionStatus.Started; return _status; }
        public TransactionStatus Commit() => End(TransactionStatus.Committed);
        public TransactionStatus Assimilate() => End(TransactionStatus.Committed);
        /// <summary>
        /// Rolling back only sets the status here; Revit's group rollback undoes every transaction
        /// committed inside the group.
        /// </summary>
        public TransactionStatus RollBack() => End(TransactionStatus.RolledBack);
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;

        TransactionStatus End(TransactionStatus status)
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group has not been started.");
            return _status = status;
        }

        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }

    public partial class Document
    {
        long _nextCategoryId = 900000000;
        Settings _settings;

        internal int OpenTransactions { get; set; }
        internal List<string> TransactionNames { get; } = new();
        internal long NextCategoryId() => _nextCategoryId++;

        public Settings Settings => _settings ??= new Settings(this);
        /// <summary>True inside a started transaction.</summary>
        public bool IsModifiable => OpenTransactions > 0;
    }
}

namespace Autodesk.Revit.Exceptions
{
    public partial class ApplicationException : System.ApplicationException
    {
        public ApplicationException() { }
        public ApplicationException(string message) : base(message) { }
    }
    public partial class ArgumentException : ApplicationException
    {
        public ArgumentException() { }
        public ArgumentException(string message) : base(message) { }
    }
    public partial class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException() { }
        public InvalidOperationException(string message) : base(message) { }
    }
    /// <summary>What Revit throws when the user presses Esc during a pick.</summary>
    public partial class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException() { }
        public OperationCanceledException(string message) : base(message) { }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}
