/*
 * Runs caller-supplied async operations under one shared cancellation source, handing its token to
 * each one and logging how each ends. Every task started through RunAsync goes into a list, so
 * DisposeAsync can cancel the token and then wait for whatever has not finished. WhenAllAsync runs
 * each delegate through RunAsync, so concurrent operations get the same tracking and logging as
 * single ones. After disposal, the run methods throw ObjectDisposedException and Cancel does
 * nothing.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PelleZa.Shared.Application.Async;

public class OperationScope : IAsyncDisposable
{
    private readonly ILogger _logger;
    private readonly string _operationName;
    private readonly string _correlationId;
    private readonly CancellationTokenSource _cancellationTokenSource;
    private readonly List<Task> _runningOperations = new();
    private readonly Stopwatch _stopwatch;
    private readonly SemaphoreSlim _operationLock = new(1, 1);
    private bool _isDisposed;

    public OperationScope(ILogger logger, string operationName, string? correlationId = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _operationName = operationName ?? throw new ArgumentNullException(nameof(operationName));
        // A null correlationId gets a new GUID string, so every scope has an id that ties its log
        // entries together.
        _correlationId = correlationId ?? Guid.NewGuid().ToString();
        _cancellationTokenSource = new CancellationTokenSource();
        // Timing starts here and stops in DisposeAsync, so the logged duration covers the whole
        // life of the scope, not one operation.
        _stopwatch = Stopwatch.StartNew();

        _logger.LogInformation("Starting operation scope: {OperationName} (Correlation ID: {CorrelationId})", 
            operationName, _correlationId);
    }

    public string CorrelationId => _correlationId;
    public CancellationToken CancellationToken => _cancellationTokenSource.Token;

    /// <summary>
    /// Runs an operation with proper error handling and logging
    /// </summary>
    public async Task RunAsync(Func<CancellationToken, Task> operation)
    {
        if (_isDisposed)
            throw new ObjectDisposedException(nameof(OperationScope));

        // The delegate is called right away, so any code before its first await runs on the
        // caller's thread before the task is added to the list.
        var task = operation(_cancellationTokenSource.Token);
        _runningOperations.Add(task);

        try
        {
            await task;
            _logger.LogDebug("Operation completed successfully in scope {OperationName}", _operationName);
        }
        catch (OperationCanceledException) when (_cancellationTokenSource.Token.IsCancellationRequested)
        {
            // The filter logs this as a cancellation only when this scope's own token was
            // cancelled. An OperationCanceledException from some other token goes to the general
            // catch and is logged as an error.
            _logger.LogInformation("Operation cancelled in scope {OperationName}", _operationName);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Operation failed in scope {OperationName}", _operationName);
            throw;
        }
    }

    /// <summary>
    /// Runs an operation with result and proper error handling
    /// </summary>
    public async Task<T> RunAsync<T>(Func<CancellationToken, Task<T>> operation)
    {
        if (_isDisposed)
            throw new ObjectDisposedException(nameof(OperationScope));

        var task = operation(_cancellationTokenSource.Token);
        // Task<T> is stored as a plain Task, because disposal only needs to wait for completion,
        // not read the result.
        _runningOperations.Add((Task)task);

        try
        {
            var result = await task;
            _logger.LogDebug("Operation completed successfully in scope {OperationName}", _operationName);
            return result;
        }
        catch (OperationCanceledException) when (_cancellationTokenSource.Token.IsCancellationRequested)
        {
            _logger.LogInformation("Operation cancelled in scope {OperationName}", _operationName);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Operation failed in scope {OperationName}", _operationName);
            throw;
        }
    }

    /// <summary>
    /// Executes multiple operations concurrently with cancellation support
    /// </summary>
    public async Task WhenAllAsync(params Func<CancellationToken, Task>[] operations)
    {
        if (_isDisposed)
            throw new ObjectDisposedException(nameof(OperationScope));

        // ToArray starts every operation before any is awaited, so they all run together.
        // Task.WhenAll waits for all of them and then rethrows the first failure.
        var tasks = operations.Select(op => RunAsync(op)).ToArray();
        await Task.WhenAll(tasks);
        _logger.LogDebug("All {OperationCount} operations completed in scope {OperationName}", 
            operations.Length, _operationName);
    }

    /// <summary>
    /// Executes multiple operations concurrently with results
    /// </summary>
    public async Task<T[]> WhenAllAsync<T>(params Func<CancellationToken, Task<T>>[] operations)
    {
        if (_isDisposed)
            throw new ObjectDisposedException(nameof(OperationScope));

        var tasks = operations.Select(op => RunAsync(op)).ToArray();
        // Results keep the order of the operations array: delegates [a, b] give [resultOfA,
        // resultOfB].
        var results = await Task.WhenAll(tasks);
        _logger.LogDebug("All {OperationCount} operations completed in scope {OperationName}", 
            operations.Length, _operationName);
        return results;
    }

    public void Cancel()
    {
        if (!_isDisposed)
        {
            _cancellationTokenSource.Cancel();
            _logger.LogInformation("Cancelled operation scope: {OperationName}", _operationName);
        }
    }

    public void LogInformation(string message, params object[] args)
    {
        // The operation name is joined into the template itself, so args still fill the
        // placeholders in message by position.
        _logger.LogInformation("[" + _operationName + "] " + message, args);
    }

    public void LogWarning(string message, Exception? exception = null, params object[] args)
    {
        _logger.LogWarning(exception, "[" + _operationName + "] " + message, args);
    }

    public void LogError(string message, Exception? exception = null, params object[] args)
    {
        _logger.LogError(exception, "[" + _operationName + "] " + message, args);
    }

    public void LogDebug(string message, params object[] args)
    {
        _logger.LogDebug("[" + _operationName + "] " + message, args);
    }

    public async ValueTask DisposeAsync()
    {
        if (_isDisposed)
            return;

        // The flag is set before any await, so a second DisposeAsync returns at once and the run
        // methods refuse new work.
        _isDisposed = true;
        // Cancelling first lets operations that watch the token stop early instead of running to
        // the end.
        _cancellationTokenSource.Cancel();

        // Wait for all running operations to complete
        if (_runningOperations.Any())
        {
            try
            {
                // Only unfinished tasks are awaited. Awaiting WhenAll rethrows one inner
                // exception, so a cancelled or failed operation lands in the catches below and
                // disposal goes on.
                await Task.WhenAll(_runningOperations.Where(t => !t.IsCompleted));
            }
            catch (OperationCanceledException)
            {
                // Expected cancellation
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error waiting for operations to complete in scope {OperationName}", _operationName);
            }
        }

        _stopwatch.Stop();
        // The source is disposed only after the wait, so operations never see it disposed while
        // they are still running.
        _cancellationTokenSource.Dispose();
        _operationLock.Dispose();

        _logger.LogInformation("Completed operation scope: {OperationName} in {ElapsedMs}ms", 
            _operationName, _stopwatch.ElapsedMilliseconds);
    }
}
