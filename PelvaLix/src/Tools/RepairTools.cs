using Autodesk.Revit.UI;

namespace PelvaLix.Tools;

/// <summary>The «Модель» repair tools: duplicates, joins, rotation.</summary>
public static class RepairTools
{
    public static void DeleteDuplicates(UIApplication app) => ElementTools.DuplicatesDialog(app.ActiveUIDocument);
    public static void JoinElements(UIApplication app) => ElementTools.JoinDialog(app.ActiveUIDocument);
    /// <summary>Bound to RotateElementsCommand: the rotation dialog.</summary>
    public static void RotateElements(UIApplication app) => ElementTools.RotateDialog(app.ActiveUIDocument);
}
