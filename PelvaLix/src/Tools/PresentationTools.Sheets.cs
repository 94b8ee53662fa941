using Autodesk.Revit.UI;
using PelvaLix.Commands;

namespace PelvaLix.Tools;

/// <summary>The «Листы и текст» tools of the ribbon: each runs the dialog that does the job.</summary>
static partial class PresentationTools
{
    /// <summary>The PRIVAVEX album as ready sheets, as the ArchSheets button.</summary>
    public static void Album(UIApplication app) => BureauSheets.Run(app);
    public static void ExportDocumentPdf(UIApplication app) => ExportTools.PdfDialog(app.ActiveUIDocument);
    public static void DuplicateSheets(UIApplication app) => LayoutTools.DuplicateSheets(app.ActiveUIDocument);
    public static void NumberSheets(UIApplication app) => SheetTools.NumberSheets(app.ActiveUIDocument);
    /// <summary>The renamer of views and sheets; the action is the one its command passes on too.</summary>
    public static Action<UIApplication> Rename(RenameAction action) => app => SheetTools.RenameViewsAndSheets(app.ActiveUIDocument);
    public static void ExportImages(UIApplication app) => ExportTools.ImagesDialog(app.ActiveUIDocument);
    public static void ExportSchedules(UIApplication app) => ExportTools.SchedulesDialog(app.ActiveUIDocument);
    public static void FindReplace(UIApplication app) => SheetTools.FindReplaceText(app.ActiveUIDocument);
    public static void TextWidth(UIApplication app) => LayoutTools.TextWidth(app.ActiveUIDocument);
}
