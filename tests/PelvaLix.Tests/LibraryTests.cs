/*
 * Tests for the library tools. They cover loading library materials and families into a project,
 * painting faces with a library material, building profile families and placing them as wall
 * sweeps, style tags, premium profile hiding and material tone, plus installing and restoring
 * keyboard shortcuts and embedded fill patterns. LibraryFolder writes the library files on disk
 * once for the LibraryTests class, and Project registers prepared documents under those file paths
 * so the tools read in-memory content for each path. HotkeyAndPatternTests uses no library folder
 * and is outside that collection.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using PelvaLix.Tools;
using Xunit;

namespace PelvaLix.Tests;

/// <summary>Lays the PRIVAVEX library in LibraryTool.Root (a materials file and one door family) and removes it after.</summary>
public sealed class LibraryFolder : IDisposable
{
    /// <summary>
    /// Null when LibraryTool.Root existed beforehand; Dispose then leaves the folders and the two
    /// files in place.
    /// </summary>
    readonly string _made;
    public readonly string Materials = Path.Combine(LibraryTool.Root, LibraryTool.MaterialsFile);
    /// <summary>
    /// The door family sits two folders below Root; the load test expects the folder «01 Двери» to
    /// give the group «Двери».
    /// </summary>
    public readonly string Door = Path.Combine(LibraryTool.Root, "Семейства", "01 Двери", "NY Дверь гладкая.rfa");

    public LibraryFolder()
    {
        // The topmost folder that this fixture creates is the one it removes.
        for (string d = LibraryTool.Root; d != null && !Directory.Exists(d); d = Path.GetDirectoryName(d)) _made = d;
        // One call creates Root and both family folders, so the materials file's folder exists as
        // well.
        Directory.CreateDirectory(Path.GetDirectoryName(Door));
        File.WriteAllText(Materials, "library");
        File.WriteAllText(Door, "family");
    }

    public void Dispose() { if (_made != null) Directory.Delete(_made, true); }
}

/// <summary>
/// Every test of the class receives the same LibraryFolder instance from the class fixture.
/// </summary>
[Collection("LibraryFolder")]
public class LibraryTests(LibraryFolder lib) : IClassFixture<LibraryFolder>
{
    /// <summary>A project open in a new application, with the library documents registered for their paths.</summary>
    (UIApplication Ui, Document Doc) Project()
    {
        var app = new Application();
        var doc = new Document("Проект");
        app.AddDocument(doc);
        // The library holds two materials; only the oak one has a category, and its red value 170
        // is what the load test checks.
        var library = new Document("PRIVAVEX Материалы");
        new Material(library) { Name = "NY WD-04 Дуб", Color = new Color(170, 120, 70), MaterialCategory = "Дерево" };
        new Material(library) { Name = "NY ST-01 Камень", Color = new Color(200, 200, 190) };
        app.RegisterDocument(lib.Materials, library);
        var door = new Document("NY Дверь гладкая", true);
        new FamilySymbol(door) { Name = "800×2100", Category = Category.GetCategory(door, BuiltInCategory.OST_Doors) };
        app.RegisterDocument(lib.Door, door);
        return (new UIApplication(app) { ActiveUIDocument = new UIDocument(doc) }, doc);
    }

    static T[] All<T>(Document doc) where T : Element => doc.Elements.OfType<T>().ToArray();

    /// <summary>
    /// Builds a wall along X from 0 to 10 ft with one planar face: a 10 by 9 ft rectangle in the
    /// plane y = 0, its corners joined in order and closed back to the first through the modulo
    /// index.
    /// </summary>
    static Wall WallWithFace(Document doc, out Face face)
    {
        var p = new[] { XYZ.Zero, new XYZ(10, 0, 0), new XYZ(10, 0, 9), new XYZ(0, 0, 9) };
        face = new PlanarFace(new[] { CurveLoop.Create(Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(p[i], p[(i + 1) % 4])).ToList()) });
        var wall = new Wall(doc) { Location = new LocationCurve(Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0))) };
        wall.Geometry = new GeometryElement(new[] { new Solid(new[] { face }) });
        return wall;
    }

    [Fact]
    public void LibraryLoadBringsMissingItemsLeavesPresentOnesAndPlacesFamilies()
    {
        var (ui, doc) = Project();
        // The project already owns the stone material, so of the three library items two are new.
        new Material(doc) { Name = "NY ST-01 Камень" };
        List<LibItem> items = LibraryTool.Materials(ui.Application);
        items.AddRange(LibraryTool.Families());
        // Materials come first, then families, in the order the two calls return them.
        Assert.Equal(new[] { "NY ST-01 Камень", "NY WD-04 Дуб", "NY Дверь гладкая" }, items.Select(i => i.Name));
        Assert.Equal("Двери", items[2].Group);
        // Queues one pick on the wall at x = 5, which the load is expected to use to place the
        // door family.
        ui.ActiveUIDocument.Selection.Picks.Enqueue(new Reference(WallWithFace(doc, out _), null, new XYZ(5, 0, 0)));

        string report = LibraryTools.Load(ui, new LibraryRequest { Items = items, PlaceFamilies = true });

        // 2 loaded (oak and door), 1 present (stone); the stone is not duplicated and the oak
        // colour comes from the library.
        Assert.Contains("Загружено в проект: 2, уже были в проекте: 1.", report);
        Assert.Single(All<Material>(doc), m => m.Name == "NY ST-01 Камень");
        Assert.Equal(170, All<Material>(doc).Single(m => m.Name == "NY WD-04 Дуб").Color.Red);
        Family door = Assert.Single(All<Family>(doc));
        Assert.Equal("NY Дверь гладкая", door.Name);
        // The single placed instance is of the loaded family's only type.
        Assert.Equal(door.GetFamilySymbolIds().Single(), Assert.Single(All<FamilyInstance>(doc)).GetTypeId());
    }

    [Fact]
    public void PaintCopiesTheLibraryMaterialAndPaintsEachPickedFaceAndRefusesAnUnknownOne()
    {
        var (ui, doc) = Project();
        Wall wall = WallWithFace(doc, out Face face);
        // The pick carries the face itself, so the paint is checked on that face of the wall.
        ui.ActiveUIDocument.Selection.Picks.Enqueue(new Reference(wall, face, new XYZ(5, 0, 4)));

        string done = PaintTool.Run(ui, new PaintRequest { Material = "NY WD-04 Дуб" });

        // The report drops the leading «NY » from the material name and counts faces and elements
        // separately.
        Assert.StartsWith("Покрашено «WD-04 Дуб»: граней 1 (элементов 1).", done);
        Assert.True(doc.IsPainted(wall.Id, face));
        // The material is copied from the library into the project as part of painting.
        Assert.Contains(All<Material>(doc), m => m.Name == "NY WD-04 Дуб");
        // A name found in neither the project nor the library yields a message string, not an
        // exception.
        Assert.Equal("Материал «NY XX-99» не найден ни в проекте, ни в библиотеке PRIVAVEX.",
            PaintTool.Run(ui, new PaintRequest { Material = "NY XX-99" }));
    }

    [Fact]
    public void ProfileTypesAreMadeFromARequestAndPlacedOnAWall()
    {
        var (ui, doc) = Project();
        Application app = ui.Application;
        // A fresh temp folder serves as the family template path; the finally block deletes it
        // with its files.
        app.FamilyTemplatePath = Directory.CreateTempSubdirectory("pelvalix-rft-").FullName;
        try
        {
            // Two template files exist, but only the plain profile template is registered as a
            // document, with one view «Опорный уровень».
            string rft = Path.Combine(app.FamilyTemplatePath, "Metric Profile.rft");
            File.WriteAllText(rft, "template");
            File.WriteAllText(Path.Combine(app.FamilyTemplatePath, "Metric Profile - Mullion.rft"), "template");
            var template = new Document("Metric Profile", true);
            new ViewPlan(template) { Name = "Опорный уровень" };
            app.RegisterDocument(rft, template);
            // A cornice type whose «Профиль» parameter starts empty; Build is expected to fill it
            // with the new profile type.
            var sweep = new ElementType(doc) { Name = "Карниз", Category = Category.GetCategory(doc, BuiltInCategory.OST_Cornices) };
            sweep.AddParameter("Профиль", StorageType.ElementId, ElementId.InvalidElementId);
            ProfileDef def = ProfileCatalog.All.First(d => d.Title == "Плинтус теневой 60×10");

            // One definition gives one family loaded and one type made, as the report states.
            List<ProfilePlacer.Set> sets = ProfileBuilder.Build(app, doc, new ProfilesRequest { Profiles = { def } }, out string report);

            Assert.Equal("Профили: загружено семейств 1, создано типов 1.", report);
            Family family = Assert.Single(All<Family>(doc));
            // The family name is a prefix plus the title, with «×» written as a plain «x».
            Assert.Equal("Privavex_Плинтус теневой 60x10", family.Name);
            // The type named after the title points its «Профиль» parameter at the family's only
            // symbol.
            ElementType type = All<ElementType>(doc).Single(t => t.Name == def.Title);
            Assert.Equal(family.GetFamilySymbolIds().Single(), type.LookupParameter("Профиль").AsElementId());
            var set = Assert.Single(sets);
            // The single set carries that type paired with false.
            Assert.Equal((type.Id, false), Assert.Single(set.Types));

            var problems = new List<string>();
            // Placing the set on the interior side of a fresh wall returns 1, matching the single
            // wall sweep of the new type; problems is collected but not checked.
            Assert.Equal(1, ProfilePlacer.Place(WallWithFace(doc, out _), set, WallSide.Interior, false, 0.5, problems));
            Assert.Equal(type.Id, Assert.Single(All<WallSweep>(doc)).GetTypeId());
        }
        finally { Directory.Delete(app.FamilyTemplatePath, true); }
    }

    [Fact]
    public void StylesTagLibraryFamiliesWithOrWithoutTheBrandPrefix()
    {
        // One name has the brand prefix and the other «NY»; both must get the style «Минимализм».
        var items = new List<LibItem> { new() { Kind = "Семейства", Name = "PRIVAVEX Дверь скрытая 900" }, new() { Kind = "Семейства", Name = "NY Дверь скрытая 800" } };
        StyleCatalog.Tag(items);
        Assert.All(items, i => Assert.Contains("Минимализм", i.Styles));
    }

    [Fact]
    public void PremiumProfileGroupsStayHiddenWhileTheLicenceRefuses()
    {
        // The full catalogue has premium groups while Available leaves them out; nothing in this
        // test grants a licence.
        Assert.Contains(ProfileCatalog.All, d => d.Group.StartsWith("Премиум"));
        Assert.DoesNotContain(ProfileCatalog.Available(), d => d.Group.StartsWith("Премиум"));
    }

    [Fact]
    public void MaterialToneTakesTheAppearanceColourAndCountsOnlyChanges()
    {
        var doc = new Document("Проект");
        var asset = new Asset("Краска");
        // The appearance asset stores the diffuse colour 200, 100, 50 under generic_diffuse.
        asset.Add(new AssetPropertyDoubleArray4d("generic_diffuse", new Color(200, 100, 50)));
        var painted = new Material(doc) { Name = "Краска", AppearanceAssetId = AppearanceAssetElement.Create(doc, "Краска", asset).Id };
        new Material(doc) { Name = "Без внешнего вида" };

        // Only the material with an appearance asset changes, so the count is 1; a second run
        // finds the colour already equal and returns 0.
        Assert.Equal(1, MaterialTone.Apply(doc, false));
        Assert.Equal((200, 100, 50), (painted.Color.Red, painted.Color.Green, painted.Color.Blue));
        Assert.Equal(0, MaterialTone.Apply(doc, false));
    }
}

public class HotkeyAndPatternTests
{
    [Fact]
    public void HotkeysInstallKeepsOneBackupOfTheUsersFileAndRestoreBringsItBack()
    {
        // A random version number gives the shortcuts folder a unique name, so the test works in a
        // folder of its own under the user's application data.
        var ui = new UIApplication(new Application { VersionNumber = "test-" + Guid.NewGuid().ToString("N") });
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Autodesk", "Revit", "Autodesk Revit " + ui.Application.VersionNumber);
        string file = Path.Combine(folder, "KeyboardShortcuts.xml");
        Directory.CreateDirectory(folder);
        try
        {
            // Plays the user's own file, whose content must survive as the backup.
            File.WriteAllText(file, "<Shortcuts user=\"1\"/>");
            // Installing twice still leaves one backup, and it holds the user's content, not the
            // file written by the first install.
            HotkeysTool.Install(ui);
            HotkeysTool.Install(ui);
            // The installed file binds the wall command to two shortcuts, W and Ц.
            Assert.Contains("CommandId=\"ID_OBJECTS_WALL\" Shortcuts=\"W#Ц\"", File.ReadAllText(file));
            Assert.Equal("<Shortcuts user=\"1\"/>", File.ReadAllText(Assert.Single(Directory.GetFiles(folder, "*PRIVAVEX*"))));

            // The first restore puts the user's file back and removes the backup; a second finds
            // nothing installed and says so.
            Assert.Equal("Прежние горячие клавиши возвращены. Перезапустите Revit.", HotkeysTool.Restore(ui));
            Assert.Equal("Горячие клавиши PRIVAVEX не установлены — менять нечего.", HotkeysTool.Restore(ui));
            Assert.Equal("<Shortcuts user=\"1\"/>", File.ReadAllText(file));
            Assert.Single(Directory.GetFiles(folder));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void EmbeddedPatternsParseAndOneIsAppliedToTheSelectedElements()
    {
        // The grid pattern parses to lines at 0° and 90°, and the brick pattern's second line has
        // gap 0.25.
        PatternDef grid = PatternLibrary.All().Single(p => p.Id == "PVX_GRID");
        Assert.Equal(new[] { 0.0, 90.0 }, grid.Lines.Select(l => l.Angle));
        Assert.Equal(0.25, PatternLibrary.All().Single(p => p.Id == "PVX_BRICK").Lines[1].Gap);

        var doc = new Document("Проект");
        // The override is read from the active view, so the plan is made active before the run.
        doc.ActiveView = new ViewPlan(doc) { Name = "План 1" };
        var element = new Wall(doc);
        var ui = new UIApplication(new Application()) { ActiveUIDocument = new UIDocument(doc) };
        // The selection holds the one wall, which Elements mode applies the pattern to.
        ui.ActiveUIDocument.Selection.SetElementIds(new[] { element.Id });

        string report = PatternTool.Run(ui, new PatternRequest { Pattern = grid, Mode = PatternMode.Elements, Foreground = new Color(0, 0, 0) });

        Assert.Equal("Узор «Сетка» назначен элементам в виде «План 1»: 1 (поверхность и разрез).", report);
        // The surface foreground pattern in the view's overrides for the wall must be the fill
        // pattern element the tool created.
        ElementId pattern = doc.ActiveView.GetElementOverrides(element.Id).SurfaceForegroundPatternId;
        Assert.Equal("Privavex - Сетка 300", doc.GetElement(pattern).Name);
    }
}
