// Stand-in for the Revit API (Revit can't be had here): materials, appearance assets and their editable properties.
namespace Autodesk.Revit.DB
{
    /// <summary>A material: shading colour, surface/cut patterns and the appearance asset it uses.</summary>
    public partial class Material : Element
    {
        public Material(Document document) : base(document)
        {
            Category = Category.GetCategory(document, BuiltInCategory.OST_Materials);
        }

        public Color Color { get; set; } = new Color(127, 127, 127);
        public int Transparency { get; set; }
        public int Shininess { get; set; }
        public bool UseRenderAppearanceForShading { get; set; }
        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;
        public ElementId SurfaceForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color SurfaceForegroundPatternColor { get; set; } = new Color(0, 0, 0);
        public ElementId SurfaceBackgroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color SurfaceBackgroundPatternColor { get; set; } = new Color(0, 0, 0);
        public ElementId CutForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color CutForegroundPatternColor { get; set; } = new Color(0, 0, 0);
        public ElementId CutBackgroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color CutBackgroundPatternColor { get; set; } = new Color(0, 0, 0);

        /// <summary>Makes a material; a name already in use throws, as in Revit.</summary>
        public static ElementId Create(Document document, string name)
        {
            if (document.Elements.OfType<Material>().Any(m => m.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name «" + name + "» is already in use.");
            return new Material(document) { Name = name }.Id;
        }
    }

    /// <summary>An appearance (rendering) asset kept as an element.</summary>
    public partial class AppearanceAssetElement : Element
    {
        Visual.Asset _asset;

        public AppearanceAssetElement(Document document) : base(document) { }

        public Visual.Asset GetRenderingAsset() => _asset;
        internal void SetRenderingAsset(Visual.Asset asset) { _asset = asset; }

        public static AppearanceAssetElement GetAppearanceAssetElementByName(Document document, string name) =>
            document.Elements.OfType<AppearanceAssetElement>().FirstOrDefault(a => a.Name == name);

        /// <summary>A new element with a copy of the given asset; a name already in use throws.</summary>
        public static AppearanceAssetElement Create(Document document, string name, Visual.Asset asset)
        {
            if (GetAppearanceAssetElementByName(document, name) != null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name «" + name + "» is already in use.");
            var element = new AppearanceAssetElement(document) { Name = name };
            element._asset = asset?.Copy();
            return element;
        }

        public AppearanceAssetElement Duplicate(string name) => Create(Document, name, _asset);
    }
}

namespace Autodesk.Revit.DB.Visual
{
    public enum AssetType { Appearance, Structural, Thermal }

    /// <summary>One named property of an asset; it may have assets connected to it (e.g. a bitmap on a colour).</summary>
    public partial class AssetProperty
    {
        internal List<Asset> Connected = new();

        public AssetProperty(string name) { Name = name; }
        public string Name { get; }

        public Asset GetSingleConnectedAsset() => Connected.Count == 1 ? Connected[0] : null;

        /// <summary>Connects a new asset of the schema; "UnifiedBitmapSchema" brings the bitmap and its real-world scale.</summary>
        public void AddConnectedAsset(string schemaId)
        {
            var asset = new Asset(schemaId, schemaId);
            if (schemaId == "UnifiedBitmapSchema")
            {
                asset.Add(new AssetPropertyString("unifiedbitmap_Bitmap", ""));
                asset.Add(new AssetPropertyDistance("texture_RealWorldScaleX", 1.0, UnitTypeId.Millimeters));
                asset.Add(new AssetPropertyDistance("texture_RealWorldScaleY", 1.0, UnitTypeId.Millimeters));
            }
            Connected.Clear();
            Connected.Add(asset);
        }

        internal virtual AssetProperty Copy()
        {
            var copy = (AssetProperty)MemberwiseClone();
            copy.Connected = Connected.Select(a => a.Copy()).ToList();
            return copy;
        }
    }

    /// <summary>A property holding other properties, found by name.</summary>
    public partial class AssetProperties : AssetProperty
    {
        internal List<AssetProperty> Items = new();

        public AssetProperties(string name) : base(name) { }

        public AssetProperty FindByName(string name) => Items.FirstOrDefault(p => p.Name == name);

        internal override AssetProperty Copy()
        {
            var copy = (AssetProperties)base.Copy();
            copy.Items = Items.Select(p => p.Copy()).ToList();
            return copy;
        }

        /// <summary>Adds a property: the host's part (a test) uses it to build an asset.</summary>
        public void Add(AssetProperty property) { Items.Add(property); }
    }

    public partial class Asset : AssetProperties
    {
        public Asset(string name, string schema = "GenericSchema") : base(name) { Schema = schema; }
        public string Schema { get; }

        internal new Asset Copy() => (Asset)base.Copy();
    }

    public partial class AssetPropertyString : AssetProperty
    {
        public AssetPropertyString(string name, string value) : base(name) { Value = value; }
        public string Value { get; set; }
    }

    public partial class AssetPropertyDistance : AssetProperty
    {
        readonly ForgeTypeId _unit;
        public AssetPropertyDistance(string name, double value, ForgeTypeId unit) : base(name) { Value = value; _unit = unit; }
        public double Value { get; set; }
        public ForgeTypeId GetUnitTypeId() => _unit;
    }

    /// <summary>Edits an appearance asset: Start hands out an editable copy, Commit writes it back.</summary>
    public partial class AppearanceAssetEditScope : IDisposable
    {
        readonly Document _document;
        AppearanceAssetElement _element;
        Asset _editable;

        public AppearanceAssetEditScope(Document document) { _document = document; }

        public Asset Start(ElementId assetElementId)
        {
            if (_editable != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The edit scope has already been started.");
            _element = _document.GetElement(assetElementId) as AppearanceAssetElement
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not an appearance asset element.");
            _editable = _element.GetRenderingAsset()?.Copy() ?? new Asset(_element.Name);
            return _editable;
        }

        public void Commit(bool updateRenderingAsset)
        {
            if (_editable == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The edit scope has not been started.");
            _element.SetRenderingAsset(_editable);
            _editable = null;
        }

        public void Dispose() { _editable = null; }
    }
}
