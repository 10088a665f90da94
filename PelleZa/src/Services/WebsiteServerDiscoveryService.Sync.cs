/*
 * Keeps the local table of discovered servers in step with the website. SyncDiscoveredServersAsync
 * picks either an incremental change list or a full export, downloads and gunzips the JSON, and
 * then adds or updates each server, matching first by Id and then by address. While doing so it
 * collects mod rows per server Id and saves them. Only full runs remove local servers that are
 * absent from the export. After saving, it replaces mod rows, clears group labels the website no
 * longer lists, calls RecordFullSyncAsync for forced runs and resyncs linked saved servers.
 * Incremental failures retry once as a full run; any other failure is logged and returns false.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PelleZa.Data;
using PelleZa.Data.Entities;

namespace PelleZa.Services;

public partial class WebsiteServerDiscoveryService
{
    /// <summary>
    /// Syncs discovered servers from the website. Uses incremental updates by default,
    /// falling back to a full export when needed.
    /// </summary>
    public async Task<bool> SyncDiscoveredServersAsync(
        bool forceFullSync = false,
        ulong? steamId = null,
        CancellationToken cancellationToken = default)
    {
        // This context lives for the whole call. A recursive fallback call opens its own context
        // while this one is still open, but by then this one has run only a projection query and
        // tracks no entities.
        using var context = _contextFactory.CreateDbContext();
        try
        {
            // GetFullSyncReasonAsync is asked only when the caller did not force a full run; a
            // non-null reason upgrades this run to a full one and is logged.
            if (!forceFullSync)
            {
                var reason = await GetFullSyncReasonAsync(cancellationToken).ConfigureAwait(false);
                if (reason is not null)
                {
                    _logger.LogInformation("Forcing a full discovery sync: {Reason}", reason);
                    forceFullSync = true;
                }
            }

            // Projecting to a nullable long makes FirstOrDefaultAsync yield null rather than 0
            // when the table is empty. That null then sends the run down the full-export path
            // below, even though forceFullSync stays false.
            var lastTimestamp = await context.DiscoveredServers
                .OrderByDescending(s => s.UpdatedDate)
                .Select(s => (long?)new DateTimeOffset(DateTime.SpecifyKind(s.UpdatedDate, DateTimeKind.Utc)).ToUnixTimeMilliseconds())
                .FirstOrDefaultAsync(cancellationToken);

            List<ServerExportItem>? servers = null;

            // The incremental path needs both an unforced run and at least one local row; a first
            // sync on an empty table always takes the full branch.
            if (!forceFullSync && lastTimestamp.HasValue)
            {
                // The request overlaps the newest local change by 2000 ms, so rows stamped shortly
                // before it are fetched again and simply pass through the update branch. For
                // example, a last stamp of 1,700,000,005,000 gives since = 1,700,000,003,000.
                // Math.Max keeps the value from going below 0 for stamps under 2000.
                var since = Math.Max(0, lastTimestamp.Value - 2000);
                _logger.LogInformation("Attempting incremental update since {Timestamp}", since);

                try
                {
                    var response = await GetDiscoveryExportAsync($"{DiscoveryReadBase}/export/updates?since={since}", steamId, cancellationToken);
                    if (response.IsSuccessStatusCode)
                    {
                        // The body is always treated as gzip; a body that is not gzip, or is not
                        // valid JSON, throws here and is handled by the catch below as a fallback
                        // to a full run.
                        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
                        using var memoryStream = new MemoryStream(bytes);
                        using var gzip = new GZipStream(memoryStream, CompressionMode.Decompress);
                        using var decompressed = new MemoryStream();
                        await gzip.CopyToAsync(decompressed, cancellationToken);

                        // Populate makes the deserializer fill property instances that the export
                        // types already create instead of replacing them; names match without
                        // regard to case.
                        var export = JsonSerializer.Deserialize<ServerDiscoveryExport>(decompressed.ToArray(), new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true,
                            PreferredObjectCreationHandling = System.Text.Json.Serialization.JsonObjectCreationHandling.Populate
                        });

                        // An empty or missing change list is not treated as "nothing to do". It
                        // triggers a full run, which is the only path that removes servers deleted
                        // on the website.
                        if (export?.Servers is { Count: > 0 })
                        {
                            servers = export.Servers;
                            _logger.LogInformation("Incremental update: {Count} servers changed", servers.Count);
                        }
                        else
                        {
                            _logger.LogInformation("No incremental updates; reconciling against full export");
                            // The recursive call passes forceFullSync true, so it skips the reason
                            // check and the incremental branch, and the recursion is at most one
                            // level deep. Its result is returned unchanged.
                            return await SyncDiscoveredServersAsync(forceFullSync: true, steamId, cancellationToken);
                        }
                    }
                    else
                    {
                        _logger.LogWarning("Incremental update failed, falling back to full sync");
                        return await SyncDiscoveredServersAsync(forceFullSync: true, steamId, cancellationToken);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Incremental update failed, falling back to full sync");
                    return await SyncDiscoveredServersAsync(forceFullSync: true, steamId, cancellationToken);
                }
            }
            else
            {
                _logger.LogInformation("Performing full sync of discovered servers");

                // The full export comes from a fixed path, whereas the incremental request is
                // built from DiscoveryReadBase.
                var response = await GetDiscoveryExportAsync("/api/v2/discovery/export/full", steamId, cancellationToken);

                // A 404 is reported separately from other failures, but both return false without
                // touching local data.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    _logger.LogWarning("No server discovery export available (404) - export endpoint may not exist or be configured");
                    return false;
                }

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                    _logger.LogError("Failed to get full export: HTTP {StatusCode}, {Error}",
                        response.StatusCode, errorContent);
                    return false;
                }

                response.EnsureSuccessStatusCode();
                var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);

                using var memoryStream = new MemoryStream(bytes);
                using var gzip = new GZipStream(memoryStream, CompressionMode.Decompress);
                using var decompressed = new MemoryStream();
                await gzip.CopyToAsync(decompressed, cancellationToken);

                var export = JsonSerializer.Deserialize<ServerDiscoveryExport>(decompressed.ToArray(), new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    PreferredObjectCreationHandling = System.Text.Json.Serialization.JsonObjectCreationHandling.Populate
                });

                // A missing server list becomes an empty list, which reaches the empty-export
                // branch below and leaves every local row in place.
                if (export?.Servers is null)
                {
                    _logger.LogWarning("Invalid export format or no servers found. Export: {Export}", export != null ? "exists but Servers is null" : "is null");
                    servers = new List<ServerExportItem>();
                }
                else
                {
                    _logger.LogInformation("Full sync: Received {Count} servers from export", export.Servers.Count);
                    servers = export.Servers;
                }
            }

            var now = DateTime.UtcNow;
            int addedCount = 0;
            int updatedCount = 0;

            if (servers is null)
                servers = new List<ServerExportItem>();

            // An empty export never deletes anything and returns true early. Group cleanup,
            // RecordFullSyncAsync and the linked saved-server resync are all skipped in that case.
            if (servers.Count == 0)
            {
                var existingServersCount = await context.DiscoveredServers.CountAsync(cancellationToken);
                if (existingServersCount == 0)
                {
                    _logger.LogInformation("Export is empty and no servers in local database - this is expected for a fresh install");
                    return true;
                }

                _logger.LogWarning("Export is empty but we have {Count} servers in local database. This might indicate all servers are drafts (is_live=0) or a server issue. Keeping existing servers.", existingServersCount);
                return true;
            }

            // Maps the local entity Id to the mod rows built from the export. If two export items
            // resolve to the same local server, the later item's mods win.
            var modsByServerId = new Dictionary<int, List<DiscoveredServerMod>>();
            foreach (var serverData in servers)
            {
                if (serverData is null)
                {
                    _logger.LogWarning("Encountered null server data in export");
                    continue;
                }

                // Each item is handled in its own try, so one bad item is logged and skipped while
                // the rest still apply; a skipped item contributes no mod rows. The lookup checks
                // entities this context already tracks before calling
                // FindLocalDiscoveredServerAsync. This way, a second item with the same Id reuses
                // the instance added earlier instead of adding a duplicate key.
                try
                {
                    // find local attached server OR load from DB
                    var db = context.ChangeTracker
                                    .Entries<DiscoveredServer>()
                                    .FirstOrDefault(e => e.Entity.Id == serverData.Id)?.Entity
                             ?? await FindLocalDiscoveredServerAsync(context, serverData.Id, serverData.ServerIp, serverData.ServerPort, cancellationToken);

                    // Export times are Unix milliseconds converted to UTC DateTime values;
                    // optional times stay null when absent.
                    var added = DateTimeOffset.FromUnixTimeMilliseconds(serverData.AddedDate).UtcDateTime;
                    var updated = DateTimeOffset.FromUnixTimeMilliseconds(serverData.UpdatedDate).UtcDateTime;
                    var verified = serverData.VerifiedAt.HasValue
                        ? DateTimeOffset.FromUnixTimeMilliseconds(serverData.VerifiedAt.Value).UtcDateTime
                        : (DateTime?)null;

                    // New rows take their Id from the export, so the local Id equals the website
                    // Id. Missing text falls back to empty strings, "PvE" for ServerType and
                    // "English" for Language, and the map name is trimmed.
                    if (db is null)
                    {
                        db = new DiscoveredServer
                        {
                            Id = serverData.Id,
                            ServerIp = serverData.ServerIp,
                            ServerPort = serverData.ServerPort,
                            FriendlyName = serverData.FriendlyName,
                            MapName = (serverData.MapName ?? string.Empty).Trim(),
                            AboutText = serverData.AboutText ?? "",
                            WebsiteUrl = serverData.WebsiteUrl ?? "",
                            DiscordInvite = serverData.DiscordInvite ?? "",
                            ServerType = serverData.ServerType ?? "PvE",
                            HasAiEncounters = serverData.HasAiEncounters,
                            IsRoleplay = serverData.IsRoleplay,
                            WipeDate = serverData.WipeDate.HasValue
                                ? DateTimeOffset.FromUnixTimeMilliseconds(serverData.WipeDate.Value).UtcDateTime
                                : (DateTime?)null,
                            RequiredDlcFlags = serverData.DlcFlags,
                            QueryPort = serverData.QueryPort,
                            CountryCode = serverData.CountryCode,
                            Language = serverData.Language ?? "English",
                            ServerGroup = serverData.ServerGroup ?? "",
                            IsVerified = serverData.IsVerified,
                            IsLive = serverData.IsLive,
                            AddedDate = added,
                            UpdatedDate = updated,
                            VerifiedAt = verified,
                            LastSyncedAt = now,
                            AddedBySteamId = serverData.AddedBySteamId,
                            LastOnlineAt = serverData.LastOnlineAt.HasValue
                                ? DateTimeOffset.FromUnixTimeMilliseconds(serverData.LastOnlineAt.Value).DateTime
                                : (DateTime?)null,
                            ConsecutiveOfflineDays = serverData.ConsecutiveOfflineDays,
                            RebootTimeUtc = serverData.RebootTimeUtc.HasValue
                                ? DateTimeOffset.FromUnixTimeMilliseconds(serverData.RebootTimeUtc.Value).UtcDateTime
                                : (DateTime?)null,
                            RebootIntervalMinutes = serverData.RebootIntervalMinutes,
                            ModsSearchText = BuildModsSearchText(serverData.Mods),
                            ModCount = serverData.Mods?.Count ?? 0
                        };
                        // The entity is only tracked here; it reaches the database at the
                        // SaveChangesAsync after the loop.
                        context.DiscoveredServers.Add(db);
                        modsByServerId[db.Id] = ToModRows(serverData.Mods);
                        addedCount++;
                    }
                    else
                    {
                        // A row matched by IP and port may have a different local Id. Id is never
                        // reassigned, so this row keeps its local Id and the mod rows below are
                        // keyed by that local Id, not the export's.
                        db.ServerIp = serverData.ServerIp;
                        db.ServerPort = serverData.ServerPort;
                        db.FriendlyName = serverData.FriendlyName;
                        // Don't overwrite a good map name with an empty one.
                        var map = (serverData.MapName ?? string.Empty).Trim();
                        // Only the map name is protected from blank values. Every other field is
                        // overwritten, including null optional dates and default-filled strings.
                        if (!string.IsNullOrWhiteSpace(map))
                            db.MapName = map;
                        db.AboutText = serverData.AboutText ?? "";
                        db.WebsiteUrl = serverData.WebsiteUrl ?? "";
                        db.DiscordInvite = serverData.DiscordInvite ?? "";
                        db.ServerType = serverData.ServerType ?? "PvE";
                        db.HasAiEncounters = serverData.HasAiEncounters;
                        db.IsRoleplay = serverData.IsRoleplay;
                        db.WipeDate = serverData.WipeDate.HasValue
                            ? DateTimeOffset.FromUnixTimeMilliseconds(serverData.WipeDate.Value).UtcDateTime
                            : (DateTime?)null;
                        db.RequiredDlcFlags = serverData.DlcFlags;
                        db.QueryPort = serverData.QueryPort;
                        db.CountryCode = serverData.CountryCode;
                        db.Language = serverData.Language ?? "English";
                        db.ServerGroup = serverData.ServerGroup ?? "";
                        db.IsVerified = serverData.IsVerified;
                        db.IsLive = serverData.IsLive;
                        db.AddedDate = added;
                        db.UpdatedDate = updated;
                        db.VerifiedAt = verified;
                        db.LastSyncedAt = now;
                        db.AddedBySteamId = serverData.AddedBySteamId;
                        db.LastOnlineAt = serverData.LastOnlineAt.HasValue
                            ? DateTimeOffset.FromUnixTimeMilliseconds(serverData.LastOnlineAt.Value).DateTime
                            : (DateTime?)null;
                        db.ConsecutiveOfflineDays = serverData.ConsecutiveOfflineDays;
                        db.RebootTimeUtc = serverData.RebootTimeUtc.HasValue
                            ? DateTimeOffset.FromUnixTimeMilliseconds(serverData.RebootTimeUtc.Value).UtcDateTime
                            : (DateTime?)null;
                        db.RebootIntervalMinutes = serverData.RebootIntervalMinutes;
                        // The search text and mod count are rebuilt from the export's mod list on
                        // every update; a null list gives a count of 0.
                        db.ModsSearchText = BuildModsSearchText(serverData.Mods);
                        db.ModCount = serverData.Mods?.Count ?? 0;
                        modsByServerId[db.Id] = ToModRows(serverData.Mods);
                        updatedCount++;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to process server {Id} ({Name}): {Error}",
                        serverData?.Id ?? 0, serverData?.FriendlyName ?? "Unknown", ex.Message);
                }
            }

            // Removal happens only on full runs, forced or first sync, and only when at least one
            // item was processed, so a batch that fails entirely cannot wipe the table. A local
            // row survives if either its Id or its IP and port appears in the export. For example,
            // local Id 7 and export Id 9 at the same IP and port keeps row 7.
            if ((forceFullSync || !lastTimestamp.HasValue) && servers.Count > 0 && (addedCount > 0 || updatedCount > 0))
            {
                var serverIds = servers.Select(s => s.Id).ToHashSet();
                var serverIpPorts = servers.Select(s => (s.ServerIp, s.ServerPort)).ToHashSet();
                // The whole table is loaded. Rows already tracked from the loop come back as the
                // same instances, so their pending updates are not lost.
                var allServers = await context.DiscoveredServers.ToListAsync(cancellationToken);
                var toRemove = allServers.Where(db =>
                    !serverIds.Contains(db.Id) &&
                    !serverIpPorts.Contains((db.ServerIp, db.ServerPort))).ToList();

                if (toRemove.Count > 0)
                {
                    context.DiscoveredServers.RemoveRange(toRemove);
                    _logger.LogInformation("Removed {Count} servers that are no longer in export", toRemove.Count);
                }
            }
            else if (forceFullSync || !lastTimestamp.HasValue)
            {
                // This branch only logs; it exists to explain why nothing was removed when every
                // item in a non-empty export failed.
                if (servers.Count > 0 && addedCount == 0 && updatedCount == 0)
                {
                    _logger.LogWarning("Export contained {Count} servers but none were successfully processed. Not removing any existing servers to prevent data loss.", servers.Count);
                }
            }

            // Additions, updates and removals are saved together before
            // ReplaceDiscoveredServerModsAsync receives the per-Id mod lists.
            await context.SaveChangesAsync(cancellationToken);
            await ReplaceDiscoveredServerModsAsync(context, modsByServerId, cancellationToken).ConfigureAwait(false);

            // Clear stale group assignments: if a server's ServerGroup or ClientGroup
            // references a group that no longer exists on the website, wipe it.
            try
            {
                // Group cleanup has its own try, so a failure here only logs a warning and the
                // sync still returns true. Names compare without regard to case. If the website
                // returns no groups, every non-blank ServerGroup and ClientGroup is cleared.
                var validGroups = await GetServerGroupsAsync(cancellationToken);
                var validGroupNames = new HashSet<string>(validGroups.Select(g => g.GroupName), StringComparer.OrdinalIgnoreCase);
                var staleServers = await context.DiscoveredServers
                    .Where(s =>
                        (!string.IsNullOrWhiteSpace(s.ServerGroup) && !validGroupNames.Contains(s.ServerGroup)) ||
                        (!string.IsNullOrWhiteSpace(s.ClientGroup) && !validGroupNames.Contains(s.ClientGroup)))
                    .ToListAsync(cancellationToken);

                if (staleServers.Count > 0)
                {
                    _logger.LogInformation("Clearing {Count} stale group assignments (groups no longer exist on website)", staleServers.Count);
                    foreach (var stale in staleServers)
                    {
                        // A server can be stale on only one of its two labels, so each label is
                        // checked again and only the unknown one is emptied.
                        if (!string.IsNullOrWhiteSpace(stale.ServerGroup) && !validGroupNames.Contains(stale.ServerGroup))
                            stale.ServerGroup = string.Empty;
                        if (!string.IsNullOrWhiteSpace(stale.ClientGroup) && !validGroupNames.Contains(stale.ClientGroup))
                            stale.ClientGroup = string.Empty;
                    }
                    // This is a second save, so the group cleanup commits separately from the
                    // server changes saved earlier.
                    await context.SaveChangesAsync(cancellationToken);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to clear stale groups during sync");
            }

            _logger.LogInformation("Sync complete: {Added} added, {Updated} updated, {Total} total servers in export",
                addedCount, updatedCount, servers.Count);

            // RecordFullSyncAsync runs only when forceFullSync is true: passed in, upgraded by a
            // reason, or set by a fallback. A first sync on an empty table takes the full path
            // without setting the flag, so it does not call it.
            if (forceFullSync)
                await RecordFullSyncAsync().ConfigureAwait(false);

            var finalServerCount = await context.DiscoveredServers.CountAsync(cancellationToken);
            _logger.LogInformation("Database now contains {Count} discovered servers", finalServerCount);

            // Runs last, after every save, on the same context.
            await ResyncLinkedSavedServersFromDiscoveryAsync(context, cancellationToken).ConfigureAwait(false);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to sync discovered servers");
            return false;
        }
    }
}
