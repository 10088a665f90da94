using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PelleZa.Services
{
    /// <summary>
    /// Coordinates background tasks with proper cancellation and fire-and-forget handling.
    /// </summary>
    public class BackgroundTaskCoordinator : IBackgroundTaskCoordinator, IDisposable
    {
        /// <summary>
        /// One entry per task name; the last started task for a name owns the entry, and each task
        /// removes its own name when it finishes.
        /// </summary>
        private readonly ConcurrentDictionary<string, Task> _runningTasks = new();
        /// <summary>
        /// The linked source of the last started task for each name; CancelTask cancels it.
        /// </summary>
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _taskTokenSources = new();
        private CancellationTokenSource _cancellationTokenSource = new();
        private readonly ILogger<BackgroundTaskCoordinator> _logger;
        private bool _disposed;

        public BackgroundTaskCoordinator(ILogger<BackgroundTaskCoordinator> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Starts a background task with proper naming, cancellation, and exception logging.
        /// </summary>
        /// <param name="taskName">Unique name for the task (e.g., "UploadAnalytics", "CheckUpdates")</param>
        /// <param name="task">The task to execute</param>
        /// <param name="cancellationToken">Optional cancellation token (links with coordinator's token)</param>
        public Task StartTaskAsync(string taskName, Func<CancellationToken, Task> task, CancellationToken cancellationToken = default)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(BackgroundTaskCoordinator));
            }

            if (string.IsNullOrWhiteSpace(taskName))
            {
                throw new ArgumentException("Task name cannot be null or empty.", nameof(taskName));
            }

            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            if (_runningTasks.TryGetValue(taskName, out var existingTask))
            {
                // This only schedules a wait on the earlier task; it neither cancels nor awaits
                // it, so two tasks with the same name can run at once.
                var _ = Task.Run(() => existingTask);
            }

            // Cancelling either the coordinator or the caller's token cancels the task. The linked
            // source is never disposed, so it stays registered on both tokens.
            var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(
                _cancellationTokenSource.Token,
                cancellationToken);
            _taskTokenSources[taskName] = linkedSource;
            var combinedToken = linkedSource.Token;

            // Passing combinedToken to Task.Run means an already-cancelled token stops the
            // delegate from ever starting, so the finally block never runs for it.
            var startedTask = Task.Run(async () =>
            {
                try
                {
                    await task(combinedToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is expected, don't log as error
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Background task failed: {TaskName} - {Message}", taskName, ex.Message);
                }
                finally
                {
                    // Removes by name only: if a newer task with the same name has replaced this
                    // one, finishing this one drops the newer task's entry.
                    _runningTasks.TryRemove(taskName, out _);
                }
            }, combinedToken);

            // Written after Task.Run, so a task that finishes very quickly can remove its name
            // before this line adds it back, leaving a completed task in the map.
            _runningTasks[taskName] = startedTask;
            // Returns at once; failures are only logged inside the task and never reach the
            // caller.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Starts a background task and returns a value.
        /// </summary>
        public async Task<T> StartTaskAsync<T>(string taskName, Func<CancellationToken, Task<T>> task, CancellationToken cancellationToken = default)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(BackgroundTaskCoordinator));
            }

            if (string.IsNullOrWhiteSpace(taskName))
            {
                throw new ArgumentException("Task name cannot be null or empty.", nameof(taskName));
            }

            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            if (_runningTasks.TryGetValue(taskName, out var existingTask))
            {
                var _ = Task.Run(() => existingTask);
            }

            var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(
                _cancellationTokenSource.Token,
                cancellationToken);
            _taskTokenSources[taskName] = linkedSource;
            var combinedToken = linkedSource.Token;

            var startedTask = Task.Run(async () =>
            {
                try
                {
                    // Unlike the non-generic overload, cancellation and failures are rethrown here
                    // so the awaiting caller sees them.
                    return await task(combinedToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw; // Re-throw cancellation
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Background task failed: {TaskName} - {Message}", taskName, ex.Message);
                    throw; // Re-throw to allow caller to handle
                }
                finally
                {
                    _runningTasks.TryRemove(taskName, out _);
                }
            }, combinedToken);

            _runningTasks[taskName] = startedTask;
            // The caller awaits the result, so this overload runs in the background only relative
            // to the caller's own thread.
            return await startedTask.ConfigureAwait(false);
        }

        /// <summary>
        /// Cancels a specific background task by name.
        /// </summary>
        public void CancelTask(string taskName)
        {
            if (_disposed)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(taskName))
            {
                return;
            }

            if (_taskTokenSources.TryGetValue(taskName, out var source))
            {
                source.Cancel();
            }
        }

        /// <summary>
        /// Cancels all background tasks.
        /// </summary>
        public void CancelAllTasks()
        {
            if (_disposed)
            {
                return;
            }

            // Cancels every task started so far; later tasks link to the fresh source put in its place.
            Interlocked.Exchange(ref _cancellationTokenSource, new CancellationTokenSource()).Cancel();
        }

        /// <summary>
        /// Checks if a background task is currently running.
        /// </summary>
        public bool IsTaskRunning(string taskName)
        {
            if (_disposed)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(taskName))
            {
                return false;
            }

            // The completion check covers the short gap after a task finishes, before its finally
            // block removes the name.
            return _runningTasks.TryGetValue(taskName, out var task) && !task.IsCompleted;
        }

        /// <summary>
        /// Waits for a specific background task to complete.
        /// </summary>
        public async Task WaitForTaskCompletionAsync(string taskName, CancellationToken cancellationToken = default)
        {
            if (_disposed)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(taskName))
            {
                return;
            }

            if (_runningTasks.TryGetValue(taskName, out var task))
            {
                try
                {
                    // WaitAsync stops the wait when cancellationToken fires; the task keeps
                    // running. A task that ends cancelled is swallowed by the same catch.
                    await task.WaitAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Task was cancelled, expected
                }
            }
        }

        /// <summary>
        /// Disposes the coordinator and cancels all running tasks.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _cancellationTokenSource.Cancel();

            // Give tasks a chance to complete gracefully
            try
            {
                // Waits at most five seconds in total. A faulted task with any non-cancellation
                // exception makes WaitAll throw past the filter, so _disposed stays false.
                if (!Task.WaitAll(_runningTasks.Values.ToArray(), TimeSpan.FromSeconds(5)))
                {
                    _logger.LogWarning("Some background tasks did not complete within the timeout period");
                }
            }
            catch (AggregateException ex) when (ex.InnerExceptions.All(e => e is OperationCanceledException))
            {
                // Expected cancellations
            }

            _cancellationTokenSource.Dispose();
            // Set only after disposing the source; a concurrent call during the wait can still see
            // _disposed as false.
            _disposed = true;
        }
    }
}
