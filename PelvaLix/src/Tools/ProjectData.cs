using Autodesk.Revit.UI;

namespace PelvaLix.Tools;

public static class ProjectData
{
    public static void Create(UIApplication app) => BureauTemplate.NewProject(app);
}
