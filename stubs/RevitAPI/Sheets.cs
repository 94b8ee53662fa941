// Stand-in for the Revit API (Revit can't be had here): sheets, viewports, schedules and schedules placed on sheets.
namespace Autodesk.Revit.DB
{
    public enum SheetDuplicateOption { DuplicateEmptySheet, DuplicateSheetWithViewsOnly, DuplicateSheetWithViewsAndDetailing, DuplicateSheetWithViewsAsDependent }

    public enum ViewportRotation { None, Clockwise, Counterclockwise }

    public enum SectionType { None = -1, Header = 0, Body = 1, Summary = 2, Footer = 3 }

    /// <summary>A sheet: a unique number, a title block (a FamilyInstance it owns) and the viewports placed on it.</summary>
    public partial class ViewSheet : View
    {
        string _number = "";

        public ViewSheet(Document document) : base(document, ViewType.DrawingSheet)
        {
            Category = Category.GetCategory(document, BuiltInCategory.OST_Sheets);
            Scale = 1;
            base.Name = "Unnamed";
            _number = NextNumber(document);
        }

        public bool IsPlaceholder { get; set; }

        /// <summary>The sheet number: unique in the document, a taken one throws.</summary>
        public string SheetNumber
        {
            get => _number;
            set
            {
                if (value == _number) return;
                if (string.IsNullOrWhiteSpace(value)) throw new Autodesk.Revit.Exceptions.ArgumentException("The sheet number is empty.");
                if (Document.Elements.OfType<ViewSheet>().Any(s => s != this && s._number == value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The sheet number \"" + value + "\" is already in use.");
                _number = value;
                SheetParametersOfViews();
            }
        }

        public override string Name
        {
            get => base.Name;
            set { base.Name = value; SheetParametersOfViews(); }
        }

        /// <summary>Revit's way: the last sheet's number with its trailing digits counted up (A101 first).</summary>
        static string NextNumber(Document document)
        {
            var taken = new HashSet<string>(document.Elements.OfType<ViewSheet>().Select(s => s._number));
            string last = document.Elements.OfType<ViewSheet>().Select(s => s._number).LastOrDefault(n => n != "") ?? "A100";
            int digits = last.Length - last.Reverse().TakeWhile(char.IsDigit).Count();
            string stem = last.Substring(0, digits);
            long n = digits < last.Length ? long.Parse(last.Substring(digits)) : 0;
            string candidate;
            do candidate = stem + (++n).ToString(new string('0', last.Length - digits)); while (taken.Contains(candidate));
            return candidate;
        }

        void SheetParametersOfViews()
        {
            if (Document == null) return;
            foreach (Viewport vp in Document.Elements.OfType<Viewport>().Where(v => v.SheetId == Id))
                vp.MarkView();
        }

        /// <summary>A new sheet; with a title block type, its title block is placed at the origin (size from SHEET_WIDTH/SHEET_HEIGHT, A3 else).</summary>
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            FamilySymbol symbol = null;
            if (titleBlockTypeId != null && titleBlockTypeId != ElementId.InvalidElementId)
                symbol = document.GetElement(titleBlockTypeId) as FamilySymbol
                    ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a title block type.");
            var sheet = new ViewSheet(document);
            if (symbol != null) sheet.PlaceTitleBlock(symbol);
            return sheet;
        }

        void PlaceTitleBlock(FamilySymbol symbol)
        {
            double w = symbol.get_Parameter(BuiltInParameter.SHEET_WIDTH)?.AsDouble() ?? 0;
            double h = symbol.get_Parameter(BuiltInParameter.SHEET_HEIGHT)?.AsDouble() ?? 0;
            if (w <= 0 || h <= 0) { w = 420 / 304.8; h = 297 / 304.8; }
            var block = new FamilyInstance(Document, symbol) { OwnerViewId = Id };
            block.Category ??= Category.GetCategory(Document, BuiltInCategory.OST_TitleBlocks);
            block.AddParameter(BuiltInParameter.SHEET_WIDTH, StorageType.Double, w, true);
            block.AddParameter(BuiltInParameter.SHEET_HEIGHT, StorageType.Double, h, true);
            block.BoundingBox = new BoundingBoxXYZ { Min = XYZ.Zero, Max = new XYZ(w, h, 0) };
            block.Location = new LocationPoint(XYZ.Zero);
        }

        public ISet<ElementId> GetAllViewports() =>
            new HashSet<ElementId>(Document.Elements.OfType<Viewport>().Where(v => v.SheetId == Id && Document.Contains(v.ViewId)).Select(v => v.Id));

        /// <summary>A copy of the sheet with its title block; the options add copies of its views (legends are placed again), and its own annotation.</summary>
        public ElementId Duplicate(SheetDuplicateOption duplicateOption)
        {
            var copy = new ViewSheet(Document) { TypeId = TypeId };
            copy.Name = Name;
            foreach (FamilyInstance block in Document.Elements.OfType<FamilyInstance>().Where(e => e.OwnerViewId == Id).ToList())
            {
                if (block.Symbol != null) copy.PlaceTitleBlock(block.Symbol);
            }
            foreach (ScheduleSheetInstance s in Document.Elements.OfType<ScheduleSheetInstance>().Where(e => e.OwnerViewId == Id).ToList())
                ScheduleSheetInstance.Create(Document, copy.Id, s.ScheduleId, s.Point);
            if (duplicateOption == SheetDuplicateOption.DuplicateEmptySheet) return copy.Id;

            var option = duplicateOption switch
            {
                SheetDuplicateOption.DuplicateSheetWithViewsAndDetailing => ViewDuplicateOption.WithDetailing,
                SheetDuplicateOption.DuplicateSheetWithViewsAsDependent => ViewDuplicateOption.AsDependent,
                _ => ViewDuplicateOption.Duplicate
            };
            foreach (Viewport vp in Document.Elements.OfType<Viewport>().Where(v => v.SheetId == Id).ToList())
            {
                View view = Document.GetElement(vp.ViewId) as View;
                if (view == null) continue;
                ElementId placed = view.ViewType == ViewType.Legend ? view.Id
                    : view.CanViewBeDuplicated(option) ? view.Duplicate(option) : null;
                if (placed == null) continue;
                var nvp = Viewport.Create(Document, copy.Id, placed, vp.GetBoxCenter());
                nvp.Rotation = vp.Rotation;
                nvp.TypeId = vp.TypeId;
            }
            if (duplicateOption == SheetDuplicateOption.DuplicateSheetWithViewsAndDetailing)
            {
                var own = Document.Elements.Where(e => e.OwnerViewId == Id && e is not Viewport && e is not ScheduleSheetInstance
                    && !(e is FamilyInstance fi && fi.Category?.Id == new ElementId(BuiltInCategory.OST_TitleBlocks))).Select(e => e.Id).ToList();
                if (own.Count > 0) ElementTransformUtils.CopyElements(this, own, copy, Transform.Identity, new CopyPasteOptions());
            }
            return copy.Id;
        }
    }

    /// <summary>A view placed on a sheet: its box is the view's drawing at scale, around the box centre.</summary>
    public partial class Viewport : Element
    {
        XYZ _center = XYZ.Zero;

        public Viewport(Document document) : base(document)
        {
            Category = Category.GetCategory(document, BuiltInCategory.OST_Viewports);
        }

        public ElementId SheetId { get; private set; } = ElementId.InvalidElementId;
        public ElementId ViewId { get; private set; } = ElementId.InvalidElementId;
        public ViewportRotation Rotation { get; set; }

        /// <summary>Schedules, sheets and templates never; a view already on a sheet neither (legends excepted); the sheet, when given, must be one.</summary>
        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId)
        {
            if (!(document.GetElement(viewId) is View view) || view is ViewSheet || view is ViewSchedule || view.IsTemplate) return false;
            if (viewSheetId != null && viewSheetId != ElementId.InvalidElementId && document.GetElement(viewSheetId) is not ViewSheet) return false;
            if (view.ViewType == ViewType.Legend) return true;
            return !document.Elements.OfType<Viewport>().Any(v => v.ViewId == viewId);
        }

        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            if (!(document.GetElement(viewSheetId) is ViewSheet) || !CanAddViewToSheet(document, viewSheetId, viewId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be added to the sheet.");
            var vp = new Viewport(document) { SheetId = viewSheetId, ViewId = viewId, OwnerViewId = viewSheetId, _center = point };
            vp.TypeId = DefaultType(document).Id;
            vp.Name = document.GetElement(viewId).Name;
            vp.MarkView();
            return vp;
        }

        /// <summary>The viewport type the document has (made with title and label shown when there is none).</summary>
        static ElementType DefaultType(Document document)
        {
            var existing = document.Elements.OfType<ElementType>().FirstOrDefault(t => t.Category?.Id == new ElementId(BuiltInCategory.OST_Viewports));
            if (existing != null) return existing;
            var type = new ElementType(document) { Name = "Title w Line", FamilyName = "Viewport", Category = Category.GetCategory(document, BuiltInCategory.OST_Viewports) };
            type.AddParameter(BuiltInParameter.VIEWPORT_ATTR_SHOW_TITLE, StorageType.Integer, 1);
            type.AddParameter(BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL, StorageType.Integer, 1);
            return type;
        }

        /// <summary>Writes the sheet's number and name into the placed view's parameters.</summary>
        internal void MarkView()
        {
            if (Document.GetElement(ViewId) is not View view || Document.GetElement(SheetId) is not ViewSheet sheet) return;
            view.AddParameter(BuiltInParameter.VIEWPORT_SHEET_NUMBER, StorageType.String, sheet.SheetNumber, true);
            view.AddParameter(BuiltInParameter.VIEWPORT_SHEET_NAME, StorageType.String, sheet.Name, true);
        }

        public ICollection<ElementId> GetValidTypes() =>
            Document.Elements.OfType<ElementType>().Where(t => t.Category?.Id == new ElementId(BuiltInCategory.OST_Viewports)).Select(t => t.Id).ToList();

        public XYZ GetBoxCenter() => _center;
        public void SetBoxCenter(XYZ newCenterPoint) { _center = newCenterPoint; }

        /// <summary>
        /// Sized from the view's paper size, with width and height swapped when rotated. Revit
        /// takes the box from the view's actual drawn extents.
        /// </summary>
        public Outline GetBoxOutline()
        {
            var view = Document.GetElement(ViewId) as View ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The viewport's view is deleted.");
            var (w, h) = view.PaperSize();
            if (Rotation != ViewportRotation.None) (w, h) = (h, w);
            return new Outline(new XYZ(_center.X - w / 2, _center.Y - h / 2, 0), new XYZ(_center.X + w / 2, _center.Y + h / 2, 0));
        }

        /// <summary>The title under the box's lower left corner (60 mm by 7 mm, 3 mm below); empty when the type hides the title.</summary>
        public Outline GetLabelOutline()
        {
            Outline box = GetBoxOutline();
            if ((Document.GetElement(TypeId)?.get_Parameter(BuiltInParameter.VIEWPORT_ATTR_SHOW_TITLE)?.AsInteger() ?? 1) == 0)
                return new Outline(box.MinimumPoint, box.MinimumPoint);
            double mm = 1 / 304.8;
            return new Outline(new XYZ(box.MinimumPoint.X, box.MinimumPoint.Y - 10 * mm, 0), new XYZ(box.MinimumPoint.X + 60 * mm, box.MinimumPoint.Y - 3 * mm, 0));
        }

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            Outline o = GetBoxOutline();
            return new BoundingBoxXYZ { Min = o.MinimumPoint, Max = o.MaximumPoint };
        }
    }

    /// <summary>The cells of one section of a table (the host's part fills them).</summary>
    public partial class TableSectionData
    {
        readonly List<List<string>> _rows = new();
        public int NumberOfRows => _rows.Count;
        public int NumberOfColumns => _rows.Count == 0 ? 0 : _rows.Max(r => r.Count);
        public string GetCellText(int row, int column) =>
            row >= 0 && row < _rows.Count && column >= 0 && column < _rows[row].Count ? _rows[row][column] : "";
        internal void Clear() => _rows.Clear();
        /// <summary>Sets a cell, adding rows and columns up to it.</summary>
        public void SetCellText(int row, int column, string text)
        {
            while (_rows.Count <= row) _rows.Add(new List<string>());
            while (_rows[row].Count <= column) _rows[row].Add("");
            _rows[row][column] = text;
        }
    }

    public partial class TableData
    {
        readonly Dictionary<SectionType, TableSectionData> _sections = new();
        public int NumberOfSections => 4;
        public TableSectionData GetSectionData(SectionType sectionType) =>
            _sections.TryGetValue(sectionType, out var s) ? s : _sections[sectionType] = new TableSectionData();
    }

    public partial class TableView : View
    {
        readonly TableData _table = new();
        public TableView(Document document, ViewType viewType) : base(document, viewType) { }
        public TableData GetTableData() { FillTable(_table); return _table; }
        public string GetCellText(SectionType sectionType, int row, int column) => GetTableData().GetSectionData(sectionType).GetCellText(row, column);
        internal virtual void FillTable(TableData table) { }
    }

    public partial class ScheduleFieldId
    {
        public ScheduleFieldId(int index) { IntegerValue = index; }
        public int IntegerValue { get; }
    }

    /// <summary>A parameter that a schedule of the category can show.</summary>
    public partial class SchedulableField
    {
        public SchedulableField(ElementId parameterId, string name) { ParameterId = parameterId; Name = name; }
        public ElementId ParameterId { get; }
        internal string Name { get; }
        public string GetName(Document document) => Name;
    }

    public partial class ScheduleField
    {
        internal ScheduleField(SchedulableField source, ScheduleFieldId fieldId)
        {
            ParameterId = source.ParameterId; FieldId = fieldId; ColumnHeading = source.Name;
        }
        public ElementId ParameterId { get; }
        public ScheduleFieldId FieldId { get; }
        public string ColumnHeading { get; set; }
    }

    public enum ScheduleSortOrder { Ascending, Descending }

    public partial class ScheduleSortGroupField
    {
        public ScheduleSortGroupField(ScheduleFieldId fieldId) { FieldId = fieldId; }
        public ScheduleSortGroupField(ScheduleFieldId fieldId, ScheduleSortOrder sortOrder) { FieldId = fieldId; SortOrder = sortOrder; }
        public ScheduleFieldId FieldId { get; set; }
        public ScheduleSortOrder SortOrder { get; set; }
    }

    /// <summary>What a schedule lists: its category, its fields (columns) and how rows are sorted.</summary>
    public partial class ScheduleDefinition
    {
        readonly List<ScheduleField> _fields = new();
        readonly List<ScheduleSortGroupField> _sort = new();

        public ScheduleDefinition(ElementId categoryId) { CategoryId = categoryId; }
        public ElementId CategoryId { get; set; }
        internal Document Document { get; set; }

        /// <summary>The built-in parameters that the category's elements in the model carry.</summary>
        public IList<SchedulableField> GetSchedulableFields() =>
            Document.Elements.Where(e => e is not ElementType && e.Category?.Id == CategoryId)
                .SelectMany(e => e.ParameterList).Where(p => p.BuiltIn.HasValue)
                .GroupBy(p => p.BuiltIn.Value).Select(g => new SchedulableField(new ElementId(g.Key), g.First().Definition.Name)).ToList();

        public ScheduleField AddField(SchedulableField schedulableField)
        {
            var field = new ScheduleField(schedulableField, new ScheduleFieldId(_fields.Count));
            _fields.Add(field);
            return field;
        }
        public int GetFieldCount() => _fields.Count;
        public ScheduleFieldId GetFieldId(int index) =>
            index >= 0 && index < _fields.Count ? _fields[index].FieldId : throw new Autodesk.Revit.Exceptions.ArgumentException("No field at this index.");
        public ScheduleField GetField(ScheduleFieldId fieldId) => _fields.First(f => f.FieldId.IntegerValue == fieldId.IntegerValue);
        public void AddSortGroupField(ScheduleSortGroupField sortGroupField)
        {
            if (sortGroupField.FieldId.IntegerValue < 0 || sortGroupField.FieldId.IntegerValue >= _fields.Count)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The field is not in the schedule.");
            _sort.Add(sortGroupField);
        }

        /// <summary>The body: the headings row, then one row per element of the category, sorted by the sort fields (numbers by value).</summary>
        internal List<string[]> Rows()
        {
            var rows = Document.Elements.Where(e => e is not ElementType && e.Category?.Id == CategoryId)
                .Select(e => _fields.Select(f => e.get_Parameter((BuiltInParameter)f.ParameterId.Value)?.AsValueString() ?? "").ToArray()).ToList();
            IOrderedEnumerable<string[]> sorted = null;
            foreach (var s in _sort)
            {
                int i = s.FieldId.IntegerValue;
                Func<string[], (double, string)> key = r => (double.TryParse(r[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : double.MaxValue, r[i]);
                sorted = sorted == null
                    ? (s.SortOrder == ScheduleSortOrder.Ascending ? rows.OrderBy(key) : rows.OrderByDescending(key))
                    : (s.SortOrder == ScheduleSortOrder.Ascending ? sorted.ThenBy(key) : sorted.ThenByDescending(key));
            }
            var body = new List<string[]> { _fields.Select(f => f.ColumnHeading).ToArray() };
            body.AddRange(sorted?.ToList() ?? rows);
            return body;
        }
    }

    public partial class ViewSchedule : TableView
    {
        public ViewSchedule(Document document, ElementId categoryId) : base(document, ViewType.Schedule)
        {
            Definition = new ScheduleDefinition(categoryId) { Document = document };
            Category = Category.GetCategory(document, BuiltInCategory.OST_ScheduleGraphics);
        }

        /// <summary>A schedule of the category's elements, named after the category.</summary>
        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId)
        {
            var schedule = new ViewSchedule(document, categoryId);
            string stem = (Category.GetCategory(document, categoryId)?.Name ?? "Schedule") + " Schedule";
            schedule.Name = schedule.NameTaken(stem) ? schedule.UniqueName(stem) : stem;
            return schedule;
        }

        /// <summary>With fields, the body is computed from the model each time.</summary>
        internal override void FillTable(TableData table)
        {
            if (Definition.GetFieldCount() == 0) return;
            var body = table.GetSectionData(SectionType.Body);
            body.Clear();
            var rows = Definition.Rows();
            for (int r = 0; r < rows.Count; r++)
                for (int c = 0; c < rows[r].Length; c++) body.SetCellText(r, c, rows[r][c]);
        }
        public ScheduleDefinition Definition { get; }
        public bool IsTitleblockRevisionSchedule { get; set; }
        public bool IsInternalKeynoteSchedule { get; set; }
    }

    /// <summary>A schedule placed on a sheet, its top left corner at Point.</summary>
    public partial class ScheduleSheetInstance : Element
    {
        public ScheduleSheetInstance(Document document) : base(document)
        {
            Category = Category.GetCategory(document, BuiltInCategory.OST_ScheduleGraphics);
        }
        public ElementId ScheduleId { get; private set; } = ElementId.InvalidElementId;
        public XYZ Point { get; set; } = XYZ.Zero;
        public bool IsTitleblockRevisionSchedule => (Document.GetElement(ScheduleId) as ViewSchedule)?.IsTitleblockRevisionSchedule ?? false;

        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
        {
            if (document.GetElement(viewSheetId) is not ViewSheet) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a sheet.");
            var schedule = document.GetElement(scheduleId) as ViewSchedule
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a schedule.");
            return new ScheduleSheetInstance(document) { ScheduleId = scheduleId, OwnerViewId = viewSheetId, Point = origin, Name = schedule.Name };
        }

        /// <summary>Columns 25 mm wide, rows 8 mm high (title and header rows included), hanging down from Point.</summary>
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            var table = (Document.GetElement(ScheduleId) as ViewSchedule)?.GetTableData();
            int rows = 2 + (table?.GetSectionData(SectionType.Body).NumberOfRows ?? 0);
            int columns = Math.Max(1, table?.GetSectionData(SectionType.Body).NumberOfColumns ?? 1);
            double mm = 1 / 304.8;
            return new BoundingBoxXYZ { Min = new XYZ(Point.X, Point.Y - rows * 8 * mm, 0), Max = new XYZ(Point.X + columns * 25 * mm, Point.Y, 0) };
        }
    }
}
