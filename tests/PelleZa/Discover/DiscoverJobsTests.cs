/*
 * Tests WebsiteServerDiscoveryService and DiscoverViewModel against a Python website stub, started
 * fresh for each test with a listings file and the expected token, and a temp SQLite file. The
 * constructor reads the port the stub prints as its first stdout line, builds configuration and
 * the services, and initializes the database. Dispose stops the stub and deletes the file. Sign-in
 * is simulated by storing the token under a per-account settings key. Discovery resolves a new
 * scope on every access, so each call gets fresh scoped services.
 */
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using PelleZa.Data;
using PelleZa.Data.Entities;
using PelleZa.Database;
using PelleZa.Mixers;
using PelleZa.Services;
using PelleZa.Shared.Application.Security;
using PelleZa.ViewModels;
using Tests.ServerQuery;
using Xunit;

namespace Tests.PelleZa.Discover;

/// <summary>
/// The Discover tab's website jobs through WebsiteServerDiscoveryService, against the website
/// stand-in (stubs/website, a fresh one per test) and a temp SQLite database.
/// </summary>
public sealed class DiscoverJobsTests : IDisposable
{
    /// <summary>
    /// Passed to the stub and stored by SignInAsync, so the two values must match for signed-in
    /// calls to succeed.
    /// </summary>
    private const string Token = "token-from-sign-in";
    /// <summary>
    /// The stub lets Admin do admin-only actions and refuses them to Player, as the verify and
    /// blacklist assertions show.
    /// </summary>
    private const ulong Admin = 76561190000000001;
    private const ulong Player = 76561190000000009;
    private readonly Process _website;
    /// <summary>
    /// A unique file name, so tests never share a database.
    /// </summary>
    private readonly string _dbFile = Path.Combine(Path.GetTempPath(), $"discover-{Guid.NewGuid():N}.db");
    private readonly ServiceProvider _services;

    public DiscoverJobsTests()
    {
        var stub = Path.Combine(A2SServer.Stubs, "website");
        _website = Process.Start(new ProcessStartInfo("python3")
        {
            ArgumentList = { Path.Combine(stub, "website.py"), Path.Combine(stub, "listings.json"), Token, "0" },
            RedirectStandardOutput = true,
        })!;
        // ReadLine blocks until the stub has printed its port.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ServerDiscovery:WebsiteUrl"] = $"http://127.0.0.1:{_website.StandardOutput.ReadLine()}",
            ["Secrets:ClientSecret"] = "stand-in-secret",
        }).Build();
        // The services are registered by hand instead of through the program's modules.
        var services = new ServiceCollection()
            .AddLogging()
            .AddSingleton<IConfiguration>(configuration)
            .AddSingleton<SecureSecretProvider>()
            .AddSingleton<IDatabaseContextRunner, DatabaseContextRunner>()
            .AddScoped<SettingsService>()
            .AddScoped<WebsiteServerDiscoveryService>()
            // ServerManagementService and what it takes, for DiscoverViewModel.
            .AddScoped<DayZQueryService>()
            .AddSingleton<IDataMixer, DataMixer>()
            .AddSingleton<IConcurrencyLimiter, ConcurrencyLimiter>()
            .AddSingleton<ITransactionManager, TransactionManager>()
            .AddSingleton<ServerChangeNotifier>()
            .AddScoped<ServerManagementService>()
            .AddSingleton<SchemaUpgrader>()
            .AddSingleton<IDatabaseInitializationService, DatabaseInitializationService>();
        // Pooling=False keeps no connection open after use, so Dispose can delete the file.
        services.AddPooledDbContextFactory<WelvarenDbContext>(o => o.UseSqlite($"Data Source={_dbFile};Pooling=False"));
        services.AddHttpClient("discovery");
        _services = services.BuildServiceProvider();
        try
        {
            // xUnit constructors cannot await, so initialization blocks here.
            Assert.True(_services.GetRequiredService<IDatabaseInitializationService>().InitializeAsync().GetAwaiter().GetResult());
        }
        catch
        {
            Dispose(); // else the stand-in outlives the test run
            throw;
        }
    }

    public void Dispose()
    {
        // The provider is disposed first so its connections are closed before the file is deleted.
        _services.Dispose();
        _website.Kill();
        _website.Dispose();
        File.Delete(_dbFile);
    }

    /// <summary>
    /// A new scope on each access, never disposed.
    /// </summary>
    private WebsiteServerDiscoveryService Discovery => _services.CreateScope().ServiceProvider.GetRequiredService<WebsiteServerDiscoveryService>();

    /// <summary>Stores the client auth token as the browser sign-in does.</summary>
    private Task SignInAsync(ulong steamId) =>
        _services.CreateScope().ServiceProvider.GetRequiredService<SettingsService>()
            .SetSettingAsync($"DiscoverClientAuthToken:{steamId}", Token, "Steam OpenID-backed discovery client auth token");

    private Task<T> Db<T>(Func<WelvarenDbContext, Task<T>> work) =>
        _services.GetRequiredService<IDatabaseContextRunner>().ExecuteAsync(work);

    [Fact]
    public async Task Sync_saves_listings_and_mods_and_a_forced_full_sync_purges_a_deleted_listing()
    {
        // A sync without an account, for anonymous use.
        Assert.True(await Discovery.SyncDiscoveredServersAsync());
        var servers = await Discovery.GetDiscoveredServersFromDatabaseAsync();
        Assert.Equal(["Deer Isle Survival", "Pine Ridge PvE", "Vanilla Livonia"], servers.Select(s => s.FriendlyName));
        var pine = servers.Single(s => s.Id == 101);
        // One tuple comparison checks group, query port, mod count and verified flag together.
        Assert.Equal(("Pine Ridge", 27016, 2, true), (pine.ServerGroup, pine.QueryPort, pine.ModCount, pine.IsVerified));
        var mods = await Discovery.GetDiscoveredServerModsAsync(101);
        Assert.Equal([(1559212036UL, "CF"), (1564026768UL, "Community-Online-Tools")], mods.Select(m => (m.WorkshopId, m.Name)));

        await SignInAsync(Admin);
        // Deleting needs the signed-in admin.
        Assert.True(await Discovery.DeleteServerAsync(102, Admin));
        // "Force update all": only a full sync drops listings the website no longer has.
        Assert.True(await Discovery.SyncDiscoveredServersAsync(forceFullSync: true, steamId: Admin));
        // Order() sorts the ids, because the order the database returns them in is not relied on.
        Assert.Equal([101, 103], (await Discovery.GetDiscoveredServersFromDatabaseAsync()).Select(s => s.Id).Order());
        // The purged listing's mods are removed too.
        Assert.Equal(0, await Db(db => db.DiscoveredServerMods.CountAsync(m => m.DiscoveredServerId == 102)));
    }

    [Fact]
    public async Task A_server_added_from_the_client_is_a_draft_until_published_then_syncs_carry_it_and_its_edits_to_saved_servers()
    {
        await SignInAsync(Player);
        var added = await Discovery.AddServerFromClientAsync("127.0.0.1", 2602, "Player's Place", null, "", "", "", "PvE",
            false, false, null, "English", 7, "04:00", "180", steamId: Player);
        Assert.True(added.Success, added.ErrorMessage);
        Assert.False(added.Verified);
        // ServerId is nullable on the result and is set when Success is true.
        var id = (int)added.ServerId!.Value;

        Assert.True(await Discovery.SyncDiscoveredServersAsync());
        // An unpublished draft is left out of an anonymous sync.
        Assert.DoesNotContain(await Discovery.GetDiscoveredServersFromDatabaseAsync(), s => s.Id == id);

        Assert.False(await Discovery.VerifyServerAsync(id, Player)); // admins only
        Assert.True(await Discovery.PublishServerAsync(id, Player));
        Assert.True(await Discovery.SyncDiscoveredServersAsync(steamId: Player));
        var listed = (await Discovery.GetDiscoveredServersFromDatabaseAsync()).Single(s => s.Id == id);
        // The reboot interval sent as "180" comes back as 180 minutes; the group is assigned by
        // the website.
        Assert.Equal(("Player's Place", 2602, "Pine Ridge", 180), (listed.FriendlyName, listed.ServerPort, listed.ServerGroup, listed.RebootIntervalMinutes));
        // The stored reboot time is in UTC; converting it to local time gives back the "04:00"
        // sent, so the client value is read as local time.
        Assert.Equal("04:00", listed.RebootTimeUtc!.Value.ToLocalTime().ToString("HH:mm"));

        // Saved from Discover, following the listing's name.
        await Db(async db =>
        {
            // UseDiscoverName ties this saved server's name to the listing's name.
            db.Servers.Add(new Server { Name = listed.FriendlyName, IpAddress = "127.0.0.1", GamePort = 2602, QueryPort = 2603, DiscoveredServerId = id, UseDiscoverName = true });
            return await db.SaveChangesAsync();
        });
        // Null arguments leave those fields unchanged; only the name changes.
        var renamed = await Discovery.UpdateServerFromClientAsync(id, "Player's Place II", null, null, null, null, null, null, null, null, null, null, null, null, steamId: Player);
        Assert.True(renamed.Success, renamed.ErrorMessage);
        Assert.True(await Discovery.SyncDiscoveredServersAsync(steamId: Player));
        Assert.Equal("Player's Place II", (await Discovery.GetDiscoveredServersFromDatabaseAsync()).Single(s => s.Id == id).FriendlyName);
        // The sync renames the saved server that follows the listing.
        Assert.Equal("Player's Place II", await Db(db => db.Servers.Where(s => s.DiscoveredServerId == id).Select(s => s.Name).SingleAsync()));
        // A second server at the same address and port is refused.
        Assert.False((await Discovery.AddServerFromClientAsync("127.0.0.1", 2602, "Again", null, "", "", "", "PvE",
            false, false, null, "English", null, null, null, steamId: Player)).Success);
    }

    [Fact]
    public async Task A_signed_in_refresh_stores_the_accounts_own_drafts_and_drops_what_the_website_no_longer_lists()
    {
        await SignInAsync(Player);
        var draft = await Discovery.AddServerFromClientAsync("127.0.0.1", 2602, "Draft", null, "", "", "", "PvE",
            false, false, null, "English", null, null, null, steamId: Player);
        await Db(async db =>
        {
            // Id 55 exists only locally; the website never lists it.
            db.DiscoveredServers.Add(new DiscoveredServer { Id = 55, ServerIp = "127.0.0.1", ServerPort = 2902, FriendlyName = "Gone" });
            return await db.SaveChangesAsync();
        });

        // As DiscoverViewModel refreshes for a signed-in account.
        var (success, servers) = await Discovery.TryGetAllServersFromApiAsync(Player);
        Assert.True(success);
        Assert.True(await Discovery.SaveAllServersToDatabaseAsync(servers));
        // The purge removes exactly that one local-only listing.
        Assert.Equal(1, await Discovery.PurgeDiscoveredServersNotInListAsync(servers));

        var stored = await Discovery.GetDiscoveredServersFromDatabaseAsync();
        // The signed-in fetch includes the account's own draft alongside the three public
        // listings.
        Assert.Equal([101, 102, 103, (int)draft.ServerId!.Value], stored.Select(s => s.Id).Order());
        // The owner is stored as the account id in string form.
        Assert.Equal(Player.ToString(), stored.Single(s => s.FriendlyName == "Draft").OwnerSteamId);
        Assert.Equal(2, (await Discovery.GetDiscoveredServerModsAsync(101)).Count);
    }

    [Fact]
    public async Task A_signed_in_refresh_carries_a_changed_roleplay_flag_and_wipe_date_to_the_stored_server()
    {
        await SignInAsync(Player);
        var id = (int)(await Discovery.AddServerFromClientAsync("127.0.0.1", 2602, "Draft", null, "", "", "", "PvE",
            false, false, null, "English", null, null, null, steamId: Player)).ServerId!.Value;
        var (_, servers) = await Discovery.TryGetAllServersFromApiAsync(Player);
        Assert.True(await Discovery.SaveAllServersToDatabaseAsync(servers));

        var wipe = new DateTime(2027, 1, 15, 0, 0, 0, DateTimeKind.Utc);
        // The wipe date travels as Unix milliseconds and is read back as the same UTC DateTime.
        Assert.True((await Discovery.UpdateServerFromClientAsync(id, null, null, null, null, null, null, null, true,
            new DateTimeOffset(wipe).ToUnixTimeMilliseconds(), null, null, null, null, steamId: Player)).Success);
        (_, servers) = await Discovery.TryGetAllServersFromApiAsync(Player);
        Assert.True(await Discovery.SaveAllServersToDatabaseAsync(servers));
        var stored = (await Discovery.GetDiscoveredServersFromDatabaseAsync()).Single(s => s.Id == id);
        Assert.Equal((true, wipe), (stored.IsRoleplay, stored.WipeDate));
    }

    [Fact]
    public async Task The_list_filter_narrows_the_discovered_servers_to_the_ids_of_the_chosen_list()
    {
        await SignInAsync(Player);
        // The id is null-forgiven below because the following assertions expect the call to
        // succeed.
        var listId = await Discovery.CreateServerListAsync("Evenings", Player);
        Assert.True(await Discovery.ToggleServerInListAsync(listId!, 103, Player));
        Assert.True(await Discovery.SyncDiscoveredServersAsync());
        var scope = _services.CreateScope().ServiceProvider;
        // Built by hand from services in one scope.
        var vm = new DiscoverViewModel(NullLogger<DiscoverViewModel>.Instance, scope.GetRequiredService<WebsiteServerDiscoveryService>(),
            scope.GetRequiredService<ServerManagementService>(), new WpfDialogService(null));
        foreach (var server in await Discovery.GetDiscoveredServersFromDatabaseAsync())
            vm.DiscoveredServers.Add(server);

        // As ApplySelectedListAsync does for the signed-in account once a list is chosen.
        vm.SelectedListId = Assert.Single((await Discovery.GetClientServerListsAsync(Player))!).ListId;
        // A null answer gives a null set.
        vm.SetActiveListServerIds((await Discovery.GetServerListEntriesAsync(vm.SelectedListId, Player))?.ServerIds?.ToHashSet());
        // Only server 103, the one toggled into the list, passes the filter.
        Assert.Equal([103], vm.FilteredServers.Select(s => s.Id));
    }

    [Fact]
    public async Task Reporting_a_server_needs_a_sign_in_and_a_listed_server()
    {
        // Refused before sign-in.
        Assert.False(await Discovery.ReportServerAsync(101, "spam", "Advertises another server", Player));
        await SignInAsync(Player);
        Assert.True(await Discovery.ReportServerAsync(101, "spam", "Advertises another server", Player));
        // Refused for an id the website does not list.
        Assert.False(await Discovery.ReportServerAsync(999, "spam", null, Player));
    }

    [Fact]
    public async Task A_blacklisted_creator_shows_in_the_blacklist_and_can_no_longer_add_servers()
    {
        await SignInAsync(Admin);
        await SignInAsync(Player);
        Assert.False(await Discovery.BlacklistEntityAsync("steam_user", Player.ToString(), "spam", Player)); // admins only
        Assert.True(await Discovery.BlacklistEntityAsync("steam_user", Player.ToString(), "spam", Admin));

        var blacklist = await Discovery.GetBlacklistAsync(Admin);
        var item = Assert.Single(blacklist!);
        Assert.Equal(("steam_user", Player.ToString(), "spam", Admin.ToString()), (item.EntityType, item.EntityValue, item.Reason, item.BlacklistedBySteamId));
        // A non-admin gets null, not an empty list.
        Assert.Null(await Discovery.GetBlacklistAsync(Player));

        var refused = await Discovery.AddServerFromClientAsync("127.0.0.1", 2702, "Spam", null, "", "", "", "PvP",
            false, false, null, "English", null, null, null, steamId: Player);
        Assert.False(refused.Success);
        // Matched without regard to case.
        Assert.Contains("blacklisted", refused.ErrorMessage, StringComparison.OrdinalIgnoreCase);

        Assert.True(await Discovery.RemoveBlacklistItemAsync(item.Id, Admin));
        // Removing the only entry leaves the admin's blacklist empty.
        Assert.Empty((await Discovery.GetBlacklistAsync(Admin))!);
    }
}
