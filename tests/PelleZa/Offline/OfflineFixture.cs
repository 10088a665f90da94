/*
 * Sets up a throwaway installation: a temp folder with its own SQLite file, and the database,
 * Steam and profiles modules registered as the program registers them. The connection string comes
 * from in-memory configuration. The constructor builds the provider and initializes the database
 * synchronously. It then opens one scope, from which Get and Db resolve everything, so scoped
 * services are shared within a test. Dispose ends the scope, then the provider, clears SQLite
 * pools and deletes the folder.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PelleZa.Data;
using PelleZa.Database;
using PelleZa.Services;
using PelleZa.Shared.Application.DependencyInjection;
using Xunit;

namespace Tests.PelleZa.Offline;

/// <summary>
/// A temp folder with its own database, and the services of the offline, identity and
/// maintenance panels from the program's own modules (database, Steam, profiles).
/// </summary>
public sealed class OfflineMachine : IDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "welvaren-offline-" + Guid.NewGuid().ToString("N"));
    private readonly ServiceProvider _root;
    private readonly IServiceScope _scope;

    public OfflineMachine()
    {
        Directory.CreateDirectory(Root);
        // The only configuration key set is the connection string, pointing the database module at
        // welvaren.db inside Root.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Database:connectionString"] = $"Data Source={Path.Combine(Root, "welvaren.db")}",
        }).Build();
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddDatabaseModule(configuration).AddSteamModule(configuration).AddProfilesModule();
        _root = services.BuildServiceProvider();
        // A constructor cannot await, so initialization is waited on with GetResult. The assertion
        // stops the test if the schema cannot be created.
        Assert.True(_root.GetRequiredService<IDatabaseInitializationService>().InitializeAsync().GetAwaiter().GetResult());
        _scope = _root.CreateScope();
    }

    public T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Work passed here runs through the program's context runner, so tests can add rows or read
    /// tables directly. The result is whatever the delegate returns.
    /// </summary>
    public Task<T> Db<T>(Func<WelvarenDbContext, Task<T>> work) => Get<IDatabaseContextRunner>().ExecuteAsync(work);

    /// <summary>
    /// The order matters: the scope and provider release their services before the pools are
    /// cleared. An IOException on delete is swallowed so cleanup never fails a passing test.
    /// </summary>
    public void Dispose()
    {
        _scope.Dispose();
        _root.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
