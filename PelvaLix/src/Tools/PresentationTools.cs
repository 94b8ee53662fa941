using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System.Linq;
using Transaction = Autodesk.Revit.DB.Transaction;

namespace PelvaLix.Tools;

// Presentation pipeline: building an album from the selected sheets,
// coating with patterns and "paste identical".
internal enum ZoneKind { Plan, Elevation, Section, Table, Legend, Render, Image, Swatches, Text, Title, Openings }
/// <summary>
/// Members are numbered 0 to 5 in order, so inserting one renumbers the rest.
/// </summary>
internal enum LogoPlace { ReplaceExisting, TopRight, TopLeft, BottomLeft, Center, StampCell }
internal enum PartMat { Body, Band, Gkl, Oak, Metal, Brass, Led, Diffuser, None }

internal enum FrameKind { Column, NoColumn, Title, TitleA3 = Title, Portrait }

/// <summary>
/// PlanStyle runs from Measure as 0 to Key as 9 in declared order.
/// </summary>
internal enum PlanStyle { Measure, Demolition, Partitions, Furniture, Floors, Ceilings, Lighting, Sockets, Plumbing, Key, Site }

static partial class PresentationTools
{
    /// <summary>
    /// «Подача»: окно мастерской подачи (карточки Hub.Visible()), затем выбранная функция со своим
    /// диалогом. Закрытое без выбора окно ничего не делает.
    /// </summary>
    public static void Build(UIApplication app)
    {
        var doc = app.ActiveUIDocument?.Document;
        var win = new UI.PresentationWindow(doc == null ? null : Presentation.PodRevit.Project(doc), doc);
        try { new System.Windows.Interop.WindowInteropHelper(win).Owner = app.MainWindowHandle; } catch { }
        win.ShowDialog();
        var feature = win.Chosen;
        if (feature == null) return;
        if (feature.NeedsDocument && doc == null)
        {
            RevitHelpers.Report("Откройте проект Revit: результаты подачи создаются в нём.");
            return;
        }
        feature.Run(app);
    }
}
