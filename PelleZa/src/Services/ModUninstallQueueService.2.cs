using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using PelleZa.Data.DTOs;

namespace PelleZa.Services;

/// <summary>
/// Service that manages a queue for mod uninstall operations
/// Ensures all mod uninstall operations go through the queue for consistency and serialization
/// </summary>
public class ModUninstallQueueService : IDisposable
{
    private readonly ILogger<ModUninstallQueueService> _logger;
    private readonly ModSynchronizationService _modSyncService;
    private readonly ConcurrentQueue<ModUninstallRequest> _uninstallQueue;
    /// <summary>
    /// Keyed by workshop id, this holds a request from the moment it is queued until it is
    /// cancelled and dequeued or finished, so it blocks duplicate queueing of the same mod.
    /// </summary>
    private readonly ConcurrentDictionary<long, ModUninstallRequest> _activeRequests;
    private readonly SemaphoreSlim _processingSemaphore;
    private readonly CancellationTokenSource _cancellationTokenSource;
    private readonly Task _processingTask;
    private bool _disposed;

    /// <summary>
    /// With a count of 1 the semaphore lets only one uninstall run at a time, even though each runs
    /// on its own task.
    /// </summary>
    private const int MaxConcurrentUninstalls = 1; // Serialize all uninstall operations to prevent filesystem race conditions

    /// <summary>
    /// Event raised when a uninstall operation status changes
    /// </summary>
    public event EventHandler<ModUninstallStatusChangedEventArgs>? StatusChanged;

    /// <summary>
    /// Event raised when the queue is empty and all operations are complete
    /// </summary>
    public event EventHandler<ModUninstallQueueCompletedEventArgs>? QueueCompleted;

    public ModUninstallQueueService(
        ILogger<ModUninstallQueueService> logger,
        ModSynchronizationService modSyncService)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _modSyncService = modSyncService ?? throw new ArgumentNullException(nameof(modSyncService));
        
        _uninstallQueue = new ConcurrentQueue<ModUninstallRequest>();
        _activeRequests = new ConcurrentDictionary<long, ModUninstallRequest>();
        // Initial and maximum count of 1 matches MaxConcurrentUninstalls; the loop waits on it
        // before starting each uninstall and the worker releases it in a finally block.
        _processingSemaphore = new SemaphoreSlim(1, 1);
        _cancellationTokenSource = new CancellationTokenSource();
        
        // Start the background processing task
        _processingTask = Task.Run(ProcessQueueAsync, _cancellationTokenSource.Token);
        
        _logger.LogInformation("ModUninstallQueueService initialized with max {MaxConcurrent} concurrent operations", 
            MaxConcurrentUninstalls);
    }

    /// <summary>
    /// Queue a mod for uninstall operation
    /// </summary>
    /// <param name="mod">The mod to uninstall</param>
    /// <param name="reason">Reason for uninstall (e.g., "missing_from_steam")</param>
    /// <returns>True if queued successfully</returns>
    public bool QueueModForUninstall(ModDisplayDto mod, string? reason = null)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(ModUninstallQueueService));
        }

        if (mod == null)
        {
            throw new ArgumentNullException(nameof(mod));
        }

        // Check if this mod is already queued or being processed
        if (_activeRequests.ContainsKey(mod.WorkshopId))
        {
            _logger.LogWarning("Mod {ModName} (ID: {WorkshopId}) is already queued or being uninstalled", 
                mod.DisplayName, mod.WorkshopId);
            return false;
        }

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

        // The dictionary insert comes before Enqueue, so the loop never sees a request whose entry
        // is missing. TryAdd fails if another caller queued the same mod meanwhile.
        if (!_activeRequests.TryAdd(mod.WorkshopId, request))
        {
            _logger.LogWarning("Mod {ModName} (ID: {WorkshopId}) is already queued or being uninstalled", 
                mod.DisplayName, mod.WorkshopId);
            return false;
        }
        _uninstallQueue.Enqueue(request);

        _logger.LogInformation("Queued mod {ModName} (ID: {WorkshopId}) for uninstall. Queue size: {QueueSize}", 
            mod.DisplayName, mod.WorkshopId, _uninstallQueue.Count);

        // Raised on the calling thread. Later status events come from pool threads, so UI handlers
        // must marshal to the dispatcher.
        StatusChanged?.Invoke(this, new ModUninstallStatusChangedEventArgs(request));
        return true;
    }

    /// <summary>
    /// Get the current status of a mod uninstall operation
    /// </summary>
    /// <param name="workshopId">The workshop ID of the mod</param>
    /// <returns>The status or null if not found</returns>
    public ModUninstallStatus? GetModStatus(long workshopId)
    {
        // Returns null both for an id never queued and for one that has finished, because finished
        // requests are removed from the dictionary.
        return _activeRequests.TryGetValue(workshopId, out var request) ? request.Status : null;
    }

    /// <summary>
    /// Get all active uninstall requests
    /// </summary>
    /// <returns>Collection of active requests</returns>
    public IEnumerable<ModUninstallRequest> GetActiveRequests()
    {
        // ToList takes a snapshot, so callers can enumerate while the queue keeps changing. The
        // request objects inside are shared and still mutable.
        return _activeRequests.Values.ToList();
    }

    /// <summary>
    /// Get the number of queued operations
    /// </summary>
    public int GetQueueSize() => _uninstallQueue.Count;

    /// <summary>
    /// Check if there are any active operations
    /// </summary>
    public bool HasActiveOperations() => _uninstallQueue.Count > 0 || _activeRequests.Count > 0;

    /// <summary>
    /// Check if the service is currently processing operations
    /// </summary>
    public bool IsProcessing() => _activeRequests.Count > 0;

    /// <summary>
    /// Get the total number of operations (queued + active)
    /// </summary>
    public int GetActiveOperationCount() => _activeRequests.Count;

    /// <summary>
    /// Cancel a pending uninstall operation
    /// </summary>
    /// <param name="workshopId">The workshop ID of the mod</param>
    /// <returns>True if cancelled successfully</returns>
    public bool CancelModUninstall(long workshopId)
    {
        if (_activeRequests.TryGetValue(workshopId, out var request))
        {
            // Only a Queued request can be cancelled. The request stays in the queue, and the loop
            // drops it and removes its id when it reaches it.
            lock (request)
            if (request.Status == ModUninstallStatus.Queued)
            {
                request.Status = ModUninstallStatus.Cancelled;
                request.CompletedAt = DateTime.UtcNow;
                
                _logger.LogInformation("Cancelled uninstall for mod {ModName} (ID: {WorkshopId})", 
                    request.ModName, request.WorkshopId);
                
                StatusChanged?.Invoke(this, new ModUninstallStatusChangedEventArgs(request));
                return true;
            }
            else
            {
                _logger.LogWarning("Cannot cancel mod {ModName} (ID: {WorkshopId}) - status is {Status}", 
                    request.ModName, request.WorkshopId, request.Status);
                return false;
            }
        }
        
        return false;
    }

    /// <summary>
    /// Background task that processes the uninstall queue
    /// </summary>
    private async Task ProcessQueueAsync()
    {
        _logger.LogInformation("Started processing mod uninstall queue");

        try
        {
            while (!_cancellationTokenSource.Token.IsCancellationRequested)
            {
                if (_uninstallQueue.TryDequeue(out var request))
                {
                    // Cancelled requests are skipped and removed from the dictionary here or after
                    // the slot wait below; only the loop frees a cancelled id for queueing again.
                    if (request.Status == ModUninstallStatus.Cancelled)
                    {
                        _activeRequests.TryRemove(request.WorkshopId, out _);
                        continue;
                    }

                    // Blocks the loop until the previous uninstall releases the slot, which keeps
                    // processing in queue order one at a time.
                    await _processingSemaphore.WaitAsync(_cancellationTokenSource.Token);

                    bool cancelledWhileWaiting;
                    lock (request)
                    {
                        cancelledWhileWaiting = request.Status == ModUninstallStatus.Cancelled;
                        if (!cancelledWhileWaiting)
                        {
                            request.Status = ModUninstallStatus.Processing;
                        }
                    }

                    if (cancelledWhileWaiting)
                    {
                        _activeRequests.TryRemove(request.WorkshopId, out _);
                        _processingSemaphore.Release();
                        continue;
                    }
                    
                    // Fire-and-forget: the loop goes on to the next dequeue while this runs.
                    // Exceptions are caught inside ProcessUninstallRequestAsync, and the finally
                    // block always returns the slot.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await ProcessUninstallRequestAsync(request);
                        }
                        finally
                        {
                            _processingSemaphore.Release();
                        }
                    }, _cancellationTokenSource.Token);
                }
                else
                {
                    // Queue is empty, wait a bit before checking again
                    await Task.Delay(100, _cancellationTokenSource.Token);
                }
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Mod uninstall queue processing cancelled");
        }
        catch (Exception ex)
        {
            // Any other exception ends the loop for good, and no later requests are processed.
            _logger.LogError(ex, "Error processing mod uninstall queue");
        }
    }

    /// <summary>
    /// Process a single uninstall request
    /// </summary>
    /// <param name="request">The uninstall request to process</param>
    private async Task ProcessUninstallRequestAsync(ModUninstallRequest request)
    {
        // The short random id links the start, success and failure log lines of one uninstall when
        // several are in the logs.
        var methodId = Guid.NewGuid().ToString("N")[..8];
        _logger.LogInformation("QUEUE_PROCESS [{MethodId}] Starting uninstall for {ModName} (ID: {WorkshopId})", 
            methodId, request.ModName, request.WorkshopId);

        try
        {
            // Update status to processing
            request.Status = ModUninstallStatus.Processing;
            request.StartedAt = DateTime.UtcNow;
            StatusChanged?.Invoke(this, new ModUninstallStatusChangedEventArgs(request));

            // UNIFIED ARCHITECTURE: Set to Deleting phase and use unified uninstall workflow
            request.Status = ModUninstallStatus.Deleting;
            StatusChanged?.Invoke(this, new ModUninstallStatusChangedEventArgs(request));

            // Use the unified uninstall workflow through ModSynchronizationService
            await _modSyncService.UninstallModAsync(request.WorkshopId, _cancellationTokenSource.Token);

            request.Status = ModUninstallStatus.Completed;
            request.CompletedAt = DateTime.UtcNow;
            request.Success = true;

            _logger.LogInformation("QUEUE_PROCESS [{MethodId}] Successfully uninstalled {ModName} (ID: {WorkshopId})", 
                methodId, request.ModName, request.WorkshopId);

            StatusChanged?.Invoke(this, new ModUninstallStatusChangedEventArgs(request));
        }
        catch (Exception ex)
        {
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
            // Remove from active requests when completed
            _activeRequests.TryRemove(request.WorkshopId, out _);
            
            _logger.LogDebug("Removed completed request for mod {ModName} (ID: {WorkshopId})", 
                request.ModName, request.WorkshopId);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;

        _logger.LogInformation("Disposing ModUninstallQueueService");

        _cancellationTokenSource.Cancel();
        
        try
        {
            // Wait for processing to complete with timeout
            _processingTask.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException ex) when (ex.InnerException is OperationCanceledException)
        {
            // Expected when cancelling
        }

        // Disposed after the wait. An uninstall worker that outlives the timeout may still call
        // Release on a disposed semaphore.
        _cancellationTokenSource.Dispose();
        _processingSemaphore.Dispose();
        _disposed = true;

        _logger.LogInformation("ModUninstallQueueService disposed");
    }
}

/// <summary>
/// Represents a mod uninstall request
/// </summary>
public class ModUninstallRequest
{
    public long WorkshopId { get; set; }
    public string ModName { get; set; } = string.Empty;
    public string SteamName { get; set; } = string.Empty;
    public string InstallationPath { get; set; } = string.Empty;
    public string? Reason { get; set; }
    public ModUninstallStatus Status { get; set; }
    public DateTime QueuedAt { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Event args for mod uninstall status changes
/// </summary>
public class ModUninstallStatusChangedEventArgs : EventArgs
{
    public ModUninstallRequest Request { get; }

    public ModUninstallStatusChangedEventArgs(ModUninstallRequest request)
    {
        Request = request ?? throw new ArgumentNullException(nameof(request));
    }
}

/// <summary>
/// Event args for mod uninstall queue completion
/// </summary>
public class ModUninstallQueueCompletedEventArgs : EventArgs
{
    public int TotalProcessed { get; }
    public int Successful { get; }
    public int Failed { get; }

    public ModUninstallQueueCompletedEventArgs(int totalProcessed, int successful, int failed)
    {
        TotalProcessed = totalProcessed;
        Successful = successful;
        Failed = failed;
    }
}
