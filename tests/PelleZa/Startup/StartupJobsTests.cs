/*
 * Builds the program's service container without its WPF-bound registrations, over a fresh
 * local-app-data folder, and drives the start-up and file or link jobs through it. The constructor
 * registers the modules, initialises the database and opens one scope. Get resolves from that
 * scope, and ServerAsync reads a server row back through the context runner. Each fact walks one
 * job from end to end: resolving the registered services, importing server and offline-profile
 * exports, writing themes and translations, storing channel tokens, refusing malformed files, and
 * cancelling background tasks. Dispose tears down the scope, then the root, then the pooled SQLite
 * connections.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PelleZa.Data.Entities;
using PelleZa.Data.Models;
using PelleZa.Database;
using PelleZa.Services;
using PelleZa.Services.Contracts;
using PelleZa.Services.Localization;
using PelleZa.Services.UI;
using PelleZa.Services.Zmb;
using PelleZa.Shared.Application.DependencyInjection;
using Tests.PelleZa.Overlay;
using Xunit;

namespace Tests.PelleZa.Startup;

/// <summary>
/// The jobs App hands to services at start-up and when a .zmb file or zmb:// link arrives, with
/// the services from the program's own DI modules over a fresh local-app-data folder, taken
/// through the same parse and import calls App makes. App itself is WPF and not created.
/// </summary>
[Collection(nameof(LocalAppData))]
public sealed class StartupJobsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each fact, so every test gets the folder UseFresh returns.
    /// The shared LocalAppData collection keeps tests that also use it from running at the same
    /// time.
    /// </summary>
    private readonly string _appData = LocalAppData.UseFresh();
    /// <summary>
    /// Kept as a field because the first fact walks its descriptors to find which service types to
    /// resolve.
    /// </summary>
    private readonly ServiceCollection _services = new();
    private readonly ServiceProvider _root;
    private readonly IServiceScope _scope;

    public StartupJobsTests()
    {
        // An empty configuration, so every key the modules and LocalizationService read from it is
        // absent.
        var configuration = new ConfigurationBuilder().Build();
        _services.AddSingleton<IConfiguration>(configuration);
        // AddPelleZa less the parts that cannot run without WPF (absent here): AddCoreServices
        // scans the whole assembly for validators, loading every window type, and AddUiModule
        // registers MainWindow. Their other registrations are repeated as they stand there.
        _services.AddLogging();
        // Points backups into the fresh folder so they stay with the rest of the test's files.
        _services.AddSingleton(new BackupSettings { BackupDirectory = Path.Combine(_appData, "Backups") });
        _services.AddSingleton<IBackgroundTaskCoordinator, BackgroundTaskCoordinator>();
        _services.AddSingleton<IConcurrencyLimiter, ConcurrencyLimiter>();
        _services
            .AddLoggingModule(configuration)
            .AddSchedulerModule()
            .AddDatabaseModule(configuration)
            .AddSteamModule(configuration)
            .AddDayZModule(configuration)
            .AddWorkshopModule()
            .AddProfilesModule();
        // AddUiModule's services that need no WPF.
        _services.AddSingleton<ILocalizationService>(sp => new LocalizationService(
            sp.GetRequiredService<ILogger<LocalizationService>>(), sp.GetRequiredService<IConfiguration>(), sp.GetService<IDatabaseContextRunner>(), null));
        _services.AddSingleton<ILocaleService, LocaleService>();
        _services.AddSingleton<ITranslationService, TranslationService>();
        _services.AddSingleton<ITranslationValidationService, TranslationValidationService>();
        _services.AddSingleton<ITranslationImportExportService, TranslationImportExportService>();
        _services.AddSingleton<ILanguageInfoService, LanguageInfoService>();
        _services.AddSingleton<ITranslationAvailabilityService, TranslationAvailabilityService>();
        _services.AddSingleton<IThemeImportExportService, ThemeImportExportService>();
        _services.AddSingleton<IThemeCompletenessService, ThemeCompletenessService>();
        _services.AddSingleton<ITranslationCompletenessService, TranslationCompletenessService>();
        _services.AddSingleton<DiscordRichPresenceService>();
        _services.AddSingleton<ChannelConfigService>();
        _services.AddSingleton<UpdateCheckerService>();
        _services.AddSingleton<FileAssociationService>();
        _services.AddSingleton<UrlProtocolHandlerService>();
        _root = _services.BuildServiceProvider();
        // Constructors cannot await, so initialisation is blocked on here. A false result fails
        // the test before any fact touches the database.
        Assert.True(_root.GetRequiredService<IDatabaseInitializationService>().InitializeAsync().GetAwaiter().GetResult());
        // One scope serves the whole test, so a scoped service resolved twice through Get is the
        // same instance, and it lives until Dispose.
        _scope = _root.CreateScope();
    }

    private T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Reads one server row by id through the context runner, without change tracking. SingleAsync
    /// throws if no row or more than one matches. The read delegate picks the fields a test
    /// compares, such as (Name, Password).
    /// </summary>
    private Task<T> ServerAsync<T>(int id, Func<Server, T> read) =>
        Get<IDatabaseContextRunner>().ExecuteAsync(async db => read(await db.Servers.AsNoTracking().SingleAsync(s => s.Id == id)));

    public void Dispose()
    {
        _scope.Dispose();
        _root.Dispose();
        // Closes SQLite connections still sitting in the connection pool, so no handle to this
        // test's database file outlives the test.
        SqliteConnection.ClearAllPools();
    }

    [Fact]
    public void Services_that_touch_no_WPF_type_resolve_from_the_programs_container()
    {
        var failures = new List<string>();
        // Service types come from the descriptors. Open generics are skipped because they cannot
        // be resolved as they stand, and framework registrations are skipped by the namespace
        // test. Distinct drops types registered more than once.
        foreach (var type in _services.Select(d => d.ServiceType)
                     .Where(t => !t.IsGenericTypeDefinition && t.Namespace?.StartsWith("PelleZa") == true).Distinct())
        {
            try
            {
                // A null result makes Assert.NotNull throw, so the catch records it like any other
                // failure. There GetBaseException unwraps to the innermost error, and the pattern
                // binds the missing file's name. Every other exception or file name is added to
                // the list.
                Assert.NotNull(_scope.ServiceProvider.GetService(type));
            }
            catch (Exception ex)
            {
                // WPF does not load here; a service that needs it is the only failure allowed.
                if (ex.GetBaseException() is not FileNotFoundException { FileName: { } file }
                    || !(file.StartsWith("Presentation") || file.StartsWith("WindowsBase")))
                    failures.Add($"{type.Name}: {ex.GetBaseException().Message}");
            }
        }

        // Failures are gathered first, so one run names every service that cannot be built, not
        // just the first.
        Assert.Empty(failures);
    }

    [Fact]
    public async Task A_server_zmb_file_and_a_zmb_link_add_each_server_once()
    {
        // A shared server file: no fileType, so App parses it as an export and imports by its type.
        var exporter = Get<ServerExporter>();
        var file = Path.Combine(_appData, "Night.zmb");
        // Exports a server the way sharing does, with PrepareExportAsync then GenerateJsonAsync,
        // and writes the JSON as a .zmb file in the fresh folder.
        await File.WriteAllTextAsync(file, await exporter.GenerateJsonAsync(await exporter.PrepareExportAsync(new Server
        {
            Name = "Night", IpAddress = "127.0.0.1", GamePort = 2302, QueryPort = 27016, Password = "pw", DayZVersionType = DayZVersionType.Retail,
        })));
        // ParseExportFile splits the text into its declared type, version and data element. The
        // importer is then chosen by the type, which the assert checks is Server.
        var (type, version, data) = Get<ProfileImportExportService>().ParseExportFile(await File.ReadAllTextAsync(file));
        Assert.Equal("Server", type);
        var importer = Get<ServerImporter>();
        var parsed = await importer.ParseImportDataAsync(data, version);
        // The database holds no servers yet, so the first import cannot be a duplicate. The parsed
        // additional data goes into the context for the check.
        Assert.False((await importer.CheckForDuplicatesAsync(parsed.Profile, new ImportContext { AdditionalData = parsed.AdditionalData })).IsDuplicate);
        // UpdateIfExists false keeps this an insert. The returned entity's Id is then used to read
        // the row back and compare name and password.
        var saved = await importer.ImportAsync(parsed, new ImportOptions { UpdateIfExists = false });
        Assert.Equal(("Night", "pw"), await ServerAsync(saved.Id, s => (s.Name, s.Password)));

        // A link to the same address is a duplicate (App offers to launch it); one to another port is added.
        var servers = Get<ServerImportExportService>();
        // Turns a link into the same export JSON a file holds, through CreateServerExportJson, so
        // links and files share one parse, duplicate check and import. A missing version type
        // defaults to Retail and is parsed ignoring case. The password is decoded only when the
        // link carries one. A duplicate returns (true, null) and saves nothing.
        async Task<(bool Duplicate, Server? Saved)> LinkAsync(string url)
        {
            var link = ZmbUrlParser.Parse(url);
            Assert.True(link.Success);
            using var doc = JsonDocument.Parse(servers.CreateServerExportJson(new ServerExportRecord
            {
                IpAddress = link.Host, GamePort = link.GamePort, QueryPort = link.QueryPort,
                Password = link.EncodedPassword is null ? null : servers.DecodePassword(link.EncodedPassword),
                DayZVersionType = Enum.Parse<DayZVersionType>(link.VersionType ?? "Retail", true),
            }));
            // The version is fixed at 1.0 for every link.
            var result = await importer.ParseImportDataAsync(doc.RootElement, "1.0");
            if ((await importer.CheckForDuplicatesAsync(result.Profile, new ImportContext { AdditionalData = result.AdditionalData })).IsDuplicate)
                return (true, null);
            return (false, await importer.ImportAsync(result, new ImportOptions { UpdateIfExists = false }));
        }

        // Same IP and both ports as Night, so the check finds the server already saved from the
        // file.
        Assert.True((await LinkAsync("zmb://server?ip=127.0.0.1&gamePort=2302&queryPort=27016")).Duplicate);
        // Different ports make this a new server. The password goes through EncodePassword, then
        // EscapeDataString, then ZmbUrlParser and DecodePassword, and must come back as s3cret, as
        // the next assert checks.
        var added = await LinkAsync($"zmb://server?ip=127.0.0.1&gamePort=2402&queryPort=27116&password={Uri.EscapeDataString(servers.EncodePassword("s3cret"))}");
        // Saved is non-null here because the call above was not a duplicate.
        Assert.Equal((2402, "s3cret"), await ServerAsync(added.Saved!.Id, s => (s.GamePort, s.Password)));
    }

    [Fact]
    public async Task An_offline_profile_zmb_file_imports_as_the_profile_it_was()
    {
        var profiles = Get<LocalLaunchProfileService>();
        var profile = await profiles.CreateAsync("Solo");
        // Gives the profile one workshop mod, 101, so the import can be checked to restore its mod
        // list.
        await profiles.ReplaceModsAsync(profile.Id, [(101, false, null, null)]);
        var exporter = Get<OfflineProfileExporter>();
        var json = await exporter.GenerateJsonAsync(await exporter.PrepareExportAsync(profile, new OfflineExportOptions()));
        // The original is deleted before importing, so the duplicate check passes and the import
        // has to recreate the profile from the JSON alone.
        await profiles.DeleteAsync(profile.Id);

        var (type, version, data) = Get<ProfileImportExportService>().ParseExportFile(json);
        Assert.Equal("Offline", type);
        var importer = Get<OfflineProfileImporter>();
        var parsed = await importer.ParseImportDataAsync(data, version);
        Assert.False((await importer.CheckForDuplicatesAsync(parsed.Profile!, new ImportContext { AdditionalData = parsed.AdditionalData })).IsDuplicate);
        // The preview's "Import" action.
        var imported = await importer.ImportAsync(parsed, new ImportOptions { UpdateIfExists = false, AddAsNew = false });

        Assert.Equal("Solo", (await profiles.GetByIdAsync(imported.Id))!.Name);
        Assert.Equal([101L], (await profiles.GetModsAsync(imported.Id)).Select(m => m.WorkshopId));
    }

    [Fact]
    public async Task Theme_and_translation_zmb_files_land_where_the_program_reads_them()
    {
        var themes = Get<IThemeImportExportService>();
        // Exports to a unique temp file outside the program's folders, so loading it back yields a
        // theme that is not yet installed.
        var themeFile = await themes.ExportThemeAsync(new Theme { Name = "Ocean", ColorTokens = new() { ["BackgroundBrush"] = "#FF102030" } }, Path.Combine(Path.GetTempPath(), $"ocean-{Guid.NewGuid():N}.zmb"));
        var theme = await themes.LoadThemeAsync(themeFile);
        // ThemeExistsAsync is false because the temp export did not put the theme where the
        // program looks.
        Assert.False(await themes.ThemeExistsAsync(theme!.Name));
        // With no path given, the export writes into the program's themes folder. The asserts
        // below show that this is themes/Ocean.zmb under the fresh folder.
        await themes.ExportThemeAsync(theme, overwriteExisting: true);
        Assert.True(await themes.ThemeExistsAsync("Ocean"));
        Assert.True(File.Exists(Path.Combine(_appData, "themes", "Ocean.zmb")));

        var translations = Get<ITranslationImportExportService>();
        var translationFile = Path.Combine(Path.GetTempPath(), $"fr-{Guid.NewGuid():N}.zmb");
        // A one-key translation for fr-FR is written as a .zmb in the temp folder, then imported
        // back from that file.
        await translations.ExportTranslationAsZmbAsync("fr-FR", null, "1.0.0", "1", new() { ["Tour_Next"] = "Suivant" }, translationFile);
        var result = await translations.ImportTranslationFromZmbAsync(translationFile, true);
        // ErrorMessage becomes the assert's message, so a failed import shows why.
        Assert.True(result.Success, result.ErrorMessage);
        // The imported key is read back through LoadExistingTranslationsAsync for fr-FR, not from
        // the temp file.
        Assert.Equal("Suivant", (await translations.LoadExistingTranslationsAsync("fr-FR"))["Tour_Next"]);
    }

    [Fact]
    public void A_channel_zmb_token_is_kept_once_and_a_malformed_token_is_refused()
    {
        var channels = Get<ChannelConfigService>();
        // The padded token is stored trimmed, so the next call is a duplicate and is not added
        // again. The third token has a space inside and is refused. Reading back gives a leading
        // null entry followed by the one stored token.
        channels.AddChannelToken(" beta.chan-1 ");
        channels.AddChannelToken("beta.chan-1");
        channels.AddChannelToken("not a token");

        // Read back from the channels file by a fresh instance, as the next start does.
        Assert.Equal(new string?[] { null, "beta.chan-1" }, new ChannelConfigService(Microsoft.Extensions.Logging.Abstractions.NullLogger<ChannelConfigService>.Instance).GetChannelTokens());
    }

    [Fact]
    public async Task A_malformed_or_oversized_zmb_is_refused()
    {
        var files = Get<ProfileImportExportService>();
        // Each malformed shape throws InvalidOperationException: truncated JSON, a root that is an
        // array rather than an object, and 100 nested arrays, which are well-formed JSON but
        // refused for their depth.
        Assert.Throws<InvalidOperationException>(() => files.ParseExportFile("{\"type\":\"Server\",\"version\":"));
        Assert.Throws<InvalidOperationException>(() => files.ParseExportFile("[1]"));
        Assert.Throws<InvalidOperationException>(() => files.ParseExportFile(new string('[', 100) + new string(']', 100)));

        var big = Path.Combine(_appData, "big.zmb");
        // The payload is 5 × 1024 × 1024 = 5,242,880 letters plus the wrapper, past the size limit
        // both loaders apply.
        await File.WriteAllTextAsync(big, "{\"fileType\":\"Translation\",\"x\":\"" + new string('a', 5 * 1024 * 1024) + "\"}");
        // The generic loader throws for the oversized file. The translation import below returns a
        // result carrying the error message instead.
        await Assert.ThrowsAsync<InvalidOperationException>(() => files.LoadFromFileAsync(big));
        Assert.Equal("File too large", (await Get<ITranslationImportExportService>().ImportTranslationFromZmbAsync(big)).ErrorMessage);
    }

    [Fact]
    public async Task Cancelling_a_named_background_task_stops_that_task_alone()
    {
        // This coordinator is built outside the container and disposed when the test ends.
        using var coordinator = new BackgroundTaskCoordinator(Microsoft.Extensions.Logging.Abstractions.NullLogger<BackgroundTaskCoordinator>.Instance);
        var started = new TaskCompletionSource();
        var stopped = new TaskCompletionSource();
        // started marks that the delay is running. The finally sets stopped however the delay
        // ends, including by cancellation.
        await coordinator.StartTaskAsync("PeriodicPing", async ct =>
        {
            started.SetResult();
            try { await Task.Delay(Timeout.Infinite, ct); }
            finally { stopped.SetResult(); }
        });
        await coordinator.StartTaskAsync("ImmediatePing", ct => Task.Delay(Timeout.Infinite, ct));
        // Waiting for started makes CancelTask hit a running task, not one that has yet to begin.
        await started.Task;

        coordinator.CancelTask("PeriodicPing");

        // WaitAsync caps the wait at five seconds, so a cancellation that never arrives fails the
        // test instead of hanging it.
        await stopped.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // The other named task is untouched by cancelling PeriodicPing.
        Assert.True(coordinator.IsTaskRunning("ImmediatePing"));
    }

    [Fact]
    public async Task Background_tasks_started_after_CancelAllTasks_still_run()
    {
        using var coordinator = new BackgroundTaskCoordinator(Microsoft.Extensions.Logging.Abstractions.NullLogger<BackgroundTaskCoordinator>.Instance);
        var started = new TaskCompletionSource();
        var stopped = new TaskCompletionSource();
        await coordinator.StartTaskAsync("PeriodicPing", async ct =>
        {
            started.SetResult();
            try { await Task.Delay(Timeout.Infinite, ct); }
            finally { stopped.SetResult(); }
        });
        await started.Task;

        // Cancels everything running, then waits for the first task's finally to show that it
        // stopped.
        coordinator.CancelAllTasks();
        await stopped.Task.WaitAsync(TimeSpan.FromSeconds(5));

        var ran = new TaskCompletionSource();
        // A task started after the cancel-all must still run, so CancelAllTasks leaves the
        // coordinator usable. The five-second wait below fails the test if the task never runs.
        await coordinator.StartTaskAsync("steam-status-refresh", ct =>
        {
            ran.SetResult();
            return Task.CompletedTask;
        });
        await ran.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }
}
