/*
 * The event bus contract (publish, subscribe, unsubscribe; subscriptions expire), its statistics,
 * and the events the coordinator reacts to. Endpoints are (IP address, query port).
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PelleZa.DataContracts;
using PelleZa.Models;

namespace PelleZa.Events;

/// <summary>
/// Subscribe hands back a subscription, and passing that same object to Unsubscribe removes it;
/// both handler forms share this return type.
/// </summary>
public interface IEventBus
{
    Task PublishAsync<T>(T eventData, CancellationToken cancellationToken = default) where T : class;
    /// <summary>
    /// This overload takes an async handler that also receives a cancellation token; the next one
    /// takes a plain synchronous callback.
    /// </summary>
    IEventSubscription Subscribe<T>(Func<T, CancellationToken, Task> handler) where T : class;
    IEventSubscription Subscribe<T>(Action<T> handler) where T : class;
    void Unsubscribe(IEventSubscription subscription);
}

/// <summary>
/// HandleAsync receives the event as an untyped object, so EventType is what this contract exposes
/// to name its type.
/// </summary>
public interface IEventSubscription
{
    Type EventType { get; }
    bool IsExpired { get; }
    Task HandleAsync(object eventData, CancellationToken cancellationToken = default);
}

/// <summary>
/// Publish and process counts are long, while subscription and event-type counts are int.
/// </summary>
public class EventBusStatistics
{
    public int TotalSubscriptions { get; set; }
    public long EventsPublished { get; set; }
    public long EventsProcessed { get; set; }
    public int ActiveEventTypes { get; set; }
    public int MaxConcurrentPublishes { get; set; }
    public TimeSpan SubscriptionTimeout { get; set; }
    public DateTime GeneratedAt { get; set; }
}

public class CacheStatistics
{
    /// <summary>
    /// Entries in the server data cache.
    /// </summary>
    public int TotalCacheSize { get; set; }
}

public record ServerDataUpdatedEvent(ServerData ServerData);
public record ServerAddedEvent(ServerData ServerData);
/// <summary>
/// Removal and ping events carry only the endpoint tuple, not a ServerData.
/// </summary>
public record ServerRemovedEvent((string, int) Endpoint);
/// <summary>
/// Error is nullable, so a ping event may carry no message.
/// </summary>
public record ServerPingedEvent((string, int) Endpoint, int Ping, bool Success, string? Error);
/// <summary>
/// ModDataUpdatedEvent has no members, so its type alone is the signal.
/// </summary>
public record ModDataUpdatedEvent;
public record UIStatisticsUpdatedEvent(UIStatistics Statistics);
public record DatabaseStatisticsUpdatedEvent(DatabaseStatistics Statistics);
public record CacheStatisticsUpdatedEvent(CacheStatistics Statistics);
public record ApplicationStartedEvent(string Version);
public record ApplicationShuttingDownEvent(string Reason);
public record ErrorOccurredEvent(string Component, string ErrorMessage);
public record WarningOccurredEvent(string Component, string WarningMessage);
