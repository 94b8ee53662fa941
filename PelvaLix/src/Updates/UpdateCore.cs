using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace PelvaLix.Updates
{
    // Проверка и скачивание обновления.
    // Обновлением плагина занимается УСТАНОВЩИК. Плагин в работающем
    // Revit НЕ заменяем: dll заблокирован. Плагин скачивает установщик и запускает
    // его, а тот сам ждёт, пока вы закроете Revit, и ставит всё заново.
    internal static class UpdateCore
    {
        /// <summary>
        /// The timeout covers the whole installer download, not just the release check.
        /// </summary>
        static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

        // Имя «одиночки» установщика — плагин сверяется с ним, чтобы не открыть
        // второй мастер поверх уже идущего обновления.
        public const string MutexName = "Local\\PelvaLix.Updater";

        public static string Folder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelvaLix", "Updates");

        // Сравнивает версии как числа: «1.10.0» новее «1.9.0». Строкой это не ясно.
        public static bool IsNewer(string server, string current)
        {
            // If either side fails to parse, the result is false. For example, IsNewer("1.10.0",
            // "1.9.0") is true.
            return Version.TryParse(server, out var s) &&
                   Version.TryParse(current, out var c) && s > c;
        }

        // Узнаёт у сервера, есть ли обновление. Сеть недоступна — null, а не исключение.
        public static async Task<ReleaseInfo> Latest(string serverBase,
            System.Threading.CancellationToken token = default)
        {
            // Any exception, a timeout cancellation included, becomes null.
            try { return await LatestCore(serverBase, token).ConfigureAwait(false); }
            catch { return null; }
        }

        static async Task<ReleaseInfo> LatestCore(string serverBase,
            System.Threading.CancellationToken token)
        {
            using var cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token);
            // This caps the check at 15 seconds, well below the 10-minute client timeout. The
            // caller's token cancels it too.
            cts.CancelAfter(TimeSpan.FromSeconds(15));

            // The ticks make every URL unique, so an intermediate cache cannot serve an old
            // latest.json.
            var url = serverBase.TrimEnd('/') + "/plugin/latest.json?t=" + DateTime.UtcNow.Ticks;
            using var response = await Http.GetAsync(url, cts.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;

            var info = Licensing.ClientJson.Deserialize<ReleaseInfo>(
                await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            if (info == null || !Version.TryParse(info.Version, out _) ||
                string.IsNullOrEmpty(info.Sha256)) return null;

            // Ссылка на файл — только с адреса нашего сервера:
            // иначе подменённый latest.json завёл бы нас на чужой файл.
            if (!Uri.TryCreate(info.Url, UriKind.Absolute, out var file) ||
                !Uri.TryCreate(serverBase, UriKind.Absolute, out var server) ||
                file.Host != server.Host ||
                (file.Scheme != "https" && !(file.Scheme == "http" && file.IsLoopback)))
                return null;

            return info;
        }

        // Скачивает установщик.
        // Файл уже есть и его хеш верный — второй раз не качаем.
        public static async Task<string> Download(ReleaseInfo info, IProgress<int> progress = null)
        {
            Directory.CreateDirectory(Folder);
            var target = Path.Combine(Folder, "PelvaLix-Setup-" + info.Version + ".exe");

            if (File.Exists(target) && Hash(target).Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
                return target;

            // The download goes to a separate file first, so only a file whose hash has been
            // checked ever carries the .exe name.
            var temp = target + ".download";
            using (var response = await Http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead)
                                            .ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // Without a Content-Length header, Size from latest.json is used. If both are 0,
                // no progress is reported.
                var total = response.Content.Headers.ContentLength ?? info.Size;

                using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = File.Create(temp))
                {
                    var buffer = new byte[81920];
                    long done = 0;
                    int last = -1;

                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                        done += read;

                        if (total > 0 && progress != null)
                        {
                            // For example, 40 MB done of 80 MB gives 50. A value is reported only
                            // when the percent changes, so there are at most 101 reports.
                            var percent = (int)(done * 100 / total);
                            if (percent != last) { last = percent; progress.Report(percent); }
                        }
                    }
                }
            }

            // Хеш обязателен до запуска: иначе запустили бы чужой установщик.
            if (!Hash(temp).Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(temp); } catch { }
                throw new InvalidOperationException(
                    "Файл обновления повреждён при скачивании. Попробуйте ещё раз.");
            }

            // File.Move without overwrite throws when the target exists, so the old file is
            // removed first.
            if (File.Exists(target)) File.Delete(target);
            File.Move(temp, target);
            return target;
        }

        // Установщик уже ждёт закрытия Revit? Повторный запуск не нужен вовсе.
        public static bool InstallerWaiting()
        {
            try
            {
                // The mutex exists only while the installer holds it. When it is absent,
                // OpenExisting throws; that case and any other failure count as "not waiting".
                using var m = System.Threading.Mutex.OpenExisting(MutexName);
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Запускает скачанный установщик с ключом --update.
        public static void Launch(string setupPath)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = setupPath,
                Arguments = "--update",
                UseShellExecute = true,          // запускает Windows — права администратора
                WorkingDirectory = Path.GetDirectoryName(setupPath)
            });
        }

        public static string Hash(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }

        // Отложить обновление до завтра: версия + срок в одном файле.
        static string SnoozeFile => Path.Combine(Folder, "later.txt");

        public static void Snooze(string version)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                // The file holds "version|timestamp", where the timestamp is one day ahead in UTC,
                // in round-trip format.
                File.WriteAllText(SnoozeFile, version + "|" + DateTime.UtcNow.AddDays(1).ToString("o"));
            }
            catch { }
        }

        public static bool Snoozed(string version)
        {
            try
            {
                if (!File.Exists(SnoozeFile)) return false;
                var parts = File.ReadAllText(SnoozeFile).Split('|');
                // The snooze applies only to the same version, so a newer release is offered
                // straight away. A malformed file counts as not snoozed.
                return parts.Length == 2 && parts[0] == version &&
                       DateTime.TryParse(parts[1], null,
                           System.Globalization.DateTimeStyles.RoundtripKind, out var until) &&
                       until > DateTime.UtcNow;
            }
            catch { return false; }
        }
    }
}
