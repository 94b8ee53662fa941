// Stand-in for the Revit API (Revit can't be had here): the application (documents by path, events), the document's project-wide members, units and change events.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>The host application: it keeps the open documents and the documents that the host's part registered by path.</summary>
    public partial class Application
    {
        /// <summary>Revit's shortest curve, in feet (1/32 inch nearly).</summary>
        internal const double CurveTolerance = 0.00256026455729167;

        readonly Dictionary<string, Document> _byPath = new(StringComparer.OrdinalIgnoreCase);
        readonly List<Document> _open = new();

        public Application() { }

        public string VersionNumber { get; set; } = "2024";
        public double ShortCurveTolerance => CurveTolerance;
        public DocumentSet Documents => new DocumentSet(_open.Where(d => d.IsValidObject));
        /// <summary>Assets of the material library (the host's part adds them).</summary>
        public IList<Autodesk.Revit.DB.Visual.Asset> LibraryAssets { get; } = new List<Autodesk.Revit.DB.Visual.Asset>();

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;

        /// <summary>The host's part: the document that opening this path (a project, template or family file) gives.</summary>
        public void RegisterDocument(string path, Document document) { _byPath[path] = document; document.PathName = path; }

        /// <summary>The host's part: a document that is open in this application.</summary>
        public void AddDocument(Document document)
        {
            document.Application = this;
            document.IsValidObject = true;
            if (!_open.Contains(document)) _open.Add(document);
        }

        internal Document Registered(string path) =>
            _byPath.TryGetValue(path, out Document d) ? d : throw new System.IO.FileNotFoundException("No such Revit file.", path);

        public Document OpenDocumentFile(string modelPath)
        {
            Document document = Registered(modelPath);
            document.PathName = modelPath;
            AddDocument(document);
            return document;
        }

        /// <summary>A new project holding a copy of everything in the template.</summary>
        public Document NewProjectDocument(string templateFileName)
        {
            Document template = Registered(templateFileName);
            var document = new Document("Project1");
            AddDocument(document);
            ElementTransformUtils.CopyElements(template, template.Elements.Select(e => e.Id).ToList(), document, Transform.Identity, null);
            return document;
        }

        public IList<Autodesk.Revit.DB.Visual.Asset> GetAssets(Autodesk.Revit.DB.Visual.AssetType assetType) => LibraryAssets.ToList();

        internal void OnDocumentChanged(DocumentChangedEventArgs args) => DocumentChanged?.Invoke(this, args);
        internal void OnDocumentClosing(Document document) => DocumentClosing?.Invoke(this, new DocumentClosingEventArgs(document));

        internal void Closed(Document document) => _open.Remove(document);
    }
}

namespace Autodesk.Revit.DB
{
    public partial class DocumentSet : IEnumerable<Document>
    {
        readonly List<Document> _items;
        public DocumentSet(IEnumerable<Document> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator<Document> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum ElementTypeGroup { TextNoteType, WallType, FloorType, CeilingType, RoofType, LevelType, GridType, StairsType, StairsRailingType, ViewTypeSection, ViewTypeElevation }

    public partial class SaveAsOptions
    {
        public bool OverwriteExistingFile { get; set; }
    }

    public partial class LinkElementId
    {
        public LinkElementId(ElementId hostElementId) { HostElementId = hostElementId; }
        public ElementId HostElementId { get; }
        public ElementId LinkInstanceId => ElementId.InvalidElementId;
        public ElementId LinkedElementId => ElementId.InvalidElementId;
    }

    /// <summary>The document's members that are project-wide: application, defaults, families, saving, paint, rooms.</summary>
    public partial class Document
    {
        Autodesk.Revit.ApplicationServices.Application _application;
        Autodesk.Revit.Creation.Document _create;
        Units _units;
        readonly Dictionary<ElementTypeGroup, ElementId> _defaultTypes = new();
        readonly Dictionary<ElementId, ElementId> _defaultFamilyTypes = new();
        readonly Dictionary<(ElementId, Face), ElementId> _paint = new();
        Dictionary<ElementId, string> _before;

        /// <summary>The application the document is open in (a plain one of its own when the host's part gave none).</summary>
        public Autodesk.Revit.ApplicationServices.Application Application
        {
            get { if (_application == null) new Autodesk.Revit.ApplicationServices.Application().AddDocument(this); return _application; }
            internal set => _application = value;
        }

        public Autodesk.Revit.Creation.Document Create => _create ??= new Autodesk.Revit.Creation.Document(this);
        public PhaseArray Phases => new PhaseArray(Elements.OfType<Phase>());
        public ProjectInfo ProjectInformation => Elements.OfType<ProjectInfo>().FirstOrDefault();
        public SiteLocation SiteLocation => Elements.OfType<SiteLocation>().FirstOrDefault();
        public Units GetUnits() => _units ??= new Units();

        /// <summary>The default type of the group: the one set, else the first type of the class (or view family) the group names.</summary>
        public ElementId GetDefaultElementTypeId(ElementTypeGroup group)
        {
            if (_defaultTypes.TryGetValue(group, out ElementId id) && Contains(id)) return id;
            ElementType first = group switch
            {
                ElementTypeGroup.ViewTypeSection => Elements.OfType<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.Section),
                ElementTypeGroup.ViewTypeElevation => Elements.OfType<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.Elevation),
                ElementTypeGroup.StairsRailingType => Elements.OfType<ElementType>().FirstOrDefault(t => t.GetType().Name == "RailingType"),
                _ => Elements.OfType<ElementType>().FirstOrDefault(t => t.GetType().Name == group.ToString())
            };
            return first?.Id ?? ElementId.InvalidElementId;
        }
        public void SetDefaultElementTypeId(ElementTypeGroup group, ElementId elementTypeId)
        {
            if (!(GetElement(elementTypeId) is ElementType)) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a type of this document.");
            _defaultTypes[group] = elementTypeId;
        }
        public ElementId GetDefaultFamilyTypeId(ElementId familyCategoryId) =>
            _defaultFamilyTypes.TryGetValue(familyCategoryId, out ElementId id) ? id : ElementId.InvalidElementId;
        public void SetDefaultFamilyTypeId(ElementId familyCategoryId, ElementId familyTypeId)
        {
            if (!(GetElement(familyTypeId) is FamilySymbol)) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a family type of this document.");
            _defaultFamilyTypes[familyCategoryId] = familyTypeId;
        }

        /// <summary>Loads the family file that the host's part registered: a Family named after the file, with copies of its types.</summary>
        public bool LoadFamily(string filename, out Family family)
        {
            Document source = Application.Registered(filename);
            string name = System.IO.Path.GetFileNameWithoutExtension(filename);
            if (Elements.OfType<Family>().Any(f => f.Name == name)) { family = null; return false; }
            family = new Family(this) { Name = name };
            foreach (FamilySymbol symbol in source.Elements.OfType<FamilySymbol>().ToList())
            {
                var copy = (FamilySymbol)symbol.CloneInto(this);
                if (symbol.Category != null) copy.Category = Settings.Categories.get_Item(symbol.Category.BuiltInCategory);
                copy.Family = family;
            }
            return true;
        }

        /// <summary>Writes the file (placeholder content) and keeps the document under its new path.</summary>
        public void SaveAs(string filepath, SaveAsOptions options)
        {
            if (System.IO.File.Exists(filepath) && !(options?.OverwriteExistingFile ?? false))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The file already exists.");
            System.IO.File.WriteAllText(filepath, "Revit stand-in document: " + Title);
            Title = System.IO.Path.GetFileNameWithoutExtension(filepath);
            Application.RegisterDocument(filepath, this);
        }

        public bool Close(bool saveModified)
        {
            Application.OnDocumentClosing(this);
            Application.Closed(this);
            IsValidObject = false;
            return true;
        }

        /// <summary>Element types that no element uses, in the given categories (all when the set is empty).</summary>
        public ISet<ElementId> GetUnusedElements(ISet<ElementId> categories)
        {
            var used = new HashSet<ElementId>(Elements.Select(e => e.TypeId));
            used.UnionWith(_defaultTypes.Values);
            used.UnionWith(_defaultFamilyTypes.Values);
            return new HashSet<ElementId>(Elements.OfType<ElementType>()
                .Where(t => !used.Contains(t.Id) && (categories.Count == 0 || (t.Category != null && categories.Contains(t.Category.Id)))).Select(t => t.Id));
        }

        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

        /// <summary>Paint is kept per element and face (faces of placed geometry count as the face they came from).</summary>
        public void Paint(ElementId elementId, Face face, ElementId materialId)
        {
            if (!Contains(elementId) || !(GetElement(materialId) is Material))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element or the material is not in the document.");
            _paint[(elementId, face.Source ?? face)] = materialId;
        }
        public void RemovePaint(ElementId elementId, Face face)
        {
            if (!_paint.Remove((elementId, face.Source ?? face))) throw new Autodesk.Revit.Exceptions.ArgumentException("The face is not painted.");
        }
        public bool IsPainted(ElementId elementId, Face face) => _paint.ContainsKey((elementId, face.Source ?? face));
        internal ElementId GetPaintMaterial(ElementId elementId, Face face) =>
            _paint.TryGetValue((elementId, face.Source ?? face), out ElementId m) ? m : null;

        /// <summary>The room whose boundary holds the point.</summary>
        public Autodesk.Revit.DB.Architecture.Room GetRoomAtPoint(XYZ point) => GetRoomAtPoint(point, null);
        public Autodesk.Revit.DB.Architecture.Room GetRoomAtPoint(XYZ point, Phase phase) =>
            Elements.OfType<Autodesk.Revit.DB.Architecture.Room>().FirstOrDefault(r => r.IsPointInRoom(point));

        /// <summary>What a transaction's start sees of the elements, to tell later what it added, changed or deleted.</summary>
        internal void SnapshotForChanges() { _before ??= Elements.ToDictionary(e => e.Id, Signature); }

        internal void RaiseDocumentChanged(string transactionName)
        {
            var before = _before ?? new Dictionary<ElementId, string>();
            _before = null;
            var now = Elements.ToDictionary(e => e.Id, Signature);
            var args = new DocumentChangedEventArgs(this, new List<string> { transactionName },
                now.Keys.Where(id => !before.ContainsKey(id)).ToList(),
                now.Where(kv => before.TryGetValue(kv.Key, out string s) && s != kv.Value).Select(kv => kv.Key).ToList(),
                before.Keys.Where(id => !now.ContainsKey(id)).ToList());
            _application?.OnDocumentChanged(args);
        }

        static string Signature(Element e) => string.Join("|", new[]
        {
            e.Name, e.TypeId?.ToString(), e.LevelId?.ToString(), e.OwnerViewId?.ToString(),
            e.Location is LocationPoint lp ? lp.Point + "@" + lp.Rotation : e.Location is LocationCurve lc ? lc.Curve.GetEndPoint(0) + "-" + lc.Curve.GetEndPoint(1) : ""
        }.Concat(e.ParameterList.Select(p => p.Definition.Name + "=" + p.ValueText)));
    }

    public partial class Face
    {
        /// <summary>The face this one was placed from (faces of instance geometry), or null.</summary>
        internal Face Source { get; set; }
    }

    public partial class Parameter
    {
        internal string ValueText => Convert.ToString(_value, System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>The unit the value is shown in (set up by the host's part); null when the parameter has none.</summary>
        public ForgeTypeId UnitTypeId { get; set; }
        public ForgeTypeId GetUnitTypeId() => UnitTypeId;
    }

    public partial class Definition
    {
        /// <summary>The parameter's data type (set up by the host's part).</summary>
        public ForgeTypeId DataType { get; set; } = new ForgeTypeId("");
        public ForgeTypeId GetDataType() => DataType;
    }

    /// <summary>An identifier of a spec or unit, compared by its text.</summary>
    public partial class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
        public string TypeId { get; }
        public bool Empty() => TypeId.Length == 0;
        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public override string ToString() => TypeId;
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public static partial class SpecTypeId
    {
        public static ForgeTypeId Length => new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Area => new ForgeTypeId("autodesk.spec.aec:area-2.0.0");
        public static ForgeTypeId Volume => new ForgeTypeId("autodesk.spec.aec:volume-2.0.0");

        public static class Boolean
        {
            public static ForgeTypeId YesNo => new ForgeTypeId("autodesk.spec:spec.bool-1.0.0");
        }
    }

    public static partial class UnitTypeId
    {
        public static ForgeTypeId Millimeters => new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId Centimeters => new ForgeTypeId("autodesk.unit.unit:centimeters-1.0.1");
        public static ForgeTypeId Meters => new ForgeTypeId("autodesk.unit.unit:meters-1.0.1");
        public static ForgeTypeId Feet => new ForgeTypeId("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId Inches => new ForgeTypeId("autodesk.unit.unit:inches-1.0.1");
    }

    /// <summary>Conversions between the length units and Revit's internal feet.</summary>
    public static partial class UnitUtils
    {
        static readonly Dictionary<ForgeTypeId, double> FeetPerUnit = new()
        {
            [UnitTypeId.Millimeters] = 1 / 304.8, [UnitTypeId.Centimeters] = 1 / 30.48, [UnitTypeId.Meters] = 1 / 0.3048,
            [UnitTypeId.Feet] = 1, [UnitTypeId.Inches] = 1 / 12.0
        };

        public static bool IsUnit(ForgeTypeId unitTypeId) => unitTypeId != null && FeetPerUnit.ContainsKey(unitTypeId);

        static double Factor(ForgeTypeId unit) => unit != null && FeetPerUnit.TryGetValue(unit, out double f)
            ? f : throw new Autodesk.Revit.Exceptions.ArgumentException("Not a unit: " + unit);

        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value * Factor(unitTypeId);
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value / Factor(unitTypeId);
        public static double Convert(double value, ForgeTypeId currentUnitTypeId, ForgeTypeId desiredUnitTypeId) =>
            value * Factor(currentUnitTypeId) / Factor(desiredUnitTypeId);
    }

    /// <summary>The document's units: lengths in millimetres, areas in square metres, volumes in cubic metres.</summary>
    public partial class Units
    {
        public char DecimalSymbol { get; set; } = ',';
    }

    public static partial class UnitFormatUtils
    {
        /// <summary>The value (in internal units) as the document's units show it.</summary>
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing)
        {
            string text;
            if (specTypeId == SpecTypeId.Length) text = (value * 304.8).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            else if (specTypeId == SpecTypeId.Area) text = (value * 0.09290304).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + (forEditing ? "" : " м²");
            else if (specTypeId == SpecTypeId.Volume) text = (value * 0.028316846592).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + (forEditing ? "" : " м³");
            else text = value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            return text.Replace('.', units.DecimalSymbol);
        }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public partial class RevitAPIEventArgs : EventArgs
    {
        public RevitAPIEventArgs() { }
    }

    /// <summary>What one committed transaction added, changed and deleted.</summary>
    public partial class DocumentChangedEventArgs : RevitAPIEventArgs
    {
        readonly Document _document;
        readonly IList<string> _names;
        readonly ICollection<ElementId> _added, _modified, _deleted;

        public DocumentChangedEventArgs(Document document, IList<string> transactionNames, ICollection<ElementId> added,
            ICollection<ElementId> modified, ICollection<ElementId> deleted)
        {
            _document = document; _names = transactionNames; _added = added; _modified = modified; _deleted = deleted;
        }

        public Document GetDocument() => _document;
        public IList<string> GetTransactionNames() => _names.ToList();
        public ICollection<ElementId> GetAddedElementIds() => _added.ToList();
        public ICollection<ElementId> GetModifiedElementIds() => _modified.ToList();
        public ICollection<ElementId> GetDeletedElementIds() => _deleted.ToList();
    }

    public partial class DocumentClosingEventArgs : RevitAPIEventArgs
    {
        public DocumentClosingEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }
}

// The add-in imports these namespaces; it uses no type of them.
namespace Autodesk.Revit.DB.Plumbing { internal static class NamespaceMarker { } }
namespace Autodesk.Revit.DB.Analysis { internal static class NamespaceMarker { } }
