/*
 * Fetches Steam Workshop item details for a set of workshop ids. It returns them keyed by id
 * inside a timestamped SteamData, together with how long the query took. The public entry first
 * takes a slot from each of two semaphores sized from configuration. It then splits the ids into
 * batches of 50, posts each batch as a form to the GetPublishedFileDetails endpoint, and parses
 * the JSON reply into SteamModDetails. A batch that fails with SteamApiException is logged and
 * dropped, so the result may hold fewer entries than ids requested, while other errors end the
 * whole query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PelleZa.Configuration;
using PelleZa.DataContracts;

namespace PelleZa.Sources;

/// <summary>
/// Implementation of ISteamSource that queries the Steam Web API for Zomboid mod details.
/// </summary>
public class SteamSource(
    ILogger<SteamSource> logger,
    IOptions<SteamSourceConfiguration> config,
    HttpClient httpClient
) : ISteamSource, IDisposable
{
    private readonly ILogger<SteamSource> _logger = logger;
    /// <summary>
    /// config.Value is read once here, so this instance keeps the settings object it saw at
    /// construction.
    /// </summary>
    private readonly SteamSourceConfiguration _config = config.Value;
    private readonly HttpClient _httpClient = httpClient;
    /// <summary>
    /// Initial and maximum count both equal RateLimitPerSecond, so that many queries may hold it at
    /// once; SemaphoreSlim throws if the configured value is zero or less.
    /// </summary>
    private readonly SemaphoreSlim _rateLimiter = new(
        config.Value.RateLimitPerSecond,
        config.Value.RateLimitPerSecond
    );
    /// <summary>
    /// Sized from MaxConcurrentRequests; it is taken first and held for the whole query, including
    /// logging and exception wrapping.
    /// </summary>
    private readonly SemaphoreSlim _concurrencyLimiter = new(
        config.Value.MaxConcurrentRequests,
        config.Value.MaxConcurrentRequests
    );

    /// <inheritdoc />
    public async Task<SteamData> QueryModDetailsAsync(IEnumerable<long> workshopIds, CancellationToken cancellationToken = default)
    {
        // A cancelled wait throws before the try, so the Release in the finally runs only when a
        // slot was actually taken.
        await _concurrencyLimiter.WaitAsync(cancellationToken);
        try
        {
            // Count() enumerates workshopIds, and a lazily built sequence is enumerated again for
            // the success log and for the batching.
            _logger.LogInformation("Starting Steam Workshop query for {ModCount} mods", workshopIds.Count());

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Timestamp marks the start of the query in UTC, not the time the reply arrived.
            var steamData = new SteamData
            {
                Timestamp = DateTime.UtcNow
            };

            try
            {
                // Apply rate limiting
                await _rateLimiter.WaitAsync(cancellationToken);
                // The rate slot is held across all batches and released even when the HTTP work
                // throws.
                try
                {
                    // Query Steam Workshop API
                    var modDetails = await QuerySteamWorkshopApiAsync(workshopIds, cancellationToken);
                    
                    steamData.ModDetails = modDetails;
                }
                finally
                {
                    _rateLimiter.Release();
                }

                stopwatch.Stop();
                // QueryDuration is set only on success, and it includes the wait for the rate slot
                // plus every batch.
                steamData.QueryDuration = stopwatch.Elapsed;

                _logger.LogInformation("Steam Workshop query successful for {ModCount} mods in {Duration}ms", workshopIds.Count(), stopwatch.Elapsed.TotalMilliseconds);

                return steamData;
            }
            catch (Exception ex) when (ex is not SteamNetworkException && ex is not SteamApiException
                && !(ex is OperationCanceledException && cancellationToken.IsCancellationRequested))
            {
                // Reached for anything except the two Steam exception types or a cancellation
                // requested through this token. For example, an HttpRequestException from
                // SendAsync, an HttpClient timeout (which cancels without this token), or a
                // FormatException from an id string all surface here with the original as inner
                // exception.
                throw new SteamUnexpectedException("Unexpected error querying Steam Workshop", ex);
            }
        }
        finally
        {
            _concurrencyLimiter.Release();
        }
    }

    /// <inheritdoc />
    public async Task<SteamData> QueryModDetailsAsync(long workshopId, CancellationToken cancellationToken = default)
    {
        // Wraps the single id in a one-element collection so it goes through the same limiting,
        // batching and error handling.
        return await QueryModDetailsAsync([workshopId], cancellationToken);
    }

    /// <summary>
    /// Queries the Steam Workshop API for multiple mods.
    /// </summary>
    private async Task<Dictionary<long, SteamModDetails>> QuerySteamWorkshopApiAsync(
        IEnumerable<long> workshopIds,
        CancellationToken cancellationToken)
    {
        // The ids are materialised once, so Chunk runs over a fixed list.
        var workshopIdList = workshopIds.ToList();
        var result = new Dictionary<long, SteamModDetails>();

        // Process in batches to respect Steam API limits
        const int batchSize = 50;
        
        // Chunk yields arrays of at most 50, so 120 ids give batches of 50, 50 and 20. The batches
        // are sent one after another; empty input sends no request and returns an empty
        // dictionary.
        var batches = workshopIdList.Chunk(batchSize);

        foreach (var batch in batches)
        {
            try
            {
                var batchResults = await QuerySteamWorkshopBatchAsync(batch, cancellationToken);
                foreach (var kvp in batchResults)
                {
                    // Indexer assignment means an id returned by more than one batch keeps the
                    // later details instead of throwing.
                    result[kvp.Key] = kvp.Value;
                }
            }
            catch (SteamApiException ex)
            {
                // Only SteamApiException (an error status or a bad reply shape) is absorbed here,
                // and that batch's ids are simply absent from the result. Any other exception ends
                // the loop and reaches the caller.
                _logger.LogWarning(ex, "Failed to query batch of {Count} mods from Steam Workshop", batch.Length);
                // Continue with next batch
            }
        }

        return result;
    }

    /// <summary>
    /// Queries a single batch from the Steam Workshop API.
    /// </summary>
    private async Task<Dictionary<long, SteamModDetails>> QuerySteamWorkshopBatchAsync(
        long[] workshopIds,
        CancellationToken cancellationToken)
    {
        var apiUrl = $"{_config.BaseUrl}/ISteamRemoteStorage/GetPublishedFileDetails/v1/";
        
        // The form sends key, then itemcount, then one indexed entry per id. For example, ids 111
        // and 222 give itemcount=2, publishedfileids[0]=111 and publishedfileids[1]=222.
        var parameters = new List<KeyValuePair<string, string>>
        {
            new("key", _config.ApiKey),
            new("itemcount", workshopIds.Length.ToString())
        };

        // Add workshop IDs as array parameters
        for (int i = 0; i < workshopIds.Length; i++)
        {
            parameters.Add(new($"publishedfileids[{i}]", workshopIds[i].ToString()));
        }

        var form = new FormUrlEncodedContent(parameters);
        using var request = new HttpRequestMessage(HttpMethod.Post, apiUrl)
        {
            Content = form
        };

        // The header is set on this request only, so the shared HttpClient's default headers stay
        // untouched.
        request.Headers.Add("User-Agent", "PelleZa/1.0");

        using var response = await _httpClient.SendAsync(request, cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            // The error body is placed in the message so the server's stated reason appears in the
            // logged warning.
            var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new SteamApiException($"Steam API returned {response.StatusCode}: {errorContent}");
        }

        var jsonContent = await response.Content.ReadAsStringAsync(cancellationToken);
        return ParseSteamApiResponse(jsonContent);
    }

    /// <summary>
    /// Parses the Steam Web API response and extracts mod details.
    /// </summary>
    private Dictionary<long, SteamModDetails> ParseSteamApiResponse(string jsonContent)
    {
        try
        {
            // Parse throws JsonException on malformed text, and the catch below turns it into
            // SteamApiException so only this batch is skipped.
            using var document = JsonDocument.Parse(jsonContent);
            var root = document.RootElement;

            // The reply must contain root.response.publishedfiledetails; if either level is
            // missing, the batch counts as failed.
            if (!root.TryGetProperty("response", out var responseElement))
            {
                throw new SteamApiException("Invalid Steam API response: missing 'response' property");
            }

            if (!responseElement.TryGetProperty("publishedfiledetails", out var detailsArray))
            {
                throw new SteamApiException("Invalid Steam API response: missing 'publishedfiledetails' property");
            }

            var result = new Dictionary<long, SteamModDetails>();

            // EnumerateArray throws InvalidOperationException if publishedfiledetails is not an
            // array, and that is not a JsonException, so it escapes as an unexpected error.
            foreach (var detailElement in detailsArray.EnumerateArray())
            {
                // The key is taken from each item's own publishedfileid, not from the requested
                // ids. GetProperty throws KeyNotFoundException if an item lacks it.
                var workshopId = GetLong(detailElement.GetProperty("publishedfileid"));
                var modDetail = ParseSteamModDetails(detailElement);

                result[workshopId] = modDetail;
            }

            return result;
        }
        catch (JsonException ex)
        {
            throw new SteamApiException("Failed to parse Steam API response", ex);
        }
    }

    /// <summary>
    /// Parses a single mod detail from Steam API response.
    /// </summary>
    private SteamModDetails ParseSteamModDetails(JsonElement detailElement)
    {
        // Absent fields fall back to empty string, 0, DateTime.MinValue or an empty array. The
        // flag fields are true only when the value is exactly 1. "creator" is read twice: once as
        // text and once as a number through GetLong.
        return new SteamModDetails
        {
            WorkshopId = GetLong(detailElement.GetProperty("publishedfileid")),
            Title = GetStringProperty(detailElement, "title"),
            Description = GetStringProperty(detailElement, "description"),
            Creator = GetStringProperty(detailElement, "creator"),
            CreatorId = GetInt64Property(detailElement, "creator"),
            TimeCreated = GetDateTimeProperty(detailElement, "time_created"),
            TimeUpdated = GetDateTimeProperty(detailElement, "time_updated"),
            FileSize = GetInt64Property(detailElement, "file_size"),
            PreviewUrl = GetStringProperty(detailElement, "preview_url"),
            Tags = GetStringArrayProperty(detailElement, "tags"),
            Visibility = GetInt32Property(detailElement, "visibility"),
            Banned = GetInt32Property(detailElement, "banned") == 1,
            BanReason = GetStringProperty(detailElement, "ban_reason"),
            Subscriptions = GetInt32Property(detailElement, "subscriptions"),
            Favorited = GetInt32Property(detailElement, "favorited"),
            LifetimeSubscriptions = GetInt32Property(detailElement, "lifetime_subscriptions"),
            LifetimeFavorited = GetInt32Property(detailElement, "lifetime_favorited"),
            Views = GetInt32Property(detailElement, "views"),
            NumComments = GetInt32Property(detailElement, "num_comments"),
            VoteScore = GetInt32Property(detailElement, "vote_score"),
            VoteUp = GetInt32Property(detailElement, "vote_up"),
            VoteDown = GetInt32Property(detailElement, "vote_down"),
            NumChildren = GetInt32Property(detailElement, "num_children"),
            NumReports = GetInt32Property(detailElement, "num_reports"),
            Language = GetInt32Property(detailElement, "language"),
            MaybeInappropriateSex = GetInt32Property(detailElement, "maybe_inappropriate_sex") == 1,
            MaybeInappropriateViolence = GetInt32Property(detailElement, "maybe_inappropriate_violence") == 1,
            Revision = GetInt32Property(detailElement, "revision"),
            RevisionChangeNumber = GetInt32Property(detailElement, "revision_change_number"),
            UseCdn = GetInt32Property(detailElement, "use_cdn") == 1,
            Url = GetStringProperty(detailElement, "url"),
            HContentFile = GetStringProperty(detailElement, "hcontent_file"),
            HContentPreview = GetStringProperty(detailElement, "hcontent_preview"),
            HContentFileId = GetInt64Property(detailElement, "hcontent_fileid"),
            HContentPreviewId = GetInt64Property(detailElement, "hcontent_previewid"),
            HContentFileType = GetInt32Property(detailElement, "hcontent_filetype"),
            HContentPreviewType = GetInt32Property(detailElement, "hcontent_previewtype"),
            HContentFileSize = GetInt64Property(detailElement, "hcontent_filesize"),
            HContentPreviewSize = GetInt64Property(detailElement, "hcontent_previewsize"),
            HContentFileUrl = GetStringProperty(detailElement, "hcontent_fileurl"),
            HContentPreviewUrl = GetStringProperty(detailElement, "hcontent_previewurl")
        };
    }

    private string GetStringProperty(JsonElement element, string propertyName)
    {
        // A missing property and a JSON null both give an empty string, while a present non-string
        // value makes GetString throw InvalidOperationException.
        return element.TryGetProperty(propertyName, out var prop) ? prop.GetString() ?? string.Empty : string.Empty;
    }

    private long GetInt64Property(JsonElement element, string propertyName)
    {
        // A missing property gives 0; a present value goes through GetLong, which accepts both
        // numbers and numeric strings.
        return element.TryGetProperty(propertyName, out var prop) ? GetLong(prop) : 0;
    }

    /// <summary>
    /// Accepts both "123" and 123, parsing strings with invariant culture. A non-numeric string
    /// throws FormatException, an out-of-range value throws OverflowException, and null, bool or
    /// other kinds throw InvalidOperationException.
    /// </summary>
    private long GetLong(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => long.Parse(e.GetString()!, System.Globalization.CultureInfo.InvariantCulture),
        JsonValueKind.Number => e.GetInt64(),
        _ => throw new InvalidOperationException("Expected number or string")
    };

    private int GetInt32Property(JsonElement element, string propertyName)
    {
        // Unlike the 64-bit reader, this needs a JSON number that fits in int; a quoted number or
        // a larger value makes GetInt32 throw.
        return element.TryGetProperty(propertyName, out var prop) ? prop.GetInt32() : 0;
    }

    private DateTime GetDateTimeProperty(JsonElement element, string propertyName)
    {
        // TryGetInt64 accepts only a JSON number holding an integer, so a quoted timestamp or a
        // missing property both give DateTime.MinValue.
        if (element.TryGetProperty(propertyName, out var prop) && prop.TryGetInt64(out var unixTimestamp))
        {
            // The value counts seconds since the Unix epoch, so 86400 gives one day after it. The
            // resulting DateTime holds UTC time but has Kind Unspecified.
            return DateTimeOffset.FromUnixTimeSeconds(unixTimestamp).DateTime;
        }
        return DateTime.MinValue;
    }

    private string[] GetStringArrayProperty(JsonElement element, string propertyName)
    {
        // A missing property or a non-array value gives an empty array, and inside an array only
        // string items are kept.
        if (element.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.Array)
        {
            return prop.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.String)
                .Select(item => item.GetString() ?? string.Empty)
                .ToArray();
        }
        return [];
    }

    public void Dispose()
    {
        // Only the two semaphores are disposed, and the injected HttpClient is left alone. A query
        // still waiting on or releasing a semaphore afterwards gets ObjectDisposedException.
        _rateLimiter?.Dispose();
        _concurrencyLimiter?.Dispose();
    }
}
