using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;


namespace PelleZa.Services;

/// <summary>
/// Limits the number of concurrent asynchronous operations using semaphore-based throttling.
/// Provides thread-safe concurrency control.
/// </summary>
public class ConcurrencyLimiter : IConcurrencyLimiter, IDisposable
{
    /// <summary>
    /// Starts with maxConcurrency free slots and the same ceiling, so a Release without a matching
    /// wait throws instead of raising the cap.
    /// </summary>
    private readonly SemaphoreSlim _semaphore;
    private readonly ILogger<ConcurrencyLimiter> _logger;
    private readonly int _maxConcurrency;
    private int _activeOperations;
    private bool _disposed;

    public ConcurrencyLimiter(
        ILogger<ConcurrencyLimiter> logger,
        int maxConcurrency = 5)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        
        // Zero or negative would leave no slot, or fail in SemaphoreSlim, so the cap must be at
        // least one.
        if (maxConcurrency <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxConcurrency));
        }

        _maxConcurrency = maxConcurrency;
        _semaphore = new SemaphoreSlim(maxConcurrency, maxConcurrency);
        _activeOperations = 0;
    }

    /// <summary>
    /// Gets the number of currently active concurrent operations.
    /// </summary>
    public int ActiveOperations => _activeOperations;

    /// <summary>
    /// Gets the maximum number of concurrent operations allowed.
    /// </summary>
    public int MaxConcurrency => _maxConcurrency;

    /// <summary>
    /// Executes an asynchronous operation with concurrency limiting.
    /// Acquires semaphore lock before execution and releases after completion.
    /// </summary>
    public async Task<T> ExecuteWithLimitAsync<T>(
        Func<Task<T>> operation,
        CancellationToken cancellationToken = default)
    {
        if (operation == null)
        {
            throw new ArgumentNullException(nameof(operation));
        }

        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(ConcurrencyLimiter));
        }

        // Waiting comes before the try block, so a cancelled or failed wait never reaches the
        // Release in finally and the slot count stays balanced.
        await _semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        
        try
        {
            // Counted only once a slot is held, so ActiveOperations stays between zero and
            // MaxConcurrency; Interlocked keeps it exact when tasks finish on different threads.
            Interlocked.Increment(ref _activeOperations);
            
            return await operation().ConfigureAwait(false);
        }
        finally
        {
            // Runs even when the operation throws or is cancelled, so the slot returns and later
            // callers are not blocked.
            Interlocked.Decrement(ref _activeOperations);
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Executes an asynchronous operation with concurrency limiting (void return).
    /// </summary>
    public async Task ExecuteWithLimitAsync(
        Func<Task> operation,
        CancellationToken cancellationToken = default)
    {
        if (operation == null)
        {
            throw new ArgumentNullException(nameof(operation));
        }

        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(ConcurrencyLimiter));
        }

        await _semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        
        try
        {
            Interlocked.Increment(ref _activeOperations);
            
            await operation().ConfigureAwait(false);
        }
        finally
        {
            Interlocked.Decrement(ref _activeOperations);
            _semaphore.Release();
        }
    }

    public void Dispose()
    {
        // A second Dispose returns early and does not log again.
        if (_disposed)
            return;

        try
        {
            _semaphore?.Dispose();
            _logger.LogInformation("ConcurrencyLimiter disposed");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error disposing ConcurrencyLimiter");
        }
        finally
        {
            // Set in finally so the limiter counts as disposed and refuses new work even if
            // disposing the semaphore threw.
            _disposed = true;
        }
    }
}
