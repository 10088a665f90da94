/*
 * The service keeps one disconnected flag. ExecuteWithSteamDisconnectionAsync sets it for as long
 * as a caller's delegate runs and clears it afterwards in a finally block. While the flag is set,
 * ExecuteSteamOperationAsync wraps each operation in a TaskCompletionSource and queues it instead
 * of running it. Leaving the mode takes the queue under the lock and runs the wrappers in order,
 * which completes each waiting caller's task. Dispose cancels a shared token, and that cancels any
 * callers still waiting.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PelleZa.Services
{
    /// <summary>
    /// Service to manage a Steam disconnection state and queue Steam operations until reconnection
    /// </summary>
    public class SteamDisconnectionService : IDisposable
    {
        private readonly ILogger<SteamDisconnectionService> _logger;
        /// <summary>
        /// Guards _isDisconnected, _disposed and the queue in Enter, Exit,
        /// ExecuteSteamOperationAsync and Dispose.
        /// </summary>
        private readonly object _lock = new object();
        private readonly Queue<Func<Task>> _pendingSteamOperations = new Queue<Func<Task>>();
        /// <summary>
        /// Cancelled only in Dispose. Each queued caller registers on it, so disposal ends their
        /// await with cancellation instead of leaving it pending.
        /// </summary>
        private readonly CancellationTokenSource _disconnectionCts = new CancellationTokenSource();

        private bool _isDisconnected;
        private bool _disposed;

        /// <summary>
        /// Event raised when Steam disconnection state changes
        /// </summary>
        public event EventHandler<SteamDisconnectionStateChangedEventArgs> DisconnectionStateChanged;

        /// <summary>
        /// Gets whether Steam is currently disconnected
        /// </summary>
        public bool IsDisconnected => _isDisconnected;

        public SteamDisconnectionService(ILogger<SteamDisconnectionService> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Execute a task with Steam disconnected
        /// </summary>
        public async Task<T> ExecuteWithSteamDisconnectionAsync<T>(Func<Task<T>> task)
        {
            if (task == null)
                throw new ArgumentNullException(nameof(task));

            // Enter throws if already disconnected. Because it throws before the try, the finally
            // is not reached, and a rejected caller does not end the disconnection another caller
            // started.
            await EnterSteamDisconnectionAsync();

            try
            {
                _logger.LogDebug("Executing task during Steam disconnection");
                return await task();
            }
            finally
            {
                // Runs on success or exception. It awaits the queued operations, so this caller's
                // task completes only after operations queued during its delegate have run.
                await ExitSteamDisconnectionAsync();
            }
        }

        /// <summary>
        /// Execute an action with Steam disconnected
        /// </summary>
        public async Task ExecuteWithSteamDisconnectionAsync(Func<Task> action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            await EnterSteamDisconnectionAsync();

            try
            {
                _logger.LogDebug("Executing action during Steam disconnection");
                await action();
            }
            finally
            {
                await ExitSteamDisconnectionAsync();
            }
        }

        /// <summary>
        /// Execute a Steam-dependent operation after reconnection
        /// </summary>
        public async Task<T> ExecuteSteamOperationAsync<T>(Func<Task<T>> operation)
        {
            if (operation == null)
                throw new ArgumentNullException(nameof(operation));

            // This read is unlocked. A true value is checked again under the lock below, because
            // Exit may run in between.
            if (!_isDisconnected)
            {
                // Steam is not disconnected - execute immediately
                return await operation();
            }

            var tcs = new TaskCompletionSource<T>();
            var registration = default(CancellationTokenRegistration);
            bool queued;
            
            lock (_lock)
            {
                // Exit takes the same lock to swap out the queue. An operation is therefore either
                // queued before the swap and run by that exit, or it sees false here and runs
                // directly.
                queued = _isDisconnected;
                if (queued)
                {
                    // Lets Dispose cancel this caller's wait. The registration is disposed in the
                    // finally after the await.
                    registration = _disconnectionCts.Token.Register(() => tcs.TrySetCanceled());
                    // The wrapper passes the operation's result or exception to tcs, so the caller
                    // sees exactly what the operation produced.
                    _pendingSteamOperations.Enqueue(async () =>
                    {
                        try
                        {
                            var result = await operation();
                            tcs.TrySetResult(result);
                        }
                        catch (Exception ex)
                        {
                            tcs.TrySetException(ex);
                        }
                    });
                }
            }

            if (!queued)
            {
                return await operation();
            }

            _logger.LogDebug("Queued Steam operation for execution after reconnection");

            try
            {
                // Completes when Exit runs the wrapper, or ends with cancellation if Dispose fires
                // the token first.
                return await tcs.Task;
            }
            finally
            {
                registration.Dispose();
            }
        }

        /// <summary>
        /// Enter Steam disconnection mode
        /// </summary>
        private Task EnterSteamDisconnectionAsync()
        {
            lock (_lock)
            {
                if (_isDisconnected)
                {
                    // Only one disconnection may be active at a time. For example, a second
                    // ExecuteWithSteamDisconnectionAsync started while the first is running fails
                    // here.
                    throw new InvalidOperationException("Already in disconnected state");
                }

                if (_disposed)
                    throw new ObjectDisposedException(nameof(SteamDisconnectionService));

                _isDisconnected = true;
                _logger.LogInformation("Entering Steam disconnection mode");

                // The handler runs while _lock is held. Enter, Exit, queueing and Dispose on other
                // threads wait until it returns.
                DisconnectionStateChanged?.Invoke(this, new SteamDisconnectionStateChangedEventArgs(true));
            }

            // No asynchronous work is done here. The Task return only matches Exit's shape.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Exit Steam disconnection mode and run queued operations
        /// </summary>
        private async Task ExitSteamDisconnectionAsync()
        {
            List<Func<Task>> pendingOperations;
            
            lock (_lock)
            {
                if (!_isDisconnected)
                {
                    // Exit is reached from the Execute finally blocks and from
                    // ForceReconnectionAsync. Whichever runs second sees false and returns without
                    // raising the event again.
                    return; // Already exited
                }

                if (_disposed)
                    return;

                _isDisconnected = false;
                _logger.LogInformation("Exiting Steam disconnection mode");

                // Get pending operations before clearing
                pendingOperations = new List<Func<Task>>(_pendingSteamOperations);
                // The copy and clear happen under the lock after the flag is reset, so nothing can
                // be added between them.
                _pendingSteamOperations.Clear();
            }

            // Notify state change
            DisconnectionStateChanged?.Invoke(this, new SteamDisconnectionStateChangedEventArgs(false));

            // Process pending operations after reconnection
            if (pendingOperations.Count > 0)
            {
                _logger.LogInformation("Processing {Count} queued Steam operations after reconnection", pendingOperations.Count);
                // Runs on the exiting caller's flow, in the order the operations were queued.
                await ProcessPendingSteamOperationsAsync(pendingOperations);
            }
        }

        /// <summary>
        /// Process pending Steam operations after reconnection
        /// </summary>
        private async Task ProcessPendingSteamOperationsAsync(List<Func<Task>> operations)
        {
            // Process operations sequentially
            foreach (var operation in operations)
            {
                try
                {
                    // Each wrapper already catches its operation's exceptions. This catch keeps
                    // one failing delegate from stopping the rest.
                    await operation();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error executing queued Steam operation");
                }
            }
        }

        /// <summary>
        /// Force reconnection if needed
        /// </summary>
        public async Task ForceReconnectionAsync()
        {
            // This read is unlocked. Exit checks the flag again under the lock before doing
            // anything.
            if (_isDisconnected)
            {
                await ExitSteamDisconnectionAsync();
            }
        }

        /// <summary>
        /// Get count of queued operations waiting for reconnection
        /// </summary>
        public int QueuedOperationCount
        {
            get
            {
                lock (_pendingSteamOperations)
                {
                    return _pendingSteamOperations.Count;
                }
            }
        }

        public void Dispose()
        {
            // A repeated call returns here and does not cancel the already disposed token again.
            if (_disposed)
                return;

            _logger.LogInformation("Disposing SteamDisconnectionService");

            lock (_lock)
            {
                _disposed = true;
                _isDisconnected = false;
                // Queued wrappers are dropped without running. Their callers finish only through
                // the token cancellation that follows.
                _pendingSteamOperations.Clear();
            }
            
            _disconnectionCts.Cancel();
            _disconnectionCts.Dispose();

            // Removes all subscribers, so no further state-change notifications reach them.
            DisconnectionStateChanged = null;
        }
    }

    /// <summary>
    /// Event args for Steam disconnection state changes
    /// </summary>
    public class SteamDisconnectionStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// True when the mode is entered and false when it is left.
        /// </summary>
        public bool IsDisconnected { get; }

        public SteamDisconnectionStateChangedEventArgs(bool isDisconnected)
        {
            IsDisconnected = isDisconnected;
        }
    }
}
