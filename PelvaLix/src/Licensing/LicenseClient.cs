using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace PelvaLix.Licensing
{
    // Клиент сервера лицензий: вход, профиль, кабинет владельца.
    // Доступ даёт только профиль, который прислал сервер: ни ключей, ни локальных разрешений.
    internal static class LicenseClient
    {
        static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
        static readonly object Gate = new();

        static bool _loaded;
        static string _token;
        static string _lastEmail;
        static volatile Profile _current;

        /// <summary>
        /// The ServerUrl of privavex.licensing.json beside PelvaLix.dll. The file is read on every
        /// access, so it is safe from any thread.
        /// </summary>
        public static string ServerBase => ClientJson.ServerUrl(File.ReadAllText(Path.Combine(
            Path.GetDirectoryName(typeof(LicenseClient).Assembly.Location), "privavex.licensing.json")));

        public static string LastEmail { get { Load(); return _lastEmail; } }

        public static Profile Current { get { Load(); return _current; } }

        // Сессия хранится у пользователя, а не в папке плагина: установщик её перезаписывает.
        static string SessionFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelvaLix", "account.json");

        sealed class Session
        {
            public string LastEmail { get; set; }
            public string Token { get; set; }
            public Profile Profile { get; set; }
        }

        // При старте Revit: читаем сохранённый вход и сверяем его с сервером в фоне.
        public static void Warm()
        {
            try
            {
                Load();
                if (_token != null)
                    Task.Run(async () => { try { await Refresh().ConfigureAwait(false); } catch { } });
            }
            catch { }
        }

        /// <summary>
        /// True only for a profile the server returned: the owner, or an active term that has not
        /// ended by the local clock. A date can only take access away, never give it.
        /// </summary>
        public static bool HasAccess()
        {
            try
            {
                var p = Current;
                return p != null && (p.IsOwner || (p.Active && (p.Ends == null || p.Ends > DateTimeOffset.Now)));
            }
            catch { return false; }
        }

        // Уровень «Бюро»: сотрудник бюро с доступом; владелец — без ограничений.
        public static bool Bureau()
        {
            try
            {
                var p = Current;
                return HasAccess() && (p.IsOwner || p.IsBureau);
            }
            catch { return false; }
        }

        /// <summary>
        /// Without a stored token this signs out quietly. A server error (a rejected session
        /// included) clears the session and shows the server's text; an unreachable server keeps
        /// both the token and the profile.
        /// </summary>
        public static async Task Refresh()
        {
            Load();
            if (_token == null) { _current = null; return; }
            try
            {
                _current = await Call<Profile>(HttpMethod.Get, "/api/me").ConfigureAwait(false);
            }
            catch (ServerUnavailableException) { throw; }
            catch
            {
                lock (Gate) { _token = null; _current = null; }
                Save();
                throw;
            }
            Save();
        }

        public static async Task PasswordLogin(string email, string password, bool register)
        {
            var result = await Call<LoginResult>(HttpMethod.Post, register ? "/api/auth/register" : "/api/auth/login",
                new { email, password }).ConfigureAwait(false);
            if (result?.Token == null || result.Profile == null)
                throw new Exception("Сервер не прислал данные входа. Попробуйте ещё раз.");
            lock (Gate) { _token = result.Token; _current = result.Profile; _lastEmail = email; }
            Save();
        }

        // Выход работает и без сети: сервер уведомляем по возможности, почту помним.
        public static async Task Logout()
        {
            Load();
            if (_token != null)
            {
                try { await Send(HttpMethod.Post, "/api/auth/logout", null).ConfigureAwait(false); }
                catch { }
            }
            lock (Gate) { _token = null; _current = null; }
            Save();
        }

        public static Task<Plans> GetPlans() => Call<Plans>(HttpMethod.Get, "/api/plans");

        public static async Task<Profile> Redeem(string code)
        {
            var profile = await Call<Profile>(HttpMethod.Post, "/api/codes/redeem",
                new { code = code.Trim().ToUpperInvariant() }).ConfigureAwait(false);
            _current = profile;
            Save();
            return profile;
        }

        // ------------------------------------------------------------ Кабинет владельца

        public static Task<Profile[]> Users() => Call<Profile[]>(HttpMethod.Get, "/api/owner/users");

        /// <summary>
        /// 404 means a server without codes and is the only case that throws
        /// InvalidOperationException; the window then shows the page without codes.
        /// </summary>
        public static async Task<CodeList> Codes()
        {
            var (status, body) = await Send(HttpMethod.Get, "/api/owner/codes", null).ConfigureAwait(false);
            if (status == HttpStatusCode.NotFound)
                throw new InvalidOperationException("Сервер не поддерживает коды доступа.");
            return Read<CodeList>(status, body);
        }

        public static Task<CreatedCodes> CreateCodes(int count, int days, bool bureau) =>
            Call<CreatedCodes>(HttpMethod.Post, "/api/owner/codes", new { count, days, bureau });

        public static Task<Profile> GrantDays(string email, int days) =>
            Call<Profile>(HttpMethod.Post, "/api/owner/users/grant", new { email, days });

        public static Task Revoke(string email) => Call<object>(HttpMethod.Post, "/api/owner/users/revoke", new { email });

        public static Task SetKind(string email, bool bureau) =>
            Call<object>(HttpMethod.Post, "/api/owner/users/kind", new { email, bureau });

        public static Task<Commerce> GetCommerce() => Call<Commerce>(HttpMethod.Get, "/api/owner/commerce");

        public static Task SaveCommerce(Commerce settings) => Call<object>(HttpMethod.Put, "/api/owner/commerce", settings);

        public static Task<TelegramStatus> GetTelegram() => Call<TelegramStatus>(HttpMethod.Get, "/api/owner/telegram");

        public static Task<TelegramLink> LinkTelegram() => Call<TelegramLink>(HttpMethod.Post, "/api/owner/telegram/link");

        public static Task UnlinkTelegram() => Call<object>(HttpMethod.Delete, "/api/owner/telegram/link");

        // ------------------------------------------------------------ HTTP

        static async Task<T> Call<T>(HttpMethod method, string path, object body = null)
        {
            var (status, text) = await Send(method, path, body).ConfigureAwait(false);
            return Read<T>(status, text);
        }

        /// <summary>
        /// A 2xx body is read as T (an empty body gives default). Any other status throws the
        /// server's {"error": ...} text; 401 also ends the stored session.
        /// </summary>
        static T Read<T>(HttpStatusCode status, string body)
        {
            if ((int)status >= 200 && (int)status < 300)
                return string.IsNullOrWhiteSpace(body) || typeof(T) == typeof(object) ? default : ClientJson.Deserialize<T>(body);

            if (status == HttpStatusCode.Unauthorized)
            {
                lock (Gate) { _token = null; _current = null; }
                Save();
            }
            string error = null;
            try { error = ClientJson.Error(body); } catch { /* не JSON — например, страница прокси */ }
            throw new Exception(string.IsNullOrWhiteSpace(error) ? "Сервер ответил ошибкой " + (int)status + "." : error);
        }

        // Нет соединения, тайм-аут или недоступный шлюз — ServerUnavailableException.
        static async Task<(HttpStatusCode, string)> Send(HttpMethod method, string path, object body)
        {
            Load();
            using var request = new HttpRequestMessage(method, ServerBase.TrimEnd('/') + path);
            var token = _token;
            if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (body != null)
                request.Content = new StringContent(ClientJson.Serialize(body), Encoding.UTF8, "application/json");
            try
            {
                using var response = await Http.SendAsync(request).ConfigureAwait(false);
                var status = response.StatusCode;
                if (status == HttpStatusCode.BadGateway || status == HttpStatusCode.ServiceUnavailable ||
                    status == HttpStatusCode.GatewayTimeout)
                    throw new ServerUnavailableException("Сервер PelvaLix временно недоступен.");
                return (status, await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is IOException)
            {
                throw new ServerUnavailableException("Нет связи с сервером PelvaLix. Проверьте интернет.", e);
            }
        }

        // ------------------------------------------------------------ Сессия на диске

        // Читается один раз; испорченный или отсутствующий файл — просто нет входа.
        static void Load()
        {
            lock (Gate)
            {
                if (_loaded) return;
                _loaded = true;
                try
                {
                    if (!File.Exists(SessionFile)) return;
                    var session = ClientJson.Deserialize<Session>(File.ReadAllText(SessionFile));
                    if (session == null) return;
                    _lastEmail = session.LastEmail;
                    _token = session.Token;
                    _current = session.Token != null ? session.Profile : null;
                }
                catch { }
            }
        }

        static void Save()
        {
            lock (Gate)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(SessionFile));
                    File.WriteAllText(SessionFile, ClientJson.Serialize(
                        new Session { LastEmail = _lastEmail, Token = _token, Profile = _current }));
                }
                catch { /* не записали — вход просто не запомнится */ }
            }
        }
    }
}
