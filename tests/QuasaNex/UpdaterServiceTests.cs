/*
 * Runs UpdaterService.RunAsync end to end against a local version server process and a throwaway
 * install folder. VersionServer starts the python script once per test class, reads its port from
 * the first printed line, and kills it on disposal. The test constructor passes that URL to the
 * updater through an environment variable. Each test then builds a fresh install under a temporary
 * XDG_DATA_HOME, runs the update, and checks the outcome, the files on disk and the progress
 * reports.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using QuasaNex;
using Xunit;

namespace Tests.QuasaNex;

/// <summary>The stand-in version server (stubs/version-server) with its sample release list, on a free loopback port.</summary>
public sealed class VersionServer : IDisposable
{
    public static readonly string Stubs = FindStubs(AppContext.BaseDirectory);
    private readonly Process _process;
    public string BaseUrl { get; }

    public VersionServer()
    {
        var dir = Path.Combine(Stubs, "version-server");
        _process = Process.Start(new ProcessStartInfo("python3")
        {
            ArgumentList = { Path.Combine(dir, "version_server.py"), Path.Combine(dir, "releases.json") },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // The script's first output line is taken as its port, so the constructor blocks until the
        // server has printed it.
        BaseUrl = "http://127.0.0.1:" + _process.StandardOutput.ReadLine();
    }

    /// <summary>
    /// Recurses from the given directory through its parents until one contains a stubs folder, and
    /// returns that folder's path.
    /// </summary>
    private static string FindStubs(string dir) =>
        Directory.Exists(Path.Combine(dir, "stubs")) ? Path.Combine(dir, "stubs") : FindStubs(Path.GetDirectoryName(dir.TrimEnd('/'))!);

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}

public class UpdaterServiceTests : IClassFixture<VersionServer>
{
    /// <summary>
    /// Every report from the current test, in the order Report was called; xUnit makes a new
    /// instance per test, so lists never mix.
    /// </summary>
    private readonly List<UpdaterService.UpdateProgress> _reports = new();

    /// <summary>
    /// Runs before each test, restoring the server address that the unreachable-server test
    /// overwrites.
    /// </summary>
    public UpdaterServiceTests(VersionServer server) =>
        Environment.SetEnvironmentVariable("UpdateCheck__ApiBaseUrl", server.BaseUrl);

    /// <summary>Sets a fresh local application data folder holding PelleZa/Update.exe and app-{version}/PelleZa.exe.</summary>
    private static string Install(string version)
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        // On Linux .NET resolves the local application data folder from XDG_DATA_HOME, so the
        // updater looks inside this temporary home.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        var root = Path.Combine(home, "PelleZa");
        Directory.CreateDirectory(Path.Combine(root, "app-" + version));
        File.WriteAllText(Path.Combine(root, "app-" + version, "PelleZa.exe"), "");
        File.Copy(Path.Combine(VersionServer.Stubs, "update-exe", "Update.exe"), Path.Combine(root, "Update.exe"));
        return root;
    }

    private Task<UpdaterService.UpdateOutcome> Run() =>
        new UpdaterService().RunAsync(new Reports(_reports), CancellationToken.None);

    /// <summary>
    /// Records each report synchronously inside Report, unlike Progress&lt;T&gt;, which posts its
    /// callback elsewhere. This keeps _reports[^1] the final report once RunAsync's task completes,
    /// and the lock keeps concurrent calls from corrupting the list.
    /// </summary>
    private sealed class Reports(List<UpdaterService.UpdateProgress> list) : IProgress<UpdaterService.UpdateProgress>
    {
        public void Report(UpdaterService.UpdateProgress value)
        {
            lock (list) list.Add(value);
        }
    }

    [Fact]
    public async Task RunAsync_updates_to_the_servers_release_and_returns_the_new_client_exe()
    {
        var root = Install("1.2.0");
        var outcome = await Run();
        Assert.True(outcome.Success);
        Assert.False(outcome.AlreadyCurrent);
        Assert.Equal(("1.3.0", "Release"), (outcome.TargetVersion, outcome.TrackDisplay));
        Assert.Equal(Path.Combine(root, "app-1.3.0", "PelleZa.exe"), outcome.ClientExePath);
        Assert.True(File.Exists(outcome.ClientExePath));
        Assert.Contains(_reports, r => r.Status == "Downloading update…" && r.Percent is > 0 and < 100);
        Assert.Equal(new UpdaterService.UpdateProgress("Update complete.", 100), _reports[^1]);
    }

    [Fact]
    public async Task RunAsync_reports_already_current_when_the_server_has_nothing_newer()
    {
        var root = Install("1.3.0");
        var outcome = await Run();
        Assert.True(outcome.Success && outcome.AlreadyCurrent);
        Assert.Equal("1.3.0", outcome.TargetVersion);
        Assert.Equal(Path.Combine(root, "app-1.3.0", "PelleZa.exe"), outcome.ClientExePath);
    }

    [Fact]
    public async Task RunAsync_takes_the_newer_beta_seen_through_the_launchers_channel_token()
    {
        var root = Install("1.3.0");
        // channels.json goes into MineVo/PelleZa beside the PelleZa install folder in the same
        // temporary home, holding the token under which the 1.4.0 beta is expected.
        var appData = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(root)!, "MineVo", "PelleZa")).FullName;
        File.WriteAllText(Path.Combine(appData, "channels.json"), """{"ChannelTokens":["beta-7f3a"]}""");
        var outcome = await Run();
        Assert.True(outcome.Success);
        Assert.Equal(("1.4.0", "Beta"), (outcome.TargetVersion, outcome.TrackDisplay));
        Assert.True(File.Exists(Path.Combine(root, "app-1.4.0", "PelleZa.exe")));
    }

    [Fact]
    public async Task RunAsync_reports_no_installation_when_none_is_found()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        // No install is created, and a plain Progress<T> suffices because no report is checked.
        var outcome = await new UpdaterService().RunAsync(new Progress<UpdaterService.UpdateProgress>(), CancellationToken.None);
        Assert.False(outcome.Success);
        Assert.Contains("Could not find", outcome.ErrorMessage);
    }

    [Fact]
    public async Task RunAsync_fails_when_the_server_is_unreachable()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 makes the OS pick a free port, and stopping the listener right away leaves that
        // port closed, so connecting to it is refused.
        Environment.SetEnvironmentVariable("UpdateCheck__ApiBaseUrl", $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        listener.Stop();
        Install("1.2.0");
        var outcome = await Run();
        Assert.False(outcome.Success);
        Assert.Contains("Couldn't reach the update server", outcome.ErrorMessage);
    }

    [Fact]
    public async Task RunAsync_offers_the_download_page_when_Update_exe_fails()
    {
        var root = Install("1.2.0");
        // The test expects this marker next to Update.exe to make the update step fail, after
        // which no app-1.3.0 folder may remain.
        File.WriteAllText(Path.Combine(root, "Update.fail"), "");
        var outcome = await Run();
        Assert.False(outcome.Success);
        Assert.Contains("couldn't be applied", outcome.ErrorMessage);
        Assert.NotNull(outcome.DownloadPageUrl);
        Assert.False(Directory.Exists(Path.Combine(root, "app-1.3.0")));
    }
}
