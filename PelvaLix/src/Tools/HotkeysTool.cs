/*
 * Replaces Revit's per-user KeyboardShortcuts.xml, kept in a version-specific folder under roaming
 * AppData, with a scheme embedded in the add-in assembly, and can undo the change. Install keeps a
 * one-time backup before overwriting. Restore copies that backup back and deletes it, or, when
 * there is no backup, deletes the shortcuts file only if its bytes still equal the embedded
 * scheme. Dialog shows a reference image, wires both actions to buttons and turns their exceptions
 * into status text. Revit reads the file only at startup, hence the restart prompts.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;
using PelvaLix.UI;

namespace PelvaLix.Tools
{
    /// <summary>Manages Revit's own KeyboardShortcuts.xml: install the PRIVAVEX scheme with backup, restore on demand.</summary>
    internal static class HotkeysTool
    {
        /// <summary>
        /// The manifest name is the default namespace plus the folder path joined with dots. If it
        /// does not match, GetManifestResourceStream returns null and both Install and IsScheme
        /// treat the scheme as missing.
        /// </summary>
        const string Resource = "PelvaLix.Resources.Hotkeys.PRIVAVEX_shortcuts.xml";

        /// <summary>
        /// The folder name is built from the version number string that the running Revit reports,
        /// so each installed release gets its own file.
        /// </summary>
        static string Folder(UIApplication app)
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Autodesk", "Revit", "Autodesk Revit " + app.Application.VersionNumber);

        static string ShortcutsFile(UIApplication app) => Path.Combine(Folder(app), "KeyboardShortcuts.xml");
        static string Backup(UIApplication app) => Path.Combine(Folder(app), "KeyboardShortcuts.до PRIVAVEX.xml");

        /// <summary>
        /// The comparison is exact, byte for byte, so any edit the user makes to the installed file
        /// stops Restore from deleting it. A missing resource also counts as no match.
        /// </summary>
        static bool IsScheme(string file)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource))
            using (var ms = new MemoryStream())
            {
                if (s == null) return false;
                s.CopyTo(ms);
                return ms.ToArray().SequenceEqual(System.IO.File.ReadAllBytes(file));
            }
        }

        public static string Install(UIApplication app)
        {
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(Folder(app));
            string file = ShortcutsFile(app);
            string backup = Backup(app);
            // The backup is made only once. Reinstalling never overwrites the user's earlier
            // scheme with the PRIVAVEX one. If there was no file, there is no backup, and Restore
            // then deletes the file.
            if (System.IO.File.Exists(file) && !System.IO.File.Exists(backup)) System.IO.File.Copy(file, backup);
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource))
            {
                if (s == null) return "В сборке плагина нет схемы клавиш. Переустановите PelvaLix.";
                // File.Create truncates an existing file, so the scheme fully replaces earlier
                // content.
                using (FileStream fs = System.IO.File.Create(file)) s.CopyTo(fs);
            }
            return "Горячие клавиши PRIVAVEX установлены. Перезапустите Revit — после перезапуска они заработают.";
        }

        public static string Restore(UIApplication app)
        {
            string file = ShortcutsFile(app);
            string backup = Backup(app);
            // The backup takes priority. Deleting it after copying lets a later Install make a
            // fresh backup of whatever scheme is current then.
            if (System.IO.File.Exists(backup))
            {
                System.IO.File.Copy(backup, file, true);
                System.IO.File.Delete(backup);
                return "Прежние горячие клавиши возвращены. Перезапустите Revit.";
            }
            // Without a backup there was no shortcuts file before Install, so deleting the file
            // returns Revit to its built-in keys. This happens only while the file is unmodified.
            if (System.IO.File.Exists(file) && IsScheme(file))
            {
                System.IO.File.Delete(file);
                return "Возвращены стандартные клавиши Revit. Перезапустите Revit.";
            }
            return "Горячие клавиши PRIVAVEX не установлены — менять нечего.";
        }

        public static void Dialog(UIApplication app)
        {
            var form = new PrivavexForm("Privavex", "Горячие клавиши.",
                "Схема клавиш бюро: одна буква — команда сразу, Shift + буква — родственная команда. Работает и в русской раскладке.", 960);
            var image = new System.Windows.Controls.Image
            {
                Source = ImageHelper.Load("Hotkeys.hotkeys_sheet.png"),
                Stretch = System.Windows.Media.Stretch.Uniform,
                Width = 880
            };
            // The sheet is scaled down to 880 pixels wide, so high-quality scaling keeps small key
            // labels readable.
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(image, System.Windows.Media.BitmapScalingMode.HighQuality);
            form.AddCustom("Памятка", new System.Windows.Controls.Border
            {
                Child = image,
                CornerRadius = new System.Windows.CornerRadius(10),
                ClipToBounds = true,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            });
            form.AddNote("Установка заменяет ваши горячие клавиши на схему PRIVAVEX. Прежние сохраняются, их можно вернуть кнопкой «Вернуть прежние». Изменения вступают в силу после перезапуска Revit.");
            form.AddPrimary("Установить клавиши PRIVAVEX", () =>
            {
                // File errors, such as denied access, are shown in the status line and the dialog
                // stays open.
                try { form.SetStatus(Install(app)); }
                catch (Exception ex) { form.SetStatus("Не удалось записать файл клавиш: " + ex.Message); }
            });
            form.AddSecondary("Вернуть прежние", () =>
            {
                try { form.SetStatus(Restore(app)); }
                catch (Exception ex) { form.SetStatus("Не удалось вернуть клавиши: " + ex.Message); }
            });
            form.AddSecondary("Закрыть", form.Close);
            form.ShowDialog();
        }
    }
}
