/*
 * Every 30 minutes, on the dispatcher thread that built the service, it loads the live and
 * verified discovered servers, keeps those whose UpdatedDate is at least four hours old, and
 * queries each one for its current name. Each query holds one of twenty semaphore slots from the
 * moment the loop takes it until UpdateSingleServerNameAsync releases it in its finally block, so
 * at most twenty run at once. A per-minute counter, shared under _lock, also caps starts at twenty
 * per clock minute. Hitting that cap pauses the loop for a minute and drops that server from the
 * cycle. A name that differs after trimming and cutting to 127 characters is saved on the
 * discovered server, stamping its UpdatedDate, and on the saved servers that use its name.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using PelleZa.Database;
using PelleZa.Data.Entities;
using PelleZa.DataContracts;
using System.Collections.Generic;

namespace PelleZa.Services
{
    /// <summary>
    /// Background service that refreshes the names of Discover servers
    /// Avoids creating too many database entries by querying in background and updating existing records
    /// </summary>
    public class DiscoverServerNameUpdateService : IDisposable
    {
        private readonly ILogger<DiscoverServerNameUpdateService> _logger;
        private readonly IDatabaseContextRunner _database;
        private readonly DayZQueryService _queryService;
        /// <summary>
        /// DispatcherTimer is bound to the dispatcher of the thread that constructs it, so the
        /// service must be created on a thread with a running dispatcher, and each Tick runs there.
        /// </summary>
        private readonly DispatcherTimer _updateTimer;
        /// <summary>
        /// Counts concurrent queries, not time: a slot taken in the loop comes back only when that
        /// server's update finishes or when the per-minute cap is hit.
        /// </summary>
        private readonly SemaphoreSlim _rateLimiter;
        private bool _disposed;
        /// <summary>
        /// Starts counted since _lastMinuteStart; read and written only inside _lock.
        /// </summary>
        private int _queriesThisMinute;
        private DateTime _lastMinuteStart = DateTime.UtcNow;
        private readonly object _lock = new object();
        
        // Configuration
        private const int MAX_QUERIES_PER_MINUTE = 20; // Limit queries to avoid rate limiting
        /// <summary>
        /// Compared against each server's UpdatedDate, not LastNameUpdateAttempt.
        /// </summary>
        private const int MIN_HOURS_BETWEEN_CHECKS = 4; // Only check servers every 4 hours

        public DiscoverServerNameUpdateService(
            ILogger<DiscoverServerNameUpdateService> logger,
            IDatabaseContextRunner database,
            DayZQueryService queryService)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _database = database ?? throw new ArgumentNullException(nameof(database));
            _queryService = queryService ?? throw new ArgumentNullException(nameof(queryService));
            
            // Initial and maximum count are both 20, so releasing more slots than were taken
            // throws SemaphoreFullException.
            _rateLimiter = new SemaphoreSlim(MAX_QUERIES_PER_MINUTE, MAX_QUERIES_PER_MINUTE);
            
            // Setup timer to run every 30 minutes
            _updateTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(30)
            };
            // The async lambda is an event handler, so an exception escaping it would reach the
            // dispatcher; UpdateDiscoverServerNamesAsync catches everything itself. The first tick
            // comes 30 minutes after Start, not at once.
            _updateTimer.Tick += async (s, e) => await UpdateDiscoverServerNamesAsync();
            _updateTimer.Start();

            _logger.LogInformation(
                "DiscoverServerNameUpdateService initialized - will update Discover server names every 30 minutes " +
                "(max {MaxPerMinute} queries/minute, min {MinHours} hours between checks per server)",
                MAX_QUERIES_PER_MINUTE, MIN_HOURS_BETWEEN_CHECKS);
        }

        /// <summary>
        /// Finds live, verified Discover servers not updated recently and attempts to get their proper names
        /// </summary>
        private async Task UpdateDiscoverServerNamesAsync()
        {
            // Only checked when a cycle starts.
            if (_disposed) return;

            try
            {
                _logger.LogDebug("Starting background Discover server name update cycle");

                // Get Discover servers that might benefit from name updates
                var serversToCheck = await _database.ExecuteAsync(async db =>
                {
                    // Loads every live, verified row; the age filter runs afterwards in memory.
                    return await db.DiscoveredServers
                        .Where(ds => ds.IsLive && ds.IsVerified)
                        .ToListAsync();
                });

                if (serversToCheck == null || serversToCheck.Count == 0)
                {
                    _logger.LogDebug("No Discover servers found to update");
                    return;
                }

                _logger.LogInformation("Found {Count} Discover servers to check for name updates", serversToCheck.Count);

                // Filter to servers that actually need updates
                var now = DateTime.UtcNow;
                // Example: UpdatedDate 08:00 and now 11:59 gives 3.98 hours, so the server waits;
                // at 12:00 it reaches 4.0 and is included. UpdatedDate is subtracted from UtcNow
                // as stored.
                var serversNeedingUpdate = serversToCheck
                    .Where(server =>
                        // Wait at least MIN_HOURS since database last updated
                        (now - server.UpdatedDate).TotalHours >= MIN_HOURS_BETWEEN_CHECKS
                    )
                    .ToList();

                if (serversNeedingUpdate.Count == 0)
                {
                    _logger.LogDebug("No Discover servers need name updates (all checked recently)");
                    return;
                }

                _logger.LogInformation(
                    "Updating names for {Count} Discover servers (rate-limited to {MaxPerMinute}/minute)",
                    serversNeedingUpdate.Count, MAX_QUERIES_PER_MINUTE);

                // Process servers with rate limiting
                var updateTasks = new List<Task>();
                foreach (var server in serversNeedingUpdate)
                {
                    // Wait on rate limiter (enforces MAX_QUERIES_PER_MINUTE)
                    await _rateLimiter.WaitAsync();

                    // Track queries per minute
                    var now2 = DateTime.UtcNow;
                    bool shouldPause = false;
                    lock (_lock)
                    {
                        // Reset counter if a new minute started
                        if (now2.Minute != _lastMinuteStart.Minute || (now2 - _lastMinuteStart).TotalMinutes >= 1)
                        {
                            _queriesThisMinute = 0;
                            _lastMinuteStart = now2;
                        }

                        // Check if we've hit the per-minute limit
                        if (_queriesThisMinute >= MAX_QUERIES_PER_MINUTE)
                        {
                            shouldPause = true;
                        }
                        else
                        {
                            _queriesThisMinute++;
                        }
                    }

                    // If rate limit exceeded, pause and reset
                    if (shouldPause)
                    {
                        // The slot taken above is returned here because no update will run to
                        // release it.
                        _rateLimiter.Release(); // Release this slot
                        _logger.LogDebug(
                            "Rate limit reached ({MaxPerMinute} queries/minute), pausing Discover name updates",
                            MAX_QUERIES_PER_MINUTE);

                        // Wait and reset counter
                        await Task.Delay(TimeSpan.FromMinutes(1));
                        lock (_lock)
                        {
                            _queriesThisMinute = 0;
                            _lastMinuteStart = DateTime.UtcNow;
                        }
                        // The skipped server stays due and can be picked up at a later tick.
                        continue; // Skip this server until the next cycle
                    }

                    // Queue server update
                    // Started without awaiting so queries overlap; the task now owns the slot
                    // taken above and releases it when done.
                    var task = UpdateSingleServerNameAsync(server);
                    updateTasks.Add(task);

                    // Small delay between starting new updates (don't block waiting for all)
                    await Task.Delay(100);
                }

                // Wait for all updates to complete
                await Task.WhenAll(updateTasks);

                _logger.LogInformation(
                    "Completed background Discover server name update cycle");
            }
            catch (Exception ex)
            {
                // Failures loading servers or running the loop are logged and end the cycle;
                // per-server failures are caught in UpdateSingleServerNameAsync and do not reach
                // here.
                _logger.LogError(ex, "Error in background Discover server name update cycle");
            }
        }

        /// <summary>
        /// Updates the name of a single Discover server by querying it with A2S
        /// </summary>
        private async Task UpdateSingleServerNameAsync(DiscoveredServer server)
        {
            try
            {
                // Query the server with timeout
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)); // Discover servers might be slower, allow 10s
                // The token cancels after ten seconds and bounds how long the resolution may take.
                var (resolvedPort, serverData) = await _queryService.TryResolveQueryPortAsync(server.ServerIp, server.ServerPort, cts.Token);

                // A response counts only when it exists and carries no ErrorType; otherwise the
                // server is left unchanged.
                if (serverData != null && string.IsNullOrEmpty(serverData.ErrorType))
                {
                    var newName = serverData.ServerName?.Trim();
                    if (!string.IsNullOrWhiteSpace(newName))
                    {
                        // Ensure name doesn't exceed 127 characters
                        if (newName.Length > 127)
                        {
                            // Example: a 140-character name keeps its first 127 characters.
                            newName = newName.Substring(0, 127);
                        }

                        // Only update if we got a valid name and it's different from current
                        if (server.FriendlyName != newName)
                        {
                            _logger.LogInformation(
                                "Updating Discover server name via A2S - IP: {Ip}:{Port}, OldName: '{OldName}' (Length: {OldLength}), NewName: '{NewName}' (Length: {NewLength})",
                                server.ServerIp, server.ServerPort, 
                                server.FriendlyName, server.FriendlyName?.Length ?? 0,
                                newName, newName.Length);

                            server.FriendlyName = newName;
                            // LastNameUpdateAttempt is stamped only when the name actually
                            // changed.
                            server.LastNameUpdateAttempt = DateTime.UtcNow;
                            // The stored UpdatedDate is what the four-hour filter reads, so it is
                            // stamped with the new name; saved servers that use the Discover name
                            // follow it.
                            await _database.ExecuteAsync(async db =>
                            {
                                var row = await db.DiscoveredServers.FirstOrDefaultAsync(d => d.Id == server.Id);
                                if (row == null) return;
                                row.FriendlyName = newName;
                                row.UpdatedDate = server.LastNameUpdateAttempt.Value;
                                foreach (var saved in await db.Servers.Where(s => s.DiscoveredServerId == server.Id && s.UseDiscoverName).ToListAsync())
                                    saved.Name = newName;
                                await db.SaveChangesAsync();
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged with the address and not rethrown, so one server cannot
                // end the cycle.
                _logger.LogWarning(ex, "Failed to update Discover server name for {Ip}:{Port}", 
                    server.ServerIp, server.ServerPort);
            }
            finally
            {
                // Always release rate limiter
                _rateLimiter.Release();
            }
        }

        public void Dispose()
        {
            // Calls after the first do nothing.
            if (_disposed) return;
            _disposed = true;

            // Stopping the timer prevents new cycles from starting.
            _updateTimer?.Stop();
            _rateLimiter?.Dispose();

            _logger.LogInformation("DiscoverServerNameUpdateService disposed");
        }
    }
}
