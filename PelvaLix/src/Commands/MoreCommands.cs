/*
 * Declares Revit external commands for view work, model queries, sheet and export presentation,
 * rooms, finishes, painting, the library, project setup and the presentation hub. Every class here
 * carries the manual transaction attribute. Each one is only a parameterless constructor that
 * passes a single static tool to the PrivavexCommand base. RenameCommand is the exception: it
 * passes the tool that PresentationTools.Rename returns for a RenameAction, and it also passes
 * that action. So to add a command, copy one of these lines and point it at the new tool.
 */
using Autodesk.Revit.Attributes;
using PelvaLix.Tools;
using Document = Autodesk.Revit.DB.Document;

namespace PelvaLix.Commands;

/// <summary>
/// As with the architecture commands, each class only supplies a tool. Manual mode leaves every
/// transaction to that tool.
/// </summary>
[Transaction(TransactionMode.Manual)] public class DuplicateViewsCommand : PrivavexCommand { public DuplicateViewsCommand() : base(ViewsTools.Duplicate) {} }
/// <summary>
/// Lock3D is passed as a method group, so the compiler converts it to whatever delegate type the
/// PrivavexCommand constructor accepts. If the method is renamed or its parameters change, this
/// line stops compiling instead of failing at run time.
/// </summary>
[Transaction(TransactionMode.Manual)] public class Lock3DCommand       : PrivavexCommand { public Lock3DCommand()       : base(ViewsTools.Lock3D)    {} }
[Transaction(TransactionMode.Manual)] public class CropToSelectionCommand  : PrivavexCommand { public CropToSelectionCommand()     : base(ViewsTools.CropToSelection) {} }
[Transaction(TransactionMode.Manual)] public class AlignViewportsCommand   : PrivavexCommand { public AlignViewportsCommand()       : base(ViewsTools.AlignViewports)   {} }
/// <summary>
/// SelectionBoxCommand binds a ViewsTools method, as do the four lines above it. PaintCommand
/// further down binds ViewsTools too, and so does TagViewCommand among the parameter commands.
/// </summary>
[Transaction(TransactionMode.Manual)] public class SelectionBoxCommand     : PrivavexCommand { public SelectionBoxCommand()         : base(ViewsTools.SelectionBox)     {} }
/// <summary>
/// SectionByCommand, FindOnViewsCommand and ExplodeCommand run ModelTools methods, not ViewsTools
/// ones.
/// </summary>
[Transaction(TransactionMode.Manual)] public class SectionByCommand        : PrivavexCommand { public SectionByCommand()            : base(ModelTools.SectionByElement) {} }
[Transaction(TransactionMode.Manual)] public class FindOnViewsCommand      : PrivavexCommand { public FindOnViewsCommand()          : base(ModelTools.FindOnViews)      {} }
[Transaction(TransactionMode.Manual)] public class ExplodeCommand          : PrivavexCommand { public ExplodeCommand()              : base(ModelTools.Explode)          {} }
[Transaction(TransactionMode.Manual)] public class AlbumCommand           : PrivavexCommand { public AlbumCommand()                : base(PresentationTools.Album)           {} }
/// <summary>
/// A command's name need not match its tool. ExportPdfCommand binds ExportDocumentPdf, and
/// TitleBlockLogoCommand further down binds AddLogo, so trace a command by the method passed to
/// base, not by its class name.
/// </summary>
[Transaction(TransactionMode.Manual)] public class ExportPdfCommand       : PrivavexCommand { public ExportPdfCommand()            : base(PresentationTools.ExportDocumentPdf) {} }
[Transaction(TransactionMode.Manual)] public class DuplicateSheetsCommand : PrivavexCommand { public DuplicateSheetsCommand()      : base(PresentationTools.DuplicateSheets)  {} }
[Transaction(TransactionMode.Manual)] public class NumberSheetsCommand    : PrivavexCommand { public NumberSheetsCommand()         : base(PresentationTools.NumberSheets)     {} }
/// <summary>
/// The same RenameAction goes both into the tool and into the base constructor. Change them
/// together, or the command and its tool disagree.
/// </summary>
[Transaction(TransactionMode.Manual)] public class RenameCommand          : PrivavexCommand { public RenameCommand()               : base(PresentationTools.Rename(RenameAction.AddSpaces), RenameAction.AddSpaces) {} }
[Transaction(TransactionMode.Manual)] public class TitleBlockLogoCommand  : PrivavexCommand { public TitleBlockLogoCommand()       : base(PresentationTools.AddLogo)          {} }
[Transaction(TransactionMode.Manual)] public class ExportImagesCommand    : PrivavexCommand { public ExportImagesCommand()         : base(PresentationTools.ExportImages)     {} }
[Transaction(TransactionMode.Manual)] public class ExportSchedulesCommand : PrivavexCommand { public ExportSchedulesCommand()      : base(PresentationTools.ExportSchedules)  {} }
[Transaction(TransactionMode.Manual)] public class FindReplaceCommand     : PrivavexCommand { public FindReplaceCommand()          : base(PresentationTools.FindReplace)      {} }
[Transaction(TransactionMode.Manual)] public class TextWidthCommand       : PrivavexCommand { public TextWidthCommand()            : base(PresentationTools.TextWidth)        {} }
/// <summary>
/// WallFinishCommand through CheckRoomsCommand all bind methods of RoomTools, so changes to how
/// these five commands behave belong in that class.
/// </summary>
[Transaction(TransactionMode.Manual)] public class WallFinishCommand      : PrivavexCommand { public WallFinishCommand()           : base(RoomTools.WallFinish)               {} }
[Transaction(TransactionMode.Manual)] public class RoomElevationsCommand  : PrivavexCommand { public RoomElevationsCommand()       : base(RoomTools.RoomElevations)           {} }
[Transaction(TransactionMode.Manual)] public class FinishScheduleCommand  : PrivavexCommand { public FinishScheduleCommand()       : base(RoomTools.FinishSchedule)           {} }
[Transaction(TransactionMode.Manual)] public class NumberRoomsCommand     : PrivavexCommand { public NumberRoomsCommand()          : base(RoomTools.NumberRooms)              {} }
[Transaction(TransactionMode.Manual)] public class CheckRoomsCommand      : PrivavexCommand { public CheckRoomsCommand()           : base(RoomTools.CheckRooms)               {} }
/// <summary>
/// Floors, Ceilings and Profiles come from FinishesTools. ProfilesCommand is not
/// ArchProfilesCommand, which uses ArchTools.Profiles.
/// </summary>
[Transaction(TransactionMode.Manual)] public class FloorsCommand : PrivavexCommand { public FloorsCommand() : base(FinishesTools.Floors) {} }
/// <summary>
/// FinishesTools.Ceilings passes app.ActiveUIDocument straight to FinishTools.GenerateCeilings,
/// which is FinishTools, not FinishesTools. The command therefore works on whichever document is
/// active when it runs. Floors does the same through GenerateFloors.
/// </summary>
[Transaction(TransactionMode.Manual)] public class CeilingsCommand : PrivavexCommand { public CeilingsCommand() : base(FinishesTools.Ceilings) {} }
[Transaction(TransactionMode.Manual)] public class ProfilesCommand : PrivavexCommand { public ProfilesCommand() : base(FinishesTools.Profiles) {} }
/// <summary>
/// PaintCommand sits with the finishes commands but binds ViewsTools.Paint, so its code is among
/// the view tools.
/// </summary>
[Transaction(TransactionMode.Manual)] public class PaintCommand : PrivavexCommand { public PaintCommand() : base(ViewsTools.Paint) {} }
/// <summary>
/// LibraryCommand binds LibraryTools.Open, which is the only LibraryTools member that any command
/// here uses.
/// </summary>
[Transaction(TransactionMode.Manual)] public class LibraryCommand : PrivavexCommand { public LibraryCommand() : base(LibraryTools.Open) {} }
/// <summary>
/// BureauProjectCommand runs ProjectData.Create, not a method of a Tools class.
/// </summary>
[Transaction(TransactionMode.Manual)] public class BureauProjectCommand : PrivavexCommand { public BureauProjectCommand() : base(ProjectData.Create) {} }
/// <summary>
/// PresentationCommand runs PresentationTools.Build, which is distinct from the Album tool behind
/// AlbumCommand.
/// </summary>
[Transaction(TransactionMode.Manual)] public class PresentationCommand : PrivavexCommand { public PresentationCommand() : base(PresentationTools.Build) {} }
