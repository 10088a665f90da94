using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelleZa.Data;
using PelleZa.Database;
using PelleZa.Services;
using PelleZa.Services.Steam;
using Xunit;

namespace Tests.PelleZa.Offline;

/// <summary>
/// A temp folder with its own database, and the services of the offline, identity and
/// maintenance panels registered as the DI file registers them (that file is not in the build
/// yet, so its part is repeated here).
/// </summary>
public sealed class OfflineMachine : IDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "welvaren-offline-" + Guid.NewGuid().ToString("N"));
    private readonly ServiceProvider _sp;

    public OfflineMachine()
    {
        Directory.CreateDirectory(Root);
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<SqlitePragmaInterceptor>();
        services.AddPooledDbContextFactory<WelvarenDbContext>((sp, options) => options
            .UseSqlite($"Data Source={Path.Combine(Root, "welvaren.db")}")
            .AddInterceptors(sp.GetRequiredService<SqlitePragmaInterceptor>()));
        services.AddSingleton<SchemaUpgrader>();
        services.AddSingleton<IDatabaseInitializationService, DatabaseInitializationService>();
        services.AddSingleton<IDatabaseContextRunner, DatabaseContextRunner>();
        services.AddScoped<SettingsService>();
        services.AddScoped<LocalLaunchProfileService>();
        services.AddScoped<ProfileImportExportService>();
        services.AddScoped<OfflineProfileExporter>();
        services.AddScoped<OfflineProfileImporter>();
        services.AddScoped<ServerProfileOverrideService>();
        services.AddScoped<MaintenanceService>();
        services.AddSingleton<SteamHelperClient>();
        services.AddSingleton<CustomSteamworksService>();
        services.AddSingleton<SteamWorkshopManifest>();
        services.AddScoped<WorkshopCleanupService>();
        _sp = services.BuildServiceProvider();
        Assert.True(Get<IDatabaseInitializationService>().InitializeAsync().GetAwaiter().GetResult());
    }

    public T Get<T>() where T : notnull => _sp.GetRequiredService<T>();

    public Task<T> Db<T>(Func<WelvarenDbContext, Task<T>> work) => Get<IDatabaseContextRunner>().ExecuteAsync(work);

    public void Dispose()
    {
        _sp.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
