/*
 * Workshop item details (title, size, last update) from the Steam Web API, through SteamSource's
 * GetPublishedFileDetails query on the "steam-workshop" client. Answers are kept for a while in a
 * process-wide cache, so the mod list, the launch size check and the downloader do not ask Steam
 * again for the same ids; a caller can ask for a fresh answer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using PelleZa.Configuration;
using PelleZa.DataContracts;
using PelleZa.Sources;

namespace PelleZa.Services;

public sealed class SteamWorkshopApiService : IDisposable
{
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(15);
    private static readonly ConcurrentDictionary<long, (SteamModDetails Details, DateTime FetchedAt)> Cache = new();

    private readonly ILogger<SteamWorkshopApiService> _logger;
    private readonly SteamSource _source;

    public SteamWorkshopApiService(HttpClient httpClient, ILogger<SteamWorkshopApiService> logger, string steamWebApiKey)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        var config = new SteamSourceConfiguration
        {
            BaseUrl = httpClient.BaseAddress?.ToString().TrimEnd('/') ?? new SteamSourceConfiguration().BaseUrl,
            ApiKey = steamWebApiKey,
        };
        _source = new SteamSource(NullLogger<SteamSource>.Instance, Options.Create(config), httpClient);
    }

    /// <summary>Details of the given items, keyed by workshop id; ids Steam does not know are absent.</summary>
    public async Task<Dictionary<long, SteamModDetails>> GetModDetailsAsync(IEnumerable<long> workshopIds, bool useCache = true,
        CancellationToken cancellationToken = default)
    {
        var result = new Dictionary<long, SteamModDetails>();
        var missing = new List<long>();
        foreach (long id in workshopIds.Distinct())
        {
            if (useCache && Cache.TryGetValue(id, out var cached) && DateTime.UtcNow - cached.FetchedAt < CacheLifetime)
                result[id] = cached.Details;
            else
                missing.Add(id);
        }

        if (missing.Count > 0)
        {
            SteamData data = await _source.QueryModDetailsAsync(missing, cancellationToken).ConfigureAwait(false);
            foreach (var (id, details) in data.ModDetails)
            {
                Cache[id] = (details, DateTime.UtcNow);
                result[id] = details;
            }
            _logger.LogDebug("Steam Workshop details: {Fetched} fetched, {Cached} from cache",
                data.ModDetails.Count, result.Count - data.ModDetails.Count);
        }

        return result;
    }

    /// <summary>Details of one item, or null when Steam does not know it.</summary>
    public async Task<SteamModDetails?> GetModDetailsAsync(long workshopId, bool refreshCache = false)
    {
        var details = await GetModDetailsAsync([workshopId], useCache: !refreshCache).ConfigureAwait(false);
        return details.GetValueOrDefault(workshopId);
    }

    public void Dispose() => _source.Dispose();
}
