/*
 * Checks how the server management service and the data mixer store and serve what an A2S query
 * returns. Each test starts its own local A2S server from the sample JSON and adds servers to the
 * fixture's database, which all tests in the class share. Each test uses a game port that no other
 * test in the class uses. Refreshing one server saves its name, map, players, mods and DLC flags.
 * A refresh an hour after the last update replaces a stale ping. Refreshing several servers
 * records an unreachable one as offline and updates the rest. The mixer answers repeat requests
 * from its cache until a forced refresh.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelleZa.Data;
using PelleZa.DataContracts;
using PelleZa.Mixers;
using PelleZa.Services;
using Tests.ServerQuery;
using Xunit;

namespace Tests.PelleZa.Servers;

/// <summary>Saved servers refreshed over A2S from the stand-in game server (stubs/a2s-server).</summary>
public class ServerRefreshTests(ServersFixture fixture) : IClassFixture<ServersFixture>
{
    /// <summary>
    /// Creates a new scope on each call, so every Get returns a fresh scoped service over the
    /// shared singletons and database.
    /// </summary>
    private T Get<T>() where T : notnull => fixture.Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    [Fact]
    public async Task A_server_added_and_refreshed_has_what_the_server_reports_saved()
    {
        using var a2s = new A2SServer(Path.Combine(A2SServer.Stubs, "a2s-server", "sample.json"));
        var servers = Get<ServerManagementService>();
        var added = await servers.AddServerAsync("127.0.0.1", 2302, a2s.Port);

        await servers.RefreshServerAsync(added.Id);

        var saved = (await servers.GetAllServersAsync()).Single(s => s.Id == added.Id);
        Assert.Equal(("Stand-in DayZ | Chernarus", "chernarusplus", 2, 60, true), (saved.Name, saved.MapName, saved.PlayerCount, saved.MaxPlayers, saved.IsOnline));
        Assert.Equal(new[] { (1559212036L, 16909311u), (1564026768L, 2882400001u) }, saved.ServerMods.Select(m => (m.WorkshopId, m.ModHash)).OrderBy(m => m.Item1));
        Assert.True(saved.NeedDlc);
        Assert.Equal(2, saved.RequiredDlcFlags);
    }

    [Fact]
    public async Task A_refresh_an_hour_after_the_last_update_stores_the_new_ping()
    {
        using var a2s = new A2SServer(Path.Combine(A2SServer.Stubs, "a2s-server", "sample.json"));
        var servers = Get<ServerManagementService>();
        var added = await servers.AddServerAsync("127.0.0.1", 2602, a2s.Port);
        await using (var db = await fixture.Services.GetRequiredService<IDbContextFactory<WelvarenDbContext>>().CreateDbContextAsync())
            await db.Servers.Where(s => s.Id == added.Id).ExecuteUpdateAsync(s => s.SetProperty(x => x.PingMs, 9999).SetProperty(x => x.UpdatedAt, DateTime.UtcNow.AddHours(-1)));

        await servers.RefreshServerAsync(added.Id);

        Assert.NotEqual(9999, (await servers.GetAllServersAsync()).Single(s => s.Id == added.Id).PingMs);
    }

    [Fact]
    public async Task Refreshing_all_records_the_server_that_is_down_and_updates_the_others()
    {
        using var a2s = new A2SServer(Path.Combine(A2SServer.Stubs, "a2s-server", "sample.json"));
        // Starting and then disposing a server leaves a port that was just released, so queries to
        // it find no server.
        var downPort = new A2SServer(Path.Combine(A2SServer.Stubs, "a2s-server", "sample.json"));
        downPort.Dispose();
        var servers = Get<ServerManagementService>();
        var up = await servers.AddServerAsync("127.0.0.1", 2402, a2s.Port, "up", allowNameOverride: false, prefetchedServerData: new ServerData());
        var down = await servers.AddServerAsync("127.0.0.1", 2502, downPort.Port, "down", prefetchedServerData: new ServerData());
        var reported = new Dictionary<int, ServerData>();

        // The lock guards the dictionary in case callbacks for the two ids arrive on different
        // threads.
        await servers.RefreshServersByIdsAsync([up.Id, down.Id], serverUpdatedCallback: (id, data) => { lock (reported) reported[id] = data; });

        var saved = (await servers.GetAllServersAsync()).ToDictionary(s => s.Id);
        Assert.True(saved[up.Id].IsOnline);
        Assert.Equal(2, saved[up.Id].PlayerCount);
        Assert.NotNull(saved[up.Id].LastReachableAt);
        Assert.False(saved[down.Id].IsOnline);
        Assert.Null(saved[down.Id].LastReachableAt);
        // The down server still gets a later LastQueriedAt than it had when added, so the failed
        // attempt is recorded even though it never became reachable.
        Assert.True(saved[down.Id].LastQueriedAt > down.LastQueriedAt);
        Assert.False(string.IsNullOrEmpty(reported[down.Id].Error));
        Assert.True(string.IsNullOrEmpty(reported[up.Id].Error));
    }

    [Fact]
    public async Task The_mixer_answers_a_second_call_from_cache_and_a_forced_refresh_from_the_server()
    {
        using var a2s = new A2SServer(Path.Combine(A2SServer.Stubs, "a2s-server", "sample.json"));
        var mixer = fixture.Services.GetRequiredService<IDataMixer>();
        var queries = 0;
        // Only events for this test's port are counted, because the mixer is a singleton shared
        // with the other tests in the class.
        EventHandler<ServerDataRefreshEventArgs> counted = (_, e) => { if (e.Endpoint.QueryPort == a2s.Port) Interlocked.Increment(ref queries); };
        mixer.ServerDataUpdated += counted;
        try
        {
            var first = await mixer.GetServerDataAsync("127.0.0.1", a2s.Port);
            var second = await mixer.GetServerDataAsync("127.0.0.1", a2s.Port);
            Assert.Equal("Stand-in DayZ | Chernarus", first!.ServerName);
            // The same reference shows the second call came from cache, and queries stays at 1.
            Assert.Same(first, second);
            Assert.Equal(1, queries);

            var forced = await mixer.ForceRefreshAsync("127.0.0.1", a2s.Port);
            Assert.NotSame(first, forced);
            Assert.Equal(2, queries);
            // After the forced refresh, the batch lookup returns the refreshed object from cache.
            Assert.Same(forced, (await mixer.GetMultipleServersDataAsync([new ServerEndpoint("127.0.0.1", a2s.Port)]))[new ServerEndpoint("127.0.0.1", a2s.Port)]);
        }
        finally
        {
            // Unsubscribing keeps the singleton mixer from calling this handler after the test
            // ends.
            mixer.ServerDataUpdated -= counted;
        }
    }
}
