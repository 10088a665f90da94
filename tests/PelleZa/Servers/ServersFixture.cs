/*
 * Builds one service provider for each test class that uses the server services. It starts a
 * Python web API process fed a servers.json file and reads its port from the first stdout line. It
 * points the configured base URL and the steam-api HTTP client at that port. It then registers the
 * services over a SQLite file in the temp folder and initializes the database. Dispose tears this
 * down in reverse order: the provider first, then the process, then the database file.
 */
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PelleZa.Data;
using PelleZa.Database;
using PelleZa.Mixers;
using PelleZa.Services;
using PelleZa.Shared.Application.Security;
using Tests.ServerQuery;
using Xunit;

namespace Tests.PelleZa.Servers;

/// <summary>The Servers tab's services over a temp SQLite database, asking the Steam Web API stand-in (stubs/steam-webapi).</summary>
public sealed class ServersFixture : IDisposable
{
    private readonly Process _webApi;
    private readonly string _dbFile = Path.Combine(Path.GetTempPath(), $"servers-{Guid.NewGuid():N}.db");
    public ServiceProvider Services { get; }

    public ServersFixture()
    {
        // Only stdout is redirected, and its first line is read below as the port the script
        // listens on.
        _webApi = Process.Start(new ProcessStartInfo("python3")
        {
            ArgumentList = { Path.Combine(A2SServer.Stubs, "steam-webapi", "steam_webapi.py"), Path.Combine(A2SServer.Stubs, "steam-webapi", "servers.json"), "0" },
            RedirectStandardOutput = true,
        })!;
        var webApiBase = $"http://127.0.0.1:{_webApi.StandardOutput.ReadLine()}";

        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Secrets:SteamWebApiKey"] = "test-key",
            ["SteamWebApi:BaseUrl"] = webApiBase,
        }).Build();
        var services = new ServiceCollection()
            .AddLogging()
            .AddSingleton<IConfiguration>(configuration)
            .AddSingleton<SecureSecretProvider>()
            .AddSingleton<IDatabaseContextRunner, DatabaseContextRunner>()
            .AddScoped<ProfileImportExportService>()
            .AddScoped<ServerImportExportService>()
            .AddScoped<ServerDiscoveryService>()
            .AddScoped<ValidationService>()
            .AddScoped<SecurityService>()
            .AddSingleton<SchemaUpgrader>()
            .AddSingleton<IDatabaseInitializationService, DatabaseInitializationService>()
            .AddScoped<DayZQueryService>()
            .AddSingleton<IDataMixer, DataMixer>()
            .AddSingleton<IConcurrencyLimiter, ConcurrencyLimiter>()
            .AddSingleton<ITransactionManager, TransactionManager>()
            .AddScoped<SettingsService>()
            .AddSingleton<ServerChangeNotifier>()
            .AddScoped<ServerModHashExceptionService>()
            .AddScoped<ServerManagementService>();
        // Pooling=False lets Dispose delete the database file once the provider is gone, since no
        // pooled connection keeps it open.
        services.AddPooledDbContextFactory<WelvarenDbContext>(o => o.UseSqlite($"Data Source={_dbFile};Pooling=False"));
        services.AddHttpClient("steam-api", client => client.BaseAddress = new Uri(configuration["SteamWebApi:BaseUrl"]!));
        Services = services.BuildServiceProvider();
        // Initialization runs synchronously because a constructor cannot await; a false result
        // fails the fixture, and with it every test that uses it.
        Assert.True(Services.GetRequiredService<IDatabaseInitializationService>().InitializeAsync().GetAwaiter().GetResult());
    }

    public void Dispose()
    {
        // The provider is disposed before the file is deleted so its database connections are
        // closed first.
        Services.Dispose();
        _webApi.Kill();
        _webApi.Dispose();
        File.Delete(_dbFile);
    }
}
