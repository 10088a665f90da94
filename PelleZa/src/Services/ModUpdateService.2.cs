/*
 * Installs, updates and batch-downloads workshop mods, turning each step into progress reports for
 * the caller. Single-mod update uses the optional downloader when one was injected; otherwise it
 * goes through the workshop service, subscribing first if needed. Batch methods work through their
 * items one at a time, awaiting each before starting the next. Each batch reports one shared
 * progress object, which is changed and reported again as every item advances. The single update
 * and install methods turn any exception into a false result plus an "Error" report, while the
 * batch download lets exceptions escape to its caller.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PelleZa.Data.DTOs;
using PelleZa.Services.Contracts;

namespace PelleZa.Services;

/// <summary>
/// Service for managing mod updates, installations, and repairs
/// Handles the complete lifecycle of mod management operations
/// </summary>
public sealed class ModUpdateService : IModUpdateService
{
    private readonly IWorkshopService _steam;
    /// <summary>
    /// Optional; when null, UpdateModAsync skips the downloader branch and takes the
    /// subscribe-then-download path through _steam.
    /// </summary>
    private readonly ISteamWorkshopDownloader? _downloader;
    private readonly ILogger<ModUpdateService> _logger;

    /// <summary>
    /// Arguments are stored without null checks, so a null steam service or logger only fails
    /// later, at first use.
    /// </summary>
    public ModUpdateService(
        IWorkshopService steam, 
        ILogger<ModUpdateService> logger,
        ISteamWorkshopDownloader? downloader = null)
    {
        _steam = steam;
        _logger = logger;
        _downloader = downloader;
    }

    public async Task<List<WorkshopDownloadResult>> DownloadWorkshopBatchAsync(
        IReadOnlyList<(ulong workshopId, string name)> items,
        IProgress<BatchDownloadProgress>? overallProgress = null,
        IProgress<WorkshopDownloadProgress>? perItemProgress = null,
        CancellationToken cancellationToken = default)
    {
        // One result is added per item, in input order, so results[i] belongs to items[i] when the
        // method returns normally.
        var results = new List<WorkshopDownloadResult>(items.Count);
        var batch = new BatchDownloadProgress
        {
            TotalItems = items.Count,
            Status = "Starting workshop downloads…",
            CurrentItem = string.Empty
        };
        // Sent before the loop, so a listener sees TotalItems even for an empty list.
        overallProgress?.Report(batch);

        int completed = 0;
        // Items run strictly in sequence; an item's download only starts after the previous await
        // has finished.
        foreach (var (workshopId, name) in items)
        {
            // Cancellation throws OperationCanceledException between items, and the results
            // gathered so far are not returned.
            cancellationToken.ThrowIfCancellationRequested();

            batch.CurrentItem = name;
            batch.Status = $"Downloading {name} ({workshopId})…";
            overallProgress?.Report(batch);

            var itemProgress = new WorkshopDownloadProgress
            {
                WorkshopId = workshopId,
                ItemName = name,
                Phase = "Preparing",
                Status = "Queued…"
            };

            // Progress<T> posts its callback through the SynchronizationContext captured here, so
            // batch.CurrentItemProgress may be set after the loop has already moved on to later
            // fields. The same batch instance is reported every time, so a listener that keeps the
            // reference sees those later changes.
            var progressSink = new Progress<WorkshopDownloadProgress>(p =>
            {
                perItemProgress?.Report(p);

                // Update batch with latest item progress
                batch.CurrentItemProgress = p;
                overallProgress?.Report(batch);
            });

            // There is no try/catch around this call, so any exception from the download ends the
            // whole batch and goes to the caller.
            var result = await _steam.DownloadWorkshopItemAsync(workshopId, name, progressSink, cancellationToken);
            results.Add(result);

            // Counts every finished item, whether it failed or not: with three items where the
            // first fails, CompletedItems is 1 after the first pass.
            completed++;
            batch.CompletedItems = completed;
            // A failed item only changes the status text. The loop still goes on to the remaining
            // items.
            batch.Status = result.Success ? $"Installed {name}" : $"Failed {name}: {result.ErrorMessage}";
            batch.UpdateProgressPercentage();
            overallProgress?.Report(batch);
        }

        batch.IsComplete = true;
        // TrueForAll returns true for an empty list, so a batch with no items reports IsSuccess
        // and "All workshop items installed."
        batch.IsSuccess = results.TrueForAll(r => r.Success);
        batch.Status = batch.IsSuccess ? "All workshop items installed." : "Some items failed.";
        overallProgress?.Report(batch);
        return results;
    }

    /// <summary>
    /// Update an existing mod
    /// </summary>
    /// <param name="workshopId">Steam Workshop ID</param>
    /// <param name="steamName">Steam name of the mod</param>
    /// <param name="installationPath">Current installation path</param>
    /// <param name="progress">Progress reporter</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if update successful</returns>
    public async Task<bool> UpdateModAsync(long workshopId, string steamName, string installationPath, 
        IProgress<ModUpdateProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // The catch below also handles OperationCanceledException, so a cancelled update returns
        // false instead of throwing.
        try
        {
            // PRIORITIZE: Use SteamWorkshopDownloader for reliable WorkshopID updates (no scanning dependency)
            if (_downloader != null)
            {
                progress?.Report(new ModUpdateProgress
                {
                    Phase = "Updating",
                    Status = $"Updating {steamName}...",
                    Percentage = 0,
                    IsComplete = false,
                    IsSuccess = false
                });

                // Translates downloader states into the shared phase names. The four preparation
                // states all show as "Preparing", and any state not listed falls back to
                // "Updating".
                var enhancedProgress = new Progress<DownloadStatus>(ds =>
                {
                    // Map enhanced downloader state to existing progress phases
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

                // The long id is cast to ulong because the downloader and workshop APIs take
                // unsigned ids.
                var downloadResult = await _downloader.DownloadOrUpdateAsync(
                    (ulong)workshopId, 
                    steamName, 
                    installationPath, 
                    cancellationToken, 
                    enhancedProgress);

                // Final success/failure report
                progress?.Report(new ModUpdateProgress
                {
                    Phase = "Complete",
                    Status = downloadResult.Success ? $"Updated {steamName}" : $"Failed to update {steamName}: {downloadResult.ErrorMessage}",
                    Percentage = 100,
                    IsComplete = true,
                    IsSuccess = downloadResult.Success
                });

                // The downloader branch returns here, so the subscription check below only runs
                // when no downloader is present.
                return downloadResult.Success;
            }

            // FALLBACK: Use original Steam API method if enhanced service unavailable
            // Start the update process
            progress?.Report(new ModUpdateProgress
            {
                Phase = "Updating",
                Status = $"Updating {steamName}...",
                Percentage = 0,
                IsComplete = false,
                IsSuccess = false
            });

            // Check if mod is subscribed
            var isSubscribed = await _steam.IsWorkshopItemSubscribedAsync((ulong)workshopId);
            // Subscribes only when not already subscribed. InstallModAsync subscribes without this
            // check.
            if (!isSubscribed)
            {
                // If not subscribed, subscribe first
                await _steam.SubscribeToWorkshopItemAsync((ulong)workshopId);
            }

            // Use standard download (Steam will update if already downloaded)
            var downloadProgress = new Progress<WorkshopDownloadProgress>(wp =>
            {
                // The casts truncate rather than round: a percentage of 99.9 is reported as 99.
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

            // The same download call InstallModAsync uses. The final report that follows always
            // carries Percentage 100, even when the download failed.
            var result = await _steam.DownloadWorkshopItemAsync((ulong)workshopId, steamName, downloadProgress, cancellationToken);

            // Final success/failure report
            progress?.Report(new ModUpdateProgress
            {
                Phase = "Complete",
                Status = result.Success ? $"Updated {steamName}" : $"Failed to update {steamName}: {result.ErrorMessage}",
                Percentage = 100,
                IsComplete = true,
                IsSuccess = result.Success
            });

            return result.Success;
        }
        catch (Exception ex)
        {
            // Catches any failure from either branch, including subscription errors and
            // cancellation.
            _logger.LogError(ex, "Error updating mod {SteamName}: {Message}", steamName, ex.Message);
            
            // The error report sets IsComplete true with Percentage 0, so a listener can tell a
            // finished failure from a finished success by IsSuccess.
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
    /// Install a new mod through the workshop service
    /// </summary>
    /// <param name="workshopId">Steam Workshop ID</param>
    /// <param name="steamName">Steam name of the mod</param>
    /// <param name="installationPath">Target installation path</param>
    /// <param name="progress">Progress reporter</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if installation successful</returns>
    public async Task<bool> InstallModAsync(long workshopId, string steamName, string installationPath,
        IProgress<ModUpdateProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Unlike UpdateModAsync, this never uses _downloader; installs always go subscribe, then
        // download, through _steam.
        try
        {
            // Start the installation process
            progress?.Report(new ModUpdateProgress
            {
                Phase = "Installing",
                Status = $"Installing {steamName}...",
                Percentage = 0,
                IsComplete = false,
                IsSuccess = false
            });

            // Subscribe to the mod first
            await _steam.SubscribeToWorkshopItemAsync((ulong)workshopId);

            // Download the mod content
            var downloadProgress = new Progress<WorkshopDownloadProgress>(wp =>
            {
                // Same mapping as the update fallback, except that all download progress is
                // labelled "Downloading".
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

            // The result decides both the final report text and the returned value.
            var result = await _steam.DownloadWorkshopItemAsync((ulong)workshopId, steamName, downloadProgress, cancellationToken);

            // Final success/failure report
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
            // Every exception is logged and turned into false, so callers never see an exception
            // from this method.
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
    /// Update multiple mods in batch
    /// </summary>
    /// <param name="requests">List of mod update requests</param>
    /// <param name="progress">Progress reporter</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Operation status</returns>
    public async Task<bool> UpdateMultipleModsAsync(List<ModUpdateRequest> requests, 
        IProgress<BatchUpdateProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Throws before any progress report when requests is null.
        ArgumentNullException.ThrowIfNull(requests);

        // Completed counts only successful mods here, unlike CompletedItems in
        // DownloadWorkshopBatchAsync: with three requests where one fails, Completed ends at 2 out
        // of a Total of 3.
        var batchProgress = new BatchUpdateProgress { Total = requests.Count, Completed = 0, IsComplete = false, IsSuccess = false };
        progress?.Report(batchProgress);

        var overallSuccess = true;

        foreach (var request in requests)
        {
            // Cancellation is only checked between mods. A mod that is in progress receives the
            // token, and UpdateModAsync turns its cancellation into false, so that mod counts as
            // failed and the next pass exits here with "Batch update cancelled".
            if (cancellationToken.IsCancellationRequested)
            {
                batchProgress.IsComplete = true;
                batchProgress.IsSuccess = false;
                batchProgress.ErrorMessage = "Batch update cancelled";
                progress?.Report(batchProgress);
                return false;
            }

            // Set before the mod starts, so listeners know which mod the following per-mod reports
            // belong to.
            batchProgress.CurrentMod = request.SteamName;
            progress?.Report(batchProgress);

            // Create individual progress reporter
            var modProgress = new Progress<ModUpdateProgress>(modProg =>
            {
                batchProgress.CurrentProgress = modProg;
                progress?.Report(batchProgress);
            });

            // Awaited inside the loop, so updates never overlap.
            var success = await UpdateModAsync(request.WorkshopId, request.SteamName, request.InstallationPath, 
                modProgress, cancellationToken);

            if (success)
            {
                batchProgress.Completed++;
            }
            else
            {
                // A failure does not stop the loop. The remaining mods are still attempted, and
                // only the final result reflects the failure.
                overallSuccess = false;
            }

            progress?.Report(batchProgress);
        }

        // Final status
        batchProgress.IsComplete = true;
        // True only if no mod failed and cancellation never interrupted the loop.
        batchProgress.IsSuccess = overallSuccess;
        progress?.Report(batchProgress);
        
        return overallSuccess;
    }

    /// <summary>
    /// Process mixed update, install, and repair operations
    /// </summary>
    /// <param name="operations">List of mod operations</param>
    /// <param name="progress">Progress reporter</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Operation status</returns>
    public async Task<bool> ProcessMixedOperationsAsync(List<ModOperation> operations,
        IProgress<BatchUpdateProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Same null rule as UpdateMultipleModsAsync.
        ArgumentNullException.ThrowIfNull(operations);

        // Total counts every operation, including types that will be rejected below.
        var batchProgress = new BatchUpdateProgress { Total = operations.Count, Completed = 0, IsComplete = false, IsSuccess = false };
        progress?.Report(batchProgress);

        var overallSuccess = true;

        foreach (var operation in operations)
        {
            // Same between-items cancellation rule as UpdateMultipleModsAsync, with its own
            // message.
            if (cancellationToken.IsCancellationRequested)
            {
                batchProgress.IsComplete = true;
                batchProgress.IsSuccess = false;
                batchProgress.ErrorMessage = "Mixed operations cancelled";
                progress?.Report(batchProgress);
                return false;
            }

            batchProgress.CurrentMod = operation.SteamName;
            progress?.Report(batchProgress);

            // Create individual progress reporter
            var modProgress = new Progress<ModUpdateProgress>(modProg =>
            {
                batchProgress.CurrentProgress = modProg;
                progress?.Report(batchProgress);
            });

            // Only Install and Update are dispatched. Any other type gives false without calling
            // anything, and it is counted as a failure.
            var success = operation.Type switch
            {
                ModOperationType.Install => await InstallModAsync(operation.WorkshopId, operation.SteamName, operation.InstallationPath, 
                    modProgress, cancellationToken),
                ModOperationType.Update => await UpdateModAsync(operation.WorkshopId, operation.SteamName, operation.InstallationPath, 
                    modProgress, cancellationToken),
                _ => false
            };

            // Same counting rule as the update batch: Completed goes up only on success.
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

        // Final status
        batchProgress.IsComplete = true;
        batchProgress.IsSuccess = overallSuccess;
        progress?.Report(batchProgress);
        
        return overallSuccess;
    }

    /// <summary>
    /// Check if Steam API is available
    /// </summary>
    /// <returns>True if Steam is available and initialized</returns>
    public Task<bool> IsSteamApiAvailableAsync()
    {
        // Any exception, such as from process enumeration, is logged and reported as false, so
        // this method never faults.
        try
        {
            // Check if Steam is actually running
            var steamProcesses = System.Diagnostics.Process.GetProcessesByName("Steam");
            // Each Process object is disposed right away. Afterwards only the array length is
            // used, which is still valid.
            foreach (var steamProcess in steamProcesses)
            {
                steamProcess.Dispose();
            }
            // With no process named "Steam", the method returns false without asking _steam
            // whether it is initialized.
            if (steamProcesses.Length == 0)
            {
                _logger.LogWarning("Steam is not running");
                return Task.FromResult(false);
            }

            // Check if Steam is initialized using the IWorkshopService
            return Task.FromResult(_steam.IsInitialized);
        }
        catch (Exception ex)
        {
            // Errors are logged and turned into a completed false task rather than a faulted one.
            _logger.LogError(ex, "Error checking Steam API availability: {Message}", ex.Message);
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Get detailed information about a mod
    /// </summary>
    /// <param name="workshopId">Steam Workshop ID</param>
    /// <returns>Steam mod information</returns>
    public Task<SteamModInfo> GetModInfoAsync(long workshopId)
    {
        // ContinueWith reads t.Result. If the info task faults, the returned task faults with an
        // AggregateException that wraps the original error, instead of the original exception
        // itself.
        return _steam.GetWorkshopItemInfoAsync((ulong)workshopId).ContinueWith(t => t.Result);
    }
}
