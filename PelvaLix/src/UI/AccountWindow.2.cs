/*
 * Builds a code-only WPF window for signing in or registering through LicenseClient, and for the
 * owner to manage users, Telegram linking, prices and seller details. Every button made by the
 * Button helper runs its action through Act, which locks the form while the task runs and puts any
 * exception message into the status line. Render rebuilds everything below the header and status
 * on each call, choosing a branch from LicenseClient.Current: no profile gives the login or
 * registration form, a non-owner sees plan requests, and an owner sees the management panel. Most
 * actions call the client and then call Render again, so the screen follows the server's answer.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Input;
using System.Windows.Media;
using PelvaLix.Licensing;

namespace PelvaLix.UI;

internal sealed class AccountWindow : Window
{
    /// <summary>
    /// Body's first two children are the brand header and Status, added in the constructor; Render
    /// removes only what comes after index 1, so both survive every rebuild.
    /// </summary>
    readonly StackPanel Body = new() { Margin = new Thickness(28) };
    readonly TextBlock Status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) };
    /// <summary>
    /// The input controls are fields rather than locals so Render re-adds the same instances, and
    /// typed text survives a switch between login and registration.
    /// </summary>
    readonly TextBox Email = new() { Height = 32, FontSize = 15 };
    readonly PasswordBox Password = new() { Height = 34, FontSize = 15, MaxLength = 128 };
    readonly PasswordBox RepeatPassword = new() { Height = 34, FontSize = 15, MaxLength = 128 };
    /// <summary>
    /// One Months box is shared by every owner render and starts at "1"; Render has to detach it
    /// from the previous panel before adding it again.
    /// </summary>
    readonly TextBox Months = new() { Text = "1", Width = 55, Margin = new Thickness(6) };
    /// <summary>
    /// Registration keeps the chosen form mode across re-renders and is also passed to
    /// PasswordLogin to decide between creating an account and signing in.
    /// </summary>
    bool Registration;
    /// <summary>
    /// Users is set only in the owner branch of Render; Grant, SetMembership and ManualGrant read
    /// its selection, and their buttons exist only in that branch.
    /// </summary>
    DataGrid Users = null!;

    public AccountWindow()
    {
        Title = "PelvaLix · Аккаунт и лицензии"; Width = 880; Height = 760; MinWidth = 600; MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = System.Windows.Media.Brushes.WhiteSmoke;
        FontFamily = new FontFamily("Segoe UI"); FontSize = 13;
        // The default button template is replaced with a rounded Border so that all buttons in
        // this window share one look.
        var style = new Style(typeof(Button));
        style.Setters.Add(new Setter(Control.BackgroundProperty, System.Windows.Media.Brushes.White));
        style.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(29, 29, 31))));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(210, 210, 215))));
        style.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        // Background and BorderBrush are bound to the templated button, so per-button colours,
        // such as the blue set on the primary buttons, still appear inside the custom template.
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(ContentPresenter.ContentSourceProperty, "Content");
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        // The presenter's margin is bound to the button's Padding, so the Padding set by the
        // Button helper becomes the inner spacing.
        presenter.SetBinding(FrameworkElement.MarginProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        border.AppendChild(presenter);
        style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Button)) { VisualTree = border }));
        // Keying the style by typeof(Button) makes it the implicit style for every Button under
        // this window.
        Resources.Add(typeof(Button), style);
        // The scroll viewer lets the long owner panel scroll when the window is shorter than the
        // content.
        Content = new ScrollViewer { Content = Body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Icon = ImageHelper.Load("icon32.png");
        var brand = new StackPanel();
        brand.Children.Add(new Image { Source = ImageHelper.BrandMark(), Height = 56, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 18) });
        brand.Children.Add(new Image { Source = ImageHelper.Load("logo.png"), Width = 320, HorizontalAlignment = System.Windows.HorizontalAlignment.Left });
        brand.Children.Add(new TextBlock { Text = "TOOLS · АККАУНТ И ЛИЦЕНЗИИ", Foreground = new SolidColorBrush(Color.FromRgb(110, 110, 115)), FontSize = 12, Margin = new Thickness(0, 16, 0, 0) });
        Body.Children.Add(new Border { Background = new SolidColorBrush(Color.FromRgb(252, 250, 247)), CornerRadius = new CornerRadius(20), Padding = new Thickness(26), Child = brand });
        Body.Children.Add(Status);
        // On first show the session is refreshed and the view is drawn inside Act, so a failure
        // shows up in Status and leaves the header in place.
        Loaded += async (_, _) => await Act(async () => { await LicenseClient.Refresh(); await Render(); });
    }
    void Label(string s) => Body.Children.Add(new TextBlock { Text = s, Margin = new Thickness(0, 12, 0, 6), TextWrapping = TextWrapping.Wrap });
    /// <summary>
    /// Builds a left-aligned button whose click runs through Act; the two submit labels, "Войти"
    /// and "Создать аккаунт", are matched by text to get the blue primary colours.
    /// </summary>
    Button Button(string text, Func<Task> action)
    {
        var b = new Button { Content = text, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 8, 8, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        if (text == "Войти" || text == "Создать аккаунт")
        {
            b.Background = new SolidColorBrush(Color.FromRgb(0, 113, 227));
            b.Foreground = System.Windows.Media.Brushes.White;
            b.BorderBrush = b.Background;
        }
        b.Click += async (_, _) => await Act(action);
        return b;
    }
    async Task Act(Func<Task> action)
    {
        // Disabling Body blocks a second click while the first action is still awaiting; finally
        // re-enables it whether the action succeeded or threw.
        Body.IsEnabled = false;
        try { await action(); }
        catch (Exception e) { Status.Text = e.Message; }
        finally { Body.IsEnabled = true; }
    }
    async Task Render()
    {
        while (Body.Children.Count > 2) Body.Children.RemoveAt(2);
        var p = LicenseClient.Current;
        // A null profile means nobody is signed in, so only the login or registration form is
        // built, and the method returns before any licence UI.
        if (p == null)
        {
            Status.Text = Registration ? "Создайте личный аккаунт PelvaLix на локальном сервере." : "Войдите в свой аккаунт PelvaLix.";
            var modes = new WrapPanel();
            // The dot marks the active mode; switching only flips Registration and rebuilds,
            // without calling the server.
            modes.Children.Add(Button(Registration ? "Вход" : "● Вход", async () => { Registration = false; await Render(); }));
            modes.Children.Add(Button(Registration ? "● Регистрация" : "Регистрация", async () => { Registration = true; await Render(); }));
            Body.Children.Add(modes);
            Label("Ваша почта"); Body.Children.Add(Email);
            Label("Пароль · от 10 символов"); Body.Children.Add(Password);
            if (Registration) { Label("Повторите пароль"); Body.Children.Add(RepeatPassword); }
            Body.Children.Add(Button(Registration ? "Создать аккаунт" : "Войти", async () =>
            {
                // The repeat check applies only in registration mode; the thrown message reaches
                // Status through Act.
                if (Registration && Password.Password != RepeatPassword.Password) throw new Exception("Пароли не совпадают.");
                // The email is trimmed but the password is sent exactly as typed.
                await LicenseClient.PasswordLogin(Email.Text.Trim(), Password.Password, Registration);
                // The fields are cleared only after a successful call; if the login throws, this
                // line is skipped and the user can correct and retry.
                Password.Clear(); RepeatPassword.Clear(); await Render();
            }));
            Label("Поддержка: support@tools-support.example · Telegram @support_contact");
            Label("Подтверждение почты письмом пока не подключено.");
            return;
        }
        // Joins email and category, adds the status only for non-owners, and adds the expiry
        // converted to local time as dd.MM.yyyy HH:mm when Until is set.
        Status.Text = $"{p.Email} · {p.Category}{(p.IsOwner ? "" : " · " + p.Status)}{(p.Until == null ? "" : " · до " + p.Until.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm"))}";
        Body.Children.Add(Button("Обновить статус", async () => { await LicenseClient.Refresh(); await Render(); }));
        if (!p.IsOwner)
        {
            // A user whose Kind is "employee" gets only an explanatory note and no plan buttons.
            if (p.Kind == "employee")
                Label("Для сотрудников компании доступ бесплатный. Срок одобряет владелец.");
            else
            {
                // Prices are fetched on every render; a null price is shown by Money(decimal?) as
                // a placeholder instead of a dollar amount.
                var plans = await LicenseClient.GetPlans();
                Label("Запрос доступа · 1 лицензия на пользователя");
                var choices = new WrapPanel();
                choices.Children.Add(Button("Месяц · " + Money(plans.MonthlyUsd), async () => { await LicenseClient.SelectPlan("monthly"); await Render(); }));
                choices.Children.Add(Button("Год · " + Money(plans.AnnualUsd), async () => { await LicenseClient.SelectPlan("annual"); await Render(); }));
                Body.Children.Add(choices);
                Label("Выбор срока сохраняет запрос. Доступ одобряет владелец после личного обсуждения.");
                Body.Children.Add(Button("Связаться с Тимуром", () => { Process.Start(new ProcessStartInfo("https://t.me/support_contact"){UseShellExecute=true}); return Task.CompletedTask; }));
                Body.Children.Add(Button("Я сотрудник компании · отправить заявку", async () => { await LicenseClient.SelectPlan("employee"); await Render(); }));
                // Any requested plan other than "employee" or "annual" is labelled as a month.
                if (p.RequestedPlan == "employee") Label("Заявка сотрудника отправлена. Владелец проверит, работаешь ли ты в компании.");
                else if (p.RequestedPlan != null) Label("Выбран срок: " + (p.RequestedPlan == "annual" ? "год" : "месяц") + ". Свяжитесь с владельцем, чтобы обсудить доступ.");
            }
        }
        // This is a separate check rather than an else, so the logout and continue buttons at the
        // end are reached by both branches.
        if (p.IsOwner)
        {
            Label("Telegram · закрытый пульт владельца");
            var telegram = await LicenseClient.GetTelegram();
            // There are three states: no bot configured, configured and linked, or configured but
            // not yet linked.
            Label(!telegram.Configured ? "Бот пока не подключён. Его токен нужно добавить в настройки сервера."
                : telegram.Linked ? "Telegram привязан к владельцу." : "Бот подключён. Привяжите свой Telegram-аккаунт.");
            if (!string.IsNullOrEmpty(telegram.LastError)) Label(telegram.LastError);
            if (telegram.Configured)
            {
                Body.Children.Add(Button(telegram.Linked ? "Создать ссылку для повторной привязки" : "Привязать мой Telegram", async () =>
                {
                    var link = await LicenseClient.LinkTelegram();
                    // The link is opened only if it is an absolute https URI on host t.me with no
                    // user info; anything else throws before the dialog is built.
                    if (!Uri.TryCreate(link.Url, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.Host != "t.me" || uri.UserInfo.Length != 0)
                        throw new Exception("Сервер вернул некорректную ссылку Telegram.");
                    // The modal dialog is owned by this window; ShowDialog blocks until it closes,
                    // and the following Render then shows the updated link state.
                    var dialog = new Window { Title = "Привязка Telegram владельца", Width = 620, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this };
                    var dialogBody = new StackPanel { Margin = new Thickness(24) };
                    dialogBody.Children.Add(new TextBlock { Text = "Откройте ссылку в своём Telegram и нажмите Start. Ссылка действует 10 минут. Не пересылайте её: она даёт права управления.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
                    dialogBody.Children.Add(new TextBox { Text = link.Url, IsReadOnly = true, TextWrapping = TextWrapping.Wrap });
                    dialogBody.Children.Add(Button("Открыть в Telegram", () => { Process.Start(new ProcessStartInfo(link.Url){UseShellExecute=true}); return Task.CompletedTask; }));
                    dialog.Content = dialogBody;
                    dialog.ShowDialog();
                    await Render();
                }));
                if (telegram.Linked)
                    Body.Children.Add(Button("Отключить Telegram", async () =>
                    {
                        // Unlinking happens only after a Yes answer; No leaves the view unchanged,
                        // with no server call.
                        if (MessageBox.Show(this, "Отключить Telegram-пульт? Управление останется доступным в этом кабинете.", "PelvaLix", MessageBoxButton.YesNo) == MessageBoxResult.Yes) { await LicenseClient.UnlinkTelegram(); await Render(); }
                    }));
            }
            Label("Сотрудники и заявки · выберите строку для выдачи или отзыва лицензии");
            // Single selection matters because every action reads exactly one SelectedItem.
            var grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false, Height = 260, SelectionMode = DataGridSelectionMode.Single };
            grid.ItemsSource = await LicenseClient.Users();
            Users = grid;
            // Each pair is a column header and the property path on the row objects; the Until and
            // LastLogin values are bound as they are, with no time-zone conversion.
            foreach (var c in new[]{("Почта","Email"),("Категория","Category"),("Заявка","RequestedPlanLabel"),("Статус","Status"),("До (UTC)","Until"),("Последний вход (UTC)","LastLogin")})
                Users.Columns.Add(new DataGridTextColumn{Header=c.Item1,Binding=new System.Windows.Data.Binding(c.Item2)});
            Body.Children.Add(Users);
            var actions = new WrapPanel();
            actions.Children.Add(Button("Подтвердить сотрудника", () => SetMembership("employee")));
            actions.Children.Add(Button("Перевести во внешние клиенты", () => SetMembership("customer")));
            // Month counts are passed straight to Grant, so a year is 12.
            actions.Children.Add(Button("+ 1 месяц", () => Grant(1)));
            actions.Children.Add(Button("+ 1 год", () => Grant(12)));
            actions.Children.Add(Button("Клиент · одобрить месяц", () => ManualGrant(1)));
            actions.Children.Add(Button("Клиент · одобрить год", () => ManualGrant(12)));
            // A WPF element can have only one logical parent, and the previous render's actions
            // panel still holds Months, so it must be removed there before being added here.
            if (Months.Parent is Panel parent) parent.Children.Remove(Months);
            actions.Children.Add(Months);
            actions.Children.Add(Button("Выдать на N месяцев", async () =>
            {
                // Text that is not an integer, or that falls outside 1 to 120, such as "0" or
                // "abc", throws before any server call.
                if (!int.TryParse(Months.Text, out var m) || m < 1 || m > 120) throw new Exception("Укажите от 1 до 120 месяцев.");
                await Grant(m);
            }));
            actions.Children.Add(Button("Отозвать доступ", async () =>
            {
                // Zero months means revoke; Grant checks the employee kind only for positive
                // counts, so revoking works for any category.
                if (MessageBox.Show(this, "Отозвать лицензию выбранного сотрудника?", "PelvaLix", MessageBoxButton.YesNo) == MessageBoxResult.Yes) await Grant(0);
            }));
            Body.Children.Add(actions);
            Label("Тарифы для внешних клиентов · USD. Сотрудники за них не платят.");
            var settings = await LicenseClient.GetCommerce();
            // Invariant culture writes a dot as the decimal separator, which Money(string) parses
            // back without change.
            var monthly = new TextBox { Text = settings.MonthlyUsd?.ToString(CultureInfo.InvariantCulture) ?? "", Width = 110, Margin = new Thickness(6) };
            var annual = new TextBox { Text = settings.AnnualUsd?.ToString(CultureInfo.InvariantCulture) ?? "", Width = 110, Margin = new Thickness(6) };
            var prices = new WrapPanel();
            prices.Children.Add(new TextBlock { Text = "Месяц, $", VerticalAlignment = VerticalAlignment.Center });
            prices.Children.Add(monthly);
            prices.Children.Add(new TextBlock { Text = "Год, $", VerticalAlignment = VerticalAlignment.Center });
            prices.Children.Add(annual);
            Body.Children.Add(prices);
            Label("Данные продавца · сохраняются только для владельца. Пустые поля можно заполнить позже.");
            var country = new TextBox { Text = settings.SellerCountry, Width = 80, MaxLength = 2, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            var name = new TextBox { Text = settings.SellerName, Height = 28, MaxLength = 200 };
            // Index 1 stands for "company" and every other value for "individual", both when
            // loading here and when saving below.
            var sellerType = new ComboBox { ItemsSource = new[] { "Физическое лицо", "Компания / ИП" }, SelectedIndex = settings.SellerType == "company" ? 1 : 0, Width = 220, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            Label("Страна · код из двух букв (например, TJ)"); Body.Children.Add(country);
            Label("Имя продавца / название компании"); Body.Children.Add(name);
            Body.Children.Add(sellerType);
            Body.Children.Add(Button("Сохранить тарифы и данные продавца", async () =>
            {
                // Money throws on invalid input, which aborts the handler before SaveCommerce is
                // called; the next Render fetches the settings again.
                settings.MonthlyUsd = Money(monthly.Text);
                settings.AnnualUsd = Money(annual.Text);
                // The country is trimmed and upper-cased, so "tj" is stored as "TJ".
                settings.SellerCountry = country.Text.Trim().ToUpperInvariant();
                settings.SellerName = name.Text.Trim();
                settings.SellerType = sellerType.SelectedIndex == 1 ? "company" : "individual";
                await LicenseClient.SaveCommerce(settings); await Render();
            }));
            Label("Автоматических платежей нет. Для внешнего клиента можно лично одобрить доступ после обсуждения.");
        }
        // After logout, Current is expected to be empty, so the rebuilt view falls back to the
        // login form.
        Body.Children.Add(Button("Выйти", async () => { await LicenseClient.Logout(); await Render(); }));
        // The window can only be closed from here while the profile is active.
        if (p.Active) Body.Children.Add(Button("Продолжить работу", () => { Close(); return Task.CompletedTask; }));
    }
    async Task Grant(int months)
    {
        // The selected row must be a Profile; with no selection the message asks the user to pick
        // one.
        if (Users.SelectedItem is not Profile p) throw new Exception("Сначала выберите сотрудника.");
        // Positive grants need an employee; external customers go through ManualGrant instead.
        if (months > 0 && p.Kind != "employee") throw new Exception("Сначала подтвердите сотрудника. Внешнему клиенту нужна оплаченная лицензия.");
        await LicenseClient.Grant(p.Email, months); await Render();
    }

    async Task SetMembership(string kind)
    {
        if (Users.SelectedItem is not Profile p) throw new Exception("Сначала выберите пользователя.");
        if (p.IsOwner) throw new Exception("Категория владельца не меняется.");
        // Choosing the category the user already has returns silently, with no dialog and no
        // request.
        if (p.Kind == kind) return;
        var question = kind == "employee"
            ? $"Подтвердить, что {p.Email} — сотрудник компании? После подтверждения можно выдать бесплатную лицензию."
            : $"Перевести {p.Email} во внешние клиенты? Бесплатный доступ сотрудника будет прекращён.";
        if (MessageBox.Show(this, question, "PelvaLix", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        await LicenseClient.Membership(p.Email, kind); await Render();
    }

    async Task ManualGrant(int months)
    {
        // Excludes no selection, the owner and anyone whose Kind is not "customer" in one check.
        if (Users.SelectedItem is not Profile p || p.IsOwner || p.Kind != "customer") throw new Exception("Выберите внешнего клиента.");
        if (MessageBox.Show(this, $"Лично одобрить доступ {p.Email} на {months} мес.? Автоматическое подтверждение оплаты не выполняется.", "PelvaLix", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        await LicenseClient.ManualGrant(p.Email, months); await Render();
    }

    /// <summary>
    /// Parses a price field: blank gives null, which means not set; otherwise a comma is accepted
    /// as the decimal point, "12,5" becomes 12.5, and the value must lie in (0, 100000] with at
    /// most two decimals.
    /// </summary>
    static decimal? Money(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // AllowDecimalPoint rejects signs, group separators and exponents, so "-3" and "1 000"
        // fail; "12.345" rounds to 12.35, which differs from the input, so it also fails.
        if (!decimal.TryParse(value.Trim().Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount) || amount <= 0m || amount > 100000m || decimal.Round(amount, 2) != amount)
            throw new Exception("Цена должна быть положительной суммой USD с максимум двумя знаками после точки. Можно оставить поле пустым.");
        return amount;
    }

    /// <summary>
    /// Runs the same refresh-and-render sequence as the Loaded handler, in the shape of a routed
    /// event handler.
    /// </summary>
    async void RefreshClick(object s, RoutedEventArgs e) => await Act(async () => { await LicenseClient.Refresh(); await Render(); });
    /// <summary>
    /// Formats with two invariant decimals, so 15 becomes "$15.00", and null becomes the
    /// placeholder text.
    /// </summary>
    internal static string Money(decimal? amount) => amount == null ? "цена уточняется" : $"${amount.Value.ToString("0.00", CultureInfo.InvariantCulture)}";
}
