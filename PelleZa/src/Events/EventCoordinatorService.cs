/*
 * Subscribes one handler per event type on the event bus during construction, then routes each
 * event to the UI sink, the database sink or the data mixer, or only logs it. All handlers share
 * one semaphore that caps how many run at once at MaxConcurrentOperations; each acquires a slot
 * before its try block and releases it in finally. Exceptions thrown inside the try blocks are
 * caught and logged, so sink failures do not reach the bus. Server added and updated events go to
 * the UI first and then to the database. A removal touches only the database, and a ping enriches
 * the stored record and sends it only to the UI. Statistics events compare reported sizes with
 * configured limits and start cleanup when a limit is exceeded.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PelleZa.Configuration;
using PelleZa.DataContracts;
using PelleZa.Sinks;

namespace PelleZa.Events;

/// <summary>
/// Event coordinator service that manages event subscriptions and coordinates data sink updates.
/// This service acts as a central coordination point for all event-driven communication.
/// </summary>
public class EventCoordinatorService : IDisposable
{
    private readonly ILogger<EventCoordinatorService> _logger;
    private readonly IEventBus _eventBus;
    private readonly IUISink _uiSink;
    private readonly IDatabaseSink _databaseSink;
    /// <summary>
    /// Used only by the cache statistics handler to clear expired cache entries.
    /// </summary>
    private readonly Mixers.IDataMixer _dataMixer;
    private readonly EventCoordinatorConfiguration _config;
    /// <summary>
    /// One slot pool shared by every handler below, so slow database work in one handler delays
    /// logging in another once all slots are taken.
    /// </summary>
    private readonly SemaphoreSlim _coordinationSemaphore;
    private bool _disposed;

    public EventCoordinatorService(
        ILogger<EventCoordinatorService> logger,
        IEventBus eventBus,
        IUISink uiSink,
        IDatabaseSink databaseSink,
        Mixers.IDataMixer dataMixer,
        IOptions<EventCoordinatorConfiguration> config)
    {
        _logger = logger;
        _eventBus = eventBus;
        _uiSink = uiSink;
        _databaseSink = databaseSink;
        _dataMixer = dataMixer;
        _config = config.Value;
        // The initial and maximum counts are equal, so MaxConcurrentOperations must be positive or
        // SemaphoreSlim throws here. It is created before the subscriptions are registered because
        // any handler the bus invokes needs it at once.
        _coordinationSemaphore = new SemaphoreSlim(_config.MaxConcurrentOperations, _config.MaxConcurrentOperations);

        // Subscribe to events
        SetupEventSubscriptions();
        
        _logger.LogInformation("Event Coordinator Service initialized");
    }

    /// <summary>
    /// Sets up event subscriptions for coordinating data sink updates
    /// </summary>
    private void SetupEventSubscriptions()
    {
        // Subscribe to server data events
        _eventBus.Subscribe<ServerDataUpdatedEvent>(OnServerDataUpdated);
        // Method groups bind to the asynchronous Subscribe overload, so each handler receives the
        // bus's cancellation token. The returned subscription handles are not stored.
        _eventBus.Subscribe<ServerAddedEvent>(OnServerAdded);
        _eventBus.Subscribe<ServerRemovedEvent>(OnServerRemoved);
        _eventBus.Subscribe<ServerPingedEvent>(OnServerPinged);

        // Subscribe to mod data events
        _eventBus.Subscribe<ModDataUpdatedEvent>(OnModDataUpdated);

        // Subscribe to statistics events
        _eventBus.Subscribe<UIStatisticsUpdatedEvent>(OnUIStatisticsUpdated);
        // Both statistics handlers can start cleanup work, so they are the only subscriptions here
        // whose effects go beyond updating the sinks or logging.
        _eventBus.Subscribe<DatabaseStatisticsUpdatedEvent>(OnDatabaseStatisticsUpdated);
        _eventBus.Subscribe<CacheStatisticsUpdatedEvent>(OnCacheStatisticsUpdated);

        // Subscribe to application events
        _eventBus.Subscribe<ApplicationStartedEvent>(OnApplicationStarted);
        _eventBus.Subscribe<ApplicationShuttingDownEvent>(OnApplicationShuttingDown);

        // Subscribe to error events
        _eventBus.Subscribe<ErrorOccurredEvent>(OnErrorOccurred);
        _eventBus.Subscribe<WarningOccurredEvent>(OnWarningOccurred);
    }

    /// <summary>
    /// Handles server data updated events
    /// </summary>
    private async Task OnServerDataUpdated(ServerDataUpdatedEvent eventData, CancellationToken cancellationToken)
    {
        // The wait sits outside try, so a cancellation thrown while waiting skips the finally and
        // never releases a slot it did not take.
        await _coordinationSemaphore.WaitAsync(cancellationToken);
        
        // The UI update runs before persistence, so an exception from the UI sink skips
        // PersistServerDataAsync and is only logged.
        try
        {
            // Update UI with server data
            await _uiSink.UpdateServerDataAsync(eventData.ServerData, cancellationToken);
            
            // Persist server data to database
            await _databaseSink.PersistServerDataAsync(eventData.ServerData, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error coordinating server data update for {Endpoint}", eventData.ServerData.Endpoint);
        }
        finally
        {
            _coordinationSemaphore.Release();
        }
    }

    /// <summary>
    /// Handles server added events
    /// </summary>
    private async Task OnServerAdded(ServerAddedEvent eventData, CancellationToken cancellationToken)
    {
        // Acquires a slot exactly as the update handler does and takes the same UI-then-database
        // path for the new server's data.
        await _coordinationSemaphore.WaitAsync(cancellationToken);
        
        try
        {
            // Update UI with new server
            await _uiSink.UpdateServerDataAsync(eventData.ServerData, cancellationToken);
            
            // Persist new server to database
            await _databaseSink.PersistServerDataAsync(eventData.ServerData, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error coordinating server addition for {Endpoint}", eventData.ServerData.Endpoint);
        }
        finally
        {
            _coordinationSemaphore.Release();
        }
    }

    /// <summary>
    /// Handles server removed events
    /// </summary>
    private async Task OnServerRemoved(ServerRemovedEvent eventData, CancellationToken cancellationToken)
    {
        await _coordinationSemaphore.WaitAsync(cancellationToken);
        
        // Only the database is told about the removal; the UI sink receives nothing from this
        // handler.
        try
        {
            // Remove server from database
            await _databaseSink.DeleteServerDataAsync(eventData.Endpoint, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error coordinating server removal for {Endpoint}", eventData.Endpoint);
        }
        finally
        {
            _coordinationSemaphore.Release();
        }
    }

    /// <summary>
    /// Handles server pinged events
    /// </summary>
    private async Task OnServerPinged(ServerPingedEvent eventData, CancellationToken cancellationToken)
    {
        await _coordinationSemaphore.WaitAsync(cancellationToken);
        
        try
        {
            // Query current server data and update with ping result
            var serverData = await _databaseSink.QueryServerAsync(eventData.Endpoint, cancellationToken);
            // A null result means the endpoint has no stored record, so the ping is dropped and
            // the UI is not updated.
            if (serverData != null)
            {
                // Update server data with ping information
                serverData.Metadata["Ping"] = eventData.Ping;
                serverData.Metadata["PingSuccess"] = eventData.Success;
                // PingError is written only for a failed ping that carries a non-empty message.
                // Example: Success false with Error "x" sets all three keys, while Success true
                // sets only Ping and PingSuccess and leaves any existing PingError key in place.
                if (!eventData.Success && !string.IsNullOrEmpty(eventData.Error))
                {
                    serverData.Metadata["PingError"] = eventData.Error;
                }
                
                // Update UI with updated server data
                await _uiSink.UpdateServerDataAsync(serverData, cancellationToken);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error coordinating server ping for {Endpoint}", eventData.Endpoint);
        }
        finally
        {
            _coordinationSemaphore.Release();
        }
    }

    /// <summary>
    /// Handles mod data updated events
    /// </summary>
    private async Task OnModDataUpdated(ModDataUpdatedEvent eventData, CancellationToken cancellationToken)
    {
        await _coordinationSemaphore.WaitAsync(cancellationToken);
        
        try
        {
        }
        finally
        {
            _coordinationSemaphore.Release();
        }
    }

    /// <summary>
    /// Handles UI statistics updated events
    /// </summary>
    private async Task OnUIStatisticsUpdated(UIStatisticsUpdatedEvent eventData, CancellationToken cancellationToken)
    {
        await _coordinationSemaphore.WaitAsync(cancellationToken);
        
        try
        {
        }
        finally
        {
            _coordinationSemaphore.Release();
        }
    }

    /// <summary>
    /// Handles database statistics updated events
    /// </summary>
    private async Task OnDatabaseStatisticsUpdated(DatabaseStatisticsUpdatedEvent eventData, CancellationToken cancellationToken)
    {
        await _coordinationSemaphore.WaitAsync(cancellationToken);
        
        try
        {
            // Check database size and trigger cleanup if needed
            if (eventData.Statistics.DatabaseSize > _config.MaxDatabaseSize)
            {
                _logger.LogWarning("Database size ({DatabaseSize} bytes) exceeds maximum ({MaxDatabaseSize} bytes), triggering cleanup", 
                    eventData.Statistics.DatabaseSize, _config.MaxDatabaseSize);
                
                // Trigger database cleanup
                await _databaseSink.CleanupOldDataAsync(cancellationToken);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling database statistics update");
        }
        finally
        {
            _coordinationSemaphore.Release();
        }
    }

    /// <summary>
    /// Handles cache statistics updated events
    /// </summary>
    private async Task OnCacheStatisticsUpdated(CacheStatisticsUpdatedEvent eventData, CancellationToken cancellationToken)
    {
        await _coordinationSemaphore.WaitAsync(cancellationToken);
        
        try
        {
            // Check cache size and trigger cleanup if needed
            if (eventData.Statistics.TotalCacheSize > _config.MaxCacheSize)
            {
                _logger.LogWarning("Cache size ({TotalCacheSize}) exceeds maximum ({MaxCacheSize}), triggering cleanup", 
                    eventData.Statistics.TotalCacheSize, _config.MaxCacheSize);
                
                // Trigger cache cleanup
                _dataMixer.CleanupExpiredCache();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling cache statistics update");
        }
        finally
        {
            _coordinationSemaphore.Release();
        }
    }

    /// <summary>
    /// Handles application started events
    /// </summary>
    private async Task OnApplicationStarted(ApplicationStartedEvent eventData, CancellationToken cancellationToken)
    {
        // This handler only logs, yet it still waits for a slot, so its message can be delayed
        // behind sink work.
        await _coordinationSemaphore.WaitAsync(cancellationToken);
        
        try
        {
            _logger.LogInformation("Application started, version {Version}", eventData.Version);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling application started event");
        }
        finally
        {
            _coordinationSemaphore.Release();
        }
    }

    /// <summary>
    /// Handles application shutting down events
    /// </summary>
    private async Task OnApplicationShuttingDown(ApplicationShuttingDownEvent eventData, CancellationToken cancellationToken)
    {
        await _coordinationSemaphore.WaitAsync(cancellationToken);
        
        try
        {
            // The shutdown reason is logged and nothing else happens; the sinks are not flushed or
            // told about it.
            _logger.LogInformation("Application shutting down, reason: {Reason}", eventData.Reason);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling application shutting down event");
        }
        finally
        {
            _coordinationSemaphore.Release();
        }
    }

    /// <summary>
    /// Handles error occurred events
    /// </summary>
    private async Task OnErrorOccurred(ErrorOccurredEvent eventData, CancellationToken cancellationToken)
    {
        await _coordinationSemaphore.WaitAsync(cancellationToken);
        
        try
        {
            // Log error
            _logger.LogError("Error occurred in {Component}: {ErrorMessage}", 
                eventData.Component, eventData.ErrorMessage);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling error occurred event");
        }
        finally
        {
            _coordinationSemaphore.Release();
        }
    }

    /// <summary>
    /// Handles warning occurred events
    /// </summary>
    private async Task OnWarningOccurred(WarningOccurredEvent eventData, CancellationToken cancellationToken)
    {
        await _coordinationSemaphore.WaitAsync(cancellationToken);
        
        try
        {
            // Log warning
            _logger.LogWarning("Warning occurred in {Component}: {WarningMessage}", 
                eventData.Component, eventData.WarningMessage);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling warning occurred event");
        }
        finally
        {
            _coordinationSemaphore.Release();
        }
    }

    /// <summary>
    /// Releases only the semaphore and does not unsubscribe. A handler the bus invokes afterwards
    /// throws ObjectDisposedException from WaitAsync before reaching its try block.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            // The null-conditional call together with the _disposed flag makes repeated Dispose
            // calls do nothing after the first.
            _coordinationSemaphore?.Dispose();
            _disposed = true;
        }
    }
}
