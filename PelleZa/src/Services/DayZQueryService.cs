/*
 * Gathers a DayZ server's state over A2S. Each attempt runs one A2S_INFO exchange, retried with
 * rising timeouts, then a separately bounded A2S_RULES fetch whose failure only empties the mod
 * list and never marks the server offline. Library models are copied into a ServerData, and every
 * failure path returns a ServerData carrying Error, ErrorType and elapsed time instead of
 * throwing. Port resolution sends candidate query ports through a short-timeout variant of the
 * same query and accepts the first whose reported game port equals the requested one. It tries the
 * discovery service's listing before parallel probing. A batch method runs the full query for many
 * endpoints with at most ten in flight.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SteamServerQuery;
using SteamServerQuery.Exceptions;
using SteamServerQuery.Models;
using SteamServerQuery.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using PelleZa.DataContracts;
using PelleZa.Models;

namespace PelleZa.Services;

/// <summary>
/// DayZ Server Query Service using SteamServerQuery v4.0.
/// Queries DayZ game servers using Valve Source Query Protocol (A2S).
/// Provides comprehensive server data including mods, players, and environment info.
/// </summary>
public class DayZQueryService : IDisposable
{
    /// <summary>
    /// Application logger; it is also wrapped at construction so the query library logs through the
    /// same sink.
    /// </summary>
    private readonly ILogger<DayZQueryService> _logger;
    /// <summary>
    /// Adapter that passes library log output to _logger; it is built once and handed to every real
    /// client the default factory creates.
    /// </summary>
    private readonly SteamServerQuery.Logging.ILogger _steamLogger;
    /// <summary>
    /// Builds a fresh client for an (ip, port) pair; each query attempt calls it and disposes the
    /// result at the end of that attempt, so no client outlives one attempt.
    /// </summary>
    private readonly Func<string, int, IServerQueryClient> _clientFactory;

    // A2S_RULES fetch is bounded independently so a hung rules read cannot hold
    // the query past its overall budget. Rules are NON-ESSENTIAL metadata: a
    // failure logs a warning and the server stays online.
    private readonly int _rulesAttempts;
    /// <summary>
    /// Window for a single A2S_RULES attempt in milliseconds; each attempt gets the full window
    /// again, so 3 attempts of 4000 ms with 500 ms backoff can add up to 3*4000 + 2*500 = 13000 ms
    /// to one query.
    /// </summary>
    private readonly int _rulesAttemptTimeoutMs;
    /// <summary>
    /// Pause between rules attempts; zero or less skips the pause entirely.
    /// </summary>
    private readonly int _rulesBackoffMs;

    /// <summary>
    /// Initializes a new instance of the DayZQueryService.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    public DayZQueryService(ILogger<DayZQueryService> logger)
        : this(logger, clientFactory: null)
    {
    }

    /// <summary>
    /// Seam used by tests to supply a fake <see cref="IServerQueryClient"/>.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    /// <param name="clientFactory">Optional client factory (null = build real SteamServerQueryClient).</param>
    /// <param name="rulesAttempts">Max attempts for A2S_RULES.</param>
    /// <param name="rulesAttemptTimeoutMs">Per-attempt timeout for A2S_RULES.</param>
    /// <param name="rulesBackoffMs">Backoff between A2S_RULES attempts.</param>
    internal DayZQueryService(
        ILogger<DayZQueryService> logger,
        Func<string, int, IServerQueryClient>? clientFactory,
        int rulesAttempts = 3,
        int rulesAttemptTimeoutMs = 4000,
        int rulesBackoffMs = 500)
    {
        _logger = logger;
        // Created before the factory lambda is built; the lambda reads this field when it runs, so
        // every real client shares this one adapter.
        _steamLogger = new MicrosoftLoggerAdapter(logger);
        // A null factory selects the real client wrapped in SteamQueryClientAdapter, so the rest
        // of the class only talks to IServerQueryClient and tests can substitute their own
        // implementation.
        _clientFactory = clientFactory ?? ((ip, port) =>
            new SteamQueryClientAdapter(new SteamServerQueryClient(ip, port, logger: _steamLogger)));
        // Rules settings are stored unvalidated: an attempt count of zero or less makes
        // FetchRulesAsync skip its loop and return an empty rules result at once.
        _rulesAttempts = rulesAttempts;
        _rulesAttemptTimeoutMs = rulesAttemptTimeoutMs;
        _rulesBackoffMs = rulesBackoffMs;
    }

    /// <summary>
    /// Queries a DayZ server for complete server information.
    /// Up to three A2S_INFO attempts with progressive timeouts (1 s, 3 s, 10 s)
    /// and a 1 s backoff between attempts. Rules/mods are gathered by
    /// <see cref="FetchRulesAsync"/> under a tighter per-attempt bound.
    /// </summary>
    /// <param name="ipAddress">The server IP address.</param>
    /// <param name="queryPort">The server query port.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>DayZ server query response with complete server data.</returns>
    public Task<ServerData> QueryServerAsync(string ipAddress, int queryPort, CancellationToken cancellationToken = default)
    {
        // Progressive timeouts: 1s, 3s, 10s.
        int[] progressiveTimeouts = [1000, 3000, 10000];
        // Three attempts take one timeout each. If every A2S_INFO attempt times out, the worst
        // case is 1000 + 1000 backoff + 3000 + 1000 backoff + 10000 = 16000 ms before the timeout
        // result is returned.
        return QueryServerInternalAsync(ipAddress, queryPort, maxRetries: 3, retryBackoffMs: 1000, progressiveTimeoutsMs: progressiveTimeouts, cancellationToken);
    }

    /// <summary>
    /// Queries a DayZ server with fast timeout for port discovery probing.
    /// Used during query port resolution to quickly test candidate ports.
    /// </summary>
    /// <param name="ipAddress">The server IP address.</param>
    /// <param name="queryPort">The candidate query port to test.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>DayZ server query response if successful.</returns>
    private Task<ServerData> QueryServerFastAsync(string ipAddress, int queryPort, CancellationToken cancellationToken = default)
    {
        // Probing uses a single attempt with one 1.5 s A2S_INFO window so a silent candidate port
        // costs little; a port that answers still goes through the full rules fetch inside
        // QueryServerInternalAsync.
        const int fastTimeoutMs = 1500;  // 1.5 seconds - aggressive timeout for probing.
        var progressiveTimeouts = new[] { fastTimeoutMs };  // Fixed at 1.5s.
        // A backoff of 0 has no effect with one attempt, since retries only happen while attempt <
        // maxRetries.
        return QueryServerInternalAsync(ipAddress, queryPort, maxRetries: 1, retryBackoffMs: 0, progressiveTimeoutsMs: progressiveTimeouts, cancellationToken);
    }

    /// <summary>
    /// Shared engine for the full and fast queries. Each attempt builds its own client, races
    /// A2S_INFO against that attempt's timeout, then fetches rules and converts everything; success
    /// and failure alike come back as a ServerData, with failures described by Error and ErrorType.
    /// </summary>
    private async Task<ServerData> QueryServerInternalAsync(string ipAddress, int queryPort, int maxRetries, int retryBackoffMs, int[] progressiveTimeoutsMs, CancellationToken cancellationToken)
    {
        // ipAddress must be non-null; queryPort is not range-checked here and goes to the client
        // factory as given.
        ArgumentNullException.ThrowIfNull(ipAddress);

        // Endpoint and start time are fixed once for the whole call, so failure results report
        // elapsed time across all attempts and backoffs, not just the last attempt.
        var endpoint = new ServerEndpoint(ipAddress, queryPort);
        var startTime = DateTime.UtcNow;
        
        // Validate parameters.
        maxRetries = Math.Max(1, maxRetries);
        // A null or empty timeout list falls back to a single 3000 ms window, which the index
        // clamp then reuses for every attempt.
        if (progressiveTimeoutsMs == null || progressiveTimeoutsMs.Length == 0)
        {
            progressiveTimeoutsMs = new[] { 3000 };  // Default 3 seconds.
        }
        
        Exception? lastException = null;
        
        // Retry logic with progressive timeout: try up to maxRetries times.
        for (int attempt = 1; attempt <= maxRetries; attempt++)
        {
            // Exceptions from this attempt are sorted by the catch clauses below: timeout,
            // connection and socket failures retry, a SteamServerQueryException returns at once,
            // and anything else retries only when it looks transient.
            try
            {
                // Get timeout for this attempt (progressive).
                int timeoutMs = progressiveTimeoutsMs[Math.Min(progressiveTimeoutsMs.Length - 1, attempt - 1)];
                
                // The timeout index is attempt - 1 clamped to the last element. With [1000, 3000,
                // 10000], attempts 1..3 get 1 s, 3 s and 10 s, and any attempt beyond the array
                // length reuses 10 s.
                _logger.LogInformation(
                    "Querying DayZ server {IpAddress}:{QueryPort} using SteamServerQuery (attempt {Attempt}/{MaxRetries}, timeout: {TimeoutMs}ms)", 
                    ipAddress, queryPort, attempt, maxRetries, timeoutMs);

                // Create the query client for this server.
                using var client = _clientFactory(ipAddress, queryPort);
                
                // Create timeout and linked cancellation tokens.
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(timeoutMs));
                // The linked source cancels when either the caller's token or the per-attempt
                // timer fires, so the single Task.Delay below covers both.
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
                
                // A2S_INFO is started without any token; the race below against the linked token
                // is its only time bound.
                _logger.LogDebug(
                    "Calling A2S_INFO for {IpAddress}:{QueryPort} (timeout enforced externally: {TimeoutMs}ms)",
                    ipAddress, queryPort, timeoutMs);
                
                // Call A2S_INFO FIRST on the main client; the same client is reused for the rules query.
                var queryTask = client.GetDayZServerInfoAsync();

                // Start of the A2S_INFO measurement; it excludes client construction and the later
                // rules fetch.
                var queryStartTime = DateTime.UtcNow;
                // Wait for the query with external timeout monitoring
                var completedTask = await Task.WhenAny(queryTask, Task.Delay(Timeout.InfiniteTimeSpan, linkedCts.Token)).ConfigureAwait(false);
                
                // Task.Delay with an infinite span finishes only when the linked token cancels, so
                // if it wins the race the A2S_INFO call is still pending and must be abandoned.
                if (completedTask != queryTask)
                {
                    // Timeout occurred - close socket to cancel hanging query.
                    try
                    {
                        // Disposing the client is how the pending exchange is stopped, since it
                        // was started without a cancellation token.
                        client.Dispose();
                    }
                    catch { /* Ignore disposal errors - expected when interrupting hanging I/O. */ }
                    
                    // Suppress observation of the faulted query task (happens AFTER disposal).
                    queryTask.ContinueWith(t => { var _ = t.Exception; },
                        System.Threading.CancellationToken.None,
                        TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                        TaskScheduler.Default);
                    
                    lastException = new ServerQueryTimeoutException($"{ipAddress}:{queryPort}", timeoutMs);
                    _logger.LogWarning(
                        "A2S query timeout for {IpAddress}:{QueryPort} on attempt {Attempt}/{MaxRetries} (timeout: {TimeoutMs}ms)", 
                        ipAddress, queryPort, attempt, maxRetries, timeoutMs);
                    
                    // Retry with backoff if not last attempt.
                    if (attempt < maxRetries)
                    {
                        // The backoff waits on the caller's token only, not on the expired timeout
                        // token.
                        if (retryBackoffMs > 0)
                        {
                            await Task.Delay(retryBackoffMs, cancellationToken).ConfigureAwait(false);
                        }
                        // continue jumps straight to the next attempt; the code after this if runs
                        // only once the final attempt has timed out.
                        continue;
                    }
                    
                    // All retries exhausted - return failure response.
                    var timeoutQueryTime = (int)(DateTime.UtcNow - startTime).TotalMilliseconds;
                    // Final-timeout result. Error quotes the last attempt's window (10000 ms for
                    // the full query), while QueryLatencyMs is the wall time of all attempts and
                    // backoffs together.
                    return new ServerData
                    {
                        Endpoint = endpoint,
                        Timestamp = DateTime.UtcNow,
                        LastUpdated = DateTime.UtcNow,
                        Error = $"A2S timeout after {timeoutMs}ms (failed after {maxRetries} attempts)",
                        ErrorType = "Timeout",
                        QueryLatencyMs = timeoutQueryTime
                    };
                }
                
                // Await the A2S_INFO result - the client is still used for the rules query.
                var info = await queryTask.ConfigureAwait(false);

                // Time of the A2S_INFO exchange alone. Written once discovery ends and
                // carried on the returned data. A later rules/enrichment query never
                // feeds this back in, so it cannot collapse to 0.
                var infoLatencyMs = (int)(DateTime.UtcNow - queryStartTime).TotalMilliseconds;

                // Fetch rules (and the mod list) on a BOUNDED, INDEPENDENT path.
                // Rules are non-essential metadata: a rules failure never takes an
                // online server offline.
                var (rules, modListAvailable) = await FetchRulesAsync(
                    client, info.SteamId, ipAddress, queryPort, cancellationToken).ConfigureAwait(false);

                // Create complete data from available information using INTERNAL SteamServerQuery models
                var completeData = new SteamServerQuery.CompleteDayZServerData
                {
                    DayZServerInfo = info,
                    Rules = modListAvailable ? rules : null,
                    Players = new SteamServerQuery.Models.ServerPlayers
                    {
                        SteamId = info.SteamId
                    }
                };

                // ModCount logs 0 both when rules arrived with no mods and when the rules fetch
                // gave up.
                _logger.LogDebug("A2S_INFO and A2S_RULES completed - GameId: {GameId}, ModCount: {ModCount}",
                    completeData.DayZServerInfo.GameId, completeData.Rules?.Mods?.Count ?? 0);

                // Convert SteamServerQuery data to PelleZa ServerData.
                var serverData = new ServerData
                {
                    Endpoint = endpoint,
                    Timestamp = DateTime.UtcNow,
                    LastUpdated = DateTime.UtcNow
                };

                // Populate all fields from complete DayZ data.
                ConvertToServerData(completeData, serverData);

                // Mod availability is determined from the rules result, not from the
                // A2S_INFO response.
                serverData.ModListAvailable = modListAvailable;

                // A2S_INFO round-trip latency for this server, measured during the query.
                serverData.QueryLatencyMs = infoLatencyMs;

                // Two timings are kept apart: infoLatencyMs covers only A2S_INFO, while duration
                // covers every attempt plus rules. For example, an attempt that answers A2S_INFO
                // in 120 ms and then waits 4000 ms on rules reports QueryLatencyMs 120 and logs a
                // duration of roughly 4120.
                var duration = DateTime.UtcNow - startTime;
                _logger.LogInformation(
                    "Successfully queried DayZ server {IpAddress}:{QueryPort} - A2S_INFO {InfoMs}ms, full gather {Duration}ms (attempt {Attempt})",
                    ipAddress, queryPort, infoLatencyMs, duration.TotalMilliseconds, attempt);

                // Success ends the loop on this attempt; the ServerData may still carry an Error
                // set by ConvertToServerData if the copy failed partway.
                return serverData;
            }
            catch (ServerQueryTimeoutException ex)
            {
                // Timeout thrown by the client itself rather than detected by the race; it falls
                // through to the next iteration after the backoff, or out of the loop to the
                // summary result on the last attempt.
                lastException = ex;
                _logger.LogWarning(ex,
                    "A2S query timeout for {IpAddress}:{QueryPort} on attempt {Attempt}/{MaxRetries}",
                    ipAddress, queryPort, attempt, maxRetries);
                
                // Retry with backoff if not last attempt.
                if (attempt < maxRetries && retryBackoffMs > 0)
                {
                    await Task.Delay(retryBackoffMs, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (ServerConnectionException ex)
            {
                // Connection failures are treated as retryable, with the same backoff rule as
                // timeouts.
                lastException = ex;
                _logger.LogWarning(ex,
                    "A2S connection failed for {IpAddress}:{QueryPort} on attempt {Attempt}/{MaxRetries}",
                    ipAddress, queryPort, attempt, maxRetries);
                
                // Retry with backoff if not last attempt.
                if (attempt < maxRetries && retryBackoffMs > 0)
                {
                    await Task.Delay(retryBackoffMs, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                // Raw socket errors retry the same way; on the last attempt the loop ends and the
                // summary below reports this exception.
                lastException = ex;
                _logger.LogWarning(ex,
                    "Socket error for {IpAddress}:{QueryPort} on attempt {Attempt}/{MaxRetries}",
                    ipAddress, queryPort, attempt, maxRetries);
                
                // Retry with backoff if not last attempt.
                if (attempt < maxRetries && retryBackoffMs > 0)
                {
                    await Task.Delay(retryBackoffMs, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (SteamServerQueryException ex)
            {
                // Any other library error is treated as permanent: no further attempts are made,
                // and the returned data carries the exception's message and type name.
                _logger.LogError(ex, 
                    "SteamServerQuery failed for {IpAddress}:{QueryPort} (non-retryable error)", 
                    ipAddress, queryPort);
                
                return new ServerData
                {
                    Endpoint = endpoint,
                    Timestamp = DateTime.UtcNow,
                    LastUpdated = DateTime.UtcNow,
                    Error = ex.Message,
                    ErrorType = ex.GetType().Name,
                    QueryLatencyMs = (int)(DateTime.UtcNow - startTime).TotalMilliseconds
                };
            }
            catch (Exception ex)
            {
                // Recorded before the transient check so the after-loop summary has it if the
                // retry also fails.
                lastException = ex;
                _logger.LogWarning(ex, 
                    "Unexpected error querying DayZ server {IpAddress}:{QueryPort} on attempt {Attempt}/{MaxRetries}", 
                    ipAddress, queryPort, attempt, maxRetries);
                
                // Only retry on transient errors.
                var isTransientError = ex is SocketException ||
                                      ex is TimeoutException ||
                                      ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
                                      ex.Message.Contains("connection", StringComparison.OrdinalIgnoreCase);
                
                // Transient means a socket or timeout exception type, or a message containing
                // "timeout" or "connection" in any case: "Connection reset" qualifies, "Invalid
                // response header" does not. A retry also needs attempts left and a positive
                // backoff, so the fast path never retries here.
                if (isTransientError && attempt < maxRetries && retryBackoffMs > 0)
                {
                    await Task.Delay(retryBackoffMs, cancellationToken).ConfigureAwait(false);
                    continue;
                }
                
                // Non-transient errors, and transient ones with no retry left, return immediately
                // instead of reaching the summary below.
                _logger.LogError(ex, "Unexpected error querying DayZ server {IpAddress}:{QueryPort}", ipAddress, queryPort);
                
                return new ServerData
                {
                    Endpoint = endpoint,
                    Timestamp = DateTime.UtcNow,
                    LastUpdated = DateTime.UtcNow,
                    Error = ex.Message,
                    ErrorType = ex.GetType().Name,
                    QueryLatencyMs = (int)(DateTime.UtcNow - startTime).TotalMilliseconds
                };
            }
        }
        
        // If we reach here, all retries failed.
        var totalQueryTime = (int)(DateTime.UtcNow - startTime).TotalMilliseconds;
        // Reached only when the last attempt ended in one of the retryable catch clauses that do
        // not return.
        _logger.LogError(lastException, "Failed to query DayZ server {IpAddress}:{QueryPort} after {MaxRetries} attempts",
            ipAddress, queryPort, maxRetries);
        
        // Falls back to a generic message and the type "Unknown" when no exception was recorded.
        return new ServerData
        {
            Endpoint = endpoint,
            Timestamp = DateTime.UtcNow,
            LastUpdated = DateTime.UtcNow,
            Error = lastException?.Message ?? $"Failed after {maxRetries} attempts",
            ErrorType = lastException?.GetType().Name ?? "Unknown",
            QueryLatencyMs = totalQueryTime
        };
    }

    /// <summary>
    /// Attempts to resolve the actual query port that returns the expected game port.
    /// Probes multiple candidate query ports in parallel and returns the first one that matches.
    /// This handles the case where users provide a game port but we need to find the correct query port.
    /// </summary>
    /// <param name="ipAddress">Server IP address.</param>
    /// <param name="gamePort">Expected game port (what the server should report).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Tuple with (resolvedQueryPort, serverData) or (null, null) if no match found.</returns>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0305:Simplify collection initialization", Justification = ".")]
    public async Task<(int? queryPort, ServerData? data)> TryResolveQueryPortAsync(string ipAddress, int gamePort, CancellationToken cancellationToken = default)
    {
        // Entry marker, paired with the END marker logged before the no-match return.
        _logger.LogDebug(
            "===TryResolveQueryPortAsync START: IP={IpAddress}, GamePort={GamePort} ===",
            ipAddress, gamePort);

        // ipAddress must be non-null; a game port outside 1..65535 returns (null, null) without
        // any network traffic.
        ArgumentNullException.ThrowIfNull(ipAddress);

        if (gamePort < 1 || gamePort > 65535)
        {
            _logger.LogWarning("Invalid game port: {GamePort}", gamePort);
            return (null, null);
        }

        // Resolve discovery service locally to avoid injecting potentially heavy dependencies into the query service.
        var app = (App?)System.Windows.Application.Current;
        // The discovery service is looked up from the running WPF App's provider. With no current
        // application, no provider or no registration it is null, and resolution goes straight to
        // port probing.
        var discovery = app?.ServiceProvider?.GetService(typeof(ServerDiscoveryService)) as ServerDiscoveryService;

        // Build candidate query ports based on observed game-port mappings:
        // Common pattern: game port P => query port P+1 (e.g., 2402 -> 2403).
        // Fallback pattern: game port P => query port P (some servers return query packets on the game port).
        // Some operators also use fixed 27015/27016 ranges depending on host tooling.
        // Keep the list moderately small to avoid expensive full-range scans during repairs.
        var candidates = new List<int>(capacity: 8);
        // Local helper that drops out-of-range ports and duplicates and keeps first-insertion
        // order, which is also the order in which probe tasks are created.
        void AddCandidate(int p)
        {
            if (p < 1 || p > 65535) return;
            if (!candidates.Contains(p)) candidates.Add(p);
        }

        // Prefer non-obvious ordering: try +1 first, then +0, then a small +2..+10, then common 27015/27016.
        AddCandidate(gamePort + 1);
        // For game port 2302 the order is 2303, 2302, 2304..2312, 27016, 27015, which gives 13
        // candidates. Game port 65535 yields only 65535, 27016 and 27015, because every larger
        // port is rejected.
        AddCandidate(gamePort);
        for (int offset = 2; offset <= 10; offset++) AddCandidate(gamePort + offset);
        // The fixed ports are added last and only if absent: game port 27014 gives 27015, 27014,
        // 27016..27024, so these two calls add nothing and the list holds 11 entries.
        AddCandidate(27016);
        AddCandidate(27015);

        _logger.LogDebug(
            "Prepared {Count} candidate query ports for {IpAddress} game port {GamePort}: {Ports}",
            candidates.Count, ipAddress, gamePort, string.Join(", ", candidates));

        // Try Steam API first (if available)
        if (discovery != null)
        {
            // Any failure in the listing stage is caught below and only logged, so probing still
            // runs; a successful match returns from inside this block.
            try
            {
                // Step 1: Retrieve DayZ servers from Steam API for this IP.
                var steamServers = await discovery.GetServersAtAddressAsync(ipAddress, cancellationToken).ConfigureAwait(false);
                
                // FILTER STEAM API RESULTS: Keep only DayZ products for post-discovery analysis.
                var dayZOnly = steamServers.Where(s => 
                    s.GameDir.Equals("dayz", StringComparison.OrdinalIgnoreCase)
                ).ToList();
                
                // Only entries whose GameDir is "dayz", ignoring case, are considered in all three
                // passes that follow.
                _logger.LogDebug(
                    "[STEAM] Found {Count} DayZ servers from Steam API on {IpAddress}, looking for game port {GamePort}",
                    dayZOnly.Count, ipAddress, gamePort);

                // STEP 1: Try ALL Steam API servers first and check for GamePort match.
                // This happens BEFORE port probing to give Steam API highest priority.
                // Try each Steam API server's query port sequentially until we find GamePort match.
                // We need to query because the SERVERNAME can change but GamePort is what we match on.
                foreach (var server in dayZOnly)
                {
                    // CRITICAL: Check GamePort match BEFORE testing this QueryPort.
                    if (server.GamePort != gamePort)
                    {
                        // Pass one only tries listed entries whose advertised game port already
                        // equals the requested one.
                        continue;
                    }

                    // When the listing has no query port, the text after the last colon of Addr is
                    // used, so an Addr ending in ":27016" yields 27016; an Addr without a parsable
                    // port skips the entry.
                    int? queryPort = server.QueryPort;
                    if (!queryPort.HasValue && !string.IsNullOrEmpty(server.Addr))
                    {
                        var parts = server.Addr.Split(':');
                        if (parts.Length >= 2 && int.TryParse(parts[parts.Length - 1], out var parsed))
                        {
                            queryPort = parsed;
                        }
                        else
                        {
                            _logger.LogDebug("[STEAM] Skipping server - cannot parse query port from Addr: {Addr}", server.Addr);
                            continue;
                        }
                    }

                    // Covers entries that have neither a query port nor an Addr.
                    if (!queryPort.HasValue)
                    {
                        _logger.LogDebug("[STEAM] Skipping server - no query port information (GamePort: {GamePort})", server.GamePort);
                        continue;
                    }

                    // GamePort MATCHES: Now verify this QueryPort is actually reachable and returns data.
                    _logger.LogDebug(
                        "[STEAM] *** FOUND MATCH BY GAMEPORT *** Steam API GamePort {GamePort} matches, using QueryPort {QueryPort}",
                        server.GamePort, queryPort.Value);

                    // Fast probe this specific QueryPort to confirm it returns data.
                    var probeResult = await QueryServerFastAsync(ipAddress, queryPort.Value, cancellationToken).ConfigureAwait(false);
                    
                    // A listed match must still answer a fast A2S query; an empty ErrorType counts
                    // as success.
                    if (!string.IsNullOrEmpty(probeResult.ErrorType))
                    {
                        _logger.LogWarning(
                            "[STEAM] QueryPort {QueryPort} failed: {Error}, but Steam API GamePort matched, continuing to next server",
                            queryPort.Value, probeResult.ErrorType);
                        // A failed probe does not end pass one; a later listing entry with the
                        // same game port may still answer.
                        continue;
                    }

                    // SUCCESS: QueryPort returns data and GamePort matches - this is our winner.
                    _logger.LogDebug(
                        "[STEAM] *** SUCCESS *** QueryPort {QueryPort} returned data (Steam API GamePort {SteamGamePort} matched user GamePort {UserGamePort})",
                        queryPort.Value, server.GamePort, gamePort);
                    // The probe's own ServerData is returned, so the caller receives the fully
                    // gathered state along with the resolved port.
                    return (queryPort.Value, probeResult);
                }

                // STEP 2: No direct GamePort match found, try testing each QueryPort to see if ServerPort returns match.
                _logger.LogDebug(
                    "[STEAM] No direct GamePort match found, trying A2S ServerPort matching fallback");
                
                // Pass two ignores the listed game port and trusts the game port each server
                // reports over A2S, so entries already tried in pass one are probed again here.
                foreach (var server in dayZOnly)
                {
                    // Same query-port rule as pass one: the listed port first, otherwise the last
                    // colon-separated part of Addr.
                    int? queryPort = server.QueryPort;
                    if (!queryPort.HasValue && !string.IsNullOrEmpty(server.Addr))
                    {
                        var parts = server.Addr.Split(':');
                        if (parts.Length >= 2 && int.TryParse(parts[parts.Length - 1], out var parsed))
                        {
                            queryPort = parsed;
                        }
                        else
                        {
                            _logger.LogDebug("[STEAM] Skipping server - cannot parse query port from Addr: {Addr}", server.Addr);
                            continue;
                        }
                    }

                    if (!queryPort.HasValue)
                    {
                        _logger.LogDebug("[STEAM] Skipping server - no query port information (GamePort: {GamePort})", server.GamePort);
                        continue;
                    }

                    _logger.LogDebug(
                        "[STEAM] Testing Steam API server: GamePort={GamePort}, QueryPort={QueryPort}",
                        server.GamePort, queryPort.Value);

                    // Quick probe to see if this query port returns data with matching ServerPort (A2S)
                    var result = await QueryServerFastAsync(ipAddress, queryPort.Value, cancellationToken).ConfigureAwait(false);
                    
                    if (!string.IsNullOrEmpty(result.ErrorType))
                    {
                        _logger.LogDebug(
                            "[STEAM] QueryPort {QueryPort} failed: {Error}",
                            queryPort.Value, result.ErrorType);
                        continue;
                    }

                    _logger.LogDebug(
                        "[STEAM] QueryPort {QueryPort} returned ServerPort {ServerPort} (looking for {GamePort})",
                        queryPort.Value, result.ServerPort, gamePort);

                    // Check if the returned ServerPort matches what we're looking for (A2S ServerPort field)
                    if (result.ServerPort == gamePort)
                    {
                        _logger.LogDebug(
                            "[STEAM] *** FOUND MATCH BY SERVERPORT *** QueryPort {QueryPort} returns ServerPort {ServerPort} matching game port {GamePort}",
                            queryPort.Value, result.ServerPort, gamePort);
                        // A match on the A2S-reported port returns here without any parallel
                        // probing.
                        return (queryPort.Value, result);
                    }
                }
                
                _logger.LogWarning(
                    "[STEAM] None of the {Count} Steam API servers returned ServerPort matching game port {GamePort}. Will try fallback port probing.",
                    dayZOnly.Count, gamePort);
                
                // Add Steam API query ports to probe candidates as additional targets.
                foreach (var server in dayZOnly)
                {
                    // Pass three only appends the listed query ports to the candidate list,
                    // deduplicated by AddCandidate, so the parallel stage probes them alongside
                    // the computed ports.
                    int? queryPort = server.QueryPort;
                    if (!queryPort.HasValue && !string.IsNullOrEmpty(server.Addr))
                    {
                        var parts = server.Addr.Split(':');
                        if (parts.Length >= 2 && int.TryParse(parts[parts.Length - 1], out var parsed))
                        {
                            queryPort = parsed;
                        }
                        else
                        {
                            continue;
                        }
                    }

                    if (queryPort.HasValue)
                    {
                        AddCandidate(queryPort.Value);
                        _logger.LogDebug("[STEAM] Added Steam API QueryPort {QueryPort} to probe candidates",
                            queryPort.Value);
                    }
                }
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("Steam Web API key"))
            {
                // The filter matches on message text, so only a missing-key error is logged at
                // debug level and everything else goes to the warning below; both paths continue
                // to probing.
                _logger.LogDebug(
                    "Steam API key not configured, using port probing fallback for {IpAddress}:{GamePort}",
                    ipAddress, gamePort);
            }
            catch (Exception ex)
            {
                // Any other failure during the listing passes is logged, and probing continues
                // with the candidates gathered so far.
                _logger.LogWarning(ex,
                    "Failed to use Steam API for query port resolution on {IpAddress} game port {GamePort}, falling back to port probing",
                    ipAddress, gamePort);
            }
        }

        // STEP 2: Fallback to port probing if Steam API didn't work or wasn't available.
        _logger.LogDebug("===Starting port probing for {IpAddress} game port {GamePort} ===",
            ipAddress, gamePort);
        
        // Log all candidate ports we'll be probing.
        _logger.LogInformation(
            "Candidate ports to probe: {Ports}",
            string.Join(", ", candidates));

        // Create cancellation token source to cancel remaining probes when a match is found.
        using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // Parallel port probing.
        var token = cancellationTokenSource.Token;
        // At most four probes hold a slot at once. With 13 candidates and no answers, that is
        // about four waves of up to 1.5 s each.
        var semaphore = new SemaphoreSlim(initialCount: 4, maxCount: 4);
        // The elapsed times logged by the collector loop are measured from here, before any slot
        // is taken.
        var probeStartTime = DateTime.UtcNow;
        _logger.LogDebug(
            "[PROBE] Starting {Count} parallel port probes",
            candidates.Count);
        
        // Create probe tasks, each gated by the semaphore.
        var pending = candidates.Select(async port =>
        {
            // Taken before the slot wait, so a probe's logged duration includes time spent queued
            // behind other probes.
            var startTime = DateTime.UtcNow;
            
            // Waiting on the linked token means probes still queued when a match is found stop
            // here and never send a packet.
            await semaphore.WaitAsync(token).ConfigureAwait(false);
            try
            {
                _logger.LogDebug(
                    "[PROBE] Starting probe of port {Port} for {IpAddress} (expecting game port {GamePort})",
                    port, ipAddress, gamePort);
                
                // The linked token is passed on, so a match found by another probe also cancels
                // queries already running.
                var result = await QueryServerFastAsync(ipAddress, port, token).ConfigureAwait(false);
                var duration = (DateTime.UtcNow - startTime).TotalMilliseconds;
                
                // Failed queries come back as data with ErrorType set rather than as exceptions,
                // so this check, not the catch clauses, handles most silent ports.
                if (!string.IsNullOrEmpty(result.ErrorType))
                {
                    _logger.LogWarning(
                        "[PROBE] Port {Port} FAILED after {Duration}ms: {Error}",
                        port, duration, result.ErrorType);
                    // Null means "no usable answer"; the collector skips it and waits for the
                    // other probes.
                    return (((int Port, ServerData? Data)?)null);
                }
                
                _logger.LogDebug(
                    "[PROBE] Port {Port} SUCCESS after {Duration}ms - ServerPort: {ServerPort}, Expected GamePort: {GamePort}, Map: {Map}",
                    port, duration, result.ServerPort, gamePort, result.Map ?? "null");
                
                // Check if this is the matching port.
                if (result.ServerPort == gamePort)
                {
                    _logger.LogDebug(
                        "[PROBE] *** MATCH FOUND *** Port {Port} matches game port {GamePort}!",
                        port, gamePort);
                }
                else
                {
                    _logger.LogWarning(
                        "[PROBE] Port {Port} returned ServerPort {ServerPort} but expected {GamePort} - NO MATCH",
                        port, result.ServerPort, gamePort);
                }
                
                // Every answering port is returned, matching or not; the collector decides, and
                // keeps non-matches for the failure report.
                return ((int Port, ServerData? Data)?)(port, result);
            }
            catch (OperationCanceledException)
            {
                var duration = (DateTime.UtcNow - startTime).TotalMilliseconds;
                _logger.LogWarning(
                    "[PROBE] Port {Port} CANCELLED after {Duration}ms",
                    port, duration);
                // Cancellation after a match is expected and ends the probe as null.
                return (((int Port, ServerData? Data)?)null);
            }
            catch (Exception ex)
            {
                var duration = (DateTime.UtcNow - startTime).TotalMilliseconds;
                _logger.LogError(ex,
                    "[PROBE] Port {Port} EXCEPTION after {Duration}ms: {Message}", port, duration, ex.Message);
                return (((int Port, ServerData? Data)?)null);
            }
            finally
            {
                // Returns the slot so the next queued probe can start; exceptions from Release are
                // ignored.
                try { semaphore.Release(); } catch { }
            }
        }).ToList();

        // Servers that answered, whether or not they matched.
        var foundValidServers = new List<(int Port, ServerData? Data)>();

        // Wait for first matching result among probes.
        _logger.LogDebug("[PROBE] Waiting for port probe results... ({Count} pending)", pending.Count);
        
        // Results are taken in completion order, not candidate order, so a faster later candidate
        // can win over an earlier one that also matches.
        while (pending.Count > 0)
        {
            // Wait for any probe to complete.
            var completed = await Task.WhenAny(pending).ConfigureAwait(false);
            // Removing the finished task keeps WhenAny from returning it again and lets the loop
            // end once every probe is done.
            pending.Remove(completed);
            
            // The task is already complete, so this await returns at once with the probe's value.
            var result = await completed.ConfigureAwait(false);
            if (result == null)
            {
                _logger.LogDebug("[PROBE] Probe returned null, {Count} still pending", pending.Count);
                continue; // This probe failed, try others.
            }

            // Kept only to list ports, reported game ports and maps in the failure logs below.
            foundValidServers.Add(result.Value);
            
            var probeElapsed = (DateTime.UtcNow - probeStartTime).TotalMilliseconds;
            _logger.LogDebug(
                "[PROBE] Received result from port {Port}: ServerPort={ServerPort}, Expected={GamePort}, Elapsed={Elapsed}ms, {Remaining} pending",
                result.Value.Port, result.Value.Data.ServerPort, gamePort, probeElapsed, pending.Count);
            
            // Check if this result has the matching game port.
            if (result.Value.Data.ServerPort == gamePort)
            {
                // On a match the remaining probes are cancelled and left to finish on their own;
                // the method returns without awaiting them.
                var matchElapsed = (DateTime.UtcNow - probeStartTime).TotalMilliseconds;
                _logger.LogDebug(
                    "[PROBE] *** MATCH FOUND on port {Port} after {Duration}ms ***",
                    result.Value.Port, matchElapsed);
                
                // Cancel remaining probes - we found the answer.
                cancellationTokenSource.Cancel();
                
                // Return the matching result.
                return (result.Value.Port, result.Value.Data);
            }
            
            _logger.LogWarning(
                "[PROBE] Port {Port} ServerPort {ServerPort} != {GamePort}, continuing search...",
                result.Value.Port, result.Value.Data.ServerPort, gamePort);
        }
        
        var probeEnd = DateTime.UtcNow;
        var totalProbeDuration = (probeEnd - probeStartTime).TotalMilliseconds;
        
        // Separates ports that answered with the wrong game port from total silence, for logging
        // only; both cases end with (null, null).
        if (foundValidServers.Count > 0)
        {
            _logger.LogError(
                "[PROBE] *** FAILED *** Port probing found {Count} servers in {Duration}ms but NONE matched game port {GamePort} on {IpAddress}",
                foundValidServers.Count, totalProbeDuration, gamePort, ipAddress);
            _logger.LogError(
                "[PROBE] Probed ports: {Ports}",
                string.Join(", ", foundValidServers.Select(r => r.Port.ToString())));
            _logger.LogError(
                "[PROBE] Returned ServerPorts: {ServerPorts}",
                string.Join(", ", foundValidServers.Select(r => r.Data.ServerPort.ToString())));
            _logger.LogError(
                "[PROBE] Maps found: {Maps}",
                string.Join(", ", foundValidServers.Select(r => r.Data.Map ?? "null")));
        }
        else
        {
            _logger.LogError(
                "[PROBE] *** FAILED *** Port probing found NO servers on {IpAddress} for game port {GamePort} after {Duration}ms",
                ipAddress, gamePort, totalProbeDuration);
        }
        
        _logger.LogError(
            "=== TryResolveQueryPortAsync END: NO MATCH FOUND ===");
        // Neither stage found a match; the caller gets no port and no ServerData.
        return (null, null);
    }

    /// <summary>
    /// Queries multiple servers concurrently.
    /// </summary>
    /// <param name="servers">Collection of server endpoints to query.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Dictionary of query results keyed by server endpoint.</returns>
    public async Task<Dictionary<ServerEndpoint, ServerData>> QueryServersAsync(
        IEnumerable<ServerEndpoint> servers, 
        CancellationToken cancellationToken = default)
    {
        // Materialized once so the input sequence is enumerated a single time.
        var serverList = servers.ToList();
        
        // At most ten full queries run concurrently; each can run up to three A2S_INFO attempts
        // and three rules attempts while holding its slot.
        var semaphore = new SemaphoreSlim(10, 10); // Limit to 10 concurrent queries
        
        try
        {
            var tasks = serverList.Select(async server =>
            {
                // The wait sits outside the inner try, so a cancellation here is not turned into
                // error data and propagates to the caller through WhenAll.
                await semaphore.WaitAsync(cancellationToken);
                try
                {
                    // QueryServerAsync reports failures as data, so this catch handles only
                    // exceptions that escape it.
                    var result = await QueryServerAsync(server.IpAddress, server.QueryPort, cancellationToken);
                    return (server, result);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to query server {IpAddress}:{QueryPort}", 
                        server.IpAddress, server.QueryPort);
                    // This fallback result sets no QueryLatencyMs, unlike the results built inside
                    // the query itself.
                    return (server, new ServerData
                    {
                        Endpoint = server,
                        Timestamp = DateTime.UtcNow,
                        LastUpdated = DateTime.UtcNow,
                        Error = ex.Message,
                        ErrorType = ex.GetType().Name
                    });
                }
                finally
                {
                    // Released in finally so a failed query still frees its slot.
                    semaphore.Release();
                }
            });

            // WhenAll finishes only after every task has finished, so the semaphore is disposed
            // only once no query holds it.
            var results = await Task.WhenAll(tasks);
            var dictionary = new Dictionary<ServerEndpoint, ServerData>();
            
            foreach (var (endpoint, data) in results)
            {
                // Assigning through the indexer means endpoints that compare equal keep the last
                // result instead of throwing on a duplicate key.
                dictionary[endpoint] = data;
            }
            
            return dictionary;
        }
        finally
        {
            semaphore.Dispose(); // Of type SemaphoreSlim - dispose to prevent memory leaks.
        }
    }

    /// <summary>
    /// Gets the A2S_RULES key/value map and the mod list for a server as ONE
    /// bounded best-effort unit, kept entirely independent of discovery.
    ///
    /// Up to <see cref="_rulesAttempts"/> attempts, each individually bounded by
    /// <see cref="_rulesAttemptTimeoutMs"/>. Steam can take several seconds to
    /// answer A2S_RULES under load; a single 3-4 s window regularly missed it and
    /// the whole mod list was lost with the server. This is metadata. It is NOT
    /// the discovery concern: a failure here logs and returns an EMPTY result,
    /// so it cannot take an online server offline.
    ///
    /// On exhaustion: logs once and returns empty.
    /// Server was still reachable (A2S_INFO already succeeded) - only
    /// the mod list is missing, therefore the server stays online.
    /// </summary>
    private async Task<(ServerRules, bool)> FetchRulesAsync(
        IServerQueryClient client, ulong steamId, string ipAddress, int queryPort, CancellationToken cancellationToken)
    {
        // Each attempt reuses the client that already answered A2S_INFO. The loop ends on the
        // first successful read, on a non-retryable error, or after _rulesAttempts tries.
        for (var attempt = 1; attempt <= _rulesAttempts; attempt++)
        {
            // Kick the rules exchange off WITHOUT awaiting it directly, so an
            // unanswered rules request cannot hold the query forever.
            Task<ServerRules> rulesTask;
            try
            {
                rulesTask = client.GetServerRulesAsync(steamId, true);
            }
            catch (Exception ex)
            {
                // A synchronous throw from the call becomes a faulted task, so it goes through the
                // same handling as an asynchronous failure.
                rulesTask = Task.FromException<ServerRules>(ex);
            }

            // Bound ONLY this attempt.
            var completedTask = await Task.WhenAny(rulesTask, Task.Delay(_rulesAttemptTimeoutMs, cancellationToken)).ConfigureAwait(false);

            // If the delay wins, because of the timeout or caller cancellation, the attempt counts
            // as missed and the still-running rules task is left alone.
            if (completedTask != rulesTask)
            {
                // Timed out on this attempt. Abandon (do NOT block on or dispose
                // the in-flight exchange). Observe any later fault so it is not
                // logged as unobserved, then retry or exhaust.
                rulesTask.ContinueWith(t => { _ = t.Exception; },
                    CancellationToken.None,
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);

                _logger.LogWarning(
                    "A2S_RULES for {IpAddress}:{QueryPort} did not answer within {TimeoutMs}ms (attempt {Attempt}/{Max})",
                    ipAddress, queryPort, _rulesAttemptTimeoutMs, attempt, _rulesAttempts);
            }
            else
            {
                try
                {
                    // Success returns the rules with true, which QueryServerInternalAsync copies
                    // to ModListAvailable.
                    var rules = await rulesTask.ConfigureAwait(false);
                    return (rules, true);
                }
                catch (Exception ex) when (ex is ServerQueryTimeoutException
                                        or ServerConnectionException
                                        or SocketException)
                {
                    // Timeout, connection and socket faults fall through to the backoff and the
                    // next attempt.
                    _logger.LogWarning(
                        "A2S_RULES for {IpAddress}:{QueryPort} failed (attempt {Attempt}/{Max}): {Message}",
                        ipAddress, queryPort, attempt, _rulesAttempts, ex.Message);
                }
                catch (Exception ex)
                {
                    // Rules are best-effort. Anything else leaves the server
                    // online with no mod list rather than dropping it offline.
                    _logger.LogWarning(ex,
                        "A2S_RULES for {IpAddress}:{QueryPort} could not be read; keeping the server online without a mod list",
                        ipAddress, queryPort);
                    // Any other fault stops retrying at once; control falls to the exhaustion log
                    // and the empty result below.
                    break;
                }
            }

            // No backoff follows the final attempt, so exhaustion is reported without an extra
            // wait.
            if (attempt < _rulesAttempts && _rulesBackoffMs > 0)
            {
                await Task.Delay(_rulesBackoffMs, cancellationToken).ConfigureAwait(false);
            }
        }

        // Exhausted all attempts. One concise line, no stack trace - a rules /
        // mod-list gap is expected UDP loss, not a failure.
        _logger.LogWarning(
            "A2S_RULES for {IpAddress}:{QueryPort} unavailable after {Max} attempts; server stays online, mod list unknown",
            ipAddress, queryPort, _rulesAttempts);
        // The empty result keeps the server's SteamId and reports false, so callers can tell "no
        // mods" apart from "mod list unknown".
        return (new ServerRules { SteamId = steamId }, false);
    }

    /// <summary>
    /// Converts SteamServerQuery DayZ data to PelleZa ServerData format.
    /// Populates all available fields for future-proof data storage.
    /// </summary>
    /// <param name="completeData">The complete DayZ data from SteamServerQuery.</param>
    /// <param name="serverData">The target PelleZa ServerData object.</param>
    private void ConvertToServerData(SteamServerQuery.CompleteDayZServerData completeData, ServerData serverData)
    {

        // Everything runs in one try, so a fault leaves the fields set so far in place and records
        // the error on the same object instead of throwing.
        try
        {
            var dayZInfo = completeData.DayZServerInfo;
            var rules = completeData.Rules;
            // QueryServerInternalAsync fills only SteamId on this object. Each player entry that
            // is present has its Duration copied as total seconds, so 1 min 30 s becomes 90.
            var players = completeData.Players;

            // Basic server info.
            serverData.ServerName = dayZInfo.ServerName;
            serverData.Map = dayZInfo.Map;
            serverData.Game = dayZInfo.GameName;
            serverData.Players = dayZInfo.PlayersOnline;
            serverData.MaxPlayers = dayZInfo.MaxPlayers;
            serverData.Queue = dayZInfo.PlayersQueue;
            // The port the server reports: its game port when non-zero, otherwise Port, so
            // GamePort 0 with Port 2302 stores 2302. Port resolution compares this value with the
            // requested game port.
            serverData.ServerPort = dayZInfo.GamePort != 0 ? dayZInfo.GamePort : dayZInfo.Port;
            
            // Environment info.
            serverData.Environment = Convert.ToChar(dayZInfo.ServerOS).ToString();
            serverData.VAC = dayZInfo.VacSecured;
            serverData.PasswordProtected = dayZInfo.PasswordProtected;
            serverData.Version = dayZInfo.GameVersion;
            serverData.Keywords = dayZInfo.Keywords;

            // DayZ-specific metadata fields.
            serverData.GameId = dayZInfo.GameId;
            serverData.SteamId = dayZInfo.SteamId;
            serverData.Ping = dayZInfo.Ping;
            serverData.Shard = dayZInfo.Shard;
            serverData.TimeAcceleration = dayZInfo.TimeAcceleration;
            serverData.NightTimeAcceleration = dayZInfo.NightTimeAcceleration;
            serverData.InGameTime = dayZInfo.InGameTime;
            serverData.BattlEyeProtected = dayZInfo.BattlEyeProtected;
            serverData.ThirdPerson = dayZInfo.ThirdPerson;
            serverData.External = dayZInfo.External;
            serverData.PrivateHive = dayZInfo.PrivateHive;
            serverData.Modded = dayZInfo.Modded;
            serverData.Whitelist = dayZInfo.Whitelist;
            serverData.FlePatching = dayZInfo.FlePatching;
            serverData.NeedDlc = dayZInfo.NeedDlc;

            // Additional metadata in Metadata dictionary for backward compatibility.
            serverData.Metadata["PlayersQueue"] = dayZInfo.PlayersQueue;
            // Enum-like values are stored as strings; the queue count appears here as well as in
            // Queue.
            serverData.Metadata["ServerType"] = dayZInfo.ServerType.ToString();
            serverData.Metadata["ServerOS"] = dayZInfo.ServerOS.ToString();
            serverData.Metadata["SteamAppId"] = dayZInfo.SteamAppId;
            serverData.Metadata["QueryTimeUtc"] = dayZInfo.QueryTime;

            // Convert mods from rules with comprehensive debugging.
            var mods = rules?.Mods;
            _logger.LogDebug("Converting mods - Rules is null: {RulesNull}, Mods is null: {ModsNull}, ModCount: {ModCount}, GameId: {GameId}",
                rules == null, mods == null, mods?.Count ?? 0, dayZInfo.GameId);
            
            // If mods is null, rules query failed or server doesn't support A2S rules; the mod list stays empty.
            serverData.Mods = mods?.Select(mod => new PelleZa.Models.ServerMod
            {
                WorkshopId = mod.WorkshopId,
                Name = mod.Name,
                ModHash = mod.ModHash
            }).ToList() ?? new List<PelleZa.Models.ServerMod>();
            
            // A missing mod list becomes an empty list, so after this point Mods is never null and
            // the count is safe to read.
            _logger.LogInformation("Converted {ModCount} mods for server {ServerName} (GameId: {GameId})", 
                serverData.Mods.Count, serverData.ServerName, dayZInfo.GameId);

            // Convert players.
            serverData.PlayerData = new DayZPlayerData
            {
                Players = players?.Players?.Select(p => new DayZPlayer
                {
                    Name = p.Name,
                    Score = p.Score,
                    Duration = (float)p.Duration.TotalSeconds
                }).ToList() ?? new List<DayZPlayer>()
            };

            // Convert rules.
            serverData.Rules = rules?.Rules?.ToDictionary(kvp => kvp.Key, kvp => kvp.Value) ?? new Dictionary<string, string>();

            // Extract description from rules (if available) - respect 255 character limit
            // Check for both "description" (lowercase) and "Description" (capitalized) rule keys
            if (serverData.Rules.TryGetValue("description", out var description) || 
                serverData.Rules.TryGetValue("Description", out description))
            {
                // Validate description length (max 255 characters)
                var descriptionLength = description?.Length ?? 0;
                // Rules are copied into a new dictionary with the default case-sensitive comparer,
                // which is why both spellings of the key are tried, lowercase first. Longer values
                // are cut to their first 255 characters, so a 300-character description keeps 255.
                if (descriptionLength > 255)
                {
                    description = description?.Substring(0, 255);
                    _logger.LogWarning(
                        "A2S Server Info - Description length ({Length}) exceeds 255 characters. Truncating to 255. IP: {IpAddress}, QueryPort: {QueryPort}",
                        descriptionLength,
                        serverData.Endpoint?.IpAddress ?? "unknown",
                        serverData.Endpoint?.QueryPort ?? 0);
                }

                // A null value under the key stores an empty description.
                serverData.Description = description ?? string.Empty;
                _logger.LogInformation("✅ A2S Server Info - Description found: '{Description}' (Length: {DescriptionLength}), IP: {IpAddress}, QueryPort: {QueryPort}",
                    serverData.Description,
                    serverData.Description.Length,
                    serverData.Endpoint?.IpAddress ?? "unknown",
                    serverData.Endpoint?.QueryPort ?? 0);
            }
            else
            {
                // With no description key at all the field is also an empty string, never null.
                serverData.Description = string.Empty;
                
                // Debug: Log all available rule keys to see what DayZ actually sends
                if (serverData.Rules.Count > 0)
                {
                    // Only the first 15 keys are logged to keep the line short.
                    var availableKeys = string.Join(", ", serverData.Rules.Keys.Take(15));
                    _logger.LogDebug("A2S Server Info - No description field found. Available rule keys ({RuleCount} total, showing first 15): {RuleKeys}, IP: {IpAddress}, QueryPort: {QueryPort}",
                        serverData.Rules.Count,
                        availableKeys,
                        serverData.Endpoint?.IpAddress ?? "unknown",
                        serverData.Endpoint?.QueryPort ?? 0);
                }
            }

            // Add library rule/mod counts to available fields
            serverData.Metadata["RuleCount"] = serverData.Rules.Count;
            // The counts are taken after the defaults above, so they are zero rather than missing
            // when nothing arrived.
            serverData.Metadata["ModCount"] = serverData.Mods.Count;
            
            // Take the required DLC flags and creator DLC names from the rules.
            if (rules != null)
            {
                // Rules-based DLC data replaces the NeedDlc taken from A2S_INFO whenever a rules
                // object exists; after a failed rules fetch no rules object is passed in.
                serverData.RequiredDlcFlags = rules.DlcFlags;
                serverData.NeedDlc = rules.DlcFlags != 0;
                serverData.Metadata["CreatorDlcNames"] = rules.CreatorDlcs.Select(dlc => dlc.Name).ToArray();
            }
        }
        catch (Exception ex)
        {
            // The error fields are set on the object the caller already holds;
            // QueryServerInternalAsync still adds ModListAvailable and latency and returns it as
            // its success result.
            _logger.LogError(ex, "Failed to convert SteamServerQuery data - GameId: {GameId}", completeData?.DayZServerInfo?.GameId ?? 0);
            
            // Set error data.
            serverData.Error = ex.Message;
            serverData.ErrorType = ex.GetType().Name;
        }
    }

    /// <summary>
    /// Disposes the DayZ query service and releases all resources.
    /// </summary>
    public void Dispose()
    {
        // Per-query clients are disposed after each query; nothing is held here.
    }
}
