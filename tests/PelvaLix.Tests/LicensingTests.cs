/*
 * Tests for the licensing client against a local HTTP server that ServerFixture starts on a free
 * loopback port. The fixture rewrites the client's JSON config beside the loaded assembly to point
 * at that port, and restores the file on dispose. Both that file and XDG_DATA_HOME are
 * process-wide, so every test using them sits in the one Server collection. The tests check that
 * sign-in and registration are refused with the server's message, that an unreachable server
 * raises ServerUnavailableException, and that Refresh without a stored session leaves no current
 * licence.
 */
using System.Net;
using System.Net.Sockets;
using PelvaLix.Licensing;
using PrivavexServer;
using Xunit;

namespace PelvaLix.Tests;

/// <summary>
/// Starts the server stand-in on a free loopback port and points privavex.licensing.json beside the
/// loaded PelvaLix.dll at it. LocalApplicationData (session, update downloads) goes to a temp folder.
/// </summary>
public sealed class ServerFixture : IDisposable
{
    public readonly int Port = FreePort();
    public readonly string Folder;
    readonly string _root = Directory.CreateTempSubdirectory("pelvalix-server-").FullName;
    /// <summary>
    /// Read in the constructor and written back unchanged in Dispose.
    /// </summary>
    readonly string _json = Path.Combine(Path.GetDirectoryName(typeof(LicenseClient).Assembly.Location), "privavex.licensing.json");
    readonly string _original;
    /// <summary>
    /// Previous value, possibly null, restored in Dispose.
    /// </summary>
    readonly string _xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    readonly StandInServer _server;

    public ServerFixture()
    {
        // Sends the session files and downloads of these tests under _root/data.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_root, "data"));
        Folder = Directory.CreateDirectory(Path.Combine(_root, "www")).FullName;
        _server = new StandInServer(Port, Folder);
        _original = File.ReadAllText(_json);
        PointAt(Port);
    }

    public void PointAt(int port) => File.WriteAllText(_json, "{\"ServerUrl\":\"http://127.0.0.1:" + port + "\"}");

    /// <summary>
    /// Binding port 0 lets the OS pick a free port; the listener is stopped at once so the caller
    /// can bind that port.
    /// </summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        _server.Dispose();
        File.WriteAllText(_json, _original);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _xdg);
        // Errors while deleting the temp folder are ignored, so Dispose still completes after the
        // config and variable are restored.
        try { Directory.Delete(_root, true); } catch { }
    }
}

[CollectionDefinition("Server")]
public class ServerCollection : ICollectionFixture<ServerFixture> { }

[Collection("Server")]
public class LicensingTests(ServerFixture server)
{
    [Fact]
    public async Task SignInAndRegistrationAreRefusedWithTheServersMessage()
    {
        foreach (var register in new[] { false, true })
        {
            // Sign-in (false) and registration (true) must each fail with a message containing «не
            // выдаются».
            var ex = await Assert.ThrowsAsync<Exception>(() => LicenseClient.PasswordLogin("user@example.com", "correct-horse-1", register));
            Assert.Contains("не выдаются", ex.Message);
        }
        Assert.Null(LicenseClient.Current);
        Assert.False(LicenseClient.HasAccess());
        Assert.False(LicenseClient.Bureau());
    }

    [Fact]
    public async Task StoppedServerThrowsServerUnavailable()
    {
        // A newly probed port has no listener, so GetPlans cannot connect; finally points back at
        // the running server for the other tests.
        server.PointAt(ServerFixture.FreePort());
        try { await Assert.ThrowsAsync<ServerUnavailableException>(() => LicenseClient.GetPlans()); }
        finally { server.PointAt(server.Port); }
    }

    [Fact]
    public async Task RefreshWithoutStoredSessionReturnsQuietly()
    {
        await LicenseClient.Refresh();
        Assert.Null(LicenseClient.Current);
    }
}
