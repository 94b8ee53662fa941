/*
 * Builds a small in-memory flat for the presentation tests, with helpers to find its sheets and
 * views by name. The constructor works in order: folder and project file on disk, application and
 * UI, then phase, level, view family types and styles, six walls, three rooms bounded by them,
 * three doors, and finally the plan, the 3D view and a sheet holding the plan. Sizes are given in
 * metres and turned into feet by M, and Dispose deletes the folder with everything written into
 * it.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace PelvaLix.Tests;

/// <summary>
/// A small flat for the presentation tests: one level, three rooms in a row (Прихожая 3×6 m,
/// Гостиная 4×6 m, Спальня 3×6 m) inside six 200 mm walls 3 m high, an entrance door and two
/// inner doors, a floor plan, a 3D view and a sheet with the plan on it.
/// </summary>
sealed class PresentationModel : IDisposable
{
    /// <summary>The project's folder: the results' files land in «Подача — Дом у реки» inside it.</summary>
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "pelvalix-pod-" + Guid.NewGuid().ToString("N"));
    public readonly Document Doc = new("Дом у реки");
    public readonly UIApplication Ui;
    public readonly Level Level;
    public readonly ViewPlan Plan;
    public readonly View3D View3D;
    public readonly ViewSheet Sheet;
    public readonly Room[] Rooms;

    /// <summary>
    /// Converts metres to the document's feet: M(3) = 3 / 0.3048 ≈ 9.8425.
    /// </summary>
    public static double M(double metres) => metres / 0.3048;

    public PresentationModel()
    {
        Directory.CreateDirectory(Folder);
        // The project gets a real path backed by an empty file, so it has a folder on disk.
        Doc.PathName = Path.Combine(Folder, "Дом у реки.rvt");
        File.WriteAllText(Doc.PathName, "");
        var app = new Application();
        app.AddDocument(Doc);
        Ui = new UIApplication(app) { ActiveUIDocument = new UIDocument(Doc) };
        new Phase(Doc) { Name = "Новая конструкция" };
        Level = new Level(Doc) { Name = "Этаж 1", Elevation = 0 };
        // One view family type per listed family, found again later by Type.
        foreach (var f in new[] { ViewFamily.FloorPlan, ViewFamily.ThreeDimensional, ViewFamily.Drafting, ViewFamily.Section })
            new ViewFamilyType(Doc, f) { Name = f.ToString() };
        new TextNoteType(Doc) { Name = "2.5 мм" };
        new FilledRegionType(Doc) { Name = "Сплошная" };
        new FillPatternElement(Doc, new FillPattern("<Сплошная заливка>", FillPatternTarget.Drafting, FillPatternHostOrientation.ToView));
        var wallType = new WallType(Doc) { Name = "Стена 200", Width = M(0.2) };

        Wall Wall(double x0, double y0, double x1, double y1)
        {
            var w = Autodesk.Revit.DB.Wall.Create(Doc, Line.CreateBound(new XYZ(M(x0), M(y0), 0), new XYZ(M(x1), M(y1), 0)), wallType.Id, Level.Id, M(3), 0, false, false);
            // Each wall also gets a box solid 0.2 m wide and 3 m high around its axis.
            w.Geometry = new GeometryElement(new[] { Box(new XYZ(M(x0), M(y0), 0), new XYZ(M(x1), M(y1), 0), M(0.2), M(3)) });
            return w;
        }
        // The outer walls go round the 10 × 6 m outline, south, east, north and west; p1 and p2
        // are partitions at x = 3 and x = 7.
        var south = Wall(0, 0, 10, 0); var east = Wall(10, 0, 10, 6); var north = Wall(10, 6, 0, 6); var west = Wall(0, 6, 0, 0);
        var p1 = Wall(3, 0, 3, 6); var p2 = Wall(7, 0, 7, 6);

        Room Room(string name, string number, double x0, double x1, Wall left, Wall right)
        {
            var r = new Room(Doc) { Name = name, Number = number, LevelId = Level.Id };
            // Corners run counter-clockwise from (x0, 0), and by names the wall under each edge in
            // the same order: y = 0 is south, x = x1 is right, y = 6 is north, x = x0 is left.
            var c = new[] { new XYZ(M(x0), 0, 0), new XYZ(M(x1), 0, 0), new XYZ(M(x1), M(6), 0), new XYZ(M(x0), M(6), 0) };
            var by = new[] { south, right, north, left };
            r.SetBoundary(new[] { (IList<BoundarySegment>)Enumerable.Range(0, 4).Select(i => new BoundarySegment(Line.CreateBound(c[i], c[(i + 1) % 4]), by[i].Id)).ToList() });
            // The room point is the centre of its rectangle, for Гостиная (5, 3) m.
            r.Location = new LocationPoint(new XYZ(M((x0 + x1) / 2), M(3), 0));
            return r;
        }
        Rooms = new[] { Room("Прихожая", "1", 0, 3, west, p1), Room("Гостиная", "2", 3, 7, p1, p2), Room("Спальня", "3", 7, 10, p2, east) };

        var doorType = new FamilySymbol(Doc) { Name = "Дверь 900", Category = Category.GetCategory(Doc, BuiltInCategory.OST_Doors) };
        void Door(Wall host, double x, double y, Room from, Room to) =>
            new FamilyInstance(Doc, doorType) { Host = host, FromRoom = from, ToRoom = to, LevelId = Level.Id, Location = new LocationPoint(new XYZ(M(x), M(y), 0)) };
        // The entrance door on the west wall has no room on its from side and opens into Прихожая;
        // the two inner doors link neighbouring rooms.
        Door(west, 0, 3, null, Rooms[0]);
        Door(p1, 3, 3, Rooms[0], Rooms[1]);
        Door(p2, 7, 3, Rooms[1], Rooms[2]);

        Plan = ViewPlan.Create(Doc, Type(ViewFamily.FloorPlan), Level.Id);
        Plan.Name = "План 1 этажа";
        View3D = View3D.CreateIsometric(Doc, Type(ViewFamily.ThreeDimensional));
        View3D.Name = "{3D}";
        Sheet = ViewSheet.Create(Doc, ElementId.InvalidElementId);
        Sheet.SheetNumber = "А-01";
        Sheet.Name = "Планы";
        Viewport.Create(Doc, Sheet.Id, Plan.Id, new XYZ(M(0.3), M(0.3), 0));
    }

    public void Dispose() => Directory.Delete(Folder, true);

    /// <summary>
    /// Returns the first view family type of the family; the constructor makes exactly one for each
    /// listed family.
    /// </summary>
    ElementId Type(ViewFamily f) => Doc.Elements.OfType<ViewFamilyType>().First(t => t.ViewFamily == f).Id;

    public T[] All<T>() where T : Element => Doc.Elements.OfType<T>().ToArray();
    /// <summary>
    /// Single fails when no sheet, or more than one, has that name.
    /// </summary>
    public ViewSheet SheetNamed(string name) => All<ViewSheet>().Single(s => s.Name == name);
    public View ViewNamed(string name) => All<View>().Single(v => v.Name == name);

    /// <summary>A wall body: the box around the axis a→b, width wide, from 0 to height.</summary>
    static Solid Box(XYZ a, XYZ b, double width, double height)
    {
        // d is the axis direction and n the horizontal normal scaled to half the width: for the
        // south wall d = (1, 0, 0) and n = (0, 0.1 m, 0) in feet.
        var d = (b - a).Normalize();
        var n = new XYZ(-d.Y, d.X, 0) * (width / 2);
        var bottom = new[] { a - n, b - n, b + n, a + n };
        XYZ[] top = bottom.Select(p => p + new XYZ(0, 0, height)).ToArray();
        PlanarFace Face(params XYZ[] p) =>
            new(new[] { CurveLoop.Create(Enumerable.Range(0, p.Length).Select(i => (Curve)Line.CreateBound(p[i], p[(i + 1) % p.Length])).ToList()) });
        // The bottom loop is reversed so it winds opposite to the top; each side face runs bottom
        // i, bottom i+1, top i+1, top i, giving six faces in all.
        var faces = new List<Face> { Face(bottom[3], bottom[2], bottom[1], bottom[0]), Face(top) };
        for (int i = 0; i < 4; i++) faces.Add(Face(bottom[i], bottom[(i + 1) % 4], top[(i + 1) % 4], top[i]));
        return new Solid(faces);
    }
}
