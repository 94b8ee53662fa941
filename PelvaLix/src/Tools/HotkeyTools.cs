using Autodesk.Revit.UI;

namespace PelvaLix.Tools;

public static class HotkeyTools
{
    public static void Assign(UIApplication app) => HotkeysTool.Dialog(app);
}
