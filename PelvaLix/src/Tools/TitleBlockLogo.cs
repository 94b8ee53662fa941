using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelvaLix.Presentation;
using PelvaLix.UI;

namespace PelvaLix.Tools;

static partial class PresentationTools
{
    /// <summary>LogoPlace in declared order, as the dialog lists it.</summary>
    static readonly string[] LogoPlaces =
    {
        "Вместо прежнего логотипа", "Справа вверху", "Слева вверху", "Слева внизу", "По центру листа", "В графе штампа (организация)",
    };

    /// <summary>
    /// «Логотип в штампе»: где поставить (LogoPlace), затем логотип бюро на каждый выбранный лист, а если
    /// листы не выбраны — на все листы проекта.
    /// </summary>
    public static void AddLogo(UIApplication app)
    {
        UIDocument uidoc = app.ActiveUIDocument;
        Document doc = uidoc?.Document;
        if (doc == null || doc.IsFamilyDocument) { RevitHelpers.Report("Откройте проект Revit с листами."); return; }
        List<ViewSheet> sheets = RevitHelpers.SelectedOrAllSheets(uidoc, out bool fromSelection);
        if (sheets.Count == 0) { RevitHelpers.Report("В проекте нет листов."); return; }

        var form = new PrivavexForm("Листы и текст", "Логотип в штампе.",
            (fromSelection ? "Выбранные листы: " : "Все листы проекта: ") + sheets.Count + ". Логотип бюро PRIVAVEX — в штамп или в угол листа.");
        var place = form.AddCombo("Где", LogoPlaces, (int)LogoPlace.StampCell);
        string report = null;
        form.AddPrimary("Поставить", () =>
        {
            report = PlaceLogo(doc, sheets, (LogoPlace)place.SelectedIndex, ImageHelper.LogoFile("full"));
            form.Close();
        });
        form.AddSecondary("Отмена", form.Close);
        form.ShowDialog();
        if (report != null) RevitHelpers.Report(report);
    }

    /// <summary>
    /// The logo image goes on each sheet at the place within the title block's area (Kit.SheetArea): a corner
    /// 10 mm in from the frame, 40 mm wide; the middle, a third of the sheet wide; the stamp's organisation cell
    /// (50 × 15 mm at the bottom right, inside the 5 mm frame). ReplaceExisting puts it where each earlier logo
    /// image was, at its width, and removes that image; sheets with none are left as they are.
    /// </summary>
    internal static string PlaceLogo(Document doc, IList<ViewSheet> sheets, LogoPlace place, string logo)
    {
        int placed = 0;
        var without = new List<string>();
        using (var t = new Transaction(doc, "PRIVAVEX: логотип в штампе"))
        {
            t.Start();
            foreach (ViewSheet sheet in sheets)
            {
                if (place == LogoPlace.ReplaceExisting)
                {
                    var old = new FilteredElementCollector(doc, sheet.Id).OfClass(typeof(ImageInstance)).Cast<ImageInstance>()
                        .Where(i => IsLogo(doc.GetElement(i.GetTypeId())?.Name)).ToList();
                    if (old.Count == 0) { without.Add(sheet.SheetNumber + " " + sheet.Name); continue; }
                    foreach (ImageInstance image in old)
                    {
                        Kit.PlaceImage(doc, sheet, logo, image.GetLocation(BoxPlacement.Center), image.Width);
                        doc.Delete(image.Id);
                    }
                    placed++;
                    continue;
                }

                var (w, h, min) = Kit.SheetArea(doc, sheet);
                double margin = Kit.Mm(10), corner = Kit.Mm(40);
                ImageInstance made;
                switch (place)
                {
                    case LogoPlace.TopLeft:
                        made = Kit.PlaceImage(doc, sheet, logo, min, corner);
                        made.SetLocation(new XYZ(min.X + margin, min.Y + h - margin, 0), BoxPlacement.TopLeft);
                        break;
                    case LogoPlace.BottomLeft:
                        made = Kit.PlaceImage(doc, sheet, logo, min, corner);
                        made.SetLocation(new XYZ(min.X + margin, min.Y + margin, 0), BoxPlacement.BottomLeft);
                        break;
                    case LogoPlace.Center:
                        Kit.PlaceImage(doc, sheet, logo, new XYZ(min.X + w / 2, min.Y + h / 2, 0), w / 3);
                        break;
                    case LogoPlace.StampCell:
                        // The cell is 50 × 15 mm; the logo keeps 2.5 mm clear of its lines on every side.
                        made = Kit.PlaceImage(doc, sheet, logo, new XYZ(min.X + w - Kit.Mm(30), min.Y + Kit.Mm(12.5), 0), Kit.Mm(45));
                        if (made.Height > Kit.Mm(10)) made.Height = Kit.Mm(10);
                        break;
                    default:
                        made = Kit.PlaceImage(doc, sheet, logo, min, corner);
                        made.SetLocation(new XYZ(min.X + w - margin, min.Y + h - margin, 0), BoxPlacement.TopRight);
                        break;
                }
                placed++;
            }
            t.Commit();
        }
        string msg = $"Логотип поставлен на листы: {placed} из {sheets.Count} ({LogoPlaces[(int)place].ToLower()}).";
        if (without.Count > 0) msg += "\nНа листах без прежнего логотипа ничего не менялось: " + string.Join(", ", without) + ".";
        return msg;
    }

    static bool IsLogo(string imageName) =>
        imageName != null && (imageName.IndexOf("logo", StringComparison.OrdinalIgnoreCase) >= 0
            || imageName.IndexOf("логотип", StringComparison.OrdinalIgnoreCase) >= 0);
}
