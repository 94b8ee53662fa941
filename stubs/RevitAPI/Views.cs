// Stand-in for the Revit API (Revit can't be had here): views, 3D views, sections, drafting views, view types and the active view.
namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        Undefined, FloorPlan, EngineeringPlan, AreaPlan, CeilingPlan, Elevation, Section, Detail, ThreeD, Schedule, DraftingView,
        DrawingSheet, Legend, Report, ProjectBrowser, SystemBrowser, CostReport, Rendering, Walkthrough, PanelSchedule,
        ColumnSchedule, LoadsReport, PresureLossReport, Internal
    }

    public enum ViewFamily
    {
        Invalid, ThreeDimensional, Walkthrough, ImageView, Schedule, CostReport, Sheet, Drafting, Legend, FloorPlan, CeilingPlan,
        AreaPlan, StructuralPlan, Section, Detail, Elevation, GraphicalColumnSchedule, PanelSchedule, LoadsReport, PressureLossReport
    }

    public enum ViewDuplicateOption { Duplicate, AsDependent, WithDetailing }

    /// <summary>A view type: which family of views it makes.</summary>
    public partial class ViewFamilyType : ElementType
    {
        /// <summary>
        /// Revit's ViewFamilyType has no public constructor, and its types come from the document.
        /// This stub can build one directly, and its ViewFamily defaults to Invalid.
        /// </summary>
        public ViewFamilyType(Document document, ViewFamily viewFamily = ViewFamily.Invalid) : base(document) { ViewFamily = viewFamily; }
        public ViewFamily ViewFamily { get; set; }
    }

    public partial class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
            EyePosition = eyePosition; UpDirection = upDirection; ForwardDirection = forwardDirection;
        }
        public XYZ EyePosition { get; set; }
        public XYZ UpDirection { get; set; }
        public XYZ ForwardDirection { get; set; }
    }

    /// <summary>A view: its settings, and the overrides and hidden categories/elements kept per view.</summary>
    public partial class View : Element
    {
        Dictionary<ElementId, OverrideGraphicSettings> _elementOverrides = new();
        Dictionary<ElementId, OverrideGraphicSettings> _categoryOverrides = new();
        HashSet<ElementId> _hiddenCategories = new();
        HashSet<ElementId> _hiddenElements = new();
        Dictionary<ElementId, bool> _filters = new();
        ViewDisplayModel _displayModel = new();
        ViewDisplaySketchyLines _sketchyLines = new();
        ViewDisplayDepthCueing _depthCueing = new();
        BoundingBoxXYZ _cropBox;
        ElementId _sunId = ElementId.InvalidElementId;

        /// <summary>
        /// Revit views have no public constructors and are made through static Create methods. This
        /// stub can also build a view directly and names it from UniqueName, so the first FloorPlan
        /// view gets "FloorPlan 1".
        /// </summary>
        public View(Document document, ViewType viewType) : base(document)
        {
            ViewType = viewType;
            Category = Category.GetCategory(document, BuiltInCategory.OST_Views);
            base.Name = UniqueName(viewType.ToString());
            if (HasModelGraphics)
            {
                AddParameter(BuiltInParameter.VIEWER_SHOW_SHADOWS, StorageType.Integer, 0);
                AddParameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE, StorageType.Integer, 0);
                AddParameter(BuiltInParameter.VIEWER_UNDERLAY_ID, StorageType.ElementId, ElementId.InvalidElementId);
            }
        }

        /// <summary>A view's name is unique among the views of its type (sheets excepted); a taken name throws.</summary>
        public override string Name
        {
            get => base.Name;
            set
            {
                if (value == base.Name) return;
                if (string.IsNullOrWhiteSpace(value)) throw new Autodesk.Revit.Exceptions.ArgumentException("The name is empty.");
                if (this is not ViewSheet && NameTaken(value)) throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + value + "\" is already in use.");
                base.Name = value;
            }
        }

        internal bool NameTaken(string name) => Document != null &&
            Document.Elements.OfType<View>().Any(v => v != this && v is not ViewSheet && v.ViewType == ViewType && v.IsTemplate == IsTemplate && v.Name == name);

        internal string UniqueName(string stem)
        {
            for (int i = 1; ; i++)
                if (!NameTaken(stem + " " + i)) return stem + " " + i;
        }

        /// <summary>
        /// Revit's View.ViewType, View.IsTemplate and View.GenLevel are read-only. Here they have
        /// public setters.
        /// </summary>
        public ViewType ViewType { get; set; }
        public bool IsTemplate { get; set; }
        public int Scale { get; set; } = 100;
        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
        public Level GenLevel { get; set; }
        public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.HLR;
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Coarse;
        public bool CropBoxActive { get; set; }
        public bool CropBoxVisible { get; set; }
        public int SunlightIntensity { get; set; } = 80;
        public int ShadowIntensity { get; set; } = 50;
        public ViewDisplayBackground Background { get; private set; }
        /// <summary>The primary view of a dependent view, else InvalidElementId.</summary>
        public ElementId PrimaryViewId { get; internal set; } = ElementId.InvalidElementId;

        /// <summary>Toward the viewer; right and up lie in the view plane.</summary>
        public XYZ ViewDirection { get { Follow(); return _viewDirection; } set => _viewDirection = value; }
        public XYZ UpDirection { get { Follow(); return _upDirection; } set => _upDirection = value; }
        public XYZ RightDirection => UpDirection.CrossProduct(ViewDirection);
        XYZ _viewDirection = XYZ.BasisZ, _upDirection = XYZ.BasisY;

        /// <summary>The crop box (a copy each time, like Revit's); its transform goes from view to model coordinates.</summary>
        public BoundingBoxXYZ CropBox
        {
            get { Follow(); return _cropBox == null ? null : CopyBox(_cropBox); }
            set => _cropBox = value == null ? null : CopyBox(value);
        }

        internal BoundingBoxXYZ CropBoxRaw => _cropBox;

        /// <summary>A view that hangs on another element (an elevation on its marker) takes its frame from it here.</summary>
        internal virtual void Follow() { }

        internal static BoundingBoxXYZ CopyBox(BoundingBoxXYZ box) =>
            new BoundingBoxXYZ { Min = box.Min, Max = box.Max, Transform = new Transform(box.Transform), Enabled = box.Enabled };

        public bool CanBePrinted => !IsTemplate && ViewType is not (ViewType.Undefined or ViewType.ProjectBrowser or ViewType.SystemBrowser or ViewType.Internal);

        bool HasModelGraphics => ViewType is not (ViewType.DrawingSheet or ViewType.Schedule or ViewType.DraftingView or ViewType.Legend
            or ViewType.Report or ViewType.ProjectBrowser or ViewType.SystemBrowser or ViewType.Internal or ViewType.Undefined
            or ViewType.PanelSchedule or ViewType.ColumnSchedule or ViewType.CostReport or ViewType.LoadsReport or ViewType.PresureLossReport);

        /// <summary>The sun of a view that shows the model (made on first ask).</summary>
        public SunAndShadowSettings SunAndShadowSettings
        {
            get
            {
                if (!HasModelGraphics) return null;
                if (Document.GetElement(_sunId) is SunAndShadowSettings s) return s;
                s = new SunAndShadowSettings(Document);
                _sunId = s.Id;
                return s;
            }
        }

        // ----- overrides, hidden categories and elements, filters -----

        public bool AreGraphicsOverridesAllowed() => HasModelGraphics || ViewType is ViewType.DraftingView or ViewType.Legend;
        public bool IsCategoryOverridable(ElementId categoryId) => AreGraphicsOverridesAllowed() && IsCategory(categoryId);
        public bool CanCategoryBeHidden(ElementId categoryId) => ViewType != ViewType.Schedule && IsCategory(categoryId);
        bool IsCategory(ElementId categoryId) => categoryId != null && categoryId != ElementId.InvalidElementId
            && (categoryId.Value < -1 || Document.Settings.Categories.Any(c => c.Id == categoryId || c.SubCategories.Any(s => s.Id == categoryId)));

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            if (!AreGraphicsOverridesAllowed()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("This view does not allow graphic overrides.");
            if (!Document.Contains(elementId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
            _elementOverrides[elementId] = overrideGraphicSettings.Copy();
        }
        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
            _elementOverrides.TryGetValue(elementId, out var o) ? o.Copy() : new OverrideGraphicSettings();

        public void SetCategoryOverrides(ElementId categoryId, OverrideGraphicSettings overrideGraphicSettings)
        {
            if (!IsCategoryOverridable(categoryId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The category cannot be overridden in this view.");
            _categoryOverrides[categoryId] = overrideGraphicSettings.Copy();
        }
        public OverrideGraphicSettings GetCategoryOverrides(ElementId categoryId) =>
            _categoryOverrides.TryGetValue(categoryId, out var o) ? o.Copy() : new OverrideGraphicSettings();

        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            if (!CanCategoryBeHidden(categoryId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The category cannot be hidden in this view.");
            if (hide) _hiddenCategories.Add(categoryId); else _hiddenCategories.Remove(categoryId);
        }
        public bool GetCategoryHidden(ElementId categoryId) => _hiddenCategories.Contains(categoryId);

        public void HideElements(ICollection<ElementId> elementIds)
        {
            foreach (ElementId id in elementIds)
            {
                Element e = Document.GetElement(id);
                if (e == null || !e.CanBeHidden(this)) throw new Autodesk.Revit.Exceptions.ArgumentException("An element cannot be hidden in this view.");
            }
            _hiddenElements.UnionWith(elementIds);
        }
        public void UnhideElements(ICollection<ElementId> elementIds) => _hiddenElements.ExceptWith(elementIds);
        /// <summary>Hidden in this view itself or through its category.</summary>
        public bool IsElementHidden(Element element) => _hiddenElements.Contains(element.Id)
            || (element.Category != null && (_hiddenCategories.Contains(element.Category.Id)
                || (element.Category.Parent != null && _hiddenCategories.Contains(element.Category.Parent.Id))));

        /// <summary>Applies a filter element to the view (enabled).</summary>
        public void AddFilter(ElementId filterId) { if (!_filters.ContainsKey(filterId)) _filters[filterId] = true; }
        public ICollection<ElementId> GetFilters() => _filters.Keys.ToList();
        public bool GetIsFilterEnabled(ElementId filterId) => _filters.TryGetValue(filterId, out bool on) && on;
        public void SetIsFilterEnabled(ElementId filterId, bool enable)
        {
            if (!_filters.ContainsKey(filterId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The filter is not applied to this view.");
            _filters[filterId] = enable;
        }

        // ----- display settings -----

        public bool CanModifyDisplayStyle() => HasModelGraphics;
        public ViewDisplayModel GetViewDisplayModel() => _displayModel.Copy();
        public void SetViewDisplayModel(ViewDisplayModel model) { _displayModel = model.Copy(); }
        public ViewDisplaySketchyLines GetSketchyLines() => _sketchyLines.Copy();
        public void SetSketchyLines(ViewDisplaySketchyLines sketchyLines) { _sketchyLines = sketchyLines.Copy(); }
        /// <summary>Depth cueing is for elevations and sections.</summary>
        public bool CanUseDepthCueing() => ViewType is ViewType.Elevation or ViewType.Section;
        public ViewDisplayDepthCueing GetDepthCueing() => _depthCueing.Copy();
        public void SetDepthCueing(ViewDisplayDepthCueing depthCueing)
        {
            if (!CanUseDepthCueing()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Depth cueing is for elevations and sections.");
            _depthCueing = depthCueing.Copy();
        }
        public void SetBackground(ViewDisplayBackground background)
        {
            if (this is not View3D) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Only 3D views have a background.");
            Background = background;
        }

        // ----- duplicates and templates -----

        public ElementId GetPrimaryViewId() => PrimaryViewId;

        public bool CanViewBeDuplicated(ViewDuplicateOption duplicateOption)
        {
            if (IsTemplate || this is ViewSheet || !CanBePrinted) return false;
            return duplicateOption switch
            {
                ViewDuplicateOption.Duplicate => true,
                ViewDuplicateOption.WithDetailing => ViewType != ViewType.Schedule,
                _ => PrimaryViewId == ElementId.InvalidElementId && ViewType is ViewType.FloorPlan or ViewType.CeilingPlan
                    or ViewType.EngineeringPlan or ViewType.AreaPlan or ViewType.Section or ViewType.Elevation or ViewType.Detail
            };
        }

        /// <summary>A copy with the view's settings, named "… Copy n"; WithDetailing also copies the view's own annotation.</summary>
        public ElementId Duplicate(ViewDuplicateOption duplicateOption)
        {
            if (!CanViewBeDuplicated(duplicateOption)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view cannot be duplicated with this option.");
            var copy = (View)CloneInto(Document);
            copy.NameAfter(Name);
            copy.ParameterList.Remove(copy.get_Parameter(BuiltInParameter.VIEWPORT_SHEET_NUMBER));
            copy.ParameterList.Remove(copy.get_Parameter(BuiltInParameter.VIEWPORT_SHEET_NAME));
            copy._elementOverrides.Clear();
            copy._hiddenElements.Clear();
            copy._sunId = ElementId.InvalidElementId;
            copy.AfterDuplicate();
            if (duplicateOption == ViewDuplicateOption.AsDependent) copy.PrimaryViewId = Id;
            if (duplicateOption == ViewDuplicateOption.WithDetailing)
            {
                var own = Document.Elements.Where(e => e.OwnerViewId == Id && e is not DisplacementElement && e is not Viewport
                    && e is not ScheduleSheetInstance && e is not Autodesk.Revit.DB.SunAndShadowSettings).Select(e => e.Id).ToList();
                if (own.Count > 0) ElementTransformUtils.CopyElements(this, own, copy, Transform.Identity, new CopyPasteOptions());
                foreach (var pair in _elementOverrides) copy._elementOverrides[pair.Key] = pair.Value.Copy();
            }
            return copy.Id;
        }

        internal virtual void AfterDuplicate() { }

        internal void NameAfter(string original)
        {
            for (int i = 1; ; i++)
                if (!NameTaken(original + " Copy " + i)) { base.Name = original + " Copy " + i; return; }
        }

        public View CreateViewTemplate()
        {
            if (IsTemplate) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view is a template already.");
            var template = (View)CloneInto(Document);
            template.IsTemplate = true;
            template.ViewTemplateId = ElementId.InvalidElementId;
            template._elementOverrides.Clear();
            template._hiddenElements.Clear();
            template._sunId = ElementId.InvalidElementId;
            template.NameAfter(Name);
            return template;
        }

        /// <summary>Takes the template's settings: display, detail, scale, category visibility and overrides, filters, and its view parameters.</summary>
        public void ApplyViewTemplateParameters(View viewTemplate)
        {
            if (viewTemplate == null || !viewTemplate.IsTemplate) throw new Autodesk.Revit.Exceptions.ArgumentException("The view is not a template.");
            DisplayStyle = viewTemplate.DisplayStyle;
            DetailLevel = viewTemplate.DetailLevel;
            Scale = viewTemplate.Scale;
            _displayModel = viewTemplate._displayModel.Copy();
            _sketchyLines = viewTemplate._sketchyLines.Copy();
            _hiddenCategories = new HashSet<ElementId>(viewTemplate._hiddenCategories);
            _categoryOverrides = viewTemplate._categoryOverrides.ToDictionary(p => p.Key, p => p.Value.Copy());
            _filters = new Dictionary<ElementId, bool>(viewTemplate._filters);
            foreach (Parameter p in viewTemplate.ParameterList.Where(p => p.BuiltIn.HasValue && !p.BuiltIn.Value.ToString().StartsWith("VIEWPORT_")))
            {
                object value = p.StorageType switch
                {
                    StorageType.Integer => p.AsInteger(), StorageType.Double => p.AsDouble(),
                    StorageType.String => p.AsString(), StorageType.ElementId => p.AsElementId(), _ => null
                };
                AddParameter(p.BuiltIn.Value, p.StorageType, value, p.IsReadOnly);
            }
        }

        // ----- size on paper -----

        /// <summary>Width and height of the view's drawing on paper: the crop box (when active) or the extent of what it shows, over the scale.</summary>
        internal (double Width, double Height) PaperSize()
        {
            double w = 0, h = 0;
            if (_cropBox != null && (CropBoxActive || this is View3D || this is ViewSection))
            {
                w = _cropBox.Max.X - _cropBox.Min.X; h = _cropBox.Max.Y - _cropBox.Min.Y;
            }
            else
            {
                XYZ right = RightDirection, up = UpDirection;
                double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                foreach (Element e in Document.Elements.Where(e => e.OwnerViewId == Id || (HasModelGraphics && !e.ViewSpecific && e is not ElementType && e is not View)))
                {
                    if (e is Autodesk.Revit.DB.SunAndShadowSettings || e is DisplacementElement) continue;
                    BoundingBoxXYZ b = e.get_BoundingBox(this);
                    if (b == null) continue;
                    foreach (XYZ p in new[] { b.Min, b.Max, new XYZ(b.Min.X, b.Max.Y, b.Min.Z), new XYZ(b.Max.X, b.Min.Y, b.Max.Z) })
                    {
                        double x = p.DotProduct(right), y = p.DotProduct(up);
                        minX = Math.Min(minX, x); maxX = Math.Max(maxX, x); minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                    }
                }
                if (maxX >= minX) { w = maxX - minX; h = maxY - minY; }
            }
            int scale = this is ViewSheet || Scale <= 0 ? 1 : Scale;
            return (Math.Max(w / scale, 0.01), Math.Max(h / scale, 0.01));
        }
    }

    public partial class ViewPlan : View
    {
        public ViewPlan(Document document, ViewType viewType = ViewType.FloorPlan) : base(document, viewType)
        {
            CropBox = new BoundingBoxXYZ { Min = new XYZ(-50, -50, -10), Max = new XYZ(50, 50, 10) };
        }

        /// <summary>A plan of the level, named after it (" (n)" added when the name is taken).</summary>
        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType t) || t.ViewFamily is not (ViewFamily.FloorPlan or ViewFamily.CeilingPlan or ViewFamily.StructuralPlan))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not a plan view type.");
            var level = document.GetElement(levelId) as Level ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a level.");
            var plan = new ViewPlan(document, t.ViewFamily == ViewFamily.CeilingPlan ? ViewType.CeilingPlan
                : t.ViewFamily == ViewFamily.StructuralPlan ? ViewType.EngineeringPlan : ViewType.FloorPlan) { TypeId = viewFamilyTypeId, GenLevel = level };
            string name = level.Name;
            for (int i = 1; plan.NameTaken(name); i++) name = level.Name + " (" + i + ")";
            plan.Name = name;
            return plan;
        }
    }

    public partial class ViewDrafting : View
    {
        public ViewDrafting(Document document) : base(document, ViewType.DraftingView) { Scale = 1; }

        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType t) || t.ViewFamily != ViewFamily.Drafting)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not a drafting view type.");
            return new ViewDrafting(document) { TypeId = viewFamilyTypeId };
        }
    }

    public partial class ViewSection : View
    {
        public ViewSection(Document document, ViewType viewType = ViewType.Section) : base(document, viewType) { }

        /// <summary>A section whose crop box is the box given: its transform's X is right, Y up, Z toward the viewer.</summary>
        public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType t) || t.ViewFamily is not (ViewFamily.Section or ViewFamily.Detail))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not a section view type.");
            if (sectionBox.Max.X - sectionBox.Min.X <= 0 || sectionBox.Max.Y - sectionBox.Min.Y <= 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The section box is empty.");
            return new ViewSection(document, t.ViewFamily == ViewFamily.Detail ? ViewType.Detail : ViewType.Section)
            {
                TypeId = viewFamilyTypeId,
                CropBox = sectionBox,
                CropBoxActive = true,
                UpDirection = sectionBox.Transform.BasisY,
                ViewDirection = sectionBox.Transform.BasisZ
            };
        }
    }

    /// <summary>A 3D view: orientation, perspective, lock and section box.</summary>
    public partial class View3D : View
    {
        BoundingBoxXYZ _sectionBox;
        XYZ _eye = new XYZ(50, -50, 50);

        public View3D(Document document) : base(document, ViewType.ThreeD)
        {
            DisplayStyle = DisplayStyle.HLR;
            SetOrientation(new ViewOrientation3D(_eye, new XYZ(-1, 1, 2).Normalize(), new XYZ(-1, 1, -1).Normalize()));
            CropBox = new BoundingBoxXYZ { Min = new XYZ(-50, -50, -100), Max = new XYZ(50, 50, 0), Transform = CropTransform() };
        }

        /// <summary>
        /// Revit's View3D.IsPerspective is read-only and is fixed by CreatePerspective. In this
        /// stub it can be set at any time.
        /// </summary>
        public bool IsPerspective { get; set; }
        public bool IsLocked { get; private set; }
        public bool IsSectionBoxActive { get; set; }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId) => Create(document, viewFamilyTypeId, false);
        public static View3D CreatePerspective(Document document, ElementId viewFamilyTypeId) => Create(document, viewFamilyTypeId, true);

        static View3D Create(Document document, ElementId viewFamilyTypeId, bool perspective)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType t) || t.ViewFamily != ViewFamily.ThreeDimensional)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not a 3D view type.");
            var v = new View3D(document) { TypeId = viewFamilyTypeId, IsPerspective = perspective };
            if (perspective) v.CropBoxActive = true;
            return v;
        }

        public ViewOrientation3D GetOrientation() => new ViewOrientation3D(_eye, UpDirection, ViewDirection.Negate());

        public void SetOrientation(ViewOrientation3D newViewOrientation3D)
        {
            if (IsLocked) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view is locked.");
            XYZ forward = newViewOrientation3D.ForwardDirection.Normalize(), up = newViewOrientation3D.UpDirection.Normalize();
            if (Math.Abs(forward.DotProduct(up)) > 1e-6) throw new Autodesk.Revit.Exceptions.ArgumentException("The up direction must be perpendicular to the forward direction.");
            _eye = newViewOrientation3D.EyePosition;
            UpDirection = up;
            ViewDirection = forward.Negate();
            BoundingBoxXYZ crop = CropBox;
            if (crop != null) { crop.Transform = CropTransform(); CropBox = crop; }
        }

        Transform CropTransform()
        {
            Transform t = Transform.Identity;
            t.Origin = _eye; t.BasisX = RightDirection; t.BasisY = UpDirection; t.BasisZ = ViewDirection;
            return t;
        }

        public bool CanBeLocked() => !IsTemplate;
        public void SaveOrientationAndLock()
        {
            if (!CanBeLocked()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view cannot be locked.");
            IsLocked = true;
        }
        public void Unlock() { IsLocked = false; }

        public BoundingBoxXYZ GetSectionBox() => _sectionBox == null ? null : CopyBox(_sectionBox);
        public void SetSectionBox(BoundingBoxXYZ boundingBoxXYZ)
        {
            if (boundingBoxXYZ.Max.X <= boundingBoxXYZ.Min.X || boundingBoxXYZ.Max.Y <= boundingBoxXYZ.Min.Y || boundingBoxXYZ.Max.Z <= boundingBoxXYZ.Min.Z)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The section box is empty.");
            _sectionBox = CopyBox(boundingBoxXYZ);
            IsSectionBoxActive = true;
        }

        internal override void AfterDuplicate() { IsLocked = false; }
    }

    /// <summary>An elevation marker: four slots, slot i looks along +Y turned by i·90° and by the marker's rotation; its views turn with it.</summary>
    public partial class ElevationMarker : Element
    {
        readonly Dictionary<int, ElementId> _views = new();

        public ElevationMarker(Document document) : base(document)
        {
            Category = Category.GetCategory(document, BuiltInCategory.OST_Views);
        }

        public int MaximumViewCount => 4;
        public int CurrentViewCount => _views.Values.Count(Document.Contains);
        public bool IsAvailableIndex(int index) => index >= 0 && index < 4 && !(_views.TryGetValue(index, out var id) && Document.Contains(id));
        public ElementId GetViewId(int index) => _views.TryGetValue(index, out var id) && Document.Contains(id) ? id : ElementId.InvalidElementId;

        public static ElevationMarker CreateElevationMarker(Document document, ElementId viewFamilyTypeId, XYZ origin, int initialViewScale)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType t) || t.ViewFamily != ViewFamily.Elevation)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not an elevation view type.");
            if (initialViewScale <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The scale must be positive.");
            return new ElevationMarker(document) { TypeId = viewFamilyTypeId, Location = new LocationPoint(origin), Scale = initialViewScale };
        }

        internal int Scale { get; private set; }

        /// <summary>An elevation in a free slot, made on a plan; 20 ft wide, 15 ft high, 30 ft deep at first.</summary>
        public ViewSection CreateElevation(Document document, ElementId viewPlanId, int index)
        {
            if (document.GetElement(viewPlanId) is not ViewPlan) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a plan.");
            if (!IsAvailableIndex(index)) throw new Autodesk.Revit.Exceptions.ArgumentException("The slot is taken or out of range.");
            var view = new ViewSection(document, ViewType.Elevation) { TypeId = TypeId, Scale = Scale, CropBoxActive = true };
            view.CropBox = new BoundingBoxXYZ { Min = new XYZ(-10, -1, -30), Max = new XYZ(10, 15, 0) };
            view.Hang(this, index);
            _views[index] = view.Id;
            return view;
        }

        /// <summary>Where slot i looks (forward, level) now.</summary>
        internal XYZ Forward(int index)
        {
            double angle = index * Math.PI / 2 + ((Location as LocationPoint)?.Rotation ?? 0);
            return new XYZ(-Math.Sin(angle), Math.Cos(angle), 0);
        }
    }

    public partial class ViewSection
    {
        ElementId _markerId = ElementId.InvalidElementId;
        int _slot;

        internal void Hang(ElevationMarker marker, int slot) { _markerId = marker.Id; _slot = slot; }

        /// <summary>An elevation looks where its marker's slot looks; its crop frame stands at the marker.</summary>
        internal override void Follow()
        {
            if (Document?.GetElement(_markerId) is not ElevationMarker marker) return;
            XYZ forward = marker.Forward(_slot), toViewer = forward.Negate();
            base.ViewDirection = toViewer;
            base.UpDirection = XYZ.BasisZ;
            BoundingBoxXYZ crop = CropBoxRaw;
            if (crop == null) return;
            Transform t = Transform.Identity;
            t.Origin = (marker.Location as LocationPoint)?.Point ?? XYZ.Zero;
            t.BasisX = XYZ.BasisZ.CrossProduct(toViewer); t.BasisY = XYZ.BasisZ; t.BasisZ = toViewer;
            crop.Transform = t;
        }
    }

    public partial class Document
    {
        View _activeView;

        /// <summary>The view open in the document (the host's part or the UI sets it).</summary>
        public View ActiveView
        {
            get => _activeView != null && _activeView.IsValidObject ? _activeView : null;
            // Revit's Document.ActiveView has no setter, because the active view is changed
            // through UIDocument. In this stub any code can assign it.
            set => _activeView = value;
        }
    }
}
