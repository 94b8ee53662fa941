using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using PelvaLix.UI;

namespace PelvaLix.Tools;

public static partial class ViewsTools
{
    /// <summary>
    /// Кнопка «Покраска»: окно материалов библиотеки (и проекта) в режиме покраски, затем покраска граней щелчками.
    /// </summary>
    public static void Paint(UIApplication app)
    {
        List<LibItem> items = LibraryTool.Materials(app.Application);
        // Project materials that the library lacks are offered too, each name once.
        items.AddRange(LibraryTool.ProjectMaterials(app.ActiveUIDocument.Document, new HashSet<string>(items.Select(i => i.Name))));
        var window = new LibraryWindow(items, paint: true);
        new System.Windows.Interop.WindowInteropHelper(window).Owner = app.MainWindowHandle;
        window.ShowDialog();
        if (window.Paint == null) return;
        RevitHelpers.Report(PaintTool.Run(app, window.Paint));
    }
}
