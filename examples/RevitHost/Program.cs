// The host's part of Revit, short: read the .addin manifest, load the add-in, call App.OnStartup with the
// Revit API stand-in's UIControlledApplication, print the ribbon and, given a button id, run that button's
// command over a stand-in document. Revit itself can't be had here (see the README).
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
string manifest = args.Length > 0 && args[0].EndsWith(".addin") ? args[0]
    : Path.Combine(root, "PelvaLix/bin/Debug/net8.0-windows/PelvaLix.addin");
string button = args.LastOrDefault(a => !a.EndsWith(".addin"));

// Revit reads Assembly relative to the manifest; the build output keeps the dll beside it.
XElement addIn = XDocument.Load(manifest).Root.Element("AddIn");
string folder = Path.GetDirectoryName(Path.GetFullPath(manifest));
string assemblyPath = Path.Combine(folder, addIn.Element("Assembly").Value.Replace('\\', '/'));
if (!File.Exists(assemblyPath)) assemblyPath = Path.Combine(folder, Path.GetFileName(assemblyPath));
Assembly addin = Assembly.LoadFrom(assemblyPath);
Console.WriteLine($"{addIn.Element("Name")?.Value}: {assemblyPath}");

var controlled = new UIControlledApplication();
var app = (IExternalApplication)Activator.CreateInstance(addin.GetType(addIn.Element("FullClassName").Value, true));
Console.WriteLine("OnStartup: " + app.OnStartup(controlled));
foreach (var (tab, panel) in controlled.Panels)
{
    Console.WriteLine($"{tab} / {panel.Name}{(panel.Visible ? "" : " (hidden)")}");
    foreach (RibbonItem item in panel.Items)
    {
        Console.WriteLine($"  {item.Name}: {(item as PushButton)?.ClassName}{(item.Visible ? "" : " (hidden)")}");
        if (item is PulldownButton more)
            foreach (PushButton sub in more.Items.Where(b => b != null)) Console.WriteLine($"    {sub.Name}: {sub.ClassName}");
    }
}

if (button != null)
{
    // A click: Revit creates the button's command class and calls Execute over the active document.
    PushButton target = controlled.Panels.SelectMany(p => p.panel.Items)
        .SelectMany(i => i is PulldownButton more ? more.Items.Where(b => b != null) : new[] { i as PushButton })
        .First(b => b != null && b.Name == "Privavex_" + button);
    var uiapp = new UIApplication(new Application()) { ActiveUIDocument = new UIDocument(new Document("Пример")) };
    var command = (IExternalCommand)Activator.CreateInstance(addin.GetType(target.ClassName, true));
    string message = "";
    Console.WriteLine($"{target.ClassName}: {command.Execute(new ExternalCommandData(uiapp), ref message, new ElementSet())} {message}");
}
