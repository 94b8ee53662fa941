using Autodesk.Revit.UI;

namespace PelvaLix.Tools;

/// <summary>The «Параметры» tools of the ribbon.</summary>
public static class ParametersTools
{
    public static void FillParameter(UIApplication app) => ParamTools.FillParameter(app.ActiveUIDocument);
    public static void CreateRoomParameters(UIApplication app) => ParamTools.ParamsFromRooms(app.ActiveUIDocument);
    public static void CopyParameter(UIApplication app) => AnnotateTools.CopyParameterDialog(app.ActiveUIDocument);
    public static void SumParameter(UIApplication app) => AnnotateTools.SumDialog(app.ActiveUIDocument);
    public static void SetMirroredValue(UIApplication app) => AnnotateTools.MirroredDialog(app.ActiveUIDocument);
}
