using System;

namespace PelvaLix.Licensing
{
    // Общие настройки JSON.
    internal static class ClientJson
    {
        /// <summary>
        /// Names are written in camelCase and read case-insensitively, so server keys in either
        /// case map onto the models.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions Options = new()
        {
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        public static string Serialize(object value) => System.Text.Json.JsonSerializer.Serialize(value, Options);
        public static T Deserialize<T>(string value) => System.Text.Json.JsonSerializer.Deserialize<T>(value, Options);

        // Точечный парс одного поля, без привязки к моделям.
        private static string Field(string json, string key)
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty(key, out var value) ? value.GetString() : null;
        }

        /// <summary>
        /// The key is looked up case-sensitively, unlike the model options: it matches only
        /// "ServerUrl" exactly.
        /// </summary>
        public static string ServerUrl(string json) => Field(json, "ServerUrl");
        /// <summary>
        /// Likewise only a lowercase "error" key matches.
        /// </summary>
        public static string Error(string json) => Field(json, "error");
    }

    internal sealed class Profile
    {
        public string Email { get; set; }
        public bool IsOwner { get; set; }
        public bool Active { get; set; }
        public string Kind { get; set; }
        public string RequestedPlan { get; set; }

        // Английские ключи плана переводятся в подписи.
        public string RequestedPlanLabel => RequestedPlan switch
        {
            "employee" => "Сотрудник",
            "annual" => "Год",
            "monthly" => "Месяц",
            _ => "—"
        };
        /// <summary>
        /// Owner takes precedence over Kind; any Kind other than "employee" counts as an external
        /// client.
        /// </summary>
        public string Category => IsOwner ? "Владелец" : Kind == "employee" ? "Сотрудник" : "Внешний клиент";
        public DateTimeOffset? Until { get; set; }
        public DateTimeOffset RequestedAt { get; set; }
        public DateTimeOffset LastLogin { get; set; }
        /// <summary>
        /// Inactive covers both pending approval and expired, and the two cannot be told apart
        /// here; owners always show as owner whatever Active says.
        /// </summary>
        public string Status => IsOwner ? "Владелец" : Active ? "Активна" : "Ожидает одобрения / срок истёк";

        // Пробный период идёт сейчас; истёкший пробный сервер присылает как false.
        public bool Trial { get; set; }
        // Была или есть платная подписка (не пробный период).
        public bool Paid { get; set; }
        public bool IsBureau { get; set; }
        /// <summary>
        /// End of the trial or the subscription; null with Active means open-ended.
        /// </summary>
        public DateTimeOffset? Ends { get; set; }
        /// <summary>
        /// Whole days left until Ends, counted up and never below 0: 29.2 days left gives 30.
        /// </summary>
        public int DaysLeft => Ends == null ? 0 : Math.Max(0, (int)Math.Ceiling((Ends.Value - DateTimeOffset.Now).TotalDays));
        public string KindText => IsOwner ? "Владелец" : IsBureau ? "Сотрудник бюро" : "Пользователь";
        public string RegisteredText => RequestedAt == default ? "—" : RequestedAt.ToLocalTime().ToString("dd.MM.yyyy");
        public string LastLoginText => LastLogin == default ? "—" : LastLogin.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    }

    internal sealed class LoginResult
    {
        public string Token { get; set; }
        public Profile Profile { get; set; }
    }

    internal sealed class TelegramStatus
    {
        public bool Configured { get; set; }
        public bool Linked { get; set; }
        public string Username { get; set; }
        public string LastError { get; set; }
    }

    internal sealed class TelegramLink
    {
        public string Url { get; set; }
        public DateTimeOffset ExpiresAt { get; set; }
    }

    internal sealed class Plans
    {
        public string Currency { get; set; }
        /// <summary>
        /// Null prices mean the server sent no value for that plan.
        /// </summary>
        public decimal? MonthlyUsd { get; set; }
        public decimal? AnnualUsd { get; set; }
        public bool PaymentsEnabled { get; set; }
        // Ник поддержки в Telegram, без «@».
        public string Telegram { get; set; }
    }

    internal sealed class Commerce
    {
        public decimal? MonthlyUsd { get; set; }
        public decimal? AnnualUsd { get; set; }
        public string SellerCountry { get; set; }
        public string SellerType { get; set; }
        public string SellerName { get; set; }
    }

    // Список кодов доступа в кабинете владельца.
    internal sealed class CodeList
    {
        public AccessCode[] Codes { get; set; }
    }

    internal sealed class AccessCode
    {
        public string Code { get; set; }
        public int Days { get; set; }
        public bool Bureau { get; set; }
        /// <summary>
        /// Null while the code is free; otherwise the e-mail that redeemed it.
        /// </summary>
        public string UsedBy { get; set; }
        public string For => Bureau ? "Сотрудник бюро" : "Обычный";
        public string State => UsedBy == null ? "Свободен" : "Активирован: " + UsedBy;
    }

    // Ответ на создание кодов: новые коды и их срок.
    internal sealed class CreatedCodes
    {
        public string[] Codes { get; set; }
        public int Days { get; set; }
    }

    // Сервер не ответил: нет сети, тайм-аут или шлюз недоступен. Сохранённый вход при этом не трогаем.
    internal sealed class ServerUnavailableException : Exception
    {
        public ServerUnavailableException(string message, Exception inner = null) : base(message, inner) { }
    }
}
