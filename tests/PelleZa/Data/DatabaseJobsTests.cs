/*
 * Tests for database startup, schema upgrade, settings, and environment export and import, each on
 * a real SQLite file. Each call to Machine builds its own service provider with its own temp
 * folder and connection string, and records the folder for Dispose. Db runs work through
 * IDatabaseContextRunner. ScalarAsync opens a separate, non-pooled raw connection to check state
 * the EF model does not expose, such as user_version or an index's SQL. Dispose clears the SQLite
 * connection pools before deleting the folders.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PelleZa.Data;
using PelleZa.Data.Entities;
using PelleZa.Database;
using PelleZa.Services;
using PelleZa.Services.Export;
using PelleZa.Shared.Application.DependencyInjection;
using Xunit;

namespace Tests.PelleZa.Data;

/// <summary>
/// The database jobs on a real SQLite file in a temp folder, through the services the program's
/// AddDatabaseModule and AddProfilesModule register.
/// </summary>
public sealed class DatabaseJobsTests : IDisposable
{
    /// <summary>
    /// Every folder Machine created, so Dispose can delete all of them.
    /// </summary>
    private readonly List<string> _roots = [];

    private (ServiceProvider Services, string Root) Machine()
    {
        // Guid format "N" is 32 hex digits with no hyphens, giving each call its own folder name.
        var root = Path.Combine(Path.GetTempPath(), "welvaren-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        _roots.Add(root);

        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Database:connectionString"] = $"Data Source={Path.Combine(root, "welvaren.db")}",
        }).Build();
        var services = new ServiceCollection().AddLogging();
        // The same registration calls the program uses, with only the connection string
        // configured.
        services.AddDatabaseModule(configuration).AddProfilesModule();
        // WelvarenPaths is rooted at the temp folder, so files the services write under it, such
        // as export backups, stay inside it.
        services.AddSingleton(new WelvarenPaths(root));
        return (services.BuildServiceProvider(), root);
    }

    /// <summary>
    /// Returns whatever the work returns, so tests can read values back out of a context.
    /// </summary>
    private static async Task<T> Db<T>(ServiceProvider sp, Func<WelvarenDbContext, Task<T>> work) =>
        await sp.GetRequiredService<IDatabaseContextRunner>().ExecuteAsync(work);

    private static async Task<long> ScalarAsync(string root, string sql)
    {
        // Pooling=False closes the file for real when the connection is disposed, so it does not
        // keep the database open.
        await using var conn = new SqliteConnection($"Data Source={Path.Combine(root, "welvaren.db")};Pooling=False");
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // Convert.ToInt64 accepts whatever numeric type SQLite returns; a null scalar (no row)
        // becomes 0.
        return Convert.ToInt64(await cmd.ExecuteScalarAsync());
    }

    [Fact]
    public async Task Startup_on_an_empty_folder_creates_upgrades_stamps_and_seeds()
    {
        var (sp, root) = Machine();
        var init = sp.GetRequiredService<IDatabaseInitializationService>();

        // InitializeAsync returns true on success.
        Assert.True(await init.InitializeAsync());
        // Checked on a freshly resolved service, not on init.
        Assert.True(sp.GetRequiredService<IDatabaseInitializationService>().IsInitialized);
        Assert.Equal(SchemaUpgrader.CurrentVersion, await ScalarAsync(root, "PRAGMA user_version;"));
        Assert.Equal(1, await ScalarAsync(root, "SELECT COUNT(*) FROM sqlite_master WHERE name='SteamAccountSubscriptions';"));
        // The index must exist and its stored SQL must contain the WorkshopId > 0 filter, so it is
        // a partial unique index.
        Assert.Equal(1, await ScalarAsync(root, "SELECT COUNT(*) FROM sqlite_master WHERE name='UX_LocalLaunchProfileMods_Profile_Workshop' AND sql LIKE '%WorkshopId > 0%';"));

        // Seeding gives two groups, in Id order.
        var groups = await Db(sp, db => db.ServerGroups.OrderBy(g => g.Id).Select(g => g.GroupName).ToListAsync());
        Assert.Equal(["Default", "Pine Ridge"], groups);
        // Seeding puts three servers in group 2.
        Assert.Equal(3, await Db(sp, db => db.Servers.CountAsync(s => s.GroupId == 2)));
        Assert.Equal("Welvaren", await sp.GetRequiredService<SettingsService>().GetSettingAsync("PlayerName"));

        // Rows the code stores with null strings.
        await Db(sp, async db =>
        {
            // There is no assertion here: the test fails only if SaveChangesAsync throws, for
            // example on a NOT NULL constraint.
            db.InstalledMods.Add(new InstalledMod { WorkshopId = 42, LastRefreshed = DateTime.UtcNow });
            db.DiscoveredServers.Add(new DiscoveredServer { Id = 7, ServerIp = "127.0.0.1", ServerPort = 2302, CountryCode = null! });
            return await db.SaveChangesAsync();
        });
    }

    [Fact]
    public async Task Startup_on_an_older_database_upgrades_it_without_losing_rows()
    {
        var (sp, root) = Machine();
        await Db(sp, async db =>
        {
            // EnsureCreated builds the current model's schema; the raw SQL below then strips it
            // back to an older shape.
            await db.Database.EnsureCreatedAsync();
            var now = DateTime.UtcNow;
            db.ServerGroups.Add(new ServerGroup { Id = 1, GroupName = "Default", CreatedAt = now, UpdatedAt = now });
            db.Servers.Add(new Server { Name = "Old", IpAddress = "127.0.0.1", GamePort = 2302, QueryPort = 2303,
                ServerMods = [new ServerMod { WorkshopId = 11, Name = "A", LoadOrder = 1 }] });
            db.Settings.Add(new Settings { Key = "Theme", Value = "Dark" });
            await db.SaveChangesAsync();
            // What an early build left behind: no version stamp and some later columns missing.
            await db.Database.ExecuteSqlRawAsync("ALTER TABLE Servers DROP COLUMN WipeDate; ALTER TABLE InstalledMods DROP COLUMN FastHash; DROP TABLE AppMeta; PRAGMA user_version = 0;");
            return 0;
        });

        var init = sp.GetRequiredService<IDatabaseInitializationService>();
        Assert.True(await init.InitializeAsync());
        // The flag is set because the FastHash column had been dropped and had to be re-added.
        Assert.True(init.FastHashMigrationApplied);

        Assert.Equal(SchemaUpgrader.CurrentVersion, await ScalarAsync(root, "PRAGMA user_version;"));
        // The row survives, and the re-added WipeDate column is NULL for it.
        Assert.Equal(1, await ScalarAsync(root, "SELECT COUNT(*) FROM Servers WHERE Name = 'Old' AND WipeDate IS NULL;"));
        Assert.Equal(1, await ScalarAsync(root, "SELECT COUNT(*) FROM ServerMods;"));
        Assert.Equal(1, await ScalarAsync(root, "SELECT LoadOrder FROM ServerMods;"));
        // AppMeta is recreated, but empty.
        Assert.Equal(0, await ScalarAsync(root, "SELECT COUNT(*) FROM AppMeta;"));
        Assert.Equal("Dark", await sp.GetRequiredService<SettingsService>().GetSettingAsync("Theme"));
    }

    [Fact]
    public async Task Settings_save_and_read_back_globally_and_per_steam_account()
    {
        var (sp, _) = Machine();
        Assert.True(await sp.GetRequiredService<IDatabaseInitializationService>().InitializeAsync());
        // Returns the Id the database generated, for the per-account calls below.
        var accountId = await Db(sp, async db =>
        {
            var account = new SteamAccount { SteamId = 76561190000000001, DisplayName = "one" };
            db.SteamAccounts.Add(account);
            await db.SaveChangesAsync();
            return account.Id;
        });

        // Writes happen in one scope and reads in another, so the reads cannot come from a scoped
        // instance's state.
        using (var scope = sp.CreateScope())
        {
            var settings = scope.ServiceProvider.GetRequiredService<SettingsService>();
            await settings.SetSettingAsync("Overlay.Position", "TopLeft");
            await settings.SetSettingAsync("Overlay.Position", "BottomRight", steamAccountId: accountId);
            // The second global write replaces TopLeft; the per-account value is stored separately
            // and untouched.
            await settings.SetSettingAsync("Overlay.Position", "TopRight");
        }

        using var readScope = sp.CreateScope();
        var reader = readScope.ServiceProvider.GetRequiredService<SettingsService>();
        Assert.Equal("TopRight", await reader.GetSettingAsync("Overlay.Position"));
        Assert.Equal("BottomRight", await reader.GetSettingAsync("Overlay.Position", steamAccountId: accountId));
        // An account with no value of its own falls back to the global value.
        Assert.Equal("TopRight", await reader.GetSettingAsync("Overlay.Position", steamAccountId: accountId + 1));
    }

    [Fact]
    public async Task Environment_export_then_import_merges_servers_mods_and_settings_and_keeps_local_keys()
    {
        var (source, sourceRoot) = Machine();
        var (target, targetRoot) = Machine();
        Assert.True(await source.GetRequiredService<IDatabaseInitializationService>().InitializeAsync());
        Assert.True(await target.GetRequiredService<IDatabaseInitializationService>().InitializeAsync());

        // Both machines get a fourth server (Id 4) with the same mods, at different addresses.
        static Server WithMods(string ip) => new()
        {
            Name = ip, IpAddress = ip, GamePort = 2302, QueryPort = 2303,
            ServerMods = [.. new[] { 300L, 100L, 200L }.Select((w, i) => new ServerMod { WorkshopId = w, Name = "m" + w, LoadOrder = i })],
        };
        // Both machines already have three seeded servers, so each new one gets Id 4. The mods'
        // LoadOrder is 0, 1, 2 for workshop ids 300, 100, 200, so load order differs from id
        // order.
        await Db(source, async db => { db.Servers.Add(WithMods("127.0.0.2")); return await db.SaveChangesAsync(); });
        await Db(target, async db => { db.Servers.Add(WithMods("127.0.0.3")); return await db.SaveChangesAsync(); });
        var sourceSettings = source.GetRequiredService<SettingsService>();
        await sourceSettings.SetSettingAsync("Theme", "Dark");
        await sourceSettings.SetSettingAsync("DefaultProfilePath", "/source/profiles");
        // DefaultProfilePath differs between the machines, to show the import keeps the target's
        // own value.
        await target.GetRequiredService<SettingsService>().SetSettingAsync("DefaultProfilePath", "/target/profiles");

        // The out folder is not created beforehand.
        var zip = Path.Combine(sourceRoot, "out", "env.welvaren");
        var export = await source.GetRequiredService<EnvironmentExportService>().ExportAsync(zip);
        Assert.Equal(SchemaUpgrader.CurrentVersion, export.Manifest.SchemaVersion);

        var import = target.GetRequiredService<EnvironmentImportService>();
        using var plan = await import.PrepareAsync(zip);
        // Both databases are at the same schema version, so the import needs no upgrade.
        Assert.False(plan.SchemaWasUpgraded);
        var result = await import.ApplyAsync(plan);

        // The stats PrepareAsync previewed must match what ApplyAsync merged.
        Assert.Equal(plan.Preview, result.Merged);
        Assert.Equal(new TableMergeStat("ServerMods", 3, 3, 0), result.Merged.Single(s => s.Table == "ServerMods"));
        Assert.Equal(new TableMergeStat("Servers", 4, 1, 3), result.Merged.Single(s => s.Table == "Servers"));

        // Selecting by the source server's address picks out the imported mods, which keep their
        // original load order.
        var imported = await Db(target, db => db.ServerMods.Where(m => m.Server!.IpAddress == "127.0.0.2")
            .OrderBy(m => m.LoadOrder).Select(m => new { m.WorkshopId, m.LoadOrder }).ToListAsync());
        Assert.Equal([300L, 100L, 200L], imported.Select(m => m.WorkshopId));
        Assert.Equal([0, 1, 2], imported.Select(m => m.LoadOrder));

        var targetSettings = target.GetRequiredService<SettingsService>();
        // Drops cached values so the reads see what the import wrote to the database.
        targetSettings.ClearCache();
        Assert.Equal("Dark", await targetSettings.GetSettingAsync("Theme"));
        // The target keeps its own DefaultProfilePath while the Theme from the source comes in.
        Assert.Equal("/target/profiles", await targetSettings.GetSettingAsync("DefaultProfilePath"));
        // The import leaves a backup file at the path it reports.
        Assert.True(File.Exists(result.BackupPath));
    }

    public void Dispose()
    {
        // Releases connections still held in pools so the database files can be deleted.
        SqliteConnection.ClearAllPools();
        foreach (var root in _roots)
        {
            // IOException is ignored so a file that is still locked does not fail Dispose.
            try { Directory.Delete(root, recursive: true); } catch (IOException) { }
        }
    }
}
