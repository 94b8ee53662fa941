/*
 * Builds the plugin's Revit ribbon tab at startup, then shows or hides parts of it by licence tier
 * and by an "Architecture" mode. OnStartup creates the panels in a fixed order. Each button goes
 * through Large or More, which record it with its icon name in _buttons so ApplyIcons can reload
 * light or dark images when the Revit theme changes. Bureau-only buttons are gathered in _bureau,
 * and the arch and tool panels in two lists that SetArch shows and hides in opposite ways.
 * ToggleArch and ApplyTier are static and reach the one instance through _instance, which
 * OnStartup sets near its end, so earlier calls do nothing.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using PelvaLix.Commands;
using PelvaLix.Licensing;
using PelvaLix.UI;
using PelvaLix.Updates;
using System.Collections.Generic;
using System.Reflection;

namespace PelvaLix
{
    public class App : IExternalApplication
    {
        /// <summary>
        /// The same text names the tab and the home panel, and it forms the id of the main button,
        /// "Privavex_Privavex".
        /// </summary>
        const string Tab = "Privavex";

        /// <summary>
        /// Holds every push and pulldown button added to the ribbon, paired with its icon base
        /// name, so ApplyIcons can rebuild "Icons.{icon}_{theme}32.png" and the 16 px image for
        /// each one.
        /// </summary>
        readonly List<(RibbonButton button, string icon)> _buttons = new();

        // Кнопки бюро: их показывает только тариф Бюро.
        readonly List<RibbonButton> _bureau = new();

        // Разделы архитектуры бюро — их показывает режим «Архитектура».
        readonly List<RibbonPanel> _archPanels = new();

        // Обычные разделы ленты — режим «Архитектура» скрывает их.
        readonly List<RibbonPanel> _toolPanels = new();

        /// <summary>
        /// Path of this assembly; every PushButtonData made in Custom points at it, so it must be
        /// set before the first button is built.
        /// </summary>
        private string _dll;
        /// <summary>
        /// Set once OnStartup has built the ribbon; the static ToggleArch and ApplyTier return
        /// early while it is null.
        /// </summary>
        static App _instance;
        /// <summary>
        /// Stays null if the panel did not return a PushButton, so SetArch checks it before
        /// changing its text.
        /// </summary>
        PushButton _archToggle;
        /// <summary>
        /// Can stay true only while the licence is Bureau, because both ToggleArch and ApplyTier
        /// AND it with that check.
        /// </summary>
        bool _archMode;

        const string ArchOff = "Архитектура";
        const string ArchOn = "← Все\nинструменты";
        const string ArchOffTip = "Архитектура бюро PRIVAVEX: стены, двери, окна, компоненты, перекрытия, потолки, крыши, витражи, лестницы, ограждения, марки, шаблоны видов и штампы — только из шаблона бюро. Остальные разделы на время скрываются.";
        const string ArchOnTip = "Вернуть все инструменты Privavex на ленту.";

        /// <summary>
        /// The order matters: _dll is set before any button is built, every bureau button is in
        /// _bureau before ApplyTier runs, and _instance is assigned just before ApplyTier so that
        /// call is not skipped.
        /// </summary>
        public Result OnStartup(UIControlledApplication app)
        {
            // zxing.dll (QR codes of «Подача») travels inside PelvaLix.dll: the installer puts PelvaLix.dll alone.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) => new AssemblyName(e.Name).Name != "zxing" ? null : Embedded("zxing.dll");
            app.CreateRibbonTab(Tab);
            // Custom reads this path, so it must be assigned before the first Custom call below.
            _dll = Assembly.GetExecutingAssembly().Location;

            var home = app.CreateRibbonPanel(Tab, Tab);
            Large(home, Custom(Tab, "Все\nинструменты", "OpenPrivavexCommand", "privavex",
                "Главное окно PelvaLix: все инструменты в одном месте."));
            Large(home, "Hotkeys");
            // После «Горячих клавиш» — отдельная кнопка «включить режим Архитектура».
            _archToggle = Large(home, Custom("ArchToggle", ArchOff, "ArchToggleCommand", "bwall", ArchOffTip));
            if (_archToggle != null)
                _bureau.Add(_archToggle);   // бюро-кнопка: тариф покажет её только в Бюро

            // Режим «Архитектура» показывает только эти разделы, остальные скрывает.
            var archSections = new (string title, string[] ids)[]
            {
                ("Строительство", new[] { "Wall", "Door", "Window", "Component",
                                          "Column", "Roof", "Ceiling", "Floor", "Curtain" }),
                ("Движение",      new[] { "Stair", "Railing" }),
                ("Оси и отметки", new[] { "Grid", "Section", "Elevation", "Level" }),
                ("Помещения и отделка", new[] { "RoomTag", "Tags", "Profiles" }),
                ("Оформление бюро", new[] { "Sheets", "ViewTemplates", "TitleBlocks" }),
            };
            // Each section becomes one panel whose catalog ids get an "Arch" prefix, so "Wall"
            // becomes tool "ArchWall" run by "ArchWallCommand". Since _archMode starts false, the
            // ApplyTier call at the end of OnStartup hides these panels until the mode is turned
            // on.
            foreach (var (title, ids) in archSections)
            {
                var panel = app.CreateRibbonPanel(Tab, title);
                foreach (var id in ids)
                    Large(panel, "Arch" + id);
                _archPanels.Add(panel);
            }

            var graphics = app.CreateRibbonPanel(Tab, "Графика");
            Large(graphics, "Styles");
            Large(graphics, "ColorStyle");
            Large(graphics, "Patterns");
            Large(graphics, "Textures");
            // A null in the ids list becomes a separator inside the "Ещё" pulldown.
            More(graphics, "Graphics", "OverrideGraphics", "ColorBy", "ResetPaint");

            var views = app.CreateRibbonPanel(Tab, "Виды");
            Large(views, "DuplicateViews");
            Large(views, "Explode");
            More(views, "Views", "Lock3D", "CropToSelection", "AlignViewports", null,
                 "SelectionBox", "SectionBy", "FindOnViews");

            var sheets = app.CreateRibbonPanel(Tab, "Листы и текст");
            Large(sheets, "Album");
            Large(sheets, "ExportPdf");
            More(sheets, "Sheets", "DuplicateSheets", "NumberSheets", "Rename", "TitleBlockLogo", null,
                 "ExportImages", "ExportSchedules", null, "FindReplace", "TextWidth");

            var rooms = app.CreateRibbonPanel(Tab, "Помещения");
            Large(rooms, "WallFinish");
            Large(rooms, "RoomElevations");
            More(rooms, "Rooms", "FinishSchedule", "NumberRooms", "CheckRooms");

            var finishing = app.CreateRibbonPanel(Tab, "Отделка");
            Large(finishing, "Floors");
            Large(finishing, "Ceilings");
            Large(finishing, "Paint");
            Large(finishing, "Profiles");
            Large(finishing, "Library");
            Large(finishing, "BureauProject");

            var presentation = app.CreateRibbonPanel(Tab, "Подача");
            Large(presentation, "Presentation");

            var parameters = app.CreateRibbonPanel(Tab, "Параметры");
            Large(parameters, "TagView");
            More(parameters, "Params", "FillParameter", "RoomParams", "CopyParameter", "SumParameter", null,
                 "Mirrored");

            var model = app.CreateRibbonPanel(Tab, "Модель");
            Large(model, "Transfer");
            More(model, "Model", "Purge", "Duplicates", null, "JoinElements", "RotateElements");

            // The home and account panels are left out of this list, so they stay visible in both
            // modes.
            _toolPanels.AddRange(new[] { graphics, views, sheets, rooms, finishing, presentation, parameters, model });

            var account = app.CreateRibbonPanel(Tab, "Аккаунт");
            Large(account, Custom("Account", "Аккаунт", "AccountCommand", "account",
                "Вход, срок доступа, продление подписки и код доступа. У владельца — пользователи и коды."));

            try
            {
                app.ThemeChanged += (s, e) => ApplyIcons();
            }
            catch { /* старые версии Revit */ }

            // The licence state is read by ApplyTier a few lines below, after this call.
            LicenseClient.Warm();
            _instance = this;
            ApplyTier();               // кнопки бюро — по тарифу
            Updater.Start(app);
            return Result.Succeeded;
        }

        // Переключение режима «Архитектура» по кнопке на ленте.
        internal static void ToggleArch()
        {
            // Does nothing if the ribbon has not been built yet.
            if (_instance == null) return;

            bool bureau = false;
            // If the licence check throws, it counts as not Bureau, so the mode can only be turned
            // off.
            try { bureau = LicenseClient.Bureau(); } catch { }
            // With Bureau the mode flips (off to on, on to off); without Bureau it is always set
            // to off.
            _instance.SetArch(bureau && !_instance._archMode);
        }

        /// <summary>
        /// Records the mode, then shows one group of panels and hides the other. Each property set
        /// has its own try, so one failure does not stop the rest.
        /// </summary>
        void SetArch(bool on)
        {
            _archMode = on;
            foreach (var p in _archPanels) { try { p.Visible = on; } catch { } }
            foreach (var p in _toolPanels) { try { p.Visible = !on; } catch { } }
            if (_archToggle != null)
            {
                try { _archToggle.ItemText = on ? ArchOn : ArchOff; } catch { }
                try { _archToggle.ToolTip = on ? ArchOnTip : ArchOffTip; } catch { }
            }
        }

        // Бюро-кнопки видны только тарифу Бюро.
        internal static void ApplyTier()
        {
            if (_instance == null) return;

            bool bureau = false;
            try { bureau = LicenseClient.Bureau(); } catch { }

            // Turns every bureau button, the arch toggle included, on or off together.
            foreach (var b in _instance._bureau)
            {
                try { b.Visible = bureau; } catch { }
            }

            // Без тарифа Бюро режим «Архитектура» выключается.
            _instance.SetArch(bureau && _instance._archMode);
        }

        /// <summary>
        /// Adds a large catalog button; a tool marked Bureau is also listed in _bureau so the tier
        /// can hide it.
        /// </summary>
        void Large(RibbonPanel panel, string id)
        {
            var tool = ToolCatalog.Get(id);
            var added = Large(panel, Data(tool, true));
            if (added != null && tool.Bureau)
                _bureau.Add(added);   // бюро-кнопка: тариф покажет её только в Бюро
        }

        /// <summary>
        /// Returns null when the panel does not give back a PushButton; such an item is not tracked
        /// for theme or tier changes.
        /// </summary>
        PushButton Large(RibbonPanel panel, (PushButtonData data, string icon) item)
        {
            if (panel.AddItem(item.data) is not PushButton button) return null;
            _buttons.Add((button, item.icon));
            return button;   // вызывающие бюро-кнопки отмечают её в _bureau
        }

        // Выпадающая кнопка «Ещё» с остальными инструментами раздела.
        void More(RibbonPanel panel, string key, params string[] ids)
        {
            // The theme is read once here, so all pulldown images start in the current theme;
            // ApplyIcons updates them later.
            string theme = Theme();
            // The key keeps the pulldown names apart, for example "Privavex_More_Views".
            var data = new PulldownButtonData("Privavex_More_" + key, "Ещё")
            {
                ToolTip = "Остальные инструменты раздела «" + panel.Name + "».",
                LargeImage = ImageHelper.Load("Icons.more_" + theme + "32.png"),
                Image = ImageHelper.Load("Icons.more_" + theme + "16.png")
            };

            if (panel.AddItem(data) is not PulldownButton pull) return;
            // Pulldowns are recorded under the icon name "more", so theme changes reload the more_
            // images for them too.
            _buttons.Add((pull, "more"));

            foreach (var id in ids)
            {
                if (id == null) { pull.AddSeparator(); continue; }

                var item = Data(ToolCatalog.Get(id), false);
                // Only items the pulldown actually returns are tracked for icon updates.
                if (pull.AddPushButton(item.data) is { } button)
                    _buttons.Add((button, item.icon));
            }
        }

        (PushButtonData data, string icon) Data(Tool tool, bool large)
        {
            // Large ribbon buttons use the tool's short ribbon text, and pulldown items use its
            // full title.
            return Custom(tool.Id, large ? tool.RibbonText : tool.Title,
                          tool.Id + "Command", tool.Icon, tool.Tip);
        }

        (PushButtonData data, string icon) Custom(string id, string text,
                                                  string command, string icon, string tooltip)
        {
            // Images are loaded by a resource name made from the icon and theme, for example icon
            // "bwall" in the dark theme gives "Icons.bwall_dark32.png".
            string theme = Theme();
            // The command class is resolved by name in this assembly. A catalog tool "Purge"
            // becomes "PelvaLix.Commands.PurgeCommand", so that class must exist.
            var data = new PushButtonData("Privavex_" + id, text, _dll, "PelvaLix.Commands." + command)
            {
                ToolTip = tooltip,
                LargeImage = ImageHelper.Load($"Icons.{icon}_{theme}32.png"),
                Image = ImageHelper.Load($"Icons.{icon}_{theme}16.png")
            };
            // The icon name is returned with the data so the caller can store it in _buttons for
            // later theme switches.
            return (data, icon);
        }

        /// <summary>
        /// Runs on ThemeChanged; each button has its own try, so one image that fails to load
        /// leaves the others updated.
        /// </summary>
        void ApplyIcons()
        {
            string theme = Theme();
            foreach (var (button, icon) in _buttons)
            {
                try
                {
                    button.LargeImage = ImageHelper.Load($"Icons.{icon}_{theme}32.png");
                    button.Image = ImageHelper.Load($"Icons.{icon}_{theme}16.png");
                }
                catch { }
            }
        }

        /// <summary>
        /// Any theme other than Light is treated as dark.
        /// </summary>
        static string Theme()
        {
            try
            {
                // Светлая тема Revit — светлые иконки, тёмная — тёмные.
                return UIThemeManager.CurrentTheme == UITheme.Light ? "light" : "dark";
            }
            catch
            {
                return "dark";   // старые версии Revit без UIThemeManager
            }
        }

        /// <summary>
        /// Reads the manifest resource "PelvaLix.Resources." plus the name into memory and loads
        /// the assembly from those bytes, so no separate file is needed on disk.
        /// </summary>
        static Assembly Embedded(string name)
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PelvaLix.Resources." + name);
            using var bytes = new System.IO.MemoryStream();
            stream.CopyTo(bytes);
            return Assembly.Load(bytes.ToArray());
        }

        /// <summary>
        /// Nothing is unsubscribed or released at shutdown.
        /// </summary>
        public Result OnShutdown(UIControlledApplication app)
        {
            return Result.Succeeded;
        }
    }
}
