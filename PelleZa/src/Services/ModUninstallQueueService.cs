/*
 * Runs mod uninstalls one at a time on a background loop, so callers never wait for the removal
 * itself. QueueModForUninstall puts a request into two places: a FIFO queue and a dictionary keyed
 * by Workshop ID. The dictionary is what blocks duplicates and answers status queries.
 * ProcessQueueAsync, started from the constructor, dequeues requests, drops those marked
 * cancelled, and hands the rest to ModSynchronizationService.UninstallModAsync behind a one-slot
 * semaphore. Every status change is pushed through StatusChanged, and a request leaves the
 * dictionary only when the loop discards it or its processing finishes. Dispose stops the loop by
 * cancelling the shared token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using PelleZa.Data.DTOs;
using PelleZa.Services.Steam;

namespace PelleZa.Services;

/// <summary>
/// Backend service that processes mod uninstall requests sequentially to prevent race conditions
/// </summary>
public class ModUninstallQueueService : IDisposable
{
    #region Events

    /// <summary>
    /// Event raised when uninstall status changes
    /// </summary>
    public event EventHandler<ModUninstallStatusChangedEventArgs>? StatusChanged;

    #endregion

    #region Constructor and Fields

    private readonly ILogger<ModUninstallQueueService> _logger;
    private readonly ModSynchronizationService _modSyncService;
    /// <summary>
    /// Requests waiting for the loop, in arrival order; a cancelled request stays here until the
    /// loop dequeues and discards it.
    /// </summary>
    private readonly ConcurrentQueue<ModUninstallRequest> _uninstallQueue;
    /// <summary>
    /// Every request that is queued, cancelled but not yet dequeued, or being processed, keyed by
    /// Workshop ID; an entry here is what makes QueueModForUninstall refuse a second request for
    /// the same mod.
    /// </summary>
    private readonly ConcurrentDictionary<long, ModUninstallRequest> _activeRequests;
    private readonly SemaphoreSlim _processingSemaphore; // Allow 1 uninstall at a time to prevent race conditions
    /// <summary>
    /// One token shared by the loop, the per-request tasks and the uninstall call, so cancelling it
    /// in Dispose reaches all of them.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource;
    /// <summary>
    /// Kept so Dispose can wait for the loop to end.
    /// </summary>
    private readonly Task _processingTask;
    private bool _disposed;

    // Configuration constants
    private const int MaxConcurrentUninstalls = 1; // Sequential processing for stability

    #endregion

    /// <summary>
    /// Initializes the ModUninstallQueueService
    /// </summary>
    /// <param name="logger">Logger instance</param>
    /// <param name="modSyncService">Mod synchronization service for handling workshop operations</param>
    public ModUninstallQueueService(
        ILogger<ModUninstallQueueService> logger,
        ModSynchronizationService modSyncService)
    {
        // Both dependencies are checked before any state is built, so a null argument throws
        // before the background loop is started.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _modSyncService = modSyncService ?? throw new ArgumentNullException(nameof(modSyncService));

        _uninstallQueue = new ConcurrentQueue<ModUninstallRequest>();
        _activeRequests = new ConcurrentDictionary<long, ModUninstallRequest>();
        // Initial and maximum count both equal MaxConcurrentUninstalls (1), so at most one request
        // is inside ProcessUninstallRequestAsync at any time.
        _processingSemaphore = new SemaphoreSlim(MaxConcurrentUninstalls, MaxConcurrentUninstalls);
        _cancellationTokenSource = new CancellationTokenSource();

        // Start background processing
        _processingTask = Task.Run(ProcessQueueAsync, _cancellationTokenSource.Token);

        _logger.LogInformation("ModUninstallQueueService initialized with max {MaxConcurrent} concurrent operations", MaxConcurrentUninstalls);
    }

    #region Public Methods

    /// <summary>
    /// Queues a mod for uninstall. This method returns immediately without blocking.
    /// </summary>
    /// <param name="mod">The mod to uninstall</param>
    /// <param name="reason">Reason for uninstall queuing</param>
    /// <returns>True if queued successfully, false if already queued/processing</returns>
    public bool QueueModForUninstall(ModDisplayDto mod, string? reason = null)
    {
        // Checked before anything else, so a disposed service throws ObjectDisposedException even
        // when given a null mod.
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(ModUninstallQueueService));
        }

        if (mod == null)
        {
            throw new ArgumentNullException(nameof(mod));
        }

        // Check if mod is already queued or being processed
        if (_activeRequests.ContainsKey(mod.WorkshopId))
        {
            // Duplicate case: a Workshop ID still in the dictionary is refused and false is
            // returned without raising StatusChanged. This includes a request that was cancelled
            // but not yet dequeued by the loop.
            _logger.LogWarning("Mod {ModName} (ID: {WorkshopId}) is already queued or being uninstalled",
                mod.DisplayName, mod.WorkshopId);
            return false;
        }

        // Copies the display fields out of the DTO into a new request, so later changes to the
        // DTO's properties do not alter the queued request.
        var request = new ModUninstallRequest
        {
            WorkshopId = mod.WorkshopId,
            ModName = mod.DisplayName,
            SteamName = mod.SteamName,
            InstallationPath = mod.InstallationPath,
            Reason = reason,
            QueuedAt = DateTime.UtcNow,
            Status = ModUninstallStatus.Queued
        };

        // Add to tracking and queue
        // TryAdd adds the entry that GetModStatus, CancelModUninstall and the
        // duplicate check above all read, before the loop can see the request.
        if (!_activeRequests.TryAdd(mod.WorkshopId, request))
        {
            _logger.LogWarning("Mod {ModName} (ID: {WorkshopId}) is already queued or being uninstalled",
                mod.DisplayName, mod.WorkshopId);
            return false;
        }
        _uninstallQueue.Enqueue(request);

        _logger.LogInformation("Queued mod {ModName} (ID: {WorkshopId}) for uninstall. Queue size: {QueueSize}",
            mod.DisplayName, mod.WorkshopId, _uninstallQueue.Count);

        // Notify subscribers
        StatusChanged?.Invoke(this, new ModUninstallStatusChangedEventArgs(request));

        return true;
    }

    /// <summary>
    /// Gets the current status of a mod uninstall request
    /// </summary>
    /// <param name="workshopId">Workshop ID to check</param>
    /// <returns>Current status or null if not found</returns>
    public ModUninstallStatus? GetModStatus(long workshopId)
    {
        // Returns null both for an ID that was never queued and for one whose request has
        // finished, because finished requests are removed from the dictionary.
        if (_activeRequests.TryGetValue(workshopId, out var request))
        {
            return request.Status;
        }
        return null;
    }

    /// <summary>
    /// Gets all active uninstall requests
    /// </summary>
    /// <returns>Collection of active requests</returns>
    public IEnumerable<ModUninstallRequest> GetActiveRequests()
    {
        // ToList copies the values at this moment, so callers can enumerate while the loop adds or
        // removes entries; the request objects in the list are the shared ones and keep changing
        // status.
        return _activeRequests.Values.ToList(); // Create snapshot to avoid modification issues
    }

    /// <summary>
    /// Gets the current queue size
    /// </summary>
    /// <returns>Number of pending uninstall requests</returns>
    public int GetQueueSize() => _uninstallQueue.Count;

    /// <summary>
    /// Checks if there are any active operations
    /// </summary>
    /// <returns>True if operations are pending or active</returns>
    public bool HasActiveOperations() => _uninstallQueue.Count > 0 || _activeRequests.Count > 0;

    /// <summary>
    /// Checks if currently processing operations
    /// </summary>
    /// <returns>True if currently processing operations</returns>
    public bool IsProcessing() => _activeRequests.Count > 0;

    /// <summary>
    /// Gets the number of operations currently being processed
    /// </summary>
    /// <returns>Number of active operations</returns>
    public int GetActiveOperationCount() => _activeRequests.Count;

    /// <summary>
    /// Cancels a pending uninstall request
    /// </summary>
    /// <param name="workshopId">Workshop ID to cancel</param>
    /// <returns>True if cancelled, false if not found or already processing</returns>
    public bool CancelModUninstall(long workshopId)
    {
        // Only a request still in the Queued state can be cancelled. It is only marked here; it
        // is removed from the dictionary when the loop reaches it, so GetModStatus reports
        // Cancelled until then.
        if (_activeRequests.TryGetValue(workshopId, out var request))
        {
            if (TryMarkCancelled(request))
            {
                request.CompletedAt = DateTime.UtcNow;

                _logger.LogInformation("Cancelled uninstall for mod {ModName} (ID: {WorkshopId})",
                    request.ModName, request.WorkshopId);

                StatusChanged?.Invoke(this, new ModUninstallStatusChangedEventArgs(request));
                return true;
            }

            // Reached for Processing, Deleting or already Cancelled requests, so cancelling the
            // same mod twice returns false the second time.
            _logger.LogWarning("Cannot cancel mod {ModName} (ID: {WorkshopId}) - status is {Status}",
                request.ModName, request.WorkshopId, request.Status);
        }
        return false;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Moves a request from Queued to Cancelled under the request's lock
    /// </summary>
    private static bool TryMarkCancelled(ModUninstallRequest request)
    {
        lock (request)
        {
            if (request.Status != ModUninstallStatus.Queued) return false;
            request.Status = ModUninstallStatus.Cancelled;
            return true;
        }
    }

    /// <summary>
    /// Background task that processes the uninstall queue
    /// </summary>
    private async Task ProcessQueueAsync()
    {
        _logger.LogInformation("Started processing mod uninstall queue");

        try
        {
            // Polling loop that runs until Dispose cancels the token; each pass either dispatches
            // one request or sleeps 100 ms.
            while (!_cancellationTokenSource.Token.IsCancellationRequested)
            {
                if (_uninstallQueue.TryDequeue(out var request))
                {
                    // Skip requests that were cancelled while waiting in the queue
                    if (request.Status == ModUninstallStatus.Cancelled)
                    {
                        // A cancelled request is dropped here rather than in CancelModUninstall,
                        // and removing it frees its Workshop ID for a new request.
                        _activeRequests.TryRemove(request.WorkshopId, out _);
                        continue;
                    }

                    // Wait for available processing slot
                    await _processingSemaphore.WaitAsync(_cancellationTokenSource.Token);

                    // Process in background task - this prevents blocking the queue processing loop
                    _ = Task.Run(async () =>
                    {
                        // The request runs on a separate task while the loop goes back to dequeue.
                        // The next request then waits at WaitAsync until the finally below
                        // releases the slot, which keeps uninstalls strictly one after another.
                        try
                        {
                            await ProcessUninstallRequestAsync(request);
                        }
                        finally
                        {
                            // Released even when ProcessUninstallRequestAsync throws; without it
                            // the loop would wait at WaitAsync forever.
                            _processingSemaphore.Release();
                        }
                    }, _cancellationTokenSource.Token);
                }
                else
                {
                    // No items to process, small delay to prevent CPU spinning
                    await Task.Delay(100, _cancellationTokenSource.Token);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Expected path on Dispose: cancelling the token makes WaitAsync or Task.Delay throw,
            // which ends the loop.
            _logger.LogInformation("Mod uninstall queue processing cancelled");
        }
        catch (Exception ex)
        {
            // Any other exception also ends the loop for good, and requests queued after that are
            // not processed.
            _logger.LogError(ex, "Error processing mod uninstall queue");
        }
    }

    /// <summary>
    /// Processes a single uninstall request
    /// </summary>
    /// <param name="request">The uninstall request to process</param>
    private async Task ProcessUninstallRequestAsync(ModUninstallRequest request)
    {
        // First 8 hex digits of a GUID in N format (32 digits, no hyphens), used only to tie this
        // request's log lines together.
        var methodId = Guid.NewGuid().ToString("N")[..8];
        _logger.LogInformation("QUEUE_PROCESS [{MethodId}] Starting uninstall for {ModName} (ID: {WorkshopId})",
            methodId, request.ModName, request.WorkshopId);

        try
        {
            // Update status to processing, unless cancelled while waiting for the slot
            lock (request)
            {
                if (request.Status == ModUninstallStatus.Cancelled)
                {
                    return;
                }
                request.Status = ModUninstallStatus.Processing;
            }
            request.StartedAt = DateTime.UtcNow;
            // Processing and Deleting are raised back to back with no work between them. Handlers
            // run on this task's thread-pool thread, not on the thread that queued the request.
            StatusChanged?.Invoke(this, new ModUninstallStatusChangedEventArgs(request));

            request.Status = ModUninstallStatus.Deleting;
            StatusChanged?.Invoke(this, new ModUninstallStatusChangedEventArgs(request));

            // Delegate to ModSynchronizationService which handles uninstall
            await _modSyncService.UninstallModAsync(request.WorkshopId, _cancellationTokenSource.Token);

            // Reached only when UninstallModAsync returns without throwing.
            request.Status = ModUninstallStatus.Completed;
            request.CompletedAt = DateTime.UtcNow;
            request.Success = true;

            _logger.LogInformation("QUEUE_PROCESS [{MethodId}] Successfully uninstalled {ModName} (ID: {WorkshopId})",
                methodId, request.ModName, request.WorkshopId);

            StatusChanged?.Invoke(this, new ModUninstallStatusChangedEventArgs(request));
        }
        catch (ModOwnedByAnotherAccountException ownedEx)
        {
            // Caught before the general handler. The request still ends as Failed, but
            // OwnedByAnotherAccount lets subscribers tell this case apart from an error.
            request.Status = ModUninstallStatus.Failed;
            request.CompletedAt = DateTime.UtcNow;
            request.Success = false;
            request.OwnedByAnotherAccount = true;
            request.ErrorMessage = ownedEx.Message;

            _logger.LogWarning(
                "QUEUE_PROCESS [{MethodId}] {ModName} (ID: {WorkshopId}) belongs to another Steam account; left untouched.",
                methodId, request.ModName, request.WorkshopId);

            StatusChanged?.Invoke(this, new ModUninstallStatusChangedEventArgs(request));
        }
        catch (Exception ex)
        {
            // Also covers an OperationCanceledException from UninstallModAsync when Dispose
            // cancels during an uninstall; that case is recorded as Failed with the exception's
            // message.
            request.Status = ModUninstallStatus.Failed;
            request.CompletedAt = DateTime.UtcNow;
            request.Success = false;
            request.ErrorMessage = ex.Message;

            _logger.LogError(ex, "QUEUE_PROCESS [{MethodId}] Failed to uninstall {ModName} (ID: {WorkshopId}): {Error}",
                methodId, request.ModName, request.WorkshopId, ex.Message);

            StatusChanged?.Invoke(this, new ModUninstallStatusChangedEventArgs(request));
        }
        finally
        {
            // Always cleanup, regardless of success or failure
            _activeRequests.TryRemove(request.WorkshopId, out _);
            // Removing the entry in finally, on every outcome, is what lets the same Workshop ID
            // be queued again after success or failure.
            _logger.LogDebug("Removed completed request for mod {ModName} (ID: {WorkshopId})", request.ModName, request.WorkshopId);
        }
    }

    #endregion

    #region IDisposable

    /// <summary>
    /// Disposes the service and cleans up resources
    /// </summary>
    public void Dispose()
    {
        // A second Dispose returns at once.
        if (_disposed) return;

        _logger.LogInformation("Disposing ModUninstallQueueService");

        // Cancelling first lets the loop leave its wait or delay, so the Wait below normally
        // returns before the timeout.
        _cancellationTokenSource.Cancel();

        try
        {
            // Waits at most five seconds; the bool result of Wait is not checked, so disposal
            // continues whether or not the loop has ended by then.
            _processingTask.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException ex) when (ex.InnerException is OperationCanceledException)
        {
            // Expected when cancellation is requested
        }

        // Disposed only after the wait, since the loop uses both the token and the semaphore.
        _cancellationTokenSource.Dispose();
        _processingSemaphore.Dispose();

        // Set only after cleanup; QueueModForUninstall checks it to throw ObjectDisposedException.
        _disposed = true;

        _logger.LogInformation("ModUninstallQueueService disposed");
    }

    #endregion
}

/// <summary>
/// Represents an uninstall queue request for a mod
/// </summary>
public class ModUninstallRequest
{
    /// <summary>
    /// Workshop ID of the mod to uninstall
    /// </summary>
    public long WorkshopId { get; set; }

    /// <summary>
    /// Mod name for display purposes
    /// </summary>
    public string ModName { get; set; } = string.Empty;

    /// <summary>
    /// Steam workshop name
    /// </summary>
    public string SteamName { get; set; } = string.Empty;

    /// <summary>
    /// Local installation path
    /// </summary>
    public string InstallationPath { get; set; } = string.Empty;

    /// <summary>
    /// Reason for uninstall (optional)
    /// </summary>
    public string? Reason { get; set; }

    /// <summary>
    /// Current status of the uninstall request
    /// </summary>
    public ModUninstallStatus Status { get; set; }

    /// <summary>
    /// Time when the request was queued
    /// </summary>
    public DateTime QueuedAt { get; set; }

    /// <summary>
    /// Time when processing started (if started)
    /// </summary>
    public DateTime? StartedAt { get; set; }

    /// <summary>
    /// Time when processing completed (if completed)
    /// </summary>
    public DateTime? CompletedAt { get; set; }

    /// <summary>
    /// Whether the uninstall was successful
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Error message if uninstall failed
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// True when the mod belongs to another Steam account, so it was left untouched
    /// </summary>
    public bool OwnedByAnotherAccount { get; set; }
}

/// <summary>
/// Event args for uninstall status changes
/// </summary>
public class ModUninstallStatusChangedEventArgs : EventArgs
{
    /// <summary>
    /// The live request object, not a copy, so a handler that reads it later can see a newer status
    /// than the one that raised the event.
    /// </summary>
    public ModUninstallRequest Request { get; }

    public ModUninstallStatusChangedEventArgs(ModUninstallRequest request)
    {
        // A null request throws, so handlers can rely on Request being set.
        Request = request ?? throw new ArgumentNullException(nameof(request));
    }
}
