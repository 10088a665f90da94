/*
 * Exercises the settings view model and the activity status bar view model. Each settings test
 * builds its own service provider over a SQLite file in a per-test temp root and initializes it.
 * It then drives group creation, player-name renames, backup size and backup moves through the
 * view model or the backup manager. The status bar tests build a prepare-only mod-fix session
 * whose fake downloader fails workshop id 3 and succeeds for any other id. They check that the bar
 * drops a session that ends Ready but keeps one that ends in Error. Dispose removes the temp root
 * and ignores any failure.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using PelleZa.Data;
using PelleZa.Data.DTOs;
using PelleZa.Data.Entities;
using PelleZa.Data.Models;
using PelleZa.Database;
using PelleZa.Services;
using PelleZa.Shared.Application.Errors;
using PelleZa.Shared.Application.Results;
using PelleZa.ViewModels;
using Xunit;

namespace Tests.PelleZa.Screens;

/// <summary>
/// The view models under the settings tab and the activity status bar. The settings view model
/// runs over a temp SQLite database registered as AddDatabaseModule registers it (see
/// tests/PelleZa/Data); the status bar over a mod-fix session whose downloader and mod check are fakes.
/// </summary>
public sealed class ScreensTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own root, database
    /// and backup folder.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "welvaren-screens-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Errors from deleting, such as a file still held open, are swallowed so cleanup cannot
        // fail a test.
        try { Directory.Delete(_root, true); } catch { }
    }

    private async Task<ServiceProvider> MachineAsync()
    {
        Directory.CreateDirectory(_root);
        var services = new ServiceCollection();
        services.AddLogging();
        // Pooling=False keeps no pooled SQLite connection holding the file open after the provider
        // is disposed, so Dispose can delete the root.
        services.AddPooledDbContextFactory<WelvarenDbContext>(o => o.UseSqlite($"Data Source={Path.Combine(_root, "welvaren.db")};Pooling=False"));
        services.AddSingleton<SchemaUpgrader>();
        services.AddSingleton<IDatabaseInitializationService, DatabaseInitializationService>();
        services.AddSingleton<IDatabaseContextRunner, DatabaseContextRunner>();
        services.AddSingleton(new BackupSettings { BackupDirectory = Path.Combine(_root, "Backups") });
        services.AddScoped<SettingsService>();
        services.AddScoped<SteamAccountService>();
        services.AddScoped<ServerGroupService>();
        services.AddScoped<ServerProfileOverrideService>();
        services.AddScoped<ModBackupManager>();
        services.AddScoped<SettingsViewModel>();
        var sp = services.BuildServiceProvider();
        // Initialization must report success; the group list the first test expects starts from
        // this initialized database.
        Assert.True(await sp.GetRequiredService<IDatabaseInitializationService>().InitializeAsync());
        return sp;
    }

    [Fact]
    public async Task Settings_creates_a_server_group_and_a_player_name_and_lists_them()
    {
        await using var sp = await MachineAsync();
        var vm = sp.GetRequiredService<SettingsViewModel>();

        await vm.LoadServerGroupsAsync();
        // Names are sorted between Default and the trailing "New group..." entry, whose Id of -1
        // marks it as not a stored group.
        Assert.Equal(["Default", "Pine Ridge", "New group..."], vm.ServerGroups.Select(g => g.GroupName));
        Assert.Equal(-1, vm.ServerGroups[^1].Id);

        Assert.False(vm.CreateServerGroupCommand.CanExecute(null));
        // A blank name keeps the command disabled. The padded name is stored trimmed, as the list
        // below shows Night Raid.
        vm.NewServerGroupName = " Night Raid ";
        Assert.True(vm.CreateServerGroupCommand.CanExecute(null));
        await vm.CreateServerGroupAsync();
        Assert.Equal(["Default", "Night Raid", "Pine Ridge", "New group..."], vm.ServerGroups.Select(g => g.GroupName));
        Assert.Equal(string.Empty, vm.NewServerGroupName);

        // A taken name is refused with a reason and adds nothing.
        vm.NewServerGroupName = "Night Raid";
        await vm.CreateServerGroupAsync();
        Assert.NotEmpty(vm.StatusMessage);
        Assert.Equal(4, vm.ServerGroups.Count);

        vm.NewPlayerNameText = "Survivor";
        await vm.CreatePlayerNameAsync();
        var name = Assert.Single(vm.PlayerNames);
        Assert.Same(name, vm.SelectedPlayerName);
        Assert.Equal("Survivor", name.Name);

        // Renames go to the database; one over 24 characters is refused and the list reloads.
        await vm.RenamePlayerNameAsync(name, "Bandit");
        // 25 characters is one over the 24-character limit, so this rename is refused with a
        // status message; the reload then shows that only the earlier rename to Bandit was kept.
        await vm.RenamePlayerNameAsync(vm.PlayerNames[0], new string('x', 25));
        Assert.NotEmpty(vm.StatusMessage);
        await vm.LoadPlayerNamesAsync();
        Assert.Equal("Bandit", Assert.Single(vm.PlayerNames).Name);
    }

    [Fact]
    public async Task Settings_shows_the_size_of_the_mod_backups()
    {
        await using var sp = await MachineAsync();
        var mod = Directory.CreateDirectory(Path.Combine(_root, "mod")).FullName;
        // 1536 zero bytes, which the view model is expected to show as 1536 / 1024 = 1.5 KB.
        await File.WriteAllBytesAsync(Path.Combine(mod, "a.pbo"), new byte[1536]);
        // copyInsteadOfMove leaves the mod folder in place after the backup is made.
        Assert.True((await sp.GetRequiredService<ModBackupManager>().CreateBackupAsync(1, mod, 0xBEEF, copyInsteadOfMove: true)).Success);
        var vm = sp.GetRequiredService<SettingsViewModel>();

        await vm.RefreshBackupSizeAsync();

        Assert.Equal("1.5 KB", vm.BackupSizeText);
    }

    [Fact]
    public async Task Moving_the_backups_to_their_own_folder_written_with_a_trailing_separator_keeps_them()
    {
        await using var sp = await MachineAsync();
        var mod = Directory.CreateDirectory(Path.Combine(_root, "mod")).FullName;
        await File.WriteAllBytesAsync(Path.Combine(mod, "a.pbo"), new byte[16]);
        var backups = sp.GetRequiredService<ModBackupManager>();
        var backup = (await backups.CreateBackupAsync(1, mod, 0xBEEF, copyInsteadOfMove: true)).BackupPath!;
        var root = Path.Combine(_root, "Backups");

        // Source and target name the same folder, the target with a trailing separator; the
        // backup's file must still be there afterwards.
        await backups.MoveBackupsToNewDirectoryAsync(root, root + Path.DirectorySeparatorChar);

        Assert.True(File.Exists(Path.Combine(backup, "a.pbo")));
    }

    private sealed class Downloader : ISteamWorkshopDownloader
    {
        public async Task<WorkshopDownloadResult> DownloadOrUpdateAsync(ulong workshopId, string itemName, string? installPath = null,
            CancellationToken cancellationToken = default, IProgress<DownloadStatus>? progress = null)
        {
            // Yielding makes the fake return only after an await, so the session sees an
            // asynchronous completion.
            await Task.Yield();
            // Only id 3 fails, with the message "no such item"; any other id succeeds.
            return new WorkshopDownloadResult { WorkshopId = workshopId, Success = workshopId != 3, ErrorMessage = "no such item" };
        }

        public DownloadStatus GetDownloadStatus(ulong workshopId) => new() { WorkshopId = workshopId };
        public IReadOnlyDictionary<ulong, DownloadStatus> GetAllActiveDownloads() => new Dictionary<ulong, DownloadStatus>();
    }

    private sealed class Availability : IModAvailabilityService
    {
        public Task<Result<ModAvailabilityResult, ModError>> CheckModAvailabilityAsync(Server server, CancellationToken cancellationToken = default) =>
            Task.FromResult(Result.Success<ModAvailabilityResult, ModError>(new ModAvailabilityResult { AreModsAvailable = true }));
    }

    /// <summary>A prepare-only session (as "Update Mods" starts it): it ends once the mods are ready, without launching.</summary>
    private static ModFixDialogViewModel Session(params ulong[] ids)
    {
        var session = new ModFixDialogViewModel(NullLogger<ModFixDialogViewModel>.Instance, new Availability(), new Downloader(),
            null!, null!, new Server { Name = "Pine Ridge 1" }, null!, null!, null, prepareOnly: true);
        session.SetDiskSpaceInfo(200, 1000);
        // Every id is marked as needing a download and given a size of 100 bytes, so Session(1, 2)
        // totals 2 × 100 = 200 B in the status text.
        session.InitializeWithFileSizes(new ModAvailabilityResult
        {
            ModsToDownload = ids.Select(id => new ModAvailabilityInfo { WorkshopId = id, ModName = $"Mod {id}", Status = ModAvailabilityStatus.NeedsDownload }).ToList()
        }, ids.ToDictionary(id => id, _ => 100L));
        return session;
    }

    [Fact]
    public async Task Status_bar_shows_a_mod_fix_session_until_it_ends()
    {
        var bar = new StatusBarViewModel();
        var session = Session(1, 2);
        bar.ShowSession(session);
        Assert.True(bar.HasSession);
        Assert.Equal("2 mod(s) to download · 200 B", bar.Session!.StatusText);

        // Both downloads succeed, so the session reaches Ready at 100 percent with two mods done,
        // and the bar drops it.
        await session.StartFixAsync();
        Assert.Equal(100, session.ProgressPercentage);
        Assert.Equal(2, session.CompletedMods);
        Assert.Equal(ModFixSessionState.Ready, session.State);
        Assert.False(bar.HasSession);
    }

    [Fact]
    public async Task Status_bar_keeps_a_failed_session_with_its_error()
    {
        var bar = new StatusBarViewModel();
        var session = Session(1, 3);
        bar.ShowSession(session);

        // Id 3 fails, so the session ends in Error with the mod name and the downloader's message
        // in its error, and the bar keeps showing it.
        await session.StartFixAsync();
        Assert.Same(session, bar.Session);
        Assert.Equal(ModFixSessionState.Error, session.State);
        Assert.Contains("Mod 3: no such item", session.ErrorMessage);
    }
}
