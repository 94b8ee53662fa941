/*
 * Tags library items with interior style names. StyleDef holds one style's lists of name prefixes
 * and "@"-group entries for materials, families and profile types, and StyleCatalog.All fixes five
 * such styles. Tag walks the styles in that order, testing each one against every input item.
 * Matching materials and families get the style name added to their own Styles list in place.
 * Matching profile types are taken from ProfileCatalog.All rather than from the input, and are
 * gathered in a dictionary shared across all styles, so each profile type gets exactly one new
 * LibItem.
 */
using System.Collections.Generic;
using System.Linq;

namespace PelvaLix.Tools
{
    /// <summary>
    /// Курированный список визуальных стилей интерьера.
    /// Каждый стиль отбирает материалы, семейства и типы секций из имеющихся баз
    /// по префиксам имён.
    /// </summary>
    internal sealed class StyleDef
    {
        /// <summary>
        /// Tag adds this exact string to each matched item's Styles. The same text is also passed
        /// as a separate literal to ProfileComposites.NamesFor when the style's Profiles list is
        /// built.
        /// </summary>
        public string Name;     // ключ для матчинга/тегов
        public string About;    // характеристика
        /// <summary>
        /// Tag puts "NY " in front of each entry and a space after it, then does an ordinal,
        /// case-sensitive prefix test on the material name. The empty default means the style
        /// matches no materials.
        /// </summary>
        public string[] Materials = new string[0];   // префиксы имён материалов
        /// <summary>
        /// An "@" entry must equal the item's Group exactly once the "@" is removed. Any other
        /// entry is a case-insensitive prefix test, tried on the name as it stands and on "NY "
        /// plus the name with a leading "PRIVAVEX " removed. For example, the entry "NY Портал"
        /// matches "PRIVAVEX Портал угловой", because that name becomes "NY Портал угловой".
        /// </summary>
        public string[] Families = new string[0];    // префиксы имён семейств,
                                                     //   либо "@Группа" — все семейства группы
        public string[] Profiles = new string[0];    // префиксы имён типов секций,
                                                     //   либо "@Группа" — все типы группы
    }

    /// <summary>
    /// All is built once, when the static class is first used, so each ProfileComposites.NamesFor
    /// call runs only then. Tag reads All and ProfileCatalog.All and keeps no state between calls.
    /// </summary>
    internal static class StyleCatalog
    {
        /// <summary>
        /// Order here is the order in which style names are appended to an item's Styles.
        /// </summary>
        public static readonly IReadOnlyList<StyleDef> All = new List<StyleDef>
        {
            new StyleDef
            {
                // The literal passed to ProfileComposites.NamesFor at the end of this entry
                // repeats this Name. Renaming a style means changing both strings, or the style
                // loses its composite profile names. In Profiles, an "@" entry such as "@Премиум —
                // Неоклассика" is compared with ProfileDef.Group, and every other entry is a
                // prefix of ProfileDef.Title.
                Name = "Неоклассика",
                About = "Светлый камень, тёмная кровля, чёрный металл, латунь. Симметрия, карнизы, наличники, пилястры.",
                Materials = new[] { "ST-22", "ST-01", "ST-04", "ST-28", "PM-02", "PM-03", "PM-04", "WD-11",
                                    "FL-02", "FL-03", "MT-13", "MP-03", "MP-07", "FB-14", "FB-05",
                                    "LT-09", "MR-14", "GL-01", "CP-04", "WT-01" },
                Families = new[] { "@Классика", "NY Дверь с молдингами", "NY Дверь двустворчатая с молдингами",
                                   "NY Буазери", "NY Зеркало арочное", "NY Торшер с абажуром" },
                Profiles = new[] { "@Премиум — Неоклассика", "@Классика: фасад", "Карниз потолочный классический",
                                   "Карниз классический", "Молдинг классический", "Молдинг широкий",
                                   "Плинтус классический", "Наличник 90×16" }
                           .Concat(ProfileComposites.NamesFor("Неоклассика")).ToArray()
            },
            new StyleDef
            {
                Name = "Минимализм",
                About = "Чистые плоскости, скрытые двери и плинтусы, теневые швы, микроцемент, графит и светлый дуб.",
                Materials = new[] { "PM-01", "PM-02", "PM-05", "PM-19", "WL-11", "WL-12", "WL-16", "WD-05",
                                    "WD-10", "FL-04", "ST-24", "ST-25", "TL-01", "MP-07", "MT-06", "GL-02",
                                    "GL-06", "FB-04", "FB-03", "MR-01", "GR-10" },
                Families = new[] { "@Минимализм", "NY Диван модульный", "NY Диван угловой", "NY Дверь скрытая",
                                   "NY Окно в пол панорамное", "NY Окно в чёрной тонкой раме",
                                   "NY Шкаф распашной до потолка", "NY ТВ-тумба подвесная", "NY Профиль LED",
                                   "NY Светильник точечный встраиваемый", "NY Трековый", "NY Камин электрический",
                                   "NY Реечная панель 1200×2700 (рейка 20", "NY Кухонный остров" },
                Profiles = new[] { "@Премиум — Минимализм", "@Премиум — универсальные", "Плинтус теневой",
                                   "Карниз теневой", "Карниз под подсветку", "Теневой шов",
                                   "Плинтус прямой 60×12" }
                           .Concat(ProfileComposites.NamesFor("Минимализм")).ToArray()
            },
            new StyleDef
            {
                Name = "Джапанди",
                About = "Натуральный дуб, лён, ротанг, рейки и бумага. Низкая мебель, тёплые светлые стены.",
                Materials = new[] { "WD-04", "WD-05", "WD-01", "WD-16", "FL-06", "FL-07", "PM-02", "PM-03",
                                    "PM-07", "PM-11", "WL-02", "WL-09", "WL-11", "FB-01", "FB-03", "FB-08",
                                    "WK-02", "WK-04", "ST-23", "MP-07", "SV-07", "GR-14" },
                Families = new[] { "@Джапанди", "NY Реечная панель 1200×2700 (рейка 40",
                                   "NY Дверь гладкая с наличником", "NY Портал", "NY Подвесной светильник шар",
                                   "NY Стол журнальный круглый", "NY Ковёр круглый", "NY Ваза напольная" },
                Profiles = new[] { "@Премиум — Джапанди", "Рейка стеновая", "Молдинг полукруглый", "Плинтус скруглённый", "Плинтус прямой 80×12" }
                           .Concat(ProfileComposites.NamesFor("Джапанди")).ToArray()
            },
            new StyleDef
            {
                Name = "Лофт",
                About = "Кирпич, бетон, чёрный металл, тёмное дерево и кожа. Стеклянные перегородки в стальной раме.",
                Materials = new[] { "WL-28", "WL-29", "WL-18", "WL-19", "WL-23", "WL-24", "WD-08", "WD-10",
                                    "FL-08", "MT-08", "MT-11", "MT-21", "MT-22", "MP-07", "LT-04", "LT-06",
                                    "LT-08", "GL-01", "GL-16", "FB-19", "TL-06", "TL-09", "PM-19", "PM-20" },
                Families = new[] { "@Лофт", "NY Дверь рифлёное стекло в чёрной раме",
                                   "NY Дверь стеклянная в алюминиевой раме", "NY Дверь раздвижная",
                                   "NY Дверь входная металлическая", "NY Окно-витраж с импостами",
                                   "NY Стеллаж открытый", "NY Стул барный", "NY Подвесной светильник конус",
                                   "NY Трековый", "NY Кресло лаунж" },
                Profiles = new[] { "@Премиум — Лофт", "Плинтус прямой 100×15", "Руст прямоугольный",
                                   "Импост 50×50", "Поручень прямоугольный" }
                           .Concat(ProfileComposites.NamesFor("Лофт")).ToArray()
            },
            new StyleDef
            {
                Name = "Ар-деко",
                About = "Чёрный мрамор, латунь, бархат, глянец. Ступенчатые формы, каннелюры, лучи и веера.",
                Materials = new[] { "ST-13", "ST-15", "ST-12", "ST-02", "ST-18", "MP-03", "MP-04", "MT-14", "MP-07",
                                    "PG-20", "PG-15", "PM-14", "PM-17", "WD-15", "WD-09",
                                    "FB-14", "FB-13", "LT-10", "MR-06", "MR-17", "GL-15",
                                    "TL-26", "TL-30", "CP-08", "FL-03" },
                Families = new[] { "@Ар-деко", "NY Зеркало круглое Ø800 в латунной раме", "NY Люстра-кольцо",
                                   "NY Бра двустороннее цилиндр", "NY Дверь двустворчатая с молдингами",
                                   "NY Стул барный" },
                Profiles = new[] { "@Премиум — Ар-деко", "Карниз ступенчатый", "Молдинг широкий" }
                           .Concat(ProfileComposites.NamesFor("Ар-деко")).ToArray()
            },
        };

        /// <summary>Проставляет Styles всем объектам библиотеки по StyleDef.</summary>
        public static List<LibItem> Tag(List<LibItem> items)
        {
            // One LibItem per profile type across all styles, so a type matched by several styles
            // carries every style name.
            var tagged = new Dictionary<ProfileDef, LibItem>();
            // The styles are the outer loop, so each item's Styles list follows the catalog order.
            // The tagged dictionary lives outside this loop, so later styles find and extend
            // profile items that earlier styles created.
            foreach (var s in All)
            {
                // Every input item is tested once per style, so each call makes five passes over
                // items.
                foreach (var it in items)
                {
                    // Kind is compared with exact strings. Any other kind, including profile items
                    // already in the list, reaches the continue below and keeps its Styles
                    // unchanged.
                    bool match;
                    // Material codes must be followed by a space and are compared ordinally.
                    // "ST-01" matches "NY ST-01 Камень" but not "NY ST-011 …".
                    if (it.Kind == "Материалы")
                        match = s.Materials.Any(p => it.Name.StartsWith("NY " + p + " ", System.StringComparison.Ordinal));
                    else if (it.Kind == "Семейства")
                        match = s.Families.Any(p => p.StartsWith("@")
                            ? it.Group == p.Substring(1)
                            : it.Name.StartsWith(p, System.StringComparison.OrdinalIgnoreCase)
                              || ("NY " + (it.Name.StartsWith("PRIVAVEX ") ? it.Name.Substring("PRIVAVEX ".Length) : it.Name))
                                  .StartsWith(p, System.StringComparison.OrdinalIgnoreCase));
                    else continue;   // профили — через реальные типы ProfileCatalog ниже
                    // The duplicate check lets Tag run again on the same items without repeating
                    // style names.
                    if (match && !it.Styles.Contains(s.Name)) it.Styles.Add(s.Name);
                }
                // профили/типы секций — по реальным типам ProfileCatalog
                foreach (var d in ProfileCatalog.All.Where(d => s.Profiles.Any(p =>
                    p.StartsWith("@") ? d.Group == p.Substring(1)
                                      : d.Title.StartsWith(p, System.StringComparison.OrdinalIgnoreCase))))
                {
                    // The first style that matches a ProfileDef creates its LibItem, copying Group
                    // and Title and keeping the def itself in Tag. Later styles reuse that item.
                    // For example, a def matched by both Минимализм and Лофт ends with Styles
                    // holding Минимализм, then Лофт. A def that no style matches gets no item and
                    // is absent from the result.
                    if (!tagged.TryGetValue(d, out var li))
                        tagged[d] = li = new LibItem { Kind = "Профили", Group = d.Group, Name = d.Title, Tag = d };
                    // Each ProfileDef is visited once per style, so no duplicate check is needed
                    // here.
                    li.Styles.Add(s.Name);
                }
            }
            // Only the newly built profile items are returned. Materials and families are tagged
            // in place in the input list.
            return tagged.Values.ToList();
        }
    }
}
