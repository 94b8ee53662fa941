/*
 * Tests the ribbon tools one job at a time on small hand-built documents. RibbonModel supplies the
 * pieces: a project seeded with a solid fill and the 3D and section view types, walls, a floor, a
 * painted wall, and an Open helper that makes a view active with a chosen selection. Each
 * RibbonJobTests method builds its own document, calls the tool member or window function, and
 * checks the resulting views, overrides, parameters, report strings or files. Exports run inside
 * InFolder, which gives each test a fresh folder and deletes it afterwards. Pad is the margin that
 * the crop and box checks add to the selection's extent.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using PelvaLix.Styles;
using PelvaLix.Tools;
using Xunit;
using static PelvaLix.Tests.RibbonModel;

namespace PelvaLix.Tests;

/// <summary>A small model for the ribbon jobs: a project with a solid fill and the 3D and section view types.</summary>
static class RibbonModel
{
    /// <summary>
    /// 300 mm in feet (304.8 mm per foot), about 0.984 ft. Boxes and crops are expected to extend
    /// this far past the selection.
    /// </summary>
    public static readonly double Pad = 300 / 304.8;

    /// <summary>
    /// y and z default to 0, so P(10) is the point 10 ft along X.
    /// </summary>
    public static XYZ P(double x, double y = 0, double z = 0) => new XYZ(x, y, z);

    /// <summary>
    /// Builds the minimal project most tests start from: a solid fill pattern plus one 3D and one
    /// section view family type.
    /// </summary>
    public static Document Project()
    {
        var doc = new Document("Проект");
        new FillPatternElement(doc, new FillPattern("Сплошная заливка", FillPatternTarget.Drafting, FillPatternHostOrientation.ToView));
        new ViewFamilyType(doc, ViewFamily.ThreeDimensional);
        new ViewFamilyType(doc, ViewFamily.Section);
        return doc;
    }

    /// <summary>The document open in a new application on the view, with the elements selected.</summary>
    public static UIApplication Open(Document doc, View active, params Element[] selected)
    {
        // The view must be active on the document before the UIDocument wraps it, because the
        // tools read the active view from there.
        doc.ActiveView = active;
        // Each call builds a new application, so tests never share UI state.
        var ui = new UIApplication(new Application()) { ActiveUIDocument = new UIDocument(doc) };
        // Selects the given elements by id; with none passed the selection is empty.
        ui.ActiveUIDocument.Selection.SetElementIds(selected.Select(e => e.Id).ToList());
        return ui;
    }

    /// <summary>
    /// Every wall is 1 ft wide. Without a type its TypeId is the invalid id.
    /// </summary>
    public static Wall Wall(Document doc, XYZ a, XYZ b, ElementType type = null) => new Wall(doc)
    {
        Name = "Стена", Width = 1, TypeId = type?.Id ?? ElementId.InvalidElementId, Location = new LocationCurve(Line.CreateBound(a, b))
    };

    /// <summary>
    /// The floor spans 0..10 in X, -5..5 in Y and -1..0 in Z, so a wall along the X axis from 0 to
    /// 10 lies on it.
    /// </summary>
    public static Floor Floor(Document doc) => new Floor(doc) { BoundingBox = new BoundingBoxXYZ { Min = P(0, -5, -1), Max = P(10, 5, 0) } };

    /// <summary>A wall whose one face is painted.</summary>
    public static Wall Painted(Document doc, out Face face)
    {
        // The four corners of a 10 × 9 rectangle in the XZ plane at y = 0, which is the wall's
        // face.
        var p = new[] { P(0), P(10), P(10, 0, 9), P(0, 0, 9) };
        // Edge i runs from corner i to corner (i + 1) % 4, so the last edge closes the loop back
        // to corner 0.
        face = new PlanarFace(new[] { CurveLoop.Create(Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(p[i], p[(i + 1) % 4])).ToList()) });
        Wall wall = Wall(doc, P(0), P(10));
        // The wall's geometry is one solid holding just that face, so painting and picking act on
        // it.
        wall.Geometry = new GeometryElement(new[] { new Solid(new[] { face }) });
        // The face is painted with a fresh material, so it starts out painted for the removal
        // tests.
        doc.Paint(wall.Id, face, new Material(doc).Id);
        return wall;
    }

    /// <summary>
    /// Colours compare as strings, and an unset (invalid) colour becomes "none", so a cleared
    /// override can be asserted directly.
    /// </summary>
    public static string Rgb(Color c) => c.IsValid ? c.ToString() : "none";

    /// <summary>
    /// Compares to 6 decimal places, enough to absorb the foot and millimetre conversions.
    /// </summary>
    public static void Near(double expected, double actual) => Assert.Equal(expected, actual, 6);

    /// <summary>Runs the export into a fresh folder and removes it after.</summary>
    public static void InFolder(Action<string> export)
    {
        // A uniquely named temp folder. finally deletes it with its contents even when the export
        // or an assertion throws.
        string dir = Directory.CreateTempSubdirectory("pelvalix-ribbon-").FullName;
        try { export(dir); } finally { Directory.Delete(dir, true); }
    }
}

/// <summary>One test per ribbon job, through the tool member its command runs or the function its window's button calls.</summary>
public class RibbonJobTests
{
    /// <summary>
    /// The walls category id, used to read the category overrides that the styling tools set.
    /// </summary>
    static readonly ElementId Walls = new ElementId(BuiltInCategory.OST_Walls);

    [Fact]
    public void SelectionBoxOpensANew3DViewCroppedToTheSelection()
    {
        var doc = Project();
        // The wall from (0,0) to (10,4) is selected in a plan; the tool is expected to make a new
        // 3D view the active one.
        ViewsTools.SelectionBox(Open(doc, new ViewPlan(doc), Wall(doc, P(0), P(10, 4))));
        var view = Assert.IsType<View3D>(doc.ActiveView);
        Assert.Equal("3D по выбору", view.Name);
        Assert.True(view.IsSectionBoxActive);
        // The section box is the wall's extent plus Pad on every side: max X = 10 + Pad and min Y
        // = 0 − Pad.
        Near(10 + Pad, view.GetSectionBox().Max.X);
        Near(-Pad, view.GetSectionBox().Min.Y);
    }

    [Fact]
    public void SectionByAWallIsFrontalAlongItOrTransverseAcrossIt()
    {
        var doc = Project();
        Wall wall = Wall(doc, P(0), P(10));
        // true asks for a frontal section along the wall, false for a transverse one across it.
        ViewSection front = ElementTools.SectionBy(doc, wall, true), across = ElementTools.SectionBy(doc, wall, false);
        Assert.Equal(("Фронтальный разрез — Стена", "Поперечный разрез — Стена"), (front.Name, across.Name));
        // The frontal crop spans the 10 ft length plus Pad at both ends; the transverse one spans
        // the 1 ft width plus Pad at both ends.
        Near(10 + 2 * Pad, front.CropBox.Max.X - front.CropBox.Min.X);
        Near(1 + 2 * Pad, across.CropBox.Max.X - across.CropBox.Min.X);
        // For a wall drawn along +X, the frontal section looks along −Y.
        Near(-1, front.ViewDirection.Y);
    }

    [Fact]
    public void FindOnViewsListsPrintableViewsShowingTheElementWithTheirSheet()
    {
        var doc = Project();
        Wall wall = Wall(doc, P(0), P(10));
        var plan = new ViewPlan(doc) { Name = "План 1 этажа" };
        // A view template and a drafting view are added as well; only the ordinary plan may come
        // back as a view showing the wall.
        new ViewPlan(doc) { IsTemplate = true };
        new ViewDrafting(doc);
        // Placing the plan on a sheet lets the result name that sheet, in the form number — name.
        Viewport.Create(doc, new ViewSheet(doc) { Name = "Планы" }.Id, plan.Id, P(0));
        var (view, sheet) = Assert.Single(ElementTools.FindOnViews(doc, new[] { wall.Id }));
        Assert.Same(plan, view);
        Assert.Equal("A101 — Планы", sheet);
    }

    [Fact]
    public void Lock3DLocksTheActive3DViewUnderAFreeNameAndASecondPressUnlocks()
    {
        var doc = Project();
        var view = new View3D(doc) { Name = "{3D}" };
        UIApplication ui = Open(doc, view);
        // The first press locks the {3D} view and renames it; the second press on the same view
        // unlocks it.
        ViewsTools.Lock3D(ui);
        Assert.True(view.IsLocked);
        Assert.Equal("3D — Privavex", view.Name);
        ViewsTools.Lock3D(ui);
        Assert.False(view.IsLocked);
    }

    [Fact]
    public void CropToSelectionCropsThePlanToTheSelectionWithAMargin()
    {
        var doc = Project();
        var plan = new ViewPlan(doc);
        // The plan's crop is the wall's extent plus Pad: min X = −Pad and max Y = 4 + Pad.
        ViewsTools.CropToSelection(Open(doc, plan, Wall(doc, P(0), P(10, 4))));
        Assert.True(plan.CropBoxActive);
        Near(-Pad, plan.CropBox.Min.X);
        Near(4 + Pad, plan.CropBox.Max.Y);
    }

    [Fact]
    public void ResetPaintTakesThePaintOffTheSelectedElements()
    {
        var doc = Project();
        Wall wall = Painted(doc, out Face face);
        // ResetPaint works on the UIDocument and its current selection, here the painted wall.
        GraphicsTools.ResetPaint(Open(doc, new ViewPlan(doc), wall).ActiveUIDocument);
        Assert.False(doc.IsPainted(wall.Id, face));
    }

    [Fact]
    public void TexturesRemoveTakesThePhotoOffThePickedFacesAndEscCancels()
    {
        var doc = Project();
        Wall wall = Painted(doc, out Face face);
        UIApplication ui = Open(doc, new ViewPlan(doc));
        // One pick is queued. The first Run consumes it and removes the photo from one face; the
        // second finds the queue empty and reports the cancellation.
        ui.ActiveUIDocument.Selection.Picks.Enqueue(new Reference(wall, face, P(5, 0, 4)));
        Assert.Equal("Фото снято с граней: 1.", TextureTool.Run(ui, new TextureRequest { Remove = true }));
        Assert.False(doc.IsPainted(wall.Id, face));
        Assert.Equal("Отменено.", TextureTool.Run(ui, new TextureRequest { Remove = true }));
    }

    [Fact]
    public void StylesApplyOverridesTheViewsCategoriesAndResetClearsThem()
    {
        var doc = Project();
        var plan = new ViewPlan(doc) { Name = "План", DisplayStyle = DisplayStyle.Shading };
        UIApplication ui = Open(doc, plan);
        // The first preset is used, and the report has to count its rules.
        GraphicStyle style = StylePresets.All()[0];
        Assert.Equal($"«Privavex Night» применён к виду «План» · категорий: {style.Rules.Count}.", StyleApplier.Apply(ui, style));
        Assert.Equal(Rgb(style.Rules[0].SurfaceLine), Rgb(plan.GetCategoryOverrides(Walls).ProjectionLineColor));
        Assert.Equal(Rgb(style.Rules[0].SurfaceFill), Rgb(plan.GetCategoryOverrides(Walls).SurfaceForegroundPatternColor));
        // Reset clears the category overrides and puts back the Shading display style that was set
        // before Apply.
        Assert.Equal("Графика вида и фон возвращены как было.", StyleApplier.Reset(ui, style));
        Assert.Equal("none", Rgb(plan.GetCategoryOverrides(Walls).ProjectionLineColor));
        Assert.Equal(DisplayStyle.Shading, plan.DisplayStyle);
    }

    [Fact]
    public void ColorStylePaletteColoursACopyOfTheViewAndOpensIt()
    {
        var doc = Project();
        var plan = new ViewPlan(doc) { Name = "План" };
        ColorPalette palette = ColorStyleTool.Presets()[0];
        // Palette mode works on a copy of the view: the copy becomes active and coloured, and the
        // original plan keeps no override.
        string report = ColorStyleTool.Run(Open(doc, plan), new ColorStyleRequest { Mode = "palette", Palette = palette });
        Assert.Contains("Это копия вида — исходный вид не изменился.", report);
        Assert.Equal("Стилистика · Сканди светлый · План", doc.ActiveView.Name);
        Assert.Equal(Rgb(palette.Colors["Walls"]), Rgb(doc.ActiveView.GetCategoryOverrides(Walls).SurfaceForegroundPatternColor));
        Assert.Equal("none", Rgb(plan.GetCategoryOverrides(Walls).SurfaceForegroundPatternColor));
    }

    [Fact]
    public void ColorByGivesEachValueItsColourAndResetClearsThem()
    {
        var doc = Project();
        var plan = new ViewPlan(doc);
        // Two wall types, with brick used twice and concrete once, to check the per-value counts.
        WallType concrete = new WallType(doc) { Name = "Бетон" }, brick = new WallType(doc) { Name = "Кирпич" };
        Wall[] w = { Wall(doc, P(0), P(1), brick), Wall(doc, P(2), P(3), concrete), Wall(doc, P(4), P(5), brick) };
        // TypeItem groups the walls by type name; the result lists Бетон with 1 wall, then Кирпич
        // with 2.
        var result = AnnotateTools.ColorBy(doc, plan, BuiltInCategory.OST_Walls, AnnotateTools.TypeItem);
        Assert.Equal(new[] { ("Бетон", 1), ("Кирпич", 2) }, result.Select(r => (r.Value, r.Count)));
        // result[1] is the brick group, so the brick wall w[2] must carry that group's colour as
        // an element override.
        Assert.Equal(Rgb(result[1].Color), Rgb(plan.GetElementOverrides(w[2].Id).SurfaceForegroundPatternColor));
        // The reset count is one per wall whose override it cleared, here all 3.
        Assert.Equal(3, AnnotateTools.ResetColors(doc, plan, BuiltInCategory.OST_Walls));
        Assert.Equal("none", Rgb(plan.GetElementOverrides(w[2].Id).SurfaceForegroundPatternColor));
    }

    [Fact]
    public void ExplodeSpreadsTheLayersUpwardsInZoneColours()
    {
        var doc = Project();
        var view = new View3D(doc);
        Wall wall = Wall(doc, P(0), P(10));
        Floor floor = Floor(doc);
        var session = new ExplodeSession(doc, view) { K = 1 };
        // With an empty id list, Collect still finds the wall and the floor.
        Assert.Equal(2, session.Collect(new List<ElementId>()));
        session.Rebuild();
        XYZ Moved(Element e) => DisplacementElement.GetDisplacementElementIds(view).Select(id => (DisplacementElement)doc.GetElement(id))
            .Single(d => d.GetDisplacedElementIds().Contains(e.Id)).GetRelativeDisplacement();
        // Two zones result: the floor in Конструктив and the wall in Стены.
        Assert.Equal(new[] { "Конструктив", "Стены" }, session.Zones);
        // The first zone is not lifted, so the floor's displacement is 0.
        Assert.Equal(0, Moved(floor).Z);
        // With K = 1 the second zone rises 0.9 × 3 = 2.7 m, about 8.86 ft once divided by 0.3048.
        Near(0.9 * 3 / 0.3048, Moved(wall).Z);
        // Each zone's elements are coloured with that zone's palette entry; the wall, in zone 1,
        // uses Palette[1].
        Assert.Equal(Rgb(ExplodeSession.Palette[1]), Rgb(view.GetElementOverrides(wall.Id).SurfaceForegroundPatternColor));
        // Apply(2) doubles the spread: 1.8 × 3 = 5.4 m, about 17.72 ft.
        session.Apply(2);
        Near(1.8 * 3 / 0.3048, Moved(wall).Z);
        // An existing sheet already holds ВС-1, so ToSheet takes the next free number, ВС-2.
        new ViewSheet(doc).SheetNumber = "ВС-1";
        Assert.Equal("ВС-2", session.ToSheet().SheetNumber);
    }

    [Fact]
    public void ExportPdfWritesEachSheetAndTheAlbumInSheetOrder() => InFolder(dir =>
    {
        var doc = Project();
        ViewSheet[] sheets = { new ViewSheet(doc) { Name = "План" }, new ViewSheet(doc) { Name = "Разрез/узел" } };
        // Each sheet is written alone, then the album. The slash in Разрез/узел becomes an
        // underscore in the file name, and the album file comes last.
        var files = ExportTools.ExportPdf(doc, sheets, dir, true, true, ColorDepthType.Color, "Альбом");
        Assert.Equal(new[] { "A101 - План.pdf", "A102 - Разрез_узел.pdf", "Альбом.pdf" }, files.Select(Path.GetFileName));
        // The album holds the pages in sheet order, each marked by its sheet's name.
        Assert.Contains("% page: План\n% page: Разрез/узел", File.ReadAllText(files[2]));
    });

    [Fact]
    public void ExportImagesWritesOnePngPerViewAndCountsFilesWrittenOver() => InFolder(dir =>
    {
        var doc = Project();
        View[] views = { new ViewPlan(doc), new ViewSheet(doc) };
        // Both runs return 2: files that already exist and are written over still count.
        Assert.Equal(2, ExportTools.ExportImages(doc, views, dir, 800));
        Assert.Equal(2, ExportTools.ExportImages(doc, views, dir, 800));
        // The second run reuses the same file names, so the folder still holds just two PNGs.
        Assert.Equal(2, Directory.GetFiles(dir, "Проект - *.png").Length);
    });

    [Fact]
    public void ExportSchedulesWritesQuotedUtf8CsvUnderTheSchedulesName() => InFolder(dir =>
    {
        // A room schedule whose name becomes the CSV's file name and first line.
        var schedule = new ViewSchedule(Project(), new ElementId(BuiltInCategory.OST_Rooms)) { Name = "Экспликация" };
        TableSectionData body = schedule.GetTableData().GetSectionData(SectionType.Body);
        body.SetCellText(0, 0, "Имя"); body.SetCellText(0, 1, "Площадь");
        // A quote and a semicolon in the cells test the CSV quoting.
        body.SetCellText(1, 0, "Кухня \"Б\""); body.SetCellText(1, 1, "12;5");
        string file = Assert.Single(ExportTools.ExportSchedules(new[] { schedule }, dir));
        Assert.Equal(Path.Combine(dir, "Экспликация.csv"), file);
        // The file starts with the UTF-8 byte order mark EF BB BF.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(file).Take(3));
        // Every field is quoted and inner quotes are doubled. The semicolon is the separator, so
        // 12;5 stays one quoted field. The schedule's name comes first, on its own line.
        Assert.Equal(new[] { "\"Экспликация\"", "\"Имя\";\"Площадь\"", "\"Кухня \"\"Б\"\"\";\"12;5\"" }, File.ReadAllLines(file));
    });

    [Fact]
    public void FillParameterReadsLengthsInTheDisplayUnitAndYesNoAsNumbers()
    {
        Wall wall = Wall(Project(), P(0), P(1));
        Parameter height = wall.AddParameter("Высота", StorageType.Double, 0.0), bearing = wall.AddParameter("Несущая", StorageType.Integer, 0);
        // The display unit is millimetres, so text is read as millimetres: 3048,0 with a comma
        // decimal is 3048 mm = 10 ft.
        height.UnitTypeId = UnitTypeId.Millimeters;
        Assert.True(ParamTools.SetValue(height, "3048,0"));
        Near(10, height.AsDouble());
        // Да is written as 1 into the integer parameter.
        Assert.True(ParamTools.SetValue(bearing, "Да"));
        Assert.Equal(1, bearing.AsInteger());
        // Text that is not a number is refused with false.
        Assert.False(ParamTools.SetValue(height, "три метра"));
    }

    [Fact]
    public void CopyParameterComposesTheTemplateAndSkipsReadOnlyTargets()
    {
        var doc = Project();
        Element[] e = { Wall(doc, P(0), P(1)), Wall(doc, P(0), P(1)) };
        // Both walls get the same source values, so only the targets differ.
        foreach (Element x in e) { x.AddParameter("Марка", StorageType.String, "С-1"); x.AddParameter("Комментарии", StorageType.String, "наружная"); }
        e[0].AddParameter("Описание", StorageType.String, "");
        // The second target is read-only, so exactly one write fails and the report counts it.
        e[1].AddParameter("Описание", StorageType.String, "", isReadOnly: true);
        Assert.Equal("Записано: 1. Не получилось: 1 (нет параметра, он только для чтения или значение не подходит).",
            AnnotateTools.CopyParameter(doc, e, "{Марка} / {Комментарии}", "Описание"));
        // Each {name} in the template is replaced with that parameter's value.
        Assert.Equal("С-1 / наружная", e[0].LookupParameter("Описание").AsString());
    }

    [Fact]
    public void SumAddsTheNumericValuesAndShowsThemInTheProjectsUnits()
    {
        var doc = Project();
        Element[] e = { Wall(doc, P(0), P(1)), Wall(doc, P(0), P(1)), Wall(doc, P(0), P(1)) };
        // Area values are stored in square feet: 100 + 50 = 150 sq ft × 0.092903 ≈ 13.94 m², shown
        // with a comma.
        e[0].AddParameter("Площадь", StorageType.Double, 100.0).Definition.DataType = SpecTypeId.Area;
        e[1].AddParameter("Площадь", StorageType.Double, 50.0).Definition.DataType = SpecTypeId.Area;
        // The text value is skipped, so only 2 values are summed.
        e[2].AddParameter("Площадь", StorageType.String, "много");
        Assert.Equal((150.0, "13,94 м²", 2), AnnotateTools.Sum(doc, e, "Площадь"));
    }

    [Fact]
    public void MirroredFindsOnlyMirroredDoorsAndWindows()
    {
        var doc = Project();
        // Makes an instance of a family symbol in the given category, mirrored or not.
        FamilyInstance Put(BuiltInCategory c, bool mirrored) =>
            new FamilyInstance(doc, new FamilySymbol(doc) { Name = "Тип", Category = Category.GetCategory(doc, c) }) { Mirrored = mirrored };
        FamilyInstance window = Put(BuiltInCategory.OST_Windows, true), door = Put(BuiltInCategory.OST_Doors, true);
        Put(BuiltInCategory.OST_Doors, false);
        Put(BuiltInCategory.OST_Furniture, true);
        // Only mirrored doors and windows come back, door first. The unmirrored door and the
        // mirrored furniture are left out.
        Assert.Equal(new[] { door, window }, AnnotateTools.Mirrored(doc));
    }

    [Fact]
    public void PurgeRemovesWhatNothingUsesAndKeepsTheRest()
    {
        // An empty document, not Project(), so only the elements created below take part in the
        // purge.
        var doc = new Document("Проект");
        WallType used = new WallType(doc), unused = new WallType(doc);
        Wall(doc, P(0), P(1), used);
        ViewPlan template = new ViewPlan(doc) { IsTemplate = true }, idleTemplate = new ViewPlan(doc) { IsTemplate = true };
        ParameterFilterElement filter = new ParameterFilterElement(doc), idleFilter = new ParameterFilterElement(doc);
        // A view that uses one template and one filter marks those two as in use, leaving their
        // twins idle.
        new ViewPlan(doc) { ViewTemplateId = template.Id }.AddFilter(filter.Id);
        // A room with a location counts as placed; the one without is removed.
        Room placed = new Room(doc) { Location = new LocationPoint(P(0)) }, unplaced = new Room(doc);
        // A linked CAD instance is kept; only the plain import is removed.
        ImportInstance link = new ImportInstance(doc) { IsLinked = true }, import = new ImportInstance(doc);
        Assert.Equal("Удалено — Неиспользуемые семейства, типы и материалы: 1; Неразмещённые помещения: 1; Шаблоны видов, не назначенные ни одному виду: 1; "
            + "Фильтры, не применённые ни к одному виду: 1; Импортированные чертежи CAD (не связи): 1.",
            ModelTools.Purge(doc, PurgeKind.Unused | PurgeKind.RoomsNotPlaced | PurgeKind.ViewTemplates | PurgeKind.Filters | PurgeKind.CadImports));
        // IsValidObject turns false on elements that were deleted.
        Assert.All(new Element[] { unused, idleTemplate, idleFilter, unplaced, import }, e => Assert.False(e.IsValidObject));
        Assert.All(new Element[] { used, template, filter, placed, link }, e => Assert.True(e.IsValidObject));
    }

    [Fact]
    public void FindDuplicatesGroupsOneTypeInOnePlaceEvenDrawnReversed()
    {
        var doc = Project();
        WallType t = new WallType(doc), u = new WallType(doc);
        // Reversed endpoints still describe the same wall, so the two are grouped.
        Wall first = Wall(doc, P(0), P(10), t), reversed = Wall(doc, P(10), P(0), t);
        // The same line with another type is not a duplicate.
        Wall(doc, P(0), P(10), u);
        Wall(doc, P(0, 5), P(10, 5), t);
        // Exactly one group is found, holding the first wall and the reversed one.
        Assert.Equal(new[] { first, reversed }, Assert.Single(ElementTools.FindDuplicates(doc)));
    }

    [Fact]
    public void JoinJoinsWallsWithTheFloorsTheyMeetAndUnjoinUndoesIt()
    {
        var doc = Project();
        Wall wall = Wall(doc, P(0), P(10));
        // This wall at y = 50 lies outside the floor's −5..5 span, so it is not joined.
        Wall(doc, P(0, 50), P(10, 50));
        Floor floor = Floor(doc);
        // true joins each wall–floor pair that meets; false unjoins the pairs.
        Assert.Equal("Соединено пар: 1.", ElementTools.Join(doc, BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, true));
        Assert.True(JoinGeometryUtils.AreElementsJoined(doc, wall, floor));
        Assert.Equal("Разъединено пар: 1.", ElementTools.Join(doc, BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, false));
        Assert.False(JoinGeometryUtils.AreElementsJoined(doc, wall, floor));
    }

    [Fact]
    public void RotateTurnsEachElementAboutItsOwnPointAndSkipsPinnedOnes()
    {
        var doc = Project();
        // The chair stands at (3, 4); rotating it about its own point must leave it there.
        var chair = new FamilyInstance(doc) { Location = new LocationPoint(P(3, 4)) };
        var pinned = new FamilyInstance(doc) { Location = new LocationPoint(P(0)), Pinned = true };
        // 90 degrees becomes a rotation of π/2. The pinned instance is counted as not turned.
        Assert.Equal("Повёрнуто: 1. Не повернулись (закреплены или привязаны к основе): 1.", ElementTools.Rotate(doc, new Element[] { chair, pinned }, 90));
        var at = (LocationPoint)chair.Location;
        Near(Math.PI / 2, at.Rotation);
        Near(3, at.Point.X);
        Near(4, at.Point.Y);
    }
}
