// Заглушка сервера лицензий и обновлений PelvaLix (stand-in for the licensing and update server).
// Слушает только loopback. Любой запрос лицензии или аккаунта получает 403 с {"error": "..."}:
// вход, регистрация и доступ здесь не выдаются никогда. Отдаёт GET /plugin/latest.json и файл
// установщика, названный в нём, из папки, указанной при запуске.
using System.Net;
using System.Text;
using System.Text.Json;

namespace PrivavexServer
{
    public sealed class StandInServer : IDisposable
    {
        const string Refusal = "Это локальная заглушка сервера лицензий: вход, регистрация и доступ здесь не выдаются.";

        readonly HttpListener _listener = new();
        readonly string _folder;

        public StandInServer(int port, string folder)
        {
            _folder = Path.GetFullPath(folder);
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            Task.Run(Loop);
        }

        async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; } // остановлен
                _ = Task.Run(() => Handle(context));
            }
        }

        void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var path = context.Request.Url.AbsolutePath;
                if (context.Request.HttpMethod == "GET" && path.StartsWith("/plugin/"))
                {
                    var file = PluginFile(path.Substring("/plugin/".Length));
                    if (file == null) Reply(response, 404, Error("Файл не найден."), "application/json; charset=utf-8");
                    else Reply(response, 200, File.ReadAllBytes(file),
                        file.EndsWith(".json") ? "application/json; charset=utf-8" : "application/octet-stream");
                }
                else Reply(response, 403, Error(Refusal), "application/json; charset=utf-8");
            }
            catch
            {
                try { response.Abort(); } catch { }
            }
        }

        // Отдаём только latest.json и файл, чьё имя стоит в его «url».
        string PluginFile(string name)
        {
            var latest = Path.Combine(_folder, "latest.json");
            if (!File.Exists(latest)) return null;
            if (name == "latest.json") return latest;

            using var doc = JsonDocument.Parse(File.ReadAllText(latest));
            if (!doc.RootElement.TryGetProperty("url", out var url) ||
                !Uri.TryCreate(url.GetString(), UriKind.Absolute, out var uri)) return null;
            var named = Path.GetFileName(uri.AbsolutePath);
            var file = Path.Combine(_folder, named);
            return named.Length > 0 && name == named && File.Exists(file) ? file : null;
        }

        // Русский текст пишем как есть, без \uXXXX.
        static readonly JsonSerializerOptions Readable = new()
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.All)
        };

        static byte[] Error(string text) => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { error = text }, Readable));

        static void Reply(HttpListenerResponse response, int status, byte[] body, string type)
        {
            response.StatusCode = status;
            response.ContentType = type;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch { }
        }
    }
}
