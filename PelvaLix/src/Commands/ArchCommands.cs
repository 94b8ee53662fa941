/*
 * Defines the architecture commands that Revit runs as external commands. ArchToggleCommand
 * ignores its arguments, calls App.ToggleArch and always returns Succeeded. Every other class
 * derives from PrivavexCommand and does nothing but pass one tool from ArchTools to the base
 * constructor, so the command class adds no behaviour of its own. All of them carry
 * TransactionMode.Manual, so transaction handling is left to the code they reach.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelvaLix.Tools;
using Document = Autodesk.Revit.DB.Document;

namespace PelvaLix.Commands;

// Architecture: placement, reference creation, annotation and documentation.

[Transaction(TransactionMode.Manual)] public class ArchToggleCommand  : IExternalCommand { public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) { App.ToggleArch(); return Result.Succeeded; } }
/// <summary>
/// Each command only hands a tool to PrivavexCommand, which runs it. With TransactionMode.Manual,
/// Revit opens no transaction, so the tool must open its own before it changes the model.
/// </summary>
[Transaction(TransactionMode.Manual)] public class ArchWallCommand   : PrivavexCommand { public ArchWallCommand() : base(ArchTools.WallTool) {} }
/// <summary>
/// ArchTools.FamilyTool is called with a category label inside the constructor, so its result is
/// built again for each new instance of the command. The window, component and column commands
/// below repeat the same call with their own label.
/// </summary>
[Transaction(TransactionMode.Manual)] public class ArchDoorCommand   : PrivavexCommand { public ArchDoorCommand() : base(ArchTools.FamilyTool("Door")) {} }
[Transaction(TransactionMode.Manual)] public class ArchWindowCommand : PrivavexCommand { public ArchWindowCommand() : base(ArchTools.FamilyTool("Window")) {} }
[Transaction(TransactionMode.Manual)] public class ArchComponentCommand : PrivavexCommand { public ArchComponentCommand() : base(ArchTools.FamilyTool("Component")) {} }
[Transaction(TransactionMode.Manual)] public class ArchColumnCommand : PrivavexCommand { public ArchColumnCommand() : base(ArchTools.FamilyTool("Column")) {} }
/// <summary>
/// From here on each command passes a named ArchTools member instead of a FamilyTool call, starting
/// with floors, ceilings and roofs.
/// </summary>
[Transaction(TransactionMode.Manual)] public class ArchFloorCommand: PrivavexCommand { public ArchFloorCommand() : base(ArchTools.FloorTool) {} }
[Transaction(TransactionMode.Manual)] public class ArchCeilingCommand : PrivavexCommand { public ArchCeilingCommand() : base(ArchTools.CeilingTool) {} }
[Transaction(TransactionMode.Manual)] public class ArchRoofCommand : PrivavexCommand { public ArchRoofCommand() : base(ArchTools.RoofTool) {} }
[Transaction(TransactionMode.Manual)] public class ArchCurtainCommand : PrivavexCommand { public ArchCurtainCommand() : base(ArchTools.CurtainTool) {} }
[Transaction(TransactionMode.Manual)] public class ArchStairCommand : PrivavexCommand { public ArchStairCommand() : base(ArchTools.StairTool) {} }
[Transaction(TransactionMode.Manual)] public class ArchRailingCommand : PrivavexCommand { public ArchRailingCommand() : base(ArchTools.RailingTool) {} }
/// <summary>
/// The grid, section, level and elevation commands make up the reference-creation group.
/// </summary>
[Transaction(TransactionMode.Manual)] public class ArchGridCommand   : PrivavexCommand { public ArchGridCommand() : base(ArchTools.GridTool) {} }
[Transaction(TransactionMode.Manual)] public class ArchSectionCommand   : PrivavexCommand { public ArchSectionCommand() : base(ArchTools.SectionTool) {} }
[Transaction(TransactionMode.Manual)] public class ArchLevelCommand   : PrivavexCommand { public ArchLevelCommand() : base(ArchTools.LevelTool) {} }
[Transaction(TransactionMode.Manual)] public class ArchElevationCommand   : PrivavexCommand { public ArchElevationCommand() : base(ArchTools.ElevationTool) {} }
[Transaction(TransactionMode.Manual)] public class ArchProfilesCommand : PrivavexCommand { public ArchProfilesCommand() : base(ArchTools.Profiles) {} }
/// <summary>
/// The room tag and general tag commands start the annotation group.
/// </summary>
[Transaction(TransactionMode.Manual)] public class ArchRoomTagCommand   : PrivavexCommand { public ArchRoomTagCommand() : base(ArchTools.RoomTagTool) {} }
[Transaction(TransactionMode.Manual)] public class ArchTagsCommand : PrivavexCommand { public ArchTagsCommand() : base(ArchTools.Tags) {} }
/// <summary>
/// View templates, sheets and title blocks make up the documentation group. Changing which tool a
/// class passes changes what that command runs, while the class name stays the same.
/// </summary>
[Transaction(TransactionMode.Manual)] public class ArchViewTemplatesCommand : PrivavexCommand { public ArchViewTemplatesCommand() : base(ArchTools.ViewTemplates) {} }
[Transaction(TransactionMode.Manual)] public class ArchSheetsCommand   : PrivavexCommand { public ArchSheetsCommand() : base(ArchTools.SheetTool) {} }
[Transaction(TransactionMode.Manual)] public class ArchTitleBlocksCommand : PrivavexCommand { public ArchTitleBlocksCommand() : base(ArchTools.TitleBlocks) {} }
