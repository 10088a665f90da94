/*
 * Decides admin eligibility by asking the website's discovery API, and keeps the local discovery
 * data consistent. One method re-keys a discovered server row from an old ID to a new one with raw
 * SQL. Another copies address, port and name changes from discovered server rows onto the saved
 * servers that link to them. The admin check and the resync catch their own exceptions, so callers
 * get false or no change instead of an exception. The migration runs on the caller's context and
 * leaves tracked entities for both IDs detached.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelleZa.Data;
using PelleZa.Data.Entities;
using PelleZa.Data.Enums;
using PelleZa.Shared.Application.Security;

namespace PelleZa.Services;

public partial class WebsiteServerDiscoveryService
{
    /// <summary>
    /// Every failure path yields false: a zero ID, no stored credentials, a non-success status, an
    /// unreadable body or an exception. Only a body whose Eligible is true grants access.
    /// </summary>
    public async Task<bool> IsEligibleForAdminAuthAsync(ulong steamId, CancellationToken cancellationToken = default)
    {
        if (steamId == 0)
            return false;

        try
        {
            var creds = GetAuthenticatedCredentials(steamId);
            if (!creds.HasValue)
                return false;

            var secureSecretProvider = _serviceProvider?.GetService(typeof(SecureSecretProvider)) as SecureSecretProvider;
            string url =
                $"{_websiteBaseUrl}/api/v2/discovery/client/auth-eligibility" +
                $"?steam_id={Uri.EscapeDataString(steamId.ToString())}" +
                $"&client_secret={Uri.EscapeDataString(creds.Value.ClientSecret)}";

            // The second secret and the install hash are optional query parameters, appended only
            // when they hold non-blank text.
            var v2Secret = secureSecretProvider?.GetClientSecretV2();

            if (!string.IsNullOrWhiteSpace(v2Secret))
            {
                url += $"&client_secret_v2={Uri.EscapeDataString(v2Secret)}";
            }

            var hwHash = TryGetClientInstallIdHashHex();
            if (!string.IsNullOrWhiteSpace(hwHash))
            {
                url += $"&client_install_id_hash={Uri.EscapeDataString(hwHash)}";
            }

            var resp = await _httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                _logger.LogDebug("Admin auth eligibility check returned {Status}", resp.StatusCode);
                return false;
            }

            var body = await resp.Content.ReadFromJsonAsync<AuthEligibilityResponse>(cancellationToken: cancellationToken).ConfigureAwait(false);
            // A null body or a null Eligible compares unequal to true, so the result is false.
            return body?.Eligible == true;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Admin auth eligibility check failed");
            return false;
        }
    }

    /// <summary>
    /// Migrates saved servers to new discovery server IDs.
    /// </summary>
    public async Task MigrateSavedServersToListingAsync(int oldId, int newId, PelleZa.Data.WelvarenDbContext context, System.Threading.CancellationToken cancellationToken = default)
    {
        if (oldId == newId)
            return;

        // Tracked entities for either ID are detached first because the raw UPDATEs below change
        // keys behind the change tracker, which would otherwise keep instances under their old
        // keys.
        var entries = context.ChangeTracker.Entries<PelleZa.Data.Entities.DiscoveredServer>()
            .Where(e => e.Entity.Id == oldId || e.Entity.Id == newId)
            .ToList();
        foreach (var entry in entries)
            entry.State = EntityState.Detached;

        var newExists = await context.DiscoveredServers
            .AnyAsync(s => s.Id == newId, cancellationToken)
            .ConfigureAwait(false);

        // When newId is already taken, that row is first moved to an unused negative ID so the
        // rename below cannot collide with it.
        if (newExists)
        {
            var tempId = await context.DiscoveredServers
                .MinAsync(s => s.Id, cancellationToken)
                .ConfigureAwait(false);
            // The parking ID sits below both zero and the current minimum. With a minimum of 3 it
            // is Math.Min(0, 3) - 1 = -1, and with a minimum of -2 it is -3.
            await context.Database
                .ExecuteSqlInterpolatedAsync($"UPDATE DiscoveredServers SET ID = {Math.Min(0, tempId) - 1} WHERE ID = {newId}", cancellationToken)
                .ConfigureAwait(false);
        }

        // If no row has oldId, this update affects nothing.
        await context.Database
            .ExecuteSqlInterpolatedAsync($"UPDATE DiscoveredServers SET ID = {newId} WHERE ID = {oldId}", cancellationToken)
            .ConfigureAwait(false);

        // Saved servers linked to oldId follow the row to newId.
        var linkedServers = await context.Servers
            .Where(s => s.DiscoveredServerId == oldId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        foreach (var server in linkedServers)
            server.DiscoveredServerId = newId;
        if (linkedServers.Count > 0)
            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Updates saved server rows linked to DiscoveredServer from the latest listing snapshot when ports or names changed.
    /// </summary>
    public async Task ResyncLinkedSavedServersFromDiscoveryAsync(PelleZa.Data.WelvarenDbContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            // Only saved servers with a positive discovery link are loaded, so unlinked rows are
            // never changed.
            var linked = await context.Servers
                .Where(s => s.DiscoveredServerId != null && s.DiscoveredServerId > 0)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            if (linked.Count == 0)
                return;

            var ids = linked.Select(s => s.DiscoveredServerId!.Value).Distinct().ToList();
            var discovery = await context.DiscoveredServers
                .Where(d => ids.Contains(d.Id))
                .ToDictionaryAsync(d => d.Id, cancellationToken)
                .ConfigureAwait(false);

            var anyChanged = false;
            foreach (var server in linked)
            {
                // A link that points to a discovery ID with no row is skipped, and that server
                // keeps its current values.
                if (!discovery.TryGetValue(server.DiscoveredServerId!.Value, out var d))
                    continue;

                // Discovery values overwrite local ones only when they are usable. Blank IPs, zero
                // or negative ports and a null query port are ignored, so an incomplete listing
                // never clears saved data.
                if (server.TrackDiscoveryAddress)
                {
                    if (!string.IsNullOrWhiteSpace(d.ServerIp) && server.IpAddress != d.ServerIp)
                    {
                        server.IpAddress = d.ServerIp;
                        anyChanged = true;
                    }
                    if (d.ServerPort > 0 && server.GamePort != d.ServerPort)
                    {
                        server.GamePort = d.ServerPort;
                        anyChanged = true;
                    }
                    if (d.QueryPort is int qp && qp > 0 && server.QueryPort != qp)
                    {
                        server.QueryPort = qp;
                        anyChanged = true;
                    }
                }

                if (server.UseDiscoverName && !string.IsNullOrWhiteSpace(d.FriendlyName) && server.Name != d.FriendlyName)
                {
                    server.Name = d.FriendlyName;
                    anyChanged = true;
                }
            }

            // SaveChanges runs only when some field actually differed, so nothing is written when
            // every server already matches.
            if (!anyChanged)
                return;

            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Resynced linked saved servers from Discovery listings");
        }
        catch (Exception ex)
        {
            // Exceptions are logged at warning level and not rethrown, so callers continue as if
            // no resync was needed.
            _logger.LogWarning(ex, "Failed to resync linked saved servers from Discovery");
        }
    }
}
