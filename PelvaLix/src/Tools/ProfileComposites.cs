/*
 * Builds a fixed catalog of composite wall-sweep profiles, grouped by style, and the helpers that
 * measure, split, give materials to and resize them. Each entry is a set of part outlines in
 * millimetres plus key spans along X or Y. Fill and NamesFor read the catalog, which is built
 * once. Pieces, Bounds and SizeOf measure a profile by sampling every part outline through
 * ProfileEditor.Measure, and Units turns a composite into one definition per part. Resize fits one
 * AxisWarp per axis from the overall bounds and the key spans, then Warp maps every part through
 * that same pair, so the keys keep their sizes while the rest of the section stretches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace PelvaLix.Tools
{
    /// <summary>
    /// Типовые составные профили под стили.
    /// Каждый профиль — набор деталей (<see cref="ProfilePart"/>) с ключевыми размерами
    /// (<see cref="ProfileKey"/>): при точной вставке заказчик задаёт ГАБАРИТ, а детали
    /// масштабируются кусочно-линейно — ключевой размер остаётся неизменным, сечение
    /// тянется/сжимается по остальным осям. Все координаты — мм.
    /// </summary>
    internal static class ProfileComposites
    {
        /// <summary>
        /// Every definition created by Build gets this group name.
        /// </summary>
        public const string Group = "Премиум — Составные профили";

        /// <summary>
        /// Appends the definitions in Build order, so calling it twice on the same list adds each
        /// definition twice.
        /// </summary>
        public static void Fill(List<ProfileDef> list) => list.AddRange(_all.Select(a => a.Def));
        /// <summary>
        /// Matches the style by exact string equality. An unknown style gives an empty array.
        /// </summary>
        public static string[] NamesFor(string style) => (from a in _all where a.Style == style select a.Def.Name).ToArray();

        /// <summary>
        /// Filled by the static initializer before first use, so every caller shares the same
        /// ProfileDef instances.
        /// </summary>
        static readonly List<(string Style, ProfileDef Def)> _all = Build();

        /// <summary>
        /// Each call to B adds one (style, definition) pair. The order of the calls is the order
        /// that Fill and NamesFor return.
        /// </summary>
        static List<(string, ProfileDef)> Build()
        {
            var list = new List<(string, ProfileDef)>();
            // Shape is taken from parts[0], so every entry needs at least one part. Size is
            // computed last because SizeOf measures through Pieces, which reads the Parts and Keys
            // already set here.
            void B(string style, string name, string about, ProfileKey[] keys, ProfilePart[] parts)
            {
                var d = new ProfileDef { Group = Group, Kind = ProfileKind.WallSweep, Name = name, About = about, Parts = parts.ToList(), Keys = keys.ToList(), Shape = parts[0].Shape };
                d.Size = SizeOf(d);
                list.Add((style, d));
            }
            // Only gathers keys into an array, so each entry reads as one expression.
            ProfileKey[] K(params ProfileKey[] k) => k;

            // A key is a span from A to B on one axis. Here KY(-12, 0) is the 12 mm step at the
            // top of the body outline, and (-100, -80) is the 20 mm gap between the body bottom at
            // -80 and the band top at -100.
            B("Минимализм", "Карниз «Тень-фриз»", "Карниз-доска на теневом зазоре 12 мм у потолка и отдельная фризовая полоса ниже через шов 20 мм.",
                K(KY("Теневой зазор у потолка", -12, 0), KY("Шов между карнизом и фризом", -100, -80)),
                new[] { P("корпус", PartMat.Body, Outline.Poly(0, 0, 6, 0, 6, -12, 32, -12, 32, -80, 0, -80)),
                        P("фризовая полоса", PartMat.Band, R(0, -100, 10, -160)) });
            // The X key (193, 236) is the empty span between the LED strip's outer edge and the
            // diffuser's inner edge, so the slot depth stays fixed when the profile is resized.
            B("Минимализм", "Потолок «Световая линия»", "Ступень потолка из ГКЛ вдоль стены со световой щелью в торце: LED-лента в глубине щели и рассеиватель заподлицо.",
                K(KY("Высота световой щели", -70, -40), KX("Глубина щели", 193, 236)),
                new[] { P("короб ГКЛ", PartMat.Gkl, Outline.Poly(0, 0, 240, 0, 240, -40, 190, -40, 190, -70, 240, -70, 240, -120, 0, -120)),
                        P("LED-лента", PartMat.Led, R(190, -62, 193, -48)),
                        P("рассеиватель", PartMat.Diffuser, R(236, -70, 240, -40)) });
            B("Минимализм", "Карниз-ниша «Ковш LED»", "Ниша скрытой подсветки потолка на 60 мм ниже потолка, LED у бортика, внизу — гладкий фриз по стене.",
                K(KY("Зазор до потолка", -60, 0), KX("Ширина ниши", 16, 84)),
                new[] { P("корпус с нишей", PartMat.Body, Outline.Poly(0, -60, 16, -60, 16, -86, 96, -86, 96, -60, 110, -60, 110, -110, 16, -110, 16, -200, 0, -200)),
                        P("LED-лента", PartMat.Led, R(84, -86, 94, -83)) });
            B("Минимализм", "Карниз-полка «Wall-washer»", "Полка под потолком со щелью у стены: LED светит вниз и «омывает» стену светом.",
                K(KY("Глубина щели под LED", -124, -107)),
                new[] { P("полка", PartMat.Body, Outline.Poly(0, 0, 12, 0, 12, -80, 90, -80, 90, -124, 40, -124, 40, -104, 12, -104, 12, -110, 0, -110)),
                        P("LED-лента", PartMat.Led, R(16, -107, 32, -104)) });
            // The X key spans 0–15, where no part lies. It pins the empty gap between the
            // reference line and the LED strip.
            B("Минимализм", "Потолок «Парящий» с теневым профилем", "Ступень ГКЛ не доходит до стены: тёмный теневой профиль и LED-лента в зазоре дают «парящий» край потолка.",
                K(KX("Теневой зазор у стены", 0, 15)),
                new[] { P("ступень ГКЛ", PartMat.Gkl, R(22, 0, 300, -90)),
                        P("теневой профиль", PartMat.Metal, Outline.Poly(18, 0, 22, 0, 22, -90, 40, -90, 40, -92, 18, -92)),
                        P("LED-лента", PartMat.Led, R(15, -60, 18, -44)) });
            // The third part has negative X and ProfileKind.Reveal, so it lies on the other side
            // of x = 0 from the sweep parts. Units passes that kind on to its own type.
            B("Минимализм", "Плинтус «Float LED» с рустом", "Парящий плинтус с подсветкой пола в теневом зазоре и теневой руст в стене над плинтусом.",
                K(KY("Теневой зазор у пола", 0, 5), KY("Отступ руста от плинтуса", 90, 96)),
                new[] { P("плинтус", PartMat.Body, Outline.Poly(0, 0, 5, 0, 5, 8, 14, 8, 14, 90, 0, 90)),
                        P("LED-лента", PartMat.Led, R(6, 5, 13, 8)),
                        P("теневой руст", PartMat.Body, Outline.Poly(0, 96, -10, 96, -10, 106, 0, 106), ProfileKind.Reveal) });

            // Outline.A takes a midpoint and then an end point, the same pair Warp reads back as
            // MX/MY and X/Y. The arc starts at the previous point.
            B("Неоклассика", "Карниз «Дентикулы» с фризом", "Венец с гуськом и полочками, зубчатый пояс (сплошной брусок в сечении), облом под ним и гладкий фриз.",
                K(KY("Высота зубчатого пояса", -150, -120), KY("Высота фриза", -300, -172)),
                new[] { P("венец", PartMat.Body, new Outline(0, 0).L(150, 0).L(150, -8).L(144, -8).A(137.56, -21, 122, -34).A(106.44, -47, 100, -60).L(100, -66).L(96, -66).L(96, -96).L(90, -96)
                            .A(84.142, -110.142, 70, -116).L(70, -120).L(0, -120).Close()),
                        P("зубчатый пояс", PartMat.Band, R(0, -120, 56, -150)),
                        P("облом под поясом", PartMat.Body, new Outline(0, -150).L(48, -150).L(48, -154).A(43.899, -163.899, 34, -168).L(34, -172).L(0, -172).Close()),
                        P("фриз", PartMat.Band, R(0, -172, 12, -300)) });
            B("Неоклассика", "Комплект «Галерея» — карниз, фриз, картинная рейка", "Карниз-выкружка с валиком, гладкий фриз и картинная рейка с пазом для крючков по низу фриза.",
                K(KY("Высота фриза (отметка рейки)", -300, -84)),
                new[] { P("карниз", PartMat.Body, new Outline(0, 0).L(90, 0).L(90, -6).L(84, -6).A(41.574, -23.574, 24, -66).L(24, -72).L(18, -72).A(24, -78, 18, -84).L(0, -84).Close()),
                        P("фриз", PartMat.Band, R(0, -84, 6, -300)),
                        P("картинная рейка", PartMat.Body, new Outline(0, -345).L(10, -345).L(14, -341).L(14, -322).A(22, -314, 14, -306).L(14, -300).L(6, -300).L(6, -306).L(3, -306).L(3, -300).L(0, -300).Close()) });
            B("Неоклассика", "Карниз «Лампада» с LED-нишей", "Классический карниз с гуськом и выкружкой; сверху — ниша для подсветки потолка, на 50 мм ниже потолка.",
                K(KY("Зазор до потолка", -50, 0)),
                new[] { P("карниз с нишей", PartMat.Body, new Outline(0, -50).L(14, -50).L(14, -78).L(80, -78).L(80, -50).L(108, -50).L(108, -60).L(104, -60).A(98.44, -73, 85, -86).A(71.56, -99, 66, -112).L(66, -118).L(60, -118).A(31.716, -132.645, 20, -168).L(20, -176).L(0, -176).Close()),
                        P("LED-лента", PartMat.Led, R(64, -78, 74, -75)) });
            B("Неоклассика", "Плинтус «Латунь и руст»", "Плинтус с гуськом, латунная вставка заподлицо в пазу и теневой руст в стене на 20 мм выше.",
                K(KY("Ширина латунной вставки", 40, 46), KY("Отступ руста", 140, 160)),
                new[] { P("плинтус", PartMat.Body, new Outline(0, 0).L(20, 0).L(20, 40).L(17, 40).L(17, 46).L(20, 46).L(20, 110).L(16, 110).A(14.536, 115.5, 11, 121).A(7.464, 126.5, 6, 132).L(6, 140).L(0, 140).Close()),
                        P("латунная вставка", PartMat.Brass, R(17, 40, 20, 46)),
                        P("руст", PartMat.Body, Outline.Poly(0, 160, -8, 160, -8, 172, 0, 172), ProfileKind.Reveal) });
            // The only key runs along X from the cornice edge at 80 to the moulding start at 160,
            // so the 80 mm offset between the two parts is kept.
            B("Неоклассика", "Карниз «Двойная тяга» с потолочным молдингом", "Карниз-выкружка у стены и потолочный молдинг с валиком на отступе — рамка по периметру потолка.",
                K(KX("Отступ потолочного молдинга", 80, 160)),
                new[] { P("карниз", PartMat.Body, new Outline(0, 0).L(80, 0).L(80, -6).L(74, -6).A(38.645, -22.402, 24, -62).L(24, -68).L(18, -68).A(24, -74, 18, -80).L(0, -80).Close()),
                        P("потолочный молдинг", PartMat.Body, new Outline(160, 0).L(210, 0).L(210, -4).L(202, -4).A(185, -16, 168, -4).L(160, -4).Close()) });

            B("Ар-деко", "Карниз «Три пояса» с латунными швами", "Ступенчатый карниз из четырёх поясов, между ними глубокие теневые швы с латунными прутками.",
                K(KY("Высота верхнего пояса", -24, 0)),
                new[] { P("ступенчатый корпус", PartMat.Body, Outline.Poly(0, 0, 96, 0, 96, -24, 60, -24, 60, -30, 72, -30, 72, -54, 40, -54, 40, -60, 48, -60, 48, -84, 20, -84, 20, -90, 24, -90, 24, -114, 0, -114)),
                        P("латунь, верхний шов", PartMat.Brass, R(60, -29, 64, -25)),
                        P("латунь, средний шов", PartMat.Brass, R(40, -59, 44, -55)),
                        P("латунь, нижний шов", PartMat.Brass, R(20, -89, 24, -85)) });
            B("Ар-деко", "Карниз «Зиккурат LED» с латунным кантом", "Ступенчатый карниз-зиккурат с нишей подсветки потолка и латунным кантом по бортику.",
                K(KY("Зазор до потолка", -60, 0), KX("Ширина ниши", 14, 56)),
                new[] { P("ступенчатый корпус", PartMat.Body, Outline.Poly(0, -60, 14, -60, 14, -84, 70, -84, 70, -60, 84, -60, 84, -90, 64, -90, 64, -112, 44, -112, 44, -134, 24, -134, 24, -156, 0, -156)),
                        P("LED-лента", PartMat.Led, R(56, -84, 66, -81)),
                        P("латунный кант", PartMat.Brass, R(84, -90, 87, -60)) });
            B("Ар-деко", "Плинтус «Бульвар» ступенчатый с латунью и LED", "Ступенчатый плинтус на теневом зазоре с подсветкой пола и латунной вставкой.",
                K(KY("Теневой зазор у пола", 0, 9)),
                new[] { P("плинтус", PartMat.Body, Outline.Poly(0, 0, 6, 0, 6, 12, 22, 12, 22, 70, 19, 70, 19, 76, 22, 76, 22, 90, 16, 90, 16, 110, 10, 110, 10, 130, 0, 130)),
                        P("LED-лента", PartMat.Led, R(8, 9, 20, 12)),
                        P("латунная вставка", PartMat.Brass, R(19, 70, 22, 76)) });
            // This entry has no keys, so Resize passes empty anchor lists to AxisWarp.Fit on both
            // axes.
            B("Ар-деко", "Пояс «Каннелюры» с латунными кантами", "Стеновой пояс: три каннелюры, латунные канты сверху и снизу и отступающие полки.",
                System.Array.Empty<ProfileKey>(),
                new[] { P("пояс с каннелюрами", PartMat.Body, new Outline(0, -40).L(14, -40).L(14, -24).A(9, -16, 14, -8).A(9, 0, 14, 8).A(9, 16, 14, 24).L(14, 40).L(0, 40).Close()),
                        P("латунь, верхний кант", PartMat.Brass, R(0, 40, 18, 44)),
                        P("латунь, нижний кант", PartMat.Brass, R(0, -44, 18, -40)),
                        P("верхняя полка", PartMat.Band, R(0, 44, 10, 60)),
                        P("нижняя полка", PartMat.Band, R(0, -60, 10, -44)) });
            B("Ар-деко", "Потолок «Два уровня» с LED-щелью", "Двухуровневый край потолка из ГКЛ: между уровнями световая щель с LED, по краю — латунный кант.",
                K(KY("Высота LED-щели", -90, -70), KX("Глубина щели", 203, 220)),
                new[] { P("уровни ГКЛ", PartMat.Gkl, Outline.Poly(0, 0, 400, 0, 400, -70, 200, -70, 200, -90, 220, -90, 220, -160, 0, -160)),
                        P("LED-лента", PartMat.Led, R(200, -86, 203, -74)),
                        P("латунный кант", PartMat.Brass, R(400, -74, 404, 0)) });

            // The key (-7, 0) is the span between the LED strip top at -7 and y = 0. The part
            // outlines themselves start at y = 0.
            B("Джапанди", "Раскладка «Маваригэ-свет»", "Дубовая раскладка у потолка на теневом шве, сверху на рейке — LED-лента: мягкий свет в шве.",
                K(KY("Теневой зазор у потолка", -7, 0)),
                new[] { P("подложка", PartMat.Body, R(0, 0, 8, -50)),
                        P("дубовая рейка", PartMat.Oak, new Outline(8, -10).L(28, -10).A(29.414, -10.586, 30, -12).L(30, -44).A(29.414, -45.414, 28, -46).L(8, -46).Close()),
                        P("LED-лента", PartMat.Led, R(12, -10, 24, -7)) });
            B("Джапанди", "Пояс «Нагэси» с теневым швом", "Дубовая рейка на высоте двери, над ней теневой шов в стене и тонкая дубовая планка.",
                K(KY("Высота теневого шва", 45, 53)),
                new[] { P("дубовая рейка", PartMat.Oak, Outline.Poly(0, -45, 18, -45, 24, -39, 24, 43, 22, 45, 0, 45)),
                        P("теневой шов", PartMat.Body, Outline.Poly(0, 45, -6, 45, -6, 53, 0, 53), ProfileKind.Reveal),
                        P("верхняя планка", PartMat.Oak, new Outline(0, 53).L(8, 53).L(8, 72).A(7.414, 73.414, 6, 74).L(0, 74).Close()) });
            B("Джапанди", "Плинтус «Ири-хабаки» с теневыми швами", "Низкий дубовый плинтус: теневой шов в стене у пола и тонкий руст над плинтусом.",
                K(KY("Шов у пола", 0, 6), KY("Отступ верхнего руста", 80, 90)),
                new[] { P("дубовый плинтус", PartMat.Oak, new Outline(0, 6).L(14, 6).L(15, 7).L(15, 77).A(14.121, 79.121, 12, 80).L(0, 80).Close()),
                        P("теневой шов у пола", PartMat.Body, Outline.Poly(0, 0, -6, 0, -6, 6, 0, 6), ProfileKind.Reveal),
                        P("руст над плинтусом", PartMat.Body, Outline.Poly(0, 90, -4, 90, -4, 94, 0, 94), ProfileKind.Reveal) });
            B("Джапанди", "Короб «Сёдзи-свет»", "Дубовый короб у потолка, открытый вниз: LED внутри и матовый рассеиватель — свет как сквозь бумагу сёдзи.",
                K(KX("Ширина короба", 8, 62)),
                new[] { P("дубовый короб", PartMat.Oak, Outline.Poly(0, 0, 70, 0, 70, -60, 62, -60, 62, -8, 8, -8, 8, -60, 0, -60)),
                        P("LED-лента", PartMat.Led, R(30, -11, 40, -8)),
                        P("рассеиватель", PartMat.Diffuser, R(8, -58, 62, -54)) });

            B("Лофт", "Карниз «Швеллер Uplight»", "Стальной швеллер на 80 мм ниже потолка с LED-подсветкой вверх и стальная полоса-фриз ниже.",
                K(KY("Опуск от потолка", -80, 0), KX("Ширина швеллера", 4, 40)),
                new[] { P("швеллер", PartMat.Metal, Outline.Poly(0, -80, 4, -80, 4, -126, 56, -126, 56, -80, 60, -80, 60, -130, 0, -130)),
                        P("LED-лента", PartMat.Led, R(40, -126, 50, -123)),
                        P("стальная полоса", PartMat.Metal, R(0, -150, 3, -210)) });
            B("Лофт", "Карниз «Тень и трек»", "Теневой карниз у стены и накладной трек-канал для трековых светильников на отступе от стены.",
                K(KY("Теневой зазор у потолка", -14, 0), KX("Отступ трека от стены", 40, 150)),
                new[] { P("теневой карниз", PartMat.Body, Outline.Poly(0, 0, 10, 0, 10, -14, 40, -14, 40, -70, 0, -70)),
                        P("трек-канал", PartMat.Metal, Outline.Poly(150, 0, 190, 0, 190, -40, 186, -40, 186, -4, 154, -4, 154, -40, 150, -40)) });
            B("Лофт", "Плинтус «Сталь и тень»", "Стальная полоса-плинтус над теневым зазором с LED-подсветкой пола и руст в стене над ней.",
                K(KY("Зазор у пола", 0, 7)),
                new[] { P("стальная полоса", PartMat.Metal, R(0, 10, 5, 90)),
                        P("LED-лента", PartMat.Led, R(1, 7, 5, 10)),
                        P("руст", PartMat.Body, Outline.Poly(0, 90, -10, 90, -10, 98, 0, 98), ProfileKind.Reveal) });
            // Returned list feeds _all.
            return list;
        }

        /// <summary>
        /// Rectangle from two opposite corners, traced (x0,y0) → (x1,y0) → (x1,y1) → (x0,y1). The
        /// corners may come in any order, as in R(0, -100, 10, -160).
        /// </summary>
        static Outline R(double x0, double y0, double x1, double y1) => Outline.Poly(x0, y0, x1, y0, x1, y1, x0, y1);
        /// <summary>
        /// Kind defaults to WallSweep. Only reveal parts pass ProfileKind.Reveal.
        /// </summary>
        static ProfilePart P(string role, PartMat mat, Outline shape, ProfileKind kind = ProfileKind.WallSweep)
            => new ProfilePart { Role = role, Mat = mat, Shape = shape, Kind = kind };
        /// <summary>
        /// An X key. A and B are raw coordinates, and Resize later maps both through the X warp.
        /// </summary>
        static ProfileKey KX(string label, double a, double b) => new ProfileKey { Label = label, AlongX = true, A = a, B = b };
        /// <summary>
        /// Same as KX, but the span lies on the Y axis.
        /// </summary>
        static ProfileKey KY(string label, double a, double b) => new ProfileKey { Label = label, AlongX = false, A = a, B = b };

        /// <summary>Деталей у профиля — либо состав, либо сам профиль одной деталью.</summary>
        public static IEnumerable<ProfilePart> Pieces(ProfileDef def) => def.IsComposite
            ? def.Parts
            : new[] { new ProfilePart { Role = "профиль", Kind = def.Kind, Mat = PartMat.Body, Shape = def.Shape } };

        /// <summary>Габарит по габаритам всех деталей: вынос (Min–Max) и высота (Bottom–Top).</summary>
        public static (double Min, double Max, double Bottom, double Top) Bounds(ProfileDef def)
            => Bounds(Pieces(def).Select(p => p.Shape), def.Kind);
        /// <summary>
        /// Each outline is sampled into points, so arcs count through their sampled points. The
        /// flattened list and the kind go to ProfileEditor.Measure.
        /// </summary>
        public static (double Min, double Max, double Bottom, double Top) Bounds(IEnumerable<Outline> shapes, ProfileKind kind)
            => ProfileEditor.Measure(shapes.SelectMany(s => s.Sample()).ToList(), kind);
        /// <summary>
        /// Gives height first (Top − Bottom), then width (Max − Min), both formatted by
        /// ProfileEditor.Num and joined by "×".
        /// </summary>
        public static string SizeOf(ProfileDef def)
        {
            var b = Bounds(def);
            return ProfileEditor.Num(b.Top - b.Bottom) + "×" + ProfileEditor.Num(b.Max - b.Min);
        }

        // ── материалы ─────────────────────────────────────────────────

        /// <summary>Цвет док-картинки детали — RGB.</summary>
        public static string Hex(PartMat mat) => mat switch
        {
            PartMat.Band => "6B6E75",
            PartMat.Gkl => "A3A6AD",
            PartMat.Oak => "A9794B",
            PartMat.Metal => "141518",
            PartMat.Brass => "C29A5B",
            PartMat.Led => "FFC53D",
            PartMat.Diffuser => "F4F1E8",
            _ => "2A2C30"
        };

        /// <summary>
        /// The default arm covers Body and any value not listed.
        /// </summary>
        public static string MatName(PartMat mat) => mat switch
        {
            PartMat.Band => "второй цвет",
            PartMat.Gkl => "ГКЛ",
            PartMat.Oak => "дуб",
            PartMat.Metal => "чёрный металл",
            PartMat.Brass => "латунь",
            PartMat.Led => "LED",
            PartMat.Diffuser => "рассеиватель",
            _ => "под покраску"
        };

        /// <summary>
        /// Детали профиля для листинга: каждая отдельным типом — со своим именем
        /// («профиль · деталь») и своим материалом. Простой профиль идёт одной деталью.
        /// </summary>
        public static IEnumerable<(ProfileDef Whole, ProfileDef Piece, PartMat Mat)> Units(ProfileDef def)
        {
            // A simple profile yields itself as both whole and piece, with Body material.
            if (!def.IsComposite) { yield return (def, def, PartMat.Body); yield break; }
            // Each part becomes a definition that keeps the whole profile's Group and Size, not
            // its own. It takes the part's Kind, so reveals stay reveals, and its Name is "profile
            // · role" passed through Safe. Parts and Keys are not set on the piece.
            foreach (var part in def.Parts)
                yield return (def, new ProfileDef
                {
                    Group = def.Group, Kind = part.Kind, Name = Safe(def.Name + " · " + part.Role),
                    Size = def.Size, Shape = part.Shape
                }, part.Mat);
        }
        /// <summary>
        /// Swaps each character listed in Bad. A colon becomes an em dash and every other listed
        /// character a hyphen, so "A:B/C" becomes "A—B-C".
        /// </summary>
        static string Safe(string name)
        {
            const string Bad = "\\:{}[]|;<>?`~/*\"";
            // Replace swaps every occurrence of the character, not just the first.
            foreach (var c in Bad) name = name.Replace(c, c == ':' ? '—' : '-');
            return name;
        }

        /// <summary>
        /// True when any word occurs anywhere in n, ignoring case ordinally.
        /// </summary>
        static bool Has(string n, params string[] words) => words.Any(x => n.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>Существующий материал по назначению — свой доменный, иначе любой, чьё имя содержит слова; если нет — создаётся свой.</summary>
        public static ElementId MaterialFor(Document doc, PartMat mat, Dictionary<PartMat, ElementId> cache)
        {
            // Body and Band get no material, and the null return is not cached. SetTypeMaterial
            // treats a null material as nothing to do.
            if (mat == PartMat.Body || mat == PartMat.Band) return null;
            // A cached null, from an earlier failed creation, is also returned here without
            // retrying.
            if (cache.TryGetValue(mat, out var hit)) return hit;

            // Transparency 0 and shininess 30 stay unless the chosen case overrides them.
            string own; byte r, g, b; int transparency = 0; int shininess = 30;
            Func<string, bool> fits;
            // Each case sets three things: the name of the material created here, its colour, and
            // a matcher for existing material names. The default case serves Gkl and any other
            // value that gets this far.
            switch (mat)
            {
                case PartMat.Led: own = "Privavex · LED-свечение"; r = 255; g = 214; b = 120; shininess = 90;
                    // "LED" is matched case-sensitively through Contains. The other words go
                    // through Has, which ignores case.
                    fits = n => n.Contains("LED") || Has(n, "свечен", "светящ", "luminous"); break;
                case PartMat.Diffuser: own = "Privavex · Рассеиватель опал"; r = 246; g = 243; b = 234;
                    transparency = 35; fits = n => Has(n, "опалов", "рассеив", "молочн", "opal", "diffus"); break;
                case PartMat.Brass: own = "Privavex · Латунь"; r = 194; g = 154; b = 91; shininess = 100;
                    fits = n => Has(n, "латун", "brass"); break;
                case PartMat.Metal: own = "Privavex · Металл чёрный"; r = 30; g = 31; b = 34; shininess = 60;
                    // Needs both a "black" word and a "metal/steel" word in Russian, or one of the
                    // English phrases.
                    fits = n => (Has(n, "чёрн", "черн") && Has(n, "метал", "стал")) || Has(n, "black metal", "black steel"); break;
                case PartMat.Oak: own = "Privavex · Дуб"; r = 176; g = 132; b = 86;
                    fits = n => Has(n, "дуб", "oak"); break;
                default: own = "Privavex · ГКЛ под покраску"; r = 236; g = 236; b = 232; shininess = 10;
                    fits = n => Has(n, "гкл", "гипсокартон", "gypsum"); break;
            }
            // All materials in the document are read once and searched in memory.
            var mats = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().ToList();
            // An exact match on the own name wins. Otherwise, among fitting names, those starting
            // with "NY " come first, because OrderByDescending puts true before false, then the
            // shortest name.
            var m = mats.FirstOrDefault(x => x.Name == own)
                ?? mats.Where(x => fits(x.Name)).OrderByDescending(x => x.Name.StartsWith("NY ", StringComparison.Ordinal)).ThenBy(x => x.Name.Length).FirstOrDefault();
            // A material is created only when nothing matches. Colour, transparency and shininess
            // are set only on a new material, never on a found one. Material.Create changes the
            // document, so the caller must have a transaction open.
            if (m == null)
            {
                m = doc.GetElement(Material.Create(doc, own)) as Material;
                if (m != null) { m.Color = new Color(r, g, b); m.Transparency = transparency; m.Shininess = shininess; }
            }
            // Caches the result even when it is null, so one dictionary used across calls does
            // each lookup at most once per material.
            return cache[mat] = m?.Id;
        }

        /// <summary>Материал на тип профиля — именно на сам тип, не на экземпляр.</summary>
        public static bool SetTypeMaterial(ElementType type, ElementId material)
        {
            // A missing type or material counts as success, matching the null that MaterialFor
            // returns for Body and Band.
            if (type == null || material == null) return true;
            // Tries the built-in profile material parameter first, then a parameter named
            // "Материал" or "Material".
            var p = type.get_Parameter(BuiltInParameter.PROFILE_MATERIAL_PARAM) ?? type.LookupParameter("Материал") ?? type.LookupParameter("Material");
            // Returns false only when no writable ElementId parameter is found.
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.ElementId) return false;
            // The result of Parameter.Set is passed back unchanged.
            return p.Set(material);
        }

        // ── габаритная вставка: ключевые размеры остаются, остальное тянется ──

        /// <summary>
        /// Масштабирует все детали профиля под заказанный габарит: по каждой оси одна
        /// и та же функция деформации, общая для всех деталей, — сеченье «читается»
        /// как одно. Ключевые размеры (<see cref="ProfileDef.Keys"/>) фиксируются —
        /// через них строится кусочно-линейная функция оси (якоря текущий→целевой),
        /// так высота зубчатого пояса и ширина ниши LED остаются заданными.
        /// </summary>
        public static List<ProfilePart> Resize(ProfileDef def, double height, double width, IList<double> keys,
            out string problem, out List<ProfileKey> newKeys)
        {
            // On success the parts come back with problem null, or with a warning. On any
            // rejection the method returns null and newKeys stays null.
            problem = null;
            newKeys = null;
            // Measured on the original geometry. The warps map these extents onto the requested
            // width and height.
            var b = Bounds(def);
            // Null Keys are treated as no keys.
            var list = def.Keys ?? new List<ProfileKey>();
            var anchX = new List<(double A, double B, double Size)>();
            var anchY = new List<(double A, double B, double Size)>();
            // keys[i] overrides the size of def.Keys[i] by position. A missing or short list falls
            // back to each key's own Size. Keys are split by axis and keep their order.
            for (var i = 0; i < list.Count; i++)
            {
                var size = keys != null && i < keys.Count ? keys[i] : list[i].Size;
                (list[i].AlongX ? anchX : anchY).Add((list[i].A, list[i].B, size));
            }
            // Fit reports a factor in sx and sy. The messages below read a value under 0.05 as the
            // target being smaller than the keys need, and a value over 20 as too much stretch.
            var fx = AxisWarp.Fit(b.Min, b.Max, width, anchX, out var sx);
            var fy = AxisWarp.Fit(b.Bottom, b.Top, height, anchY, out var sy);
            // The X check is tested first, so when both axes fail the message names the width
            // ("Вынос").
            if (sx < 0.05 || sy < 0.05)
            {
                problem = (sx < 0.05 ? "Вынос" : "Высота") + " меньше суммы ключевых размеров — увеличьте габарит или уменьшите нишу/швы.";
                return null;
            }
            // Anything over 20 on either axis is refused outright.
            if (sx > 20 || sy > 20)
            {
                problem = "Слишком большой габарит при таких ключевых размерах.";
                return null;
            }
            var parts = new List<ProfilePart>();
            // Every piece goes through the same fx and fy, so the parts stay aligned with each
            // other.
            foreach (var p in Pieces(def))
            {
                var shape = Warp(p.Shape, fx, fy);
                // Fewer than two segments after ProfileEditor.Clean means the part collapsed. The
                // whole resize is abandoned, and parts already warped are dropped.
                if (shape == null || shape.Segments.Count < 2) { problem = "Деталь «" + p.Role + "» получилась мельче 1 мм — увеличьте размеры."; return null; }
                parts.Add(new ProfilePart { Role = p.Role, Kind = p.Kind, Mat = p.Mat, Shape = shape });
            }
            // Key spans are returned in the resized frame. Their endpoints are mapped through
            // their own axis warp.
            newKeys = list.Select(k => new ProfileKey
            {
                Label = k.Label, AlongX = k.AlongX,
                A = (k.AlongX ? fx : fy).Map(k.A), B = (k.AlongX ? fx : fy).Map(k.B)
            }).ToList();
            // Between 0.05 and 0.25 the parts are still returned, but problem carries a warning.
            // Callers must not read a non-null problem as failure on its own.
            if (sx < 0.25 || sy < 0.25) problem = "Профиль сильно сжат относительно ниши и швов — проверьте сечение.";
            return parts;
        }

        /// <summary>
        /// Деформация одного контура: x' = fx(x), y' = fy(y). Отрезки переносятся по
        /// концам; дуга остаётся дугой, если на её габарите обе оси растянуты одинаково,
        /// иначе заменяется ломаной.
        /// </summary>
        public static Outline Warp(Outline o, AxisWarp fx, AxisWarp fy)
        {
            // The new segments are collected here. The start point is mapped separately when the
            // outline is cleaned at the end.
            var segs = new List<ProfileSegment>();
            // px/py hold the previous end point in unwarped coordinates. An arc's circle is
            // rebuilt from it together with the arc's own mid and end points.
            double px = o.StartX, py = o.StartY;
            foreach (var s in o.Segments)
            {
                // A line needs only its end mapped, because its start is the previous mapped end.
                // An arc whose three points give no circle in ProfileEditor.Circle is mapped the
                // same way, as a straight line.
                if (!s.IsArc) { segs.Add(new ProfileSegment { X = fx.Map(s.X), Y = fy.Map(s.Y) }); } // линии переживают
                else if (!ProfileEditor.Circle(px, py, s.MX, s.MY, s.X, s.Y, out var cx, out var cy, out var r))
                    segs.Add(new ProfileSegment { X = fx.Map(s.X), Y = fy.Map(s.Y) });
                else
                {
                    // Start, mid and end angles are taken around the recovered centre.
                    var a0 = Math.Atan2(py - cy, px - cx);
                    var mid = Math.Atan2(s.MY - cy, s.MX - cx);
                    // end and forward are the end and midpoint angles measured from the start, as
                    // wrapped by ProfileEditor.Norm.
                    var end = ProfileEditor.Norm(Math.Atan2(s.Y - cy, s.X - cx) - a0);
                    var forward = ProfileEditor.Norm(mid - a0);
                    // The sweep takes whichever direction passes the midpoint. With start 0, mid
                    // π/2 and end π, forward π/2 ≤ π, so sweep is π. With mid at 3π/2, sweep is π
                    // − 2π = −π.
                    var sweep = forward <= end ? end : end - Math.Tau; // направление — через среднюю точку
                    // The arc's bounding box comes from 49 samples along the arc, not from the
                    // chord ends. Density is then judged over the span the arc really covers.
                    var xMin = double.MaxValue; var xMax = double.MinValue; var yMin = double.MaxValue; var yMax = double.MinValue;
                    for (var i = 0; i <= 48; i++)
                    {
                        var (x, y) = i == 0 ? (px, py) : Pt((double)i / 48);
                        xMin = Math.Min(xMin, x); xMax = Math.Max(xMax, x);
                        yMin = Math.Min(yMin, y); yMax = Math.Max(yMax, y);
                    }
                    (double X, double Y) Pt(double q)
                    {
                        // q = 1 returns the stored end exactly, so the warped chain ends on the
                        // same point the next segment starts from.
                        if (q >= 1) return (s.X, s.Y);
                        var th = a0 + sweep * q;
                        return (cx + r * Math.Cos(th), cy + r * Math.Sin(th));
                    }
                    // The arc stays an arc only when both warps report a density over its box and
                    // the two agree within a relative 1e-6, because equal scaling on both axes
                    // keeps a circle a circle. It is then remapped through its three points.
                    if (fx.Density(xMin, xMax, out var ax) && fy.Density(yMin, yMax, out var ay) && Math.Abs(ax - ay) <= 1e-6 * Math.Max(ax, ay))
                        segs.Add(new ProfileSegment { IsArc = true, MX = fx.Map(s.MX), MY = fy.Map(s.MY), X = fx.Map(s.X), Y = fy.Map(s.Y) });
                    else
                    {
                        // Дугу приближают вписанными отрезками: одно деление на 5°, не меньше 2
                        // и не больше 72. Число делений уменьшают, пока самая короткая хорда
                        // не станет не короче одного миллиметра.
                        var n = Math.Max(2, Math.Min(72, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 36))));
                        List<ProfileSegment> best = null;
                        // n drops by one after each rejected attempt. The loop stops as soon as
                        // best is set.
                        for (; n >= 1 && best == null; n--)
                        {
                            var list = new List<ProfileSegment>();
                            // Each attempt starts its chords from the warped start point of the
                            // arc.
                            var wx = fx.Map(px); var wy = fy.Map(py);
                            var shortest = double.MaxValue;
                            for (var i = 1; i <= n; i++)
                            {
                                var (x, y) = Pt((double)i / n);
                                var mx = fx.Map(x); var my = fy.Map(y);
                                // The chord length is measured after warping, so the 1 mm rule
                                // applies to the resized geometry.
                                shortest = Math.Min(shortest, Math.Sqrt((mx - wx) * (mx - wx) + (my - wy) * (my - wy)));
                                list.Add(new ProfileSegment { X = mx, Y = my });
                                wx = mx; wy = my;
                            }
                            // shortest holds the shortest warped chord in this attempt. n = 1 is always
                            // accepted, so best is never null after the loop. A heavily squeezed
                            // arc can therefore end up as one straight segment.
                            if (shortest >= 1 || n == 1) best = list;
                        }
                        // These straight pieces replace the arc.
                        segs.AddRange(best);
                    }
                }
                // Tracks the unwarped end, because the next arc's circle must be found in original
                // coordinates.
                px = s.X; py = s.Y;
            }
            // Cleaned from the mapped start point. Resize rejects a result with fewer than two
            // segments.
            return ProfileEditor.Clean(fx.Map(o.StartX), fy.Map(o.StartY), segs);
        }
    }
}
