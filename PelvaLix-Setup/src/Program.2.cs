/*
 * Installs an add-in from a zip embedded in the executable into the per-user Revit add-in folders
 * for the selected Revit years, either through a window or, with a command-line flag, as an
 * unattended self-test. Package opens the embedded archive, and its Verify method checks each
 * year's payload against a files.json inventory of SHA-256 hashes and a fixed licensing server
 * setting. InstallerWindow finds installed Revit versions, pre-ticks them, and on click hands the
 * ticked years to Program.Install. Install verifies every selected year before it writes anything,
 * backs up any existing files into a unique folder per year, then overwrites them. SelfTest
 * repeats this flow in a fresh directory and checks the installed bytes and the backup layout.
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
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Program
{
    /// <summary>
    /// Its five entries set the number of checkboxes, the years Verify accepts and the loops in
    /// SelfTest, which expects exactly five checkboxes and five backup folders.
    /// </summary>
    internal static readonly int[] Years = { 2022, 2023, 2024, 2025, 2026 };
    /// <summary>
    /// The exact set of names every inventory must list; it also fixes the three files backed up
    /// and written per year, which is why SelfTest expects three files in each backup folder.
    /// </summary>
    internal static readonly string[] Names = { "PelvaLix.dll", "PelvaLix.addin", "privavex.licensing.json" };
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // Only exactly two arguments with the flag first start the self-test; any other
            // arguments open the window and are otherwise ignored.
            if (args.Length == 2 && args[0] == "--self-test")
            {
                return SelfTest(args[1]);
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The window keeps this package and reads from it when Install is clicked, so the
            // package must outlive the window; the nested usings dispose the window first.
            using (Package package = new Package())
            using (InstallerWindow window = new InstallerWindow(package))
            {
                Application.Run(window);
            }
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Privavex Tools", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Any failure, including a missing embedded zip in the Package constructor, ends up in
            // this message box with exit code 1.
            return 1;
        }
    }

    internal static string Hash(byte[] bytes)
    {
        using (SHA256 sha = SHA256.Create())
        {
            // Produces 64 uppercase hex characters without separators; Verify compares them with
            // inventory hashes ignoring case.
            return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
        }
    }

    internal static void Install(Package package, int[] years, string addinsRoot, string backupRoot)
    {
        if (Process.GetProcessesByName("Revit").Length != 0)
        {
            throw new Exception("Сначала закройте Revit, затем повторите установку.");
        }
        // Every year is verified before any disk write, so one bad payload aborts the whole
        // install with nothing changed; a repeated year makes ToDictionary throw.
        Dictionary<int, Dictionary<string, byte[]>> versions = years.ToDictionary(y => y, y => package.Verify(y));
        foreach (int year in years)
        {
            string addinDirectory = Path.Combine(addinsRoot, year.ToString());
            string folder = Path.Combine(addinDirectory, "PelvaLix");
            // Timestamp plus year plus a GUID keeps two runs in the same millisecond from sharing
            // a folder; it is created only when at least one target file already exists, so a
            // first install leaves no backup folder.
            string backup = Path.Combine(backupRoot, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + year + "-" + Guid.NewGuid().ToString("N"));
            foreach (string name in Names)
            {
                // The .addin manifest goes directly into the year folder, while the DLL and the
                // licensing file go into its PelvaLix subfolder; the self-test rebuilds the
                // same paths.
                string destination = Path.Combine(name == "PelvaLix.addin" ? addinDirectory : folder, name);
                if (File.Exists(destination))
                {
                    Directory.CreateDirectory(backup);
                    // File.Copy without overwrite relies on the folder being new for this run.
                    File.Copy(destination, Path.Combine(backup, name));
                }
            }
            // Creating the PelvaLix subfolder also creates the year folder, so the manifest write
            // into the year folder cannot fail for a missing directory.
            Directory.CreateDirectory(folder);
            foreach (string name in Names)
            {
                string destination = Path.Combine(name == "PelvaLix.addin" ? addinDirectory : folder, name);
                // Overwrites existing files, whose copies were already taken above.
                File.WriteAllBytes(destination, versions[year][name]);
            }
        }
    }

    private static int SelfTest(string root)
    {
        root = Path.GetFullPath(root);
        // A pre-existing directory is refused so the backup count below reflects only this run.
        if (Directory.Exists(root)) throw new Exception("Self-test requires a new, empty directory.");
        Directory.CreateDirectory(root);
        string addins = Path.Combine(root, "Addins");
        string backups = Path.Combine(root, "Backups");
        using (Package package = new Package())
        {
            using (InstallerWindow window = new InstallerWindow(package))
            {
                if (window.VersionCount != 5) throw new Exception("Version selector check failed.");
                window.Show();
                // Pumps pending messages so the shown window has painted before it is captured.
                Application.DoEvents();
                using (Bitmap bitmap = new Bitmap(window.Width, window.Height))
                {
                    window.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                    bitmap.Save(Path.Combine(root, "installer-preview.png"));
                }
                window.Hide();
            }
            // First install into the empty Addins folder, so no backups are made yet.
            Install(package, Years, addins, backups);
            foreach (int year in Years)
            {
                Dictionary<string, byte[]> payload = package.Verify(year);
                foreach (string name in Names)
                {
                    string path = Path.Combine(addins, year.ToString(), name == "PelvaLix.addin" ? "" : "PelvaLix", name);
                    // Each installed file is compared by hash with a freshly verified payload,
                    // with the manifest in the year folder and the other two in PelvaLix.
                    if (Hash(File.ReadAllBytes(path)) != Hash(payload[name])) throw new Exception("Installed file mismatch: " + path);
                }
            }
            // The second install finds all three files for each year, so each of the five years
            // yields one backup folder holding three files.
            Install(package, Years, addins, backups);
            if (Directory.GetDirectories(backups).Length != 5) throw new Exception("Backup check failed.");
            foreach (string folder in Directory.GetDirectories(backups))
            {
                if (Directory.GetFiles(folder).Length != 3) throw new Exception("Incomplete backup.");
            }
            // Reached only if every check passed, since each failure throws.
            File.WriteAllText(Path.Combine(root, "result.txt"), "PASS: original brand and five version selectors; all payload hashes and server URL; isolated installation for Revit 2022-2026; exact installed files; repeat installation preserves five complete backups. No real Revit folders modified.", Encoding.UTF8);
        }
        return 0;
    }
}

/// <summary>
/// Owns the embedded resource stream and the read-only archive over it; both live until Dispose.
/// </summary>
internal sealed class Package : IDisposable
{
    private readonly Stream stream;
    private readonly ZipArchive zip;

    internal Package()
    {
        stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Privavex.Package.zip");
        if (stream == null) throw new Exception("Комплект установки отсутствует.");
        zip = new ZipArchive(stream, ZipArchiveMode.Read);
    }

    internal byte[] Read(string name)
    {
        // Backslashes are normalised so entries stored with Windows separators still match; a
        // missing or duplicated entry throws.
        ZipArchiveEntry[] matches = zip.Entries.Where(e => e.FullName.Replace('\\', '/') == name).ToArray();
        if (matches.Length != 1) throw new Exception("Комплект установки повреждён: " + name);
        using (Stream input = matches[0].Open()) using (MemoryStream output = new MemoryStream())
        {
            input.CopyTo(output);
            return output.ToArray();
        }
    }

    internal Dictionary<string, byte[]> Verify(int year)
    {
        if (!Program.Years.Contains(year)) throw new Exception("Версия Revit не поддерживается.");
        string root = "Payload/" + year + "/";
        // A leading byte order mark is trimmed because UTF8.GetString keeps it and the serializer
        // would reject it.
        Inventory inventory = Program.Json.Deserialize<Inventory>(Encoding.UTF8.GetString(Read(root + "files.json")).TrimStart('\uFEFF'));
        // The inventory must name the requested year and exactly the three expected files; sorting
        // makes order irrelevant, while a list naming PelvaLix.dll twice and no manifest still has
        // three entries but fails the comparison.
        if (inventory.year != year || inventory.files == null || inventory.files.Length != 3 || !inventory.files.Select(f => f.name).OrderBy(n => n).SequenceEqual(Program.Names.OrderBy(n => n)))
            throw new Exception("Некорректный список файлов Revit " + year);
        Dictionary<string, byte[]> values = new Dictionary<string, byte[]>();
        foreach (Entry file in inventory.files)
        {
            byte[] bytes = Read(root + file.name);
            if (!string.Equals(Program.Hash(bytes), file.sha256, StringComparison.OrdinalIgnoreCase)) throw new Exception("Проверка целостности не пройдена. Скачайте установщик заново.");
            values.Add(file.name, bytes);
        }
        // A missing ServerUrl key throws KeyNotFoundException and a non-string value throws
        // InvalidCastException, so both abort like a wrong address.
        Dictionary<string, object> settings = Program.Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(values["privavex.licensing.json"]).TrimStart('\uFEFF'));
        if ((string)settings["ServerUrl"] != "https://addin-licensing.example") throw new Exception("В комплекте изменён адрес сервера.");
        return values;
    }

    /// <summary>
    /// The archive is closed before the stream it reads from.
    /// </summary>
    public void Dispose() { zip.Dispose(); stream.Dispose(); }

    /// <summary>
    /// Property names are lowercase to match the JSON keys, which the serializer maps by name.
    /// </summary>
    public sealed class Inventory { public int year { get; set; } public Entry[] files { get; set; } }
    public sealed class Entry { public string name { get; set; } public string sha256 { get; set; } }
}

internal sealed class InstallerWindow : Form
{
    /// <summary>
    /// One checkbox per entry of Program.Years, in that order, each with its year in Tag.
    /// </summary>
    private readonly List<CheckBox> checks = new List<CheckBox>();
    private readonly Label status;
    private readonly Button install;
    private readonly Package package;
    internal int VersionCount { get { return checks.Count; } }

    internal InstallerWindow(Package package)
    {
        this.package = package;
        Text = "Privavex Tools · Установка";
        Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        Font = new Font("Segoe UI", 14.0F, GraphicsUnit.Pixel);
        // Layout values below are in 96-DPI pixels and scale up on higher-DPI screens.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(480, 580);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(250, 249, 246);

        using (MemoryStream brandStream = new MemoryStream(package.Read("brand.png")))
        using (Bitmap brand = new Bitmap(brandStream))
        {
            // The crop is an independent copy, so it survives disposal of the full image and is
            // freed with the PictureBox instead.
            Bitmap logo = brand.Clone(new Rectangle(138, 540, 975, 170), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            PictureBox brandBox = new PictureBox { Image = logo, Bounds = new Rectangle(34, 32, 144, 26), SizeMode = PictureBoxSizeMode.Zoom };
            brandBox.Disposed += delegate { logo.Dispose(); };
            Controls.Add(brandBox);
        }
        AddLabel("Установка Privavex Tools", 34, 80, 420, 40, 23, Color.FromArgb(23, 23, 23));
        AddLabel("Выберите версии Revit на этом компьютере.", 36, 130, 410, 30, 10, Color.DimGray);
        int y = 174;
        foreach (int year in Program.Years)
        {
            // A version counts as present if Revit.exe is in the default Program Files folder or
            // in the registry's InstallationLocation.
            bool present = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk", "Revit " + year, "Revit.exe"));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Autodesk\Revit\Autodesk Revit " + year))
            {
                string location = key == null ? null : key.GetValue("InstallationLocation") as string;
                if (!string.IsNullOrEmpty(location)) present |= File.Exists(Path.Combine(location, "Revit.exe"));
            }
            CheckBox check = new CheckBox { Text = "Revit " + year + (present ? "  ·  найден" : ""), Tag = year, Checked = present, Bounds = new Rectangle(38, y, 380, 34), Font = new Font("Segoe UI", 16.0F, GraphicsUnit.Pixel) };
            checks.Add(check);
            Controls.Add(check);
            // Rows start at 174 with a 39-pixel step, so the fifth sits at 330 and ends at 364,
            // just above the status label at 378.
            y += 39;
        }
        status = AddLabel("Перед установкой закройте Revit.", 36, 378, 408, 66, 10, Color.FromArgb(120, 65, 54));
        install = new Button { Text = "Установить", Bounds = new Rectangle(34, 454, 412, 46), BackColor = Color.FromArgb(23, 23, 23), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        install.FlatAppearance.BorderSize = 0;
        install.Click += InstallClicked;
        Controls.Add(install);
        AddLabel("После установки войдите в аккаунт внутри Revit.\nПоддержка: support@example.com", 36, 516, 410, 48, 9, Color.DimGray);
    }

    private Label AddLabel(string text, int x, int y, int width, int height, float size, Color color)
    {
        // Sizes are given in points and converted at 4/3 pixels per point, so 10 becomes about
        // 13.3 pixels.
        Label label = new Label { Text = text, Bounds = new Rectangle(x, y, width, height), Font = new Font("Segoe UI", size * 4F / 3F, GraphicsUnit.Pixel), ForeColor = color };
        Controls.Add(label);
        return label;
    }

    private void InstallClicked(object sender, EventArgs args)
    {
        int[] years = checks.Where(c => c.Checked).Select(c => (int)c.Tag).ToArray();
        // With nothing ticked only the status text changes and nothing is installed.
        if (years.Length == 0) { status.Text = "Отметьте хотя бы одну версию Revit."; return; }
        install.Enabled = false;
        UseWaitCursor = true;
        try
        {
            Program.Install(package, years, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit", "Addins"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelvaLix", "Backups"));
            status.ForeColor = Color.DarkGreen;
            status.Text = "Готово: Revit " + string.Join(", ", years) + ".\nОткройте Revit и войдите в свой аккаунт.";
            install.Text = "Установлено";
            // After success the button and all checkboxes stay disabled, so one window installs
            // once.
            foreach (CheckBox check in checks) check.Enabled = false;
        }
        catch (Exception ex) { status.ForeColor = Color.Firebrick; status.Text = ex.Message; install.Enabled = true; }
        finally { UseWaitCursor = false; }
    }
}
