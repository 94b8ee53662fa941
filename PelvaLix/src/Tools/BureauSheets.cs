/*
 * Builds a fixed catalogue of design-office sheet layouts, then creates the sheets the user picks
 * in a dialog and fills their zones. Build runs once at type initialisation and turns millimetre
 * rectangles and view-matching rules into SheetLayout records. Run shows BureauSheetsWindow with
 * those layouts and then calls TitleBlocksFor, which loads title blocks from the office template
 * when the project lacks them. Run then calls Create, which makes one transaction per sheet inside
 * a single group. Within each sheet, every zone gets project text, a best-scoring unused view
 * fitted by scale, or a grey outline with a label. Score, Place and Fit share the per-run sets of
 * used and already placed views.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using PelvaLix.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Interop;

namespace PelvaLix.Tools
{
    /// <summary>
    /// Design office: the PRIVAVEX album as ready sheets. Each sheet is a set of zones in real millimetres
    /// on a real frame size; views that already exist in the project are placed into the zones under two
    /// rules — right plan type (plan / elevation / ceiling / schedule …) and not already used elsewhere.
    /// Empty zones get a grey guide with a Russian label of what belongs there.
    /// </summary>
    internal static class BureauSheets
    {
        // Plans, ceiling plans (lighting plans may be floor plans), elevations (wall elevations may be
        // sections), nodes, schedules, legends and renders: the view types each zone may take.
        private static readonly ViewType[] VPlan = { ViewType.FloorPlan, ViewType.AreaPlan, ViewType.EngineeringPlan };
        private static readonly ViewType[] VCeil = { ViewType.CeilingPlan, ViewType.FloorPlan };
        private static readonly ViewType[] VElev = { ViewType.Elevation, ViewType.Section };
        private static readonly ViewType[] VNode = { ViewType.Section, ViewType.Detail, ViewType.DraftingView };
        private static readonly ViewType[] VTable = { ViewType.Schedule };
        private static readonly ViewType[] VLegend = { ViewType.Legend };
        private static readonly ViewType[] VRender = { ViewType.ThreeD, ViewType.Rendering };

        /// <summary>
        /// Pipe-separated words for building facades. Elev uses them as an exclusion so facade
        /// elevations never fill a wall-elevation zone.
        /// </summary>
        private const string Facades = "север|юг|восток|запад|north|south|east|west|фасад";

        /// <summary>
        /// The main zone on sheets with a side column starts at 6 mm from the left and top of the
        /// drawing field. It is 313 × 260 mm.
        /// </summary>
        private const double MX = 6;
        private const double MY = 6;
        private const double MW = 313;
        private const double MH = 260;
        /// <summary>
        /// The side column runs from 331 to 331 + 58 = 389 mm. That equals 6 + FW, so the column
        /// and the full-width zones share the same right edge.
        /// </summary>
        private const double CX = 331;
        private const double CW = 58;
        private const double FW = 383;

        // Denominators Fit may choose, finest first.
        private static readonly int[] Scales = { 1, 2, 5, 10, 15, 20, 25, 30, 40, 50, 75, 100, 125, 150, 200, 250, 300, 400, 500, 1000 };

        // Static initialisers run in textual order, so the layouts are built after the data above.
        public static readonly IReadOnlyList<SheetLayout> Layouts = Build();

        /// <summary>
        /// Titles and any other kind not listed fall through to "Текст". This label is printed in
        /// upper case on the outline of an empty zone.
        /// </summary>
        internal static string KindLabel(ZoneKind k) => k switch
        {
            ZoneKind.Plan => "План",
            ZoneKind.Elevation => "Развёртка",
            ZoneKind.Section => "Узел",
            ZoneKind.Table => "Таблица",
            ZoneKind.Legend => "Легенда",
            ZoneKind.Render => "Визуализация",
            ZoneKind.Image => "Изображение",
            ZoneKind.Swatches => "Материалы",
            ZoneKind.Openings => "Виды проёмов",
            _ => "Текст",
        };

        // ---- matching -------------------------------------------------------------------------

        // ё/Ё are one letter for search purposes.
        internal static string Norm(string s) => string.IsNullOrEmpty(s) ? ""
            : s.ToLowerInvariant().Replace('ё', 'е').Replace('a', 'а');

        /// <summary>
        /// Turns a "a|b|c" key list into normalised parts and drops empty ones. Null or "" gives an
        /// empty array, which matches nothing as a key and excludes nothing.
        /// </summary>
        private static string[] Split(string s) => string.IsNullOrEmpty(s)
            ? new string[0]
            : s.Split('|').Select(Norm).Where(x => x.Length > 0).ToArray();

        /// <summary>
        /// True when the normalised view name contains any normalised part as a substring. Matching
        /// is by fragment, so "стен" also hits "стена".
        /// </summary>
        private static bool NameHas(View v, params string[] parts)
        {
            string n = Norm(v.Name);
            return parts.Any(p => n.Contains(Norm(p)));
        }

        /// <summary>
        /// Builds a ViewMatch. With require true a view must hit at least one Keys fragment to
        /// qualify. With require false, type and Accept alone can qualify it, and Soft fragments
        /// only raise its score.
        /// </summary>
        private static ViewMatch M(ViewType[] types, string keys, bool require = true, string soft = null, string exclude = null,
            Func<View, bool> accept = null) =>
            new() { Types = types, Keys = Split(keys), Soft = Split(soft), Exclude = Split(exclude), Require = require, Accept = accept };

        /// <summary>
        /// Zone rectangles are in millimetres from the top-left of the drawing field, with y
        /// growing downward. Area.P later maps them onto the real title block.
        /// </summary>
        private static SheetZone Z(string name, ZoneKind kind, double x, double y, double w, double h, ViewMatch match = null,
            PlanStyle style = PlanStyle.Furniture, int variant = 0, Func<Document, string> content = null, string sample = null) =>
            new() { Name = name, Kind = kind, X = x, Y = y, W = w, H = h, Match = match, Style = style, Variant = variant, Content = content, Sample = sample };

        /// <summary>A 3-D view goes into a render zone only as a perspective camera or when it is named as a render.</summary>
        private static bool RenderOk(View v)
        {
            // Rendering views always qualify. Bracketed system names such as the default "{3D}"
            // view are refused, and so is anything that is not a View3D.
            if (v.ViewType == ViewType.Rendering) return true;
            if (v is not View3D d || (v.Name ?? "").StartsWith("{")) return false;
            return d.IsPerspective || NameHas(v, "визуал", "рендер", "камер");
        }

        /// <summary>
        /// Lets section views into wall-elevation zones only when their names say they are wall
        /// developments. Real elevation views pass by type.
        /// </summary>
        private static bool ElevOk(View v) => v.ViewType == ViewType.Elevation || NameHas(v, "разверт", "стен");

        private static bool SheetListOk(View v)
        {
            try
            {
                // Accepts only a schedule whose category is Sheets, so the "Состав проекта" zone
                // gets a sheet list and not some other table. Any API exception counts as a
                // non-match.
                return v is ViewSchedule s && s.Definition.CategoryId == new ElementId(BuiltInCategory.OST_Sheets);
            }
            catch { return false; }
        }

        /// <summary>
        /// An empty exclude string yields no exclusions. Legends are still ranked by the
        /// sheet-specific keys plus generic legend words.
        /// </summary>
        private static ViewMatch Legend(string keys) => M(VLegend, keys, soft: "условн|обознач|легенд", exclude: "");

        /// <summary>
        /// Room schedules and area schedules qualify here. The "отделк" exclusion keeps the
        /// finishes schedule for its own sheet.
        /// </summary>
        private static ViewMatch Rooms() => M(VTable, "экспликац|помещен|площад|тэп", exclude: "отделк");

        private static ViewMatch Render() => M(VRender, "визуал|рендер", require: false, soft: "камер|3d|3д|интерьер", accept: RenderOk);

        private static ViewMatch Elev() => M(VElev, "разверт", require: false, soft: "стена|стен", exclude: Facades, accept: ElevOk);

        /// <summary>
        /// Returns null for an empty name or one still holding the default placeholder text. In
        /// that case the title zone gets no text and shows its outline and label instead.
        /// </summary>
        private static string ProjectName(Document doc)
        {
            try
            {
                string n = doc.ProjectInformation?.Name;
                if (string.IsNullOrWhiteSpace(n) || Norm(n).Contains("project name") || Norm(n).Contains("название проекта")) return null;
                return n.Trim();
            }
            catch { return null; }
        }

        /// <summary>
        /// Placeholder addresses are treated as missing. Line breaks become spaces so the address
        /// fits one note, and the current year is appended after " · ".
        /// </summary>
        private static string AddressYear(Document doc)
        {
            string adr = null;
            try
            {
                adr = doc.ProjectInformation?.Address;
                if (!string.IsNullOrWhiteSpace(adr) && (Norm(adr).Contains("enter address") || Norm(adr).Contains("введите"))) adr = null;
            }
            catch { }
            if (string.IsNullOrWhiteSpace(adr)) return null;
            return adr.Replace("\r", " ").Replace("\n", " ").Trim() + " · " + DateTime.Now.Year;
        }

        /// <summary>
        /// Builds the album in presentation order. The numbers passed to Z are millimetres on the
        /// common drawing field, and each layout's Index comes from its position in this list.
        /// </summary>
        private static List<SheetLayout> Build()
        {
            // Shared column legend: 58 × 120 mm at the top of the side column, matched by the
            // given keys.
            SheetZone Legend1(string keys) => Z("Условные обозначения", ZoneKind.Legend, CX, 6, CW, 120, Legend(keys));

            // ---------------- the album, in project order ----------------
            var list = new List<SheetLayout>();

            // Index is list.Count + 1 at the moment of adding, so sheets are numbered 1, 2, 3… in
            // the order written below. Create sorts by this index.
            void S(string id, string group, string title, string sheet, FrameKind frame, string desc, params SheetZone[] zones) =>
                list.Add(new SheetLayout { Index = list.Count + 1, Id = id, Group = group, Title = title, SheetName = sheet,
                                           Frame = frame, Description = desc, Zones = zones.ToList() });

            // The cover uses content callbacks for the title and the address. When those return
            // nothing, the sample texts here are not placed, and the zones fall back to outlines.
            S("title", "Общие", "Титульный лист", "ТИТУЛЬНЫЙ ЛИСТ", FrameKind.TitleA3,
              "Обложка альбома: визуализация на развороте, название проекта, адрес и год.",
              Z("Обложка · визуализация", ZoneKind.Render, 50, 36, 295, 158,
                M(VRender, "обложк|титул", soft:"визуал|рендер", accept: RenderOk)),
              Z("Название проекта", ZoneKind.Title, 50, 202, 295, 30, content: ProjectName, sample: "ДИЗАЙН-ПРОЕКТ ИНТЕРЬЕРА"),
              Z("Адрес и год", ZoneKind.Title, 50, 236, 295, 14, variant: 1, content: AddressYear, sample: "Москва · " + DateTime.Now.Year));

            // The sheet-list zone takes the full height on the left. SheetListOk rejects any
            // schedule that is not a sheet list, even when its name matches.
            S("contents", "Общие", "Состав проекта и общие данные", "СОСТАВ ПРОЕКТА. ОБЩИЕ ДАННЫЕ", FrameKind.NoColumn,
              "Ведомость листов альбома, общие указания и экспликация помещений.",
              Z("Состав проекта", ZoneKind.Table, 6, 6, 188, MH, M(VTable, "состав|ведомость листов|листов", require:false, soft:"ведомост", accept: SheetListOk), variant:1),
              Z("Общие данные", ZoneKind.Text, 200, 6, 189, 150),
              Z("Экспликация помещений", ZoneKind.Table, 200, 162, 189, 104, Rooms(), variant:2));

            // Each plan sheet follows the same pattern: main zone, legend at the top of the
            // column, and notes from 132 mm downward.
            S("survey", "Планы", "Обмерный план", "ОБМЕРНЫЙ ПЛАН", FrameKind.Column,
              "Существующее положение с размерами по обмеру, высотами и привязками.",
              Z("Обмерный план", ZoneKind.Plan, MX, MY, MW, MH,
                M(VPlan, "обмер", soft:"существ|до перепланир"), PlanStyle.Measure),
              Legend1("обмер"),
              Notes(132));

            S("demolition", "Планы", "План демонтажа", "ПЛАН-СХЕМА ДЕМОНТАЖА", FrameKind.Column,
              "Демонтируемые перегородки и конструкции — пунктиром, с условными обозначениями.",
              Z("План демонтажа", ZoneKind.Plan, MX, MY, MW, MH, M(VPlan, "демонтаж", soft:"разборк"), PlanStyle.Demolition),
              Legend1("демонтаж"),
              Notes(132));

            // "монтаж" is a substring of "демонтаж", so the demolition exclusion is what keeps
            // demolition plans and legends off this sheet.
            S("partitions", "Планы", "План монтажа перегородок", "ПЛАН-СХЕМА МОНТАЖА ПЕРЕГОРОДОК", FrameKind.Column,
              "Возводимые перегородки с типами, толщинами и привязками.",
              Z("План монтажа перегородок", ZoneKind.Plan, MX, MY, MW, MH,
                M(VPlan, "монтаж|возвод|перегород", exclude: "демонтаж"), PlanStyle.Partitions),
              Z("Условные обозначения", ZoneKind.Legend, CX, 6, CW, 120,
                M(VLegend, "перегород|монтаж", soft:"условн|обознач", exclude:"демонтаж")),
              Notes(132));

            S("furniture", "Планы", "План расстановки мебели", "ПЛАН-СХЕМА РАССТАНОВКИ МЕБЕЛИ И ОБОРУДОВАНИЯ", FrameKind.Column,
              "Мебель и оборудование на плане, экспликация помещений в колонке.",
              Z("План расстановки мебели", ZoneKind.Plan, MX, MY, MW, MH,
                M(VPlan, "мебел|расстанов", soft:"оборуд", exclude:"потол|освещ"), PlanStyle.Furniture),
              Z("Экспликация помещений", ZoneKind.Table, CX, 6, CW, 120, Rooms(), variant:2),
              Notes(132));

            S("floors", "Планы", "План полов", "ПЛАН-СХЕМА НАПОЛЬНЫХ ПОКРЫТИЙ", FrameKind.Column,
              "Напольные покрытия по помещениям: паркет, керамогранит, камень, раскладка и пороги.",
              Z("План полов", ZoneKind.Plan, MX, MY, MW, MH,
                M(VPlan, "напольн|покрыт|полов|полы", exclude: "тепл|потол|демонтаж"), PlanStyle.Floors),
              Z("Ведомость покрытий", ZoneKind.Legend, CX, 6, CW, 120, M(VLegend, "покрыт|напольн|полов", soft:"условн|обознач")),
              Notes(132));

            // Floor plans are allowed by type, but the accept rule lets them in only when their
            // name contains "потол". True ceiling plans pass regardless.
            S("ceilings", "Планы", "План потолков", "ПЛАН-СХЕМА ПОТОЛОЧНЫХ КОНСТРУКЦИЙ", FrameKind.Column,
              "Уровни и контуры потолков, теневые швы, ниши под карнизы и световые линии.",
              Z("План потолков", ZoneKind.Plan, MX, MY, MW, MH,
                M(VCeil, "потол", require:false, exclude:"освещ|свет|электр", accept: v => v.ViewType == ViewType.CeilingPlan || NameHas(v, "потол")), PlanStyle.Ceilings),
              Legend1("потол"),
              Notes(132));

            // Only here does the column below the legend hold a lighting-groups text zone instead
            // of notes. It runs from 132 mm for 149 mm, down to 281 mm.
            S("lighting", "Планы", "План освещения и выключателей", "ПЛАН-СХЕМА ОСВЕЩЕНИЯ И ВЫКЛЮЧАТЕЛЕЙ", FrameKind.Column,
              "Светильники, световые линии, группы и выключатели с привязками.",
              Z("План освещения", ZoneKind.Plan, MX, MY, MW, MH,
                M(VCeil, "освещ|светил|выключ|свет", soft:"групп", exclude:"розет"), PlanStyle.Lighting),
              Legend1("свет|освещ|электр"),
              Z("Группы освещения", ZoneKind.Text, CX, 132, CW, 149));

            S("sockets", "Планы", "План розеток", "ПЛАН-СХЕМА РАСПОЛОЖЕНИЯ РОЗЕТОК", FrameKind.Column,
              "Розетки, выводы и слаботочка с высотами установки и привязками.",
              Z("План розеток", ZoneKind.Plan, MX, MY, MW, MH,
                M(VPlan, "розет|электр", soft:"вывод", exclude:"освещ|светил"), PlanStyle.Sockets),
              Legend1("розет|электр"),
              Notes(132));

            S("plumbing", "Планы", "План сантехники", "ПЛАН-СХЕМА САНТЕХНИЧЕСКОГО ОБОРУДОВАНИЯ", FrameKind.Column,
              "Сантехприборы, выводы воды и канализации, стояки и инсталляции.",
              Z("План сантехники", ZoneKind.Plan, MX, MY, MW, MH,
                M(VPlan, "сантех|водо|канализ"), PlanStyle.Plumbing),
              Legend1("сантех|водо"),
              Notes(132));

            // A 2 × 2 grid of 188.5 × 127 mm zones with 6 mm gaps. Elev() excludes facades, so
            // each zone takes the next unused wall elevation in score order.
            S("elev4", "Развёртки и узлы", "Развёртки (4 стены на листе)", "РАЗВЕРТКИ СТЕН", FrameKind.NoColumn,
              "Четыре стены помещения на одном листе — сетка 2×2.",
              Z("Стена А", ZoneKind.Elevation, 6, 6, 188.5, 127, Elev()),
              Z("Стена Б", ZoneKind.Elevation, 200.5, 6, 188.5, 127, Elev(), variant:1),
              Z("Стена В", ZoneKind.Elevation, 6, 139, 188.5, 127, Elev(), variant:2),
              Z("Стена Г", ZoneKind.Elevation, 200.5, 139, 188.5, 127, Elev(), variant:3));

            // The second wall sits at x 6 and has the main zone's width. The key plan takes the
            // top 70 mm of the column, and the notes start below it at 82.
            S("elev2", "Развёртки и узлы", "Развёртки (2 стены крупно)", "РАЗВЕРТКИ СТЕН. КРУПНО", FrameKind.Column,
              "Две стены крупным масштабом, ключевой план и примечания в колонке.",
              Z("Стена А", ZoneKind.Elevation, MX, MY, MW, 127, Elev()),
              Z("Стена Б", ZoneKind.Elevation, 6, 139, MW, 127, Elev(), variant:3),
              Z("Ключевой план", ZoneKind.Plan, CX, 6, CW, 70, M(VPlan, "маркир|ключев"), PlanStyle.Key),
              Notes(82));

            // Three columns with 6 mm outer margins and 6 mm gaps: (383 − 12) / 3 ≈ 123.67 mm. The
            // zones start at 6, 135.67 and 265.33 and end at 389.
            double nodeW = (FW - 2 * 6) / 3;
            // Six node zones in two rows at y 6 and 139. The index i goes to variant, and i % 3
            // picks the column.
            S("details", "Развёртки и узлы", "Узлы и сечения", "УЗЛЫ И СЕЧЕНИЯ", FrameKind.NoColumn,
              "Шесть узлов: теневые швы, примыкания, ниши, пироги пола и стен.",
              Enumerable.Range(0, 6).Select(i => Z("Узел " + (i + 1), ZoneKind.Section,
                  6 + i % 3 * (nodeW + 6), i < 3 ? 6 : 139, nodeW, 127,
                  M(VNode, "узел|сечен|детал", soft: "разрез", exclude: "разверт"), PlanStyle.Furniture, i)).ToArray());

            S("finishes", "Ведомости", "Ведомость отделки", "ВЕДОМОСТЬ ОТДЕЛКИ ПОМЕЩЕНИЙ", FrameKind.NoColumn,
              "Таблица отделки: полы, стены, потолки по помещениям на весь лист.",
              Z("Ведомость отделки помещений", ZoneKind.Table, 6, 6, FW, MH, M(VTable, "отделк"), variant:3));

            // The image and swatch zones have no match, so on this sheet they always end up as
            // labelled outlines.
            S("furnspec", "Ведомости", "Спецификация мебели и оборудования", "СПЕЦИФИКАЦИЯ МЕБЕЛИ И ОБОРУДОВАНИЯ", FrameKind.NoColumn,
              "Позиции с фото, артикулами и поставщиками; рядом — образцы отделок.",
              Z("Спецификация мебели и оборудования", ZoneKind.Table, 6, 6, 270, MH,
                M(VTable, "мебел", soft:"оборуд|спецификац", exclude: "отделк"), variant:4),
              Z("Фото позиций", ZoneKind.Image, 282, 6, 107, 125),
              Z("Образцы отделок", ZoneKind.Swatches, 282, 137, 107, 129));

            // One render spans the full field, 383 × 260 mm. Render() accepts only perspective or
            // render-named 3-D views and rendering views.
            S("render1", "Подача", "3D-визуализация на весь лист", "ВИЗУАЛИЗАЦИЯ", FrameKind.NoColumn,
              "Одна визуализация или перспектива на весь лист.",
              Z("Визуализация", ZoneKind.Render, 6, 6, FW, MH, Render()));

            S("render4", "Подача", "Визуализации 2×2", "ВИЗУАЛИЗАЦИИ", FrameKind.NoColumn,
              "Четыре ракурса помещения сеткой 2×2.",
              Z("Вид 1", ZoneKind.Render, 6, 6, 188.5, 127, Render()),
              Z("Вид 2", ZoneKind.Render, 200.5, 6, 188.5, 127, Render(), variant:1),
              Z("Вид 3", ZoneKind.Render, 6, 139, 188.5, 127, Render(), variant:2),
              Z("Вид 4", ZoneKind.Render, 200.5, 139, 188.5, 127, Render(), variant:3));

            // No zone here has a match or content, so every zone gets an outline and a label.
            S("mood", "Подача", "Мудборд и материалы", "МУДБОРД И МАТЕРИАЛЫ", FrameKind.NoColumn,
              "Референсы, палитра материалов PRIVAVEX и описание концепции.",
              Z("Главный референс", ZoneKind.Image, 6, 6, 180, 170),
              Z("Референс", ZoneKind.Image, 192, 6, 95, 82),
              Z("Референс", ZoneKind.Image, 192, 94, 95, 82),
              Z("Палитра материалов", ZoneKind.Swatches, 293, 6, 96, 170),
              Z("Описание концепции", ZoneKind.Text, 6, 182, FW, 84));

            // Schedules on the left, legends on the right. Legends are reusable across sheets, so
            // a door legend placed elsewhere can still appear here.
            S("doors", "Ведомости", "Двери и окна (ведомость + виды)", "ВЕДОМОСТЬ ДВЕРЕЙ И ОКОН", FrameKind.NoColumn,
              "Ведомости дверей и окон с видами проёмов (легенды семейств).",
              Z("Ведомость дверей", ZoneKind.Table, 6, 6, 190, 127, M(VTable, "двер"), variant:5),
              Z("Ведомость окон", ZoneKind.Table, 6, 139, 190, 127, M(VTable, "окн|окон"), variant:5),
              Z("Двери · виды", ZoneKind.Openings, 202, 6, 187, 127, M(VLegend, "двер")),
              Z("Окна · виды", ZoneKind.Openings, 202, 139, 187, 127, M(VLegend, "окн|окон"), variant:1));

            return list;
        }

        /// <summary>
        /// Works only in a project document. Family documents and a missing active document stop
        /// with a message.
        /// </summary>
        public static void Run(UIApplication app)
        {
            var uidoc = app.ActiveUIDocument;
            var doc = uidoc?.Document;
            if (doc is null || doc.IsFamilyDocument)
            {
                RevitHelpers.Report("Откройте проект Revit: листы создаются в проекте, а не в семействе.");
                return;
            }

            // Names of existing sheets, normalised the same way as everything else, handed to the
            // dialog.
            var existing = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Select(s => Norm(s.Name)));
            var win = new BureauSheetsWindow(Layouts, existing);
            // Owning the WPF dialog by the Revit main window keeps it above Revit. A failure is
            // ignored and the dialog still opens unowned.
            try { new WindowInteropHelper(win).Owner = app.MainWindowHandle; } catch { }
            win.ShowDialog();
            // Closing the dialog or choosing nothing ends the command before any transaction
            // starts.
            if (win.Chosen == null || win.Chosen.Count == 0) return;

            var log = new List<string>();
            var blocks = TitleBlocksFor(app, doc, win.Chosen, log);
            // "made" counts only sheets whose transaction committed, so the summary can read, for
            // example, 14 of 15.
            var lines = Create(doc, win.Chosen, blocks, win.AutoPlace, log, out var first, out int made);
            if (first is not null)
            {
                // Opening the first new sheet is best effort. A failure leaves the current view
                // active.
                try { uidoc.ActiveView = first; } catch { }
            }

            string msg = "Создано листов: " + made + " из " + win.Chosen.Count + ".\n\n" + string.Join("\n", lines);
            // Distinct collapses repeated log lines, such as the same title block warning for
            // several sheets.
            if (log.Count > 0) msg += "\n\n" + string.Join("\n", log.Distinct());
            if (made > 0)
                msg += "\n\nСерые рамки с подписями — разметка пустых зон (стиль линий «PRIVAVEX · Зоны листа»). Разложите в них виды и удалите разметку.";
            RevitHelpers.Report(msg);
        }

        /// <summary>
        /// Tries the preferences in order. Each one is "family" or "family|type", and both parts
        /// are substring matches on normalised names. A missing type part becomes "", which every
        /// name contains, so the first symbol of that family wins.
        /// </summary>
        private static FamilySymbol Pick(IList<FamilySymbol> symbols, string[] prefs)
        {
            foreach (var pref in prefs)
            {
                var parts = pref.Split('|');
                string family = Norm(parts[0]);
                string type = parts.Length > 1 ? Norm(parts[1]) : "";
                var hit = symbols.FirstOrDefault(s => Norm(s.FamilyName).Contains(family) && Norm(s.Name).Contains(type));
                if (hit is not null) return hit;
            }
            return null;
        }

        /// <summary>
        /// First it looks for an A3 symbol that is also marked as an album or "(а)" variant.
        /// Failing that, it takes any symbol whose combined family and type name contains "а3".
        /// </summary>
        private static FamilySymbol AlbumA3(IList<FamilySymbol> symbols) =>
            symbols.FirstOrDefault(s =>
            {
                string n = Norm(s.FamilyName + " " + s.Name);
                return n.Contains("а3") && (n.Contains("альбом") || n.Contains("(а)"));
            })
            ?? symbols.FirstOrDefault(s => Norm(s.FamilyName + " " + s.Name).Contains("а3"));

        /// <summary>
        /// Maps each layout Id to a title block type id. When some layout has no preferred frame in
        /// the project, the office template is asked for those frames first.
        /// </summary>
        private static Dictionary<string, ElementId> TitleBlocksFor(UIApplication app, Document doc, List<SheetLayout> layouts, List<string> log)
        {
            var have = RevitHelpers.TitleBlocks(doc);
            var missing = layouts.Where(l => Pick(have, l.Frames) is null).ToList();
            if (missing.Count > 0)
            {
                Document template = null;
                try { template = BureauArch.Template(app.Application); }
                catch (Exception ex) { log.Add("Шаблон бюро не открылся: " + ex.Message); }

                // With no template, or when the template is the current document, nothing is
                // loaded. The layouts then fall through to the project's own title blocks below.
                if (template is null)
                    log.Add("Штампов бюро нет в проекте, а шаблон бюро не найден — взяты штампы проекта.");
                else if (!template.Equals(doc))
                {
                    var source = RevitHelpers.TitleBlocks(template);
                    // Several layouts can want the same symbol, so grouping by Id brings each
                    // symbol once.
                    var bring = missing.Select(l => Pick(source, l.Frames)).Where(s => s is not null)
                        .GroupBy(s => s.Id).Select(g => (Element)g.First()).ToList();
                    if (bring.Count > 0)
                    {
                        try
                        {
                            BureauArch.Bring(doc, template, bring, out int brought);
                            if (brought > 0) log.Add("Из шаблона бюро загружено основных надписей: " + brought + ".");
                            // The list is re-read so the loaded symbols can be picked for the
                            // layouts below.
                            have = RevitHelpers.TitleBlocks(doc);
                        }
                        catch (Exception ex) { log.Add("!! Не удалось загрузить штамп из шаблона бюро: " + ex.Message); }
                    }
                }
            }

            var result = new Dictionary<string, ElementId>();
            foreach (var layout in layouts)
            {
                // Fallback order: preferred frame, then any A3 album frame, then the first title
                // block in the project. With none at all, InvalidElementId makes Create build a
                // sheet without a title block.
                var symbol = Pick(have, layout.Frames) ?? AlbumA3(have) ?? have.FirstOrDefault();
                result[layout.Id] = symbol?.Id ?? ElementId.InvalidElementId;
            }
            if (have.Count == 0) log.Add("В проекте нет основных надписей — листы созданы без штампа.");
            return result;
        }

        /// <summary>
        /// Revit's internal length unit is the foot, which is 304.8 mm. For example, Mm(6) ≈ 0.0197
        /// ft.
        /// </summary>
        private static double Mm(double mm) => mm / 304.8;

        /// <summary>
        /// Picks the numbering series that most existing sheet numbers share, with ties going to
        /// the shorter prefix, and continues it. For example, "А-01", "А-02" and "3" give prefix
        /// "А-", last number 2 and width 2, so the result is "А-03". Trailing digits are
        /// zero-padded only if some number in the series has a leading zero: "5" and "12" give
        /// "13". It is called before the new sheet is created, so that sheet's automatic number is
        /// not in the list.
        /// </summary>
        private static string NextNumber(Document doc, bool title)
        {
            // Both the numbering statistics and the taken set use the full list of sheet numbers.
            var numbers = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Select(s => s.SheetNumber ?? "").ToList();
            var taken = new HashSet<string>(numbers, StringComparer.OrdinalIgnoreCase);

            // The lazy prefix with greedy trailing digits splits "А-01" into "А-" and "01". A
            // number with no trailing digits, such as "А", does not fit the pattern and is left
            // out of the series.
            var series = numbers.Select(n => Regex.Match(n.Trim(), @"^(?<p>.*?)(?<n>\d+)$"))
                .Where(m => m.Success)
                .Select(m => (Prefix: m.Groups["p"].Value, Digits: m.Groups["n"].Value))
                .Where(x => x.Digits.Length <= 9)
                .ToList()
                .GroupBy(x => x.Prefix)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key.Length)
                .FirstOrDefault();

            string prefix = series?.Key ?? "";
            // A title sheet gets "0" only in an unprefixed series where "0" is still free.
            // Otherwise it is numbered like any other sheet.
            if (title && prefix.Length == 0 && !taken.Contains("0")) return "0";

            long last = series?.Max(x => long.Parse(x.Digits)) ?? 0;
            int width = series is null || !series.Any(x => x.Digits.Length > 1 && x.Digits[0] == '0')
                ? 1
                : series.Max(x => x.Digits.Length);

            // Counts upward past any number already taken, case-insensitively. "А-03" taken means
            // "А-04" is tried next.
            for (long n = last + 1; ; n++)
            {
                string candidate = prefix + n.ToString(new string('0', width));
                if (!taken.Contains(candidate)) return candidate;
            }
        }

        /// <summary>
        /// Finds the drawing field on the sheet, in feet. Without a usable title block it assumes a
        /// 420 × 297 mm frame with its bottom-left corner at the origin.
        /// </summary>
        private static Area AreaOf(Document doc, ViewSheet sheet)
        {
            double left = 0;
            double top = Mm(297);
            double width = Mm(420);
            double height = Mm(297);
            try
            {
                var block = new FilteredElementCollector(doc, sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().FirstOrDefault();
                var box = block?.get_BoundingBox(sheet);
                // A box narrower than 100 mm is ignored as implausible for a frame, and the A3
                // default stays.
                if (box is not null && box.Max.X - box.Min.X > Mm(100))
                {
                    double sw = Dbl(block, BuiltInParameter.SHEET_WIDTH);
                    double sh = Dbl(block, BuiltInParameter.SHEET_HEIGHT);
                    // The sheet size parameters win when they are over 100 mm. Otherwise the
                    // bounding box size is used. Left is measured back from the box's right edge.
                    width = sw > Mm(100) ? sw : box.Max.X - box.Min.X;
                    height = sh > Mm(100) ? sh : box.Max.Y - box.Min.Y;
                    left = box.Max.X - width;
                    top = box.Max.Y;
                }
            }
            catch { }
            // The field begins 20 mm in from the left and 5 mm down from the top. It is 395 × 287
            // mm on A3, which gives Kx = Ky = 1. On a 594 × 420 mm frame, Kx = 569 / 395 ≈ 1.44
            // and Ky = 410 / 287 ≈ 1.43. Both scales are floored at 0.5.
            return new Area
            {
                Left = left + Mm(20),
                Top = top - Mm(5),
                Kx = Math.Max(0.5, (width - Mm(25)) / Mm(395)),
                Ky = Math.Max(0.5, (height - Mm(10)) / Mm(287)),
            };
        }

        /// <summary>
        /// Returns 0 for a missing, non-double or failing parameter. AreaOf treats 0 as "use the
        /// bounding box".
        /// </summary>
        private static double Dbl(Element e, BuiltInParameter bip)
        {
            try
            {
                var p = e.get_Parameter(bip);
                return p is not null && p.StorageType == StorageType.Double ? p.AsDouble() : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Creates the sheets in Index order, each in its own transaction. A failing sheet is
        /// rolled back and reported while the rest continue. The group is assimilated, so Undo
        /// removes the whole run as one step.
        /// </summary>
        private static List<string> Create(Document doc, List<SheetLayout> layouts, Dictionary<string, ElementId> blocks, bool auto,
            List<string> log, out ViewSheet first, out int made)
        {
            first = null;
            made = 0;
            var report = new List<string>();
            // Without auto-placement no candidate views are gathered. Every zone without text then
            // gets an outline.
            var views = auto ? AllViews(doc) : new List<View>();
            var onSheets = new HashSet<ElementId>();
            if (auto)
            {
                // Schedules already on any sheet are recorded so that Place never puts a schedule
                // on a second sheet.
                foreach (var inst in new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>())
                {
                    try { onSheets.Add(inst.ScheduleId); } catch { }
                }
            }
            // "used" spans all sheets of this run, while "sheetUsed" is reset for each sheet.
            // Non-legend views are placed once per run, and legends once per sheet.
            var used = new HashSet<ElementId>();

            using (var group = new TransactionGroup(doc, "PRIVAVEX: листы бюро"))
            {
                group.Start();
                foreach (var layout in layouts.OrderBy(x => x.Index))
                {
                    string number = null;
                    var placed = new List<string>();
                    int empty = 0;
                    ViewSheet sheet = null;

                    using (var t = new Transaction(doc, "PRIVAVEX: лист «" + layout.Title + "»"))
                    {
                        try
                        {
                            t.Start();
                            RevitHelpers.Quiet(t);
                            var blockId = blocks.TryGetValue(layout.Id, out var id) ? id : ElementId.InvalidElementId;
                            // A title block type must be active before instances of it can be
                            // created.
                            if (blockId != ElementId.InvalidElementId && doc.GetElement(blockId) is FamilySymbol symbol && !symbol.IsActive)
                                symbol.Activate();

                            // The number is computed before Create so the new sheet's own automatic
                            // number does not count as taken. If assigning it throws, the report
                            // shows whatever number Revit kept.
                            number = NextNumber(doc, layout.Id == "title");
                            sheet = ViewSheet.Create(doc, blockId);
                            try { sheet.SheetNumber = number; } catch { number = sheet.SheetNumber; }
                            try { sheet.Name = layout.SheetName; } catch { }
                            // Regeneration makes the new title block's bounding box available to
                            // AreaOf.
                            doc.Regenerate();

                            var area = AreaOf(doc, sheet);
                            var zoneStyle = ZoneStyle(doc);
                            // Grey 2 mm labels for empty zones. The type is created on first use
                            // and reused by name afterwards.
                            var labelType = TextType(doc, "PRIVAVEX · Зона листа 2 мм", 2, false, 120, 120, 126);
                            var sheetUsed = new HashSet<ElementId>();

                            foreach (var zone in layout.Zones)
                            {
                                // The zone's top-left and bottom-right corners in sheet feet. tl.Y
                                // is above br.Y because sheet y points up.
                                var tl = area.P(zone.X, zone.Y);
                                var br = area.P(zone.X + zone.W, zone.Y + zone.H);
                                string what = null;
                                try
                                {
                                    if (zone.Content != null)
                                    {
                                        string text = zone.Content(doc);
                                        if (!string.IsNullOrWhiteSpace(text))
                                        {
                                            // Title zones get 7 mm bold text. Other content zones
                                            // get 3.5 mm grey text. Each note is inset 2 mm from
                                            // the zone corner and is 4 mm narrower than the zone.
                                            var type = zone.Kind == ZoneKind.Title
                                                ? TextType(doc, "PRIVAVEX · Лист 7 мм полужирный", 7, true, 29, 29, 31)
                                                : TextType(doc, "PRIVAVEX · Лист 3,5 мм", 3.5, false, 110, 110, 115);
                                            Note(doc, sheet, new XYZ(tl.X + Mm(2), tl.Y - Mm(2), 0), br.X - tl.X - Mm(4), text, type);
                                            what = "текст «" + (text.Length > 40 ? text.Substring(0, 40) + "…" : text) + "»";
                                        }
                                    }
                                    // View matching runs only when no text was placed, so a title
                                    // zone whose content is empty and which has no match falls
                                    // through to an outline.
                                    if (what == null && auto && zone.Match != null)
                                        what = Place(doc, sheet, zone, tl, br, views, used, sheetUsed, onSheets);
                                }
                                catch (Exception ex)
                                {
                                    // A zone failure is logged, and "what" stays null, so the zone
                                    // still gets its outline and label.
                                    log.Add("!! " + layout.Title + ", зона «" + zone.Name + "»: " + ex.Message);
                                }

                                if (what != null)
                                    placed.Add(zone.Name + " ← " + what);
                                else
                                {
                                    Guide(doc, sheet, tl, br, zoneStyle);
                                    try
                                    {
                                        Note(doc, sheet, new XYZ(tl.X + Mm(2), tl.Y - Mm(1.6), 0), br.X - tl.X - Mm(4),
                                             KindLabel(zone.Kind).ToUpperInvariant() + " · " + zone.Name, labelType);
                                    }
                                    catch { }
                                    empty++;
                                }
                            }

                            if (t.Commit() != TransactionStatus.Committed)
                            {
                                report.Add("!! " + layout.Title + ": Revit не принял лист.");
                                // A failed commit skips the success counting below, so the sheet
                                // is neither counted nor reported as made.
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            try
                            {
                                // Rolls back only a transaction that is still open, so a sheet
                                // that failed midway leaves nothing behind.
                                if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                            }
                            catch { }
                            report.Add("!! " + layout.Title + ": " + ex.Message);
                            continue;
                        }
                    }

                    made++;
                    // Remembers the first sheet made, which Run opens afterwards.
                    first ??= sheet;
                    string stamp = "";
                    try
                    {
                        if (blocks.TryGetValue(layout.Id, out var bid) && doc.GetElement(bid) is FamilySymbol fs)
                            stamp = " · штамп «" + fs.FamilyName + " : " + fs.Name + "»";
                    }
                    catch { }
                    // The number printed is the one actually assigned, or the one Revit kept when
                    // assignment failed.
                    report.Add("• " + number + "  " + layout.SheetName + stamp);
                    if (placed.Count > 0) report.Add("     подставлено: " + string.Join("; ", placed));
                    if (empty > 0) report.Add("     пустых зон с разметкой: " + empty);
                }
                // Merges the per-sheet transactions into one undo entry.
                group.Assimilate();
            }
            return report;
        }

        /// <summary>
        /// Collects the candidate views: no templates, no sheets, and no revision or internal
        /// keynote schedules. The result is in natural name order, so ties in Score go to the first
        /// name in that order.
        /// </summary>
        private static List<View> AllViews(Document doc)
        {
            var list = new List<View>();
            foreach (var v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
            {
                try
                {
                    if (v.IsTemplate || v is ViewSheet) continue;
                    if (v is ViewSchedule s && (s.IsTitleblockRevisionSchedule || s.IsInternalKeynoteSchedule)) continue;
                    list.Add(v);
                }
                catch { }
            }
            return list.OrderBy(v => v.Name, new NaturalComparer()).ToList();
        }

        /// <summary>
        /// Score: −1 means unusable, either excluded by name or rejected by Accept. Otherwise the
        /// score is 10 per key fragment plus 3 per soft fragment. For example, "Развёртка стена
        /// кухни" under Elev() hits "разверт" (10) plus both "стена" and "стен" (6), for 16.
        /// </summary>
        private static int Score(View v, ViewMatch m)
        {
            string name = Norm(v.Name);
            if (m.Exclude.Any(name.Contains)) return -1;
            try
            {
                if (m.Accept != null && !m.Accept(v)) return -1;
            }
            catch { return -1; }
            int score = m.Keys.Count(name.Contains) * 10 + m.Soft.Count(name.Contains) * 3;
            // A required match with no key or soft hit is rejected, while a non-required match may
            // score 0 and still win.
            if (m.Require && score == 0) return -1;
            return score;
        }

        private static string Place(Document doc, ViewSheet sheet, SheetZone z, XYZ tl, XYZ br, List<View> views,
            HashSet<ElementId> used, HashSet<ElementId> sheetUsed, HashSet<ElementId> onSheets)
        {
            var m = z.Match;
            // Schedules take their own path: they are placed as schedule instances without
            // fitting, anchored 2 mm inside the zone's top-left corner.
            if (m.Schedule)
            {
                var schedule = views.OfType<ViewSchedule>()
                    .Where(s => !used.Contains(s.Id) && !onSheets.Contains(s.Id))
                    .Select(s => (s, score: Score(s, m)))
                    .Where(x => x.score >= 0)
                    .OrderByDescending(x => x.score)
                    .Select(x => x.s)
                    .FirstOrDefault();
                if (schedule is null) return null;
                ScheduleSheetInstance.Create(doc, sheet.Id, schedule.Id, new XYZ(tl.X + Mm(2), tl.Y - Mm(2), 0));
                used.Add(schedule.Id);
                onSheets.Add(schedule.Id);
                return "спецификация «" + schedule.Name + "»";
            }

            var view = views
                .Where(v => v is not ViewSchedule && m.Types.Contains(v.ViewType))
                .Where(v => v.ViewType == ViewType.Legend ? !sheetUsed.Contains(v.Id) : !used.Contains(v.Id))
                .Select(v => (v, score: Score(v, m)))
                .Where(x => x.score >= 0)
                .OrderByDescending(x => x.score)
                .Select(x => x.v)
                .FirstOrDefault(v =>
                {
                    try { return Viewport.CanAddViewToSheet(doc, sheet.Id, v.Id); }
                    catch { return false; }
                });
            if (view is null) return null;

            var center = new XYZ((tl.X + br.X) / 2, (tl.Y + br.Y) / 2, 0);
            var vp = Viewport.Create(doc, sheet.Id, view.Id, center);
            if (vp is null) return null;
            if (view.ViewType != ViewType.Legend) used.Add(view.Id);
            sheetUsed.Add(view.Id);

            // Scale floors per zone kind: plans are never finer than 1:20, elevations never finer
            // than 1:10, and everything else may go to 1:1.
            int minScale = z.Kind == ZoneKind.Plan ? 20 : z.Kind == ZoneKind.Elevation ? 10 : 1;
            // The target box is the zone minus 2 mm on each side. Height is tl.Y − br.Y because y
            // points up.
            string fit = Fit(doc, view, vp, center, br.X - tl.X - Mm(4), tl.Y - br.Y - Mm(4), minScale);
            return "«" + view.Name + "»" + fit;
        }

        /// <summary>
        /// Only orthographic views can change scale. Perspective 3-D views, legends and schedules
        /// are placed at their current size.
        /// </summary>
        private static bool Scalable(View v) => v.ViewType switch
        {
            ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.Elevation or ViewType.DraftingView
                or ViewType.EngineeringPlan or ViewType.AreaPlan or ViewType.Section or ViewType.Detail => true,
            ViewType.ThreeD => v is View3D d && !d.IsPerspective,
            _ => false,
        };

        /// <summary>
        /// Changes the view scale until the viewport fills 55–100 % of the zone along its tighter
        /// axis, in at most four passes. It returns a note on the final scale, or "" for views that
        /// cannot be scaled.
        /// </summary>
        private static string Fit(Document doc, View v, Viewport vp, XYZ center, double zw, double zh, int minScale)
        {
            string note = "";
            // Regeneration gives GetBoxOutline the real size of the newly created viewport.
            doc.Regenerate();
            if (Scalable(v) && zw > 0 && zh > 0)
            {
                int was = v.Scale;
                for (int pass = 0; pass < 4; pass++)
                {
                    var box = vp.GetBoxOutline();
                    double w = box.MaximumPoint.X - box.MinimumPoint.X;
                    double h = box.MaximumPoint.Y - box.MinimumPoint.Y;
                    if (w <= 0 || h <= 0) break;

                    double ratio = Math.Max(w / zw, h / zh);
                    if (ratio <= 1 && ratio >= 0.55) break;

                    int current = v.Scale;
                    // The 0.9 leaves a margin. At 1:50, a viewport 1.6 times the zone gives ideal
                    // 50 × 1.6 / 0.9 ≈ 88.9, and the first listed scale at or above that is 1:100.
                    double ideal = current * ratio / 0.9;
                    int next = Scales.FirstOrDefault(s => s >= ideal);
                    // FirstOrDefault returns 0 when even 1:1000 is too fine, so the coarsest scale
                    // in the list is used.
                    if (next == 0) next = Scales[Scales.Length - 1];
                    next = Math.Max(next, minScale);
                    // An unchanged scale means no further pass can help, for example when the
                    // minScale floor keeps a plan at 1:20.
                    if (next == current) break;

                    try
                    {
                        v.Scale = next;
                        doc.Regenerate();
                    }
                    catch { break; }
                }
                // The report shows the final scale and, if it changed, the scale the view had
                // before.
                note = " · М 1:" + v.Scale + (v.Scale != was ? " (масштаб вида изменён с 1:" + was + ")" : "");
            }
            // Resizing changes the box, so the viewport is re-centred on the zone centre.
            try { vp.SetBoxCenter(center); } catch { }
            return note;
        }

        /// <summary>
        /// Finds or creates the "PRIVAVEX · Зоны листа" line subcategory with a grey colour and
        /// weight 1, and returns its projection style. It must run inside an open transaction. On
        /// failure it returns null, and Guide keeps the default line style.
        /// </summary>
        private static GraphicsStyle ZoneStyle(Document doc)
        {
            try
            {
                var lines = doc.Settings.Categories[BuiltInCategory.OST_Lines];
                var zones = lines.SubCategories.Cast<Category>().FirstOrDefault(c => c.Name == "PRIVAVEX · Зоны листа");
                if (zones is null)
                {
                    zones = doc.Settings.Categories.NewSubcategory(lines, "PRIVAVEX · Зоны листа");
                    try { zones.LineColor = new Color(170, 170, 176); } catch { }
                    try { zones.SetLineWeight(1, GraphicsStyleType.Projection); } catch { }
                }
                return zones.GetGraphicsStyle(GraphicsStyleType.Projection);
            }
            catch { return null; }
        }

        private static void Guide(Document doc, View sheet, XYZ tl, XYZ br, GraphicsStyle gs)
        {
            // Corners run clockwise from top-left, and the index (i + 1) % 4 closes the rectangle
            // back to the first corner.
            var corners = new[] { tl, new XYZ(br.X, tl.Y, 0), br, new XYZ(tl.X, br.Y, 0) };
            for (int i = 0; i < 4; i++)
            {
                try
                {
                    var a = corners[i];
                    var b = corners[(i + 1) % 4];
                    // Edges shorter than 1 mm are skipped, so a zero-width or zero-height zone
                    // draws only its real sides.
                    if (a.DistanceTo(b) < Mm(1)) continue;
                    var curve = doc.Create.NewDetailCurve(sheet, Line.CreateBound(a, b));
                    if (gs is not null)
                    {
                        try { curve.LineStyle = gs; } catch { }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// An invalid type falls back to the first text note type in the document. The width is
        /// clamped into the range the type allows, so a narrow zone still gets a valid note.
        /// </summary>
        private static TextNote Note(Document doc, View view, XYZ at, double width, string text, ElementId type)
        {
            if (type == null || type == ElementId.InvalidElementId)
                type = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).FirstElementId();
            var options = new TextNoteOptions(type)
            {
                HorizontalAlignment = HorizontalTextAlignment.Left,
                VerticalAlignment = VerticalTextAlignment.Top,
            };
            try
            {
                width = Math.Max(TextElement.GetMinimumAllowedWidth(doc, type),
                                 Math.Min(TextElement.GetMaximumAllowedWidth(doc, type), width));
            }
            catch { }
            return TextNote.Create(doc, view.Id, at, width, text, options);
        }

        /// <summary>
        /// Reuses a text type with exactly this name. Otherwise it duplicates the first text type
        /// and sets size, Arial font, weight and colour. If duplication fails, it returns the first
        /// type's id. It must run inside an open transaction.
        /// </summary>
        private static ElementId TextType(Document doc, string name, double sizeMm, bool bold, int r, int g, int b)
        {
            var types = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();
            var found = types.FirstOrDefault(t => t.Name == name);
            if (found is not null) return found.Id;
            if (types.Count == 0) return ElementId.InvalidElementId;
            try
            {
                var created = types[0].Duplicate(name);
                SetP(created, BuiltInParameter.TEXT_SIZE, Mm(sizeMm));
                SetP(created, BuiltInParameter.TEXT_FONT, "Arial");
                SetP(created, BuiltInParameter.TEXT_STYLE_BOLD, bold ? 1 : 0);
                SetP(created, BuiltInParameter.TEXT_STYLE_ITALIC, 0);
                SetP(created, BuiltInParameter.TEXT_STYLE_UNDERLINE, 0);
                SetP(created, BuiltInParameter.TEXT_WIDTH_SCALE, 1.0);
                SetP(created, BuiltInParameter.TEXT_BACKGROUND, 1);
                SetP(created, BuiltInParameter.TEXT_BOX_VISIBILITY, 0);
                // Revit stores the colour as one integer with red in the lowest byte. For (120,
                // 120, 126) that is 120 + 120 × 256 + 126 × 65536.
                SetP(created, BuiltInParameter.LINE_COLOR, r + (g << 8) + (b << 16));
                return created.Id;
            }
            catch { return types[0].Id; }
        }

        /// <summary>
        /// Dispatches on the boxed value's runtime type. Missing or read-only parameters are
        /// skipped, and other value types are ignored.
        /// </summary>
        private static void SetP(Element e, BuiltInParameter bip, object value)
        {
            try
            {
                var p = e.get_Parameter(bip);
                if (p is null || p.IsReadOnly) return;
                switch (value)
                {
                    case string s: p.Set(s); break;
                    case int i: p.Set(i); break;
                    case double d: p.Set(d); break;
                }
            }
            catch { }
        }

        /// <summary>
        /// The text column from y down to 281 mm. The default 132 starts it just below the 6 + 120
        /// mm legend, and Notes(82) sits below the 70 mm key plan.
        /// </summary>
        internal static SheetZone Notes(double y = 132) => Z("Примечания", ZoneKind.Text, CX, y, CW, 281 - y);

        /// <summary>
        /// The drawing field origin in feet, plus the scale factors that stretch the 395 × 287 mm
        /// layout grid onto the actual frame.
        /// </summary>
        private sealed class Area
        {
            public double Left;
            public double Top;
            public double Kx = 1;
            public double Ky = 1;

            /// <summary>
            /// Converts layout millimetres, with y downward, to sheet feet, with y upward. On A3,
            /// P(6, 6) lies 26 mm right of the frame's left edge and 11 mm below its top.
            /// </summary>
            public XYZ P(double xmm, double ymm) => new XYZ(Left + Mm(xmm) * Kx, Top - Mm(ymm) * Ky, 0);
        }
    }
}
