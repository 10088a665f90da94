/*
 * Serves A2S server data from a short-lived cache and queries DayZQueryService for the rest. One
 * query per endpoint runs at a time: callers asking for a server already being queried share that
 * query. Each endpoint has a circuit breaker (A2SCircuitBreakerConfig): after FailureThreshold
 * failed queries in a row the server is not queried again until ResetTimeout has passed, and
 * callers get a result carrying the error instead. The cache holds at most MaxA2SCacheSize
 * servers and is swept every CacheCleanupInterval.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PelleZa.Configuration;
using PelleZa.DataContracts;
using PelleZa.Services;

namespace PelleZa.Mixers;

/// <summary>
/// Every query result reaches the cache through QueryAndStoreAsync: it checks the endpoint's
/// breaker, calls DayZQueryService, turns an exception into a ServerData carrying the error,
/// updates the failure count, stores and trims the cache, then raises ServerDataUpdated. Failed
/// results are cached like good ones, so a failure is also served for 30 seconds. The cache, the
/// running queries and the breaker counts are shared by all callers and by the cleanup timer, which
/// runs until Dispose.
/// </summary>
public sealed class DataMixer : IDataMixer, IDisposable
{
    /// <summary>
    /// How long a query result is served from the cache before the server is asked again.
    /// </summary>
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromSeconds(30);

    private readonly ILogger<DataMixer> _logger;
    private readonly DayZQueryService _queryService;
    private readonly DataMixerConfiguration _config;
    private readonly ConcurrentDictionary<ServerEndpoint, ServerData> _cache = new();
    /// <summary>
    /// A plain dictionary, so every read and write of it happens under lock(_inFlight).
    /// </summary>
    private readonly Dictionary<ServerEndpoint, Task<ServerData>> _inFlight = new();
    private readonly ConcurrentDictionary<ServerEndpoint, BreakerState> _breakers = new();
    private readonly Timer _cleanupTimer;

    public event EventHandler<ServerDataRefreshEventArgs>? ServerDataUpdated;

    public DataMixer(ILogger<DataMixer> logger, DayZQueryService queryService, IOptions<DataMixerConfiguration> config)
    {
        _logger = logger;
        _queryService = queryService;
        _config = config.Value;
        // The timer first fires one CacheCleanupInterval after construction and then repeats on a
        // pool thread, alongside any running queries.
        _cleanupTimer = new Timer(_ => CleanupExpiredCache(), null, _config.CacheCleanupInterval, _config.CacheCleanupInterval);
    }

    public async Task<ServerData?> GetServerDataAsync(string ipAddress, int queryPort, CancellationToken cancellationToken = default)
    {
        var endpoint = new ServerEndpoint(ipAddress, queryPort);
        if (TryGetFresh(endpoint, out var cached))
        {
            return cached;
        }

        // WaitAsync only ends this caller's wait on cancellation; the shared query keeps running
        // and still fills the cache for the next caller.
        return await QueryAsync(endpoint).WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerData?> ForceRefreshAsync(string ipAddress, int queryPort, CancellationToken cancellationToken = default)
    {
        return await QueryAsync(new ServerEndpoint(ipAddress, queryPort)).WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<Dictionary<ServerEndpoint, ServerData>> GetMultipleServersDataAsync(IEnumerable<ServerEndpoint> endpoints, CancellationToken cancellationToken = default)
    {
        var results = new Dictionary<ServerEndpoint, ServerData>();
        var pending = new List<(ServerEndpoint Endpoint, Task<ServerData> Query)>();
        // Duplicate endpoints are checked and queried once and keep one entry in the result.
        foreach (var endpoint in endpoints.Distinct())
        {
            if (TryGetFresh(endpoint, out var cached))
            {
                results[endpoint] = cached;
            }
            else
            {
                pending.Add((endpoint, QueryAsync(endpoint)));
            }
        }

        // All pending queries are awaited together, so the Result reads below do not block; a
        // cancellation throws here and returns no partial results.
        await Task.WhenAll(pending.Select(p => p.Query)).WaitAsync(cancellationToken).ConfigureAwait(false);
        foreach (var (endpoint, query) in pending)
        {
            results[endpoint] = query.Result;
        }

        return results;
    }

    public void CleanupExpiredCache()
    {
        var now = DateTime.UtcNow;
        var removed = 0;
        foreach (var entry in _cache)
        {
            // Uses the same 30-second limit as TryGetFresh, so an entry is swept exactly when it
            // stops being served. It is counted only if this sweep removed it.
            if (now - entry.Value.LastUpdated >= CacheLifetime && _cache.TryRemove(entry.Key, out _))
            {
                removed++;
            }
        }

        if (removed > 0)
        {
            _logger.LogDebug("Removed {Count} expired server entries from the cache", removed);
        }
    }

    public void Dispose()
    {
        _cleanupTimer.Dispose();
    }

    private bool TryGetFresh(ServerEndpoint endpoint, out ServerData data)
    {
        return _cache.TryGetValue(endpoint, out data!) && DateTime.UtcNow - data.LastUpdated < CacheLifetime;
    }

    /// <summary>
    /// Joins the query already running for this endpoint, or starts one. The query itself is not
    /// tied to any caller's token, so one caller giving up does not cancel it for the others.
    /// </summary>
    private Task<ServerData> QueryAsync(ServerEndpoint endpoint)
    {
        // Looking up and adding a running query under one lock keeps two callers from starting two
        // queries for the same endpoint.
        lock (_inFlight)
        {
            if (!_inFlight.TryGetValue(endpoint, out var running))
            {
                // The lock taken in the finally block can only be acquired after this lock is
                // released, once the task is recorded below. Without Task.Run, a synchronous
                // finish, such as the open-breaker return, would run the finally on this thread
                // first. The reentrant lock would let it remove the entry before it was added,
                // leaving a completed task in the map for good.
                running = Task.Run(async () =>
                {
                    try
                    {
                        return await QueryAndStoreAsync(endpoint).ConfigureAwait(false);
                    }
                    finally
                    {
                        lock (_inFlight)
                        {
                            _inFlight.Remove(endpoint);
                        }
                    }
                });
                _inFlight[endpoint] = running;
            }

            return running;
        }
    }

    private async Task<ServerData> QueryAndStoreAsync(ServerEndpoint endpoint)
    {
        var breaker = _breakers.GetOrAdd(endpoint, _ => new BreakerState());
        var breakerConfig = _config.A2SCircuitBreakerConfig;
        lock (breaker)
        {
            // With threshold 5 and reset 1 minute, a fifth failure at 12:00:00 blocks queries
            // until 12:01:00. This early return is not cached and raises no event.
            if (breaker.Failures >= breakerConfig.FailureThreshold && DateTime.UtcNow - breaker.OpenedAt < breakerConfig.ResetTimeout)
            {
                _logger.LogDebug("Not querying {IpAddress}:{QueryPort}: it failed {Failures} times in a row", endpoint.IpAddress, endpoint.QueryPort, breaker.Failures);
                return new ServerData
                {
                    Endpoint = endpoint,
                    Timestamp = DateTime.UtcNow,
                    LastUpdated = DateTime.UtcNow,
                    Error = $"Server did not answer its last {breaker.Failures} queries; next try after {breaker.OpenedAt + breakerConfig.ResetTimeout:HH:mm:ss} UTC",
                    ErrorType = "CircuitOpen"
                };
            }
        }

        ServerData data;
        try
        {
            data = await _queryService.QueryServerAsync(endpoint.IpAddress, endpoint.QueryPort).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Query of {IpAddress}:{QueryPort} failed", endpoint.IpAddress, endpoint.QueryPort);
            data = new ServerData
            {
                Endpoint = endpoint,
                Timestamp = DateTime.UtcNow,
                LastUpdated = DateTime.UtcNow,
                Error = ex.Message,
                ErrorType = ex.GetType().Name
            };
        }

        lock (breaker)
        {
            // One success clears the count. After the reset timeout, a failed retry takes the
            // count from 5 to 6, which is still at least the threshold, so OpenedAt moves on and
            // the server waits another full timeout.
            if (string.IsNullOrEmpty(data.Error))
            {
                breaker.Failures = 0;
            }
            else if (++breaker.Failures >= breakerConfig.FailureThreshold)
            {
                breaker.OpenedAt = DateTime.UtcNow;
            }
        }

        _cache[endpoint] = data;
        // Past the limit, the entries with the oldest LastUpdated are dropped. With a limit of 100
        // and 103 entries, the 3 oldest go.
        if (_cache.Count > _config.MaxA2SCacheSize)
        {
            foreach (var oldest in _cache.OrderBy(c => c.Value.LastUpdated).Take(_cache.Count - _config.MaxA2SCacheSize).ToList())
            {
                _cache.TryRemove(oldest.Key, out _);
            }
        }

        try
        {
            // Handlers run on the query's pool thread. A handler's exception is only logged, so
            // the result still reaches every waiting caller.
            ServerDataUpdated?.Invoke(this, new ServerDataRefreshEventArgs(endpoint, data));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "A ServerDataUpdated handler failed for {IpAddress}:{QueryPort}", endpoint.IpAddress, endpoint.QueryPort);
        }

        return data;
    }

    private sealed class BreakerState
    {
        public int Failures;
        public DateTime OpenedAt;
    }
}
