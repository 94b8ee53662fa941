/*
 * Creates a new Revit project from the office template found in the shared library folder and
 * opens it. Find picks the template file, and NewProject asks where to save, creates the project,
 * saves it, closes the in-memory copy and reopens it from disk.
 */
using Autodesk.Revit.UI;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace PelvaLix.Tools
{
    internal static class BureauTemplate
    {
        /// <summary>
        /// Returns the most recently written .rte file whose name contains the marker text in any
        /// letter case and does not start with an underscore, or null when the folder is missing or
        /// nothing matches.
        /// </summary>
        public static string Find()
        {
            if (!Directory.Exists(LibraryTool.Root)) return null;
            return Directory.GetFiles(LibraryTool.Root, "*.rte")
                .Where(f => !Path.GetFileName(f).StartsWith("_") && Path.GetFileName(f).IndexOf("PRIVAVEX", StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderByDescending(f => File.GetLastWriteTimeUtc(f))
                .FirstOrDefault();
        }

        public static void NewProject(UIApplication app)
        {
            string tpl = Find();
            if (tpl == null)
            {
                RevitHelpers.Report("Шаблон бюро PRIVAVEX не найден в библиотеке (C:\\ProgramData\\PRIVAVEX\\Library). Установите библиотеку PRIVAVEX.");
                return;
            }
            var dlg = new SaveFileDialog
            {
                Title = "Новый проект по шаблону бюро PRIVAVEX — где сохранить",
                Filter = "Проект Revit (*.rvt)|*.rvt",
                FileName = "Новый проект PRIVAVEX.rvt",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };
            // The dialog returns a nullable bool, so a cancelled or closed dialog (false or null)
            // ends here.
            if (dlg.ShowDialog() != true) return;

            Document doc = app.Application.NewProjectDocument(tpl);
            // Closing in finally discards the unsaved document even when SaveAs throws, and the
            // exception then propagates, so the open step below is skipped.
            try
            {
                doc.SaveAs(dlg.FileName, new SaveAsOptions { OverwriteExistingFile = true });
            }
            finally
            {
                doc.Close(false);
            }
            // Reopens the saved file so the active document is bound to its path on disk.
            app.OpenAndActivateDocument(dlg.FileName);
        }
    }
}
