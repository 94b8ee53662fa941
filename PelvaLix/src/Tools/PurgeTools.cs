using Autodesk.Revit.UI;

namespace PelvaLix.Tools;

public static class PurgeTools
{
    public static void Purge(UIApplication app) => ModelTools.PurgeDialog(app.ActiveUIDocument);
}
