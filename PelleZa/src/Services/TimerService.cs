/*
 * Keeps named System.Threading.Timer instances that run callbacks on thread-pool threads, first
 * after one interval and then at every interval. Creating a timer under an existing name disposes
 * and replaces the old one, and after Dispose new timers are ignored.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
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
        if (_disposed)
            return;

        var timer = new Timer(_ => callback(), null, interval, interval);
        _timers.AddOrUpdate(name, timer, (key, oldTimer) =>
        {
            // Disposing the replaced timer stops its schedule, though a callback that is already
            // running may still finish.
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
        if (_disposed)
            return;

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
