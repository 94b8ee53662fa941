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
    }

    internal sealed class Commerce
    {
        public decimal? MonthlyUsd { get; set; }
        public decimal? AnnualUsd { get; set; }
        public string SellerCountry { get; set; }
        public string SellerType { get; set; }
        public string SellerName { get; set; }
    }
}
