using System;
using Autodesk.Revit.UI;

namespace PelvaLix.Tools;

/// <summary>
/// The «Архитектура» buttons of the bureau: each runs BureauArch.Run with the kind id that is the ribbon id
/// less "Arch" (ArchWall → "Wall"). Sheets run BureauSheets.
/// </summary>
internal static class ArchTools
{
    public static void WallTool(UIApplication app) => BureauArch.Run(app, "Wall");
    public static void FloorTool(UIApplication app) => BureauArch.Run(app, "Floor");
    public static void CeilingTool(UIApplication app) => BureauArch.Run(app, "Ceiling");
    public static void RoofTool(UIApplication app) => BureauArch.Run(app, "Roof");
    public static void CurtainTool(UIApplication app) => BureauArch.Run(app, "Curtain");
    public static void StairTool(UIApplication app) => BureauArch.Run(app, "Stair");
    public static void RailingTool(UIApplication app) => BureauArch.Run(app, "Railing");
    public static void GridTool(UIApplication app) => BureauArch.Run(app, "Grid");
    public static void SectionTool(UIApplication app) => BureauArch.Run(app, "Section");
    public static void LevelTool(UIApplication app) => BureauArch.Run(app, "Level");
    public static void ElevationTool(UIApplication app) => BureauArch.Run(app, "Elevation");
    public static void RoomTagTool(UIApplication app) => BureauArch.Run(app, "RoomTag");
    public static void Tags(UIApplication app) => BureauArch.Run(app, "Tags");
    public static void Profiles(UIApplication app) => BureauArch.Run(app, "Profiles");
    public static void ViewTemplates(UIApplication app) => BureauArch.Run(app, "ViewTemplates");
    public static void TitleBlocks(UIApplication app) => BureauArch.Run(app, "TitleBlocks");

    /// <summary>Door, Window, Component and Column: the name is the kind id.</summary>
    public static Action<UIApplication> FamilyTool(string name) => app => BureauArch.Run(app, name);

    public static void SheetTool(UIApplication app) => BureauSheets.Run(app);
}
