// Stand-in for the Revit API (Revit can't be had here): the foundation that every other stand-in file builds on.
// Elements live in their Document, keyed by ElementId; parameters are kept per element.
// Every class is partial so that each stand-in file adds the members its area needs.
namespace Autodesk.Revit.DB;

public partial class ElementId : IEquatable<ElementId>, IComparable<ElementId>
{
    public static readonly ElementId InvalidElementId = new ElementId(-1L);
    public ElementId(long value) { Value = value; }
    public ElementId(int value) { Value = value; }
    public ElementId(BuiltInCategory category) { Value = (long)category; }
    public ElementId(BuiltInParameter parameter) { Value = (long)parameter; }
    public long Value { get; }
    public int IntegerValue => (int)Value;
    public bool Equals(ElementId other) => other is not null && other.Value == Value;
    public override bool Equals(object obj) => Equals(obj as ElementId);
    public override int GetHashCode() => Value.GetHashCode();
    public int CompareTo(ElementId other) => Value.CompareTo(other?.Value ?? long.MinValue);
    public override string ToString() => Value.ToString();
    public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ElementId a, ElementId b) => !(a == b);
}

public enum StorageType { None, Integer, Double, String, ElementId }

public partial class Definition
{
    public Definition(string name) { Name = name; }
    public string Name { get; }
}

/// <summary>One value of an element, by BuiltInParameter or by name, with its storage type.</summary>
public partial class Parameter
{
    object _value;
    public Parameter(Element owner, Definition definition, StorageType storageType, object value = null, bool isReadOnly = false)
    {
        Element = owner; Definition = definition; StorageType = storageType; _value = value; IsReadOnly = isReadOnly;
    }
    public Element Element { get; }
    public Definition Definition { get; }
    public StorageType StorageType { get; }
    public bool IsReadOnly { get; set; }
    public bool HasValue => _value != null;
    public BuiltInParameter? BuiltIn { get; internal set; }
    public int AsInteger() => _value is int i ? i : _value is long l ? (int)l : _value is double d ? (int)d : 0;
    public double AsDouble() => _value is double d ? d : _value is int i ? i : 0;
    public string AsString() => StorageType == StorageType.String ? _value as string : null;
    public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;
    public string AsValueString() => _value switch
    {
        null => null,
        double d => d.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
        ElementId id => Element?.Document?.GetElement(id)?.Name ?? id.ToString(),
        _ => _value.ToString()
    };
    public bool Set(int value) => Put(StorageType.Integer, value);
    public bool Set(double value) => Put(StorageType.Double, value);
    public bool Set(string value) => Put(StorageType.String, value);
    public bool Set(ElementId value) => Put(StorageType.ElementId, value);
    public bool SetValueString(string text)
    {
        switch (StorageType)
        {
            case StorageType.String: return Set(text);
            case StorageType.Integer: return int.TryParse(text, out int i) && Set(i);
            case StorageType.Double:
                return double.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) && Set(d);
            default: return false;
        }
    }
    /// <summary>
    /// No open transaction is needed to set a value here. Revit throws when a parameter is changed
    /// outside a transaction.
    /// </summary>
    bool Put(StorageType type, object value)
    {
        if (IsReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
        if (type != StorageType) throw new Autodesk.Revit.Exceptions.ArgumentException("The value does not fit the parameter's storage type.");
        _value = value;
        return true;
    }
    /// <summary>Sets the value whatever IsReadOnly says: the host's part (a test) uses it to set up a model.</summary>
    public void Init(object value) => _value = value;
}

public partial class Element
{
    readonly List<Parameter> _parameters = new();

    public Element(Document document) { Document = document; document?.AddElement(this); }

    public Document Document { get; internal set; }
    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    /// <summary>
    /// This is a bare GUID here. Revit's UniqueId has the element's id appended to a GUID, so the
    /// two formats differ.
    /// </summary>
    public string UniqueId { get; } = Guid.NewGuid().ToString();
    public virtual string Name { get; set; } = "";
    public Category Category { get; set; }
    public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
    public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
    public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
    public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
    public bool Pinned { get; set; }
    public ElementId GroupId { get; set; } = ElementId.InvalidElementId;
    public bool IsValidObject => Document != null && Document.Contains(Id);
    public IList<Parameter> ParameterList => _parameters;
    public ParameterSet Parameters => new ParameterSet(_parameters);

    public ElementId GetTypeId() => TypeId;
    public virtual void ChangeTypeId(ElementId typeId) { TypeId = typeId; }

    public Parameter get_Parameter(BuiltInParameter parameter) => _parameters.FirstOrDefault(p => p.BuiltIn == parameter);
    public Parameter LookupParameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);

    /// <summary>Adds (or returns) a built-in parameter: the stand-in's and the host's way to give an element its values.</summary>
    public Parameter AddParameter(BuiltInParameter builtIn, StorageType type, object value = null, bool isReadOnly = false)
    {
        Parameter p = get_Parameter(builtIn);
        if (p == null) { p = new Parameter(this, new Definition(builtIn.ToString()), type, value, isReadOnly) { BuiltIn = builtIn }; _parameters.Add(p); }
        else p.Init(value);
        return p;
    }

    /// <summary>Adds (or returns) a named parameter.</summary>
    public Parameter AddParameter(string name, StorageType type, object value = null, bool isReadOnly = false)
    {
        Parameter p = LookupParameter(name);
        if (p == null) { p = new Parameter(this, new Definition(name), type, value, isReadOnly); _parameters.Add(p); }
        else p.Init(value);
        return p;
    }

    public override string ToString() => $"{GetType().Name} {Id} «{Name}»";
}

public partial class ParameterSet : IEnumerable<Parameter>
{
    readonly List<Parameter> _items;
    public ParameterSet(IEnumerable<Parameter> items) { _items = items.ToList(); }
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public IEnumerator<Parameter> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class ElementType : Element
{
    public ElementType(Document document) : base(document) { }
    public string FamilyName { get; set; } = "";
}

/// <summary>The model: elements by id. Creating an element with a document adds it here.</summary>
public partial class Document
{
    readonly Dictionary<ElementId, Element> _elements = new();
    long _nextId = 100000;

    public Document(string title = "Project", bool isFamilyDocument = false) { Title = title; IsFamilyDocument = isFamilyDocument; }

    public string Title { get; set; }
    public string PathName { get; set; } = "";
    public bool IsFamilyDocument { get; set; }
    public bool IsValidObject { get; internal set; } = true;
    public bool IsReadOnly { get; set; }
    public bool IsLinked { get; set; }

    internal void AddElement(Element element)
    {
        element.Document = this;
        element.Id = new ElementId(_nextId++);
        _elements[element.Id] = element;
    }

    public bool Contains(ElementId id) => id != null && _elements.ContainsKey(id);
    /// <summary>Every element of the model, in the order they were made.</summary>
    public IEnumerable<Element> Elements => _elements.Values;

    public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id, out Element e) ? e : null;

    /// <summary>
    /// Deleting needs no open transaction here, whereas Revit throws outside one.
    /// </summary>
    public ICollection<ElementId> Delete(ElementId id)
    {
        var deleted = new List<ElementId>();
        if (id == null || !_elements.Remove(id, out Element element)) return deleted;
        deleted.Add(id);
        // Elements owned by the deleted one go with it (views with their content), and a view's viewport with the view.
        foreach (Element dependent in _elements.Values.Where(e => e.OwnerViewId == id || (e is Viewport vp && vp.ViewId == id)).ToList())
            deleted.AddRange(Delete(dependent.Id));
        element.Document = null;
        return deleted;
    }

    public ICollection<ElementId> Delete(ICollection<ElementId> ids)
    {
        var deleted = new List<ElementId>();
        foreach (ElementId id in ids.ToList()) deleted.AddRange(Delete(id));
        return deleted;
    }

    /// <summary>
    /// Does nothing here. In Revit it updates the model to reflect pending changes.
    /// </summary>
    public void Regenerate() { }
}
