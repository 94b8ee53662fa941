/*
 * Builds and runs the account window for the licensing client: sign-in or registration, the user's
 * access status and renewal, and, for an owner profile, cards for managing users, access codes,
 * prices and a Telegram bot. Every button is made by Pill, and Pill sends its click through Act,
 * which disables the page, clears or shows the status line and falls back to the login form on
 * failure. Render reads LicenseClient.Current and fetches all data before it clears _body and
 * rebuilds every card from scratch, so each action ends with a fresh Render. Fields such as
 * _selectedEmail and _plans hold state that must survive those rebuilds, and App.ApplyTier runs
 * when the window closes.
 */
namespace PelvaLix.UI;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using PelvaLix.Licensing;

/// <summary>
/// Учётная запись PelvaLix: вход, статус доступа, подписки — и, для владельца, весь кабинет.
/// </summary>
internal sealed class AccountWindow : Window
{
    /// <summary>
    /// Shared colours come from PrivavexForm, so this window matches the activation form; Wine
    /// marks errors and expired access, Green marks success and active subscriptions.
    /// </summary>
    private static readonly Brush Ink = PrivavexForm.Ink;
    private static readonly Brush Gray = PrivavexForm.Gray;
    private static readonly Brush Light = PrivavexForm.Light;
    private static readonly Brush Wine = PrivavexForm.Hex("852633");
    private static readonly Brush Green = PrivavexForm.Hex("1F7A3D");

    /// <summary>
    /// _body is the one container that every card is added to; Render, RenderLogin and
    /// RenderOffline clear it and fill it again.
    /// </summary>
    private readonly StackPanel _body;
    /// <summary>
    /// _status is the single message line above the page; Say shows it, and it collapses when the
    /// text is empty.
    /// </summary>
    private readonly TextBlock _status;
    /// <summary>
    /// The email and password controls are created once and moved between login cards, so typed
    /// text survives switching between the sign-in and registration forms.
    /// </summary>
    private readonly TextBox _email;
    private readonly PasswordBox _password;
    private readonly PasswordBox _repeat;
    /// <summary>
    /// _register picks which login form RenderLogin draws: false for sign-in, true for a new
    /// account with a repeated password.
    /// </summary>
    private bool _register;
    /// <summary>
    /// _plans caches the price list for the window's lifetime; PricesCard sets it back to null
    /// after saving so the next fetch reads the new prices.
    /// </summary>
    private Plans? _plans;
    /// <summary>Строка «пользователей» в кабинете переживает перерисовку — чтобы делить доступ,
    /// не выбирая человека заново после каждого действия.</summary>
    private string? _selectedEmail;

    /// <summary>
    /// The constructor lays out a black header, the status line and a scrolling body in a
    /// DockPanel, then loads account data once the window has loaded.
    /// </summary>
    public AccountWindow()
    {
        _body = new StackPanel { Margin = new Thickness(22, 18, 22, 22) };
        _status = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            Margin = new Thickness(24, 14, 24, 0),
            Visibility = Visibility.Collapsed,
        };
        _email = new TextBox { Style = PrivavexForm.FieldStyle() };
        _password = NewPassword();
        _repeat = NewPassword();

        Title = "PelvaLix · Аккаунт";
        // Доступ применяется по закрытии окна.
        Closed += (_, _) => App.ApplyTier();
        Width = 780;
        MinWidth = 600;
        MinHeight = 320;
        // Высота берётся по содержимому, но не больше рабочей области; длинную страницу
        // кабинета прокручиваем внутри.
        SizeToContent = SizeToContent.Height;
        // The floor of 480 keeps the window usable on very small work areas; the 60 pixels leave
        // room for the title bar and taskbar.
        MaxHeight = Math.Max(480, SystemParameters.WorkArea.Height - 60);
        SizeChanged += KeepOnScreen;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Light;
        FontFamily = new FontFamily("SF Pro Display, Inter, Segoe UI Variable Display, Segoe UI");
        FontSize = 13;
        Icon = ImageHelper.Load("icon32.png");
        // Esc закрывает окно.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };

        // Тот же чёрный шапочный блок, что и у окна активации.
        var header = new Border
        {
            Background = Brushes.Black,
            Padding = new Thickness(28, 18, 28, 22),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = "PELVALIX · АККАУНТ",
                        FontSize = 11,
                        Foreground = PrivavexForm.Gray2,
                    },
                    new Image
                    {
                        Source = ImageHelper.LogoOnDark(),
                        Height = 34,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Margin = new Thickness(0, 12, 0, 0),
                    },
                },
            },
        };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(_status, Dock.Top);
        // The ScrollViewer is the DockPanel's last child and is not docked, so it fills the space
        // below the header and status line.
        Content = new DockPanel
        {
            Children =
            {
                header,
                _status,
                new ScrollViewer
                {
                    Content = _body,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                },
            },
        };

        // The last email used is prefilled, so RenderLogin can put focus straight into the
        // password box.
        _email.Text = LicenseClient.LastEmail ?? "";
        // Reload runs through Act, so a failure on first load is shown in the status line and does
        // not crash the window.
        Loaded += async (_, _) => await Reload();
    }

    /// <summary>При изменении высоты окно сдвигается на половину прироста, но не выше рабочей области.</summary>
    private void KeepOnScreen(object sender, SizeChangedEventArgs e)
    {
        // Zero previous height means the first layout pass, and a NaN Top means the window has not
        // been placed yet; in both cases there is nothing to correct.
        if (!e.HeightChanged || e.PreviousSize.Height <= 0 || double.IsNaN(Top)) return;
        // Example: if the content grows from 400 to 600, Top moves up by 100 so the window grows
        // evenly about its centre, but it never goes above the work area top plus 10.
        Top = Math.Max(SystemParameters.WorkArea.Top + 10, Top - (e.NewSize.Height - e.PreviousSize.Height) / 2);
    }

    // ---------------------------------------------------------------- Данные и состояние

    private async Task Reload() => await Act(async () =>
    {
        // Refresh is awaited before Render so that LicenseClient.Current reflects the server
        // before the screen chooses between login, user and owner layouts.
        try
        {
            await LicenseClient.Refresh();
        }
        catch (ServerUnavailableException ex)
        {
            // Вход уже прошёл: окно входа не показываем, чтобы не вводить пароль снова.
            RenderOffline(ex.Message);
            return;
        }

        await Render();
    });

    /// <summary>Единый обёртка всех действий: блокирует кнопки, показывает ошибку, обновляет экран.</summary>
    private async Task Act(Func<Task> action)
    {
        // Disabling _body blocks repeat clicks while the action is awaited; the finally block
        // enables it again even when the action throws.
        _body.IsEnabled = false;
        // The old message is cleared first, so only this action's error or success message is
        // shown.
        Say(null);
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            Say(ex.Message);
            // The form falls back to login only when no one is signed in; a server outage keeps
            // the current screen, so the saved sign-in is not hidden behind a password prompt.
            if (LicenseClient.Current == null && ex is not ServerUnavailableException) RenderLogin();
        }
        finally
        {
            _body.IsEnabled = true;
        }
    }

    private void Say(string? text, bool good = false)
    {
        _status.Text = text ?? "";
        // Messages are wine-coloured errors unless good is passed; success calls pass true.
        _status.Foreground = good ? Green : Wine;
        _status.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// All server calls happen before _body.Children.Clear, so if any of them throws, Act shows the
    /// error and the previous screen stays in place.
    /// </summary>
    private async Task Render()
    {
        var p = LicenseClient.Current;
        if (p == null) { RenderLogin(); return; }

        var plans = await PlansOrNull();
        Profile[]? users = null;
        CodeList? codes = null;
        Commerce? commerce = null;
        TelegramStatus? telegram = null;
        if (p.IsOwner)
        {
            users = await LicenseClient.Users();
            // A missing codes endpoint leaves codes null, and CodesCard then shows only a note;
            // other failures still propagate to Act.
            try { codes = await LicenseClient.Codes(); }
            catch (InvalidOperationException) { /* старый сервер без кодов — покажем без них */ }
            commerce = await LicenseClient.GetCommerce();
            telegram = await LicenseClient.GetTelegram();
        }

        // Cards are added in a fixed order: access first, then the four owner cards or the renewal
        // card, and the footer last.
        _body.Children.Clear();
        AccessCard(p);
        if (p.IsOwner)
        {
            // The null-forgiving operators hold because these values were fetched in the same
            // IsOwner branch above.
            UsersCard(users!);
            CodesCard(codes);
            PricesCard(commerce!);
            TelegramCard(telegram!);
        }
        else RenewCard(p, plans);
        Footer(p);
    }

    private async Task<Plans?> PlansOrNull()
    {
        // Plans are fetched at most once while they stay cached; a failed fetch is not cached, so
        // the next Render tries again.
        if (_plans != null) return _plans;
        try { return _plans = await LicenseClient.GetPlans(); }
        catch { return null; /* тарифы — не главное: окно не должно падать из-за них */ }
    }

    private void RenderOffline(string message)
    {
        _body.Children.Clear();
        // The offline card keeps the saved sign-in and offers Retry through Reload, which goes
        // through Act again.
        Card("НЕТ СВЯЗИ", "Сервер PelvaLix не отвечает", message + " Вход при этом сохранён — вводить пароль заново не придётся.")
            .Children.Add(Row(
                Pill("Повторить", true, Reload),
                Pill("Закрыть", false, () => { Close(); return Task.CompletedTask; })));
    }

    // ---------------------------------------------------------------- Вход и регистрация

    private void RenderLogin()
    {
        // RenderLogin rebuilds the whole card each time; the tab buttons only flip _register and
        // call it again.
        _body.Children.Clear();
        var card = Card("АККАУНТ", _register ? "Новый аккаунт" : "Вход в PelvaLix",
            "Вход запоминается на этом компьютере — вводить пароль при каждом запуске Revit не нужно.");

        card.Children.Add(Row(
            Pill("Вход", !_register, () => { _register = false; RenderLogin(); return Task.CompletedTask; }),
            Pill("Регистрация", _register, () => { _register = true; RenderLogin(); return Task.CompletedTask; })));

        // Карточка перестраивается целиком, а поле нельзя оставить в двух местах — снимаем с прежней.
        Detach(_email);
        // The password boxes sit inside Border wrappers from Boxed, so the wrapper is detached:
        // its Child is released and the wrapper is removed from its panel, which lets Boxed wrap
        // the same box again. On the first call no parents exist and Detach does nothing.
        Detach(_password.Parent as FrameworkElement);
        Detach(_repeat.Parent as FrameworkElement);
        card.Children.Add(Labeled("Почта", _email));
        card.Children.Add(Labeled(_register ? "Пароль · от 10 символов" : "Пароль", Boxed(_password)));
        if (_register) card.Children.Add(Labeled("Повторите пароль", Boxed(_repeat)));

        async Task Submit()
        {
            // The repeat check runs before any network call; the exception text reaches the status
            // line through Act.
            if (_register && _password.Password != _repeat.Password)
                throw new InvalidOperationException("Пароли не совпадают.");
            // The same call serves sign-in and registration; only the email is trimmed, and the
            // password is sent exactly as typed.
            await LicenseClient.PasswordLogin(_email.Text.Trim(), _password.Password, _register);
            // Both boxes are cleared only after the call succeeds, so a failed attempt keeps what
            // was typed.
            _password.Clear();
            _repeat.Clear();
            await Render();
        }

        var submit = Pill(_register ? "Создать аккаунт" : "Войти", true, Submit);
        // IsDefault lets Enter submit the form from any field in it.
        submit.IsDefault = true;
        card.Children.Add(Row(submit));

        if (_register) card.Children.Add(Note("Новому аккаунту сразу открывается бесплатный пробный период. Дальше доступ продлевается через Telegram."));
        card.Children.Add(Note("Поддержка: support@tools.example · Telegram @support_desk"));
        // Focus goes to the email box when it is empty, otherwise to the password box.
        if (_email.Text.Length == 0) _email.Focus(); else _password.Focus();
    }

    // ---------------------------------------------------------------- Карточки на экране

    private void AccessCard(Profile p)
    {
        string state;
        string line;
        // The branches are checked in order: owner, then trial, then active, then expired; only
        // active and expired change the title colour.
        Brush tone = Ink;
        if (p.IsOwner)
        {
            state = "Владелец";
            line = "Доступ без ограничений. Ниже — пользователи, коды доступа, цены и Telegram-бот.";
        }
        else if (p.Trial)
        {
            state = "Пробный период · осталось " + Days(p.DaysLeft);
            line = "Все инструменты открыты до " + Date(p.Ends) + ". Потом понадобится подписка.";
        }
        else if (p.Active)
        {
            state = "Подписка активна";
            // An active subscription with no end date is shown as open access, with no date or day
            // count.
            line = p.Ends.HasValue ? "Действует до " + Date(p.Ends) + " · осталось " + Days(p.DaysLeft) + "." : "Доступ открыт.";
            tone = Green;
        }
        else
        {
            state = "Доступ закончился";
            line = "Инструменты закрыты. Продлите доступ — это занимает пару минут.";
            tone = Wine;
        }

        // The bureau prefix and extra sentence are added after the state is chosen, and only for
        // non-owners, because the owner text already covers everything.
        if (p.IsBureau && !p.IsOwner)
        {
            state = "Сотрудник бюро PRIVAVEX · " + state;
            line += " Открыты материалы бюро: библиотека PRIVAVEX, стили, премиальные профили, состав листов и логотип в штампе.";
        }

        // The title TextBlock is child 1 of the stack that Card returns, after the kicker, so the
        // tone recolours the state line only.
        var card = Card("МОЙ ДОСТУП · " + p.Email, state, line);
        ((TextBlock)card.Children[1]).Foreground = tone;
    }

    private void RenewCard(Profile p, Plans? plans)
    {
        // When plans could not be loaded the price sentence is dropped and the rest of the text
        // still shows; Usd prints "on request" for a missing amount.
        var price = plans == null ? "" : "Месяц — " + Usd(plans.MonthlyUsd) + " · Год — " + Usd(plans.AnnualUsd) + ". ";
        var card = Card("ПОДПИСКА",
            p.Paid ? "Продлить подписку" : "Оформить подписку",
            price + "Напишите нам в Telegram — пришлём реквизиты. После оплаты доступ появится на этом аккаунте сам, либо вы получите код доступа.");

        // The handle from the server is used only if it is 3 to 32 Latin letters, digits or
        // underscores; otherwise the built-in handle is used, so nothing else can be spliced into
        // the link.
        var nick = plans?.Telegram != null && System.Text.RegularExpressions.Regex.IsMatch(plans.Telegram, "^[A-Za-z0-9_]{3,32}$")
            ? plans.Telegram : "support_desk";
        card.Children.Add(Row(
            Pill("Написать в Telegram", true, () =>
            {
                // The prefilled message, with the user's email, is percent-encoded so spaces and
                // symbols survive in the query string.
                Open("https://t.me/" + nick + "?text=" + Uri.EscapeDataString(
                    "Здравствуйте! Хочу подписку PelvaLix. Моя почта: " + p.Email));
                return Task.CompletedTask;
            }),
            Pill("Проверить доступ", false, Reload)));

        // Код погашается в окне, не выходя из Revit.
        var code = new TextBox { Style = PrivavexForm.FieldStyle(), CharacterCasing = CharacterCasing.Upper, MaxLength = 20 };
        // An empty code is rejected locally; redeem then refreshes the screen and states the new
        // end date from the returned profile.
        var redeem = Pill("Активировать код", false, async () =>
        {
            if (code.Text.Trim().Length == 0) throw new InvalidOperationException("Введите код доступа.");
            var updated = await LicenseClient.Redeem(code.Text);
            await Render();
            Say("Код принят. Подписка действует до " + Date(updated.Ends) + ".", true);
        });
        redeem.Margin = new Thickness(10, 0, 0, 0);
        // The redeem button is added first and docked right; the code box is added last, and with
        // LastChildFill it takes the remaining width.
        var codeRow = new DockPanel { Children = { redeem }, LastChildFill = true };
        DockPanel.SetDock(redeem, Dock.Right);
        codeRow.Children.Add(code);
        card.Children.Add(Labeled("Код доступа · вида PRIVAVEX-XXXX-XXXX", codeRow));
    }

    private void UsersCard(Profile[] all)
    {
        // Owners are left out of the list, and the newest requests come first.
        var people = all.Where(u => !u.IsOwner).OrderByDescending(u => u.RequestedAt).ToArray();
        var card = Card("КАБИНЕТ ВЛАДЕЛЬЦА", "Пользователи и подписки",
            $"Всего: {people.Length} · с доступом: {people.Count(u => u.Active)}. Выберите строку и нажмите нужный срок.");

        var search = new TextBox { Style = PrivavexForm.FieldStyle() };
        card.Children.Add(Labeled("Найти по почте", search));

        var grid = Table(
            ("Почта", nameof(Profile.Email), 2),
            ("Кто", nameof(Profile.KindText), 1.1),
            ("Доступ", nameof(Profile.Status), 2.4),
            ("Регистрация", nameof(Profile.RegisteredText), 1),
            ("Последний вход", nameof(Profile.LastLoginText), 1.2));
        grid.Height = 230;
        grid.ItemsSource = people;
        // Выбор переживает перерисовку: после каждого действия кабинет собирается заново.
        grid.SelectedItem = people.FirstOrDefault(u => u.Email == _selectedEmail);
        // When the selection becomes null, for example because the search filter hides the row,
        // the previous email is kept so the row is selected again after the next rebuild.
        grid.SelectionChanged += (_, _) => _selectedEmail = (grid.SelectedItem as Profile)?.Email ?? _selectedEmail;
        search.TextChanged += (_, _) =>
        {
            var q = search.Text.Trim().ToLowerInvariant();
            // Contains with OrdinalIgnoreCase matches regardless of case; an empty query matches
            // every row, so clearing the search restores the full list.
            grid.ItemsSource = people.Where(u => u.Email.Contains(q, StringComparison.OrdinalIgnoreCase)).ToArray();
        };
        card.Children.Add(grid);

        // grant builds one handler per term; the day counts 30, 90 and 365 go to GrantDays, and
        // the label only shapes the success message.
        Func<int, string, Func<Task>> grant = (days, label) => async () =>
        {
            var u = Selected(grid);
            var updated = await LicenseClient.GrantDays(u.Email, days);
            await Render();
            Say(u.Email + ": " + label + ". Подписка до " + Date(updated.Ends) + ".", true);
        };

        card.Children.Add(Row(
            Pill("+ 1 месяц", true, grant(30, "добавлен месяц")),
            Pill("+ 3 месяца", false, grant(90, "добавлено 3 месяца")),
            Pill("+ 1 год", false, grant(365, "добавлен год")),
            Pill("Отключить", false, async () =>
            {
                var u = Selected(grid);
                // Revoking needs confirmation; any answer other than Yes returns quietly with no
                // message.
                if (MessageBox.Show(this, "Отключить доступ для " + u.Email + "?\nПодписка и пробный период закончатся сразу.",
                    "PelvaLix", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                await LicenseClient.Revoke(u.Email);
                await Render();
                Say(u.Email + ": доступ отключён.", true);
            })));

        // make switches a user between bureau staff and regular user, and refuses a switch to the
        // kind the user already has.
        Func<bool, Func<Task>> make = bureau => async () =>
        {
            var u = Selected(grid);
            if (u.IsBureau == bureau)
                throw new InvalidOperationException(u.Email + (bureau ? " уже сотрудник бюро." : " уже обычный пользователь."));
            // Only paid days are carried over; trial users count as 0 left. Example: a paid user
            // with 40 days left gets SetKind and then GrantDays of 40.
            var left = u.Paid ? u.DaysLeft : 0;
            await LicenseClient.SetKind(u.Email, bureau);
            if (left > 0) await LicenseClient.GrantDays(u.Email, left);
            await Render();
            Say(u.Email + (bureau
                ? ": теперь сотрудник бюро — открыты материалы бюро."
                : ": теперь обычный пользователь.")
                + (left > 0 ? " Срок сохранён." : ""), true);
        };
        card.Children.Add(Row(
            Pill("Сделать сотрудником бюро", false, make(true)),
            Pill("Сделать обычным", false, make(false))));
    }

    /// <summary>
    /// The exception from Selected becomes a status message through Act, asking the owner to pick a
    /// row first.
    /// </summary>
    private static Profile Selected(DataGrid grid) =>
        grid.SelectedItem as Profile ?? throw new InvalidOperationException("Сначала выберите пользователя в списке.");

    private void CodesCard(CodeList? list)
    {
        // Здесь владелец выдаёт доступ людям не по почте, а одним кодом, который вводится в Revit.
        var card = Card("КАБИНЕТ ВЛАДЕЛЬЦА", "Коды доступа",
            "Создайте код и отправьте его человеку: он вводит код в этом окне и получает подписку на срок кода. Код «Сотрудник бюро» ещё и открывает материалы бюро — библиотеку PRIVAVEX, стили, листы и шаблоны. Один код — один раз.");
        // A null list means the server has no codes support, so the card shows only a note and no
        // controls.
        if (list == null)
        {
            card.Children.Add(Note("Коды появятся после обновления сервера лицензий."));
            return;
        }

        // terms lines up by index with the term combo items, so SelectedIndex 1 means 90 days.
        var terms = new[] { 30, 90, 365 };
        var term = new ComboBox
        {
            FontSize = 14,
            Height = 36,
            Width = 190,
            Padding = new Thickness(10, 7, 10, 7),
            ItemsSource = new[] { "Месяц · 30 дней", "3 месяца · 90 дней", "Год · 365 дней" },
            SelectedIndex = 0,
        };
        var who = new ComboBox
        {
            FontSize = 14,
            Height = 36,
            Width = 210,
            Padding = new Thickness(10, 7, 10, 7),
            ItemsSource = new[] { "Обычный пользователь", "Сотрудник бюро PRIVAVEX" },
            SelectedIndex = 0,
        };
        // MaxLength 2 limits typing to two digits; the handler still checks the 1 to 50 range.
        var count = new TextBox { Style = PrivavexForm.FieldStyle(), Text = "1", Width = 70, MaxLength = 2 };
        var create = Pill("Создать коды", true, async () =>
        {
            if (!int.TryParse(count.Text.Trim(), out var n) || n < 1 || n > 50)
                throw new InvalidOperationException("Количество кодов — от 1 до 50.");
            // Index 1 of the who combo is the bureau option.
            var bureau = who.SelectedIndex == 1;
            var made = await LicenseClient.CreateCodes(n, terms[term.SelectedIndex], bureau);
            // New codes are copied one per line before Render rebuilds the card, so the owner can
            // paste them at once.
            Copy(string.Join(Environment.NewLine, made.Codes));
            await Render();
            Say("Создано кодов: " + made.Codes.Length + " (" + (bureau ? "сотрудник бюро" : "обычный")
                + ", на " + Days(made.Days) + "). Они скопированы — можно вставить в сообщение.", true);
        });
        var whoField = Labeled("Для кого", who);
        var termField = Labeled("Срок", term);
        var countField = Labeled("Сколько", count);
        whoField.Margin = new Thickness(0, 0, 12, 0);
        termField.Margin = new Thickness(0, 0, 12, 0);
        countField.Margin = new Thickness(0, 0, 12, 0);
        create.VerticalAlignment = VerticalAlignment.Bottom;
        create.Margin = new Thickness(0);
        var makeBar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 14),
            Children =
            {
                whoField,
                termField,
                countField,
                create,
            },
        };
        card.Children.Add(makeBar);

        // A null codes array is treated as empty, which shows the "no codes yet" note after the
        // creation bar.
        var codes = list.Codes ?? Array.Empty<AccessCode>();
        if (codes.Length == 0)
        {
            card.Children.Add(Note("Кодов пока нет."));
            return;
        }

        var grid = Table(
            ("Код", nameof(AccessCode.Code), 1.6),
            ("Для кого", nameof(AccessCode.For), 1.2),
            ("Дней", nameof(AccessCode.Days), 0.6),
            ("Состояние", nameof(AccessCode.State), 2.4));
        grid.Height = 170;
        grid.ItemsSource = codes;
        card.Children.Add(grid);

        card.Children.Add(Row(
            Pill("Скопировать выбранный", false, () =>
            {
                var c = grid.SelectedItem as AccessCode ?? throw new InvalidOperationException("Выберите код в списке.");
                Copy(c.Code);
                Say("Код " + c.Code + " скопирован.", true);
                return Task.CompletedTask;
            }),
            Pill("Скопировать все свободные", false, () =>
            {
                // A code counts as free when UsedBy is null; each line reads code, days and
                // recipient, such as a 30-day code shown with "30 дней".
                var free = codes.Where(c => c.UsedBy == null).Select(c => c.Code + " · " + Days(c.Days) + " · " + c.For).ToArray();
                if (free.Length == 0) throw new InvalidOperationException("Свободных кодов нет.");
                Copy(string.Join(Environment.NewLine, free));
                Say("Свободных кодов скопировано: " + free.Length + ".", true);
                return Task.CompletedTask;
            })));
    }

    /// <summary>
    /// The Commerce object passed in is changed in place and sent back whole, so fields this card
    /// does not show are saved unchanged.
    /// </summary>
    private void PricesCard(Commerce settings)
    {
        var card = Card("КАБИНЕТ ВЛАДЕЛЬЦА", "Цены",
            "Показываются пользователям в окне подписки и в Telegram-боте. Оплата — лично, автоматических списаний нет.");
        var monthly = new TextBox { Style = PrivavexForm.FieldStyle(), Width = 110, Text = Number(settings.MonthlyUsd) };
        var annual = new TextBox { Style = PrivavexForm.FieldStyle(), Width = 110, Text = Number(settings.AnnualUsd) };
        var save = Pill("Сохранить цены", false, async () =>
        {
            // Money validates and throws on bad input; monthly is parsed first, so a bad monthly
            // price stops the save before anything is sent.
            settings.MonthlyUsd = Money(monthly.Text);
            settings.AnnualUsd = Money(annual.Text);
            await LicenseClient.SaveCommerce(settings);
            // Clearing the cache makes the next PlansOrNull read the new prices; the screen is not
            // rebuilt here.
            _plans = null;
            Say("Цены сохранены.", true);
        });
        var monthlyField = Labeled("Месяц, $", monthly);
        var annualField = Labeled("Год, $", annual);
        monthlyField.Margin = new Thickness(0, 0, 12, 0);
        annualField.Margin = new Thickness(0, 0, 12, 0);
        save.VerticalAlignment = VerticalAlignment.Bottom;
        save.Margin = new Thickness(0);
        card.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { monthlyField, annualField, save },
        });
    }

    private void TelegramCard(TelegramStatus telegram)
    {
        var note = !telegram.Configured
            ? "Бот ещё не подключён на сервере."
            : telegram.Linked
                ? "Ваш Telegram привязан: бот присылает новые регистрации и активированные коды."
                : "Бот работает. Привяжите свой Telegram, чтобы получать уведомления и управлять доступом с телефона.";
        var card = Card("КАБИНЕТ ВЛАДЕЛЬЦА", "Telegram-бот", note);
        // Without a configured bot only the note is shown, with no link buttons.
        if (!telegram.Configured) return;

        var buttons = new List<Button>
        {
            Pill(telegram.Linked ? "Привязать заново" : "Привязать мой Telegram", !telegram.Linked, async () =>
            {
                var link = await LicenseClient.LinkTelegram();
                // Before opening, the returned link must be an absolute https URL on host t.me
                // with no user info; anything else is refused so only a Telegram page can open.
                if (!Uri.TryCreate(link.Url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps
                    || uri.Host != "t.me" || uri.UserInfo.Length != 0)
                    throw new InvalidOperationException("Сервер вернул некорректную ссылку Telegram.");
                Open(link.Url);
                Say("Ссылка открыта. Нажмите Start в боте — она действует 10 минут. Никому её не пересылайте.", true);
            }),
        };
        // The unlink button appears only when an account is already linked; relinking is offered
        // in both states.
        if (telegram.Linked)
        {
            buttons.Add(Pill("Отключить Telegram", false, async () =>
            {
                if (MessageBox.Show(this, "Отключить Telegram-пульт? Управление останется в этом окне.",
                    "PelvaLix", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                await LicenseClient.UnlinkTelegram();
                await Render();
            }));
        }
        card.Children.Add(Row(buttons.ToArray()));
    }

    private void Footer(Profile p)
    {
        var buttons = new List<Button>();
        // "Done" is shown only with active access; otherwise only sign-out is offered.
        if (p.Active) buttons.Add(Pill("Готово", true, () => { Close(); return Task.CompletedTask; }));
        buttons.Add(Pill("Выйти из аккаунта", false, async () =>
        {
            if (MessageBox.Show(this, "Выйти из аккаунта " + p.Email + "?\nДля работы с инструментами понадобится войти снова.",
                "PelvaLix", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            // After Logout the login form is drawn directly, without another fetch.
            await LicenseClient.Logout();
            RenderLogin();
        }));
        var footer = Row(buttons.ToArray());
        footer.Margin = new Thickness(4, 2, 0, 0);
        _body.Children.Add(footer);
    }

    // ---------------------------------------------------------------- Заготовки разметки

    private StackPanel Card(string kicker, string title, string? text)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = kicker, FontSize = 11, Foreground = PrivavexForm.Gray2, TextTrimming = TextTrimming.CharacterEllipsis });
        stack.Children.Add(new TextBlock { Text = title, FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = Ink, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrEmpty(text))
            stack.Children.Add(new TextBlock { Text = text, FontSize = 13, Foreground = Gray, Margin = new Thickness(0, 6, 0, 16), TextWrapping = TextWrapping.Wrap, LineHeight = 19 });

        _body.Children.Add(new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(24, 22, 24, 16),
            Margin = new Thickness(0, 0, 0, 14),
            Child = stack,
        });
        return stack;
    }

    /// <summary>
    /// Every button's click runs through Act, so its exceptions become status messages and the page
    /// stays disabled until the task ends.
    /// </summary>
    private Button Pill(string text, bool primary, Func<Task> action)
    {
        var button = new Button
        {
            Content = text,
            Style = primary
                ? PrivavexForm.PillStyle("0071E3", "0077ED", "FFFFFF", 0, false)
                : PrivavexForm.PillStyle("F5F5F7", "E8E8ED", "1D1D1F", 0, false),
            Margin = new Thickness(0, 0, 10, 8),
        };
        button.Click += async (_, _) => await Act(action);
        return button;
    }

    /// <summary>
    /// A WrapPanel lets the buttons flow onto the next line when the window is narrow.
    /// </summary>
    private static WrapPanel Row(params Button[] buttons)
    {
        var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        foreach (var b in buttons) row.Children.Add(b);
        return row;
    }

    private static StackPanel Labeled(string label, FrameworkElement control)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        stack.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = Gray, Margin = new Thickness(2, 0, 0, 6) });
        stack.Children.Add(control);
        return stack;
    }

    private static TextBlock Note(string text) => new()
    {
        Text = text,
        FontSize = 12,
        Foreground = Gray,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(2, 0, 0, 8),
    };

    private static PasswordBox NewPassword() => new()
    {
        FontSize = 14,
        MaxLength = 128,
        BorderThickness = new Thickness(0),
        Background = Brushes.Transparent,
        Foreground = PrivavexForm.Ink,
    };

    private static Border Boxed(PasswordBox box) => new()
    {
        Background = PrivavexForm.Light,
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(10, 8, 10, 8),
        Child = box,
    };

    /// <summary>
    /// Detach releases a control from its current parent so it can be placed in a new card; a
    /// Border has its Child cleared first, then the element is removed from any Panel that holds
    /// it.
    /// </summary>
    private static void Detach(FrameworkElement? element)
    {
        if (element == null) return;
        if (element is Border { Child: not null } border) border.Child = null;
        if (element.Parent is Panel panel) panel.Children.Remove(element);
    }

    /// <summary>Таблица владельца: только чтение, одна строка за раз.</summary>
    private static DataGrid Table(params (string header, string binding, double weight)[] columns)
    {
        var grid = new DataGrid
        {
            IsReadOnly = true,
            AutoGenerateColumns = false,
            SelectionMode = DataGridSelectionMode.Single,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HorizontalGridLinesBrush = PrivavexForm.Hex("ECECF0"),
            BorderThickness = new Thickness(1),
            BorderBrush = PrivavexForm.Hex("E3E3E8"),
            Background = Brushes.White,
            RowBackground = Brushes.White,
            RowHeight = 30,
            FontSize = 13,
            CanUserReorderColumns = false,
            CanUserResizeRows = false,
            Margin = new Thickness(0, 0, 0, 14),
        };
        foreach (var (header, binding, weight) in columns)
        {
            var cellStyle = new Style(typeof(TextBlock));
            cellStyle.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
            cellStyle.Setters.Add(new Setter(MarginProperty, new Thickness(8, 0, 8, 0)));
            cellStyle.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Binding = new System.Windows.Data.Binding(binding),
                ElementStyle = cellStyle,
                Width = new DataGridLength(weight, DataGridLengthUnitType.Star),
            });
        }
        var head = new Style(typeof(DataGridColumnHeader));
        head.Setters.Add(new Setter(PaddingProperty, new Thickness(8, 7, 8, 7)));
        head.Setters.Add(new Setter(ForegroundProperty, PrivavexForm.Gray));
        head.Setters.Add(new Setter(FontSizeProperty, 12d));
        head.Setters.Add(new Setter(BackgroundProperty, PrivavexForm.Light));
        grid.ColumnHeaderStyle = head;
        return grid;
    }

    /// <summary>
    /// UseShellExecute hands the URL to the shell, which opens it in the default browser.
    /// </summary>
    private static void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>
    /// Clipboard errors are swallowed, so a busy clipboard does not fail the action that called
    /// Copy.
    /// </summary>
    private static void Copy(string text) { try { Clipboard.SetText(text); } catch { /* буфер занят */ } }

    /// <summary>
    /// Dates are shown in local time as day.month.year; a missing date becomes a dash.
    /// </summary>
    private static string Date(DateTimeOffset? value) => value?.ToLocalTime().ToString("dd.MM.yyyy") ?? "—";
    /// <summary>
    /// The format "0.##" drops trailing zeros: 10 gives "$10" and 9.5 gives "$9.5".
    /// </summary>
    private static string Usd(decimal? amount) => amount == null
        ? "по запросу"
        : "$" + amount.Value.ToString("0.##", CultureInfo.InvariantCulture);
    private static string Number(decimal? amount) => amount?.ToString("0.##", CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Days picks the Russian plural form by the last one and two digits: 1 and 21 give "день", 2
    /// to 4 and 22 give "дня", while 5, 11 and 12 to 14 give "дней".
    /// </summary>
    private static string Days(int n)
    {
        var d = n % 10;
        var u = n % 100;
        var word = d == 1 && u != 11 ? "день" : d is >= 2 and <= 4 && u is < 12 or > 14 ? "дня" : "дней";
        return n + " " + word;
    }

    private static decimal? Money(string value)
    {
        const string message = "Цена — положительная сумма в долларах, не больше двух знаков после точки.";

        // A comma becomes a decimal point, and no sign or thousands separators are allowed.
        // Example: "12,5" passes as 12.5, while 0, 12.345 or anything over 100000 throws, which
        // Act shows as the message above.
        if (!decimal.TryParse(
                (value ?? "").Trim().Replace(',', '.'),
                NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out var amount)
            || amount <= 0
            || amount > 100000
            || Math.Round(amount, 2) != amount)
            throw new InvalidOperationException(message);

        return amount;
    }
}
