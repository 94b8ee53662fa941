/*
 * Tests for the bureau tools against in-memory Revit documents. The tools covered are bringing
 * families and types from the bureau template into a project and starting their placement, the
 * sheet layout catalogue, putting a logo on sheets, tagging untagged elements in a view, and
 * moving sheets and text types between documents. Each test builds its own project through Project
 * and Symbol, so no document state is shared between tests. The first test writes a template file
 * under LibraryTool.Root, so the class runs in the non-parallel library collection and deletes
 * what it laid in a finally block.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelvaLix.Tools;
using Xunit;

namespace PelvaLix.Tests;

/// <summary>
/// The bureau and library tests lay files in LibraryTool.Root and remove them: they run alone, so that no other
/// test (the moodboard's materials) meets a half-laid library.
/// </summary>
[CollectionDefinition("LibraryFolder", DisableParallelization = true)]
public class LibraryFolderCollection { }

/// <summary>
/// Shares the non-parallel collection with LibraryTests, so the template file written here never
/// coexists with that class's library folder setup.
/// </summary>
[Collection("LibraryFolder")]
public class BureauTests
{
    /// <summary>
    /// Each call makes a new application with one project added and set as the active UI document,
    /// so tools that read the active document or post commands see this project.
    /// </summary>
    static (UIApplication Ui, Document Doc) Project()
    {
        var app = new Application();
        var doc = new Document("Проект");
        app.AddDocument(doc);
        return (new UIApplication(app) { ActiveUIDocument = new UIDocument(doc) }, doc);
    }

    /// <summary>
    /// The category is looked up in d itself, so a type made here belongs to the document it is
    /// given, whether project or template.
    /// </summary>
    static FamilySymbol Symbol(Document d, BuiltInCategory cat, string family, string name) =>
        new FamilySymbol(d) { FamilyName = family, Name = name, Category = Category.GetCategory(d, cat) };

    /// <summary>
    /// A snapshot array of every element of type T in the document at the time of the call.
    /// </summary>
    static T[] All<T>(Document doc) where T : Element => doc.Elements.OfType<T>().ToArray();

    [Fact]
    public void ArchKindsBringFromTheBureauTemplateFamiliesAndWallsArePlacedTagsOnlyCopied()
    {
        // Stays null when LibraryTool.Root already exists; otherwise it ends as the highest
        // missing ancestor, so cleanup removes only folders this test created.
        string made = null;
        // Walks up from Root while folders are missing: with Root A/B/C and only A existing, made
        // becomes A/B/C, then A/B, and the loop stops at A.
        for (string d = LibraryTool.Root; d != null && !Directory.Exists(d); d = Path.GetDirectoryName(d)) made = d;
        Directory.CreateDirectory(LibraryTool.Root);
        string path = Path.Combine(LibraryTool.Root, "PRIVAVEX Бюро.rte");
        File.WriteAllText(path, "template");
        try
        {
            var (ui, doc) = Project();
            var template = new Document("PRIVAVEX Бюро");
            Symbol(template, BuiltInCategory.OST_Doors, "Дверь ДГ", "900×2100");
            Symbol(template, BuiltInCategory.OST_Windows, "Окно", "1200");
            new WallType(template) { Name = "Перегородка 100", FamilyName = "Базовая стена" };
            Symbol(template, BuiltInCategory.OST_DoorTags, "Марка двери", "Номер");
            Symbol(template, BuiltInCategory.OST_RoomTags, "Марка помещения", "Имя и площадь");
            // Registers the template document under the file path, so the tools are expected to
            // read these five types when they open that path.
            ui.Application.RegisterDocument(path, template);
            Assert.Equal(path, BureauTemplate.Find());

            BureauKind door = BureauArch.Kind("Door");
            List<BureauItem> doors = BureauArch.ItemsOf(ui.Application, door, out string problem);
            Assert.Null(problem);
            // Items are keyed as family and type joined by " : "; the Door kind offers only the
            // template's one door type.
            Assert.Equal("Дверь ДГ : 900×2100", Assert.Single(doors).Key);
            // Bring returns the project's own elements for the chosen items, and loaded counts
            // what was actually added: 1 here, since the project had no door.
            List<Element> found = BureauArch.Bring(doc, doors, out int loaded);
            Assert.Equal(1, loaded);
            var symbol = Assert.IsType<FamilySymbol>(Assert.Single(found));
            Assert.Same(doc, symbol.Document);
            // A null result means no problem; for a loadable family the placement is queued on the
            // active UI document, which the next assertion checks.
            Assert.Null(BureauArch.Place(ui, door, symbol));
            Assert.Same(symbol, Assert.Single(ui.ActiveUIDocument.PlacementRequests));

            // A system kind sets its default type and starts its own command.
            BureauKind walls = BureauArch.Kind("Wall");
            // The wall kind yields one wall type; Single fails the test if Bring returns any other
            // count.
            var wallType = (ElementType)BureauArch.Bring(doc, BureauArch.ItemsOf(ui.Application, walls, out _), out _).Single();
            // For a system kind, Place makes the type the project's default wall type and posts
            // the wall command instead of queuing a placement.
            Assert.Null(BureauArch.Place(ui, walls, wallType));
            Assert.Equal(wallType.Id, doc.GetDefaultElementTypeId(ElementTypeGroup.WallType));
            Assert.Equal(PostableCommand.ArchitecturalWall, Assert.Single(ui.PostedCommands).Command);

            // Tags are copy-only: the one the project has is kept, the other is loaded.
            Symbol(doc, BuiltInCategory.OST_RoomTags, "Марка помещения", "Имя и площадь");
            BureauKind tags = BureauArch.Kind("Tags");
            Assert.True(tags.CopyOnly);
            List<BureauItem> items = BureauArch.ItemsOf(ui.Application, tags, out _);
            Assert.Equal(2, items.Count);
            // The project already holds the room tag, so of the two items only the door tag is
            // loaded: loaded is 1 and the room tag family still appears once.
            BureauArch.Bring(doc, items, out loaded);
            Assert.Equal(1, loaded);
            Assert.Equal(1, All<FamilySymbol>(doc).Count(s => s.FamilyName == "Марка помещения"));
            Assert.Contains(All<FamilySymbol>(doc), s => s.FamilyName == "Марка двери");
            // Closes the template without saving before the finally block deletes its file.
            template.Close(false);
        }
        finally
        {
            // Runs even when an assertion fails, so a failed run leaves no template file in the
            // library folder.
            File.Delete(path);
            if (made != null) Directory.Delete(made, true);
        }
    }

    [Fact]
    public void SheetLayoutsAreBuiltAfterTheirViewTypes()
    {
        // Gathers every zone of every layout that has a view match; zones without one are left out
        // of the checks.
        var zones = BureauSheets.Layouts.SelectMany(l => l.Zones).Where(z => z.Match != null).ToList();
        Assert.NotEmpty(zones);
        // Each matching zone must name at least one view type; below, the first plan zone must
        // accept floor plans and the first table zone must take schedules.
        Assert.All(zones, z => Assert.NotEmpty(z.Match.Types));
        Assert.Contains(ViewType.FloorPlan, zones.First(z => z.Kind == ZoneKind.Plan).Match.Types);
        Assert.True(zones.First(z => z.Kind == ZoneKind.Table).Match.Schedule);
        // The cover looks for the title frame first.
        Assert.Equal("титульник|а3", BureauSheets.Layouts.Single(l => l.Id == "title").Frames[0]);
    }

    [Fact]
    public void LogoGoesToTheTopRightOfEachSheetAndReplacesAnEarlierLogo()
    {
        var (_, doc) = Project();
        var frame = Symbol(doc, BuiltInCategory.OST_TitleBlocks, "Штамп", "А3");
        // One sheet has an A3 title block and the other has none, so the logo corner is checked on
        // a framed and a frameless sheet.
        ViewSheet a3 = ViewSheet.Create(doc, frame.Id), bare = ViewSheet.Create(doc, ElementId.InvalidElementId);
        string png = Path.Combine(Path.GetTempPath(), "privavex-logo-test.png");
        var head = new byte[24] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 200, 0, 0, 0, 50 };
        File.WriteAllBytes(png, head);

        string report = PresentationTools.PlaceLogo(doc, new[] { a3, bare }, LogoPlace.TopRight, png);

        Assert.StartsWith("Логотип поставлен на листы: 2 из 2", report);
        // Finds the sheet's one image and reads its top-right corner; Single fails if a sheet
        // holds none or several.
        XYZ Corner(ViewSheet s) => All<ImageInstance>(doc).Single(i => i.OwnerViewId == s.Id).GetLocation(BoxPlacement.TopRight);
        // Coordinates are in feet: the A3 frame is 420 by 297 mm and the corner sits 10 mm in from
        // the right and top edges, so X = (420 − 10) / 304.8 ≈ 1.34514 ft, compared to six places.
        Assert.Equal((420 - 10) / 304.8, Corner(a3).X, 6);
        Assert.Equal((297 - 10) / 304.8, Corner(a3).Y, 6);
        // The frameless sheet is expected to put the corner 10 mm inside an 841 mm width.
        Assert.Equal((841 - 10) / 304.8, Corner(bare).X, 6);

        XYZ was = Corner(a3);
        // ReplaceExisting swaps the logo on the A3 sheet: the image count stays 2 and the new
        // corner matches the old one.
        report = PresentationTools.PlaceLogo(doc, new[] { a3 }, LogoPlace.ReplaceExisting, png);
        Assert.StartsWith("Логотип поставлен на листы: 1 из 1", report);
        Assert.Equal(2, All<ImageInstance>(doc).Length);
        Assert.True(was.IsAlmostEqualTo(Corner(a3)));
    }

    [Fact]
    public void TagViewTagsOnlyTheUntaggedElementsOfTheChosenCategories()
    {
        var (_, doc) = Project();
        var plan = new ViewPlan(doc) { Name = "План 1 этажа" };
        var type = Symbol(doc, BuiltInCategory.OST_Doors, "Дверь", "900");
        Symbol(doc, BuiltInCategory.OST_DoorTags, "Марка двери", "1");
        // Each call makes a new instance of the same door type at x on the X axis.
        FamilyInstance Door(double x) => new FamilyInstance(doc, type) { Location = new LocationPoint(new XYZ(x, 0, 0)) };
        FamilyInstance tagged = Door(0), free = Door(5);
        // A furniture instance, which the door-only request must leave untagged.
        new FamilyInstance(doc, Symbol(doc, BuiltInCategory.OST_Furniture, "Стул", "1")) { Location = new LocationPoint(XYZ.Zero) };
        // The tag is made inside a started and committed transaction, so the first door is already
        // tagged when TagView runs.
        using (var t = new Transaction(doc, "tag"))
        {
            t.Start();
            IndependentTag.Create(doc, plan.Id, new Reference(tagged), false, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, XYZ.Zero);
            t.Commit();
        }
        // The Doors entry counts both doors, tagged or not.
        var cats = AnnotateTools.Categories(doc, plan);
        Assert.Equal(2, cats.Single(c => c.Bic == BuiltInCategory.OST_Doors).Count);

        // Only Doors are asked for, so the chair is skipped and the tagged door is reported as
        // already having a tag.
        string report = AnnotateTools.TagView(doc, plan, new[] { BuiltInCategory.OST_Doors }, true);

        Assert.Equal("Поставлено марок: 1. Уже были с маркой: 1.", report);
        // The new tag is the last in the document; it must point only at the free door and carry a
        // leader.
        IndependentTag tag = All<IndependentTag>(doc).Last();
        Assert.Equal(free.Id, tag.GetTaggedLocalElementIds().Single());
        Assert.True(tag.HasLeader);
    }

    /// <summary>
    /// A source project: sheet А-01 «План» with a title block, a legend viewport and a text note, a
    /// second sheet «Разрез» with the same frame, and three text note types, two of which share a
    /// prefix.
    /// </summary>
    static Document Source()
    {
        var src = new Document("Старый проект");
        var frame = Symbol(src, BuiltInCategory.OST_TitleBlocks, "Штамп бюро", "А3");
        ViewSheet plan = ViewSheet.Create(src, frame.Id);
        plan.SheetNumber = "А-01"; plan.Name = "План";
        ViewSheet.Create(src, frame.Id).Name = "Разрез";
        var legend = new View(src, ViewType.Legend) { Name = "Условные обозначения" };
        Viewport.Create(src, plan.Id, legend.Id, new XYZ(1, 1, 0));
        var text = new TextNoteType(src) { Name = "PRIVAVEX 2.5" };
        new TextNoteType(src) { Name = "PRIVAVEX 5" };
        new TextNoteType(src) { Name = "Arial 3" };
        TextNote.Create(src, plan.Id, new XYZ(2, 2, 0), "Примечание", text.Id);
        return src;
    }

    [Fact]
    public void TransferBringsFilteredSheetsWithTheirContentAndKeepsExistingTextTypes()
    {
        Document src = Source(), dst = new Document("Новый проект");
        new TextNoteType(dst) { Name = "PRIVAVEX 2.5" };

        // The lower-case filter «план» picks the sheet «План» and leaves «Разрез» behind, as the
        // single moved sheet shows.
        string sheets = TransferTools.Transfer(src, dst, TransferKind.Sheets, "план");
        // The prefix filter picks two types; dst already has one, so the report counts 1 moved and
        // 1 present, and the third type is not brought.
        string texts = TransferTools.Transfer(src, dst, TransferKind.TextTypes, "privavex");

        Assert.Contains("Листы: перенесено 1.", sheets);
        // The moved sheet keeps its number and name and brings its title block, note and legend
        // viewport with it.
        ViewSheet sheet = Assert.Single(All<ViewSheet>(dst));
        Assert.Equal(("А-01", "План"), (sheet.SheetNumber, sheet.Name));
        Assert.Single(All<FamilyInstance>(dst), b => b.OwnerViewId == sheet.Id && b.Symbol?.FamilyName == "Штамп бюро");
        Assert.Equal("Примечание", Assert.Single(All<TextNote>(dst)).Text);
        Viewport vp = Assert.Single(All<Viewport>(dst));
        Assert.Equal("Условные обозначения", dst.GetElement(vp.ViewId).Name);
        Assert.Contains("Типы текста и размеров: перенесено 1, уже были 1.", texts);
        // dst ends with exactly the two prefixed types, the existing 2.5 one not duplicated.
        Assert.Equal(new[] { "PRIVAVEX 2.5", "PRIVAVEX 5" }, All<TextNoteType>(dst).Select(t => t.Name).OrderBy(n => n));
    }

    [Fact]
    public void TransferReportsWhenNothingMatches()
    {
        Document src = Source(), dst = new Document("Новый проект");
        // Two kinds are combined as flags; nothing is named with «фасад», so the report names the
        // source document and the filter, and no sheet is created.
        string report = TransferTools.Transfer(src, dst, TransferKind.Filters | TransferKind.Sheets, "фасад");
        Assert.Equal("Переносить нечего: в «Старый проект» нет отмеченного с «фасад» в имени.", report);
        Assert.Empty(All<ViewSheet>(dst));
    }
}
