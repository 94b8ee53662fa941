/*
 * Defines seven palettes of hex colour strings and turns each into a GraphicStyle holding one
 * override rule per category. All calls Build on every palette, so each call returns new
 * GraphicStyle objects. Build parses each hex through C, derives two blended colours with Mix, and
 * adds rules through a local Rule helper. StyleApplier.Apply and Reset walk this rule list in the
 * order it is built.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelvaLix.Styles
{
    /// <summary>
    /// Встроенные стили-палитры. Цвет элемента = его категория, поэтому палитра — это
    /// цвет на каждую категорию плюс фон области чертежа.
    /// </summary>
    public static class StylePresets
    {
        /// <summary>
        /// Background becomes the style's background and Swatches are copied as is. The other
        /// fields become category colours in Build. Each string needs at least six hex digits or C
        /// throws when All is called.
        /// </summary>
        private static readonly StylePalette PrivavexNight = new StylePalette
        {
            Name = "Privavex Night",
            Description = "Тёплый чёрный фон, светлые линии, красный разрез. Для аксонометрий и разрезов.",
            Background = "1A1311", SurfaceDark = "2A2220", SurfaceMid = "3B3230", SurfaceLight = "4A403D",
            Line = "D9D1CE", LineMuted = "8C807C", CutLine = "F2ECE9", Cut = "C73A28", CutAccent = "E2563A",
            Structure = "C73A28", Door = "8E2A1E", Glass = "F08A6A", Roof = "4A1F18", Light = "FFD9C7",
            Swatches = new[] { "1A1311", "2A2220", "3B3230", "F2ECE9", "C73A28", "E2563A" }
        };

        private static readonly StylePalette VanillaBean = new StylePalette
        {
            Name = "Vanilla Bean",
            Description = "Ванильный фон, линии цвета Bean, разрез Blood Red, каркас Dark Green.",
            Background = "F3E3B2", SurfaceDark = "E6D29C", SurfaceMid = "EBDAA8", SurfaceLight = "F8EDCC",
            Line = "310F10", LineMuted = "9C8466", CutLine = "310F10", Cut = "74070D", CutAccent = "46462A",
            Structure = "46462A", Door = "74070D", Glass = "46462A", Roof = "5A1A16", Light = "FFF6DA",
            Swatches = new[] { "F3E3B2", "46462A", "74070D", "310F10" }
        };

        private static readonly StylePalette Caesar = new StylePalette
        {
            Name = "Caesar",
            Description = "Чёрный фон, белые линии, бордовый разрез. Строго и контрастно.",
            Background = "0B0B0B", SurfaceDark = "161616", SurfaceMid = "222222", SurfaceLight = "2E2E2E",
            Line = "E6E6E6", LineMuted = "6E6E6E", CutLine = "FFFFFF", Cut = "6D001A", CutAccent = "8A0F2A",
            Structure = "6D001A", Door = "4A0012", Glass = "B3667A", Roof = "3A000E", Light = "FFFFFF",
            Swatches = new[] { "000000", "222222", "6D001A", "FFFFFF" }
        };

        private static readonly StylePalette NoirGold = new StylePalette
        {
            Name = "Noir Gold",
            Description = "Графитовый фон, золотой контур разреза и каркас, винный разрез.",
            Background = "19171B", SurfaceDark = "252628", SurfaceMid = "2F3033", SurfaceLight = "3A3B3E",
            Line = "D9D4C7", LineMuted = "6E6A60", CutLine = "D29F22", Cut = "5D0018", CutAccent = "7A1027",
            Structure = "D29F22", Door = "5D0018", Glass = "D29F22", Roof = "3D0010", Light = "F2D27A",
            Swatches = new[] { "19171B", "252628", "D29F22", "5D0018" }
        };

        private static readonly StylePalette RoyalPurple = new StylePalette
        {
            Name = "Royal Purple",
            Description = "Глубокий фиолетовый фон, пурпурный разрез, золотые акценты.",
            Background = "1F0035", SurfaceDark = "390040", SurfaceMid = "45084C", SurfaceLight = "52105A",
            Line = "E6D3EA", LineMuted = "7A5A80", CutLine = "C7940E", Cut = "5A0060", CutAccent = "6E1076",
            Structure = "C7940E", Door = "2A0045", Glass = "C7940E", Roof = "2A0030", Light = "F0C75A",
            Swatches = new[] { "1F0035", "390040", "5A0060", "C7940E" }
        };

        /// <summary>
        /// Cut and CutAccent are equal here, so large and thin elements in section get one colour.
        /// </summary>
        private static readonly StylePalette SamuraiRed = new StylePalette
        {
            Name = "Samurai Red",
            Description = "Светлый фон, тёмно-синие линии, ярко-красный разрез.",
            Background = "F0F0F2", SurfaceDark = "DADBDF", SurfaceMid = "E4E5E8", SurfaceLight = "FFFFFF",
            Line = "111822", LineMuted = "8A8F98", CutLine = "111822", Cut = "EB0029", CutAccent = "EB0029",
            Structure = "111822", Door = "EB0029", Glass = "9AA3AE", Roof = "3A3F48", Light = "FFFFFF",
            Swatches = new[] { "F0F0F2", "111822", "EB0029" }
        };

        /// <summary>
        /// Line, CutLine, CutAccent, Structure and Glass all share one colour in this palette.
        /// </summary>
        private static readonly StylePalette Majolica = new StylePalette
        {
            Name = "Majolica",
            Description = "Персиковый фон, изумрудные линии и каркас, бордовый разрез.",
            Background = "F4DABF", SurfaceDark = "EACBAA", SurfaceMid = "EED2B5", SurfaceLight = "FBEBDC",
            Line = "0D3D3A", LineMuted = "8A9B8E", CutLine = "0D3D3A", Cut = "6C171E", CutAccent = "0D3D3A",
            Structure = "0D3D3A", Door = "6C171E", Glass = "0D3D3A", Roof = "6C171E", Light = "FFF4E6",
            Swatches = new[] { "F4DABF", "0D3D3A", "6C171E" }
        };

        /// <summary>Все встроенные стили.</summary>
        public static List<GraphicStyle> All()
        {
            // The list follows the palette order above and is rebuilt on every call.
            return new List<GraphicStyle>
            {
                Build(PrivavexNight), Build(VanillaBean), Build(Caesar), Build(NoirGold),
                Build(RoyalPurple), Build(SamuraiRed), Build(Majolica)
            };
        }

        private static GraphicStyle Build(StylePalette p)
        {
            var style = new GraphicStyle
            {
                Name = p.Name,
                Description = p.Description,
                Background = C(p.Background)
            };
            // Swatches keep the palette order.
            foreach (var s in p.Swatches) style.Swatches.Add(C(s));

            var fillDark = C(p.SurfaceDark); // поверхность: тёмная заливка
            var fillMid = C(p.SurfaceMid);  // поверхность: средняя заливка
            var fillLight = C(p.SurfaceLight); // светлая заливка
            var ln = C(p.Line);             // линии контуров
            var lm = C(p.LineMuted);        // второстепенные линии
            var cl = C(p.CutLine);          // линии в разрезе
            var ct = C(p.Cut);              // разрез: крупные элементы
            var ca = C(p.CutAccent);        // разрез: тонкие элементы
            var st = C(p.Structure);        // каркас
            var dr = C(p.Door);             // двери
            var gl = C(p.Glass);            // стекло
            var roof = C(p.Roof);           // кровля
            var lt = C(p.Light);            // светильники
            // Halfway between background and dark fill: with a black background and white fill,
            // Mix gives 128 per channel.
            var ground = Mix(C(p.Background), fillDark, 0.5);

            // Arguments run surface fill, surface line, surface weight, cut fill, cut line, cut
            // weight, transparency. A null colour or a 0 weight or transparency makes
            // BuildOverride leave that setting unset.
            void Rule(BuiltInCategory cat, Color fill, Color line, int lineWeight,
                      Color cutFill, Color cutLine, int cutLineWeight, int transparency = 0) =>
                style.Rules.Add(new CategoryStyle
                {
                    Category = cat,
                    SurfaceFill = fill,
                    SurfaceLine = line,
                    SurfaceLineWeight = lineWeight,
                    CutFill = cutFill,
                    CutLine = cutLine,
                    CutLineWeight = cutLineWeight,
                    Transparency = transparency
                });

            // ---- Стены, перекрытия, потолки, кровли ----
            Rule(BuiltInCategory.OST_Walls, fillDark, ln, 1, ct, cl, 3);
            // Walls get the heaviest cut line, 3, against 2 here; floors also use the accent cut
            // fill for thinner elements.
            Rule(BuiltInCategory.OST_Floors, fillMid, ln, 1, ca, cl, 2);
            // The ceiling fill is a blend halfway between the dark and mid fills.
            Rule(BuiltInCategory.OST_Ceilings, Mix(fillDark, fillMid, 0.5), lm, 1, ct, cl, 2);
            Rule(BuiltInCategory.OST_Roofs, roof, ln, 1, ct, cl, 2);
            // ---- Лестницы, ограждения, пандусы ----
            Rule(BuiltInCategory.OST_Stairs, fillLight, cl, 1, ca, cl, 2);
            Rule(BuiltInCategory.OST_StairsRailing, fillLight, cl, 1, ca, cl, 1);
            Rule(BuiltInCategory.OST_Ramps, fillLight, cl, 1, ca, cl, 2);
            // ---- Конструктив: каркас ----
            Rule(BuiltInCategory.OST_StructuralColumns, st, cl, 1, ca, cl, 2);
            Rule(BuiltInCategory.OST_Columns, st, cl, 1, ca, cl, 2);
            Rule(BuiltInCategory.OST_StructuralFraming, st, cl, 1, ca, cl, 2);
            // ---- Проёмы и витражи ----
            Rule(BuiltInCategory.OST_Doors, dr, cl, 1, ct, cl, 1);
            // Windows at 60 and curtain panels at 70 are the only rules with surface transparency.
            Rule(BuiltInCategory.OST_Windows, gl, cl, 1, ct, cl, 1, 60);
            Rule(BuiltInCategory.OST_CurtainWallPanels, gl, cl, 1, ct, cl, 1, 70);
            // Mullions use the outline colour as fill, and the cut-line colour as their cut fill.
            Rule(BuiltInCategory.OST_CurtainWallMullions, ln, cl, 1, cl, cl, 1);
            // ---- Мебель и оборудование ----
            Rule(BuiltInCategory.OST_Furniture, fillMid, ln, 1, ca, cl, 1);
            Rule(BuiltInCategory.OST_Casework, fillMid, ln, 1, ca, cl, 1);
            Rule(BuiltInCategory.OST_GenericModel, fillMid, ln, 1, ca, cl, 1);
            Rule(BuiltInCategory.OST_SpecialityEquipment, fillMid, ln, 1, ca, cl, 1);
            Rule(BuiltInCategory.OST_PlumbingFixtures, fillMid, ln, 1, ca, cl, 1);
            // Fixtures take the light colour on surfaces and the glass colour when cut.
            Rule(BuiltInCategory.OST_LightingFixtures, lt, cl, 1, gl, cl, 1);
            // ---- Рельеф ----
            Rule(BuiltInCategory.OST_Topography, ground, lm, 1, fillMid, lm, 1);
            // A raw numeric category gets the same rule as topography. If the document can't
            // resolve it, GetCategory returns null and Apply skips it.
            Rule((BuiltInCategory)(-2001079), ground, lm, 1, fillMid, lm, 1);
            // ---- Оси и уровни ----
            Rule(BuiltInCategory.OST_Grids, null, lm, 0, null, null, 0);
            // Grids and levels get no fills and no weights; only their projection line colour
            // changes.
            Rule(BuiltInCategory.OST_Levels, null, lm, 0, null, null, 0);

            return style;
        }

        private static Color C(string hex)
        {
            // "#FF8000" gives Color(255, 128, 0). Fewer than six digits throws, and characters
            // past six are ignored.
            hex = hex.TrimStart('#');
            return new Color(
                Convert.ToByte(hex.Substring(0, 2), 16),
                Convert.ToByte(hex.Substring(2, 2), 16),
                Convert.ToByte(hex.Substring(4, 2), 16));
        }

        /// <summary>Смешивает два цвета. t=0 даёт первый, t=1 второй.</summary>
        private static Color Mix(Color a, Color b, double t)
        {
            // Black with white at t = 0.5: 0 + 255 × 0.5 = 127.5, which Math.Round's default
            // to-even rounding makes 128.
            byte L(byte x, byte y) => (byte)Math.Round(x + (y - x) * t);
            return new Color(L(a.Red, b.Red), L(a.Green, b.Green), L(a.Blue, b.Blue));
        }
    }
}
