using System;
using System.Threading;
using System.Threading.Tasks;

namespace PelleZa.Events;

/// <summary>
/// Represents a subscription to events of a specific type
/// </summary>
/// <typeparam name="T">Event type</typeparam>
public class EventSubscription<T> : IEventSubscription, IDisposable where T : class
{
    /// <summary>
    /// Held by a subscription that knows only its own event type; the bus chooses which
    /// subscriptions to call by the event's type key.
    /// </summary>
    private readonly Func<T, CancellationToken, Task> _handler;
    private readonly DateTime _createdAt;
    private readonly DateTime _expiresAt;
    private bool _disposed;

    public EventSubscription(Func<T, CancellationToken, Task> handler, TimeSpan timeout)
    {
        _handler = handler ?? throw new ArgumentNullException(nameof(handler));
        _createdAt = DateTime.UtcNow;
        // A TimeSpan.MaxValue timeout overflows DateTime here and throws
        // ArgumentOutOfRangeException; a zero or negative timeout makes the subscription count as
        // expired almost at once.
        _expiresAt = _createdAt.Add(timeout);
    }

    /// <summary>
    /// Gets the event type this subscription handles
    /// </summary>
    public Type EventType => typeof(T);

    /// <summary>
    /// Gets whether this subscription has expired
    /// </summary>
    public bool IsExpired => DateTime.UtcNow > _expiresAt;

    /// <summary>
    /// Gets the creation time
    /// </summary>
    public DateTime CreatedAt => _createdAt;

    /// <summary>
    /// Gets the expiration time
    /// </summary>
    public DateTime ExpiresAt => _expiresAt;

    /// <summary>
    /// Handles an event of the specified type
    /// </summary>
    /// <param name="eventData">Event data</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task HandleAsync(object eventData, CancellationToken cancellationToken = default)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(EventSubscription<T>));

        // The pattern match fails for null, so a null event is rejected here with
        // ArgumentException, just like an event of the wrong type.
        if (eventData is T typedEvent)
        {
            await _handler(typedEvent, cancellationToken);
        }
        else
        {
            throw new ArgumentException($"Event data is not of type {typeof(T).Name}", nameof(eventData));
        }
    }

    public void Dispose()
    {
        if (!_disposed)
        {
            // Only sets the flag; disposing does not remove the subscription from any bus, so the
            // bus still holds it and each later HandleAsync call throws.
            _disposed = true;
        }
    }
}
