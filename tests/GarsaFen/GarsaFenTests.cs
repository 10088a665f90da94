/*
 * Integration tests that start the GarsaFen executable against a temporary Steam layout and talk
 * to it over TCP. SteamInstall is a class fixture, so one temp root is shared by every test in
 * GarsaFenTests. Each test starts its own helper, and optionally the stub steam client, through
 * StartHelper and StartSteam, which return Running wrappers. Running.Ask opens a new connection
 * for each request, writes one JSON line and parses one line back. Disposing a Running kills its
 * process tree, so the `using` declarations stop every process a test starts, and disposing the
 * fixture deletes the root.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace Tests.GarsaFen;

/// <summary>A started process (the stand-in steam or the helper), killed when the test is done.</summary>
public sealed class Running(Process process, int port = 0) : IDisposable
{
    /// <summary>
    /// Exposed so tests can wait for the helper to exit by itself, after shutdown or launch.
    /// </summary>
    public Process Process { get; } = process;

    /// <summary>One request per connection, one JSON line each way, as SteamHelperClient sends it.</summary>
    public JsonObject Ask(string request)
    {
        // The port is the one StartHelper read from the port file. The Running that StartSteam
        // builds keeps the default 0 and is never asked anything.
        using var tcp = new TcpClient("127.0.0.1", port);
        using NetworkStream stream = tcp.GetStream();
        // A 30 s read timeout makes a helper that never answers fail the test instead of hanging
        // it.
        stream.ReadTimeout = 30000;
        stream.Write(Encoding.UTF8.GetBytes(request + "\n"));
        // ReadLine stops at the first newline, so the reply must be a single-line JSON object. A
        // closed connection with no line, or a non-object reply, makes Parse or AsObject throw.
        return JsonNode.Parse(new StreamReader(stream).ReadLine()!)!.AsObject();
    }

    public void Dispose()
    {
        // The whole tree is killed so child processes the stub scripts start do not outlive the
        // test.
        if (!Process.HasExited) Process.Kill(entireProcessTree: true);
        // Waiting here means the process is gone before the fixture deletes Root.
        Process.WaitForExit();
        Process.Dispose();
    }
}

/// <summary>One stand-in Steam install laid out by stubs/steam/layout.sh (it builds libsteam_api.so with gcc).</summary>
public sealed class SteamInstall : IDisposable
{
    /// <summary>
    /// The "garsafen-" prefix plus a unique suffix gives each fixture instance its own fresh
    /// folder.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("garsafen-").FullName;
    public string Home => Path.Combine(Root, "home");
    public string SteamRoot => Path.Combine(Root, "root");

    public SteamInstall()
    {
        // FindStubs walks up from the build output directory to the first ancestor that contains
        // stubs.
        string layout = Path.Combine(FindStubs(AppContext.BaseDirectory), "steam", "layout.sh");
        using Process sh = Process.Start("sh", [layout, Root]);
        sh.WaitForExit();
        // A failing layout script makes fixture construction throw, so every test in the class
        // fails.
        Assert.Equal(0, sh.ExitCode);
    }

    /// <summary>
    /// Trimming the trailing slash matters because GetDirectoryName("/a/b/") returns "/a/b", which
    /// would make the walk call itself on the same directory forever; on "/a/b" it returns "/a".
    /// </summary>
    private static string FindStubs(string dir) =>
        Directory.Exists(Path.Combine(dir, "stubs")) ? Path.Combine(dir, "stubs") : FindStubs(Path.GetDirectoryName(dir.TrimEnd('/'))!);

    public static void WaitFor(Func<bool> condition)
    {
        // Polls at most 100 times, 100 ms apart, so about 10 s. The final Assert re-checks the
        // condition so a late success still passes.
        for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
        Assert.True(condition());
    }

    /// <summary>The stand-in client, up once it has written its steam.pid.</summary>
    public Running StartSteam()
    {
        string pidFile = Path.Combine(Home, ".steam", "steam.pid");
        // Removes a pid file left by an earlier client, so the wait below only sees the new one.
        // File.Delete does nothing if the file is missing.
        File.Delete(pidFile);
        // HOME points into Root, so the pid file and the call log land in the temp folder.
        var psi = new ProcessStartInfo(Path.Combine(Root, "bin", "steam")) { Environment = { ["HOME"] = Home } };
        var steam = new Running(Process.Start(psi)!);
        WaitFor(() => File.Exists(pidFile));
        return steam;
    }

    /// <summary>Starts GarsaFen as the launcher does (the executable with --port-file) and waits for its port.</summary>
    public Running StartHelper(bool steamOnPath = true, bool barePortFile = false)
    {
        // A stale port file is removed for the same reason as the pid file in StartSteam.
        string portFile = Path.Combine(Root, "helper.port");
        File.Delete(portFile);
        // With barePortFile, only the file name is passed and the working directory is Root, so
        // the helper must resolve it against its current directory. The file ends up at the same
        // portFile path either way.
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "GarsaFen"))
        {
            ArgumentList = { "--port-file", barePortFile ? Path.GetFileName(portFile) : portFile },
            WorkingDirectory = barePortFile ? Root : AppContext.BaseDirectory,
            RedirectStandardOutput = true,
            Environment =
            {
                ["HOME"] = Home,
                ["STEAM_ROOT"] = SteamRoot,
                // Without the stand-in, PATH leads to no steam and no xdg-open at all.
                ["PATH"] = steamOnPath ? Path.Combine(Root, "bin") + ":" + Environment.GetEnvironmentVariable("PATH") : Home,
            },
        };
        Process process = Process.Start(psi)!;
        // Checking Length > 0 skips the moment between the file being created and the port being
        // written, where int.Parse would throw on empty text.
        WaitFor(() => File.Exists(portFile) && File.ReadAllText(portFile).Length > 0);
        return new Running(process, int.Parse(File.ReadAllText(portFile)));
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}

/// <summary>
/// The fixture is shared, but xUnit runs tests within one class one after another, so the shared
/// pid and port file paths are not raced.
/// </summary>
public class GarsaFenTests(SteamInstall install) : IClassFixture<SteamInstall>
{
    /// <summary>
    /// Used both as the workshop id in requests and as the folder name under the workshop content
    /// path.
    /// </summary>
    private const string Item = "1559212036";

    [Fact]
    public void AnswersPingOnItsPort()
    {
        using Running helper = install.StartHelper();

        // Steam is not started here, yet the reply still carries the account name set up by the
        // layout.
        JsonObject reply = helper.Ask("""{"id":1,"cmd":"ping"}""");

        Assert.True((bool)reply["ok"]!);
        Assert.Equal("tester", (string)reply["accountName"]!);
    }

    [Fact]
    public void StartsWithAPortFileNamedWithoutADirectory()
    {
        using Running helper = install.StartHelper(barePortFile: true);

        // Passes only if the helper resolved the relative port file and wrote its port there.
        Assert.True((bool)helper.Ask("""{"id":1,"cmd":"ping"}""")["ok"]!);
    }

    [Fact]
    public void ServesSteamworksWhileSteamRuns()
    {
        using Running steam = install.StartSteam();
        using Running helper = install.StartHelper();

        // This request has no id field, and the helper still answers.
        JsonObject running = helper.Ask("""{"cmd":"steamrunning"}""");
        Assert.True((bool)running["running"]!);
        Assert.Equal("76561198000000001", (string)running["steamId"]!);
        Assert.Equal("tester", (string)running["accountName"]!);
        // steamRoot echoes the STEAM_ROOT variable that StartHelper set.
        Assert.Equal(install.SteamRoot, (string)running["steamRoot"]!);

        Assert.True((bool)helper.Ask($$"""{"cmd":"subscribe","id":{{Item}}}""")["ok"]!);
        Assert.True((bool)helper.Ask("""{"cmd":"subscribe","id":1828439124}""")["ok"]!);
        // The ids were sent as JSON numbers but come back as strings, in the order they were
        // subscribed.
        Assert.Equal($"""["{Item}","1828439124"]""", helper.Ask("""{"cmd":"subscribed"}""")["items"]!.ToJsonString());

        string folder = Path.Combine(install.SteamRoot, "steamapps", "workshop", "content", "221100", Item);
        // The expected sizeOnDisk is the sum of every file's length under the item folder, in all
        // subdirectories.
        long size = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
        JsonObject info = helper.Ask($$"""{"cmd":"installinfo","id":{{Item}}}""");
        Assert.True((bool)info["installed"]!);
        Assert.Equal(folder, (string)info["folder"]!);
        Assert.Equal(size, (long)info["sizeOnDisk"]!);
        // timestamp is the folder's last write time, in Unix seconds.
        Assert.Equal(new DateTimeOffset(Directory.GetLastWriteTimeUtc(folder)).ToUnixTimeSeconds(), (long)info["timestamp"]!);

        Assert.True((bool)helper.Ask($$"""{"cmd":"download","id":{{Item}}}""")["ok"]!);
        JsonObject download = helper.Ask($$"""{"cmd":"downloadinfo","id":{{Item}}}""");
        Assert.True((bool)download["downloading"]!);
        Assert.Equal(size, (long)download["bytesTotal"]!);
        // A range of 1 to size-1 means the download is partway: neither untouched nor finished.
        Assert.InRange((long)download["bytesDownloaded"]!, 1, size - 1);

        // The dlc reply keeps the request order and reports each app id, including 1234, which is
        // not owned.
        Assert.Equal("""[{"appId":1042220,"owned":true,"installed":true},{"appId":830660,"owned":true,"installed":false},{"appId":1234,"owned":false,"installed":false}]""",
            helper.Ask("""{"cmd":"dlc","appIds":[1042220,830660,1234]}""")["dlc"]!.ToJsonString());

        JsonObject ticket = helper.Ask("""{"cmd":"authticket","identity":"garsafen"}""");
        Assert.True((bool)ticket["ok"]!);
        Assert.NotEqual(0u, (uint)ticket["handle"]!);

        Assert.True((bool)helper.Ask("""{"cmd":"shutdown"}""")["ok"]!);
        // After shutdown the helper must exit on its own within 10 s.
        Assert.True(helper.Process.WaitForExit(10000));
    }

    [Fact]
    public void LaunchHandsTheGameToSteamAndExits()
    {
        using Running steam = install.StartSteam();
        using Running helper = install.StartHelper();
        try
        {
            // appId is sent as a string, and the args are passed through to Steam unchanged.
            JsonObject reply = helper.Ask("""{"cmd":"launch","appId":"221100","args":["-connect=127.0.0.1","-port=2302"]}""");

            Assert.True((bool)reply["ok"]!);
            // A successful launch ends the helper process.
            Assert.True(helper.Process.WaitForExit(10000));
            // The stub steam logs each invocation, so this checks the exact command line Steam was
            // given: -applaunch, the app id, "--", then the args.
            SteamInstall.WaitFor(() => File.ReadAllLines(Path.Combine(install.Home, ".steam", "steam-calls.log"))
                .Contains("-applaunch 221100 -- -connect=127.0.0.1 -port=2302"));
        }
        finally
        {
            // A launch leaves this gate file next to the executable, so it is removed here, even
            // when an assert fails, before later tests start the same executable.
            File.Delete(Path.Combine(AppContext.BaseDirectory, "GarsaFen.launch-gate"));
        }
    }

    [Fact]
    public void RefusesWhatItCannotServe()
    {
        using Running helper = install.StartHelper(steamOnPath: false);
        // Both requests below use this one body, so any change in the answer comes from the launch
        // in between.
        const string subscribe = $$"""{"cmd":"subscribe","id":{{Item}}}""";

        // PATH holds neither steam nor xdg-open here, and the client was never started.
        Assert.Equal("Steam is not running or not signed in", (string)helper.Ask(subscribe)["error"]!);
        // A launch that cannot start Steam reopens the launch gate at once.
        Assert.False((bool)helper.Ask("""{"cmd":"launch","args":[]}""")["ok"]!);
        // The same answer after the failed launch shows the helper is still serving requests.
        Assert.Equal("Steam is not running or not signed in", (string)helper.Ask(subscribe)["error"]!);

        using Running steam = install.StartSteam();
        Assert.Equal("only steam:// urls are accepted", (string)helper.Ask("""{"cmd":"openurl","url":"https://example.com"}""")["error"]!);
        // The error for an unknown command quotes its name.
        Assert.Equal("unknown command 'nope'", (string)helper.Ask("""{"cmd":"nope"}""")["error"]!);
    }
}
