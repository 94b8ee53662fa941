/*
 * Builds a Revit ribbon tab at startup with six panels of push buttons, each bound by class name
 * to a command type loaded from this same assembly. OnStartup creates the tab, records the
 * assembly path, then calls Add for every button. Add builds the button data with icons for the
 * current theme and remembers each created button with its icon base name in a shared list. When
 * Revit raises a theme change, ApplyIcons walks that list and reloads both image sizes for the new
 * theme.
 */
using System.Reflection;
using Autodesk.Revit.UI;
using PelvaLix.UI;

namespace PelvaLix;

/// <summary>
/// Регистрирует вкладку «Privavex» в ленте Revit и все инструменты.
/// Главное окно (OpenPrivavexCommand) — точка входа в актуальное приложение.
/// </summary>
public class App : IExternalApplication
{
    /// <summary>
    /// The tab name doubles as the title of the first panel and as the id of the main button.
    /// </summary>
    private const string Tab = "Privavex";
    /// <summary>
    /// Holds the assembly path that every button loads its command class from.
    /// </summary>
    private string _dll;

    public Result OnStartup(UIControlledApplication app)
    {
        // The tab has to exist before CreateRibbonPanel can place panels under its name.
        app.CreateRibbonTab(Tab);
        // Must be assigned before the first Add call, because Add passes it straight into
        // PushButtonData.
        _dll = Assembly.GetExecutingAssembly().Location;

        // Главное окно.
        var main = app.CreateRibbonPanel(Tab, Tab);
        // The id "Privavex" yields the internal button name "Privavex_Privavex".
        Add(main, Tab, "Все\nинструменты", "OpenPrivavexCommand", "privavex",
            "Главное окно PelvaLix: все функции и информация о бюро.");
        // This button shares the "privavex" icon base name with the main button, so both show the
        // same image.
        Add(main, "Account", "Аккаунт и\nлицензии", "AccountCommand", "privavex",
            "Вход по почте, статус доступа и управление лицензиями владельца.");

        // Графика и типы.
        var graphics = app.CreateRibbonPanel(Tab, "Графика");
        Add(graphics, "Styles", "Стили\nграфики", "StylesCommand", "styles",
            "7 стилей подачи: фон, поверхности, разрез по категориям для активного вида.");
        Add(graphics, "Patterns", "Узоры\nи обои", "PatternsCommand", "patterns",
            "39 штриховок-узоров: цветы, звёзды, вода, геометрия. Видны на всех видах.");
        Add(graphics, "Photo", "Фото на\nповерхность", "TexturesCommand", "photo",
            "Любое фото как материал на выбранные грани (режим «Реалистичный»).");
        Add(graphics, "Override", "Переопределить\nграфику", "OverrideGraphicsCommand", "override",
            "Цвет линий, заливка, толщина, прозрачность и полутона для выбранных элементов в виде.");
        Add(graphics, "ResetPaint", "Сбросить\nпокраску", "ResetPaintCommand", "eraser",
            "Снимает фото, узоры и «Покраску» со всех граней выбранных элементов.");

        // Виды.
        var views = app.CreateRibbonPanel(Tab, "Виды");
        Add(views, "Lock3D", "Блокировка\n3D", "Lock3DCommand", "lock3d",
            "Блокирует ориентацию выбранных 3D-видов (или активного). Повторное нажатие — разблокирует.");
        Add(views, "DuplicateViews", "Дубликатор\nвидов", "DuplicateViewsCommand", "duplicate",
            "Копирует выбранные в Диспетчере проекта виды нужное число раз с новым именем.");
        Add(views, "Crop", "Подрезка\nпо выбору", "CropToSelectionCommand", "crop",
            "Подрезает активный вид по выбранным элементам. В 3D — настраивает 3D-подрезку.");
        Add(views, "Align", "Выровнять\nвиды", "AlignViewportsCommand", "align",
            "Ставит виды на листах в то же место, что на листе-образце (план к плану, разрез к разрезу).");

        // Листы и текст.
        var sheets = app.CreateRibbonPanel(Tab, "Листы и текст");
        Add(sheets, "DupSheets", "Дубликатор\nлистов", "DuplicateSheetsCommand", "dupsheets",
            "Копирует выбранные листы: только лист, с видами, с детализацией или с зависимыми видами.");
        Add(sheets, "Numbers", "Нумератор\nлистов", "NumberSheetsCommand", "numbers",
            "Перенумерация выбранных (или всех) листов: префикс, начало, шаг, число цифр.");
        Add(sheets, "Rename", "Переименовать\nвиды и листы", "RenameCommand", "rename",
            "Найти/заменить, префикс, суффикс в именах видов и листов с предпросмотром.");
        Add(sheets, "FindReplace", "Найти\nи заменить", "FindReplaceCommand", "findreplace",
            "Замена текста в текстовых примечаниях активного вида или всего проекта.");
        Add(sheets, "TextWidth", "Ширина\nтекста", "TextWidthCommand", "textwidth",
            "Одинаковая ширина рамки для выбранных текстовых примечаний.");

        // Отделка.
        var finishing = app.CreateRibbonPanel(Tab, "Отделка");
        Add(finishing, "Floors", "Генератор\nполов", "FloorsCommand", "floors",
            "Полы по контуру выбранных помещений (или всех на виде) с нужным типом и смещением.");
        Add(finishing, "Ceilings", "Генератор\nпотолков", "CeilingsCommand", "ceilings",
            "Потолки по контуру помещений на заданной высоте.");

        // Параметры.
        var parameters = app.CreateRibbonPanel(Tab, "Параметры");
        Add(parameters, "FillParam", "Заполнить\nпараметр", "FillParameterCommand", "fillparam",
            "Одно значение (или нумерация 1, 2, 3…) в параметр всех выбранных элементов.");
        Add(parameters, "RoomParams", "Параметры по\nпомещениям", "RoomParamsCommand", "roomparams",
            "Записывает номер и имя помещения в параметр мебели, дверей, оборудования.");

        // Реагируем на смену темы Revit, чтобы подставить нужный набор иконок.
        try { app.ThemeChanged += (_, _) => ApplyIcons(); } catch { }

        return Result.Succeeded;
    }

    /// <summary>
    /// Filled only by Add, and only for items that come back as a PushButton; ApplyIcons reuses
    /// this list, so a button added any other way keeps its first icons after a theme change.
    /// </summary>
    private readonly List<(PushButton Button, string Icon)> _buttons = new();

    private void ApplyIcons()
    {
        // The theme is read once per pass, so every button gets the same suffix.
        var theme = Theme();
        foreach (var (button, icon) in _buttons)
        {
            // Errors are swallowed per button, so a failed load leaves that button with its
            // previous image and the loop moves on to the next one.
            try
            {
                // For icon "styles" under the light theme this loads "Icons.styles_light32.png",
                // and the next line loads "Icons.styles_light16.png".
                button.LargeImage = ImageHelper.Load($"Icons.{icon}_{theme}32.png");
                button.Image = ImageHelper.Load($"Icons.{icon}_{theme}16.png");
            }
            catch { }
        }
    }

    /// <summary>Текущая тема Revit: dark или light.</summary>
    private static string Theme()
    {
        // Any theme other than Light maps to "dark", and a failure while reading the theme also
        // falls back to "dark".
        try { return UIThemeManager.CurrentTheme == UITheme.Light ? "light" : "dark"; }
        catch { return "dark"; }
    }

    private void Add(RibbonPanel panel, string id, string text, string command, string icon, string tooltip)
    {
        // Иконки под текущую тему: <icon>_<theme>32.png и <icon>_<theme>16.png.
        var theme = Theme();
        // The internal name gets the "Privavex_" prefix plus id, so ids must stay unique within
        // the tab; the command class is resolved by name as PelvaLix.Commands.<command> inside this
        // assembly.
        var data = new PushButtonData(
            "Privavex_" + id, text, _dll, "PelvaLix.Commands." + command)
        {
            ToolTip = tooltip,
            LargeImage = ImageHelper.Load($"Icons.{icon}_{theme}32.png"),
            Image = ImageHelper.Load($"Icons.{icon}_{theme}16.png")
        };
        // The result of AddItem is cast with as, so a result that is not a PushButton becomes null
        // and is simply left untracked.
        var pb = panel.AddItem(data) as PushButton;
        if (pb is not null) _buttons.Add((pb, icon));
    }

    /// <summary>
    /// Nothing is undone at shutdown, and the theme handler stays attached.
    /// </summary>
    public Result OnShutdown(UIControlledApplication app) => Result.Succeeded;
}
