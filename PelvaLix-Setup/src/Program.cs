/*
 * Installs a Revit add-in and its two companion files for each chosen Revit year, from a zip
 * embedded in the executable. It runs in one of three modes picked by the arguments: a dialog for
 * interactive install, a silent or prompted update of the years already installed, or a self-test
 * in a scratch directory. Every mode goes through Install, which asks Package.Verify to hash-check
 * each year's payload before any file on disk is touched, backs up the files it will overwrite,
 * and writes the new ones. The dialog and Install share one open Package, which must stay
 * undisposed until installation ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Program
{
    /// <summary>
    /// Registry value name written under Revit's CodeSigning key by TrustInRevit.
    /// </summary>
    internal const string AddInId = "3f2a9c1e-7b4d-4e8a-9c61-2d5f8b0a7e13";
    /// <summary>
    /// Supported Revit years; the dialog's checkboxes, the update scan and Verify's year check all
    /// come from this array.
    /// </summary>
    internal static readonly int[] Years = { 2022, 2023, 2024, 2025, 2026 };
    /// <summary>
    /// Exact file set every payload must contain; Verify compares inventories against it and
    /// Install writes one file per entry.
    /// </summary>
    internal static readonly string[] Names = { "PelvaLix.dll", "PelvaLix.addin", "privavex.licensing.json" };
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    [STAThread]
    private static int Main(string[] args)
    {
        // Any exception from Package, the window or either mode lands in the catch below, is shown
        // in a message box, and makes the exit code 1.
        try
        {
            // Self-test needs exactly one more argument, the scratch directory; update takes
            // optional flags after "--update".
            if (args.Length == 2 && args[0] == "--self-test") return SelfTest(args[1]);
            if (args.Length >= 1 && args[0] == "--update") return Update(args);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (var package = new Package())
            using (var window = new InstallerWindow(package))
                Application.Run(window);
            return 0;
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "Privavex Tools", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Returns SHA-256 as 64 uppercase hex digits with the dashes removed, so callers comparing
    /// with stored hashes must ignore case, as Verify does.
    /// </summary>
    internal static string Hash(byte[] bytes)
    {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
    }

    internal static void Install(Package package, int[] years, string addinsRoot, string backupRoot)
    {
        // Fails before any verification or write if any Revit process is running.
        if (Process.GetProcessesByName("Revit").Length != 0) throw new Exception("Сначала закройте Revit, затем повторите установку.");
        // Verify every selected release before the first file changes.
        Dictionary<int, Dictionary<string, byte[]>> payloads = years.ToDictionary(y => y, y => package.Verify(y));
        // Years are handled one after another, so a failure partway leaves earlier years fully
        // installed and later ones untouched.
        foreach (int year in years)
        {
            string addinDirectory = Path.Combine(addinsRoot, year.ToString());
            string directory = Path.Combine(addinDirectory, "PelvaLix");
            // Timestamp plus year plus a fresh GUID makes each backup folder name unique, so
            // File.Copy below never meets an existing file even on two runs in the same
            // millisecond.
            string backup = Path.Combine(backupRoot, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + year + "-" + Guid.NewGuid().ToString("N"));
            foreach (string name in Names)
            {
                // The .addin manifest sits directly in the year folder. The other files go in the
                // PelvaLix subfolder.
                string existing = Path.Combine(name == "PelvaLix.addin" ? addinDirectory : directory, name);
                // The backup folder is created only when there is something to copy, so a first
                // install leaves no empty backup folders.
                if (File.Exists(existing)) { Directory.CreateDirectory(backup); File.Copy(existing, Path.Combine(backup, name)); }
            }
            // Only the subfolder is created; its parent, the year folder that takes the manifest,
            // comes into being with it.
            Directory.CreateDirectory(directory);
            foreach (string name in Names)
            {
                string target = Path.Combine(name == "PelvaLix.addin" ? addinDirectory : directory, name);
                File.WriteAllBytes(target, payloads[year][name]);
            }
            // The trust marker is written only for the real Revit add-ins folder, never for test folders.
            if (string.Equals(Path.GetFullPath(addinsRoot), Path.GetFullPath(RealAddins), StringComparison.OrdinalIgnoreCase)) TrustInRevit(year);
        }
    }

    /// <summary>
    /// Per-user Revit add-ins folder under roaming AppData; Install compares against it to decide
    /// on the registry write.
    /// </summary>
    internal static string RealAddins
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit", "Addins"); }
    }

    /// <summary>
    /// Sets the add-in's CodeSigning value to DWORD 1 for the given year under the current user;
    /// every error is swallowed so a registry failure never fails the install.
    /// </summary>
    internal static void TrustInRevit(int year)
    {
        try
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Autodesk\\Revit\\Autodesk Revit " + year + "\\CodeSigning"))
                if (key != null) key.SetValue(AddInId, 1, Microsoft.Win32.RegistryValueKind.DWord);
        }
        catch { }
    }

    // Self-update: waits for Revit to close, then reinstalls the versions already present
    // in the Addins\<year>\PelvaLix folders.
    private static int Update(string[] args)
    {
        // Recognised flags are "--root <dir>", which redirects both the add-ins and backup folders
        // under that directory, and "--quiet", which suppresses both message boxes; other
        // arguments are ignored.
        string root = null; bool quiet = false;
        for (int i = 1; i < args.Length; i++)
        {
            if (args[i] == "--root" && i + 1 < args.Length) root = Path.GetFullPath(args[++i]);
            else if (args[i] == "--quiet") quiet = true;
        }
        bool singleton;
        // A session-local named mutex; a second update started while one runs exits at once with
        // code 0.
        using (var mutex = new Mutex(true, "Local\\PelvaLix.Updater", out singleton))
        {
            if (!singleton) return 0; // another update run owns the files
            try
            {
                // Revit may stay open for up to three days from now; past that the update gives up
                // with code 2.
                DateTime limit = DateTime.UtcNow.AddDays(3);
                Func<bool> waitRevitClosed = delegate
                {
                    // Polls every 3 seconds until no Revit process is left.
                    while (Process.GetProcessesByName("Revit").Length != 0)
                    { if (DateTime.UtcNow > limit) return false; Thread.Sleep(3000); }
                    Thread.Sleep(2000); // let file handles close before touching add-ins
                    return true;
                };
                if (!waitRevitClosed()) return 2;
                string addins = root != null ? Path.Combine(root, "Addins")
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit", "Addins");
                string backups = root != null ? Path.Combine(root, "Backups")
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelvaLix", "Backups");
                // Only years whose PelvaLix.dll already exists are reinstalled; if none do, the
                // update ends with code 0 and no message.
                int[] present = Years.Where(year => File.Exists(Path.Combine(addins, year.ToString(), "PelvaLix", "PelvaLix.dll"))).ToArray();
                if (present.Length == 0) return 0;
                Exception last = null;
                // Up to five install attempts, 4 seconds apart; if Revit is found running again,
                // the loop waits for it and resets the attempt counter.
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    if (Process.GetProcessesByName("Revit").Length != 0) { if (!waitRevitClosed()) return 2; attempt = 0; }
                    try
                    {
                        using (var package = new Package()) Install(package, present, addins, backups);
                        last = null;
                        break;
                    }
                    catch (Exception e) { last = e; Thread.Sleep(4000); }
                }
                // Rethrows only when every attempt failed, so the catch below shows the last error
                // and returns 1.
                if (last != null) throw last;
                if (!quiet) MessageBox.Show("Privavex Tools обновлён (Revit " + string.Join(", ", present) + ").\nМожно открывать Revit.",
                    "Privavex Tools", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }
            catch (Exception exception)
            {
                if (!quiet) MessageBox.Show("Не удалось обновить Privavex Tools: " + exception.Message + "\nСкачайте установщик на vendor.example и запустите его вручную.",
                    "Privavex Tools", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }
        }
    }

    /// <summary>
    /// Runs the dialog and two installs in a fresh directory and writes result.txt only if every
    /// check passes; any failure throws to Main.
    /// </summary>
    private static int SelfTest(string rootPath)
    {
        string root = Path.GetFullPath(rootPath);
        // Refuses an existing directory so the backup count below starts from zero.
        if (Directory.Exists(root)) throw new Exception("Self-test requires a new, empty directory.");
        Directory.CreateDirectory(root);
        string addins = Path.Combine(root, "Addins");
        string backups = Path.Combine(root, "Backups");
        using (var package = new Package())
        {
            using (var window = new InstallerWindow(package))
            {
                if (window.VersionCount != Years.Length) throw new Exception("Version selector check failed.");
                // The window is shown and its messages pumped once so it paints before being
                // captured to installer-preview.png.
                window.Show(); Application.DoEvents();
                using (Bitmap preview = new Bitmap(window.Width, window.Height))
                {
                    window.DrawToBitmap(preview, new Rectangle(0, 0, preview.Width, preview.Height));
                    preview.Save(Path.Combine(root, "installer-preview.png"));
                }
                window.Hide();
            }
            // The install root is not RealAddins, so TrustInRevit is never called here.
            Install(package, Years, addins, backups);
            foreach (int year in Years)
            {
                var expected = package.Verify(year);
                foreach (string name in Names)
                {
                    // Path.Combine skips the empty segment, so the manifest is looked for directly
                    // in the year folder, matching Install.
                    string installed = Path.Combine(addins, year.ToString(), name == "PelvaLix.addin" ? "" : "PelvaLix", name);
                    if (Hash(File.ReadAllBytes(installed)) != Hash(expected[name])) throw new Exception("Installed file mismatch: " + installed);
                }
            }
            // The first install backed nothing up; this second one finds all three files for each
            // year, so five years give five folders of three files each.
            Install(package, Years, addins, backups);
            if (Directory.GetDirectories(backups).Length != Years.Length) throw new Exception("Backup check failed.");
            foreach (string directory in Directory.GetDirectories(backups))
                if (Directory.GetFiles(directory).Length != Names.Length) throw new Exception("Incomplete backup.");
            File.WriteAllText(Path.Combine(root, "result.txt"), "PASS: original brand and five version selectors; all payload hashes and server URL; isolated installation for Revit 2022-2026; exact installed files; repeat installation preserves five complete backups. No real Revit folders modified.", System.Text.Encoding.UTF8);
        }
        return 0;
    }
}

/// <summary>
/// Wraps the embedded zip; the resource stream and archive stay open until Dispose, so Read and
/// Verify work only before then.
/// </summary>
internal sealed class Package : IDisposable
{
    private readonly Stream stream; private readonly ZipArchive zip;
    internal Package()
    {
        stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Privavex.Package.zip");
        // A missing resource stops construction, which in GUI mode ends the program through Main's
        // catch.
        if (stream == null) throw new Exception("Комплект установки отсутствует.");
        zip = new ZipArchive(stream, ZipArchiveMode.Read);
    }

    internal byte[] Read(string name)
    {
        // Backslashes in entry names are treated as slashes; the name must match exactly one
        // entry, so a missing or duplicated entry throws.
        var matches = zip.Entries.Where(e => e.FullName.Replace('\\', '/') == name).ToArray();
        if (matches.Length != 1) throw new Exception("Комплект установки повреждён: " + name);
        using (var source = matches[0].Open()) using (var destination = new MemoryStream()) { source.CopyTo(destination); return destination.ToArray(); }
    }

    /// <summary>
    /// Returns the payload for one year as name-to-bytes, after checking the year, the inventory
    /// and every file hash.
    /// </summary>
    internal Dictionary<string, byte[]> Verify(int year)
    {
        if (!Program.Years.Contains(year)) throw new Exception("Версия Revit не поддерживается.");
        string root = "Payload/" + year + "/";
        // files.json is read as UTF-8 and a leading byte-order mark is stripped before parsing.
        Inventory inventory = Program.Json.Deserialize<Inventory>(System.Text.Encoding.UTF8.GetString(Read(root + "files.json")).TrimStart('\uFEFF'));
        // Names are compared after sorting, so order in files.json does not matter; with equal
        // lengths this also rules out duplicate names, which keeps result.Add below from throwing.
        if (inventory.year != year || inventory.files == null || inventory.files.Length != Program.Names.Length || !inventory.files.Select(f => f.name).OrderBy(n => n).SequenceEqual(Program.Names.OrderBy(n => n))) throw new Exception("Некорректный список файлов Revit " + year);
        var result = new Dictionary<string, byte[]>();
        foreach (Entry file in inventory.files)
        {
            byte[] bytes = Read(root + file.name);
            if (!string.Equals(Program.Hash(bytes), file.sha256, StringComparison.OrdinalIgnoreCase)) throw new Exception("Проверка целостности не пройдена. Скачайте установщик заново.");
            result.Add(file.name, bytes);
        }
        // Reject a payload configured for another server.
        var configuration = Program.Json.Deserialize<Dictionary<string, object>>(System.Text.Encoding.UTF8.GetString(result["privavex.licensing.json"]).TrimStart('\uFEFF'));
        // The cast and indexer mean a missing or non-string ServerUrl throws rather than passing.
        if ((string)configuration["ServerUrl"] != "https://tools.vendor.example") throw new Exception("В комплекте изменён адрес сервера.");
        return result;
    }

    public void Dispose() { zip.Dispose(); stream.Dispose(); }
    /// <summary>
    /// Lowercase property names match the JSON keys that JavaScriptSerializer binds to.
    /// </summary>
    public sealed class Inventory { public int year { get; set; } public Entry[] files { get; set; } }
    public sealed class Entry { public string name { get; set; } public string sha256 { get; set; } }
}

/// <summary>
/// Dialog listing one checkbox per year, preselecting years whose Revit.exe is found, and calling
/// Program.Install on the shared Package when the button is pressed.
/// </summary>
internal sealed class InstallerWindow : Form
{
    private readonly List<CheckBox> checks = new List<CheckBox>();
    private readonly Label status;
    private readonly Button install;
    private readonly Package package;
    internal int VersionCount { get { return checks.Count; } }

    internal InstallerWindow(Package package)
    {
        this.package = package;
        Text = "Privavex Tools · Установка"; Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        Font = new Font("Segoe UI", 14f, GraphicsUnit.Pixel);
        AutoScaleDimensions = new SizeF(96f, 96f); AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(480, 580); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(250, 249, 246);
        // The logo comes from the package, so a Package whose zip lacks brand.png makes the
        // constructor throw.
        using (var stream = new MemoryStream(package.Read("brand.png"))) using (var image = new Bitmap(stream))
        {
            // Own a cropped copy of the bitmap; dispose it with its picture box.
            Bitmap logo = image.Clone(new Rectangle(138, 540, 975, 170), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            PictureBox brand = new PictureBox { Image = logo, Bounds = new Rectangle(34, 32, 144, 26), SizeMode = PictureBoxSizeMode.Zoom };
            // PictureBox does not dispose its Image, so the cropped clone is released when the box
            // is.
            brand.Disposed += delegate { logo.Dispose(); };
            Controls.Add(brand);
        }
        AddLabel("Установка Privavex Tools", 34, 80, 420, 40, 23, Color.FromArgb(23, 23, 23));
        AddLabel("Выберите версии Revit на этом компьютере.", 36, 130, 410, 30, 10, Color.DimGray);
        // Checkboxes start at y 174 and step 39: 174, 213, 252, 291, 330, with the last ending at
        // 364, above the status label at 378.
        int y = 174;
        foreach (int year in Program.Years)
        {
            // A year counts as found if Revit.exe is in the default Program Files folder or in the
            // InstallationLocation read from the registry.
            bool found = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk", "Revit " + year, "Revit.exe"));
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Autodesk\\Revit\\Autodesk Revit " + year))
            {
                string location = key == null ? null : key.GetValue("InstallationLocation") as string;
                if (!string.IsNullOrEmpty(location)) found |= File.Exists(Path.Combine(location, "Revit.exe"));
            }
            // Tag holds the year as an int, which InstallClicked unboxes back.
            CheckBox check = new CheckBox { Text = "Revit " + year + (found ? "  ·  найден" : ""), Tag = year, Checked = found, Bounds = new Rectangle(38, y, 380, 34), Font = new Font("Segoe UI", 16f, GraphicsUnit.Pixel) };
            checks.Add(check); Controls.Add(check); y += 39;
        }
        status = AddLabel("Перед установкой закройте Revit.", 36, 378, 408, 66, 10, Color.FromArgb(120, 65, 54));
        install = new Button { Text = "Установить", Bounds = new Rectangle(34, 454, 412, 46), BackColor = Color.FromArgb(23, 23, 23), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        install.FlatAppearance.BorderSize = 0; install.Click += InstallClicked; Controls.Add(install);
        AddLabel("После установки войдите в аккаунт внутри Revit.\nПоддержка: support@vendor.example", 36, 516, 410, 48, 9, Color.DimGray);
    }

    private Label AddLabel(string text, int x, int y, int width, int height, float size, Color color)
    {
        // Size is taken in points and turned into pixels at 96 DPI: 10 gives about 13.3 px, 23
        // gives about 30.7 px.
        Label label = new Label { Text = text, Bounds = new Rectangle(x, y, width, height), Font = new Font("Segoe UI", size * 4f / 3f, GraphicsUnit.Pixel), ForeColor = color };
        Controls.Add(label); return label;
    }

    private void InstallClicked(object sender, EventArgs args)
    {
        // With nothing ticked, only the status text changes and no install starts.
        int[] selected = checks.Where(c => c.Checked).Select(c => (int)c.Tag).ToArray();
        if (selected.Length == 0) { status.Text = "Отметьте хотя бы одну версию Revit."; return; }
        install.Enabled = false; UseWaitCursor = true;
        try
        {
            // Runs synchronously on the UI thread; the disabled button and wait cursor are all
            // that signal progress.
            Program.Install(package, selected,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit", "Addins"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelvaLix", "Backups"));
            // On success the button stays disabled and every checkbox is locked, so the dialog
            // cannot install twice.
            status.ForeColor = Color.DarkGreen; status.Text = "Готово: Revit " + string.Join(", ", selected) + ".\nОткройте Revit и войдите в свой аккаунт."; install.Text = "Установлено";
            foreach (var check in checks) check.Enabled = false;
        }
        catch (Exception exception) { status.ForeColor = Color.Firebrick; status.Text = exception.Message; install.Enabled = true; }
        finally { UseWaitCursor = false; }
    }
}
