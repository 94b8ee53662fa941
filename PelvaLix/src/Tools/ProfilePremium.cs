/*
 * Builds a fixed catalogue of premium moulding cross-sections, given in millimetres, and hands
 * them to the caller one at a time. Fill passes each entry to the caller's add callback as a group
 * title, a ProfileKind, a display name, a size label and an Outline, working through the six
 * groups in the order of Groups. FromFloor and FromCeiling are separate name lists that tell
 * floor-anchored profiles from ceiling-anchored ones, and the coordinates match them: every floor
 * entry has Y ≥ 0, every ceiling entry has Y ≤ 0, and the other wall sweeps are centred on Y = 0.
 * Each call to Fill passes the whole list to add again.
 */
namespace PelvaLix.Tools;

/// <summary>
/// Премиум-библиотека: профили в 6 настроениях. Координаты в мм;
/// выемки (скрытая подсветка) — отрицательными X.
/// </summary>
internal static class ProfilePremium
{
    /// <summary>
    /// The first argument of each add call in Fill repeats one of these six titles as a separate
    /// literal, so renaming a group means editing both places; Fill emits the groups in this
    /// array's order.
    /// </summary>
    public static readonly string[] Groups =
    {
        "Премиум — Неоклассика", "Премиум — Минимализм", "Премиум — Джапанди",
        "Премиум — Лофт", "Премиум — Ар-деко", "Премиум — универсальные"
    };

    /// <summary>Профили, привязываемые к полу.</summary>
    public static readonly HashSet<string> FromFloor = new(StringComparer.Ordinal)
    {
        "Плинтус «Огива 180» с квирком", "Плинтус «Торус 120»", "Плинтус скрытый «Filo» с теневым швом",
        "Плинтус накладной «Alu Slim 60×10» с подрезом у пола", "Плинтус «Квадрат 80» со световой канавкой",
        "Парящий плинтус «Float 90» (теневой зазор у пола)", "Плинтус скрытый «Filo Light» с LED-щелью",
        "Плинтус дубовый «Низкий 60» с мягкой кромкой", "Плинтус утопленный «Ири-хабаки»", "Плинтус «Карандаш 80×12»",
        "Плинтус «Полоса 80×5» из стали", "Плинтус-кабель-канал «Г-60×20»", "Плинтус встроенный «Metal 40» с теневым швом",
        "Плинтус «Ступени 150» с пазом под латунь", "Плинтус «Ночной бульвар 120» с подсветкой пола",
        "Плинтус «Модерн 100×16» с микрофаской", "Плинтус «Скос 80»", "Алюминиевый плинтус «Line Light 80» с LED-щелью",
        "Теневой шов у пола «Zero»"
    };

    /// <summary>Профили, привязываемые к потолку.</summary>
    public static readonly HashSet<string> FromCeiling = new(StringComparer.Ordinal)
    {
        "Карниз «Георгианский 120»", "Карниз «Регентство 190» с капельником", "Потолочный бордюр «Кессонная рамка 60» с валиком",
        "Карниз с подсветкой вверх «Лампада 62×79»", "Карниз «Малый ордер 70» для низких потолков", "Карниз с теневым швом «Notch 30×50»",
        "Потолочная раскладка «Маварибути 20×30»", "Мягкая падуга «Ваби 44»", "Карниз-швеллер «C-50×30»",
        "LED-лоток «Uplight 42» (на 100 мм ниже потолка)", "Трек-профиль «Track U-50» накладной", "Карниз «Зиккурат 96» (4 ступени)",
        "Карниз «Метрополис» ступенчато-вогнутый", "LED-карниз «Зиккурат-Свет»", "Потолочная рамка «Ступенчатая 80»",
        "LED-карниз «Soft-Box 48»", "Карниз-падуга «Cove 50»"
    };

    /// <summary>
    /// Calls add once per profile with (group, kind, name, size label, outline). The name strings
    /// are also the keys of FromFloor and FromCeiling, which compare with StringComparer.Ordinal,
    /// so any change to a name here, including its «» quotes or × sign, must be copied there
    /// exactly. The label gives vertical extent × horizontal extent for many entries. For example,
    /// Огива spans Y 0…180 and X 0…24, giving "180×24".
    /// </summary>
    public static void Fill(Action<string, ProfileKind, string, string, Outline> add)
    {
        // === Премиум — Неоклассика ===
        add("Премиум — Неоклассика", ProfileKind.WallSweep, "Плинтус «Огива 180» с квирком", "180×24",
            new Outline(0, 0).L(24, 0).L(24, 146).L(22, 146).L(22, 148).A(20.243, 152.243, 16, 154)
                             .A(11.757, 155.757, 10, 160).L(10, 172).A(7.657, 177.657, 2, 180).L(0, 180).Close());
        // Drawn downward from the ceiling line at Y = 0. The points (106,-6), (98.929,-8.929) and
        // (96,-16) each lie 10 mm from (106,-16), so the first curve is a quarter circle of radius
        // 10.
        add("Премиум — Неоклассика", ProfileKind.WallSweep, "Карниз «Георгианский 120»", "120×110",
            new Outline(0, 0).L(110, 0).L(110, -6).L(106, -6).A(98.929, -8.929, 96, -16).A(93.071, -23.071, 86, -26)
                             .L(82, -26).L(82, -60).L(76, -60).L(76, -64).A(72.485, -72.485, 64, -76).L(60, -76)
                             .L(60, -80).A(31.716, -91.716, 20, -120).L(0, -120).Close());
        // The run from (128,-70) up to Y -66 between X 120 and 114, then down to -74, cuts a 6 mm
        // wide groove into the underside.
        add("Премиум — Неоклассика", ProfileKind.WallSweep, "Карниз «Регентство 190» с капельником", "190×160",
            new Outline(0, 0).L(160, 0).L(160, -8).L(156, -8).A(147.515, -11.515, 144, -20).A(140.485, -28.485, 132, -32)
                             .L(128, -32).L(128, -70).L(120, -70).L(120, -66).L(114, -66).L(114, -74).L(108, -74)
                             .L(108, -78).A(103.314, -89.314, 92, -94).L(88, -94).L(88, -98).A(48.402, -114.402, 32, -154)
                             .L(24, -154).L(24, -172).A(22.243, -176.243, 18, -178).L(18, -190).L(0, -190).Close());
        // Spans Y -22.5…22.5, centred on Y = 0 rather than rising from it, like every other wall
        // sweep that is in neither anchoring set.
        add("Премиум — Неоклассика", ProfileKind.WallSweep, "Молдинг рамочный «Бузина 45»", "45×18",
            new Outline(0, -22.5).L(6, -22.5).A(7.757, -18.257, 12, -16.5).L(13, -16.5).A(16.536, -15.036, 18, -11.5)
                                 .L(18, 7.5).A(16.536, 11.036, 13, 12.5).L(10, 12.5).L(10, 16.5).A(8.243, 20.743, 4, 22.5).L(0, 22.5).Close());
        add("Премиум — Неоклассика", ProfileKind.WallSweep, "Наличник «Классика 90» с задней полкой", "90×24",
            new Outline(0, -45).L(12, -45).A(14.828, -43.828, 16, -41).L(16, -33).L(14, -31).L(17, 3).L(17, 11)
                               .A(18.464, 14.536, 22, 16).L(24, 16).L(24, 35).A(21.071, 42.071, 14, 45).L(0, 45).Close());
        // The points (13,-9), (19.364,-6.364), (22,0), (19.364,6.364) and (13,9) each lie 9 mm
        // from (13,0), forming a half-round bead that reaches X = 22.
        add("Премиум — Неоклассика", ProfileKind.WallSweep, "Стеновая рейка-отбойник «Торус 70»", "70×22",
            new Outline(0, -35).L(10, -35).A(14.243, -33.243, 16, -29).L(16, -11).L(13, -9).A(19.364, -6.364, 22, 0)
                               .A(19.364, 6.364, 13, 9).L(16, 11).L(16, 29).A(14.243, 33.243, 10, 35).L(0, 35).Close());
        // Leaves a 4 mm slot between X 6 and 10, open upward from Y 17, with the back part rising
        // to Y 25.
        add("Премиум — Неоклассика", ProfileKind.WallSweep, "Картинная рейка «Галерея 50» с пазом для крюков", "50×24",
            new Outline(0, -25).L(8, -25).A(10.828, -23.828, 12, -21).L(12, -5).A(13.757, -0.757, 18, 1).L(18, 9)
                               .A(22.243, 10.757, 24, 15).A(22.243, 19.243, 18, 21).L(10, 21).L(10, 17).L(6, 17).L(6, 25).L(0, 25).Close());
        // The points from (36,-8) through (30,-14) to (24,-8) each lie 6 mm from (30,-8), a
        // half-round bead below the flat at -8. The label "14×60" is the depth of 14 by the width
        // of 60.
        add("Премиум — Неоклассика", ProfileKind.WallSweep, "Потолочный бордюр «Кессонная рамка 60» с валиком", "14×60",
            new Outline(0, 0).L(60, 0).L(60, -3).A(58.536, -6.536, 55, -8).L(36, -8).A(34.243, -12.243, 30, -14)
                              .A(25.757, -12.243, 24, -8).L(5, -8).A(1.464, -6.536, 0, -3).Close());
        // Starts at Y -45, not at 0. The points (62,-62), (43.841,-105.841) and (0,-124) are each
        // 62 mm from (0,-62). The vertical span is 124 − 45 = 79, which gives "79×62".
        add("Премиум — Неоклассика", ProfileKind.WallSweep, "Карниз с подсветкой вверх «Лампада 62×79»", "79×62",
            new Outline(0, -80).L(52, -80).L(52, -45).L(62, -45).L(62, -62).A(43.841, -105.841, 0, -124).Close());
        add("Премиум — Неоклассика", ProfileKind.WallSweep, "Плинтус «Торус 120»", "120×18",
            new Outline(0, 0).L(18, 0).L(18, 92).L(12, 92).L(12, 98).A(16.243, 99.757, 18, 104).A(16.243, 108.243, 12, 110)
                         .L(12, 112).A(9.657, 117.657, 4, 120).L(0, 120).Close());
        add("Премиум — Неоклассика", ProfileKind.WallSweep, "Карниз «Малый ордер 70» для низких потолков", "70×40",
            new Outline(0, 0).L(40, 0).L(40, -5).L(36, -5).A(28.929, -7.929, 26, -15).A(23.071, -22.071, 16, -25)
                         .L(16, -56).L(12, -56).A(10.243, -60.243, 6, -62).L(6, -70).L(0, -70).Close());

        // === Премиум — Минимализм ===
        add("Премиум — Минимализм", ProfileKind.Reveal, "Плинтус скрытый «Filo» с теневым швом", "70×12",
            Outline.Poly(0, 60, -11.5, 60, -11.5, 70, 0, 70));
        // X steps from 7 to 10 at Y = 3, leaving a 3×3 mm undercut at the floor. The top corner is
        // cut by 2 mm from (10,58) to (8,60).
        add("Премиум — Минимализм", ProfileKind.WallSweep, "Плинтус накладной «Alu Slim 60×10» с подрезом у пола", "60×10",
            new Outline(0, 0).L(7, 0).L(7, 3).L(10, 3).L(10, 58).L(8, 60).L(0, 60).Close());
        add("Премиум — Минимализм", ProfileKind.WallSweep, "Плинтус «Квадрат 80» со световой канавкой", "80×16",
            new Outline(0, 0).L(16, 0).L(16, 66).L(12, 66).L(12, 70).L(16, 70).L(16, 80).L(0, 80).Close());
        // A 1.5 mm thick L. Its 35 mm leg lies along X = 0, and its 60 mm leg runs to X = -60,
        // which gives "35×60".
        add("Премиум — Минимализм", ProfileKind.WallSweep, "Скрытая коробка «Filo muro» (L-профиль)", "35×60",
            new Outline(0, -17.5).L(0, 17.5).L(-1.5, 17.5).L(-1.5, -16).L(-60, -16).L(-60, -17.5).Close());
        // The foot is 6 mm deep for the first 10 mm of height, and the full 16 mm face starts
        // above it. This leaves a 10×10 mm gap at the floor.
        add("Премиум — Минимализм", ProfileKind.WallSweep, "Парящий плинтус «Float 90» (теневой зазор у пола)", "90×16",
            new Outline(0, 0).L(6, 0).L(6, 10).L(16, 10).L(16, 90).L(0, 90).Close());
        // Material reaches Y = 0 only for X 0…10; between X 10 and 30 it stops at -8, leaving an 8
        // mm gap under the ceiling.
        add("Премиум — Минимализм", ProfileKind.WallSweep, "Карниз с теневым швом «Notch 30×50»", "50×30",
            new Outline(0, 0).L(10, 0).L(10, -8).L(30, -8).L(30, -50).L(0, -50).Close());
        add("Премиум — Минимализм", ProfileKind.Reveal, "Плинтус скрытый «Filo Light» с LED-щелью", "62×13",
            Outline.Poly(0, 52, -6, 52, -6, 60, 0, 60));
        // The vertical leg runs down to Y -20 and the tread leg out to X -50. Two 4 mm grooves, 1
        // mm deep, sit at X -24…-20 and -14…-10. The extents of 22.5 by 53 appear in the label as
        // "23×53".
        add("Премиум — Минимализм", ProfileKind.StairNosing, "Ступенная накладка «Trep Slim 53×22»", "23×53",
            new Outline(3, -20).L(0, -20).L(0, 0).L(-50, 0).L(-50, 2.5).L(-24, 2.5).L(-24, 1.5).L(-20, 1.5).L(-20, 2.5)
                               .L(-14, 2.5).L(-14, 1.5).L(-10, 1.5).L(-10, 2.5).L(1, 2.5).A(2.414, 1.914, 3, 0.5).Close());

        // === Премиум — Джапанди ===
        add("Премиум — Джапанди", ProfileKind.WallSweep, "Плинтус дубовый «Низкий 60» с мягкой кромкой", "60×15",
            new Outline(0, 0).L(14, 0).L(15, 1).L(15, 57).A(14.121, 59.121, 12, 60).L(0, 60).Close());
        // The Poly values read as (x, y) pairs forming a rectangle from X -4 to 0 and Y 0 to 40.
        // It lies wholly at negative X and matches "40×4".
        add("Премиум — Джапанди", ProfileKind.Reveal, "Плинтус утопленный «Ири-хабаки»", "40×4",
            Outline.Poly(0, 0, -4, 0, -4, 40, 0, 40));
        add("Премиум — Джапанди", ProfileKind.WallSweep, "Наличник дубовый «Ма 50» с отступом 3 мм", "50×18",
            new Outline(0, -25).L(16, -25).A(17.414, -24.414, 18, -23).L(18, 23).A(17.414, 24.414, 16, 25).L(0, 25).Close());
        add("Премиум — Джапанди", ProfileKind.WallSweep, "Потолочная раскладка «Маварибути 20×30»", "30×20",
            new Outline(0, 0).L(16, 0).L(16, -4).L(20, -4).L(20, -27).A(19.121, -29.121, 17, -30).L(0, -30).Close());
        add("Премиум — Джапанди", ProfileKind.WallSweep, "Рейка «Нагэси 90×24» на высоте двери", "90×24",
            new Outline(0, -45).L(18, -45).L(24, -39).L(24, 43).L(22, 45).L(0, 45).Close());
        add("Премиум — Джапанди", ProfileKind.WallSweep, "Ламель «Кумико 40×20» (для реечных стен)", "20×40",
            new Outline(0, -10).L(38, -10).A(39.414, -9.414, 40, -8).L(40, 8).A(39.414, 9.414, 38, 10).L(0, 10).Close());
        // The points (40,-4), (14.544,-14.544) and (4,-40) each lie 36 mm from (40,-40), a concave
        // quarter circle.
        add("Премиум — Джапанди", ProfileKind.WallSweep, "Мягкая падуга «Ваби 44»", "44×44",
            new Outline(0, 0).L(44, 0).L(44, -4).L(40, -4).A(14.544, -14.544, 4, -40).L(4, -44).L(0, -44).Close());
        add("Премиум — Джапанди", ProfileKind.WallSweep, "Плинтус «Карандаш 80×12»", "80×12",
            new Outline(0, 0).L(12, 0).L(12, 74).A(10.243, 78.243, 6, 80).L(0, 80).Close());
        // (12,-20), (16,0) and (12,20) lie on a circle of radius 52 centred at (-36,0): 48² + 20²
        // = 2704 = 52². The face therefore bulges only 4 mm past X = 12.
        add("Премиум — Джапанди", ProfileKind.WallSweep, "Наличник «Бамбук 40» со слегка выпуклой лицевой", "40×12",
            new Outline(0, -20).L(12, -20).A(16, 0, 12, 20).L(0, 20).Close());
        // (0,10), (4.243,8.243) and (6,4) are each 6 mm from (0,4), rounding the nose. The extents
        // Y -30…10 and X -45…6 give "40×51".
        add("Премиум — Джапанди", ProfileKind.StairNosing, "Дубовая накладка на ступень «Мягкий нос 51×40»", "40×51",
            new Outline(6, -30).L(0, -30).L(0, 0).L(-45, 0).L(-45, 10).L(0, 10).A(4.243, 8.243, 6, 4).Close());

        // === Премиум — Лофт ===
        add("Премиум — Лофт", ProfileKind.WallSweep, "Плинтус «Полоса 80×5» из стали", "80×5",
            new Outline(0, 0).L(5, 0).L(5, 79).L(4, 80).L(0, 80).Close());
        // Starts at (17,0), not the origin. A 3 mm leg at X 17…20 runs the full height, and a 3 mm
        // flange at Y 57…60 returns to the wall. The space X 0…17, Y 0…57 is left open.
        add("Премиум — Лофт", ProfileKind.WallSweep, "Плинтус-кабель-канал «Г-60×20»", "60×20",
            new Outline(17, 0).L(20, 0).L(20, 60).L(0, 60).L(0, 57).L(17, 57).Close());
        add("Премиум — Лофт", ProfileKind.WallSweep, "Карниз-швеллер «C-50×30»", "50×30",
            new Outline(0, 0).L(30, 0).L(30, -50).L(0, -50).L(0, -47).L(27, -47).L(27, -3).L(0, -3).Close());
        // The outer box is X 0…42, Y -100…-132, and the cavity X 2…40 is open at Y -100, so the
        // walls and floor are 2 mm thick. Starting 100 below the ceiling, the vertical span of 32
        // gives "32×42".
        add("Премиум — Лофт", ProfileKind.WallSweep, "LED-лоток «Uplight 42» (на 100 мм ниже потолка)", "32×42",
            new Outline(0, -100).L(2, -100).L(2, -130).L(40, -130).L(40, -100).L(42, -100).L(42, -132).L(0, -132).Close());
        add("Премиум — Лофт", ProfileKind.WallSweep, "Галерейная рейка «Hook Rail 30×14»", "30×14",
            new Outline(0, -15).L(14, -15).L(14, 15).L(10, 15).L(10, 9).L(6, 9).L(6, 15).L(0, 15).Close());
        add("Премиум — Лофт", ProfileKind.WallSweep, "Угловой наличник «Steel Angle 23×63»", "63×23",
            new Outline(-20, -31.5).L(3, -31.5).L(3, 31.5).L(0, 31.5).L(0, -28.5).L(-20, -28.5).Close());
        // The Poly values read as pairs: a 1.5 mm plate up to Y 37, then a lip out to X -5 between
        // Y 37 and 40.
        add("Премиум — Лофт", ProfileKind.Reveal, "Плинтус встроенный «Metal 40» с теневым швом", "40×5",
            Outline.Poly(0, 0, -1.5, 0, -1.5, 37, -5, 37, -5, 40, 0, 40));
        add("Премиум — Лофт", ProfileKind.WallSweep, "Трек-профиль «Track U-50» накладной", "50×50",
            new Outline(0, 0).L(50, 0).L(50, -50).L(46, -50).L(46, -4).L(4, -4).L(4, -50).L(0, -50).Close());
        add("Премиум — Лофт", ProfileKind.WallSweep, "Отбойная рейка «Брус 40×30»", "40×30",
            new Outline(0, -20).L(26, -20).L(30, -16).L(30, 16).L(26, 20).L(0, 20).Close());
        // A 14 mm wide pocket at X -22…-8 sits 2 mm below the top face, between Y 3 and 1.
        add("Премиум — Лофт", ProfileKind.StairNosing, "Ступенная накладка «Steel Grip 33×33»", "33×33",
            new Outline(3, -30).L(0, -30).L(0, 0).L(-30, 0).L(-30, 3).L(-22, 3).L(-22, 1).L(-8, 1).L(-8, 3).L(3, 3).Close());

        // === Премиум — Ар-деко ===
        add("Премиум — Ар-деко", ProfileKind.WallSweep, "Карниз «Зиккурат 96» (4 ступени)", "96×96",
            new Outline(0, 0).L(96, 0).L(96, -22).L(68, -22).L(68, -48).L(40, -48).L(40, -74).L(12, -74).L(12, -96).L(0, -96).Close());
        // The first concave curve is radius 24 about (100,-40), and the second is radius 18 about
        // (58,-70). For example, the distance from (83.029,-23.029) to (100,-40) is 16.971·√2 ≈
        // 24.
        add("Премиум — Ар-деко", ProfileKind.WallSweep, "Карниз «Метрополис» ступенчато-вогнутый", "96×110",
            new Outline(0, 0).L(110, 0).L(110, -16).L(100, -16).A(83.029, -23.029, 76, -40).L(76, -52).L(58, -52)
                             .A(45.272, -57.272, 40, -70).L(40, -80).L(24, -80).L(24, -96).L(0, -96).Close());
        add("Премиум — Ар-деко", ProfileKind.WallSweep, "Плинтус «Ступени 150» с пазом под латунь", "150×22",
            new Outline(0, 0).L(22, 0).L(22, 20).L(19, 20).L(19, 26).L(22, 26).L(22, 100).L(16, 100).L(16, 124).L(10, 124)
                             .L(10, 146).L(6, 150).L(0, 150).Close());
        // Three half-rounds of radius 8 are centred at (6,-16), (6,0) and (6,16), each reaching X
        // = 14. For example, (11.657,-21.657) is 5.657·√2 ≈ 8 from (6,-16).
        add("Премиум — Ар-деко", ProfileKind.WallSweep, "Молдинг «Каннелюра 3×R8»", "60×14",
            new Outline(0, -30).L(6, -30).L(6, -24).A(11.657, -21.657, 14, -16).A(11.657, -10.343, 6, -8)
                               .A(11.657, -5.657, 14, 0).A(11.657, 5.657, 6, 8).A(11.657, 10.343, 14, 16)
                               .A(11.657, 21.657, 6, 24).L(6, 30).L(0, 30).Close());
        add("Премиум — Ар-деко", ProfileKind.WallSweep, "Наличник «Ступенчатый 100»", "100×28",
            new Outline(0, -50).L(28, -50).L(28, -28).L(20, -28).L(20, 2).L(12, 2).L(12, 50).L(0, 50).Close());
        // A lip at X 50…62 rises to Y -40, above steps 18 mm wide and 24 mm tall. The span from
        // -40 to -128 is 88, which gives "88×62".
        add("Премиум — Ар-деко", ProfileKind.WallSweep, "LED-карниз «Зиккурат-Свет»", "88×62",
            new Outline(0, -70).L(50, -70).L(50, -40).L(62, -40).L(62, -80).L(44, -80).L(44, -104).L(26, -104).L(26, -128).L(0, -128).Close());
        // Symmetric about X = 40, with steps at X 10/70, 24/56 and a centre at Y -18.
        add("Премиум — Ар-деко", ProfileKind.WallSweep, "Потолочная рамка «Ступенчатая 80»", "18×80",
            new Outline(0, 0).L(80, 0).L(80, -6).L(70, -6).L(70, -12).L(56, -12).L(56, -18).L(24, -18).L(24, -12)
                         .L(10, -12).L(10, -6).L(0, -6).Close());
        // A T shape. The stem at X -8…0, Y -3…3 goes into the wall, and a 3 mm flange spans Y
        // -10…10, which gives "20×11".
        add("Премиум — Ар-деко", ProfileKind.WallSweep, "Латунная Т-вставка «Bezel 20»", "20×11",
            new Outline(-8, -3).L(0, -3).L(0, -10).L(3, -10).L(3, 10).L(0, 10).L(0, 3).L(-8, 3).Close());
        add("Премиум — Ар-деко", ProfileKind.WallSweep, "Молдинг рамочный «Луч 50» со ступенями и валиком", "50×20",
            new Outline(0, -25).L(8, -25).L(8, -15).L(14, -15).L(14, -6).A(18.243, -4.243, 20, 0).A(18.243, 4.243, 14, 6)
                               .L(14, 15).L(8, 15).L(8, 25).L(0, 25).Close());
        add("Премиум — Ар-деко", ProfileKind.WallSweep, "Плинтус «Ночной бульвар 120» с подсветкой пола", "120×20",
            new Outline(0, 0).L(8, 0).L(8, 14).L(20, 14).L(20, 104).L(14, 104).L(14, 116).L(10, 120).L(0, 120).Close());

        // === Премиум — универсальные ===
        add("Премиум — универсальные", ProfileKind.WallSweep, "Плинтус «Модерн 100×16» с микрофаской", "100×16",
            new Outline(0, 0).L(16, 0).L(16, 99).L(15, 100).L(0, 100).Close());
        // The face slopes from (14,66) to (8,80), setting back 6 mm over the top 14 mm.
        add("Премиум — универсальные", ProfileKind.WallSweep, "Плинтус «Скос 80»", "80×14",
            new Outline(0, 0).L(14, 0).L(14, 66).L(8, 80).L(0, 80).Close());
        add("Премиум — универсальные", ProfileKind.WallSweep, "Алюминиевый плинтус «Line Light 80» с LED-щелью", "80×12",
            new Outline(0, 0).L(12, 0).L(12, 68).L(9, 68).L(9, 74).L(12, 74).L(12, 80).L(0, 80).Close());
        // (48,-50), (39.213,-71.213) and (18,-80) each lie 30 mm from (18,-50).
        add("Премиум — универсальные", ProfileKind.WallSweep, "LED-карниз «Soft-Box 48»", "50×48",
            new Outline(0, -60).L(40, -60).L(40, -30).L(48, -30).L(48, -50).A(39.213, -71.213, 18, -80).L(0, -80).Close());
        add("Премиум — универсальные", ProfileKind.Reveal, "Теневой шов у пола «Zero»", "10×12",
            Outline.Poly(0, 0, -12.5, 0, -12.5, 10, 0, 10));
        add("Премиум — универсальные", ProfileKind.WallSweep, "Наличник «Flat 70×12»", "70×12",
            new Outline(0, -35).L(11, -35).A(11.707, -34.707, 12, -34).L(12, 34).A(11.707, 34.707, 11, 35).L(0, 35).Close());
        // (46,-5), (17.009,-17.009) and (5,-46) each lie 41 mm from (46,-46), since 46 − 5 = 41.
        add("Премиум — универсальные", ProfileKind.WallSweep, "Карниз-падуга «Cove 50»", "50×50",
            new Outline(0, 0).L(50, 0).L(50, -5).L(46, -5).A(17.009, -17.009, 5, -46).L(5, -50).L(0, -50).Close());
        add("Премиум — универсальные", ProfileKind.WallSweep, "Молдинг «Bevel 30×12»", "30×12",
            new Outline(0, -15).L(4, -15).L(12, -5).L(12, 11).A(10.828, 13.828, 8, 15).L(0, 15).Close());
        add("Премиум — универсальные", ProfileKind.WallSweep, "Рейка «Groove 40×14»", "40×14",
            new Outline(0, -20).L(12, -20).L(14, -18).L(14, -3).L(11, -3).L(11, 3).L(14, 3).L(14, 18).L(12, 20).L(0, 20).Close());
        // The lip at X 9…12 hangs to Y -12, leaving a channel at X 3…9 open below Y 0. The extents
        // X -50…12 and Y -30…3 give "33×62".
        add("Премиум — универсальные", ProfileKind.StairNosing, "Ступенная накладка «Nose LED 62×33»", "33×62",
            new Outline(3, -30).L(0, -30).L(0, 0).L(-50, 0).L(-50, 3).L(12, 3).L(12, -12).L(9, -12).L(9, 0).L(3, 0).Close());
    }
}
