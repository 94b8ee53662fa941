/*
 * Tests the room tools on a small model. Each test gets a new instance, and with it a document
 * holding a level, a plan on that level, an elevation view family type and a 0.1 ft finish wall
 * type. Rect makes a rectangular room whose four sides are walls, optionally with the top side as
 * a separation line, and sets that loop as the room's boundary. Placed only positions a room
 * point, with no boundary. The tests call RoomTools and compare its report strings and the walls,
 * views and schedule it creates.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using PelvaLix.Tools;
using Xunit;

namespace PelvaLix.Tests;

/// <summary>The «Помещения» tools on a stand-in model: a level with its plan, rectangular rooms walled on every side.</summary>
public class RoomToolsTests
{
    /// <summary>
    /// A fresh document per test, since xUnit constructs the class again for each test method.
    /// </summary>
    readonly Document _doc = new();
    readonly Level _level;
    readonly WallType _finish;

    public RoomToolsTests()
    {
        _level = new Level(_doc) { Name = "Этаж 1" };
        new ViewPlan(_doc) { GenLevel = _level };
        new ViewFamilyType(_doc, ViewFamily.Elevation);
        // Width 0.1 ft, so a finish centreline sits 0.05 ft inside the room.
        _finish = new WallType(_doc) { Name = "Отделка 20", Width = 0.1 };
    }

    // A room x0..x1 × y0..y1 (feet) bounded counterclockwise by four walls, or by a separation line where asked.
    Room Rect(string number, string name, double x0, double y0, double x1, double y1, bool lineOnTop = false)
    {
        // Corners in counterclockwise order, starting at (x0, y0).
        var c = new[] { new XYZ(x0, y0, 0), new XYZ(x1, y0, 0), new XYZ(x1, y1, 0), new XYZ(x0, y1, 0) };
        var loop = new List<BoundarySegment>();
        for (int i = 0; i < 4; i++)
        {
            var line = Line.CreateBound(c[i], c[(i + 1) % 4]);
            // With lineOnTop, segment 2 (the top side from (x1, y1) to (x0, y1)) gets the invalid
            // id as a separation line; every other side gets a new wall on the level.
            var id = lineOnTop && i == 2 ? ElementId.InvalidElementId : new Wall(_doc) { Location = new LocationCurve(line), LevelId = _level.Id }.Id;
            loop.Add(new BoundarySegment(line, id));
        }
        // The room's point is the rectangle's centre.
        var room = Placed(number, name, (x0 + x1) / 2, (y0 + y1) / 2);
        room.SetBoundary(new List<IList<BoundarySegment>> { loop });
        return room;
    }

    Room Placed(string number, string name, double x, double y)
    {
        return new Room(_doc) { Number = number, Name = name, LevelId = _level.Id, Location = new LocationPoint(new XYZ(x, y, 0)) };
    }

    /// <summary>
    /// Finish walls are the ones created with the finish type; structural walls from Rect have no
    /// type and are excluded.
    /// </summary>
    List<Wall> Finishes() => _doc.Elements.OfType<Wall>().Where(w => w.TypeId == _finish.Id).ToList();

    [Fact]
    public void WallFinishLinesEachWallInsideTheRoomAndSkipsSeparationLines()
    {
        // A 10 × 8 kitchen whose top side is a separation line, so only three sides have walls.
        var room = Rect("101", "Кухня", 0, 0, 10, 8, lineOnTop: true);

        // One finish per wall: 3, with the separation line skipped.
        Assert.Equal("Создано стен отделки: 3.", RoomTools.MakeWallFinish(_doc, new[] { room }, _finish.Id));

        var lines = Finishes().Select(w => (Line)((LocationCurve)w.Location).Curve).ToList();
        Assert.Equal(3, lines.Count);
        // The centreline lies half the finish's width inside the room, along the whole wall.
        Assert.True(lines[0].GetEndPoint(0).IsAlmostEqualTo(new XYZ(0, 0.05, 0)) && lines[0].GetEndPoint(1).IsAlmostEqualTo(new XYZ(10, 0.05, 0)));
        // The east wall at x = 10 moves in to x = 9.95.
        Assert.True(lines[1].GetEndPoint(0).IsAlmostEqualTo(new XYZ(9.95, 0, 0)));
        // The west wall, starting at (0, 8), moves in to x = 0.05; the top side has no finish.
        Assert.True(lines[2].GetEndPoint(0).IsAlmostEqualTo(new XYZ(0.05, 8, 0)));
        // Finishes are set not to bound rooms, so adding them leaves the room's area unchanged.
        Assert.All(Finishes(), w => Assert.Equal(0, w.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING).AsInteger()));
    }

    [Fact]
    public void WallFinishRefusesWithoutRoomsOrWallType()
    {
        var room = Rect("101", "Кухня", 0, 0, 10, 8);
        // An empty room list is refused with NoRooms, and an invalid type with NoWallType.
        Assert.Equal(RoomTools.NoRooms, RoomTools.MakeWallFinish(_doc, new Room[0], _finish.Id));
        Assert.Equal(RoomTools.NoWallType, RoomTools.MakeWallFinish(_doc, new[] { room }, ElementId.InvalidElementId));
        // Neither refusal creates any wall.
        Assert.Empty(Finishes());
    }

    [Fact]
    public void RoomElevationsMakeOneViewPerWallFacingItFromInside()
    {
        var room = Rect("101", "Кухня", 0, 0, 10, 8);

        // A room with four walls gives four elevations, numbered 1 to 4 after the room's number
        // and name.
        Assert.Equal("Создано развёрток: 4.", RoomTools.MakeElevations(_doc, new[] { room }));

        var views = _doc.Elements.OfType<ViewSection>().Where(v => v.ViewType == ViewType.Elevation).ToList();
        Assert.Equal(new[] { "101 Кухня — развёртка 1", "101 Кухня — развёртка 2", "101 Кухня — развёртка 3", "101 Кухня — развёртка 4" },
            views.Select(v => v.Name));
        // Towards the viewer = into the room: south wall → +Y, east wall → −X.
        Assert.True(views[0].ViewDirection.IsAlmostEqualTo(XYZ.BasisY, 1e-6));
        Assert.True(views[1].ViewDirection.IsAlmostEqualTo(-XYZ.BasisX, 1e-6));
        var crop = views[1].CropBox;
        // The crop spans the wall's length (8 ft for the east wall) and the room's unbounded
        // height.
        Assert.Equal(8, crop.Max.X - crop.Min.X, 6);
        Assert.Equal(room.UnboundedHeight, crop.Max.Y - crop.Min.Y, 6);
        Assert.Equal(RoomTools.NoRooms, RoomTools.MakeElevations(_doc, new Room[0]));
    }

    [Fact]
    public void FinishScheduleListsRoomsWithFloorWallAndCeilingFinishByNumber()
    {
        // Without rooms there is no schedule; the out value stays null.
        Assert.Equal(RoomTools.NoRoomsInProject, RoomTools.MakeFinishSchedule(_doc, out var none));
        Assert.Null(none);
        // Room 102 is created before 101, so the number sort is what puts 101 first.
        foreach (var (n, floor) in new[] { ("102", "Ламинат"), ("101", "Плитка") })
        {
            var r = Rect(n, "Комната " + n, 0, 0, 10, 8);
            r.AddParameter(BuiltInParameter.ROOM_FINISH_FLOOR, StorageType.String, floor);
            r.AddParameter(BuiltInParameter.ROOM_FINISH_WALL, StorageType.String, "Краска");
            r.AddParameter(BuiltInParameter.ROOM_FINISH_CEILING, StorageType.String, "Побелка");
        }

        RoomTools.MakeFinishSchedule(_doc, out var schedule);

        Assert.Equal("Ведомость отделки помещений", schedule.Name);
        // Joins the five columns of one body row; rows 1 and 2 hold the rooms.
        string Row(int r) => string.Join("|", Enumerable.Range(0, 5).Select(c => schedule.GetCellText(SectionType.Body, r, c)));
        Assert.Equal("101|Комната 101|Плитка|Краска|Побелка", Row(1));
        Assert.Equal("102|Комната 102|Ламинат|Краска|Побелка", Row(2));
    }

    [Fact]
    public void NumberRoomsNumbersInReadingOrderAndRefusesANumberHeldElsewhere()
    {
        var bottom = Placed("1", "Ванная", 1, 0);
        var right = Placed("2", "Спальня", 20, 10);
        // Rows are compared by Y: 10.5 and 10 count as one row, and 0 forms a lower row.
        var left = Placed("3", "Гостиная", 1, 10.5);   // less than a metre higher: the same row

        // The top row is numbered left to right, then the lower row, stepping by 2 from 1: П-1,
        // П-3, П-5.
        Assert.Equal("Перенумеровано помещений: 3 (П-1 … П-5).", RoomTools.Renumber(_doc, new[] { bottom, right, left }, "П-", 1, 2));
        Assert.Equal(new[] { "П-1", "П-3", "П-5" }, new[] { left.Number, right.Number, bottom.Number });

        Placed("П-7", "Кладовая", 40, 0);
        // П-7 already belongs to another room, so the whole renumbering is refused and left keeps
        // П-1.
        Assert.Equal("Номер «П-7» уже занят другим помещением.", RoomTools.Renumber(_doc, new[] { left, right }, "П-", 7, 2));
        Assert.Equal("П-1", left.Number);
        // An empty list is refused with NoRooms whatever the prefix and numbers.
        Assert.Equal(RoomTools.NoRooms, RoomTools.Renumber(_doc, new Room[0], "", 1, 1));
    }

    [Fact]
    public void CheckRoomsReportsUnplacedUnenclosedRedundantAndUnnamedRooms()
    {
        // An empty project has its own message, before any room check.
        Assert.Equal(RoomTools.NoRoomsInProject, RoomTools.Check(_doc));
        Rect("101", "Кухня", 0, 0, 10, 8);
        // A walled, named and numbered room gives no errors.
        Assert.EndsWith("Ошибок не найдено.", RoomTools.Check(_doc));
        // No location makes this room unplaced.
        new Room(_doc) { Number = "102", Name = "Склад", LevelId = _level.Id };
        // A point far from any walls makes this room unenclosed.
        Placed("103", "Коридор", 30, 30);
        // A point inside the kitchen makes this room redundant.
        Placed("104", "Холл", 5, 4);
        // A walled room with an empty name is listed by its number only.
        Rect("105", "", 20, 0, 25, 5);

        var lines = RoomTools.Check(_doc).Split('\n');

        Assert.Equal(new[] { "Помещений в проекте: 5.", "Не размещены: 1 — 102 Склад", "Не окружены: 1 — 103 Коридор",
            "Избыточные: 1 — 104 Холл", "Без имени или номера: 1 — 105" }, lines);
    }
}
