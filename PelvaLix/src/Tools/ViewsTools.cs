using Autodesk.Revit.UI;

namespace PelvaLix.Tools;

/// <summary>The «Виды» tools of the ribbon: each runs the dialog that does the job on the active document.</summary>
public static partial class ViewsTools
{
    public static void Duplicate(UIApplication app) => ViewTools.DuplicateViews(app.ActiveUIDocument);
    public static void Lock3D(UIApplication app) => ViewTools.ToggleLock3D(app.ActiveUIDocument);
    public static void CropToSelection(UIApplication app) => ViewTools.CropToSelection(app.ActiveUIDocument);
    public static void AlignViewports(UIApplication app) => LayoutTools.AlignViewports(app.ActiveUIDocument);
    public static void SelectionBox(UIApplication app) => ElementTools.SelectionBoxCommand(app.ActiveUIDocument);
}
