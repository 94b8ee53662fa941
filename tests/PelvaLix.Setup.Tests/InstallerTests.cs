/*
 * Tests the setup program against its own embedded package, using fresh temporary folders as the
 * add-in and backup roots. Package.Verify(year) serves as the reference: each test compares the
 * bytes written to disk with the bytes Verify returns for each name in Program.Names. The first
 * test installs twice to show that a repeat install backs up what was there before. The second
 * checks Verify against each year's files.json. The third runs the built program as a separate
 * process in update mode.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class InstallerTests
{
    private static string NewFolder() => Path.Combine(Path.GetTempPath(), "pelvalix-setup-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The file named PelvaLix.addin goes straight into the year folder and every other file goes
    /// into a PelvaLix subfolder. For example, year 2024 and PelvaLix.dll give
    /// Addins/2024/PelvaLix/PelvaLix.dll.
    /// </summary>
    private static string Installed(string addins, int year, string name) =>
        Path.Combine(addins, year.ToString(), name == "PelvaLix.addin" ? "" : "PelvaLix", name);

    [Fact]
    public void InstallPutsEachYearWhereRevitReadsItAndBacksUpOnRepeat()
    {
        string root = NewFolder(), addins = Path.Combine(root, "Addins"), backups = Path.Combine(root, "Backups");
        using (var package = new Package())
        {
            Program.Install(package, Program.Years, addins, backups);
            foreach (int year in Program.Years)
            {
                var expected = package.Verify(year);
                foreach (string name in Program.Names) Assert.Equal(expected[name], File.ReadAllBytes(Installed(addins, year, name)));
            }
            Assert.False(Directory.Exists(backups));

            Program.Install(package, Program.Years, addins, backups);
            string[] folders = Directory.GetDirectories(backups);
            // Folder name: yyyyMMdd-HHmmss-fff-<year>-<guid>
            Assert.Equal(Program.Years, folders.Select(f => int.Parse(Path.GetFileName(f).Split('-')[3])).OrderBy(y => y));
            Assert.All(folders, f => Assert.Equal(Program.Names.OrderBy(n => n), Directory.GetFiles(f).Select(Path.GetFileName).OrderBy(n => n)));
        }
    }

    [Fact]
    public void VerifyReturnsTheFilesThatFilesJsonNamesWithTheirHashes()
    {
        using (var package = new Package())
        {
            foreach (int year in Program.Years)
            {
                var inventory = Program.Json.Deserialize<Package.Inventory>(Encoding.UTF8.GetString(package.Read("Payload/" + year + "/files.json")));
                var files = package.Verify(year);
                Assert.Equal(year, inventory.year);
                Assert.Equal(inventory.files.Select(f => f.name).OrderBy(n => n), files.Keys.OrderBy(n => n));
                Assert.All(inventory.files, f => Assert.Equal(f.sha256, Program.Hash(files[f.name]), ignoreCase: true));
            }
            // Assert.Throws passes only if the exception's type is exactly Exception, so a
            // subclass thrown for the missing 2021 payload would fail this test.
            Assert.Throws<Exception>(() => package.Verify(2021));
        }
    }

    [Fact]
    public void UpdateProcessReinstallsOnlyTheYearsPresent()
    {
        string root = NewFolder(), addins = Path.Combine(root, "Addins");
        foreach (int year in new[] { 2023, 2025 })
        {
            Directory.CreateDirectory(Path.Combine(addins, year.ToString(), "PelvaLix"));
            File.WriteAllText(Installed(addins, year, "PelvaLix.dll"), "old");
        }
        // The test assembly's Program is started under mono with --root pointing at the temporary
        // folder, so the update reads the add-in and backup folders below that root.
        var start = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" --update --root \"" + root + "\" --quiet") { UseShellExecute = false };
        using (Process process = Process.Start(start))
        {
            Assert.True(process.WaitForExit(60000));
            Assert.Equal(0, process.ExitCode);
        }
        // Only years 2023 and 2025 held a stale "old" install, so update must not create folders
        // for the other years in Program.Years.
        Assert.Equal(new[] { "2023", "2025" }, Directory.GetDirectories(addins).Select(Path.GetFileName).OrderBy(n => n));
        using (var package = new Package())
            foreach (int year in new[] { 2023, 2025 })
                foreach (string name in Program.Names) Assert.Equal(package.Verify(year)[name], File.ReadAllBytes(Installed(addins, year, name)));
        // Each of the two pre-seeded years had an existing install, so each is expected to get one
        // backup folder.
        Assert.Equal(2, Directory.GetDirectories(Path.Combine(root, "Backups")).Length);
    }
}
