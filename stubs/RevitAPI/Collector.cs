// Stand-in for the Revit API (Revit can't be had here): the element collector and its filters, element sets, copying, rotating and joining elements.
namespace Autodesk.Revit.DB
{
    /// <summary>Filters the document's elements: each call narrows the set; enumerating runs the tests.</summary>
    public partial class FilteredElementCollector : IEnumerable<Element>
    {
        readonly Document _document;
        readonly List<Func<Element, bool>> _tests = new();

        public FilteredElementCollector(Document document) { _document = document; }

        /// <summary>The elements owned by the view, and the model elements that it shows (sheets, drafting views and schedules show only their own).</summary>
        public FilteredElementCollector(Document document, ElementId viewId) : this(document)
        {
            View view = document.GetElement(viewId) as View;
            // An id that is not a view gives a collector that passes only the elements whose owner
            // view id is that id, unlike Revit, which throws an ArgumentException when the id is
            // not a view.
            bool ownOnly = view == null || view is ViewSheet || view is ViewDrafting || view is ViewSchedule;
            _tests.Add(e => e.OwnerViewId == viewId
                || (!ownOnly && !e.ViewSpecific && e.Category != null && !(e is ElementType) && !(e is View) && !view.IsElementHidden(e)));
        }

        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds) : this(document)
        {
            // An empty id collection gives a collector that passes nothing in this stub, unlike
            // Revit, which throws an ArgumentException for an empty set.
            var ids = new HashSet<ElementId>(elementIds);
            _tests.Add(e => ids.Contains(e.Id));
        }

        FilteredElementCollector Where(Func<Element, bool> test) { _tests.Add(test); return this; }

        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
        public FilteredElementCollector OfCategory(BuiltInCategory category) => OfCategoryId(new ElementId(category));
        public FilteredElementCollector OfCategoryId(ElementId categoryId) => Where(e => e.Category != null && e.Category.Id == categoryId);
        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesFilter);
        public FilteredElementCollector Excluding(ICollection<ElementId> idsToExclude) => Where(e => !idsToExclude.Contains(e.Id));

        /// <summary>
        /// A collector with no filter applied enumerates every element of the document in this
        /// stub, unlike Revit, which throws an InvalidOperationException when a collector without a
        /// filter is iterated.
        /// </summary>
        IEnumerable<Element> Run() => _document.Elements.ToList().Where(e => _tests.All(t => t(e)));

        public IList<Element> ToElements() => Run().ToList();
        public ICollection<ElementId> ToElementIds() => Run().Select(e => e.Id).ToList();
        public Element FirstElement() => Run().FirstOrDefault();
        public ElementId FirstElementId() => Run().FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => Run().Count();

        public IEnumerator<Element> GetEnumerator() => Run().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract partial class ElementFilter
    {
        protected ElementFilter(bool inverted = false) { Inverted = inverted; }
        public bool Inverted { get; }
        protected abstract bool Test(Element element);
        public bool PassesFilter(Element element) => Test(element) != Inverted;
        public bool PassesFilter(Document document, ElementId id) => document.GetElement(id) is Element e && PassesFilter(e);
    }

    /// <summary>Passes the elements of any of the given categories.</summary>
    public partial class ElementMulticategoryFilter : ElementFilter
    {
        readonly HashSet<ElementId> _categories;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories, false) { }
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted) : base(inverted)
        {
            _categories = new HashSet<ElementId>(categories.Select(c => new ElementId(c)));
        }
        protected override bool Test(Element element) => element.Category != null && _categories.Contains(element.Category.Id);
    }

    /// <summary>Passes the elements whose ids are in the set.</summary>
    public partial class ElementIdSetFilter : ElementFilter
    {
        readonly HashSet<ElementId> _ids;
        public ElementIdSetFilter(ICollection<ElementId> ids) { _ids = new HashSet<ElementId>(ids); }
        protected override bool Test(Element element) => _ids.Contains(element.Id);
    }

    /// <summary>Passes the elements whose bounding box meets the outline (within the tolerance).</summary>
    public partial class BoundingBoxIntersectsFilter : ElementFilter
    {
        readonly Outline _outline;
        readonly double _tolerance;
        public BoundingBoxIntersectsFilter(Outline outline) : this(outline, 0) { }
        public BoundingBoxIntersectsFilter(Outline outline, double tolerance) : this(outline, tolerance, false) { }
        public BoundingBoxIntersectsFilter(Outline outline, double tolerance, bool inverted) : base(inverted) { _outline = outline; _tolerance = tolerance; }
        protected override bool Test(Element element)
        {
            BoundingBoxXYZ box = element.get_BoundingBox(null);
            if (box == null) return false;
            XYZ a = box.Transform.OfPoint(box.Min), b = box.Transform.OfPoint(box.Max);
            var outline = new Outline(new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)),
                new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z)));
            return _outline.Intersects(outline, _tolerance);
        }
    }

    public partial class ElementSet : IEnumerable<Element>
    {
        readonly List<Element> _items = new();
        public ElementSet() { }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Insert(Element element) { if (_items.Contains(element)) return false; _items.Add(element); return true; }
        public bool Contains(Element element) => _items.Contains(element);
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum DuplicateTypeAction { Abort, UseDestinationTypes }

    public partial class DuplicateTypeNamesHandlerArgs
    {
        public DuplicateTypeNamesHandlerArgs(ICollection<ElementId> typeIds) { TypeIds = typeIds; }
        internal ICollection<ElementId> TypeIds { get; }
        public ICollection<ElementId> GetTypeIds() => TypeIds;
    }

    public interface IDuplicateTypeNamesHandler
    {
        DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args);
    }

    public partial class CopyPasteOptions
    {
        internal IDuplicateTypeNamesHandler Handler { get; private set; }
        public CopyPasteOptions() { }
        public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler handler) { Handler = handler; }
    }

    public partial class Parameter
    {
        internal Parameter CopyFor(Element owner) => new Parameter(owner, Definition, StorageType, _value, IsReadOnly) { BuiltIn = BuiltIn };
    }

    /// <summary>Copying and rotating: copies are made member by member, get new ids and their own collections.</summary>
    public static partial class ElementTransformUtils
    {
        /// <summary>Copies elements between documents; a type whose name the destination already has is not copied: the destination's own is used.</summary>
        public static ICollection<ElementId> CopyElements(Document sourceDocument, ICollection<ElementId> elementsToCopy,
            Document destinationDocument, Transform transform, CopyPasteOptions options)
        {
            var map = new Dictionary<ElementId, ElementId>();
            var duplicates = elementsToCopy.Select(sourceDocument.GetElement).OfType<ElementType>()
                .Where(t => SameType(destinationDocument, t) != null).Select(t => t.Id).ToList();
            if (duplicates.Count > 0 && options?.Handler != null
                && options.Handler.OnDuplicateTypeNamesFound(new DuplicateTypeNamesHandlerArgs(duplicates)) == DuplicateTypeAction.Abort)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Copying was cancelled: the destination has types of the same names.");
            var copied = new List<ElementId>();
            foreach (ElementId id in elementsToCopy)
            {
                Element e = sourceDocument.GetElement(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("An element to copy is not in the document.");
                copied.Add(CopyInto(e, destinationDocument, transform, map, null).Id);
            }
            return copied;
        }

        /// <summary>Copies view-owned elements from one view into another (they may be in other documents).</summary>
        public static ICollection<ElementId> CopyElements(View sourceView, ICollection<ElementId> elementsToCopy,
            View destinationView, Transform additionalTransform, CopyPasteOptions options)
        {
            var map = new Dictionary<ElementId, ElementId>();
            var copied = new List<ElementId>();
            foreach (ElementId id in elementsToCopy)
            {
                Element e = sourceView.Document.GetElement(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("An element to copy is not in the document.");
                copied.Add(CopyInto(e, destinationView.Document, additionalTransform ?? Transform.Identity, map, destinationView).Id);
            }
            return copied;
        }

        static ElementType SameType(Document document, ElementType type) => document.Elements.OfType<ElementType>()
            .FirstOrDefault(t => t.GetType() == type.GetType() && t.Name == type.Name && t.FamilyName == type.FamilyName);

        static Element CopyInto(Element source, Document target, Transform transform, Dictionary<ElementId, ElementId> map, View ownerView)
        {
            if (map.TryGetValue(source.Id, out ElementId done)) return target.GetElement(done);
            bool otherDocument = target != source.Document;
            if (otherDocument && source is ElementType type && SameType(target, type) is ElementType existing)
            {
                map[source.Id] = existing.Id;
                return existing;
            }
            Element copy = source.CloneInto(target);
            map[source.Id] = copy.Id;
            if (ownerView != null && source.OwnerViewId != ElementId.InvalidElementId) copy.OwnerViewId = ownerView.Id;
            if (otherDocument)
            {
                if (source.Category != null)
                    copy.Category = source.Category.Parent == null
                        ? target.Settings.Categories.get_Item(source.Category.BuiltInCategory)
                        : target.Settings.Categories.get_Item(source.Category.Parent.BuiltInCategory).SubCategories.get_Item(source.Category.Name)
                          ?? target.Settings.Categories.NewSubcategory(target.Settings.Categories.get_Item(source.Category.Parent.BuiltInCategory), source.Category.Name);
                if (source.TypeId != ElementId.InvalidElementId && source.Document.GetElement(source.TypeId) is Element t)
                    copy.TypeId = CopyInto(t, target, Transform.Identity, map, null).Id;
                if (ownerView == null) copy.OwnerViewId = ElementId.InvalidElementId;
            }
            copy.MoveBy(transform);
            return copy;
        }

        /// <summary>Rotates an element (its location, box and geometry) about the axis line.</summary>
        public static void RotateElement(Document document, ElementId elementId, Line axis, double angle)
        {
            Element e = document.GetElement(elementId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
            e.MoveBy(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
            if (e.Location is LocationPoint lp) lp.Rotation += angle;
        }
    }

    public partial class Element
    {
        /// <summary>A member-by-member copy registered in the target document, with its own collections and parameters.</summary>
        internal Element CloneInto(Document target)
        {
            var copy = (Element)MemberwiseClone();
            for (Type t = GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    Type ft = f.FieldType;
                    if (f.GetValue(this) is object value && ft.IsGenericType &&
                        (ft.GetGenericTypeDefinition() == typeof(List<>) || ft.GetGenericTypeDefinition() == typeof(Dictionary<,>) || ft.GetGenericTypeDefinition() == typeof(HashSet<>)))
                        f.SetValue(copy, Activator.CreateInstance(ft, value));
                }
            copy.ParameterList.Clear();
            foreach (Parameter p in ParameterList) copy.ParameterList.Add(p.CopyFor(copy));
            if (Location is LocationPoint lp) copy.Location = new LocationPoint(lp.Point, lp.Rotation);
            else if (Location is LocationCurve lc) copy.Location = new LocationCurve(lc.Curve);
            target.AddElement(copy);
            return copy;
        }

        /// <summary>Moves the element's location, box and geometry by a transform.</summary>
        internal void MoveBy(Transform transform)
        {
            if (transform == null || transform.IsIdentity) return;
            if (Location is LocationPoint lp) lp.Point = transform.OfPoint(lp.Point);
            else if (Location is LocationCurve lc) lc.Curve = lc.Curve.CreateTransformed(transform);
            if (BoundingBox != null)
            {
                XYZ a = transform.OfPoint(BoundingBox.Min), b = transform.OfPoint(BoundingBox.Max);
                BoundingBox = new BoundingBoxXYZ
                {
                    Min = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)),
                    Max = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z))
                };
            }
            if (Geometry != null) Geometry = Geometry.GetTransformed(transform);
        }
    }

    /// <summary>Joined pairs are kept per document.</summary>
    public static partial class JoinGeometryUtils
    {
        public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement) =>
            document.JoinedPairs.Contains(Pair(firstElement, secondElement));

        public static void JoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            // Any two distinct elements that are not yet joined are joined here, whether or not
            // their geometry meets and whether or not a transaction is open. Revit throws when the
            // elements cannot be joined, and throws a ModificationOutsideTransactionException when
            // the call is made outside a transaction.
            if (firstElement.Id == secondElement.Id || !document.JoinedPairs.Add(Pair(firstElement, secondElement)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are already joined.");
        }

        public static void UnjoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            if (!document.JoinedPairs.Remove(Pair(firstElement, secondElement)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
        }

        static (long, long) Pair(Element a, Element b) => (Math.Min(a.Id.Value, b.Id.Value), Math.Max(a.Id.Value, b.Id.Value));
    }

    public partial class Document
    {
        internal HashSet<(long, long)> JoinedPairs { get; } = new();
    }
}
