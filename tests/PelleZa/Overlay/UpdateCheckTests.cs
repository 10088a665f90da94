/*
 * Runs the update checker end to end against a local Python version server that reads a temporary
 * release list. Without a channel token only 1.0.0 is visible and no update is reported. After the
 * beta token is added, 1.1.0 on the beta track is found as newer. Downloading it then lays out an
 * app-1.1.0 folder beside a copied updater executable. The constructor starts the server and reads
 * its port from its first line of output, and Dispose kills it and deletes the list, so each test
 * gets its own server. The services are registered by hand over a SQLite file in the fresh data
 * folder.
 */
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PelleZa.Data;
using PelleZa.Database;
using PelleZa.Services;
using PelleZa.Shared.Application.Security;
using Xunit;

namespace Tests.PelleZa.Overlay;

/// <summary>
/// The update check against the stand-in version server (stubs/version-server) with its own
/// release list, on the services as AddPelleZa registers them (that file is not in the build yet).
/// The running build is 1.0.0 (PelleZa.csproj sets no version).
/// </summary>
[Collection(nameof(LocalAppData))]
public sealed class UpdateCheckTests : IDisposable
{
    private readonly string _releases = Path.GetTempFileName();
    private readonly Process _server;
    private readonly string _baseUrl;

    public UpdateCheckTests()
    {
        File.WriteAllText(_releases, """
            [{ "version": "1.0.0", "track": "release" },
             { "version": "1.1.0", "track": "beta", "token": "beta-7f3a" }]
            """);
        // The script gets the release list path as its argument, and the ReadLine below blocks
        // until it prints its first line, which is taken as the port.
        _server = Process.Start(new ProcessStartInfo("python3")
        {
            ArgumentList = { Path.Combine(global::Tests.QuasaNex.VersionServer.Stubs, "version-server", "version_server.py"), _releases },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        _baseUrl = "http://127.0.0.1:" + _server.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
        _server.Kill();
        _server.Dispose();
        File.Delete(_releases);
    }

    [Fact]
    public async Task Update_check_finds_the_newer_release_of_a_channel_token_and_none_when_current_and_applies_it()
    {
        var appData = LocalAppData.UseFresh();
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["UpdateCheck:ApiBaseUrl"] = _baseUrl })
            .Build();
        var services = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(config);
        services.AddHttpClient();
        services.AddPooledDbContextFactory<WelvarenDbContext>(o => o.UseSqlite($"Data Source={Path.Combine(appData, "welvaren.db")}"));
        services.AddSingleton<IDatabaseContextRunner, DatabaseContextRunner>();
        services.AddScoped<SettingsService>();
        services.AddSingleton<ClientInstallIdProvider>();
        services.AddSingleton<ChannelConfigService>();
        services.AddSingleton<UpdateCheckerService>();
        await using var sp = services.BuildServiceProvider();
        // The folder must exist before SQLite can create the database file in it, and
        // EnsureCreatedAsync then builds the schema the settings service reads.
        Directory.CreateDirectory(appData);
        await using (var db = await sp.GetRequiredService<IDbContextFactory<WelvarenDbContext>>().CreateDbContextAsync())
            await db.Database.EnsureCreatedAsync();
        var checker = sp.GetRequiredService<UpdateCheckerService>();

        Assert.False(await checker.CheckForUpdateAsync());
        Assert.Equal("1.0.0", Assert.Single(checker.ChannelVersions).Version);

        // This is the token that the release list attaches to 1.1.0, so the next check also sees
        // the beta track.
        sp.GetRequiredService<ChannelConfigService>().AddChannelToken("beta-7f3a");
        Assert.True(await checker.CheckForUpdateAsync());
        Assert.Equal("1.1.0", checker.LatestVersionInfo!.Version);
        Assert.Equal("Beta", checker.ChannelVersions.Single(c => c.IsNewerThanCurrent).TrackDisplay);

        // About's "Update now": Update.exe lays out the new build (the test host is not PelleZa.exe, so nothing is started).
        string install = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelleZa");
        Directory.CreateDirectory(install);
        File.Copy(Path.Combine(global::Tests.QuasaNex.VersionServer.Stubs, "update-exe", "Update.exe"), Path.Combine(install, "Update.exe"));
        await checker.DownloadAndScheduleUpdateAsync();
        Assert.True(Directory.Exists(Path.Combine(install, "app-1.1.0")));
    }
}
