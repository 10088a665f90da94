using System.Net;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PelleZa.Data;
using PelleZa.Data.DTOs;
using PelleZa.Data.Entities;
using PelleZa.Data.Models;
using PelleZa.Database;
using PelleZa.Services;
using PelleZa.Services.Contracts;
using PelleZa.Services.Dlc;
using PelleZa.Services.Launcher;
using PelleZa.Services.Steam;
using Tests.GarsaFen;
using Xunit;

namespace Tests.PelleZa.Steam;

/// <summary>The helper is found beside the tests and talks to the stand-in Steam in HOME: one Steam at a time.</summary>
[CollectionDefinition("Steam stand-in", DisableParallelization = true)]
public sealed class SteamStandInCollection;

/// <summary>
/// The Mods tab's and the launch's Steam jobs on a real SQLite file, with GarsaFen and the stand-in
/// Steam (stubs/steam, laid out per test) standing in for Steam, through the services as the
/// workshop and Steam modules register them.
/// </summary>
[Collection("Steam stand-in")]
public sealed class SteamJobsTests : IAsyncLifetime
{
    private const long StandInMod = 1559212036;
    private readonly SteamInstall _install = new();
    /// <summary>
    /// One temp folder per test holds the database, the backups, extra mod folders and the working
    /// directory. DisposeAsync deletes it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("welvaren-steam-").FullName;
    /// <summary>
    /// Maps a workshop id to its last update time and is read by StandInWebApi. Ids not listed get
    /// no details from it.
    /// </summary>
    private readonly Dictionary<long, DateTime> _steamUpdated = [];
    /// <summary>
    /// The environment and working directory as found, put back in DisposeAsync.
    /// </summary>
    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");
    private readonly string _cwd = Environment.CurrentDirectory;
    private Running? _steam;
    private ServiceProvider _sp = null!;

    private string Content => Path.Combine(_install.SteamRoot, "steamapps", "workshop", "content", "221100");

    public async Task InitializeAsync()
    {
        // SteamHelperClient looks for GarsaFen.exe beside the client (it is the Windows client's name).
        Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "helper"));
        string helper = Path.Combine(AppContext.BaseDirectory, "helper", "GarsaFen.exe");
        // The link is shared by every test in the output folder, so it is made only when missing.
        // Creating it again would throw because the file already exists.
        if (!File.Exists(helper))
            File.CreateSymbolicLink(helper, Path.Combine(AppContext.BaseDirectory, "GarsaFen"));
        Environment.SetEnvironmentVariable("HOME", _install.Home);
        Environment.SetEnvironmentVariable("STEAM_ROOT", _install.SteamRoot);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(_install.Root, "bin") + ":" + _path);
        // The launcher runs from a folder other than the helper's (the helper's steam_appid.txt lies in its own).
        Environment.CurrentDirectory = _root;

        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<SqlitePragmaInterceptor>();
        services.AddPooledDbContextFactory<WelvarenDbContext>((sp, o) => o
            .UseSqlite($"Data Source={Path.Combine(_root, "welvaren.db")}")
            .AddInterceptors(sp.GetRequiredService<SqlitePragmaInterceptor>()));
        services.AddSingleton<SchemaUpgrader>();
        services.AddSingleton<IDatabaseInitializationService, DatabaseInitializationService>();
        services.AddSingleton<IDatabaseContextRunner, DatabaseContextRunner>();
        services.AddSingleton(new BackupSettings { BackupDirectory = Path.Combine(_root, "backups") });
        // The Steam module as AddSteamModule registers it (not in the build yet).
        services.AddSingleton<SteamHelperClient>();
        services.AddSingleton<CustomSteamworksService>();
        // The same CustomSteamworksService instance answers as IWorkshopService, rather than a
        // second instance.
        services.AddSingleton<IWorkshopService>(sp => sp.GetRequiredService<CustomSteamworksService>());
        // DlcOwnershipService gets GetDlcStatusAsync as a delegate, so DLC status is asked of the
        // helper-backed service each time.
        services.AddSingleton<IDlcOwnershipService>(sp => new DlcOwnershipService(
            sp.GetRequiredService<CustomSteamworksService>().GetDlcStatusAsync, sp.GetRequiredService<ILogger<DlcOwnershipService>>()));
        services.AddSingleton<ISteamWorkshopItems, SteamWorkshopItemsAdapter>();
        services.AddScoped<IModOwnershipOracle, ModOwnershipOracle>();
        services.AddScoped<SteamModRemover>();
        // The Web API client sends its requests to StandInWebApi, which answers in memory from
        // _steamUpdated. The loopback base address only gives relative request paths something to
        // resolve against.
        services.AddScoped(sp => new SteamWorkshopApiService(
            new HttpClient(new StandInWebApi(_steamUpdated)) { BaseAddress = new Uri("http://127.0.0.1/") },
            sp.GetRequiredService<ILogger<SteamWorkshopApiService>>(), "key"));
        services.AddScoped(sp => new DayZVersionService(sp.GetRequiredService<ILogger<DayZVersionService>>(), _install.SteamRoot));
        // The workshop module as AddWorkshopModule registers it.
        services.AddSingleton<ModChangeNotifier>();
        services.AddScoped<IModAvailabilityService, ModAvailabilityService>();
        services.AddScoped<ServerModHashExceptionService>();
        services.AddScoped<ISteamWorkshopDownloader, SteamWorkshopDownloader>();
        services.AddScoped<ModScannerService>();
        services.AddScoped<ModSynchronizationService>();
        services.AddScoped<ModUninstallQueueService>();
        services.AddScoped<ModBackupManager>();
        services.AddScoped<ServerModIntegrationService>();
        // Scope validation is off because Get resolves scoped services straight from the root
        // provider, which validation would refuse.
        _sp = services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = false });
        // The schema must exist before any fact touches the database, so a false result fails
        // setup.
        Assert.True(await _sp.GetRequiredService<IDatabaseInitializationService>().InitializeAsync());
    }

    public async Task DisposeAsync()
    {
        await _sp.GetRequiredService<SteamHelperClient>().ShutdownAsync();
        await _sp.DisposeAsync();
        _steam?.Dispose();
        Environment.SetEnvironmentVariable("HOME", _home);
        Environment.SetEnvironmentVariable("PATH", _path);
        Environment.SetEnvironmentVariable("STEAM_ROOT", null);
        // The working directory is put back before the temp folder it points to is deleted.
        Environment.CurrentDirectory = _cwd;
        _install.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    private T Get<T>() where T : notnull => _sp.GetRequiredService<T>();

    private Task<T> Db<T>(Func<WelvarenDbContext, Task<T>> work) => Get<IDatabaseContextRunner>().ExecuteAsync(work);

    /// <summary>
    /// Lays out a mod folder named by its id, with a meta.cpp name line and addons/data.pbo. The
    /// pbo holds the given text padded with 4096 dots, so each text makes a different file. Returns
    /// the folder.
    /// </summary>
    private string AddMod(string dir, long id, string content)
    {
        string folder = Path.Combine(dir, id.ToString());
        Directory.CreateDirectory(Path.Combine(folder, "addons"));
        File.WriteAllText(Path.Combine(folder, "meta.cpp"), $"name = \"Mod {id}\";\n");
        File.WriteAllText(Path.Combine(folder, "addons", "data.pbo"), content + new string('.', 4096));
        return folder;
    }

    /// <summary>
    /// The first save assigns server.Id, which the ServerMod rows need. Each row's LoadOrder is its
    /// position in the arguments, counting from 0.
    /// </summary>
    private async Task<Server> AddServerAsync(params (long WorkshopId, uint Hash)[] mods)
    {
        var server = new Server { Name = "Pine Test", IpAddress = "127.0.0.1", GamePort = 2302, QueryPort = 27016 };
        await Db(async db =>
        {
            db.Servers.Add(server);
            await db.SaveChangesAsync();
            db.ServerMods.AddRange(mods.Select((m, i) => new ServerMod
                { ServerId = server.Id, WorkshopId = m.WorkshopId, Name = $"Mod {m.WorkshopId}", ModHash = m.Hash, LoadOrder = i }));
            return await db.SaveChangesAsync();
        });
        return server;
    }

    [Fact]
    public async Task Scan_finds_the_workshop_mods_and_reports_outdated_in_use_and_unused()
    {
        AddMod(Content, 1828439124, "updated on Steam since");
        AddMod(Content, 1700000000, "nobody uses this");
        // Steam update times: 2020 for two mods, which must read as no update, and tomorrow for
        // 1828439124, which must read as outdated.
        _steamUpdated[StandInMod] = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        _steamUpdated[1700000000] = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        _steamUpdated[1828439124] = DateTime.UtcNow.AddDays(1);
        await AddServerAsync((StandInMod, 0));
        var sync = Get<ModSynchronizationService>();

        // The scan runs first, so the mods are recorded before the Web API times are compared.
        await sync.ScanLocalModsAsync(null, null);
        await sync.CheckForSteamUpdatesAsync();

        var mods = (await sync.GetAllModsAsync()).ToDictionary(m => m.WorkshopId);
        Assert.Equal([1559212036, 1700000000, 1828439124], mods.Keys.Order());
        // SteamName comes from the Web API title, which StandInWebApi sets to "Mod {id}".
        Assert.Equal("Mod 1559212036", mods[StandInMod].SteamName);
        Assert.Equal(Path.Combine(Content, "1559212036"), mods[StandInMod].InstallationPath);
        Assert.True(mods[1828439124].HasUpdate);
        Assert.False(mods[StandInMod].HasUpdate);
        Assert.False(mods[1700000000].HasUpdate);
        Assert.Equal(["Pine Test"], (await sync.IsModInUseAsync(StandInMod)).Servers);
        Assert.False((await sync.IsModInUseAsync(1700000000)).IsInUse);

        // A folder removed outside the launcher drops its row on the next scan.
        Directory.Delete(Path.Combine(Content, "1700000000"), recursive: true);
        await sync.ScanLocalModsAsync(null, null);
        Assert.DoesNotContain(await sync.GetAllModsAsync(), m => m.WorkshopId == 1700000000);
    }

    [Fact]
    public async Task Download_subscribes_through_the_helper_and_records_the_installed_mod()
    {
        // The helper needs a running client for subscribing and downloading.
        _steam = _install.StartSteam();
        _steamUpdated[StandInMod] = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        var steam = Get<CustomSteamworksService>();
        var progress = new List<DownloadStatus>();

        var result = await Get<ISteamWorkshopDownloader>().DownloadOrUpdateAsync((ulong)StandInMod, "Stand-in mod",
            progress: new Recorder<DownloadStatus>(progress));

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(76561198000000001UL, steam.GetCurrentUserSteamID64());
        Assert.True(await steam.IsWorkshopItemSubscribedAsync((ulong)StandInMod));
        string folder = Path.Combine(Content, "1559212036");
        Assert.Equal(folder, result.InstalledPath);
        // At least one report falls strictly between zero and the total, so progress is reported
        // during the download, not only at its start and end.
        Assert.Contains(progress, p => p.State == DownloadState.Downloading && p.DownloadedBytes > 0 && p.DownloadedBytes < p.TotalBytes);
        var row = await Db(db => db.InstalledMods.SingleAsync(m => m.WorkshopId == StandInMod));
        // The stored hash is the one the calculator gives for the downloaded folder.
        Assert.Equal(ModHashCalculator.CalculateModHash(folder), row.ModHash);
        // The installed version is the Web API's time_updated written as UTC
        // year-month-day-hour-minute-second: 2024-05-01 12:00 becomes 2024-05-01-12-00-00.
        Assert.Equal("2024-05-01-12-00-00", row.InstalledVersionUtc);
        Assert.False(row.HasUpdate);
    }

    [Fact]
    public async Task Download_records_where_Steam_installed_a_mod_whose_stored_folder_is_gone()
    {
        _steam = _install.StartSteam();
        _steamUpdated[StandInMod] = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        string gone = Path.Combine(_root, "moved", "1559212036");
        // The row points at a folder that does not exist, so the download has to take the path
        // from where Steam put the mod.
        await Db(db =>
        {
            db.InstalledMods.Add(new InstalledMod { WorkshopId = StandInMod, InstallationPath = gone, LastRefreshed = DateTime.UtcNow });
            return db.SaveChangesAsync();
        });

        var result = await Get<ISteamWorkshopDownloader>().DownloadOrUpdateAsync((ulong)StandInMod, "Stand-in mod");

        Assert.True(result.Success, result.ErrorMessage);
        string folder = Path.Combine(Content, "1559212036");
        Assert.Equal(folder, result.InstalledPath);
        Assert.Equal(folder, (await Db(db => db.InstalledMods.SingleAsync(m => m.WorkshopId == StandInMod))).InstallationPath);
    }

    [Fact]
    public async Task Uninstall_through_the_queue_backs_up_unsubscribes_and_removes_the_folder()
    {
        _steam = _install.StartSteam();
        var steam = Get<CustomSteamworksService>();
        Assert.True(await steam.SubscribeToWorkshopItemAsync((ulong)StandInMod));
        await Get<ModSynchronizationService>().ScanLocalModsAsync(null, null);
        string folder = Path.Combine(Content, "1559212036");
        // Hashed before uninstalling, because the folder is gone afterwards and the backup is
        // named by this hash.
        uint hash = ModHashCalculator.CalculateModHash(folder);

        var request = await UninstallAsync(StandInMod);

        Assert.Equal(ModUninstallStatus.Completed, request.Status);
        Assert.False(Directory.Exists(folder));
        Assert.False(await steam.IsWorkshopItemSubscribedAsync((ulong)StandInMod));
        // Backups go to backups/<id>/<hash as eight upper-case hex digits>; a hash of 0x1A2B would
        // give 00001A2B.
        Assert.True(File.Exists(Path.Combine(_root, "backups", "1559212036", $"{hash:X8}", "addons", "stand_in.pbo")));
        Assert.Equal(hash, (await Db(db => db.ModBackups.SingleAsync())).ModHash);
        // The installed-mod row is removed along with the folder.
        Assert.False(await Db(db => db.InstalledMods.AnyAsync()));
    }

    [Fact]
    public async Task Uninstall_leaves_a_mod_another_account_subscribes_to()
    {
        _steam = _install.StartSteam();
        await Get<ModSynchronizationService>().ScanLocalModsAsync(null, null);
        // Adds a second account that subscribes to the mod and marks its subscriptions as just
        // seen. ExecuteSqlRawAsync passes the {0} and {1} placeholders as SQL parameters.
        await Db(async db =>
        {
            db.SteamAccounts.Add(new SteamAccount { SteamId = 76561198000000002, DisplayName = "other", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow });
            await db.SaveChangesAsync();
            return await db.Database.ExecuteSqlRawAsync(
                "INSERT INTO SteamAccountSubscriptions (SteamAccountId, WorkshopId) SELECT Id, {0} FROM SteamAccounts WHERE DisplayName = 'other';" +
                "UPDATE SteamAccounts SET SubscriptionsSeenAt = {1} WHERE DisplayName = 'other';", StandInMod, DateTime.UtcNow.ToString("O"));
        });

        var request = await UninstallAsync(StandInMod);

        // The uninstall fails, names the other account in its message, and leaves both the folder
        // and the row in place.
        Assert.Equal(ModUninstallStatus.Failed, request.Status);
        Assert.True(request.OwnedByAnotherAccount);
        Assert.Contains("other", request.ErrorMessage);
        Assert.True(Directory.Exists(Path.Combine(Content, "1559212036")));
        Assert.True(await Db(db => db.InstalledMods.AnyAsync()));
    }

    /// <summary>
    /// Queues one uninstall and waits for its final status from StatusChanged. Continuations run
    /// asynchronously, so the awaiting test does not resume inside the queue's event handler.
    /// TrySetResult tolerates a second final event, and the wait is capped at 60 seconds.
    /// </summary>
    private async Task<ModUninstallRequest> UninstallAsync(long workshopId)
    {
        var done = new TaskCompletionSource<ModUninstallRequest>(TaskCreationOptions.RunContinuationsAsynchronously);
        var queue = Get<ModUninstallQueueService>();
        queue.StatusChanged += (_, e) =>
        {
            if (e.Request.Status is ModUninstallStatus.Completed or ModUninstallStatus.Failed)
                done.TrySetResult(e.Request);
        };
        Assert.True(queue.QueueModForUninstall(new ModDisplayDto { WorkshopId = workshopId, ModName = "Stand-in mod" }));
        return await done.Task.WaitAsync(TimeSpan.FromSeconds(60));
    }

    [Fact]
    public async Task Availability_names_missing_and_mismatched_mods_and_honours_a_known_hash_exception()
    {
        string mods = Directory.CreateDirectory(Path.Combine(_root, "mods")).FullName;
        AddMod(mods, 101, "matches the server");
        AddMod(mods, 102, "differs from the server");
        await Get<ModSynchronizationService>().ScanLocalModsAsync(null, mods);
        uint matching = ModHashCalculator.CalculateModHash(Path.Combine(mods, "101"));
        uint installed = ModHashCalculator.CalculateModHash(Path.Combine(mods, "102"));
        // Mod 100 is not installed, 101 matches its local hash, and 102 lists a server hash that
        // differs from the local one.
        Server server = await AddServerAsync((100, 7), (101, matching), (102, 0xBADC0DE));
        var availability = Get<IModAvailabilityService>();

        var before = (await availability.CheckModAvailabilityAsync(server)).Value!;
        // Records that, for this server, mod 102 listed with that server hash is accepted when the
        // installed hash is the local one.
        await Get<ServerModHashExceptionService>().RecordExceptionAsync(server.Id, 102, 0xBADC0DE, installed);
        var after = (await availability.CheckModAvailabilityAsync(server)).Value!;

        Assert.False(before.AreModsAvailable);
        Assert.Equal([100UL], before.ModsToDownload.Select(m => m.WorkshopId));
        Assert.Equal([102UL], before.ModsToUpdate.Select(m => m.WorkshopId));
        // The update entry carries the installed hash as decimal text.
        Assert.Equal(installed.ToString(), before.ModsToUpdate[0].InstalledModHash);
        Assert.Equal([100UL], after.ModsToDownload.Select(m => m.WorkshopId));
        // After the exception is recorded, 102 no longer needs an update, while 100 still has to
        // be downloaded.
        Assert.Empty(after.ModsToUpdate);
    }

    [Fact]
    public void Mod_hash_is_the_standard_RS_hash_a_server_lists()
    {
        // data.pbo ends in 20 dots: RS (a = 63689, b = 378551) over 40 and the hex SHA1 of their hex text.
        Assert.Equal(2709076546u, ModHashCalculator.CalculateModHash(AddMod(_root, 101, "x")));
    }

    [Fact]
    public async Task Server_mod_list_marks_an_installed_mod_whose_hash_differs_from_the_server()
    {
        string mods = Directory.CreateDirectory(Path.Combine(_root, "mods")).FullName;
        AddMod(mods, 102, "differs from the server");
        await Get<ModSynchronizationService>().ScanLocalModsAsync(null, mods);
        Server server = await AddServerAsync((102, 0xBADC0DE));

        // Assert.Single fails unless the server lists exactly one mod, and returns that mod.
        var mod = Assert.Single(await Get<ServerModIntegrationService>().GetModsForServerAsync(server.Id));

        Assert.True(mod.IsMismatched);
        // A mismatched hash shows as Outdated in the list.
        Assert.Equal(ModSyncStatus.Outdated, mod.SyncStatus);
    }

    [Fact]
    public async Task Dlc_ownership_is_read_through_the_helper()
    {
        // dlc.txt is written before the client starts and lists 3816030 as owned.
        File.WriteAllText(Path.Combine(_install.SteamRoot, "linux64", "dlc.txt"), "3816030 owned\n");
        _steam = _install.StartSteam();

        var badlands = Assert.Single(await Get<IDlcOwnershipService>().GetRequiredDlcAsync(1 << 2));

        Assert.Equal(3816030u, badlands.SteamAppId);
        // The DLC is listed as owned but reported as not installed.
        Assert.Equal(DlcOwnership.OwnedNotInstalled, badlands.Ownership);
        // Emptying the file makes the next call report NotOwned, so ownership is asked again
        // rather than kept from the first call.
        File.WriteAllText(Path.Combine(_install.SteamRoot, "linux64", "dlc.txt"), "");
        Assert.Equal(DlcOwnership.NotOwned, Assert.Single(await Get<IDlcOwnershipService>().GetRequiredDlcAsync(1 << 2)).Ownership);
    }

    [Fact]
    public void Launch_arguments_keep_quoted_paths_and_drop_the_flags_the_launcher_sets()
    {
        // Quotes group a value that contains spaces and are then removed. Any run of spaces or
        // tabs separates tokens.
        Assert.Equal(["-mod=C:\\A B", "-window", "-nosplash"], LaunchArguments.Tokenize("-mod=\"C:\\A B\"  -window\t-nosplash"));
        // SanitiseImported drops -connect, -mod in any letter case, and -password even with no
        // value. It keeps the quoted token with its quotes.
        Assert.Equal("\"-cpuCount=4 x\" -window",
            LaunchArguments.SanitiseImported("-connect=127.0.0.1:2302 \"-cpuCount=4 x\" -MOD=@A -window -password"));
        // Each token is 8 characters plus a joining space, 9 in all, and only whole tokens are
        // kept. With a limit of 100, 11 tokens fit, giving 11 × 9 − 1 = 98 characters with no
        // trailing space.
        Assert.Equal(LaunchArguments.MaxLength / 9 * 9 - 1, LaunchArguments.SanitiseImported(string.Join(" ", Enumerable.Repeat("-abcdefg", 300))).Length);
    }

    [Fact]
    public void Steam_result_codes_read_as_the_library_numbers_them()
    {
        // The library's codes: 5 invalid password, 10 busy, 15 access denied, 16 timeout. The enum
        // is reached through the result's type, since GarsaFen builds its own SteamworksNative.
        Type codes = typeof(UnsubscriptionResult).GetProperty(nameof(UnsubscriptionResult.SteamResult))!.PropertyType;
        // Enum.ToString gives the number when no member has that value, so the enum names 15 and
        // 16 but not 5 or 10.
        Assert.Equal("5", Enum.ToObject(codes, 5).ToString());
        Assert.Equal("k_EResultTimeout", Enum.ToObject(codes, 16).ToString());
        Assert.Equal("10", Enum.ToObject(codes, 10).ToString());
        Assert.Equal("k_EResultAccessDenied", Enum.ToObject(codes, 15).ToString());
    }

    /// <summary>Reports on the caller's thread, in order (Progress&lt;T&gt; would post them later).</summary>
    private sealed class Recorder<T>(List<T> items) : IProgress<T>
    {
        public void Report(T value)
        {
            // Locked so that reports arriving on different threads cannot corrupt the list.
            lock (items) items.Add(value);
        }
    }

    /// <summary>The Steam Web API's GetPublishedFileDetails for the items the test knows.</summary>
    private sealed class StandInWebApi(Dictionary<long, DateTime> updated) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Reads the form body: every pair whose key starts with publishedfileids, indexed or
            // not, gives one id.
            var form = (await request.Content!.ReadAsStringAsync(cancellationToken)).Split('&')
                .Select(p => p.Split('=')).Where(p => p[0].StartsWith("publishedfileids")).Select(p => long.Parse(p[1]));
            // Only ids present in the dictionary get an entry, with a fixed title and size and
            // time_updated in Unix seconds.
            var details = form.Where(updated.ContainsKey).Select(id =>
                $$"""{"publishedfileid":"{{id}}","title":"Mod {{id}}","file_size":"40000","time_updated":{{new DateTimeOffset(updated[id]).ToUnixTimeSeconds()}}}""");
            // The response is always 200 with the same shape, even when no id is known.
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("""{"response":{"publishedfiledetails":[""" + string.Join(",", details) + "]}}", Encoding.UTF8, "application/json"),
            };
        }
    }
}
