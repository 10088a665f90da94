/*
 * Measures ICMP round-trip times to server addresses and keeps the newest result for each address
 * string in a concurrent cache. For a non-null address, MeasurePingAsync turns failed replies and
 * exceptions into failed results with LatencyMs -1 and caches them too. GetCachedPing and
 * GetCacheStats read that cache. StartPeriodicPing registers a named timer with TimerService whose
 * callback pings the whole server list at once and raises OnPingUpdated for each result. Dispose
 * sets a flag that stops new rounds, then removes the timer and empties the cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PelleZa.Models;

namespace PelleZa.Services
{
    public class PingService : IDisposable
    {
        private readonly ILogger<PingService> _logger;
        private readonly TimerService _timerService;
        private readonly ConcurrentDictionary<string, PingResult> _pingCache = new();
        private readonly object _lockObject = new();
        private bool _disposed = false;

        public PingService(
            ILogger<PingService> logger,
            TimerService timerService)
        {
            _logger = logger;
            _timerService = timerService;
        }

        /// <summary>
        /// A non-Success status such as TimedOut is not an exception here; the status name becomes
        /// ErrorMessage. Exceptions from Ping are caught and turned into failed results, so only a
        /// null address escapes to the caller. The cache key is the exact address string, and the
        /// newest result replaces any earlier one.
        /// </summary>
        public async Task<PingResult> MeasurePingAsync(string ipAddress, int timeoutMs = 5000)
        {
            ArgumentNullException.ThrowIfNull(ipAddress);

            var key = ipAddress;

            try
            {
                using var ping = new Ping();
                var reply = await ping.SendPingAsync(ipAddress, timeoutMs);

                // -1 marks a missing latency; successful replies carry RoundtripTime in
                // milliseconds.
                var latency = -1;
                if (reply.Status == IPStatus.Success)
                {
                    latency = (int)reply.RoundtripTime;
                }

                var result = new PingResult
                {
                    IsSuccess = reply.Status == IPStatus.Success,
                    LatencyMs = latency,
                    Timestamp = DateTime.UtcNow,
                    ErrorMessage = reply.Status != IPStatus.Success ? reply.Status.ToString() : null
                };

                // Cache the result
                _pingCache.AddOrUpdate(key, result, (k, v) => result);

                return result;
            }
            catch (Exception ex)
            {
                var result = new PingResult
                {
                    IsSuccess = false,
                    LatencyMs = -1,
                    Timestamp = DateTime.UtcNow,
                    ErrorMessage = ex.Message
                };

                _pingCache.AddOrUpdate(key, result, (k, v) => result);
                _logger.LogWarning(ex, "Error pinging {IpAddress}", ipAddress);

                return result;
            }
        }

        /// <summary>
        /// Returns the last result stored by MeasurePingAsync for exactly this string. Returns null
        /// if the address was never pinged or the cache has been cleared since.
        /// </summary>
        public PingResult? GetCachedPing(string ipAddress)
        {
            ArgumentNullException.ThrowIfNull(ipAddress);

            var key = ipAddress;
            return _pingCache.TryGetValue(key, out var result) ? result : null;
        }

        /// <summary>
        /// Does nothing once disposed. The callback closes over servers, so the same enumerable is
        /// enumerated again on every tick. The timer name is the one StopPeriodicPing removes.
        /// </summary>
        public void StartPeriodicPing(IEnumerable<ServerInfo> servers, int intervalSeconds = 30)
        {
            if (_disposed) return;

            // Stop any existing ping timer
            _timerService.RemoveTimer("PeriodicPing");

            // Create a new periodic ping timer
            _timerService.CreateTimer(
                "PeriodicPing",
                TimeSpan.FromSeconds(intervalSeconds),
                async () => await PingAllServersAsync(servers));
        }

        public void StopPeriodicPing()
        {
            _timerService.RemoveTimer("PeriodicPing");
            _logger.LogInformation("Stopped periodic ping");
        }

        /// <summary>
        /// Starts one ping per server at once and waits for all of them. The continuation runs only
        /// when a ping completes normally. If one faults, as with a null IpAddress, its
        /// continuation is cancelled, WhenAll throws and the error is logged here; the other pings
        /// still finish and raise their events.
        /// </summary>
        private async Task PingAllServersAsync(IEnumerable<ServerInfo> servers)
        {
            if (_disposed) return;

            var tasks = servers.Select(server =>
                MeasurePingAsync(server.IpAddress).ContinueWith(t =>
                {
                    if (t.IsCompletedSuccessfully)
                    {
                        // Subscribers receive the address and the same result MeasurePingAsync has
                        // already cached.
                        OnPingUpdated?.Invoke(server.IpAddress, t.Result);
                    }
                }, TaskContinuationOptions.OnlyOnRanToCompletion));

            try
            {
                await Task.WhenAll(tasks);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during batch ping operation");
            }
        }

        /// <summary>
        /// Raised only from periodic rounds, once per completed measurement; direct
        /// MeasurePingAsync calls do not raise it.
        /// </summary>
        public event Action<string, PingResult>? OnPingUpdated;

        public void ClearCache()
        {
            _pingCache.Clear();
        }

        public PingCacheStats GetCacheStats()
        {
            // ToList takes one snapshot, so all figures come from the same entries even while
            // pings update the cache. AverageLatency covers successes only: latencies 20 and 40
            // plus one failure give 3 entries, 2 successes, 1 failure and an average of 30. With
            // no successes the average is 0, and an empty cache reports DateTime.MinValue for both
            // timestamps.
            var results = _pingCache.Values.ToList();
            return new PingCacheStats
            {
                TotalEntries = results.Count,
                SuccessfulPings = results.Count(r => r.IsSuccess),
                FailedPings = results.Count(r => !r.IsSuccess),
                AverageLatency = results.Where(r => r.IsSuccess).Select(r => r.LatencyMs).DefaultIfEmpty(0).Average(),
                OldestEntry = results.Any() ? results.Min(r => r.Timestamp) : DateTime.MinValue,
                NewestEntry = results.Any() ? results.Max(r => r.Timestamp) : DateTime.MinValue
            };
        }

        /// <summary>
        /// Safe to call twice. The flag is set before the timer is removed, so StartPeriodicPing
        /// and any round starting afterwards return early.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            StopPeriodicPing();
            _pingCache.Clear();
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// LatencyMs is -1 whenever IsSuccess is false, Timestamp is UTC, and ErrorMessage is set only
    /// for failures.
    /// </summary>
    public class PingResult
    {
        public bool IsSuccess { get; set; }
        public int LatencyMs { get; set; }
        public DateTime Timestamp { get; set; }
        public string? ErrorMessage { get; set; }
    }

    public class PingCacheStats
    {
        public int TotalEntries { get; set; }
        public int SuccessfulPings { get; set; }
        public int FailedPings { get; set; }
        public double AverageLatency { get; set; }
        public DateTime OldestEntry { get; set; }
        public DateTime NewestEntry { get; set; }
    }
}
