/*
 * Tests ModFixDialogViewModel in prepareOnly mode with two fakes. FakeDownloader records each
 * workshop id it is asked for and fails the ids given to its constructor. FakeAvailability returns
 * a fixed result as the server check after the fix. Session passes null for dependencies these
 * paths do not touch, and Pending returns one mod to download, one to update and one available
 * from a backup.
 */
using Microsoft.Extensions.Logging.Abstractions;
using PelleZa.Data.DTOs;
using PelleZa.Data.Entities;
using PelleZa.Services;
using PelleZa.Shared.Application.Errors;
using PelleZa.Shared.Application.Results;
using PelleZa.ViewModels;
using Xunit;

namespace Tests.PelleZa.Dialogs;

public class ModFixDialogViewModelTests
{
    /// <summary>
    /// The ids passed to the constructor are the ones whose download fails.
    /// </summary>
    private sealed class FakeDownloader(params ulong[] failing) : ISteamWorkshopDownloader
    {
        public List<ulong> Downloaded { get; } = [];

        public Task<WorkshopDownloadResult> DownloadOrUpdateAsync(ulong workshopId, string itemName, string? installPath = null, CancellationToken cancellationToken = default, IProgress<DownloadStatus>? progress = null)
        {
            Downloaded.Add(workshopId);
            // A failing id gives Success false with the message "timed out"; any other id
            // succeeds.
            var ok = !failing.Contains(workshopId);
            return Task.FromResult(new WorkshopDownloadResult { WorkshopId = workshopId, ItemName = itemName, Success = ok, ErrorMessage = ok ? null : "timed out" });
        }

        public DownloadStatus GetDownloadStatus(ulong workshopId) => new() { WorkshopId = workshopId };
        public IReadOnlyDictionary<ulong, DownloadStatus> GetAllActiveDownloads() => new Dictionary<ulong, DownloadStatus>();
    }

    private sealed class FakeAvailability(ModAvailabilityResult after) : IModAvailabilityService
    {
        /// <summary>
        /// Ignores the server and always returns success with the result given at construction.
        /// </summary>
        public Task<Result<ModAvailabilityResult, ModError>> CheckModAvailabilityAsync(Server server, CancellationToken cancellationToken = default)
            => Task.FromResult(Result.Success<ModAvailabilityResult, ModError>(after));
    }

    private static ModAvailabilityResult Pending() => new()
    {
        ModsToDownload = [new ModAvailabilityInfo { WorkshopId = 11, ModName = "CF", Status = ModAvailabilityStatus.NeedsDownload }],
        ModsToUpdate = [new ModAvailabilityInfo { WorkshopId = 22, ModName = "Trader", Status = ModAvailabilityStatus.NeedsUpdate }],
        ModsFromBackups = [new ModAvailabilityInfo { WorkshopId = 33, ModName = "Old", Status = ModAvailabilityStatus.AvailableFromBackup }]
    };

    private static ModFixDialogViewModel Session(FakeDownloader downloader, ModAvailabilityResult afterFix) =>
        new(NullLogger<ModFixDialogViewModel>.Instance, new FakeAvailability(afterFix), downloader, null!, null!,
            new Server { Id = 1, Name = "Test" }, null!, null!, null, prepareOnly: true);

    [Fact]
    public void Lists_the_mods_to_download_and_update_with_their_sizes_and_checks_the_space()
    {
        var vm = Session(new FakeDownloader(), new ModAvailabilityResult { AreModsAvailable = true });
        // The mod sizes below total 1,000 + 2,000 = 3,000, which is more than the 2,500 passed
        // here, so HasEnoughSpace is false.
        vm.SetDiskSpaceInfo(3_000, 2_500);
        vm.InitializeWithFileSizes(Pending(), new Dictionary<ulong, long> { [11] = 1_000, [22] = 2_000 });

        // Mod 33, which is available from a backup, is not among the mods to fix.
        Assert.Equal(new ulong[] { 11, 22 }, vm.Mods.Select(m => m.WorkshopId));
        Assert.Equal(3_000, vm.TotalDownloadSize);
        Assert.False(vm.HasEnoughSpace);
        Assert.Equal(ModFixSessionState.Prompt, vm.State);

        // With null as the second value, HasEnoughSpace becomes true.
        vm.SetDiskSpaceInfo(3_000, null);
        Assert.True(vm.HasEnoughSpace);
    }

    [Fact]
    public async Task Fix_downloads_each_mod_then_is_ready_when_the_server_check_passes()
    {
        var downloader = new FakeDownloader();
        var vm = Session(downloader, new ModAvailabilityResult { AreModsAvailable = true });
        var closed = false;
        vm.Closed += (_, _) => closed = true;
        // With an empty size map, the fix still runs.
        vm.InitializeWithFileSizes(Pending(), new Dictionary<ulong, long>());

        await vm.StartFixAsync();

        // Downloads run in list order, and the backup mod is never downloaded.
        Assert.Equal(new ulong[] { 11, 22 }, downloader.Downloaded);
        Assert.Equal(ModFixSessionState.Ready, vm.State);
        Assert.Equal(2, vm.CompletedMods);
        // Closed is raised once the session reaches Ready.
        Assert.True(closed);
    }

    [Fact]
    public async Task Fix_ends_in_error_when_a_download_fails_or_mods_still_need_work()
    {
        var failing = Session(new FakeDownloader(22), new ModAvailabilityResult { AreModsAvailable = true });
        failing.InitializeWithFileSizes(Pending(), new Dictionary<ulong, long>());
        await failing.StartFixAsync();
        Assert.Equal(ModFixSessionState.Error, failing.State);
        // The error message names the failed mod, followed by the downloader's message.
        Assert.Contains("Trader: timed out", failing.ErrorMessage);

        // The check after the fix still reports Pending, whose single ModsToDownload entry gives
        // the "1 need downloading" text.
        var stillOld = Session(new FakeDownloader(), Pending());
        stillOld.InitializeWithFileSizes(Pending(), new Dictionary<ulong, long>());
        await stillOld.StartFixAsync();
        Assert.Equal(ModFixSessionState.Error, stillOld.State);
        Assert.Contains("1 need downloading", stillOld.ErrorMessage);
    }
}
