/*
 * Keeps named periodic timers in a concurrent dictionary. Creating a timer under an existing name
 * swaps in the new one and disposes the old one. Removing a timer or disposing the service stops
 * the timers it affects.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace PelleZa.Services;

public class TimerService : IDisposable
{
    private readonly ConcurrentDictionary<string, Timer> _timers = new();
    private readonly ILogger<TimerService> _logger;
    private bool _disposed;

    public TimerService(ILogger<TimerService> logger)
    {
        _logger = logger;
    }

    public void CreateTimer(string name, TimeSpan interval, Action callback)
    {
        // Once the service is disposed, new timers are ignored without any error.
        if (_disposed) return;

        // Create the new timer
        var timer = new Timer(_ => callback(), null, interval, interval);
        
        // Use AddOrUpdate for atomic timer replacement
        _timers.AddOrUpdate(name, timer, (key, oldTimer) =>
        {
            // Dispose old timer if it exists
            oldTimer?.Dispose();
            return timer;
        });
    }

    public void RemoveTimer(string name)
    {
        if (_timers.TryRemove(name, out var timer))
        {
            timer?.Dispose();
        }
    }

    public void Dispose()
    {
        // A repeated Dispose returns early, so timers are not disposed twice.
        if (_disposed) return;

        _disposed = true;

        // Dispose all timers
        foreach (var timer in _timers.Values)
        {
            timer?.Dispose();
        }
        _timers.Clear();
        
        GC.SuppressFinalize(this);
    }
}
