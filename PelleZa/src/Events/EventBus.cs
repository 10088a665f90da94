using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PelleZa.Configuration;
using PelleZa.DataContracts;

namespace PelleZa.Events;

/// <summary>
/// Event bus implementation for decoupled communication between system components.
/// Manages event subscriptions and handles publishing and subscription downstream.
/// </summary>
public class EventBus : IEventBus, IDisposable
{
    private readonly ILogger<EventBus> _logger;
    private readonly EventBusConfiguration _config;
    /// <summary>
    /// Keyed by the exact event type given to Subscribe; a handler registered for a base type is
    /// not found under a derived type's key. The inner lists are plain List instances, so the
    /// dictionary guards only its own slots, not adds and removes inside a list.
    /// </summary>
    private readonly ConcurrentDictionary<Type, List<IEventSubscription>> _subscriptions;
    private readonly SemaphoreSlim _publishSemaphore;
    private readonly object _subscriptionsLock = new object();
    /// <summary>
    /// Fires every CleanupInterval starting one interval after construction, on a thread-pool
    /// thread, so it can run at the same time as Subscribe and Unsubscribe.
    /// </summary>
    private readonly Timer _cleanupTimer;
    /// <summary>
    /// Neither counter is incremented anywhere in this class, so both stay at zero.
    /// </summary>
    private long _eventsPublished;
    private long _eventsProcessed;
    private bool _disposed;

    public EventBus(ILogger<EventBus> logger, IOptions<EventBusConfiguration> config)
    {
        _logger = logger;
        _config = config.Value;
        _subscriptions = new ConcurrentDictionary<Type, List<IEventSubscription>>();
        // Initial and maximum count are equal, so at most MaxConcurrentPublishes calls hold a slot
        // at once; a zero value would make every publish wait forever.
        _publishSemaphore = new SemaphoreSlim(_config.MaxConcurrentPublishes, _config.MaxConcurrentPublishes);
        
        // Cleanup timer to remove expired subscriptions
        _cleanupTimer = new Timer(CleanupExpiredSubscriptions, null, _config.CleanupInterval, _config.CleanupInterval);
        
        _logger.LogInformation("Event Bus initialized with {MaxConcurrentPublishes} max concurrent publishes", 
            _config.MaxConcurrentPublishes);
    }

    /// <summary>
    /// Gets the current subscription count
    /// </summary>
    public int SubscriptionCount => _subscriptions.Values.Sum(list => list.Count);

    /// <summary>
    /// Gets the total number of events published
    /// </summary>
    public long EventsPublished => _eventsPublished;

    /// <summary>
    /// Gets the total number of events processed
    /// </summary>
    public long EventsProcessed => _eventsProcessed;

    /// <summary>
    /// Publishes an event to all subscribers
    /// </summary>
    /// <typeparam name="T">Event type</typeparam>
    /// <param name="eventData">Event data to publish</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task PublishAsync<T>(T eventData, CancellationToken cancellationToken = default) where T : class
    {
        // A null event returns before a semaphore slot is taken, so no slot is held or released
        // for it.
        if (eventData == null)
        {
            _logger.LogWarning("Attempted to publish null event data");
            return;
        }

        // Cancellation while waiting throws OperationCanceledException to the caller, because the
        // wait sits outside the try block and the finally never runs, which keeps Release from
        // being called without a matching wait.
        await _publishSemaphore.WaitAsync(cancellationToken);
        try
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error publishing event of type {EventType}", typeof(T).Name);
        }
        finally
        {
            _publishSemaphore.Release();
        }
    }

    /// <summary>
    /// Subscribes to events of a specific type
    /// </summary>
    /// <typeparam name="T">Event type</typeparam>
    /// <param name="handler">Event handler function</param>
    /// <returns>Subscription handle</returns>
    public IEventSubscription Subscribe<T>(Func<T, CancellationToken, Task> handler) where T : class
    {
        if (handler == null)
            throw new ArgumentNullException(nameof(handler));

        // The expiry clock starts now; once SubscriptionTimeout passes, the cleanup timer drops
        // the subscription even if its owner never unsubscribed.
        var subscription = new EventSubscription<T>(handler, _config.SubscriptionTimeout);
        var eventType = typeof(T);

        // A new list is allocated on every call even when the key already exists; list changes
        // are made under _subscriptionsLock.
        lock (_subscriptionsLock)
        {
            _subscriptions.AddOrUpdate(eventType, 
                new List<IEventSubscription> { subscription },
                (key, existing) =>
                {
                    existing.Add(subscription);
                    return existing;
                });
        }

        return subscription;
    }

    /// <summary>
    /// Subscribes to events of a specific type with synchronous handler
    /// </summary>
    /// <typeparam name="T">Event type</typeparam>
    /// <param name="handler">Synchronous event handler</param>
    /// <returns>Subscription handle</returns>
    public IEventSubscription Subscribe<T>(Action<T> handler) where T : class
    {
        if (handler == null)
            throw new ArgumentNullException(nameof(handler));

        // Wraps the synchronous handler; any exception it throws escapes through the returned task
        // instead of being caught here.
        return Subscribe<T>((eventData, cancellationToken) =>
        {
            handler(eventData);
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Unsubscribes from events
    /// </summary>
    /// <param name="subscription">Subscription to remove</param>
    public void Unsubscribe(IEventSubscription subscription)
    {
        if (subscription == null)
        {
            _logger.LogWarning("Attempted to unsubscribe null subscription");
            return;
        }

        var eventType = subscription.EventType;
        lock (_subscriptionsLock)
        if (_subscriptions.TryGetValue(eventType, out var subscriptions))
        {
            if (subscriptions.Remove(subscription))
            {
                // Drops the type's key once its last subscription is gone, so ActiveEventTypes
                // counts only types that still have subscribers.
                if (!subscriptions.Any())
                {
                    _subscriptions.TryRemove(eventType, out _);
                }
            }
            else
            {
                // Also reached when the same subscription is unsubscribed twice; a type with no
                // key at all logs nothing.
                _logger.LogWarning("Subscription not found for event type {EventType}", eventType.Name);
            }
        }
    }

    /// <summary>
    /// Gets event bus statistics
    /// </summary>
    /// <returns>Event bus statistics</returns>
    public EventBusStatistics GetStatistics()
    {
        return new EventBusStatistics
        {
            TotalSubscriptions = SubscriptionCount,
            EventsPublished = _eventsPublished,
            EventsProcessed = _eventsProcessed,
            ActiveEventTypes = _subscriptions.Count,
            MaxConcurrentPublishes = _config.MaxConcurrentPublishes,
            SubscriptionTimeout = _config.SubscriptionTimeout,
            GeneratedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Clears all subscriptions
    /// </summary>
    public void ClearSubscriptions()
    {
        // The count is read before Clear, so a Subscribe racing between the two is dropped without
        // being counted in the log.
        var totalSubscriptions = SubscriptionCount;
        _subscriptions.Clear();
        _logger.LogInformation("Cleared all {TotalSubscriptions} subscriptions", totalSubscriptions);
    }

    private void CleanupExpiredSubscriptions(object? state)
    {
        lock (_subscriptionsLock)
        try
        {
            var removedCount = 0;
            var eventTypesToRemove = new List<Type>();

            foreach (var kvp in _subscriptions)
            {
                var eventType = kvp.Key;
                var subscriptions = kvp.Value;

                // Remove expired subscriptions
                var validSubscriptions = subscriptions.Where(s => !s.IsExpired).ToList();
                var expiredCount = subscriptions.Count - validSubscriptions.Count;

                if (expiredCount > 0)
                {
                    _subscriptions[eventType] = validSubscriptions;
                    removedCount += expiredCount;
                }

                // Mark empty event types for removal
                if (!validSubscriptions.Any())
                {
                    // Empty types are collected first and removed after the loop, so the
                    // dictionary is not shrunk while this pass is still enumerating it.
                    eventTypesToRemove.Add(eventType);
                }
            }

            // Remove empty event types
            foreach (var eventType in eventTypesToRemove)
            {
                _subscriptions.TryRemove(eventType, out _);
            }
        }
        catch (Exception ex)
        {
            // Exceptions are caught and logged here because an exception escaping a timer callback
            // on the thread pool would end the process.
            _logger.LogError(ex, "Error during subscription cleanup");
        }
    }

    public void Dispose()
    {
        // Guarded so a second Dispose is a no-op; the timer is stopped before the subscriptions
        // are cleared so that cleanup does not run against a bus being torn down.
        if (!_disposed)
        {
            _cleanupTimer?.Dispose();
            _publishSemaphore?.Dispose();
            ClearSubscriptions();
            _disposed = true;
        }
    }
}
