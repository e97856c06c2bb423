using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NordeNix.Windows;
using Xunit;

namespace NordeNix.Tests;

// DeltaUpdater called as MainWindow calls it, against a file list served on 127.0.0.1.
public class DeltaUpdaterTests
{
    /// <summary>
    /// Static, so every test in the class shares one temp tree and one install folder.
    /// </summary>
    private static readonly string Temp = Directory.CreateTempSubdirectory("nordenix-delta-").FullName;
    private static readonly string InstallDir = Path.Combine(Temp, "data", "Programs", "NordeNix");

    static DeltaUpdaterTests()
    {
        // All of this before DeltaUpdater is first used, when its InstallDir is fixed; a missing
        // data folder would make that path empty.
        Directory.CreateDirectory(InstallDir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Temp, "data"));
        // Sends the staging folder and the .cmd script into Temp, where the tests look for them.
        Environment.SetEnvironmentVariable("TMPDIR", Temp);
        // The cmd.exe found first on PATH leaves cmd.exe.log in Temp, which shows whether the swap
        // script was started.
        Environment.SetEnvironmentVariable("PATH",
            Path.Combine(SetupTests.Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    [Fact]
    public async Task StagesChangedAndMissingFilesAndStartsTheSwapScript()
    {
        // Its served copy has the same hash, so it must not be staged.
        File.WriteAllText(Path.Combine(InstallDir, "same.txt"), "same");
        File.WriteAllText(Path.Combine(InstallDir, "changed.txt"), "old");
        using var server = Serve("1.2.3", ("same.txt", "same", "same"), ("changed.txt", "new", "new"),
            ("sub/missing.txt", "added", "added"));

        await DeltaUpdater.DownloadAndScheduleAsync(ListUri(server), "1.2.3", new Progress<string>());

        // Once an update is scheduled, the process no longer offers an in-place update.
        Assert.False(DeltaUpdater.CanUpdateInPlace);
        string staging = Path.Combine(Temp, "NordeNix-update-1.2.3");
        // Only the file whose hash differs and the one absent locally are staged, keeping their
        // subfolders.
        Assert.Equal(new[] { "changed.txt", "sub/missing.txt" },
            Directory.GetFiles(staging, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(staging, f)).Order());
        Assert.Equal("new", File.ReadAllText(Path.Combine(staging, "changed.txt")));
        Assert.Equal("added", File.ReadAllText(Path.Combine(staging, "sub", "missing.txt")));
        string script = Path.Combine(Temp, "NordeNix-update-1.2.3.cmd");
        // The script records the new version as DisplayVersion.
        Assert.Contains("/v DisplayVersion /d \"1.2.3\"", File.ReadAllText(script));
        string log = Path.Combine(Temp, "cmd.exe.log");
        Assert.True(SetupTests.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains(script)));
    }

    /// <summary>
    /// Rows in order: list version differs from the requested one; served bytes don't match the
    /// listed hash; path climbs out with ..; version contains &amp;, which cmd treats as a command
    /// separator.
    /// </summary>
    [Theory]
    [InlineData("2.0", "1.0", "new.txt", "new")]
    [InlineData("1.1", "1.1", "new.txt", "tampered")]
    [InlineData("1.2", "1.2", "../new.txt", "new")]
    [InlineData("1&2", "1&2", "new.txt", "new")]
    public async Task RefusesABadListOrFileAndStartsNoScript(string listVersion, string version, string path, string served)
    {
        using var server = Serve(listVersion, (path, "new", served));

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            DeltaUpdater.DownloadAndScheduleAsync(ListUri(server), version, new Progress<string>()));
        // A refused update leaves no script behind.
        Assert.False(File.Exists(Path.Combine(Temp, "NordeNix-update-" + version + ".cmd")));
    }

    private static Uri ListUri(HttpListener server) => new(server.Prefixes.Single() + "list.json");

    // Files are listed with the hash of Listed and served as Served under files/<sha256>.
    private static HttpListener Serve(string version, params (string Path, string Listed, string Served)[] files)
    {
        // Port 0 lets the OS choose a free port, which is read and then released for HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        // ToHexString gives uppercase hex in the list, while files are routed under the lowercase
        // hash.
        var routes = files.ToDictionary(f => "/files/" + Hash(f.Listed).ToLowerInvariant(), f => Encoding.UTF8.GetBytes(f.Served));
        routes["/list.json"] = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version,
            files = files.Select(f => new { path = f.Path, sha256 = Hash(f.Listed), size = Encoding.UTF8.GetByteCount(f.Listed) })
        });

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                // Any other path gets 404.
                bool found = routes.TryGetValue(context.Request.Url!.AbsolutePath, out var body);
                context.Response.StatusCode = found ? 200 : 404;
                if (found)
                    await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        return listener;
    }
}
