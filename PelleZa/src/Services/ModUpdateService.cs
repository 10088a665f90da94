/*
 * Installs and updates Steam Workshop mods, one at a time or in batches, and turns lower-level
 * download reports into ModUpdateProgress, BatchUpdateProgress or BatchDownloadProgress.
 * Single-mod work goes through IWorkshopService, except that UpdateModAsync prefers the optional
 * ISteamWorkshopDownloader when one was injected. The batch methods run their items one after
 * another. Each item gets its own Progress adapter, which copies the item's latest report into a
 * shared batch object and reports that object again. Single-mod methods turn exceptions into a
 * false result plus an Error report, and the batch methods count a false result as a failure and
 * keep going. IsSteamApiAvailableAsync checks reachability through the helper under Wine and
 * through the process list otherwise.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using PelleZa.Data.DTOs;
using PelleZa.Services.Contracts;
using PelleZa.Services.Steam;
using PelleZa.Shared;
using Microsoft.Extensions.Logging;

namespace PelleZa.Services;

/// <summary>
/// Service implementation for handling mod updates via Steam Workshop
/// </summary>
public sealed class ModUpdateService : IModUpdateService
{
    private readonly IWorkshopService _steam;
    /// <summary>
    /// Optional; when set, UpdateModAsync uses it instead of the subscribe-and-download path
    /// through _steam.
    /// </summary>
    private readonly ISteamWorkshopDownloader? _downloader;
    private readonly ILogger<ModUpdateService> _logger;
    /// <summary>
    /// Optional; used only by IsSteamApiAvailableAsync under Wine, where its absence means Steam is
    /// reported unreachable.
    /// </summary>
    private readonly SteamHelperClient? _helper;

    /// <summary>
    /// Initializes a new instance of the ModUpdateService
    /// </summary>
    /// <param name="steam">Steam service instance</param>
    /// <param name="logger">Logger instance</param>
    public ModUpdateService(IWorkshopService steam, ILogger<ModUpdateService> logger, ISteamWorkshopDownloader? downloader = null, SteamHelperClient? helper = null)
    {
        // Dependencies are stored as given, without null checks.
        _steam = steam;
        _logger = logger;
        _downloader = downloader;
        _helper = helper;
    }

    /// <summary>
    /// Downloads a batch of workshop items sequentially, reporting aggregate and per-item
    /// progress.
    /// </summary>
    public async Task<List<WorkshopDownloadResult>> DownloadWorkshopBatchAsync(
        IReadOnlyList<(ulong workshopId, string name)> items,
        IProgress<BatchDownloadProgress>? overallProgress = null,
        IProgress<WorkshopDownloadProgress>? perItemProgress = null,
        CancellationToken cancellationToken = default)
    {
        // Capacity is preset to the item count, since exactly one result is added per item unless
        // cancellation stops the loop early.
        var results = new List<WorkshopDownloadResult>(items.Count);
        // One progress object is changed and reported over and over, so receivers get the same
        // reference each time and can see its fields change after a report.
        var batch = new BatchDownloadProgress
        {
            TotalItems = items.Count,
            Status = "Starting workshop downloads…",
            CurrentItem = string.Empty
        };
        overallProgress?.Report(batch);

        var completed = 0;
        foreach (var (workshopId, name) in items)
        {
            // Cancellation is checked only between items. It throws OperationCanceledException, so
            // the caller does not get the results gathered so far.
            cancellationToken.ThrowIfCancellationRequested();

            batch.CurrentItem = name;
            batch.Status = $"Downloading {name} ({workshopId})…";
            overallProgress?.Report(batch);

            // A fresh adapter per item forwards each raw report to perItemProgress and stores it
            // as CurrentItemProgress before reporting the batch again. Progress<T> runs this
            // callback on the synchronization context captured here, so under a UI context these
            // updates can arrive after later lines have run.
            var perProgress = new Progress<WorkshopDownloadProgress>(p =>
            {
                perItemProgress?.Report(p);
                batch.CurrentItemProgress = p;
                overallProgress?.Report(batch);
            });

            // A result with Success false is recorded and the loop moves on; an exception from
            // this call is not caught here and ends the whole batch.
            var itemResult = await _steam.DownloadWorkshopItemAsync(
                workshopId, name, perProgress, cancellationToken);

            results.Add(itemResult);
            completed++;
            // CompletedItems counts every finished item, failed ones included. For example, 3
            // items where the second fails still end at CompletedItems 3.
            batch.CompletedItems = completed;
            batch.Status = itemResult.Success
                ? $"Installed {name}"
                : $"Failed {name}: {itemResult.ErrorMessage}";
            batch.UpdateProgressPercentage();
            overallProgress?.Report(batch);
        }

        batch.IsComplete = true;
        // TrueForAll on an empty list returns true, so an empty batch is reported as all
        // installed.
        batch.IsSuccess = results.TrueForAll(r => r.Success);
        batch.Status = batch.IsSuccess
            ? "All workshop items installed."
            : "Some items failed.";
        overallProgress?.Report(batch);

        return results;
    }

    /// <summary>
    /// Updates a single mod by subscribing and downloading from Steam workshop
    /// </summary>
    /// <param name="workshopId">Steam workshop ID</param>
    /// <param name="steamName">Steam workshop display name</param>
    /// <param name="installationPath">Local installation path</param>
    /// <param name="progress">Progress reporting callback</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task that returns true if update was successful</returns>
    public async Task<bool> UpdateModAsync(
        long workshopId,
        string steamName,
        string installationPath,
        IProgress<ModUpdateProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (_downloader != null)
            {
                // Downloader path: the downloader's own status reports are mapped, and the
                // subscription check and _steam download below are skipped.
                progress?.Report(new ModUpdateProgress { Phase = "Updating", Status = $"Updating {steamName}...", Percentage = 0, IsComplete = false, IsSuccess = false });
                var dlProgress = new Progress<DownloadStatus>(ds =>
                {
                    // Maps downloader states onto the phase names used elsewhere in this class.
                    // NotStarted through StartingDownload all show as Preparing, any unlisted
                    // state falls back to Updating, and a null StatusMessage falls back to the
                    // state's name.
                    progress?.Report(new ModUpdateProgress
                    {
                        Phase = ds.State switch
                        {
                            DownloadState.NotStarted or
                            DownloadState.CreatingBackup or
                            DownloadState.CheckingSubscription or
                            DownloadState.StartingDownload => "Preparing",
                            DownloadState.Downloading => "Downloading",
                            DownloadState.Completed => "Complete",
                            DownloadState.Failed => "Error",
                            _ => "Updating"
                        },
                        Status = ds.StatusMessage ?? ds.State.ToString(),
                        Percentage = ds.ProgressPercentage,
                        BytesDownloaded = ds.DownloadedBytes,
                        TotalBytes = ds.TotalBytes,
                        BytesPerSecond = ds.BytesPerSecond,
                        IsComplete = ds.IsComplete,
                        IsSuccess = ds.IsSuccess
                    });
                });
                var result = await _downloader.DownloadOrUpdateAsync((ulong)workshopId, steamName, installationPath, cancellationToken, dlProgress);
                // The final report always shows 100 percent, even on failure; IsSuccess carries
                // the outcome.
                progress?.Report(new ModUpdateProgress { Phase = "Complete", Status = result.Success ? $"Updated {steamName}" : $"Failed to update {steamName}: {result.ErrorMessage}", Percentage = 100, IsComplete = true, IsSuccess = result.Success });
                return result.Success;
            }

            progress?.Report(new ModUpdateProgress
            {
                Phase = "Updating",
                Status = $"Updating {steamName}...",
                Percentage = 0,
                IsComplete = false,
                IsSuccess = false
            });

            // Check if already subscribed
            bool isSubscribed = await _steam.IsWorkshopItemSubscribedAsync((ulong)workshopId);

            // Subscribes only when not yet subscribed, unlike InstallModAsync, which always
            // subscribes. Neither subscription call receives the cancellation token.
            if (!isSubscribed)
            {
                // Subscribe first
                await _steam.SubscribeToWorkshopItemAsync((ulong)workshopId);
            }

            // Create progress adapter
            var downloadProgress = new Progress<WorkshopDownloadProgress>(wp =>
            {
                // Casting the percentage to int drops the fraction, so for example 42.9 is
                // reported as 42.
                progress?.Report(new ModUpdateProgress
                {
                    Phase = "Downloading",
                    Status = wp.Status,
                    Percentage = (int)wp.ProgressPercentage,
                    BytesDownloaded = (long)wp.DownloadedBytes,
                    TotalBytes = (long)wp.TotalBytes,
                    BytesPerSecond = wp.BytesPerSecond,
                    IsComplete = wp.IsComplete,
                    IsSuccess = wp.IsSuccess
                });
            });

            // Download the item using the service's download method
            var downloadResult = await _steam.DownloadWorkshopItemAsync((ulong)workshopId, steamName, downloadProgress, cancellationToken);

            progress?.Report(new ModUpdateProgress
            {
                Phase = "Complete",
                Status = downloadResult.Success ? $"Updated {steamName}" : $"Failed to update {steamName}: {downloadResult.ErrorMessage}",
                Percentage = 100,
                IsComplete = true,
                IsSuccess = downloadResult.Success
            });

            return downloadResult.Success;
        }
        catch (Exception ex)
        {
            // Every exception ends here, including OperationCanceledException from a cancelled
            // token, so cancellation yields false rather than a thrown exception.
            _logger.LogError(ex, "Error updating mod {SteamName}: {Message}", steamName, ex.Message);
            // The Error report sets IsComplete with Percentage 0, which tells it apart from the
            // 100 percent Complete report.
            progress?.Report(new ModUpdateProgress
            {
                Phase = "Error",
                Status = $"Error updating {steamName}: {ex.Message}",
                Percentage = 0,
                IsComplete = true,
                IsSuccess = false
            });
            return false;
        }
    }

    /// <summary>
    /// Installs a new mod by subscribing and downloading from Steam workshop
    /// </summary>
    /// <param name="workshopId">Steam workshop ID</param>
    /// <param name="steamName">Steam workshop display name</param>
    /// <param name="installationPath">Local installation path</param>
    /// <param name="progress">Progress reporting callback</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task that returns true if installation was successful</returns>
    public async Task<bool> InstallModAsync(
        long workshopId,
        string steamName,
        string installationPath,
        IProgress<ModUpdateProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            progress?.Report(new ModUpdateProgress
            {
                Phase = "Installing",
                Status = $"Installing {steamName}...",
                Percentage = 0,
                IsComplete = false,
                IsSuccess = false
            });

            // Subscribe to the workshop item
            await _steam.SubscribeToWorkshopItemAsync((ulong)workshopId);

            // Create progress adapter
            var downloadProgress = new Progress<WorkshopDownloadProgress>(wp =>
            {
                // Same mapping as in the fallback path of UpdateModAsync: every raw download
                // report becomes a Downloading-phase ModUpdateProgress.
                progress?.Report(new ModUpdateProgress
                {
                    Phase = "Downloading",
                    Status = wp.Status,
                    Percentage = (int)wp.ProgressPercentage,
                    BytesDownloaded = (long)wp.DownloadedBytes,
                    TotalBytes = (long)wp.TotalBytes,
                    BytesPerSecond = wp.BytesPerSecond,
                    IsComplete = wp.IsComplete,
                    IsSuccess = wp.IsSuccess
                });
            });

            // Download the item using the service's download method
            var result = await _steam.DownloadWorkshopItemAsync((ulong)workshopId, steamName, downloadProgress, cancellationToken);

            // Install differs from the fallback update path only in this report's wording and in
            // subscribing without checking first.
            progress?.Report(new ModUpdateProgress
            {
                Phase = "Complete",
                Status = result.Success ? $"Installed {steamName}" : $"Failed to install {steamName}: {result.ErrorMessage}",
                Percentage = 100,
                IsComplete = true,
                IsSuccess = result.Success
            });

            return result.Success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error installing mod {SteamName}: {Message}", steamName, ex.Message);
            progress?.Report(new ModUpdateProgress
            {
                Phase = "Error",
                Status = $"Error installing {steamName}: {ex.Message}",
                Percentage = 0,
                IsComplete = true,
                IsSuccess = false
            });
            return false;
        }
    }

    /// <summary>
    /// Processes multiple mod updates in batch
    /// </summary>
    /// <param name="requests">List of mod update requests</param>
    /// <param name="progress">Progress reporting callback</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task that returns true if all operations were successful</returns>
    /// <exception cref="ArgumentNullException">Thrown when requests list is null</exception>
    public async Task<bool> UpdateMultipleModsAsync(
        List<ModUpdateRequest> requests,
        IProgress<BatchUpdateProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // A null list throws. An empty list skips the loop and ends with IsComplete and IsSuccess
        // both true.
        ArgumentNullException.ThrowIfNull(requests);

        // Completed counts successful mods only. With 3 requests where the second fails, the batch
        // ends at Completed 2 of Total 3 with IsSuccess false.
        var batchProgress = new BatchUpdateProgress
        {
            Total = requests.Count,
            Completed = 0,
            IsComplete = false,
            IsSuccess = false
        };

        progress?.Report(batchProgress);

        bool overallSuccess = true;

        foreach (var request in requests)
        {
            // Checked before each mod. A cancel during a mod makes UpdateModAsync return false,
            // and the next pass then stops the batch with this message.
            if (cancellationToken.IsCancellationRequested)
            {
                batchProgress.IsComplete = true;
                batchProgress.IsSuccess = false;
                batchProgress.ErrorMessage = "Batch update cancelled";
                progress?.Report(batchProgress);
                return false;
            }

            batchProgress.CurrentMod = request.SteamName;
            progress?.Report(batchProgress);

            // Each mod's reports are stored in CurrentProgress and the whole batch object is
            // reported again, so the batch receiver also sees per-mod detail.
            var modProgress = new Progress<ModUpdateProgress>(modProg =>
            {
                batchProgress.CurrentProgress = modProg;
                progress?.Report(batchProgress);
            });

            var success = await UpdateModAsync(
                request.WorkshopId,
                request.SteamName,
                request.InstallationPath,
                modProgress,
                cancellationToken);

            if (success)
            {
                batchProgress.Completed++;
            }
            else
            {
                // A failure does not stop the batch; the remaining mods are still attempted.
                overallSuccess = false;
            }

            progress?.Report(batchProgress);
        }

        batchProgress.IsComplete = true;
        batchProgress.IsSuccess = overallSuccess;
        progress?.Report(batchProgress);

        return overallSuccess;
    }

    /// <summary>
    /// Processes mixed operations that can include both installs and updates
    /// </summary>
    /// <param name="operations">List of mod operations to perform</param>
    /// <param name="progress">Progress reporting callback</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task that returns true if all operations were successful</returns>
    /// <exception cref="ArgumentNullException">Thrown when operations list is null</exception>
    public async Task<bool> ProcessMixedOperationsAsync(
        List<ModOperation> operations,
        IProgress<BatchUpdateProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(operations);

        var batchProgress = new BatchUpdateProgress
        {
            Total = operations.Count,
            Completed = 0,
            IsComplete = false,
            IsSuccess = false
        };

        progress?.Report(batchProgress);

        bool overallSuccess = true;

        foreach (var operation in operations)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                batchProgress.IsComplete = true;
                batchProgress.IsSuccess = false;
                // Same cancel rule as UpdateMultipleModsAsync: checked only between operations,
                // ending with IsComplete set and a false result.
                batchProgress.ErrorMessage = "Mixed operations cancelled";
                progress?.Report(batchProgress);
                return false;
            }

            batchProgress.CurrentMod = operation.SteamName;
            progress?.Report(batchProgress);

            var modProgress = new Progress<ModUpdateProgress>(modProg =>
            {
                batchProgress.CurrentProgress = modProg;
                progress?.Report(batchProgress);
            });

            // Picks the single-mod method by operation type; any other type value counts as a
            // failure without calling Steam.
            bool success = operation.Type switch
            {
                ModOperationType.Install => await InstallModAsync(
                    operation.WorkshopId,
                    operation.SteamName,
                    operation.InstallationPath,
                    modProgress,
                    cancellationToken),

                ModOperationType.Update => await UpdateModAsync(
                    operation.WorkshopId,
                    operation.SteamName,
                    operation.InstallationPath,
                    modProgress,
                    cancellationToken),

                _ => false
            };

            if (success)
            {
                batchProgress.Completed++;
            }
            else
            {
                overallSuccess = false;
            }

            progress?.Report(batchProgress);
        }

        batchProgress.IsComplete = true;
        batchProgress.IsSuccess = overallSuccess;
        progress?.Report(batchProgress);

        return overallSuccess;
    }

    /// <summary>
    /// Checks if Steam API is available and the client is running
    /// </summary>
    public async Task<bool> IsSteamApiAvailableAsync()
    {
        try
        {
            // Under Wine, Steam is reached through the helper.
            if (WineHost.IsWine)
            {
                // Under Wine the helper is the only route to Steam, so without one the answer is
                // false.
                if (_helper == null)
                {
                    _logger.LogWarning("The Steam helper is not available, so Steam cannot be reached on Linux");
                    return false;
                }

                // If we are already connected there is nothing more to do.
                if (_helper.IsConnected)
                {
                    // An existing helper connection counts as proof that Steam is reachable, with
                    // no further check.
                    return true;
                }

                // Ask the helper whether Steam is running before waiting for the connection.
                var running = await _helper.IsSteamRunningAsync().ConfigureAwait(false);
                // Anything other than true is treated as Steam not running.
                if (running != true)
                {
                    _logger.LogWarning("Steam is not running (reported by the helper)");
                    return false;
                }

                // Steam is running but the helper is not yet connected, so the result of
                // EnsureRunningAsync becomes the answer.
                return await _helper.EnsureRunningAsync().ConfigureAwait(false);
            }

            // Outside Wine a process named Steam must exist; after that the answer is whether the
            // Workshop service reports itself initialized.
            var steamProcesses = Process.GetProcessesByName("Steam");
            foreach (var steamProcess in steamProcesses)
            {
                steamProcess.Dispose();
            }
            if (steamProcesses.Length == 0)
            {
                _logger.LogWarning("Steam is not running");
                return false;
            }

            return _steam.IsInitialized;
        }
        catch (Exception ex)
        {
            // Failures in the process query or the helper calls are logged and reported as
            // unavailable rather than thrown.
            _logger.LogError(ex, "Error checking Steam API availability: {Message}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Gets mod information from Steam Workshop
    /// </summary>
    /// <param name="workshopId">Workshop item ID</param>
    /// <returns>Steam mod information</returns>
    public Task<SteamModInfo> GetModInfoAsync(long workshopId)
    {
        // On success the continuation passes the same SteamModInfo through. If the inner task
        // faults, t.Result throws an AggregateException inside the continuation, so the returned
        // task faults with that wrapped exception.
        return _steam.GetWorkshopItemInfoAsync((ulong)workshopId)
            .ContinueWith(t => t.Result);
    }
}
