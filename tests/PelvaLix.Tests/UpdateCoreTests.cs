/*
 * Tests the update client against a local server fixture. Each test writes an installer and its
 * latest.json manifest into the fixture's folder, then asks UpdateCore for the latest release and
 * may download it. The checks cover numeric version order, refusing a manifest whose URL names
 * another host, and keeping or rejecting the download by its SHA-256.
 */
using System.Security.Cryptography;
using PelvaLix.Licensing;
using PelvaLix.Updates;
using Xunit;

namespace PelvaLix.Tests;

[Collection("Server")]
public class UpdateCoreTests(ServerFixture server)
{
    [Fact]
    public void VersionsCompareAsNumbers()
    {
        // Components compare as integers, so 10 beats 9; a plain string comparison would put
        // "1.9.0" after "1.10.0".
        Assert.True(UpdateCore.IsNewer("1.10.0", "1.9.0"));
        Assert.False(UpdateCore.IsNewer("1.9.0", "1.10.0"));
    }

    // Puts an installer and its latest.json into the stand-in's folder; returns the installer bytes.
    byte[] Publish(string version, string host = "127.0.0.1", string sha256 = null)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes("installer " + version);
        var name = "PelvaLix-Setup-" + version + ".exe";
        File.WriteAllBytes(Path.Combine(server.Folder, name), bytes);
        // Unless sha256 is given, the manifest carries the lowercase hex SHA-256 of the written
        // bytes, so the download matches.
        File.WriteAllText(Path.Combine(server.Folder, "latest.json"),
            "{\"version\":\"" + version + "\",\"url\":\"http://" + host + ":" + server.Port + "/plugin/" + name +
            "\",\"sha256\":\"" + (sha256 ?? Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant()) +
            "\",\"size\":" + bytes.Length + ",\"notes\":[\"Что нового\"]}");
        return bytes;
    }

    [Fact]
    public async Task LatestReturnsTheServedRelease()
    {
        Publish("1.8.1");
        var info = await UpdateCore.Latest(LicenseClient.ServerBase);
        Assert.Equal("1.8.1", info.Version);
    }

    [Fact]
    public async Task ReleaseOnAnotherHostIsRefused()
    {
        Publish("1.8.1", host: "localhost");
        Assert.Null(await UpdateCore.Latest(LicenseClient.ServerBase));
    }

    [Fact]
    public async Task DownloadKeepsTheInstallerWhoseHashMatches()
    {
        var bytes = Publish("1.8.3");
        var path = await UpdateCore.Download(await UpdateCore.Latest(LicenseClient.ServerBase));
        // The saved path is UpdateCore.Folder plus the installer's file name from the URL.
        Assert.Equal(Path.Combine(UpdateCore.Folder, "PelvaLix-Setup-1.8.3.exe"), path);
        Assert.Equal(bytes, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task DownloadRefusesAnInstallerWithTheWrongHash()
    {
        // This hash differs from the bytes' real digest, so Download must throw.
        Publish("1.8.4", sha256: new string('0', 64));
        var info = await UpdateCore.Latest(LicenseClient.ServerBase);
        await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateCore.Download(info));
        // The trailing * also catches leftover files with any suffix after the installer name.
        Assert.Empty(Directory.GetFiles(UpdateCore.Folder, "PelvaLix-Setup-1.8.4*"));
    }
}
