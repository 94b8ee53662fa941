/*
 * Builds a fixed catalogue of profile definitions, each a group, kind, name, size label and a
 * millimetre outline made of straight segments and three-point arcs. The static catalogue fills
 * one list the first time it is used: first the premium and composite fillers add their entries,
 * then the tables below. All exposes that list, Groups gives its distinct group names, and
 * Available filters it by licence. Stack builds classic mouldings from element tuples, and
 * RectChamfer builds chamfered rectangles. ProfileKey and ProfilePart hold data for reference
 * dimensions and composite layers.
 */
namespace PelvaLix.Tools;

/// <summary>
/// Entries added through Build's local Add get only Group, Kind, Name, Size and Shape, so Parts,
/// Keys and About keep their defaults there.
/// </summary>
internal sealed class ProfileDef
{
    public string Group = null!;
    public string Name = null!;
    /// <summary>
    /// A display label such as "60×12" or "Ø40" that is never parsed. Title and FamilyName reuse it
    /// verbatim.
    /// </summary>
    public string Size = null!;
    public ProfileKind Kind;
    public Outline Shape = null!;

    /// <summary>Сборная модель профиля (оболочки/гибриды). Если задано — Shape не используется:
    /// каждый слой строится своим материалом. Null = простая форма.</summary>
    public List<ProfilePart>? Parts;

    /// <summary>Справочные проёмы/ниши для читателя, не геометрия. Якорной точкой размеров остаётся точка вставки.</summary>
    public List<ProfileKey>? Keys;

    /// <summary>На чём сидит профиль. Плоский контур через точку вставки не означает «стена вокруг пилона».</summary>
    public string? About;
    /// <summary>
    /// A null list and an empty list both count as a simple profile.
    /// </summary>
    public bool IsComposite => Parts is { Count: > 0 };

    public string Title => $"{Name} {Size}";
    /// <summary>
    /// "Поручень круглый" with Size "Ø40" gives "Privavex_Поручень круглый D40", and "60×12"
    /// becomes "60x12".
    /// </summary>
    public string FamilyName => $"Privavex_{Name} {Size.Replace('×', 'x').Replace("Ø", "D")}";
}

/// <summary>Справочник профилей. Контур в миллиметрах: ось X — глубина (вылет от стены), Y — высота, ноль — где профиль
/// прилегает к стене. Новая форма = ячейка таблицы, а не новый код.</summary>
internal static class ProfileCatalog
{
    public const string Skirting = "Плинтусы";
    public const string Cornice = "Карнизы";
    public const string Molding = "Молдинги и наличники";
    public const string Reveals = "Русты (врезки)";
    public const string Rails = "Поручни";
    public const string Mullions = "Импосты витражей";
    public const string SlabEdges = "Кромки плит";
    public const string Roof = "Кровля";
    public const string Stairs = "Ступени";
    public const string Classic = "Классика: фасад";
    public const string Deco = "Премиум — Ар-деко";

    /// <summary>
    /// Initialised once with the type. List order is premium entries, then composites, then the
    /// tables in source order.
    /// </summary>
    public static readonly IReadOnlyList<ProfileDef> All = Build();

    static List<ProfileDef> Build()
    {
        var list = new List<ProfileDef>();
        // Премиум — в отдельном файле: пресет своего кармана, не вовлекается в общие пакеты.
        ProfilePremium.Fill(Add);
        // A local function may be called before its declaration, which is why ProfilePremium.Fill
        // can receive Add above this line.
        void Add(string group, ProfileKind kind, string name, string size, Outline shape) =>
            list.Add(new ProfileDef { Group = group, Kind = kind, Name = name, Size = size, Shape = shape });

        // Сборные профили (см. ProfileComposites).
        ProfileComposites.Fill(list);

        // --- Плинтусы ---
        foreach (var (w, h) in new[] { (60, 12), (80, 16), (100, 16), (120, 18) })
            Add(Skirting, ProfileKind.WallSweep, "Плинтус прямой под покраску", $"{w}×{h}",
                Outline.Poly(0, 0, h, 0, h, w - 2, h - 2, w, 0, w));
        // Steps 4 mm deep for the bottom 10 mm, then runs 10 mm deep up to 60, leaving a shadow
        // gap at the floor.
        Add(Skirting, ProfileKind.WallSweep, "Плинтус теневой", "60×10",
            Outline.Poly(0, 0, 4, 0, 4, 10, 10, 10, 10, 60, 0, 60));
        // Алюминиевый плинтус: плоская полка со скруглённым верхним углом.
        foreach (var w in new[] { 60, 80 })
            Add(Skirting, ProfileKind.WallSweep, "Плинтус алюминиевый", $"{w}×10",
                new Outline(0, 0).L(10, 0).L(10, w - 4).A(8.83, w - 1.17, 6, w).L(0, w).Close());
        Add(Skirting, ProfileKind.WallSweep, "Плинтус с LED-подсветкой", "80×20",
            Outline.Poly(0, 0, 20, 0, 20, 62, 13, 68, 13, 80, 0, 80));
        // Negative X places the whole 12 mm depth inside the wall, behind the insertion line.
        Add(Skirting, ProfileKind.Reveal, "Плинтус скрытый заподлицо", "60×12",
            Outline.Poly(0, 0, -12, 0, -12, 60, 0, 60));

        // --- Карнизы и подсветочные ниши ---
        Add(Cornice, ProfileKind.WallSweep, "Карниз теневой", "40×60",
            Outline.Poly(0, 0, 40, 0, 40, -10, 12, -10, 12, -60, 0, -60));
        // Negative Y makes the profile hang below the insertion point, as ceiling-mounted cornices
        // do.
        Add(Cornice, ProfileKind.WallSweep, "Профиль потолочный минимал", "30×30",
            Outline.Poly(0, 0, 30, 0, 30, -12, 12, -12, 12, -30, 0, -30));
        Add(Cornice, ProfileKind.WallSweep, "Карниз под подсветку", "80×100",
            Outline.Poly(0, -20, 70, -20, 70, 0, 80, 0, 80, -32, 14, -32, 14, -100, 0, -100));
        Add(Cornice, ProfileKind.WallSweep, "Ниша скрытой подсветки", "160×100",
            Outline.Poly(0, -100, 160, -100, 160, -50, 148, -50, 148, -88, 14, -88, 14, -20, 0, -20));
        Add(Cornice, ProfileKind.WallSweep, "Ниша для штор", "170×100",
            Outline.Poly(0, 0, 170, 0, 170, -100, 152, -100, 152, -18, 0, -18));

        // --- Молдинги и наличники ---
        foreach (var (h, w) in new[] { (20, 8), (30, 10), (40, 10) })
            Add(Molding, ProfileKind.WallSweep, "Молдинг минималистичный", $"{h}×{w}",
                Outline.Poly(0, -h / 2, w - 1.5, -h / 2, w, -h / 2 + 1.5, w, h / 2 - 1.5, w - 1.5, h / 2, 0, h / 2));
        Add(Molding, ProfileKind.WallSweep, "Полоса латунная", "10×3",
            Outline.Poly(0, -5, 3, -5, 3, 5, 0, 5));
        // A semicircle from (0,-15) through (15,0) to (0,15), which is 30 high and 15 deep.
        Add(Molding, ProfileKind.WallSweep, "Ламель полукруглая", "30×15", new Outline(0, -15).A(15, 0, 0, 15).Close());
        Add(Molding, ProfileKind.WallSweep, "Рейка стеновая", "20×40",
            Outline.Poly(0, -10, 40, -10, 40, 10, 0, 10));
        Add(Molding, ProfileKind.WallSweep, "Рейка стеновая", "40×20",
            Outline.Poly(0, -20, 20, -20, 20, 20, 0, 20));
        Add(Molding, ProfileKind.WallSweep, "Наличник минималистичный", "60×12",
            Outline.Poly(0, -30, 12, -30, 12, 28, 10, 30, 0, 30));
        Add(Molding, ProfileKind.WallSweep, "Профиль LED настенный", "40×15",
            Outline.Poly(0, -20, 13, -20, 15, -18, 15, 18, 13, 20, 0, 20));

        // --- Русты (декоративные врезки) ---
        foreach (var (d, w) in new[] { (10, 10), (20, 10), (30, 15) })
            Add(Reveals, ProfileKind.Reveal, "Руст прямоугольный", $"{d}×{w}",
                Outline.Poly(0, -d / 2, -w, -d / 2, -w, d / 2, 0, d / 2));
        Add(Reveals, ProfileKind.Reveal, "Руст треугольный", "20×10",
            Outline.Poly(0, -10, -10, 0, 0, 10));
        Add(Reveals, ProfileKind.Reveal, "Руст трапеция", "30×12",
            Outline.Poly(0, -15, -12, -7.5, -12, 7.5, 0, 15));
        Add(Reveals, ProfileKind.Reveal, "Теневой шов", "5×10",
            Outline.Poly(0, -2.5, -10, -2.5, -10, 2.5, 0, 2.5));

        // --- Поручни ---
        foreach (var d in new[] { 40, 50 })
            Add(Rails, ProfileKind.Railing, "Поручень круглый", $"Ø{d}",
                new Outline(-d / 2.0, -d / 2.0).A(0, 0, d / 2.0, -d / 2.0).A(0, -d, -d / 2.0, -d / 2.0));
        // RectChamfer(40, 60, 5) gives a top edge from x=-15 to 15 and straight sides from y=-5 to
        // -55.
        Add(Rails, ProfileKind.Railing, "Поручень прямоугольный", "40×60", RectChamfer(40, 60, 5));
        Add(Rails, ProfileKind.Railing, "Поручень квадратный", "40×40", RectChamfer(40, 40, 4));
        Add(Rails, ProfileKind.Railing, "Поручень плоский", "60×20", RectChamfer(60, 20, 3));
        // A stadium 60 wide and 30 high with its top at y=0. The ends are half circles of radius
        // 15 centred at x=±15.
        Add(Rails, ProfileKind.Railing, "Поручень овальный", "60×30",
            new Outline(-15, 0).L(15, 0).A(30, -15, 15, -30).L(-15, -30).A(-30, -15, -15, 0));

        // --- Импосты витражей ---
        foreach (var (w, d) in new[] { (50, 50), (50, 100), (60, 150), (30, 80) })
            Add(Mullions, ProfileKind.Mullion, "Импост", $"{w}×{d}",
                Outline.Poly(-w / 2.0, -d / 2.0, w / 2.0, -d / 2.0, w / 2.0, d / 2.0, -w / 2.0, d / 2.0));
        // A circle of radius 30 centred on the insertion point, drawn as two half arcs through
        // (0,30) and (0,-30).
        Add(Mullions, ProfileKind.Mullion, "Импост круглый", "Ø60", new Outline(-30, 0).A(0, 30, 30, 0).A(0, -30, -30, 0));

        // --- Кромки плит ---
        Add(SlabEdges, ProfileKind.SlabEdge, "Кромка прямая", "200×300", Outline.Poly(0, 0, 200, 0, 200, -300, 0, -300));
        Add(SlabEdges, ProfileKind.SlabEdge, "Кромка прямая", "150×450", Outline.Poly(0, 0, 150, 0, 150, -450, 0, -450));
        Add(SlabEdges, ProfileKind.SlabEdge, "Кромка со скосом", "300×350", Outline.Poly(0, 0, 300, 0, 300, -200, 150, -350, 0, -350));
        // Unlike the other slab edges, it reaches 150 above the insertion point as well as 200
        // below it.
        Add(SlabEdges, ProfileKind.SlabEdge, "Бортик", "150×150", Outline.Poly(0, 150, 150, 150, 150, -200, 0, -200));

        // --- Кровля ---
        Add(Roof, ProfileKind.Fascia, "Лобовая доска", "25×200", Outline.Poly(0, 0, 25, 0, 25, -200, 0, -200));
        Add(Roof, ProfileKind.Fascia, "Лобовая доска", "30×250", Outline.Poly(0, 0, 30, 0, 30, -250, 0, -250));
        // The outer arc has radius 62.5 and the inner arc 59.5. The 3 mm step at (122,0)–(125,0)
        // is the wall thickness.
        Add(Roof, ProfileKind.Gutter, "Желоб полукруглый", "Ø125",
            new Outline(0, 0).A(62.5, -62.5, 125, 0).L(122, 0).A(62.5, -59.5, 3, 0).Close());
        // An open-topped box drawn as one loop, with 3 mm walls and a 3 mm bottom.
        Add(Roof, ProfileKind.Gutter, "Желоб прямоугольный", "120×90",
            Outline.Poly(0, 0, 0, -90, 120, -90, 120, 0, 117, 0, 117, -87, 3, -87, 3, 0));

        // --- Ступени ---
        Add(Stairs, ProfileKind.StairNosing, "Накладка скруглённая", "30×30",
            new Outline(0, 0).L(15, 0).A(30, -15, 15, -30).L(0, -30).Close());
        // The rounded nosing variant above is a half circle of radius 15 centred at (15,-15) on
        // the front edge.
        Add(Stairs, ProfileKind.StairNosing, "Накладка прямая", "25×40", Outline.Poly(0, 0, 25, 0, 25, -40, 0, -40));

        // --- Классика: фасадные тяги ---
        Add(Classic, ProfileKind.WallSweep, "Карниз венчающий", "450×400", Stack(10, 0,
            ('f', 30, 40), ('o', 70, 110), ('f', 40, 130), ('c', 80, 210), ('f', 120, 330), ('f', 20, 350), ('g', 90, 400)));
        // Starts at (-10,0), runs out to x=80 and up to 15, then to x=70 and up to 30. An ovolo
        // reaching x=30 follows, and the last fillet goes to x=20, height 50.
        Add(Classic, ProfileKind.WallSweep, "Архитрав", "200×50",
            Stack(10, 0, ('f', 80, 15), ('f', 70, 30), ('o', 30, 42), ('f', 20, 50)));
        Add(Classic, ProfileKind.WallSweep, "Тяга межэтажная", "200×120",
            Stack(10, 0, ('f', 30, 20), ('c', 50, 70), ('f', 50, 100), ('o', 40, 120), ('f', 30, 120)));
        Add(Classic, ProfileKind.WallSweep, "Наличник фасадный", "150×50",
            Stack(10, 0, ('f', 50, 20), ('f', 40, 30), ('g', 40, 45), ('f', 20, 50)));
        Add(Classic, ProfileKind.WallSweep, "Сандрик", "180×200",
            Stack(10, 0, ('f', 25, 30), ('o', 35, 60), ('f', 20, 70), ('c', 35, 120), ('f', 45, 185), ('g', 20, 200)));
        Add(Classic, ProfileKind.WallSweep, "Подоконная плита", "80×100",
            Stack(10, 0, ('f', 5, 8), ('c', 25, 40), ('f', 35, 100), ('f', 15, 90)));
        Add(Classic, ProfileKind.WallSweep, "Архивольт", "200×70",
            Stack(10, 0, ('f', 60, 20), ('f', 50, 35), ('c', 30, 50), ('o', 35, 65), ('f', 25, 70)));
        // Here the 'g' element has w=15 after a 60 mm fillet, so dxr is -45 and the double arc
        // moves back toward the wall.
        Add(Classic, ProfileKind.WallSweep, "Облом цоколя", "120×60",
            Stack(10, 0, ('f', 50, 60), ('g', 50, 15), ('f', 20, 5)));
        Add(Classic, ProfileKind.WallSweep, "База пилястры", "300×60", Stack(10, 0,
            ('f', 100, 60), ('t', 70, 25), ('f', 20, 30), ('c', 50, 12), ('t', 45, 5), ('f', 15, 3)));
        Add(Classic, ProfileKind.WallSweep, "Капитель тосканская", "300×80", Stack(10, 0,
            ('t', 30, 4), ('f', 15, 12), ('f', 100, 3), ('f', 15, 15), ('o', 60, 65), ('f', 80, 80)));
        Add(Classic, ProfileKind.WallSweep, "Шапка пилона", "150×80",
            Stack(10, 0, ('f', 20, 15), ('c', 40, 50), ('f', 50, 80), ('g', 40, 20)));
        Add(Classic, ProfileKind.Reveal, "Руст фасадный", "20×20", Outline.Poly(0, -10, -20, -10, -20, 10, 0, 10));
        // Symmetric about x=0, 220 wide and 120 high with its top at y=0. Each pair of arcs
        // mirrors its counterpart across the Y axis.
        Add(Classic, ProfileKind.Railing, "Поручень балюстрады", "220×120",
            new Outline(-95, -120).L(95, -120).L(95, -95)
                .A(105.607, -86.213, 110, -65).L(110, -25)
                .A(105.608, -18.75, 95, -12.5).A(84.392, -6.25, 80, 0)
                .L(-80, 0).A(-84.392, -6.25, -95, -12.5).A(-105.608, -18.75, -110, -25).L(-110, -65).A(-105.607, -86.213, -95, -95).Close());
        return list;
    }

    /// <summary>Классическая тяга из элементов (тип, высота, вылет): f — полка, o/c — выкружки,
    /// g — двойная дуга, t — валик. Контур начинается и замыкается на отступе back за стеной.</summary>
    static Outline Stack(double back, double dy, params (char t, double h, double w)[] el)
    {
        // The current point is tracked apart from the Outline so each element can measure its box
        // from it. F and A keep it in sync.
        var (x, y) = (-back, dy);
        var o = new Outline(-back, dy);
        // Each tuple is (t, h, w), unpacked as (t, H, w): the second value is the
        // element's height and the third is its reach (x). ('f', 30, 40) rises 30 mm and ends 40
        // mm out from the wall.
        foreach (var (t, H, w) in el)
        {
            // w is an absolute reach, not an increment, so dxr is the horizontal travel and is
            // negative when an element steps back.
            var (x0, y0, dxr) = (x, y, w - x);
            switch (t)
            {
                case 'd':
                    break;
                case 'e':
                    break;
                // Horizontal to the new reach, then vertical by H. Either move is dropped when it
                // would have zero length.
                case 'f':
                    F(w, y0);
                    F(w, y0 + H);
                    break;
                // The middle point is the 45° point of the quarter ellipse centred at (x0, y0+H),
                // with radii dxr and H. For a 70×110 box starting at x=40 it is about (61.2,
                // y0+32.2).
                case 'o':
                    A(x0 + dxr * 0.7071, y0 + H * 0.2929, w, y0 + H);
                    break;
                // Mirrors 'o': the 45° point of the quarter ellipse centred at (w, y0) instead.
                case 'c':
                    A(x0 + dxr * 0.2929, y0 + H * 0.7071, w, y0 + H);
                    break;
                // The first arc ends at the centre of the element's box and the second continues
                // from there to its far corner, forming an S.
                case 'g':
                    A(x0 + dxr * 0.1464, y0 + H * 0.25, x0 + dxr / 2, y0 + H / 2);
                    A(x0 + dxr * 0.8536, y0 + H * 0.75, w, y0 + H);
                    break;
                // After the fillet, the arc passes through (w+H/2, mid-height), a half circle of
                // radius H/2 that projects beyond w.
                case 't':
                    F(w, y0);
                    A(w + H / 2, y0 + H / 2, w, y0 + H);
                    break;
            }
        }
        // Returns horizontally to x=-back at the final height. Close then joins this point back to
        // the start.
        F(-back, y);
        void F(double nx, double ny)
        {
            // Skips moves shorter than 0.01 in both axes. In "Тяга межэтажная" the last 'f' has
            // w=120 right after an ovolo ending at x=120, so only its vertical segment is added.
            if (Math.Abs(nx - x) > 0.01 || Math.Abs(ny - y) > 0.01)
            {
                o.L(nx, ny);
                (x, y) = (nx, ny);
            }
        }
        void A(double mx, double my, double nx, double ny)
        {
            o.A(mx, my, nx, ny);
            (x, y) = (nx, ny);
        }

        return o.Close();
    }

    /// <summary>
    /// A w×h rectangle centred on x=0 with its top edge at y=0, each corner cut by a 45° chamfer of
    /// leg c.
    /// </summary>
    static Outline RectChamfer(double w, double h, double c) =>
        Outline.Poly(-w / 2 + c, 0, w / 2 - c, 0, w / 2, -c, w / 2, -h + c, w / 2 - c, -h, -w / 2 + c, -h,
            -w / 2, -h + c, -w / 2, -c);

    /// <summary>
    /// Recomputed on every enumeration from All.
    /// </summary>
    public static IEnumerable<string> Groups => All.Select(p => p.Group).Distinct();

    /// <summary>Профили по лицензии: бюро — все; иначе без премиум-групп.</summary>
    public static List<ProfileDef> Available()
    {
        // Asked on every call, so a licence change is reflected the next time the list is
        // requested.
        var bureau = Licensing.LicenseClient.Bureau();
        // Bureau users get every entry. Otherwise any group whose name starts with "Премиум", such
        // as Deco, is excluded. Each call returns a new list.
        return All.Where(p => bureau || !p.Group.StartsWith("Премиум", StringComparison.Ordinal)).ToList();
    }
}

/// <summary>Справочный размер профиля: отрезок от A до B вдоль оси X или Y.</summary>
internal sealed class ProfileKey
{
    public string Label = null!;
    public bool AlongX;
    public double A, B;
    /// <summary>
    /// Absolute, so A and B may be given in either order.
    /// </summary>
    public double Size => Math.Abs(B - A);
}

/// <summary>Слой сборного профиля: своё назначение, вид, материал и форма.</summary>
internal sealed class ProfilePart
{
    public string Role = null!;
    public ProfileKind Kind;
    public PartMat Mat;
    public Outline Shape = null!;
}
