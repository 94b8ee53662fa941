/*
 * Builds the catalog of plugin tools as Feature records, each holding an id, a section, a title, a
 * glyph, a one-line description and a Run delegate that passes the app object to that tool's own
 * Run method. All() creates a fresh list on every call by running the Add methods in a fixed
 * order, and that order is the order the tools appear in the result. Visible() filters that list
 * through the bureau license check, hiding features flagged Bureau when the check is false. The
 * section strings are shared by the Feature entries and the Sections array.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelvaLix.Licensing;
using PelvaLix.Presentation;

namespace PelvaLix.Presentation
{
    // Каталог инструментов плагина: каждый инструмент описан Feature (раздел, название,
    // значок, описание, запуск). Инструменты бюро видны только при лицензии бюро.
    internal static class Hub
    {
        /// <summary>
        /// Section names also serve as the grouping key: each Feature's Section is set to one of
        /// these constants, so changing one changes the group label everywhere it is used.
        /// </summary>
        public const string Board = "Планшет и графика";
        public const string Diagrams = "Схемы";
        public const string Series = "Серии и анимация";
        public const string Craft = "Макет и коллаж";
        public const string Defense = "Защита проекта";
        public const string Client = "Для клиента";

        /// <summary>
        /// Section display order; all six constants appear once, and every Feature built below uses
        /// one of them.
        /// </summary>
        public static readonly string[] Sections =
        {
            Board, Diagrams, Series, Craft, Defense, Client
        };

        /// <summary>
        /// Each call allocates new Feature objects, so callers may filter or reorder the result
        /// without affecting later calls; the 13 ids added here are all distinct.
        /// </summary>
        public static List<Feature> All()
        {
            var f = new List<Feature>();
            AddBoard(f);
            AddStyles(f);
            AddCritic(f);
            AddBubbles(f);
            AddFlows(f);
            AddFormSteps(f);
            AddSun(f);
            AddStoryboard(f);
            AddLaser(f);
            AddCollage(f);
            AddSlideshow(f);
            AddMoodboard(f);
            AddClientQr(f);
            return f;
        }

        /// <summary>
        /// Queries the license once per call; with a bureau license every feature is returned,
        /// otherwise only those whose Bureau flag is false, which in this catalog drops only the
        /// moodboard entry.
        /// </summary>
        public static List<Feature> Visible()
        {
            bool bureau = LicenseClient.Bureau();
            return All().Where(x => bureau || !x.Bureau).ToList();
        }

        /// <summary>
        /// Run wraps the tool's static entry point in a lambda, so that method is called only when
        /// the delegate is invoked, not when the catalog is built.
        /// </summary>
        private static void AddBoard(List<Feature> list)
        {
            list.Add(new Feature
            {
                Id = "board",
                Section = Board,
                Title = "Планшет одной кнопкой",
                Glyph = "A1",
                Tagline = "Лист A1/A0 сам: план, разрез, аксонометрия, взрыв-схема, экспликация, север и масштаб.",
                Run = app => BoardFeature.Run(app)
            });
        }

        private static void AddStyles(List<Feature> list)
        {
            list.Add(new Feature
            {
                Id = "styles",
                Section = Board,
                Title = "Стиль подачи",
                Glyph = "Аа",
                Tagline = "Пять графических стилей одним нажатием: минимал, графит, тушь, архвиз, чертёж бюро. На копиях видов.",
                Run = app => StylesFeature.Run(app)
            });
        }

        private static void AddCritic(List<Feature> list)
        {
            // Third entry of the board section; board, styles and critic together make up that
            // section.
            list.Add(new Feature
            {
                Id = "critic",
                Section = Board,
                Title = "Строгий преподаватель",
                Glyph = "✓",
                Tagline = "Проверка листа перед печатью: оценка из 100 и конкретные правки — мелкий текст, наложения, север, масштабы.",
                Run = app => CriticFeature.Run(app)
            });
        }

        private static void AddBubbles(List<Feature> list)
        {
            // Bubbles and flows are the two entries of the diagrams section.
            list.Add(new Feature
            {
                Id = "bubbles",
                Section = Diagrams,
                Title = "Пузырьковая схема зонирования",
                Glyph = "◎",
                Tagline = "Помещения — кружки по площади, цвет — зона, линии — двери. Плюс градиент «публичное → приватное». Сразу на лист.",
                Run = app => BubblesFeature.Run(app)
            });
        }

        private static void AddFlows(List<Feature> list)
        {
            list.Add(new Feature
            {
                Id = "flows",
                Section = Diagrams,
                Title = "Потоки и маршруты",
                Glyph = "⇢",
                Tagline = "Пути от входа до каждого помещения через двери: толщина — загрузка коридора, самый длинный путь в метрах. План приватности.",
                Run = app => FlowsFeature.Run(app)
            });
        }

        private static void AddFormSteps(List<Feature> list)
        {
            // First of three entries in the series section; they come out as form steps, sun,
            // storyboard because that is the call order in All().
            list.Add(new Feature
            {
                Id = "formsteps",
                Section = Series,
                Title = "Шаги формообразования",
                Glyph = "1→4",
                Tagline = "Revit сам снимает аксонометрию после каждого изменения формы — потом лист «шаг 1 → шаг N» с подписями и стрелками.",
                Run = app => SeriesFormSteps.Run(app)
            });
        }

        private static void AddSun(List<Feature> list)
        {
            list.Add(new Feature
            {
                Id = "sun",
                Section = Series,
                Title = "Солнце по часам",
                Glyph = "☀",
                Tagline = "Тени на 21 июня, 21 декабря или свою дату по часам: лист-сетка кадров в проекте, по желанию — ещё и GIF.",
                Run = app => SeriesSun.Run(app)
            });
        }

        private static void AddStoryboard(List<Feature> list)
        {
            list.Add(new Feature
            {
                Id = "storyboard",
                Section = Series,
                Title = "Раскадровка прохода",
                Glyph = "▶",
                Tagline = "Камеры на высоте глаз идут от входа по комнатам: лист-раскадровка в проекте, по желанию — кадры и GIF для слайдов.",
                Run = app => SeriesStoryboard.Run(app)
            });
        }

        private static void AddLaser(List<Feature> list)
        {
            // Laser and collage are the only two entries in the craft section.
            list.Add(new Feature
            {
                Id = "laser",
                Section = Craft,
                Title = "Макет для лазерной резки",
                Glyph = "✂",
                Tagline = "Стены с проёмами, плиты и крыши — в DXF под стол лазера: раскладка, номера деталей, шипы.",
                Run = app => LaserFeature.Run(app)
            });
        }

        private static void AddCollage(List<Feature> list)
        {
            list.Add(new Feature
            {
                Id = "collage",
                Section = Craft,
                Title = "Слои для коллажа",
                Glyph = "▦",
                Tagline = "Слои одного вида для коллажа: линии, заливки, тени и цветные маски — пиксель в пиксель, на листе проекта; по желанию — PNG для Photoshop.",
                Run = app => CollageFeature.Run(app)
            });
        }

        private static void AddSlideshow(List<Feature> list)
        {
            // Sole entry of the defense section, so that section holds one feature whether or not
            // a bureau license is present.
            list.Add(new Feature
            {
                Id = "slideshow",
                Section = Defense,
                Title = "Режим презентации",
                Glyph = "▣",
                Tagline = "Листы и виды во весь экран: плавная смена слайдов, указка, клавиши как в PowerPoint. И PDF-презентация.",
                Run = app => SlideshowFeature.Run(app)
            });
        }

        private static void AddMoodboard(List<Feature> list)
        {
            // Bureau = true is set only here in this catalog; Visible() hides this entry without a
            // bureau license, while All() still returns it.
            list.Add(new Feature
            {
                Id = "moodboard",
                Section = Client,
                Title = "Мудборд → материалы",
                Glyph = "◐",
                Bureau = true,
                Tagline = "Картинка-референс → палитра из 5–7 цветов → ближайшие материалы библиотеки PRIVAVEX и лист-мудборд.",
                Run = app => MoodboardFeature.Run(app)
            });
        }

        private static void AddClientQr(List<Feature> list)
        {
            // Added last, so it comes last in both All() and Visible(); it shares the client
            // section with the moodboard entry but is not bureau-only.
            list.Add(new Feature
            {
                Id = "clientqr",
                Section = Client,
                Title = "Клиентская подача с QR",
                Glyph = "QR",
                Tagline = "QR-код на 3D-тур, видео или Telegram — на листы, с подписью. И ведомость материалов для клиента.",
                Run = app => ClientQrFeature.Run(app)
            });
        }
    }
}
