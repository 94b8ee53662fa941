// Stand-in for the Revit API (Revit can't be had here): model elements (families, instances, walls, floors, ceilings, roofs, openings, levels, phases, project info).
namespace Autodesk.Revit.DB
{
    /// <summary>A loaded family; its symbols (types) are the FamilySymbols that name it as their Family.</summary>
    public partial class Family : Element
    {
        public Family(Document document) : base(document) { }

        public ISet<ElementId> GetFamilySymbolIds() =>
            new HashSet<ElementId>(Document.Elements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id));
    }

    /// <summary>A family type; it must be active before instances of it are placed.</summary>
    public partial class FamilySymbol : ElementType
    {
        Family _family;

        public FamilySymbol(Document document) : base(document) { }

        public Family Family
        {
            get => _family;
            set { _family = value; if (value != null) FamilyName = value.Name; }
        }
        public bool IsActive { get; private set; }
        public void Activate() { IsActive = true; }
    }

    public partial class Instance : Element
    {
        public Instance(Document document) : base(document) { }
    }

    /// <summary>A placed family: its type, host and the rooms it stands in or leads between (set by the host's part).</summary>
    public partial class FamilyInstance : Instance
    {
        public FamilyInstance(Document document, FamilySymbol symbol = null) : base(document)
        {
            if (symbol != null) { TypeId = symbol.Id; Category = symbol.Category; Name = symbol.Name; }
        }

        public FamilySymbol Symbol => Document?.GetElement(TypeId) as FamilySymbol;
        public Element Host { get; set; }
        public FamilyInstance SuperComponent { get; set; }
        public XYZ FacingOrientation { get; set; } = XYZ.BasisY;
        public bool Mirrored { get; set; }
        public Architecture.Room Room { get; set; }
        public Architecture.Room FromRoom { get; set; }
        public Architecture.Room ToRoom { get; set; }
        public Architecture.Room get_FromRoom(Phase phase) => FromRoom;
        public Architecture.Room get_ToRoom(Phase phase) => ToRoom;
    }

    public partial class ImportInstance : Instance
    {
        public ImportInstance(Document document) : base(document) { }
        public bool IsLinked { get; set; }
    }

    /// <summary>An element that hosts inserts (doors, windows, openings).</summary>
    public partial class HostObject : Element
    {
        public HostObject(Document document) : base(document) { }

        /// <summary>The family instances hosted by this element, and its openings when asked.</summary>
        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) =>
            Document.Elements.Where(e => e is FamilyInstance fi && fi.Host == this || addRectOpenings && e is Opening o && o.Host == this)
                .Select(e => e.Id).ToList();
    }

    public partial class HostObjAttributes : ElementType
    {
        public HostObjAttributes(Document document) : base(document) { }
    }

    public enum WallKind { Unknown = -1, Basic = 0, Curtain = 1, Stacked = 2 }
    public enum WallSide { Exterior = 0, Interior = 1 }
    public enum WallSweepType { Sweep = 0, Reveal = 1 }
    public enum DistanceMeasuredFrom { Base = 0, Top = 1 }

    public partial class WallType : HostObjAttributes
    {
        public WallType(Document document) : base(document) { }
        public WallKind Kind { get; set; } = WallKind.Basic;
        public double Width { get; set; }
    }

    public partial class Wall : HostObject
    {
        public Wall(Document document) : base(document)
        {
            Category = Category.GetCategory(document, BuiltInCategory.OST_Walls);
        }

        public WallType WallType => Document?.GetElement(TypeId) as WallType;
        public double Width { get; set; }
        /// <summary>The walls a stacked wall is made of (the host's part fills it).</summary>
        public List<ElementId> StackedWallMemberIds { get; } = new();
        public bool IsStackedWall => StackedWallMemberIds.Count > 0;
        public IList<ElementId> GetStackedWallMemberIds() => StackedWallMemberIds.ToList();

        /// <summary>A wall of the type along the curve on the level; it bounds rooms until told otherwise.</summary>
        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            if (document.GetElement(wallTypeId) is not WallType type) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a wall type.");
            if (curve == null || curve.Length < document.Application.ShortCurveTolerance) throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is too short.");
            var wall = new Wall(document) { TypeId = type.Id, LevelId = levelId, Width = type.Width, Name = type.Name, Location = new LocationCurve(curve) };
            wall.AddParameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING, StorageType.Integer, 1);
            return wall;
        }

        /// <summary>The exterior normal: to the left of the location line, as for walls drawn clockwise.</summary>
        public XYZ Orientation
        {
            get
            {
                if (Location is not LocationCurve lc) return XYZ.BasisY;
                XYZ d = lc.Curve.GetEndPoint(1) - lc.Curve.GetEndPoint(0);
                var n = new XYZ(-d.Y, d.X, 0);
                return n.GetLength() < 1e-9 ? XYZ.BasisY : n.Normalize();
            }
        }
    }

    public partial class WallSweepInfo
    {
        public WallSweepInfo(WallSweepType wallSweepType, bool isVertical) { WallSweepType = wallSweepType; IsVertical = isVertical; }
        public WallSweepType WallSweepType { get; }
        public bool IsVertical { get; }
        public WallSide WallSide { get; set; }
        public DistanceMeasuredFrom DistanceMeasuredFrom { get; set; }
        public double Distance { get; set; }
    }

    /// <summary>A sweep or reveal run along a wall.</summary>
    public partial class WallSweep : Element
    {
        WallSweepInfo _info;

        public WallSweep(Document document) : base(document) { }

        public ElementId WallId { get; private set; } = ElementId.InvalidElementId;
        public WallSweepInfo GetWallSweepInfo() => _info;

        /// <summary>Curtain and stacked walls take no sweeps.</summary>
        public static bool WallAllowsWallSweep(Wall wall) => wall.WallType?.Kind != WallKind.Curtain && !wall.IsStackedWall;

        public static WallSweep Create(Wall wall, ElementId wallSweepType, WallSweepInfo wallSweepInfo)
        {
            if (!WallAllowsWallSweep(wall)) throw new Autodesk.Revit.Exceptions.ArgumentException("The wall does not allow wall sweeps.");
            if (wall.Document.GetElement(wallSweepType) is not ElementType type)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The wall sweep type is not a type.");
            return new WallSweep(wall.Document)
            {
                WallId = wall.Id, TypeId = type.Id, Category = type.Category, LevelId = wall.LevelId, _info = wallSweepInfo
            };
        }
    }

    public partial class FloorType : HostObjAttributes
    {
        public FloorType(Document document) : base(document) { }
        public bool IsFoundationSlab { get; set; }
    }

    public partial class CeilingType : HostObjAttributes
    {
        public CeilingType(Document document) : base(document) { }
    }

    public partial class Floor : HostObject
    {
        public Floor(Document document) : base(document)
        {
            Category = Category.GetCategory(document, BuiltInCategory.OST_Floors);
            AddParameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, StorageType.Double, 0.0);
            AddParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, "");
        }

        /// <summary>A floor on the level from its boundary loops (the first is the outline, the others holes).</summary>
        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
        {
            if (profile == null || profile.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The profile is empty.");
            return new Floor(document) { TypeId = floorTypeId, LevelId = levelId };
        }
    }

    public partial class Ceiling : HostObject
    {
        public Ceiling(Document document) : base(document)
        {
            Category = Category.GetCategory(document, BuiltInCategory.OST_Ceilings);
            AddParameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM, StorageType.Double, 0.0);
            AddParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, "");
        }

        public static Ceiling Create(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId)
        {
            if (profile == null || profile.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The profile is empty.");
            return new Ceiling(document) { TypeId = ceilingTypeId, LevelId = levelId };
        }
    }

    public partial class RoofBase : HostObject
    {
        public RoofBase(Document document) : base(document)
        {
            Category = Category.GetCategory(document, BuiltInCategory.OST_Roofs);
        }
    }

    /// <summary>A roof by footprint: its profile loops of model curves, each curve with its overhang.</summary>
    public partial class FootPrintRoof : RoofBase
    {
        readonly ModelCurveArrArray _profiles = new();
        readonly Dictionary<ElementId, double> _overhangs = new();

        public FootPrintRoof(Document document) : base(document) { }

        public ModelCurveArrArray GetProfiles() => _profiles;
        public double get_Overhang(ModelCurve curve) => _overhangs.TryGetValue(curve.Id, out double o) ? o : 0.0;

        /// <summary>Adds a footprint loop (the host's part builds the roof with it).</summary>
        public void AddProfile(ModelCurveArray loop, double overhang = 0.0)
        {
            _profiles.Add(loop);
            foreach (ModelCurve curve in loop) _overhangs[curve.Id] = overhang;
        }
    }

    /// <summary>A list of model curve arrays (a roof's footprint loops).</summary>
    public partial class ModelCurveArrArray : IEnumerable<ModelCurveArray>
    {
        readonly List<ModelCurveArray> _items = new();
        public int Size => _items.Count;
        public void Add(ModelCurveArray item) { _items.Add(item); }
        public IEnumerator<ModelCurveArray> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>An opening cut in a host; a rectangular one keeps two opposite corners.</summary>
    public partial class Opening : Element
    {
        public Opening(Document document) : base(document) { }

        public Element Host { get; set; }
        public IList<XYZ> BoundaryRect { get; set; } = new List<XYZ>();
        public bool IsRectBoundary => BoundaryRect.Count == 2;
    }

    public partial class Level : Element
    {
        public Level(Document document) : base(document)
        {
            Category = Category.GetCategory(document, BuiltInCategory.OST_Levels);
        }

        /// <summary>Height above the project's base point, in feet.</summary>
        public double Elevation { get; set; }
        /// <summary>Height in the project's coordinates; the same as Elevation here (base point at zero).</summary>
        public double ProjectElevation => Elevation;
    }

    public partial class Phase : Element
    {
        public Phase(Document document) : base(document) { }
    }

    /// <summary>The document's phases, in order.</summary>
    public partial class PhaseArray : IEnumerable<Phase>
    {
        readonly List<Phase> _items;
        public PhaseArray(IEnumerable<Phase> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public Phase get_Item(int index) => _items[index];
        [System.Runtime.CompilerServices.IndexerName("Indexer")]
        public Phase this[int index] => _items[index];
        public IEnumerator<Phase> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class ProjectInfo : Element
    {
        public ProjectInfo(Document document) : base(document) { }
        public string Address { get; set; } = "";
    }

    public partial class SiteLocation : Element
    {
        public SiteLocation(Document document) : base(document) { }
        public string PlaceName { get; set; } = "";
        /// <summary>In radians.</summary>
        public double Latitude { get; set; }
    }
}
