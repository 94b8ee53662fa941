/*
 * Exercises the presentation features on a shared small model. Each test calls a feature's entry
 * function on the model's document, then checks the names, counts, text and files that the
 * function produced. PresentationTests gets a fresh PresentationModel for every test method,
 * because xUnit constructs the class per test, and disposes it afterwards. PresentationRuleTests
 * checks the lower-level rules directly: room graph hops, laser polygon geometry and the QR codec.
 * It builds its own model or uses plain values. Files written to disk are deleted inside the test
 * once the checks are done.
 */
using Autodesk.Revit.DB;
using PelvaLix.Presentation;
using PelvaLix.Presentation.PodCore;
using PelvaLix.Presentation.PodUi;
using Xunit;
using static PelvaLix.Tests.PresentationModel;

namespace PelvaLix.Tests;

/// <summary>Each «Подача» feature through the function its dialog button calls, on the small flat.</summary>
public class PresentationTests : IDisposable
{
    /// <summary>
    /// Created per test, so views and sheets that one feature adds never leak into another test's
    /// counts or names.
    /// </summary>
    readonly PresentationModel m = new();
    /// <summary>
    /// xUnit calls Dispose after each test method, releasing what the model set up for that test.
    /// </summary>
    public void Dispose() => m.Dispose();

    /// <summary>
    /// Collects the text of every TextNote owned by the given view, so a test can check the labels
    /// that a feature put on a particular sheet or diagram.
    /// </summary>
    static string[] Texts(PresentationModel m, View v) =>
        m.All<TextNote>().Where(t => t.OwnerViewId == v.Id).Select(t => t.Text).ToArray();

    [Fact]
    public void BoardPutsPlanAxoAndExplicationOnAnA2SheetWithoutTheA1Frame()
    {
        // The items come from Candidates, so the board is built from whatever the feature itself
        // judges eligible in the model rather than from a hand-picked list.
        var r = BoardFeature.Build(m.Doc, new BoardOptions { Items = BoardFeature.Candidates(m.Doc), Format = "A2", Title = "Дом у реки" });

        Assert.Equal(("П-01", "Подача · Планшет A2"), (r.Sheet.SheetNumber, r.Sheet.Name));
        Assert.Contains(m.All<ViewPlan>(), v => v.Name == "Подача · План · Этаж 1");
        Assert.Contains(m.All<View3D>(), v => v.Name == "Подача · Аксонометрия");
        Assert.Contains(m.All<ViewDrafting>(), v => v.Name == "Подача · Экспликация помещений");
        // The skipped list is the failure message, so a board with fewer than three views reports
        // why the others were left out.
        Assert.True(r.Views >= 3, string.Join("; ", r.Skipped));
        // The only frame is the board's own 594 mm one: no line reaches the A1 width of 841 mm.
        var frame = m.All<DetailCurve>().Where(c => c.OwnerViewId == r.Sheet.Id).SelectMany(c => new[] { c.GeometryCurve.GetEndPoint(0), c.GeometryCurve.GetEndPoint(1) });
        // Both endpoints of every detail curve on the sheet are tested against M(0.841), with a
        // 1e-6 tolerance for rounding.
        Assert.DoesNotContain(frame, p => Math.Abs(p.X - M(0.841)) < 1e-6);
    }

    [Fact]
    public void CriticScoresTheSheetAndNamesWhatIsMissing()
    {
        // The model's prepared sheet is checked as it stands. InRange is inclusive, so only a
        // score of 0 or 100 or beyond fails the first assertion.
        var r = CriticFeature.CheckSheet(m.Doc, m.Sheet);

        Assert.InRange(r.Score, 1, 99);
        // The prepared sheet carries no north sign, so the critic has to list the issue under
        // exactly this title.
        Assert.Contains(r.Issues, i => i.Title == "Нет знака севера");
        // Save returns the path of the report it wrote; the test only requires that the file
        // exists there.
        Assert.True(File.Exists(CriticFeature.Save(m.Doc, r)));
    }

    [Fact]
    public void BubblesDrawsTheZoningAndGradientDiagramsOnASheet()
    {
        // Only the level is given; the feature finds the rooms and the doors between them by
        // itself.
        var r = BubblesFeature.Make(m.Doc, new BubblesOptions { LevelId = m.Level.Id });

        // Three rooms joined by two door links, with the hall picked as the entrance and every
        // room reachable from it.
        Assert.Equal((3, 2, "Прихожая", 0), (r.Rooms, r.DoorLinks, r.Entrance, r.Unreached));
        Assert.Equal(("Подача · Схема зонирования", "Подача · Публичное → приватное"), (r.Main.Name, r.Gradient.Name));
        // Both diagrams are placed on one shared sheet, which is why exactly two viewports are
        // expected.
        Assert.Equal(("Подача · Схемы", 2), (r.Sheet.Name, r.Viewports));
        Assert.Contains(Texts(m, r.Main), t => t.Contains("Спальня"));
    }

    [Fact]
    public void FlowsDrawsRoutesFromTheEntranceOnCroppedPlanCopies()
    {
        // Only the source plan is passed; the routes start from the entrance the feature finds on
        // it.
        var r = FlowsFeature.Make(m.Doc, new FlowsOptions { PlanId = m.Plan.Id });

        // Two routes leave the entrance, and the longest one, which ends in the bedroom, measures
        // between 6.5 and 7.5.
        Assert.Equal((2, "Спальня"), (r.Routes, r.Longest));
        Assert.InRange(r.LongestM, 6.5, 7.5);
        // The new sheet takes the name first, so the plan copy is numbered on.
        Assert.Equal(("Подача · Потоки 2", "Подача · План приватности", "Подача · Потоки"), (r.Flows.Name, r.Privacy.Name, r.Sheet.Name));
        // The flows view is a working copy with its crop box switched on, so the routes are shown
        // cropped to the flat.
        Assert.True(r.Flows.CropBoxActive);
        Assert.True(r.Elements > 0);
    }

    [Fact]
    public void FormStepsCapturesFramesAndBuildsTheStepSheet()
    {
        // Two captures in a row must give two different existing files, so the second frame never
        // overwrites the first.
        string a = SeriesFormSteps.Capture(m.Doc), b = SeriesFormSteps.Capture(m.Doc);
        try
        {
            Assert.True(File.Exists(a) && File.Exists(b) && a != b);
            // Frame paths and captions are paired by position: the first caption belongs to the
            // first capture.
            var sheet = SeriesFormSteps.BuildSheet(m.Doc, new[] { a, b }, new[] { "исходный объём", "итог" });
            Assert.Equal("Подача · Шаги формообразования", sheet.Name);
            // One image instance per frame is expected on the new sheet, counted by owner view.
            Assert.Equal(2, m.All<ImageInstance>().Count(i => i.OwnerViewId == sheet.Id));
        }
        finally { Directory.Delete(SeriesFormSteps.Folder(m.Doc), true); }
    }

    [Fact]
    public void StoryboardWalksFromTheEntranceThroughTheDoorsWithACameraPerRoom()
    {
        // Route walks from the entrance through the doors. Each stop carries its room and a
        // caption naming the room it was reached from.
        var stops = SeriesStoryboard.Route(m.Doc, 6);
        Assert.Equal(new[] { "Прихожая", "Гостиная", "Спальня" }, stops.Select(s => s.Room.Name));
        // The second stop's caption names the previous room and the room's area, written with a
        // comma decimal separator, as in 24,0 м².
        Assert.Equal("из «Прихожая» · 24,0 м²", stops[1].Caption);

        // One perspective camera per stop; the out value is discarded here.
        var views = SeriesStoryboard.MakeCameras(m.Doc, stops, DisplayStyle.Realistic, out _);
        Assert.Equal(3, views.Count);
        Assert.StartsWith("Подача · Кадр 01", views[0].Name);
        Assert.All(views, v => Assert.True(v.IsPerspective));
    }

    [Fact]
    public void LaserCutsEveryWallAndWritesTheFiles()
    {
        // With floors turned off, the six walls of the flat each give one part of kind Стена.
        var job = LaserCore.Build(m.Doc, new LaserOptions { Floors = false });
        Assert.Equal(6, job.Parts.Count(p => p.Kind == "Стена"));
        // Part codes are numbered from С-01 in the order the parts are listed.
        Assert.Equal("С-01", job.Parts[0].Code);

        // Write returns the output folder; its last two segments come from the job's purpose and
        // its scale and thickness.
        string folder = LaserCore.Write(m.Doc, job);
        Assert.EndsWith(Path.Combine("Макет для лазера", "М 1-100, 2 мм"), folder);
        // Exactly one DXF for sheet 01 must exist, and its text must contain CUT.
        Assert.Contains("CUT", File.ReadAllText(Directory.GetFiles(folder, "Лист 01*.dxf").Single()));
        Assert.Single(Directory.GetFiles(folder, "Лист 01*.svg"));
        // The parts list names С-06, the code of the sixth wall part.
        Assert.Contains("С-06", File.ReadAllText(Path.Combine(folder, "Детали.txt")));
    }

    [Fact]
    public void SlideshowExportsOneSlidePerViewAndReusesTheCache()
    {
        // Slides go into a subfolder of the model's own folder, created first so the export has
        // somewhere to write.
        var folder = Path.Combine(m.Folder, "slides");
        Directory.CreateDirectory(folder);
        var cache = new Dictionary<string, string>();
        var fails = new List<string>();
        var views = new View[] { m.Sheet, m.Plan };

        // The slides come back in the order the views were given, each with a kind matching its
        // view and a file that exists.
        var slides = SlideshowFeature.ExportSlides(m.Doc, views, folder, 2400, null, fails, cache);
        Assert.Equal(new[] { "Лист", "План" }, slides.Select(s => s.Kind));
        Assert.All(slides, s => Assert.True(File.Exists(s.Path)));

        // The second run reuses the same cache with the views reversed. The first slide's file
        // name still starts with 01, and no failure is added to the shared list.
        var again = SlideshowFeature.ExportSlides(m.Doc, views.Reverse().ToList(), folder, 2400, null, fails, cache);
        Assert.StartsWith("01", Path.GetFileName(again[0].Path));
        Assert.Empty(fails);
    }

    [Fact]
    public void CollageKeepsACroppedWorkingCopyOfTheView()
    {
        // No layers asked: the layer images themselves are WPF work that can't run here.
        var r = CollageCore.Export(m.Doc, m.View3D, new CollageOptions { Keys = new HashSet<string>(), KeepView = true });

        // The stand-in has no undo, so the rolled-back first copy still holds the bare name.
        Assert.StartsWith("Подача · Коллаж · 3D", r.KeptView);
        // ViewNamed looks the kept copy up by the name the export reported.
        var kept = m.ViewNamed(r.KeptView);
        // The kept copy is cropped, with the crop border hidden so the edge does not show in the
        // collage.
        Assert.True(kept.CropBoxActive && !kept.CropBoxVisible);
        Assert.Empty(r.Problems);
    }

    [Fact]
    public void MoodboardReportsThePaletteAndWhichPicksAreAlreadyInTheProject()
    {
        // A material with the first pick's name is created first, so that pick counts as already
        // in the project rather than as loaded.
        new Material(m.Doc) { Name = "Дуб натуральный" };
        // The swatches are 170,120,70 and 240,240,235, which the report prints as #AA7846 and
        // #F0F0EB.
        var pal = new List<PodSwatch> { new() { R = 170, G = 120, B = 70, Share = 0.6 }, new() { R = 240, G = 240, B = 235, Share = 0.4 } };
        var picks = new List<List<PodMat>> { new() { new() { Name = "Дуб натуральный" } }, new() { new() { Name = "Мел" } } };

        // No sheet is requested, so the out sheet stays null and only the text report is checked.
        string report = MoodboardFeature.Core(m.Ui, m.Doc, "ref.png", pal, picks, false, false, out var sheet);

        Assert.Null(sheet);
        // Carriage returns are stripped, so the comparison does not depend on the platform's line
        // endings.
        Assert.Equal("Палитра: #AA7846  #F0F0EB.\nМатериалы: загружено 0, уже были в проекте 1.\nНе загрузились: Мел.", report.Replace("\r", ""));
    }

    [Fact]
    public void ClientQrPlacesTheCodeOnTheSheetAndBuildsACover()
    {
        // Sheets uses a collection initializer, which adds the model's sheet to the request's
        // existing list.
        string summary = ClientQrFeature.Core(m.Doc, new QrRequest { Url = "https://tour.example/дом", Sheets = { m.Sheet }, Cover = true }, out var made);

        // The only view made is the cover, under this exact name.
        Assert.Equal("Подача · QR для клиента", Assert.Single(made).Name);
        // Exactly one image lands on the target sheet: the QR code itself.
        Assert.Single(m.All<ImageInstance>(), i => i.OwnerViewId == m.Sheet.Id);
        Assert.Contains("Сканируйте: 3D-тур", Texts(m, m.Sheet));
        // The summary only has to be non-blank; its wording is not pinned.
        Assert.False(string.IsNullOrWhiteSpace(summary));
    }
}

/// <summary>The rules the features rest on: the room graph, laser geometry and the QR codec.</summary>
public class PresentationRuleTests
{
    [Fact]
    public void RoomGraphFindsTheEntranceZonesAndHops()
    {
        // The using declaration disposes the model when the test method ends.
        using var m = new PresentationModel();
        // A storage room far from the flat, with a closed 2×2 square boundary built from M values
        // 20..22, and no door to any other room.
        var loose = new Autodesk.Revit.DB.Architecture.Room(m.Doc) { Name = "Кладовая", Number = "4", LevelId = m.Level.Id, Location = new LocationPoint(new XYZ(M(21), 1, 0)) };
        loose.SetBoundary(new[] { (IList<BoundarySegment>)new[] { (0, 0, 2, 0), (2, 0, 2, 2), (2, 2, 0, 2), (0, 2, 0, 0) }
            .Select(s => new BoundarySegment(Line.CreateBound(new XYZ(M(20 + s.Item1), M(s.Item2), 0), new XYZ(M(20 + s.Item3), M(s.Item4), 0)), null)).ToList() });

        // The graph is built from the rooms on the model's level, including the added storage
        // room.
        var g = DiaGraph.Build(m.Doc, m.Level, true);
        // AutoEntrance returns the node index of the entrance; Solve then counts door hops out
        // from that index.
        int e = g.AutoEntrance();
        g.Solve(e);

        Assert.Equal("Прихожая", g.Nodes[e].Name);
        // Hops are listed per node: 0 for the entrance, 1 and 2 for the rooms behind it, and -1
        // for the storage room that no door reaches.
        Assert.Equal(new[] { 0, 1, 2, -1 }, g.Hops);
        Assert.Equal(1, g.Unreached);
        // Classify puts the hall and the bedroom in different zones but the bedroom and the
        // nursery in the same one.
        Assert.NotEqual(DiaGraph.Classify("Прихожая"), DiaGraph.Classify("Спальня"));
        Assert.Equal(DiaGraph.Classify("Спальня"), DiaGraph.Classify("Детская"));
    }

    [Fact]
    public void LaserGeometryHullsClipsAndCutsOddFingers()
    {
        // A 40 × 30 rectangle, used as a square outline for all the geometry checks below.
        var sq = new List<LaserPt> { new(0, 0), new(40, 0), new(40, 30), new(0, 30) };
        // The added point (20, 15) lies inside the rectangle, so the hull keeps only the four
        // corners.
        Assert.Equal(4, LaserGeo.Hull(sq.Append(new LaserPt(20, 15)).ToList()).Count);
        // Clipping below y = 15 leaves 40 × 15 = 600. Abs makes the check independent of the
        // polygon's winding sign.
        Assert.Equal(600, Math.Abs(LaserGeo.Area(LaserGeo.ClipBelow(sq, 15))), 6);

        var ranges = new List<(double a, double b)>();
        // The ranges list receives the along-edge extent of each finger the call cuts.
        var cut = LaserGeo.Fingers(sq, false, 2, true, ranges);
        // 30 mm at about 8 mm a finger: 5 slots (odd, so both ends stay flat), 2 of them fingers.
        Assert.Equal(new[] { (6.0, 12.0), (18.0, 24.0) }, ranges.Select(r => (Math.Round(r.a, 6), Math.Round(r.b, 6))));
        // The fingers on the edge at x = 40 reach x = 42, 2 beyond the original outline.
        Assert.Equal(42, cut.Max(p => p.X), 6);
        // An edge too short for three fingers keeps its outline.
        var strip = new List<LaserPt> { new(0, 0), new(40, 0), new(40, 2), new(0, 2) };
        // Same means the call returns the very list it was given, with no copy and no change.
        Assert.Same(strip, LaserGeo.Fingers(strip, false, 2, true));

        LaserPt a = new(-10, 5), b = new(50, 5);
        // The segment from x = -10 to 50 at y = 5 crosses the 0..40 × 0..30 box. The call reports
        // it as visible and trims both ends in place through the refs.
        Assert.True(LaserGeo.ClipSeg(ref a, ref b, 0, 0, 40, 30));
        // After trimming, the ends sit exactly on the box's left and right sides.
        Assert.Equal((0.0, 40.0), (a.X, b.X));
    }

    [Fact]
    public void QrEncodesReadsBackAndSavesWithAQuietZone()
    {
        const string url = "https://tour.example/дом?вид=1";
        var q = PodQr.Encode(url);
        // A QR symbol has 17 + 4 × version modules per side; version 1, for example, gives 21.
        Assert.Equal(17 + 4 * q.Version, q.Size);
        // Verify returns null when the code reads back as the given text, and something non-null
        // when it does not match.
        Assert.Null(PodQr.Verify(q, url));
        Assert.NotNull(PodQr.Verify(q, url + "x"));

        // A GUID-named folder under the temp path keeps parallel runs from sharing the PNG.
        string png = Path.Combine(Path.GetTempPath(), "pelvalix-qr-" + Guid.NewGuid().ToString("N"), "qr.png");
        QrImage.Save(q, png);
        // A 4-module quiet zone on each side adds 8 modules, and each module is 16 pixels. Version
        // 1, for example, gives (21 + 8) × 16 = 464 pixels a side.
        Assert.Equal(((q.Size + 8) * 16, (q.Size + 8) * 16), PodGif.PngSize(png));
        // The whole GUID folder is removed, not just the PNG.
        Directory.Delete(Path.GetDirectoryName(png), true);
    }
}
