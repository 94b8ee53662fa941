/*
 * Checks for a plugin update once per Revit session and offers it in a dialog. Start subscribes to
 * Idling and starts a background task that waits 20 seconds, stops if an installer is already
 * waiting or the version is snoozed, and otherwise stores the newer release in _pending. OnIdling,
 * running on Revit's UI thread, shows the dialog once _pending is set and then unsubscribes. The
 * dialog downloads off the UI thread and passes results back through the form's Dispatcher, then
 * launches the installer; "Позже" records a one-day snooze instead.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using PelvaLix.Licensing;
using PelvaLix.UI;
using System;
using System.Threading.Tasks;
using System.Windows.Interop;

namespace PelvaLix.Updates
{
    internal static class Updater
    {
        /// <summary>
        /// Written by the background task and read by OnIdling; stays null unless a newer,
        /// non-snoozed release was found.
        /// </summary>
        static ReleaseInfo _pending;
        /// <summary>
        /// Keeps the dialog to one showing even if the unsubscribe below fails.
        /// </summary>
        static bool _shown;

        public static void Start(UIControlledApplication app)
        {
            try
            {
                // Subscribed before the check starts, so a found release is picked up on the next
                // idle.
                app.Idling += OnIdling;
                Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(20)).ConfigureAwait(false);
                        // An open installer mutex means an update is already pending, so no second
                        // prompt is shown.
                        if (UpdateCore.InstallerWaiting()) return;

                        var info = await UpdateCore.Latest(LicenseClient.ServerBase).ConfigureAwait(false);
                        // PrivavexVersion.Current is taken as the installed version and must match
                        // the text shown in the dialog.
                        if (info == null || !UpdateCore.IsNewer(info.Version, PrivavexVersion.Current)) return;
                        if (UpdateCore.Snoozed(info.Version)) return;

                        _pending = info;
                    }
                    catch { /* сети нет — работаем дальше */ }
                });
            }
            catch { }
        }

        static void OnIdling(object sender, IdlingEventArgs e)
        {
            // Idling fires again and again; until a release is pending this returns right away.
            if (_pending == null || _shown) return;
            _shown = true;

            // If the sender is not a UIApplication, the dialog opens with no owner and the handler
            // stays subscribed, but _shown blocks any repeat.
            var uiApp = sender as UIApplication;
            try { if (uiApp != null) uiApp.Idling -= OnIdling; } catch { }

            try { Show(_pending, uiApp == null ? IntPtr.Zero : uiApp.MainWindowHandle); }
            catch { }
        }

        static void Show(ReleaseInfo info, IntPtr owner)
        {
            var form = new PrivavexForm("Обновление",
                "Вышла новая версия " + info.Version,
                "У вас установлена версия 1.8.0.", 520);

            // The Revit window becomes the owner, so the dialog stays above it.
            if (owner != IntPtr.Zero)
                new WindowInteropHelper(form).Owner = owner;

            if (info.Notes != null && info.Notes.Length > 0)
            {
                form.AddNote("Что нового:");
                // Blank notes are skipped and each other note is trimmed and shown as a bullet.
                foreach (var note in info.Notes)
                    if (!string.IsNullOrWhiteSpace(note)) form.AddNote("•  " + note.Trim());
            }

            form.AddNote("Обновление скачается сейчас, а установится само, когда вы закроете Revit. " +
                         "Ваши проекты и настройки не затрагиваются.");

            // Both buttons are declared first so each click handler can disable the other; "later"
            // is assigned below before the form is shown, so it is set by the time of any click.
            System.Windows.Controls.Button update = null, later = null;

            update = form.AddPrimary("Обновить", () =>
            {
                // Второй клик пока идёт скачивание — два установщика за одним файлом.
                update.IsEnabled = false;
                later.IsEnabled = false;
                form.SetStatus("Скачиваем обновление…");

                // Progress is created on the UI thread, so its percent callbacks come back to that
                // thread and can update the status text.
                var progress = new Progress<int>(p =>
                    form.SetStatus("Скачиваем обновление… " + p + "%"));

                // The continuation runs on a pool thread, so every control change goes through the
                // form's Dispatcher.
                Task.Run(() => UpdateCore.Download(info, progress))
                .ContinueWith(t => form.Dispatcher.Invoke(() =>
                {
                    if (t.IsFaulted)
                    {
                        // An InvalidOperationException carries the hash-mismatch text from
                        // Download and is shown as is; any other error gets a generic
                        // no-connection message.
                        var e = t.Exception?.GetBaseException();
                        form.SetStatus("Не удалось скачать: " + (e is InvalidOperationException
                            ? e.Message : "нет связи с сервером. Попробуйте позже."));
                        update.IsEnabled = true;
                        later.IsEnabled = true;
                        return;
                    }

                    try
                    {
                        // t.Result is the path of the verified installer in the updates folder.
                        UpdateCore.Launch(t.Result);
                        form.SetStatus("Готово. Закройте Revit, когда будет удобно, — " +
                                       "новая версия установится сама.");
                        // After launch only one button remains, relabelled "Закрыть"; its handler
                        // still records a snooze for this version.
                        update.Visibility = System.Windows.Visibility.Collapsed;
                        later.Content = "Закрыть";
                        later.IsEnabled = true;
                    }
                    catch (Exception e)
                    {
                        form.SetStatus("Не удалось запустить установку: " + e.Message);
                        update.IsEnabled = true;
                        later.IsEnabled = true;
                    }
                }));
            });

            later = form.AddSecondary("Позже", () =>
            {
                // Writes this version with a deadline one day ahead; Start checks it and stays
                // silent until then.
                UpdateCore.Snooze(info.Version);
                form.Close();
            });

            // The dialog is not modal, so Revit stays usable while the download runs.
            form.Show();
        }
    }
}
