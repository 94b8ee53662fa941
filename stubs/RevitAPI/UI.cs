// Stand-in for the Revit API (Revit can't be had here): the UI namespaces (application, document, selection, ribbon, dialogs, events).
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;

namespace Autodesk.Revit.UI
{
    public enum Result { Cancelled = -1, Succeeded = 0, Failed = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public partial class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    /// <summary>The running application: its active document and the events of its idle time.</summary>
    public partial class UIApplication
    {
        UIDocument _active;

        public UIApplication(Autodesk.Revit.ApplicationServices.Application application)
        {
            Application = application;
            Current = this;
        }

        /// <summary>The last UIApplication made: the one external events run in.</summary>
        internal static UIApplication Current { get; private set; }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        /// <summary>
        /// Always gives a zero handle in this stub, unlike Revit, which gives the handle of its
        /// main window, so anything parented to it gets no owner here.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;
        public UIDocument ActiveUIDocument
        {
            get => _active;
            set { _active = value; if (value != null) value.Application = this; }
        }
        /// <summary>The commands posted, in order (Revit runs them after the add-in returns).</summary>
        public List<RevitCommandId> PostedCommands { get; } = new();

        public event EventHandler<IdlingEventArgs> Idling;

        public void PostCommand(RevitCommandId commandId) { PostedCommands.Add(commandId); }

        /// <summary>Opens the document the host registered for the path and makes it the active one.</summary>
        public UIDocument OpenAndActivateDocument(string fileName)
        {
            Document document = Application.OpenDocumentFile(fileName);
            ActiveUIDocument = new UIDocument(document);
            return ActiveUIDocument;
        }

        /// <summary>Raises Idling once (the host's part stands for Revit's idle time).</summary>
        public void RaiseIdling() { Idling?.Invoke(this, new IdlingEventArgs()); }
    }

    /// <summary>The application as an add-in sees it at start-up: ribbon tabs and panels, theme and idle events.</summary>
    public partial class UIControlledApplication
    {
        public List<string> Tabs { get; } = new();
        public List<(string tab, RibbonPanel panel)> Panels { get; } = new();

        /// <summary>
        /// No code in this stub raises ThemeChanged or this Idling event, unlike Revit, which
        /// raises them when the theme changes and in idle time, so handlers added at start-up never
        /// run here.
        /// </summary>
        public event EventHandler<ThemeChangedEventArgs> ThemeChanged;
        public event EventHandler<IdlingEventArgs> Idling;

        public void CreateRibbonTab(string tabName)
        {
            if (Tabs.Contains(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The tab «" + tabName + "» already exists.");
            Tabs.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!Tabs.Contains(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("There is no tab «" + tabName + "».");
            if (Panels.Any(p => p.tab == tabName && p.panel.Name == panelName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The panel «" + panelName + "» already exists.");
            var panel = new RibbonPanel(panelName);
            Panels.Add((tabName, panel));
            return panel;
        }
    }

    /// <summary>An open document in the UI: its selection and active view.</summary>
    public partial class UIDocument
    {
        public UIDocument(Document document) { Document = document; Selection = new Autodesk.Revit.UI.Selection.Selection(document); }

        public Document Document { get; }
        public UIApplication Application { get; internal set; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; }
        public View ActiveView
        {
            get => Document.ActiveView;
            set => Document.ActiveView = value;
        }
        /// <summary>The types the user was asked to place, in order.</summary>
        public List<ElementType> PlacementRequests { get; } = new();

        public void RequestViewChange(View view) { Document.ActiveView = view; }
        /// <summary>
        /// Does nothing in this stub, unlike Revit, which redraws the active view.
        /// </summary>
        public void RefreshActiveView() { }
        /// <summary>
        /// Only checks that the type is not null and belongs to this document, unlike Revit, which
        /// also checks whether that kind of type can be placed at all.
        /// </summary>
        public bool CanPlaceElementType(ElementType elementType) => elementType != null && elementType.Document == Document;
        public void PostRequestForElementTypePlacement(ElementType elementType) { PlacementRequests.Add(elementType); }
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    /// <summary>An event an add-in raises from outside the API context; Raise runs its handler at once.</summary>
    public partial class ExternalEvent : IDisposable
    {
        readonly IExternalEventHandler _handler;
        bool _disposed;

        ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        /// <summary>
        /// Unlike Revit, which queues the request and calls the handler later in an API context,
        /// this runs the handler on the caller's thread before returning, and the handler gets
        /// whichever UIApplication was made last.
        /// </summary>
        public ExternalEventRequest Raise()
        {
            if (_disposed) return ExternalEventRequest.Denied;
            _handler.Execute(UIApplication.Current);
            return ExternalEventRequest.Accepted;
        }

        public void Dispose() { _disposed = true; }
    }

    // ── Ribbon ──

    public partial class RibbonPanel
    {
        public RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        public bool Visible { get; set; } = true;
        public List<RibbonItem> Items { get; } = new();

        /// <summary>A push button for PushButtonData, a pulldown for PulldownButtonData.</summary>
        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (Items.Any(i => i.Name == itemData.Name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The item «" + itemData.Name + "» already exists.");
            // Only push buttons and pulldowns are built here, unlike Revit, which also accepts
            // split buttons, combo boxes, text boxes and radio groups, so any of those throws in
            // this stub.
            RibbonItem item = itemData switch
            {
                PushButtonData push => new PushButton(push),
                PulldownButtonData pull => new PulldownButton(pull),
                _ => throw new Autodesk.Revit.Exceptions.ArgumentException("This kind of item is not supported.")
            };
            Items.Add(item);
            return item;
        }
    }

    public partial class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string ToolTip { get; set; }
    }

    public partial class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name) { Text = text; }
        public string Text { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
        public System.Windows.Media.ImageSource Image { get; set; }
    }

    public partial class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName; ClassName = className;
        }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public partial class PulldownButtonData : ButtonData
    {
        public PulldownButtonData(string name, string text) : base(name, text) { }
    }

    public partial class RibbonItem
    {
        protected RibbonItem(RibbonItemData data) { Name = data.Name; ToolTip = data.ToolTip; }
        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public bool Visible { get; set; } = true;
    }

    public partial class RibbonButton : RibbonItem
    {
        protected RibbonButton(ButtonData data) : base(data) { ItemText = data.Text; LargeImage = data.LargeImage; Image = data.Image; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
        public System.Windows.Media.ImageSource Image { get; set; }
    }

    public partial class PushButton : RibbonButton
    {
        public PushButton(PushButtonData data) : base(data) { AssemblyName = data.AssemblyName; ClassName = data.ClassName; }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public partial class PulldownButton : RibbonButton
    {
        public PulldownButton(PulldownButtonData data) : base(data) { }
        /// <summary>The buttons in order; null stands for a separator.</summary>
        public List<PushButton> Items { get; } = new();

        public PushButton AddPushButton(PushButtonData buttonData)
        {
            var button = new PushButton(buttonData);
            Items.Add(button);
            return button;
        }

        public void AddSeparator() { Items.Add(null); }
    }

    public enum UITheme { Dark, Light }

    public static partial class UIThemeManager
    {
        public static UITheme CurrentTheme { get; set; } = UITheme.Light;
    }

    // ── Dialogs ──

    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }
    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    /// <summary>
    /// A message box. Show keeps its text in Shown and prints it; the answer is the next one that the host's part queued in
    /// Answers, else Close (the user closed it).
    /// </summary>
    public partial class TaskDialog
    {
        public static List<string> Shown { get; } = new();
        public static Queue<TaskDialogResult> Answers { get; } = new();

        readonly List<(TaskDialogCommandLinkId id, string text)> _links = new();

        public TaskDialog(string title) { Title = title; }

        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) { _links.Add((id, mainContent)); }

        public TaskDialogResult Show()
        {
            string text = string.Join("\n", new[] { MainInstruction, MainContent }.Concat(_links.Select(l => "» " + l.text))
                .Where(s => !string.IsNullOrEmpty(s)));
            Keep(Title, text);
            return Answers.Count > 0 ? Answers.Dequeue() : TaskDialogResult.Close;
        }

        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Keep(title, mainInstruction);
            return TaskDialogResult.Close;
        }

        static void Keep(string title, string text)
        {
            Shown.Add(text);
            Console.WriteLine("[" + title + "] " + text);
        }
    }

    public enum ItemSelectionDialogResult { Canceled = 0, Confirmed = 1 }

    /// <summary>Revit's colour picker. With no one to pick, Show is cancelled unless the host's part set NextColor.</summary>
    public partial class ColorSelectionDialog : IDisposable
    {
        public static Color NextColor { get; set; }

        public Color OriginalColor { get; set; }
        public Color SelectedColor { get; private set; }

        public ItemSelectionDialogResult Show()
        {
            if (NextColor == null) { SelectedColor = OriginalColor; return ItemSelectionDialogResult.Canceled; }
            SelectedColor = NextColor;
            NextColor = null;
            return ItemSelectionDialogResult.Confirmed;
        }

        public void Dispose() { }
    }

    public enum PostableCommand
    {
        ArchitecturalWall, Door, Window, PlaceAComponent, ArchitecturalColumn, RoofByFootprint, Ceiling, ArchitecturalFloor, Stair, Railing,
        Grid, Section, Elevation, Level, TagRoom
    }

    public partial class RevitCommandId
    {
        /// <summary>
        /// The name is "ID_" followed by the enum member's name, which does not match the names
        /// Revit gives its postable commands.
        /// </summary>
        RevitCommandId(PostableCommand command) { Command = command; Name = "ID_" + command; }
        public PostableCommand Command { get; }
        public string Name { get; }
        public static RevitCommandId LookupPostableCommandId(PostableCommand postableCommand) => new RevitCommandId(postableCommand);
    }
}

namespace Autodesk.Revit.UI.Events
{
    public partial class IdlingEventArgs : Autodesk.Revit.DB.Events.RevitAPIEventArgs { }
    public partial class ThemeChangedEventArgs : Autodesk.Revit.DB.Events.RevitAPIEventArgs { }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing = 0, Element = 1, PointOnElement = 2, Edge = 3, Face = 4, LinkedElement = 5, Subelement = 6 }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    /// <summary>
    /// The selection of a document. A pick takes the next reference(s) the host's part queued in Picks (as the user's clicks);
    /// with none left it throws OperationCanceledException, as Esc does.
    /// </summary>
    public partial class Selection
    {
        readonly Document _document;
        List<ElementId> _ids = new();

        public Selection(Document document) { _document = document; }

        public Queue<Reference> Picks { get; } = new();

        public ICollection<ElementId> GetElementIds() => _ids.Where(_document.Contains).ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) { _ids = elementIds.ToList(); }

        public Reference PickObject(ObjectType objectType, string statusPrompt) => PickObject(objectType, null, statusPrompt);

        /// <summary>The next queued reference the filter allows (the user can't click the others).</summary>
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            while (Picks.Count > 0)
            {
                Reference reference = Picks.Dequeue();
                if (Allowed(reference, selectionFilter)) return reference;
            }
            throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");
        }

        /// <summary>All the queued references (the user's clicks then Finish).</summary>
        public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt)
        {
            if (Picks.Count == 0) throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");
            var picked = Picks.ToList();
            Picks.Clear();
            return picked;
        }

        bool Allowed(Reference reference, ISelectionFilter filter)
        {
            if (filter == null) return true;
            Element element = _document.GetElement(reference.ElementId);
            return element != null && filter.AllowElement(element) && filter.AllowReference(reference, reference.GlobalPoint);
        }
    }
}
