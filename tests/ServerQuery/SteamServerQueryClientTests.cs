/*
 * Queries local A2S server processes with SteamServerQueryClient and checks the decoded info,
 * rules, players and ping. A2SServer runs the python script with one JSON description, reads its
 * port from the first printed line, and kills it on disposal. Servers builds two such processes
 * once for the test class: the shipped sample and a crowded one written to a temporary file. A
 * bare UDP socket that never replies serves as the server for the timeout test.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using SteamServerQuery;
using SteamServerQuery.Exceptions;
using Xunit;

namespace Tests.ServerQuery;

/// <summary>The stand-in A2S server (stubs/a2s-server) serving one description file, on a free loopback port.</summary>
public sealed class A2SServer : IDisposable
{
    private readonly Process _process;
    public int Port { get; }

    public A2SServer(string descriptionFile)
    {
        _process = Process.Start(new ProcessStartInfo("python3")
        {
            ArgumentList = { Path.Combine(Stubs, "a2s-server", "a2s_server.py"), descriptionFile, "0" },
            RedirectStandardOutput = true,
        })!;
        // If the script exits before printing a port, ReadLine gives null and int.Parse throws, so
        // the fixture fails instead of querying a wrong port.
        Port = int.Parse(_process.StandardOutput.ReadLine()!);
    }

    public static readonly string Stubs = FindStubs(AppContext.BaseDirectory);

    private static string FindStubs(string dir) =>
        Directory.Exists(Path.Combine(dir, "stubs")) ? Path.Combine(dir, "stubs") : FindStubs(Path.GetDirectoryName(dir.TrimEnd('/'))!);

    /// <summary>
    /// Each call makes a new client for this server's port; tests dispose it with using.
    /// </summary>
    public SteamServerQueryClient Client() => new("127.0.0.1", Port);

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}

/// <summary>The shipped sample server, and a crowded one: no players, and mods enough that its rules answer is split.</summary>
public sealed class Servers : IDisposable
{
    public A2SServer Sample { get; } = new(Path.Combine(A2SServer.Stubs, "a2s-server", "sample.json"));
    public A2SServer Crowded { get; }

    public Servers()
    {
        var file = Path.GetTempFileName();
        // Forty mods with long names and no players key describe the crowded server. Mod i gets
        // workshop id 2000000000 + i and hash 0x01FF0100 + i, so mod 40 has 2000000040 and
        // 0x01FF0128.
        File.WriteAllText(file, JsonSerializer.Serialize(new
        {
            name = "Crowded",
            map = "enoch",
            mods = Enumerable.Range(1, 40).Select(i => new { workshop_id = 2000000000L + i, hash = 0x01FF0100u + (uint)i, name = $"Mod number {i} with a long enough name" }),
        }));
        Crowded = new A2SServer(file);
    }

    public void Dispose()
    {
        Sample.Dispose();
        Crowded.Dispose();
    }
}

/// <summary>
/// The Servers fixture is built once and shared by every test in this class, so both processes
/// start only once.
/// </summary>
public class SteamServerQueryClientTests(Servers servers) : IClassFixture<Servers>
{
    [Fact]
    public async Task DayZ_info_gives_the_servers_fields_and_keywords()
    {
        using var client = servers.Sample.Client();
        var info = await client.GetDayZServerInfoAsync();
        Assert.Equal(("Stand-in DayZ | Chernarus", "chernarusplus", "1.26.159040"), (info.ServerName, info.Map, info.GameVersion));
        Assert.Equal((2, 60, 2302, 90123456789012345ul), (info.PlayersOnline, info.MaxPlayers, info.Port, info.SteamId));
        Assert.Equal(("shard001", "12:30", 4f, 8f, (byte)2), (info.Shard, info.InGameTime, info.TimeAcceleration, info.NightTimeAcceleration, info.PlayersQueue));
        Assert.True(info.BattlEyeProtected && info.External && info.PrivateHive && info.Modded);
    }

    [Fact]
    public async Task DayZ_rules_decode_text_rules_two_mods_and_one_dlc()
    {
        using var client = servers.Sample.Client();
        var rules = await client.GetServerRulesAsync(7, isDayZ: true);
        Assert.Equal("chernarusplus", rules.Rules["island"]);
        Assert.Equal(3, rules.Rules.Count);
        Assert.Equal((ushort)2, rules.DlcFlags);
        // 0x44330201 is escaped as 01 01 01 02 33 44: one unescape pass must give 01 02 back.
        Assert.Equal((1, 0x44330201u), (Assert.Single(rules.Dlcs).Bit, rules.Dlcs[0].Hash));
        Assert.Equal(new[] { (1559212036ul, "Community Framework", 0x010203FFu), (1564026768ul, "Community Online Tools", 0xABCDEF01u) },
            rules.Mods.Select(m => (m.WorkshopId, m.Name, m.ModHash)));
        Assert.False(rules.ModListTruncated);
    }

    [Fact]
    public async Task Players_and_ping()
    {
        using var client = servers.Sample.Client();
        var players = await client.GetServerPlayersAsync(7);
        Assert.Equal(new[] { ("Survivor", 3, 125.5), ("Bambi", 0, 30.0) },
            players.Players.Select(p => (p.Name, p.Score, p.Duration.TotalSeconds)));
        // Only checks that a round trip completes within this range, since the measured value
        // varies between runs.
        Assert.InRange(await client.PingAsync(), 0, 5000);
    }

    [Fact]
    public async Task All_DayZ_data_at_once_ties_rules_and_players_to_the_servers_steam_id()
    {
        using var client = servers.Sample.Client();
        var all = await client.GetAllDayZServerDataAsync();
        Assert.Equal("Stand-in DayZ | Chernarus", all.DayZServerInfo.ServerName);
        Assert.Equal((2, 2), (all.Rules.Mods.Count, all.Players.Players.Count));
        // Both the rules and the players results carry the Steam id that the info query reports.
        Assert.Equal((90123456789012345ul, 90123456789012345ul), (all.Rules.SteamId, all.Players.SteamId));
    }

    [Fact]
    public async Task Empty_player_list_and_split_rules_reply()
    {
        using var client = servers.Crowded.Client();
        // The crowded description lists no players, so the result is an empty list rather than an
        // error.
        Assert.Empty((await client.GetServerPlayersAsync(7)).Players);
        var rules = await client.GetServerRulesAsync(7, isDayZ: true);
        // All 40 mods arrive although the rules answer is split, and the last one matches the
        // values set in the Servers constructor.
        Assert.Equal(40, rules.Mods.Count);
        Assert.Equal((2000000040ul, "Mod number 40 with a long enough name", 0x01FF0128u),
            (rules.Mods[^1].WorkshopId, rules.Mods[^1].Name, rules.Mods[^1].ModHash));
    }

    [Fact]
    public async Task Host_name_is_resolved()
    {
        // localhost is passed as a host name, which the client has to resolve to reach the
        // loopback server.
        using var client = new SteamServerQueryClient("localhost", servers.Sample.Port);
        Assert.Equal("Stand-in DayZ | Chernarus", (await client.GetDayZServerInfoAsync()).ServerName);
    }

    [Fact]
    public async Task Server_that_does_not_answer_times_out()
    {
        // Port 0 binds the socket to a free loopback port; nothing reads from it or replies, so
        // the client's query goes unanswered until it times out.
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var client = new SteamServerQueryClient("127.0.0.1", ((IPEndPoint)silent.Client.LocalEndPoint!).Port);
        await Assert.ThrowsAsync<ServerQueryTimeoutException>(() => client.GetDayZServerInfoAsync());
    }
}
