// Stand-in for the Revit API (Revit can't be had here): graphics — overrides, fill and line patterns, graphics styles, display settings, sun, displacement.
namespace Autodesk.Revit.DB
{
    public enum GraphicsStyleType { Projection, Cut }

    public enum DisplayStyle { Undefined, Wireframe, HLR, Shading, ShadingWithEdges, Rendering, Realistic, FlatColors, RealisticWithEdges, Raytrace }

    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public enum ShowHiddenLinesValues { Off, ByDiscipline, All }

    public enum FillPatternTarget { Drafting, Model }

    public enum FillPatternHostOrientation { ToView, ToHost, AsText }

    public enum LinePatternSegmentType { Dash, Space, Dot }

    public enum SunAndShadowType { StillImage, OneDayStudy, MultiDayStudy, Lighting }

    /// <summary>Graphic overrides of an element or a category in one view. Unset values stay invalid (Revit's "no override").</summary>
    public partial class OverrideGraphicSettings
    {
        public OverrideGraphicSettings() { }

        public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
        public int ProjectionLineWeight { get; private set; } = -1;
        public ElementId ProjectionLinePatternId { get; private set; } = ElementId.InvalidElementId;
        public Color CutLineColor { get; private set; } = Color.InvalidColorValue;
        public int CutLineWeight { get; private set; } = -1;
        public ElementId CutLinePatternId { get; private set; } = ElementId.InvalidElementId;
        public bool IsSurfaceForegroundPatternVisible { get; private set; } = true;
        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public Color SurfaceForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public bool IsSurfaceBackgroundPatternVisible { get; private set; } = true;
        public ElementId SurfaceBackgroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public Color SurfaceBackgroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public bool IsCutForegroundPatternVisible { get; private set; } = true;
        public ElementId CutForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public Color CutForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public bool IsCutBackgroundPatternVisible { get; private set; } = true;
        public ElementId CutBackgroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public Color CutBackgroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public bool Halftone { get; private set; }
        public int Transparency { get; private set; }

        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
        public OverrideGraphicSettings SetProjectionLineWeight(int weight) { ProjectionLineWeight = Pen(weight); return this; }
        public OverrideGraphicSettings SetProjectionLinePatternId(ElementId id) { ProjectionLinePatternId = id; return this; }
        public OverrideGraphicSettings SetCutLineColor(Color color) { CutLineColor = color; return this; }
        public OverrideGraphicSettings SetCutLineWeight(int weight) { CutLineWeight = Pen(weight); return this; }
        public OverrideGraphicSettings SetCutLinePatternId(ElementId id) { CutLinePatternId = id; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool visible) { IsSurfaceForegroundPatternVisible = visible; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { SurfaceForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceBackgroundPatternVisible(bool visible) { IsSurfaceBackgroundPatternVisible = visible; return this; }
        public OverrideGraphicSettings SetSurfaceBackgroundPatternId(ElementId id) { SurfaceBackgroundPatternId = id; return this; }
        public OverrideGraphicSettings SetSurfaceBackgroundPatternColor(Color color) { SurfaceBackgroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternVisible(bool visible) { IsCutForegroundPatternVisible = visible; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) { CutForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { CutForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetCutBackgroundPatternVisible(bool visible) { IsCutBackgroundPatternVisible = visible; return this; }
        public OverrideGraphicSettings SetCutBackgroundPatternId(ElementId id) { CutBackgroundPatternId = id; return this; }
        public OverrideGraphicSettings SetCutBackgroundPatternColor(Color color) { CutBackgroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetHalftone(bool halftone) { Halftone = halftone; return this; }
        public OverrideGraphicSettings SetSurfaceTransparency(int transparency)
        {
            if (transparency < 0 || transparency > 100) throw new Autodesk.Revit.Exceptions.ArgumentException("Transparency must be between 0 and 100.");
            Transparency = transparency; return this;
        }

        // Revit's pens run 1..16; -1 means "no override".
        static int Pen(int weight)
        {
            if (weight != -1 && (weight < 1 || weight > 16)) throw new Autodesk.Revit.Exceptions.ArgumentException("The line weight must be between 1 and 16.");
            return weight;
        }

        internal OverrideGraphicSettings Copy() => (OverrideGraphicSettings)MemberwiseClone();
    }

    /// <summary>The style of a category's lines (one per category and style type).</summary>
    public partial class GraphicsStyle : Element
    {
        public GraphicsStyle(Document document) : base(document) { }
        public Category GraphicsStyleCategory => Category;
    }

    /// <summary>One family of parallel lines of a fill pattern.</summary>
    public partial class FillGrid
    {
        IList<double> _segments = new List<double>();
        public FillGrid() { }
        public double Angle { get; set; }
        public UV Origin { get; set; } = new UV(0, 0);
        public double Shift { get; set; }
        public double Offset { get; set; }
        public IList<double> GetSegments() => _segments.ToList();
        public void SetSegments(IList<double> segments) { _segments = segments.ToList(); }
    }

    /// <summary>A fill pattern: a pattern with no grids is the solid fill.</summary>
    public partial class FillPattern
    {
        List<FillGrid> _grids = new();
        public FillPattern(string name, FillPatternTarget target, FillPatternHostOrientation hostOrientation)
        {
            Name = name; Target = target; HostOrientation = hostOrientation;
        }
        public string Name { get; set; }
        public FillPatternTarget Target { get; set; }
        public FillPatternHostOrientation HostOrientation { get; set; }
        public bool IsSolidFill => _grids.Count == 0;
        public int GridCount => _grids.Count;
        public IList<FillGrid> GetFillGrids() => _grids.ToList();
        public void SetFillGrids(IList<FillGrid> fillGrids) { _grids = fillGrids.ToList(); }
    }

    public partial class FillPatternElement : Element
    {
        FillPattern _pattern;
        public FillPatternElement(Document document, FillPattern pattern) : base(document) { SetFillPattern(pattern); }
        public FillPattern GetFillPattern() => _pattern;
        public void SetFillPattern(FillPattern pattern) { _pattern = pattern; Name = pattern.Name; }

        public static FillPatternElement Create(Document document, FillPattern fillPattern)
        {
            if (GetFillPatternElementByName(document, fillPattern.Target, fillPattern.Name) != null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A fill pattern with this name and target already exists.");
            return new FillPatternElement(document, fillPattern);
        }

        public static FillPatternElement GetFillPatternElementByName(Document document, FillPatternTarget target, string name) =>
            document.Elements.OfType<FillPatternElement>().FirstOrDefault(f => f.Name == name && f._pattern.Target == target);
    }

    public partial class LinePatternSegment
    {
        public LinePatternSegment(LinePatternSegmentType type, double length) { Type = type; Length = length; }
        public LinePatternSegmentType Type { get; set; }
        public double Length { get; set; }
    }

    public partial class LinePattern
    {
        List<LinePatternSegment> _segments = new();
        public LinePattern(string name) { Name = name; }
        public string Name { get; set; }
        public IList<LinePatternSegment> GetSegments() => _segments.ToList();
        public void SetSegments(IList<LinePatternSegment> segments) { _segments = segments.ToList(); }
    }

    public partial class LinePatternElement : Element
    {
        LinePattern _pattern;
        public LinePatternElement(Document document, LinePattern pattern) : base(document) { _pattern = pattern; Name = pattern.Name; }
        public LinePattern GetLinePattern() => _pattern;

        /// <summary>The solid line pattern has a fixed id in Revit (it is no element).</summary>
        public static ElementId GetSolidPatternId() => new ElementId(-3000010L);

        public static LinePatternElement Create(Document document, LinePattern linePattern)
        {
            if (GetLinePatternElementByName(document, linePattern.Name) != null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A line pattern with this name already exists.");
            return new LinePatternElement(document, linePattern);
        }

        public static LinePatternElement GetLinePatternElementByName(Document document, string name) =>
            document.Elements.OfType<LinePatternElement>().FirstOrDefault(l => l.Name == name);
    }

    public partial class ViewDisplayModel
    {
        public bool EnableSilhouettes { get; set; }
        public ElementId SilhouetteEdgesGStyleId { get; set; } = ElementId.InvalidElementId;
        public int Transparency { get; set; }
        public bool SmoothEdges { get; set; }
        public ShowHiddenLinesValues ShowHiddenLines { get; set; } = ShowHiddenLinesValues.ByDiscipline;
        internal ViewDisplayModel Copy() => (ViewDisplayModel)MemberwiseClone();
    }

    public partial class ViewDisplaySketchyLines
    {
        public bool EnableSketchyLines { get; set; }
        public int Extension { get; set; }
        public int Jitter { get; set; }
        internal ViewDisplaySketchyLines Copy() => (ViewDisplaySketchyLines)MemberwiseClone();
    }

    public partial class ViewDisplayDepthCueing
    {
        public bool EnableDepthCueing { get; set; }
        public int StartPercentage { get; set; }
        public int EndPercentage { get; set; } = 100;
        public int FadeTo { get; set; } = 100;
        internal ViewDisplayDepthCueing Copy() => (ViewDisplayDepthCueing)MemberwiseClone();
    }

    public partial class ViewDisplayBackground
    {
        ViewDisplayBackground() { }
        public Color SkyColor { get; private set; }
        public Color HorizonColor { get; private set; }
        public Color GroundColor { get; private set; }
        public static ViewDisplayBackground CreateGradient(Color skyColor, Color horizonColor, Color groundColor) =>
            new ViewDisplayBackground { SkyColor = skyColor, HorizonColor = horizonColor, GroundColor = groundColor };
    }

    /// <summary>A view's sun: a still image at StartDateAndTime (UTC); the altitude comes from the site latitude and the date.</summary>
    public partial class SunAndShadowSettings : Element
    {
        public SunAndShadowSettings(Document document) : base(document) { }
        public SunAndShadowType SunAndShadowType { get; set; } = SunAndShadowType.StillImage;
        public DateTime StartDateAndTime { get; set; } = new DateTime(2024, 6, 21, 9, 0, 0, DateTimeKind.Utc);
        public bool UsesGroundPlane { get; set; }
        public ElementId GroundPlaneLevelId { get; set; } = ElementId.InvalidElementId;
        public bool SharesSettings { get; set; }
        public bool SunriseToSunset { get; set; }
        /// <summary>Hours from UTC of the site's zone.</summary>
        public double TimeZone { get; set; }
        public bool UsesDST { get; set; }
        public double ActiveFrame { get; set; } = 1;
        /// <summary>
        /// Fixed at 1 here whatever SunAndShadowType says. In Revit, a one-day or multi-day study
        /// has as many frames as its time interval gives, so frames above 1 are valid there but
        /// throw here.
        /// </summary>
        public double NumberOfFrames => 1;

        /// <summary>The sun's altitude (radians) at a frame: the still image has frame 1 only.</summary>
        public double GetFrameAltitude(double frame)
        {
            if (frame < 1 || frame > NumberOfFrames) throw new Autodesk.Revit.Exceptions.ArgumentException("The frame is out of range.");
            // Unlike Revit's own sun position, this is an approximation. UsesDST is ignored and no
            // equation of time is applied, so the altitude can differ somewhat from what Revit
            // shows for the same site and time.
            DateTime utc = StartDateAndTime;
            double latitude = Document?.SiteLocation?.Latitude ?? 0;
            // Solar time approximated by the zone's clock time (no equation of time).
            double solarHours = utc.TimeOfDay.TotalHours + TimeZone;
            double hourAngle = (solarHours - 12) * 15 * Math.PI / 180;
            double declination = 23.44 * Math.PI / 180 * Math.Sin(2 * Math.PI * (284 + utc.DayOfYear) / 365.0);
            double sinAlt = Math.Sin(latitude) * Math.Sin(declination) + Math.Cos(latitude) * Math.Cos(declination) * Math.Cos(hourAngle);
            return Math.Asin(Math.Max(-1, Math.Min(1, sinAlt)));
        }
    }

    /// <summary>Moves elements apart in one 3D view (an exploded view); it belongs to that view.</summary>
    public partial class DisplacementElement : Element
    {
        List<ElementId> _displaced = new();
        XYZ _displacement = XYZ.Zero;

        public DisplacementElement(Document document) : base(document) { }
        public ElementId ParentId { get; private set; } = ElementId.InvalidElementId;

        public ICollection<ElementId> GetDisplacedElementIds() => _displaced.ToList();
        public XYZ GetRelativeDisplacement() => _displacement;
        public void SetRelativeDisplacement(XYZ displacement) { _displacement = displacement; }
        /// <summary>The whole move: this one's plus its parents'.</summary>
        public XYZ GetAbsoluteDisplacement() =>
            Document.GetElement(ParentId) is DisplacementElement parent ? parent.GetAbsoluteDisplacement() + _displacement : _displacement;

        public static DisplacementElement Create(Document document, ICollection<ElementId> elementsToDisplace, XYZ displacement,
            View ownerDBView, DisplacementElement parentDisplacementElement)
        {
            if (elementsToDisplace == null || elementsToDisplace.Count == 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("No elements to displace.");
            if (!CanElementsBeDisplaced(ownerDBView, elementsToDisplace))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Some of the elements cannot be displaced in this view.");
            if (parentDisplacementElement != null && parentDisplacementElement.OwnerViewId != ownerDBView.Id)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The parent belongs to another view.");
            return new DisplacementElement(document)
            {
                OwnerViewId = ownerDBView.Id,
                _displaced = elementsToDisplace.ToList(),
                _displacement = displacement,
                ParentId = parentDisplacementElement?.Id ?? ElementId.InvalidElementId
            };
        }

        public static ICollection<ElementId> GetDisplacementElementIds(View view) =>
            view.Document.Elements.OfType<DisplacementElement>().Where(d => d.OwnerViewId == view.Id).Select(d => d.Id).ToList();

        public static ICollection<ElementId> GetDisplacedElementIds(View view) =>
            view.Document.Elements.OfType<DisplacementElement>().Where(d => d.OwnerViewId == view.Id)
                .SelectMany(d => d._displaced).Distinct().ToList();

        static readonly HashSet<BuiltInCategory> NotDisplaceable = new()
        {
            BuiltInCategory.OST_Rooms, BuiltInCategory.OST_Levels, BuiltInCategory.OST_Grids, BuiltInCategory.OST_Cameras,
            BuiltInCategory.OST_Sections, BuiltInCategory.OST_Lines, BuiltInCategory.OST_RvtLinks, BuiltInCategory.OST_Views,
            BuiltInCategory.OST_Sheets, BuiltInCategory.OST_Viewports, BuiltInCategory.OST_TextNotes, BuiltInCategory.OST_RoomTags,
            BuiltInCategory.OST_TitleBlocks, BuiltInCategory.OST_GenericAnnotation, BuiltInCategory.OST_DetailComponents,
            BuiltInCategory.OST_RasterImages, BuiltInCategory.OST_ScheduleGraphics, BuiltInCategory.OST_InvisibleLines
        };

        public static bool CanCategoryBeDisplaced(ElementId categoryId) =>
            categoryId != null && categoryId.Value < -1 && !NotDisplaceable.Contains((BuiltInCategory)categoryId.Value);

        public static bool IsAllowedAsDisplacedElement(Element element) =>
            element != null && element is not ElementType && element is not View && !element.ViewSpecific
            && element.Category != null && CanCategoryBeDisplaced(element.Category.Id);

        /// <summary>Only 3D views displace; an element moves in at most one displacement element of a view.</summary>
        public static bool CanElementsBeDisplaced(View view, ICollection<ElementId> elementIds)
        {
            if (view is not View3D || view.IsTemplate) return false;
            var taken = new HashSet<ElementId>(GetDisplacedElementIds(view));
            return elementIds.All(id => !taken.Contains(id) && IsAllowedAsDisplacedElement(view.Document.GetElement(id)));
        }

        /// <summary>Elements that go along with one: the inserts hosted by it.</summary>
        public static ICollection<ElementId> GetAdditionalElementsToDisplace(Document document, View view, ElementId elementId) =>
            document.Elements.OfType<FamilyInstance>().Where(fi => fi.Host != null && fi.Host.Id == elementId).Select(fi => fi.Id).ToList();
    }
}
