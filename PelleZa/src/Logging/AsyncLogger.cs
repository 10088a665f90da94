/*
 * An ILogger that takes entries off the caller's thread: each entry is formatted at once and
 * queued, and one background task writes the queue, in order, to the logger it wraps.
 */
using System;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace PelleZa.Logging;

public sealed class AsyncLogger : ILogger
{
    private readonly ILogger _inner;
    private readonly Channel<(LogLevel Level, EventId EventId, string Message, Exception? Exception)> _queue =
        Channel.CreateUnbounded<(LogLevel, EventId, string, Exception?)>(new UnboundedChannelOptions { SingleReader = true });

    public AsyncLogger(ILogger inner)
    {
        _inner = inner;
        _ = Task.Run(WriteQueueAsync);
    }

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => _inner.BeginScope(state);

    public bool IsEnabled(LogLevel logLevel) => _inner.IsEnabled(logLevel);

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel)) return;
        _queue.Writer.TryWrite((logLevel, eventId, formatter(state, exception), exception));
    }

    private async Task WriteQueueAsync()
    {
        await foreach (var entry in _queue.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            _inner.Log(entry.Level, entry.EventId, entry.Exception, "{Message}", entry.Message);
        }
    }
}
