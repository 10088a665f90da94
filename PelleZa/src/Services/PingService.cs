/*
 * Measures ICMP round-trip latency to server addresses and keeps only the newest result per
 * address in a concurrent cache that callers can read or summarise. A failed attempt is retried
 * once. StartPeriodicPing registers one named timer with TimerService. On each interval that timer
 * pings every given server in parallel and raises OnPingUpdated with each result. Starting again
 * replaces the earlier timer. Every outcome of MeasurePingAsync overwrites the cached entry for
 * that address, whether it is a success, a failed status or an exception. After Dispose, periodic
 * starts and batch runs return at once, but MeasurePingAsync itself still runs.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;
using PelleZa.Models;

namespace PelleZa.Services;

/// <summary>
/// Simplified ping service that uses TimerService for periodic measurement.
/// Uses .NET System.Net.NetworkInformation.Ping for ICMP.
/// Includes retry mechanism (up to 2 attempts) to reduce false negatives on single failures.
/// </summary>
public class PingService : IDisposable
{
    private readonly ILogger<PingService> _logger;
    private readonly TimerService _timerService;
    /// <summary>
    /// Keyed by the exact address string passed in, so the same host written two ways gets two
    /// separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, PingResult> _pingCache = new();
    private readonly object _lockObject = new();
    /// <summary>
    /// Set once by Dispose and checked by StartPeriodicPing and PingAllServersAsync, not by
    /// MeasurePingAsync.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Event fired when a ping result is available for a server.
    /// </summary>
    public event Action<string, PingResult>? OnPingUpdated;

    public PingService(
        ILogger<PingService> logger,
        TimerService timerService)
    {
        _logger = logger;
        _timerService = timerService;
    }

    /// <summary>
    /// Measure ping latency for a given IP address using ICMP.
    /// Performs up to 2 attempts to reduce false negatives.
    /// </summary>
    public async Task<PingResult> MeasurePingAsync(string ipAddress, int timeoutMs = 3000)
    {
        ArgumentNullException.ThrowIfNull(ipAddress);

        var key = ipAddress;
        Exception? lastException = null;
        // Two attempts in total: the first try, then one retry after a 50 ms pause.
        var maxRetries = 2;

        for (var attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                using var ping = new Ping();
                // TTL of 64 hops with the don't-fragment flag set.
                var pingOptions = new PingOptions(64, true);
                var buffer = new byte[32]; // 32-byte buffer
                var reply = await ping.SendPingAsync(ipAddress, timeoutMs, buffer, pingOptions);

                // Stays -1 unless the reply status is Success.
                var latency = -1;
                if (reply.Status == IPStatus.Success)
                {
                    // RoundtripTime is a long in milliseconds, narrowed to int here.
                    latency = (int)reply.RoundtripTime;
                    if (attempt > 1)
                    {
                        _logger.LogDebug("ICMP ping to {IpAddress} succeeded on retry {Attempt}: {LatencyMs}ms",
                            ipAddress, attempt, latency);
                    }
                    else
                    {
                        _logger.LogDebug("ICMP ping to {IpAddress}: {LatencyMs}ms (Status: {Status})", ipAddress, latency, reply.Status);
                    }

                    var result = new PingResult
                    {
                        IsSuccess = true,
                        LatencyMs = latency,
                        Timestamp = DateTime.UtcNow,
                        ErrorMessage = null
                    };
                    // Replaces any earlier entry, so the cache holds the last measurement rather
                    // than the best one.
                    _pingCache.AddOrUpdate(key, result, (k, v) => result);
                    return result;
                }
                else
                {
                    // Failed but not exception - will retry
                    if (attempt < maxRetries)
                    {
                        _logger.LogDebug("ICMP ping to {IpAddress} attempt {Attempt} failed: Status={Status}, will retry",
                            ipAddress, attempt, reply.Status);
                        await Task.Delay(50); // Small delay before retry
                        continue;
                    }

                    // Last retry failed
                    _logger.LogWarning("ICMP ping to {IpAddress} failed after {Attempt} attempts: Status={Status}",
                        ipAddress, attempt, reply.Status);

                    // A non-success status on the last attempt returns here. The code after the
                    // loop is reached only when the last attempt threw.
                    var result = new PingResult
                    {
                        IsSuccess = false,
                        LatencyMs = -1,
                        Timestamp = DateTime.UtcNow,
                        ErrorMessage = reply.Status.ToString()
                    };
                    _pingCache.AddOrUpdate(key, result, (k, v) => result);
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Exceptions never escape the loop. On the second attempt the loop ends and the
                // error result below carries this exception's message.
                lastException = ex;
                if (attempt < maxRetries)
                {
                    _logger.LogDebug(ex, "ICMP ping to {IpAddress} attempt {Attempt} threw exception, will retry",
                        ipAddress, attempt);
                    await Task.Delay(50);
                    continue;
                }
            }
        }

        // All retries exhausted - return final error result
        var errorResult = new PingResult
        {
            IsSuccess = false,
            LatencyMs = -1,
            Timestamp = DateTime.UtcNow,
            ErrorMessage = lastException?.Message ?? "ICMP ping failed after retries"
        };
        // The cached error text is the last exception's message.
        _pingCache.AddOrUpdate(key, errorResult, (k, v) => errorResult);

        _logger.LogWarning(lastException, "ICMP ping to {IpAddress} failed after {MaxRetries} attempts",
            ipAddress, maxRetries);

        return errorResult;
    }

    /// <summary>
    /// Get cached ping result for an IP address.
    /// </summary>
    public PingResult? GetCachedPing(string ipAddress)
    {
        ArgumentNullException.ThrowIfNull(ipAddress);
        return _pingCache.TryGetValue(ipAddress, out var result) ? result : null;
    }

    /// <summary>
    /// Start periodic ping measurements for multiple servers using TimerService.
    /// </summary>
    public void StartPeriodicPing(IEnumerable<ServerInfo> servers, int intervalSeconds = 30)
    {
        // The servers sequence is captured and enumerated again on every tick, so a live
        // collection's later changes show up in later rounds.
        if (_disposed) return;

        // Remove existing timer if any
        _timerService.RemoveTimer("PeriodicPing");

        // Create new timer using PelleZa's TimerService
        _timerService.CreateTimer(
            "PeriodicPing",
            TimeSpan.FromSeconds(intervalSeconds),
            async () => await PingAllServersAsync(servers)
        );
    }

    /// <summary>
    /// Stop periodic ping measurements.
    /// </summary>
    public void StopPeriodicPing()
    {
        // Also called from Dispose.
        _timerService.RemoveTimer("PeriodicPing");
        _logger.LogInformation("Stopped periodic ping");
    }

    /// <summary>
    /// Ping all servers asynchronously.
    /// </summary>
    private async Task PingAllServersAsync(IEnumerable<ServerInfo> servers)
    {
        if (_disposed) return;

        // Starts one measurement per server at once, each with a 3000 ms timeout. The continuation
        // raises OnPingUpdated only for a measurement that completed normally. A null address
        // faults its task, which cancels the continuation. Task.WhenAll then throws, and the catch
        // below logs that once for the batch.
        var tasks = servers.Select(server =>
            MeasurePingAsync(server.IpAddress, 3000)
                .ContinueWith(t =>
                {
                    if (t.IsCompletedSuccessfully)
                    {
                        OnPingUpdated?.Invoke(server.IpAddress, t.Result);
                    }
                },
                TaskContinuationOptions.OnlyOnRanToCompletion));

        try
        {
            // A round ends only when the slowest server has answered or exhausted both attempts:
            // about 2 × 3000 ms plus the 50 ms pause.
            await Task.WhenAll(tasks);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during batch ping operation");
        }
    }

    /// <summary>
    /// Clear ping cache
    /// </summary>
    public void ClearCache()
    {
        _pingCache.Clear();
    }

    /// <summary>
    /// Get ping cache statistics
    /// </summary>
    public PingCacheStats GetCacheStats()
    {
        // Snapshot of the values, so every count below uses the same set even while pings keep
        // updating the cache.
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

    public void Dispose()
    {
        // Repeat calls do nothing.
        if (_disposed) return;

        _disposed = true;
        StopPeriodicPing();
        _pingCache.Clear();
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// Ping result with timestamp
/// </summary>
public class PingResult
{
    /// <summary>
    /// False for both a non-success ICMP status and an exception. In both cases LatencyMs is -1 and
    /// ErrorMessage is set.
    /// </summary>
    public bool IsSuccess { get; set; }
    public int LatencyMs { get; set; }  // -1 for timeout
    public DateTime Timestamp { get; set; }
    /// <summary>
    /// The IPStatus name of a failed reply, or an exception message; null on success.
    /// </summary>
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Ping cache statistics
/// </summary>
public class PingCacheStats
{
    public int TotalEntries { get; set; }
    public int SuccessfulPings { get; set; }
    public int FailedPings { get; set; }
    /// <summary>
    /// Mean over successful entries only, 0 when there are none.
    /// </summary>
    public double AverageLatency { get; set; }
    public DateTime OldestEntry { get; set; }
    public DateTime NewestEntry { get; set; }
}
